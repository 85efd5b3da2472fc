using System.Buffers.Binary;
using System.IO;

namespace Garrobex.Pdf.Fonts;

/// <summary>
/// TrueType font subsetting. Glyph ids are kept stable: the subset holds every
/// glyph id up to the highest one used, and only the requested glyphs, their
/// composite components and .notdef keep their outlines; all other glyf
/// entries are left empty (length-0 loca gaps).
///
/// Only head, hhea, maxp, OS/2, cvt, fpgm and prep are carried over from the
/// source font; hmtx, loca, glyf and a nameless post table are rebuilt.
/// </summary>
public static class TrueTypeSubsetter
{
    /// <summary>Subsets <paramref name="font"/> to the given glyph ids plus the composite components they reference.</summary>
    public static byte[] Subset(TrueTypeFont font, IEnumerable<int> glyphIds)
    {
        if (!font.HasGlyf)
            throw new PdfException("Subsetting requires glyf outlines");
        _ = font.Loca;                                            // validate table presence eagerly
        var glyphCount = font.GlyphCount;
        // closure over composite references, plus .notdef
        var used = new SortedSet<int> { 0 };
        // Id 0 is already in the set, and out-of-range or negative ids are dropped.
        var work = new Stack<int>(glyphIds.Where(g => g > 0 && g < glyphCount));
        while (work.Count > 0)
        {
            var g = work.Pop();
            // Add returns false for ids already taken, which stops repeated or cyclic composite
            // references from looping.
            if (!used.Add(g)) continue;
            foreach (var sub in font.ComponentGlyphs(g))
                if (sub < glyphCount && !used.Contains(sub)) work.Push(sub);
        }
        // Ids stay unchanged, so the subset keeps every id up to the highest one used. For
        // example, used {0,3,7} gives n=8 and a loca of 9 entries.
        var n = used.Max + 1;
        // ---- new glyf + loca -----------------------------------------------------
        var glyf = new MemoryStream();
        var offsets = new int[n + 1];
        for (var nid = 0; nid < n; nid++)
        {
            // The offset is recorded before the skip, so an unused id shares its offset with the
            // next one and gets a zero-length outline.
            offsets[nid] = (int)glyf.Length;
            if (!used.Contains(nid)) continue;
            var glyph = font.GlyphRecord(nid);
            glyf.Write(glyph);
            while (glyf.Length % 4 != 0) glyf.WriteByte(0);
        }
        offsets[n] = (int)glyf.Length;
        var loca = new byte[(n + 1) * 4];
        for (var nid = 0; nid <= n; nid++)
            BinaryPrimitives.WriteInt32BigEndian(loca.AsSpan(nid * 4), offsets[nid]);
        // ---- output tables -------------------------------------------------------
        var tables = new List<(string Tag, byte[] Data)>();
        // head: indexToLocFormat=1 (long) regardless of source
        var head = Tbl("head");
        if (head.Length < 54) throw new PdfException("TrueType: missing head table");
        // This sets indexToLocFormat to 1 because loca is written with 32-bit offsets, whatever
        // format the source font used.
        BinaryPrimitives.WriteInt16BigEndian(head.AsSpan(50), 1);
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(8), 0);   // checksumAdjustment recomputed at assembly
        tables.Add(("head", head));
        var hhea = Tbl("hhea");
        if (hhea.Length < 36) throw new PdfException("TrueType: missing hhea table");
        // numberOfHMetrics equals n because hmtx holds a full advance/bearing pair for every
        // glyph, with no trailing bearing-only array.
        BinaryPrimitives.WriteUInt16BigEndian(hhea.AsSpan(34), (ushort)n);
        tables.Add(("hhea", hhea));
        var maxp = Tbl("maxp");
        if (maxp.Length < 6) throw new PdfException("TrueType: missing maxp table");
        BinaryPrimitives.WriteUInt16BigEndian(maxp.AsSpan(4), (ushort)n);
        tables.Add(("maxp", maxp));
        var os2 = Tbl("OS/2");
        if (os2.Length != 0) tables.Add(("OS/2", os2));
        var hmtx = new byte[n * 4];                  // build fresh
        for (var nid = 0; nid < n; nid++)
        {
            BinaryPrimitives.WriteUInt16BigEndian(hmtx.AsSpan(nid * 4), (ushort)Math.Clamp(font.GetAdvance(nid), 0, 65535));
            BinaryPrimitives.WriteInt16BigEndian(hmtx.AsSpan(nid * 4 + 2), (short)Math.Clamp(font.GetLeftSideBearing(nid), short.MinValue, short.MaxValue));
        }
        tables.Add(("hmtx", hmtx));
        var cvt = Tbl("cvt ");                       // grid-fitting program data
        if (cvt.Length != 0) tables.Add(("cvt ", cvt));
        var fpgm = Tbl("fpgm");
        if (fpgm.Length != 0) tables.Add(("fpgm", fpgm));
        var prep = Tbl("prep");
        if (prep.Length != 0) tables.Add(("prep", prep));
        tables.Add(("loca", loca));
        tables.Add(("glyf", glyf.ToArray()));
        // post v3.0 without glyph names
        var post = new byte[32];
        BinaryPrimitives.WriteUInt32BigEndian(post.AsSpan(0), 0x00030000);
        var srcPost = Tbl("post");
        if (srcPost.Length >= 32) Array.Copy(srcPost, 4, post, 4, 28);   // keep italic angle, underline metrics, isFixedPitch
        tables.Add(("post", post));
        return Assemble(tables);

        byte[] Tbl(string tag)
        {
            if (!font.TryGetTable(tag, out var o, out var l)) return Array.Empty<byte>();
            return font.RawData.AsSpan(o, l).ToArray();
        }
    }

    internal static byte[] Assemble(List<(string Tag, byte[] Data)> tables)
    {
        // The directory must be in ordinal tag order, so "OS/2" sorts before lowercase tags.
        tables.Sort((a, b) => string.CompareOrdinal(a.Tag, b.Tag));
        var numTables = tables.Count;
        var headerSize = 12 + 16 * numTables;
        var total = headerSize;
        foreach (var (_, d) in tables) total += (d.Length + 3) & ~3;
        var font = new byte[total];
        var span = font.AsSpan();
        BinaryPrimitives.WriteUInt32BigEndian(span, 0x00010000);
        BinaryPrimitives.WriteUInt16BigEndian(span[4..], (ushort)numTables);
        var p = 1; var ld = 0;
        // These are the directory binary-search fields. With 9 tables: searchRange 128,
        // entrySelector 3, rangeShift 16.
        while (p * 2 <= numTables) { p *= 2; ld++; }
        BinaryPrimitives.WriteUInt16BigEndian(span[6..], (ushort)(p * 16));
        BinaryPrimitives.WriteUInt16BigEndian(span[8..], (ushort)ld);
        BinaryPrimitives.WriteUInt16BigEndian(span[10..], (ushort)(numTables * 16 - p * 16));
        var dataOff = headerSize;
        var headPos = -1;
        for (var i = 0; i < numTables; i++)
        {
            var (tag, data) = tables[i];
            var rec = 12 + i * 16;
            System.Text.Encoding.ASCII.GetBytes(tag.PadRight(4).Substring(0, 4)).CopyTo(font, rec);
            data.CopyTo(font, dataOff);
            // The checksum is taken from the copy already in the buffer. That copy includes head
            // with its adjustment still zero, as the format requires for head's table checksum.
            BinaryPrimitives.WriteUInt32BigEndian(span[(rec + 4)..], Checksum(font, dataOff, data.Length));
            BinaryPrimitives.WriteUInt32BigEndian(span[(rec + 8)..], (uint)dataOff);
            BinaryPrimitives.WriteUInt32BigEndian(span[(rec + 12)..], (uint)data.Length);
            if (tag == "head") headPos = dataOff;
            dataOff += (data.Length + 3) & ~3;
        }
        if (headPos >= 0)
        {
            var whole = Checksum(font, 0, font.Length);
            // The sum covers the whole font while checksumAdjustment is still zero, which is why
            // the Subset method clears it. The standard sets the field to 0xB1B0AFBA minus that
            // sum, with wraparound.
            BinaryPrimitives.WriteUInt32BigEndian(span[(headPos + 8)..], 0xB1B0AFBAu - whole);
        }
        return font;
    }

    private static uint Checksum(byte[] data, int offset, int length)
    {
        uint sum = 0;
        var end = offset + length;
        for (var i = offset; i < end; i += 4)
        {
            uint v = 0;
            // A length that isn't a multiple of 4 is summed as if padded with zero bytes.
            for (var k = 0; k < 4; k++) v = (v << 8) | (i + k < end ? data[i + k] : 0u);
            sum += v;
        }
        return sum;
    }
}
