/*
 * Pins down the low-level syntax rules. It covers PdfName escaping through PdfWriterContext and
 * ObjectParser, the parsing of literal and hex strings, and FilterPipeline.ApplyStandard decoding
 * for Flate with a PNG predictor, LZW, ASCII85, ASCIIHex and RunLength. It also checks that
 * encoding then decoding returns the original bytes.
 */
using System.Text;
using Garrobex.Pdf.Filters;
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Parsing;

namespace Garrobex.Tests.Pdf.Core;

/// <summary>The rules reading and writing rest on: names, strings and the standard filters.</summary>
public class SyntaxRuleTests
{
    /// <summary>
    /// Parses the first object found in the Latin-1 bytes, starting at offset 0.
    /// </summary>
    private static PdfObject Parse(string text) => new ObjectParser(Encoding.Latin1.GetBytes(text), 0).ParseNext()!;

    [Fact]
    public void Names_escape_what_a_name_cannot_hold_and_read_back_the_same()
    {
        var ctx = new PdfWriterContext();
        // The space, #, parentheses and slash are escaped as #xx, and é is escaped through its
        // UTF-8 bytes as #C3#A9.
        new PdfName("A B#(c)/é").Write(ctx);

        Assert.Equal("/A#20B#23#28c#29#2F#C3#A9", ctx.ToString());
        Assert.Equal(new PdfName("A B#(c)/é"), Parse(ctx.ToString()));
    }

    /// <summary>
    /// The cases are backslash escapes, the octal \101 giving A, balanced inner parentheses, and a
    /// backslash before a line break that joins the two lines. The hex case ignores spaces and the
    /// case of letters, and its odd final digit 2 is padded to 0x20, a space.
    /// </summary>
    [Theory]
    [InlineData(@"(a\(b\) \101\n(c))", "a(b) A\n(c)")]
    [InlineData("(line\\\r\nbreak)", "linebreak")]
    [InlineData("<48 65 6C6c 6F2>", "Hello ")]
    public void Literal_and_hex_strings_parse_to_their_bytes(string syntax, string expected)
    {
        Assert.Equal(expected, Encoding.Latin1.GetString(Assert.IsType<PdfString>(Parse(syntax)).Bytes));
    }

    [Fact]
    public void Filters_decode_known_data()
    {
        PdfName F(string n) => PdfName.Get(n);
        // Two rows of three bytes under the PNG Up predictor.
        var rows = new byte[] { 2, 1, 2, 3, 2, 1, 1, 1 };
        var parms = new PdfDictionary();
        parms.Set(PdfName.Predictor, 12);
        parms.Set(PdfName.Columns, 3);
        Assert.Equal([1, 2, 3, 2, 3, 4], FilterPipeline.ApplyStandard(F("FlateDecode"), FlateFilter.Encode(rows), parms, null));
        // The LZW example of the PDF reference.
        Assert.Equal("-----A---B", Encoding.Latin1.GetString(
            FilterPipeline.ApplyStandard(F("LZWDecode"), Convert.FromHexString("800B6050220C0C8501"), null, null)));
        Assert.Equal("Man ", Encoding.Latin1.GetString(FilterPipeline.ApplyStandard(F("ASCII85Decode"), "9jqo^~>"u8.ToArray(), null, null)));
        // ASCIIHex skips whitespace and stops at >, which gives the bytes 0x48 and 0x60.
        Assert.Equal("H`", Encoding.Latin1.GetString(FilterPipeline.ApplyStandard(F("ASCIIHexDecode"), "4 8 6>"u8.ToArray(), null, null)));
        // RunLength: the length byte 2 copies the next 3 bytes, 254 repeats the next byte 257 -
        // 254 = 3 times, and 128 ends the data.
        Assert.Equal("abcxxx", Encoding.Latin1.GetString(
            FilterPipeline.ApplyStandard(F("RunLengthDecode"), [2, (byte)'a', (byte)'b', (byte)'c', 254, (byte)'x', 128], null, null)));

        // A NUL and a 0xFF byte make the encoders handle bytes outside printable ASCII.
        var data = Encoding.Latin1.GetBytes("round trip \0\xff of every byte kind");
        Assert.Equal(data, Ascii85Filter.Decode(Ascii85Filter.Encode(data)));
        Assert.Equal(data, AsciiHexFilter.Decode(AsciiHexFilter.Encode(data)));
        Assert.Equal(data, FlateFilter.Decode(FlateFilter.Encode(data)));
    }
}
