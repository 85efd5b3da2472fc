/*
 * Builds the font inputs that the font tests parse: PDF font dictionaries assembled from
 * PdfDictionary entries, and byte-exact CFF and sfnt programs written by hand. Cff lays out a
 * whole CFF file in two passes, first sizing every section with zero offsets and then filling in
 * the real ones. That works because DictData writes every operand in a fixed five-byte form.
 * Charstring turns readable operator text into Type 2 bytes for both glyphs and subroutines, Sfnt
 * wraps any tables behind a minimal head and maxp, and U16 and U32 supply the big-endian integers
 * all of these formats use.
 */
using System.Buffers.Binary;
using Garrobex.Pdf.Fonts;
using Garrobex.Pdf.Objects;

namespace Garrobex.Tests.Pdf.Fonts;

/// <summary>Font programs and font dictionaries made in the tests: tiny CFF and sfnt files, the installed DejaVu face.</summary>
internal static class FontData
{
    /// <summary>DejaVu Sans from the fonts folder SystemFonts reads ($HOME/.fonts; CI copies it there).</summary>
    public static byte[] DejaVuSans()
        => File.ReadAllBytes(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "DejaVuSans.ttf"));

    public static PdfDictionary Dict(params (string Key, PdfObject Value)[] entries)
    {
        var d = new PdfDictionary();
        foreach (var (key, value) in entries) d.Set(key, value);
        return d;
    }

    public static PdfName Name(string name) => PdfName.Get(name);

    /// <summary>
    /// The subtype goes on the stream's own dictionary, where FontFile3 programs declare Type1C or
    /// CIDFontType0C.
    /// </summary>
    public static PdfStream Stream(byte[] data, string? subtype = null)
    {
        var s = new PdfStream(data);
        if (subtype != null) s.Dictionary.Set("Subtype", subtype);
        return s;
    }

    /// <summary>A Type0 / Identity-H font over a CIDFontType0 or CIDFontType2 descendant.</summary>
    public static PdfDictionary Type0(string cidSubtype, string fileKey, PdfStream program, PdfObject? widths = null, PdfStream? toUnicode = null)
    {
        // The descendant gets a descriptor with Flags 4 and the program under fileKey (FontFile2
        // or FontFile3), which is what the tests rely on for IsEmbedded.
        var cidFont = Dict(("Type", Name("Font")), ("Subtype", Name(cidSubtype)), ("BaseFont", Name("Test")),
            ("FontDescriptor", Dict(("Flags", new PdfNumber(4)), (fileKey, program))));
        if (widths != null) cidFont.Set("W", widths);
        // Under Identity-H each two-byte code is taken as the CID directly.
        var font = Dict(("Type", Name("Font")), ("Subtype", Name("Type0")), ("BaseFont", Name("Test")),
            ("Encoding", Name("Identity-H")), ("DescendantFonts", new PdfArray([cidFont])));
        if (toUnicode != null) font.Set("ToUnicode", toUnicode);
        return font;
    }

    /// <summary>
    /// Cid is set equal to the code, as with an Identity mapping; NumBytes is 1 for simple fonts
    /// and 2 for Identity-H codes.
    /// </summary>
    public static GlyphCode Code(int code, int bytes = 1) => new() { Code = (uint)code, Cid = code, NumBytes = bytes };

    // ------------------------------------------------------------------ CFF

    /// <summary>
    /// A one-font CFF whose glyph 1, 2… are named A, B… (name-keyed) or are CIDs 10, 20… (CID-keyed).
    /// Its private dict has defaultWidthX 500, nominalWidthX 600 and the local subrs; the CID-keyed font
    /// puts glyph 0 in a font DICT of its own (defaultWidthX 300, no subrs), the rest in one with that private dict.
    /// </summary>
    public static byte[] Cff(string[] glyphs, string[]? globalSubrs = null, string[]? localSubrs = null, bool cidKeyed = false)
    {
        int n = glyphs.Length;
        // CFF header: major version 1, minor version 0, header size 4, offset size 4.
        byte[] header = [1, 0, 4, 4];
        // The two custom strings become SIDs 391 and 392, after the 391 standard strings, and the
        // CID-keyed top dict names them as its Registry and Ordering.
        byte[] names = Index([.. "Tiny"u8]), strings = Index([.. "Adobe"u8], [.. "Identity"u8]);
        byte[] gsubrs = Index([.. (globalSubrs ?? []).Select(Charstring)]);
        // Charset format 0 has one two-byte SID or CID per glyph from glyph 1 on, since glyph 0 is
        // implied. SID 33 + g gives the standard string A for g = 1, B for g = 2.
        var charset = new List<byte> { 0 };
        for (int g = 1; g < n; g++) charset.AddRange([0, (byte)(cidKeyed ? 10 * g : 33 + g)]);
        byte[] charStrings = Index([.. glyphs.Select(Charstring)]);
        // Three entries of one operand each take 5 + 1 bytes apiece, 18 in all. The Subrs offset
        // counts from the start of the private dict, so 18 places the local subrs right after it.
        byte[] priv = DictData((20, [500]), (21, [600]), (19, [18])); // 18 = its own length: the subrs follow it
        byte[] subrs = Index([.. (localSubrs ?? []).Select(Charstring)]);
        // This private dict serves the first font DICT in the CID-keyed layout.
        byte[] plainPriv = DictData((20, [300]));
        // Top dict for either layout. The CID-keyed one begins with the ROS operator and points at
        // FDArray and FDSelect instead of a single Private.
        byte[] Top(int[] o) => cidKeyed
            ? DictData((1230, [391, 392, 0]), (15, [o[0]]), (17, [o[1]]), (1236, [o[2]]), (1237, [o[3]]))
            : DictData((15, [o[0]]), (17, [o[1]]), (18, [priv.Length, o[2]]));

        // Sizes the top INDEX with dummy zero offsets. Each operand takes five bytes whatever its
        // value, so the real top dict has the same length later and the offsets computed here stay
        // correct.
        int charsetAt = header.Length + names.Length + Index(Top(new int[4])).Length + strings.Length + gsubrs.Length;
        // Sections follow in file order: charset, charstrings, private dict, local subrs, then the
        // CID-only parts.
        int charStringsAt = charsetAt + charset.Count, privAt = charStringsAt + charStrings.Length;
        int plainPrivAt = privAt + priv.Length + subrs.Length;
        // Font DICT 0 gets the plain private dict, and font DICT 1 gets the one with widths
        // 500/600 and the subrs.
        byte[] fdArray = Index(DictData((18, [plainPriv.Length, plainPrivAt])), DictData((18, [priv.Length, privAt])));
        int fdArrayAt = plainPrivAt + plainPriv.Length, fdSelectAt = fdArrayAt + fdArray.Length;
        // After the format byte 3 come nRanges 2, the ranges (glyph 0, FD 0) and (glyph 1, FD 1),
        // and the sentinel, which is the glyph count n.
        byte[] fdSelect = [3, 0, 2, 0, 0, 0, 0, 1, 1, (byte)(n >> 8), (byte)n]; // format 3: glyph 0 → FD 0, 1… → FD 1
        byte[] top = Index(Top(cidKeyed ? [charsetAt, charStringsAt, fdArrayAt, fdSelectAt] : [charsetAt, charStringsAt, privAt]));
        return [.. header, .. names, .. top, .. strings, .. gsubrs, .. charset, .. charStrings, .. priv, .. subrs,
            .. cidKeyed ? [.. plainPriv, .. fdArray, .. fdSelect] : Array.Empty<byte>()];
    }

    /// <summary>A Type 2 charstring from text: numbers, operator names, and 0x.. for raw (hintmask) bytes.</summary>
    public static byte[] Charstring(string program)
    {
        // Operator codes of Type 2 charstrings; the two-byte ones start with the escape byte 12.
        var ops = new Dictionary<string, byte[]>
        {
            ["hstemhm"] = [18], ["vstem"] = [3], ["hintmask"] = [19], ["rmoveto"] = [21], ["rlineto"] = [5],
            ["hlineto"] = [6], ["vlineto"] = [7], ["rrcurveto"] = [8], ["callsubr"] = [10], ["callgsubr"] = [29],
            ["return"] = [11], ["endchar"] = [14], ["hflex"] = [12, 34], ["flex"] = [12, 35], ["flex1"] = [12, 37],
        };
        var bytes = new List<byte>();
        // RemoveEmptyEntries lets runs of spaces act as a single separator.
        foreach (var token in program.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Anything that is neither an operator nor 0x.. becomes a shortint: byte 28 then a
            // big-endian 16-bit value, so short.Parse throws outside −32768 to 32767.
            if (ops.TryGetValue(token, out var op)) bytes.AddRange(op);
            else if (token.StartsWith("0x")) bytes.Add(Convert.ToByte(token[2..], 16));
            else { short v = short.Parse(token); bytes.AddRange([28, (byte)(v >> 8), (byte)v]); }
        }
        return [.. bytes];
    }

    /// <summary>
    /// Writes a CFF INDEX: a two-byte count, offset size 4, count + 1 offsets starting at 1, then
    /// the data. An empty INDEX is just the zero count, two bytes.
    /// </summary>
    private static byte[] Index(params byte[][] items)
    {
        var b = new List<byte>();
        b.AddRange(U16(items.Length));
        if (items.Length == 0) return [.. b];
        b.Add(4);
        int offset = 1;
        b.AddRange(U32(offset));
        // Each offset is the running total, starting from 1; items of 3 and 5 bytes give offsets
        // 1, 4, 9.
        foreach (var item in items) b.AddRange(U32(offset += item.Length));
        foreach (var item in items) b.AddRange(item);
        return [.. b];
    }

    /// <summary>
    /// Writes DICT data as operands followed by the operator. Op values of 1200 and above stand for
    /// two-byte operators, escape 12 then op − 1200.
    /// </summary>
    private static byte[] DictData(params (int Op, int[] Args)[] entries)
    {
        var b = new List<byte>();
        foreach (var (op, args) in entries)
        {
            // Byte 29 introduces a 32-bit integer, so each operand is exactly five bytes whatever
            // its value.
            foreach (int a in args) { b.Add(29); b.AddRange(U32(a)); }
            b.AddRange(op >= 1200 ? [12, (byte)(op - 1200)] : [(byte)op]);
        }
        return [.. b];
    }

    // ------------------------------------------------------------------ sfnt

    /// <summary>An sfnt with a head (1000 units, long loca), a maxp, and the given tables.</summary>
    public static byte[] Sfnt(int glyphCount, params (string Tag, byte[] Data)[] tables)
    {
        // The head table at its full 54 bytes, all zero except unitsPerEm 1000 at offset 18 and
        // indexToLocFormat 1 (long offsets) at offset 50.
        var head = new byte[54];
        BinaryPrimitives.WriteUInt16BigEndian(head.AsSpan(18), 1000);
        BinaryPrimitives.WriteInt16BigEndian(head.AsSpan(50), 1);
        // maxp version 0.5, which holds only the version and numGlyphs.
        byte[] maxp = [0, 0, 0x50, 0, .. U16(glyphCount)];
        // head and maxp always come first, ahead of the caller's tables.
        var all = tables.Prepend(("maxp", maxp)).Prepend(("head", head)).ToList();
        // Offset table: sfnt version 1.0, the table count, and zeros for the three search fields.
        var file = new List<byte>([0, 1, 0, 0, .. U16(all.Count), 0, 0, 0, 0, 0, 0]);
        // Table data starts after the 12-byte offset table and 16 bytes of record per table.
        int offset = 12 + 16 * all.Count;
        foreach (var (tag, data) in all)
        {
            // Each record holds the tag, a zero checksum, the offset and the length. The tag has
            // to be four ASCII characters to keep the record 16 bytes.
            file.AddRange([.. tag.Select(c => (byte)c), 0, 0, 0, 0, .. U32(offset), .. U32(data.Length)]);
            // Offsets advance by the length rounded up to a multiple of 4, so 54 becomes 56,
            // matching the padding written below.
            offset += (data.Length + 3) & ~3;
        }
        // Pads each table's data with zeros to the same 4-byte boundary the records assumed.
        foreach (var (_, data) in all) file.AddRange([.. data, .. new byte[((data.Length + 3) & ~3) - data.Length]]);
        return [.. file];
    }

    /// <summary>
    /// Big-endian, keeping the low 16 bits; negative values wrap, so −1 gives FF FF.
    /// </summary>
    public static byte[] U16(int v) => [(byte)(v >> 8), (byte)v];

    /// <summary>
    /// Big-endian over all 32 bits of the value.
    /// </summary>
    public static byte[] U32(int v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
}
