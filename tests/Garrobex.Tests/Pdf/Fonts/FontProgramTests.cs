/*
 * Tests font reading: embedded TrueType and CFF programs loaded through `PdfFont`, TrueType
 * subsetting, cmap formats 4 and 12, composite glyph transforms, CFF charstring operators, CMap
 * inheritance, predefined CJK CMaps, glyph names and simple-font encoding Differences. Font
 * programs and font dictionaries come from the `FontData` helpers: real font data for the
 * real-font cases, and tables assembled byte by byte through `Sfnt` and `Cff` for the parser
 * cases. Most checks compare glyph bounds, rounded to six places, or advance widths. In `PdfFont`,
 * those values are scaled to text space, while on a parsed program they stay in font units.
 */
using System.Text;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Fonts;
using Garrobex.Pdf.Objects;
using static Garrobex.Tests.Pdf.Fonts.FontData;

namespace Garrobex.Tests.Pdf.Fonts;

/// <summary>TrueType/OpenType and CFF font programs, the standard encodings.</summary>
public class FontProgramTests
{
    // ------------------------------------------------------------------ jobs

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void EmbeddedTrueType_DrawsOutlinesAndExtractsText(bool composite)
    {
        // The glyph index for 'A' is read from the program's own cmap. In the composite case it
        // becomes the two-byte code, and the simple case uses the character code 'A' through
        // WinAnsi.
        byte[] program = DejaVuSans();
        int gidA = TrueTypeFont.Parse(program).UnicodeMap!['A'];
        // A simple font finds the glyph through its encoding; a Type0 font without ToUnicode extracts through the cmap.
        var font = PdfFont.Load(composite
            ? Type0("CIDFontType2", "FontFile2", Stream(program))
            : Dict(("Type", Name("Font")), ("Subtype", Name("TrueType")), ("BaseFont", Name("DejaVuSans")),
                ("Encoding", Name("WinAnsiEncoding")),
                ("FontDescriptor", Dict(("Flags", new PdfNumber(32)), ("FontFile2", Stream(program))))), null!);
        var code = composite ? Code(gidA, 2) : Code('A');

        Assert.True(font.IsEmbedded);
        var bounds = font.GetGlyphPath(code)!.Bounds();
        // The expected values are font-unit coordinates divided by 2048, so the path is checked in
        // text space rather than font units.
        Assert.Equal(16 / 2048.0, bounds.Left, 6);
        Assert.Equal(1493 / 2048.0, bounds.Top, 6);
        Assert.Equal("A", font.ToUnicode(code));
        // Width per code is checked only for the simple font, where `WidthOfCode('A', 1)` must
        // match the glyph advance scaled the same way.
        if (!composite) Assert.Equal(1401 / 2048.0, font.WidthOfCode('A', 1), 6);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void EmbeddedCff_DrawsAndMeasuresGlyphs(bool cidKeyed)
    {
        // Glyph 1: width 100 over nominalWidthX 600, a 200 × 300 box at x = 50.
        byte[] cff = Cff(["endchar", "100 50 0 rmoveto 200 hlineto 300 vlineto -200 hlineto endchar"], cidKeyed: cidKeyed);
        // The CID-keyed case passes a W array that gives CID 10 a width of 700. The simple case
        // gets its width from the charstring: 100 plus nominalWidthX 600 is 700. Either way,
        // 700/1000 gives the expected 0.7. The box from x 50 to 250 and y 0 to 300, divided by
        // 1000, gives (0.05, 0, 0.25, 0.3).
        var font = PdfFont.Load(cidKeyed
            ? Type0("CIDFontType0", "FontFile3", Stream(cff, "CIDFontType0C"), new PdfArray([new PdfNumber(10), new PdfArray(700)]))
            : Dict(("Type", Name("Font")), ("Subtype", Name("Type1")), ("BaseFont", Name("Tiny")),
                ("FontDescriptor", Dict(("Flags", new PdfNumber(32)), ("FontFile3", Stream(cff, "Type1C"))))), null!);
        var code = cidKeyed ? Code(10, 2) : Code('A');

        Assert.True(font.IsEmbedded);
        Assert.Equal(new Garrobex.Pdf.PdfRectangle(0.05, 0, 0.25, 0.3), Round(font.GetGlyphPath(code)!.Bounds()));
        Assert.Equal(0.7, font.WidthOfCode(code.Code, code.NumBytes), 6);
        // On the parsed program the advance stays in font units, 700.
        Assert.Equal(700, CffFont.Parse(cff).GetAdvance(1));
    }

    [Fact]
    public void SubsetOfAnInstalledFont_KeepsUsedGlyphsAndTheirComponents_AndExtractsBack()
    {
        // Ä is a composite glyph, so subsetting it must also keep its component glyphs even though
        // they were not requested.
        var ttf = TrueTypeFont.Parse(DejaVuSans());
        int aUml = ttf.UnicodeMap!['Ä'], b = ttf.UnicodeMap['b'], c = ttf.UnicodeMap['c'];
        var components = ttf.ComponentGlyphs(aUml).ToList();
        Assert.NotEmpty(components);

        byte[] subset = TrueTypeSubsetter.Subset(ttf, [aUml, b]);

        var sub = TrueTypeFont.Parse(subset);
        // The glyph count is the highest kept glyph index plus one, which means kept glyphs keep
        // their original numbers. Unrequested ones, such as c, remain as empty records.
        Assert.Equal(Math.Max(aUml, components.Max()) + 1, sub.GlyphCount);
        Assert.All(components, g => Assert.False(sub.GlyphRecord(g).IsEmpty));
        Assert.True(sub.GlyphRecord(c).IsEmpty);
        Assert.Equal(ttf.GetGlyph(aUml)!.Bounds(), sub.GetGlyph(aUml)!.Bounds());
        Assert.Equal(ttf.GetAdvance(b), sub.GetAdvance(b));

        // Used as EmbeddedFont writes it: Type0 / Identity-H, the subset as FontFile2, a ToUnicode CMap.
        string toUnicode = "/CIDInit /ProcSet findresource begin 12 dict begin begincmap\n1 begincodespacerange <0000> <FFFF> endcodespacerange\n"
            + $"1 beginbfchar <{aUml:X4}> <00C4> endbfchar\nendcmap CMapName currentdict /CMap defineresource pop end end\n";
        // The ToUnicode CMap maps the two-byte code for Ä's glyph index to U+00C4, so text
        // extraction reads through it and not through the subset's cmap.
        var font = PdfFont.Load(Type0("CIDFontType2", "FontFile2", Stream(subset), toUnicode: Stream(Encoding.ASCII.GetBytes(toUnicode))), null!);
        Assert.Equal("Ä", font.ToUnicode(Code(aUml, 2)));
        Assert.False(font.GetGlyphPath(Code(aUml, 2))!.IsEmpty);
    }

    // ------------------------------------------------------------------ parsing rules

    [Theory]
    [InlineData(4, 'A', 10)] // segment with idDelta
    [InlineData(4, 'C', 12)]
    [InlineData(4, 'a', 20)] // segment through idRangeOffset into glyphIdArray
    [InlineData(4, 'b', 0)]  // glyphIdArray entry 0: unmapped
    [InlineData(4, 'D', 0)]  // between segments
    [InlineData(12, 0x1F601, 31)]
    [InlineData(12, 'A', 5)]
    [InlineData(12, 'B', 0)]
    public void Cmap_MapsCodePointsThroughSegmentsAndGroups(int format, int codePoint, int expectedGid)
    {
        byte[] sub = format == 4
            ? [0, 4, 0, 44, 0, 0, 0, 6, 0, 4, 0, 1, 0, 2, // format, length, language, segCountX2, search fields
                0, 0x43, 0, 0x62, 0xFF, 0xFF, 0, 0,       // endCode, reservedPad
                0, 0x41, 0, 0x61, 0xFF, 0xFF,             // startCode
                .. U16(10 - 0x41), 0, 0, 0, 1,            // idDelta
                0, 0, 0, 4, 0, 0,                         // idRangeOffset: segment 2 reads glyphIdArray
                0, 20, 0, 0]                              // glyphIdArray
            : [0, 12, 0, 0, 0, 0, 0, 40, 0, 0, 0, 0, 0, 0, 0, 2,
                .. U32(0x41), .. U32(0x41), .. U32(5), .. U32(0x1F600), .. U32(0x1F602), .. U32(30)];
        byte[] cmap = [0, 0, 0, 1, 0, 3, 0, (byte)(format == 4 ? 1 : 10), .. U32(12), .. sub];

        var map = TrueTypeFont.Parse(Sfnt(40, ("cmap", cmap))).UnicodeMap!;

        // A code point missing from the map counts as glyph 0, so "unmapped" and "maps to 0" share
        // the expected value 0.
        Assert.Equal(expectedGid, map.TryGetValue(codePoint, out int gid) ? gid : 0);
    }

    [Theory]
    [InlineData(2, 200, 50, 250, 100)]  // scaled by 0.5, moved by (200, 50)
    [InlineData(3, -100, 0, 0, 100)]    // 2 × 2 matrix: turned a quarter
    [InlineData(4, 0, 0, 200, 200)]     // second copy placed by matching its point 0 to the first's point 2
    public void CompositeGlyph_AppliesComponentTransforms(int gid, double left, double bottom, double right, double top)
    {
        // Glyph 0 is empty, glyph 1 is a simple square and glyphs 2–4 are composites of glyph 1,
        // each using a different way to place its component.
        byte[] square = [0, 1, 0, 0, 0, 0, 0, 100, 0, 100, 0, 3, 0, 0, 1, 1, 1, 1,
            0, 0, 0, 100, 0, 0, 0xFF, 0x9C, 0, 0, 0, 0, 0, 100, 0, 0];
        byte[] header = [0xFF, 0xFF, 0, 0, 0, 0, 0, 0, 0, 0];
        byte[][] glyphs =
        [
            [],
            square,
            [.. header, 0, 0x0B, 0, 1, 0, 200, 0, 50, 0x20, 0],                    // words, xy, scale 0.5
            [.. header, 0, 0x83, 0, 1, 0, 0, 0, 0, 0, 0, 0x40, 0, 0xC0, 0, 0, 0],  // words, xy, two by two
            [.. header, 0, 0x23, 0, 1, 0, 0, 0, 0, 0, 0x01, 0, 1, 0, 2, 0, 0],     // xy then point numbers
        ];
        // Builds a long-format loca: a leading 0, then the running end offset after each glyph.
        // The empty glyph 0 therefore gives two equal offsets.
        var loca = new List<byte>(U32(0));
        int offset = 0;
        foreach (var g in glyphs) loca.AddRange(U32(offset += g.Length));
        var font = TrueTypeFont.Parse(Sfnt(glyphs.Length, ("loca", [.. loca]), ("glyf", [.. glyphs.SelectMany(g => g)])));

        Assert.Equal(new Garrobex.Pdf.PdfRectangle(left, bottom, right, top), Round(font.GetGlyph(gid)!.Bounds()));
        // Glyph 4 uses glyph 1 twice, and `ComponentGlyphs` lists both uses rather than removing
        // the duplicate.
        if (gid == 4) Assert.Equal(new[] { 1, 1 }, font.ComponentGlyphs(gid));
    }

    [Theory]
    // Stem hints with the width in front, then a hintmask whose operands are an implied vstem (3 stems → 1 mask byte).
    [InlineData("40 10 20 30 40 hstemhm 50 60 hintmask 0xE0 10 20 rmoveto 100 hlineto 100 vlineto -100 hlineto endchar", 640, 10, 20, 110, 120)]
    // A local and a global subroutine, each addressed with the bias 107.
    [InlineData("10 20 rmoveto -107 callsubr -106 callgsubr endchar", 500, 10, 20, 110, 70)]
    // Flex curves: flex (12 deltas + depth), hflex, flex1 (last point along the larger overall delta).
    [InlineData("0 0 rmoveto 10 20 30 40 50 60 70 80 90 100 110 120 50 flex endchar", 500, 0, 0, 360, 420)]
    [InlineData("0 0 rmoveto 10 20 30 40 50 60 70 hflex endchar", 500, 0, 0, 250, 30)]
    [InlineData("0 0 rmoveto 10 5 10 5 10 5 10 -5 10 -5 7 flex1 endchar", 500, 0, 0, 57, 15)]
    public void CffCharstring_FollowsHintsSubroutinesAndFlex(string program, double advance, double left, double bottom, double right, double top)
    {
        // Glyph 1 is the charstring under test, with two global and one local subroutine
        // available. In the subroutine case, the bias of 107 turns -107 into local index 0 ("100
        // hlineto") and -106 into global index 1 ("50 vlineto"). Starting from (10, 20), that
        // gives a right edge of 110 and a top of 70. Where the charstring has no width operand,
        // the expected advance is 500. The leading 40 in the hint case gives 40 + 600 = 640.
        var cff = CffFont.Parse(Cff(["endchar", program],
            globalSubrs: ["0 0 return", "50 vlineto return"], localSubrs: ["100 hlineto return"]));

        Assert.Equal(advance, cff.GetAdvance(1));
        Assert.Equal(new Garrobex.Pdf.PdfRectangle(left, bottom, right, top), Round(cff.GetGlyph(1)!.Bounds()));
    }

    [Fact]
    public void CffSeac_NamingItsOwnGlyph_DrawsTheBaseOnly()
    {
        // Glyph 2 (B) is seac of base A and accent B: itself.
        var cff = CffFont.Parse(Cff(["endchar", "0 0 rmoveto 100 hlineto 100 vlineto -100 hlineto endchar", "0 300 65 66 endchar"]));

        // Only the base glyph's 100 × 100 square is expected. A seac whose accent names the glyph
        // itself must not recurse into itself.
        Assert.Equal(new Garrobex.Pdf.PdfRectangle(0, 0, 100, 100), Round(cff.GetGlyph(2)!.Bounds()));
    }

    [Fact]
    public void UseCMap_OwnRangesOverrideTheInheritedOnes()
    {
        // The parent maps 0x20–0x7E to CIDs starting at 1 and maps A–Z to lowercase. The child
        // overrides 0x41–0x5A with CIDs from 500 and maps them to uppercase. So 0x42 gives CID 501
        // and "B". 0x30, which the child does not cover, falls back to the parent: 0x30 − 0x20 + 1
        // = 17.
        var parent = CMap.Parse(Encoding.ASCII.GetBytes("1 begincodespacerange <00> <FF> endcodespacerange\n"
            + "1 begincidrange <20> <7E> 1 endcidrange\n1 beginbfrange <41> <5A> <0061> endbfrange\n"));
        var child = CMap.Parse(Encoding.ASCII.GetBytes("/Parent usecmap\n"
            + "1 begincidrange <41> <5A> 500 endcidrange\n1 beginbfrange <41> <5A> <0041> endbfrange\n"), n => n == "Parent" ? parent : null);

        Assert.Equal(501, child.ToCid(0x42));
        Assert.Equal("B", child.ToUnicode(0x42));
        Assert.Equal(17, child.ToCid(0x30));
    }

    [Theory]
    [InlineData("Add-H", new byte[] { 0x30, 0x21, 0x46, 0x7C }, "亜日")]
    [InlineData("CNS1-H", new byte[] { 0x44, 0x21, 0x24, 0x21 }, "一０")]   // CNS 11643 plane 1
    [InlineData("CNS2-H", new byte[] { 0x21, 0x21 }, "乂")]                   // plane 2
    [InlineData("CNS-EUC-H", new byte[] { 0xC4, 0xA1, 0x41 }, "一A")]         // EUC-TW, not Big5
    public void PredefinedCjkCMaps_ReadTwoByteCodes(string encoding, byte[] bytes, string expected)
    {
        // The font has a non-embedded CID font and no ToUnicode, so codes and text depend entirely
        // on the named predefined CMap. The CNS-EUC case mixes a two-byte code with the one-byte
        // code 0x41.
        var font = PdfFont.Load(Dict(("Type", Name("Font")), ("Subtype", Name("Type0")), ("BaseFont", Name("Ryumin-Light")),
            ("Encoding", Name(encoding)), ("DescendantFonts", new PdfArray([Dict(("Type", Name("Font")),
                ("Subtype", Name("CIDFontType0")), ("BaseFont", Name("Ryumin-Light")))]))), null!);

        var codes = font.Decode(bytes).ToList();

        Assert.Equal(expected, string.Concat(codes.Select(c => font.ToUnicode(c))));
    }

    [Theory]
    [InlineData("gooda", 0x430)]      // the lowercase Cyrillic run starts at U+0430…
    [InlineData("goodya", 0x44F)]     // …and ends at U+044F
    [InlineData("u1F600", 0x1F600)]   // beyond the BMP, as the name written for it
    public void GlyphNames_ReadAsTheirCodePoints(string name, int codePoint)
    {
        // Checks both directions: the name's code point, and that the name produced for that code
        // point reads back to the same code point.
        Assert.Equal(codePoint, GlyphList.ToUnicode(name));
        Assert.Equal(codePoint, GlyphList.ToUnicode(GlyphList.ToName(codePoint)));
    }

    [Fact]
    public void EmbeddedFont_TabWrittenAsSpace_ExtractsAsSpace()
    {
        // Embeds a system font in a new document, encodes text containing a tab, then loads the
        // flushed font dictionary back as a `PdfFont`.
        var doc = PdfDocument.CreateNew();
        var embedded = EmbeddedFont.Create(doc, SystemFonts.Find("DejaVuSans")!)!;
        var glyphs = new List<EncodedGlyph>();

        Assert.True(embedded.TryEncode("a\tb c", glyphs, out _));
        embedded.Flush();

        var font = PdfFont.Load(embedded.Dictionary, doc);
        // Each glyph's two bytes form a big-endian code, so bytes 0x01, 0x2A give 0x012A. The tab
        // must extract as a plain space.
        Assert.Equal("a b c", string.Concat(glyphs.Select(g => font.ToUnicode(Code((g.Bytes[0] << 8) | g.Bytes[1], 2)))));
    }

    [Fact]
    public void ObservedCodes_LeaveTheProgramCmapToEncodeOtherCharacters()
    {
        // After one code has been observed for 'A', encoding "AB" must still succeed, which
        // requires 'B' to be found through the program's own cmap.
        byte[] program = DejaVuSans();
        var font = PdfFont.Load(Type0("CIDFontType2", "FontFile2", Stream(program)), null!);
        font.RegisterObservedCode("A", (uint)TrueTypeFont.Parse(program).UnicodeMap!['A'], 2);

        Assert.True(font.TryEncode("AB", [], out _));
    }

    [Theory]
    [InlineData("WinAnsiEncoding", 65, "B")]            // Differences win over the base encoding
    [InlineData("WinAnsiEncoding", 66, "C")]            // …and run on from their code
    [InlineData("WinAnsiEncoding", 67, "C")]            // untouched codes keep the base encoding
    [InlineData("WinAnsiEncoding", 0x80, "Euro")]
    [InlineData("WinAnsiEncoding", 0x96, "bullet")]     // restarted at 150
    [InlineData("WinAnsiEncoding", 0x81, null)]         // unused in WinAnsi
    [InlineData("MacRomanEncoding", 0xDB, "currency")]
    [InlineData("MacRomanEncoding", 0x27, "quotesingle")]
    [InlineData("StandardEncoding", 0x27, "quoteright")]
    public void EncodingDifferences_OverlayTheBaseEncoding(string baseEncoding, int code, string? expected)
    {
        // The Differences array gives codes 65 and 66 the names B and C, then restarts at 150
        // (0x96) with bullet. Every other code keeps the name from the base encoding.
        var font = PdfFont.Load(Dict(("Type", Name("Font")), ("Subtype", Name("Type1")), ("BaseFont", Name("Helvetica")),
            ("Encoding", Dict(("BaseEncoding", Name(baseEncoding)),
                ("Differences", new PdfArray([new PdfNumber(65), Name("B"), Name("C"), new PdfNumber(150), Name("bullet")]))))), null!);

        Assert.Equal(expected, font.GlyphName(code));
    }

    /// <summary>
    /// Rounds to six places so floating-point noise in the scaled bounds does not break the record
    /// equality.
    /// </summary>
    private static Garrobex.Pdf.PdfRectangle Round(Garrobex.Pdf.PdfRectangle r)
        => new(Math.Round(r.Left, 6), Math.Round(r.Bottom, 6), Math.Round(r.Right, 6), Math.Round(r.Top, 6));
}
