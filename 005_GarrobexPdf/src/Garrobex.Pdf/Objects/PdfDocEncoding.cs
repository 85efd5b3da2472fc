using System.Text;

namespace Garrobex.Pdf.Objects;

/// <summary>
/// The PDFDocEncoding character set used for text strings that lack a UTF-16 byte order
/// mark (annotation contents, bookmark titles, metadata, form-field values). Single bytes
/// map 1:1 onto Unicode, except for the 0x18–0x1F and 0x80–0xA0 ranges, which carry
/// general punctuation and symbols.
/// </summary>
public static class PdfDocEncoding
{
    /// <summary>
    /// Table must be declared before Reverse: static initializers run in textual order, and
    /// BuildReverse reads Table.
    /// </summary>
    private static readonly char[] Table = BuildTable();
    private static readonly Dictionary<char, byte> Reverse = BuildReverse();

    private static char[] BuildTable()
    {
        var t = new char[256];
        for (int i = 0; i < 256; i++) t[i] = (char)i;

        t[0x18] = '˘'; t[0x19] = 'ˇ'; t[0x1A] = 'ˆ'; t[0x1B] = '˙';
        t[0x1C] = '˝'; t[0x1D] = '˛'; t[0x1E] = '˚'; t[0x1F] = '˜';
        t[0x7F] = '�';

        t[0x80] = '•'; t[0x81] = '†'; t[0x82] = '‡'; t[0x83] = '…';
        t[0x84] = '—'; t[0x85] = '–'; t[0x86] = 'ƒ'; t[0x87] = '⁄';
        t[0x88] = '‹'; t[0x89] = '›'; t[0x8A] = '−'; t[0x8B] = '‰';
        t[0x8C] = '„'; t[0x8D] = '“'; t[0x8E] = '”'; t[0x8F] = '‘';
        t[0x90] = '’'; t[0x91] = '‚'; t[0x92] = '™'; t[0x93] = 'ﬁ';
        t[0x94] = 'ﬂ'; t[0x95] = 'Ł'; t[0x96] = 'Œ'; t[0x97] = 'Š';
        t[0x98] = 'Ÿ'; t[0x99] = 'Ž'; t[0x9A] = 'ı'; t[0x9B] = 'ł';
        t[0x9C] = 'œ'; t[0x9D] = 'š'; t[0x9E] = 'ž'; t[0x9F] = '�';
        t[0xA0] = '€';
        t[0xAD] = '�';

        return t;
    }

    private static Dictionary<char, byte> BuildReverse()
    {
        var r = new Dictionary<char, byte>();
        // Walking down from 255 means that if two codes share a character, the lowest code wins.
        for (int i = 255; i >= 0; i--)
            if (Table[i] != '�') r[Table[i]] = (byte)i;
        return r;
    }

    /// <summary>Decodes a PDFDocEncoded byte string.</summary>
    public static string Decode(ReadOnlySpan<byte> bytes)
    {
        var sb = new StringBuilder(bytes.Length);
        foreach (var b in bytes) sb.Append(Table[b]);
        return sb.ToString();
    }

    /// <summary>True when every character of <paramref name="text"/> fits PDFDocEncoding.</summary>
    public static bool CanEncode(string text)
    {
        // Empty text counts as encodable.
        foreach (var ch in text)
            if (!Reverse.ContainsKey(ch)) return false;
        return true;
    }

    /// <summary>Encodes <paramref name="text"/>; unmappable characters become '?'.</summary>
    public static byte[] Encode(string text)
    {
        var bytes = new byte[text.Length];
        for (int i = 0; i < text.Length; i++)
            bytes[i] = Reverse.TryGetValue(text[i], out var b) ? b : (byte)'?';
        return bytes;
    }
}
