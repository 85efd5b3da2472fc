namespace Garrobex.Pdf.Fonts;

using System.Text;
using Garrobex.Pdf.Graphics;

/// <summary>
/// A TrueType / OpenType font program (sfnt): the table directory, character maps, metrics and
/// glyph outlines in glyph units with y up (quadratic glyf contours with composites resolved, or the
/// CFF table of an OpenType font through <see cref="Cff"/>).
/// </summary>
public sealed class TrueTypeFont
{
    private readonly Dictionary<string, (int Offset, int Length)> _tables = new(StringComparer.Ordinal);
    private int[]? _loca;
    private int _glyfOffset;
    private int _hmtxOffset, _hmtxLength, _numberOfHMetrics;

    private TrueTypeFont(byte[] data) => RawData = data;

    /// <summary>The whole font file; the offsets <see cref="TryGetTable"/> gives point into it.</summary>
    public byte[] RawData { get; }

    /// <summary>Glyph units per em (head).</summary>
    public int UnitsPerEm { get; private set; } = 1000;

    /// <summary>Number of glyphs (maxp, else the CFF table's).</summary>
    public int GlyphCount { get; private set; }

    /// <summary>Whether the font has glyf/loca quadratic outlines.</summary>
    public bool HasGlyf => _loca != null;

    /// <summary>Whether the font has a cmap table with at least one readable subtable.</summary>
    public bool HasCmap { get; private set; }

    /// <summary>Whether glyphs can be drawn: glyf outlines or a CFF table.</summary>
    public bool HasOutlines => HasGlyf || Cff != null;

    /// <summary>The CFF table of an OpenType (OTTO) font, or null.</summary>
    public CffFont? Cff { get; private set; }

    /// <summary>Unicode code point → glyph id, from the (3,10), (3,1) or Unicode-platform cmap; without
    /// any cmap, from the post table's glyph names.</summary>
    public Dictionary<int, int>? UnicodeMap { get; private set; }

    /// <summary>Character code → glyph id from the (3,0) symbol cmap (codes usually at 0xF000 + byte).</summary>
    public Dictionary<int, int>? SymbolMap { get; private set; }

    /// <summary>Mac Roman code → glyph id from the (1,0) cmap.</summary>
    public Dictionary<int, int>? MacRomanMap { get; private set; }

    /// <summary>Glyph name → glyph id from a format 1 or 2 post table.</summary>
    public Dictionary<string, int>? PostNames { get; private set; }

    /// <summary>hhea ascender, descender and line gap in glyph units.</summary>
    public (int ascent, int descent, int lineGap) HheaMetrics { get; private set; }

    /// <summary>post isFixedPitch and italic angle in degrees.</summary>
    public (bool isFixedPitch, double italicAngle) PostMetrics { get; private set; }

    /// <summary>OS/2 weight class and cap height (0 when the table has none).</summary>
    public (int weightClass, int capHeight) Os2Metrics { get; private set; }

    /// <summary>head bounding box of all glyphs in glyph units.</summary>
    public (int xMin, int yMin, int xMax, int yMax) FontBBox { get; private set; }

    /// <summary>Glyph data offsets into glyf (GlyphCount + 1 entries); throws when the font has no loca/glyf.</summary>
    public int[] Loca => _loca ?? throw new PdfException("TrueType: missing loca/glyf table");

    /// <summary>Parses an sfnt font (TrueType, OpenType/CFF, or the first face of a collection).</summary>
    /// <exception cref="PdfException">The data is not an sfnt font.</exception>
    public static TrueTypeFont Parse(byte[] data)
    {
        var font = new TrueTypeFont(data);
        font.ReadDirectory();
        font.ReadTables();
        return font;
    }

    /// <summary>Finds a table by its four-character tag.</summary>
    public bool TryGetTable(string tag, out int offset, out int length)
    {
        bool found = _tables.TryGetValue(tag, out var t);
        (offset, length) = t;
        return found;
    }

    /// <summary>Advance width of a glyph in glyph units (hmtx).</summary>
    public int GetAdvance(int gid)
    {
        if (gid < 0 || _numberOfHMetrics == 0) return 0;
        int p = Math.Min(gid, _numberOfHMetrics - 1) * 4;
        return p + 2 <= _hmtxLength ? U16(_hmtxOffset + p) : 0;
    }

    /// <summary>Left side bearing of a glyph in glyph units (hmtx).</summary>
    public int GetLeftSideBearing(int gid)
    {
        if (gid < 0) return 0;
        int p = gid < _numberOfHMetrics ? gid * 4 + 2 : _numberOfHMetrics * 4 + (gid - _numberOfHMetrics) * 2;
        return p + 2 <= _hmtxLength ? S16(_hmtxOffset + p) : 0;
    }

    /// <summary>The raw glyf record of a glyph (empty for a glyph without outline).</summary>
    public ReadOnlySpan<byte> GlyphRecord(int gid)
    {
        if (_loca == null || gid < 0 || gid + 1 >= _loca.Length) return [];
        int start = _loca[gid], end = _loca[gid + 1];
        return end > start ? RawData.AsSpan(_glyfOffset + start, end - start) : [];
    }

    /// <summary>The glyph ids a composite glyph refers to directly (none for a simple glyph).</summary>
    public IEnumerable<int> ComponentGlyphs(int gid)
    {
        var components = new List<int>();
        if (GlyphStart(gid, out int p) && S16(p) < 0)
        {
            int q = p + 10, flags;
            do
            {
                flags = U16(q);
                components.Add(U16(q + 2));
                q += 4 + ComponentArgumentSize(flags);
            }
            while ((flags & MoreComponents) != 0 && q < RawData.Length);
        }
        return components;
    }

    /// <summary>
    /// The outline of a glyph in glyph units, y up (composites resolved); an empty path for a glyph
    /// without contours, null for a glyph id the font does not have.
    /// </summary>
    public VectorPath? GetGlyph(int gid)
    {
        if (!HasGlyf) return Cff?.GetGlyph(gid);
        if (gid < 0 || gid + 1 >= _loca!.Length) return null;
        var points = new List<(double X, double Y, bool On)>();
        var ends = new List<int>();
        AppendOutline(gid, points, ends, 0);
        var path = new VectorPath();
        int start = 0;
        foreach (int end in ends)
        {
            if (end >= start && end < points.Count) AddContour(path, points, start, end);
            start = Math.Max(start, end + 1);
        }
        return path;
    }

    // ------------------------------------------------------------------ tables

    private void ReadDirectory()
    {
        var d = RawData;
        if (d.Length < 12) throw new PdfException("TrueType: file too short");
        int dir = 0;
        if ((uint)U32(0) == 0x74746366) dir = U32(12); // 'ttcf': the first face
        uint version = (uint)U32(dir);
        if (version is not (0x00010000 or 0x74727565 or 0x4F54544F)) // 1.0, 'true', 'OTTO'
            throw new PdfException("TrueType: not an sfnt font");
        int count = U16(dir + 4);
        for (int i = 0; i < count; i++)
        {
            int rec = dir + 12 + i * 16;
            if (rec + 16 > d.Length) break;
            int offset = U32(rec + 8), length = U32(rec + 12);
            if ((uint)offset > (uint)d.Length) continue;
            if ((uint)length > (uint)(d.Length - offset)) length = d.Length - offset;
            _tables.TryAdd(Encoding.ASCII.GetString(d, rec, 4), (offset, length));
        }
        if (_tables.Count == 0) throw new PdfException("TrueType: no tables");
    }

    private void ReadTables()
    {
        int indexToLocFormat = 0;
        if (TryGetTable("head", out int o, out int len) && len >= 54)
        {
            int upem = U16(o + 18);
            if (upem is >= 16 and <= 16384) UnitsPerEm = upem;
            FontBBox = (S16(o + 36), S16(o + 38), S16(o + 40), S16(o + 42));
            indexToLocFormat = S16(o + 50);
        }
        if (TryGetTable("maxp", out o, out len) && len >= 6) GlyphCount = U16(o + 4);
        if (TryGetTable("hhea", out o, out len) && len >= 36)
        {
            HheaMetrics = (S16(o + 4), S16(o + 6), S16(o + 8));
            _numberOfHMetrics = U16(o + 34);
        }
        if (TryGetTable("hmtx", out o, out len)) (_hmtxOffset, _hmtxLength) = (o, len);
        if (TryGetTable("OS/2", out o, out len) && len >= 6)
            Os2Metrics = (U16(o + 4), U16(o) >= 2 && len >= 90 ? S16(o + 88) : 0);
        if (TryGetTable("post", out o, out len) && len >= 16)
        {
            PostMetrics = (U32(o + 12) != 0, U32(o + 4) / 65536.0);
            ReadPostNames(o, len);
        }
        if (TryGetTable("CFF ", out o, out len) && len > 4)
        {
            Cff = CffFont.Parse(RawData.AsSpan(o, len).ToArray());
            if (GlyphCount == 0) GlyphCount = Cff.GlyphCount;
        }
        if (TryGetTable("loca", out int lo, out int loLen) && TryGetTable("glyf", out int go, out int goLen))
            ReadLoca(lo, loLen, go, goLen, indexToLocFormat == 0);
        ReadCmap();
        if (!HasCmap && PostNames != null)
        {
            // No cmap at all: the glyph names say which character each glyph draws.
            UnicodeMap = [];
            foreach (var (name, gid) in PostNames)
                if (gid > 0 && GlyphList.ToUnicode(name) is int cp and >= 0) UnicodeMap.TryAdd(cp, gid);
        }
    }

    private void ReadLoca(int lo, int loLen, int glyfOffset, int glyfLength, bool shortFormat)
    {
        int size = shortFormat ? 2 : 4;
        int count = GlyphCount > 0 ? GlyphCount : loLen / size - 1;
        if (count <= 0) return;
        GlyphCount = count;
        _glyfOffset = glyfOffset;
        var loca = new int[count + 1];
        for (int i = 0; i <= count; i++)
        {
            int at = i * size;
            int v = at + size > loLen ? (i > 0 ? loca[i - 1] : 0) : shortFormat ? U16(lo + at) * 2 : U32(lo + at);
            loca[i] = Math.Clamp(v, 0, glyfLength);
        }
        _loca = loca;
    }

    private void ReadPostNames(int o, int len)
    {
        int format = U32(o);
        if (format == 0x00010000)
        {
            PostNames = new(StringComparer.Ordinal);
            for (int i = 0; i < Math.Min(GlyphCount, MacGlyphNames.Length); i++) PostNames.TryAdd(MacGlyphNames[i], i);
        }
        else if (format == 0x00020000 && len >= 34)
        {
            int n = U16(o + 32), end = o + len;
            var extra = new List<string>();
            for (int p = o + 34 + n * 2; p < end;)
            {
                int l = RawData[p];
                if (p + 1 + l > end) break;
                extra.Add(Encoding.Latin1.GetString(RawData, p + 1, l));
                p += 1 + l;
            }
            PostNames = new(StringComparer.Ordinal);
            for (int gid = 0; gid < n; gid++)
            {
                int index = U16(o + 34 + gid * 2);
                string? name = index < 258 ? MacGlyphNames[index] : index - 258 < extra.Count ? extra[index - 258] : null;
                if (!string.IsNullOrEmpty(name)) PostNames.TryAdd(name, gid);
            }
        }
    }

    private void ReadCmap()
    {
        if (!TryGetTable("cmap", out int o, out int len) || len < 4) return;
        Dictionary<int, int>? bmp = null, full = null, unicodePlatform = null;
        int count = U16(o + 2);
        for (int i = 0; i < count && 4 + i * 8 + 8 <= len; i++)
        {
            int rec = o + 4 + i * 8;
            int platform = U16(rec), encoding = U16(rec + 2), sub = U32(rec + 4);
            if (sub <= 0 || sub >= len) continue;
            var map = ReadCmapSubtable(o + sub, o + len);
            if (map == null) continue;
            HasCmap = true;
            switch (platform, encoding)
            {
                case (3, 1): bmp ??= map; break;
                case (3, 10): full ??= map; break;
                case (3, 0): SymbolMap ??= map; break;
                case (1, 0): MacRomanMap ??= map; break;
                case (0, _): unicodePlatform ??= map; break;
            }
        }
        UnicodeMap = full ?? bmp ?? unicodePlatform;
    }

    /// <summary>Reads a cmap subtable of format 0, 4, 6 or 12; null for any other format.</summary>
    private Dictionary<int, int>? ReadCmapSubtable(int p, int end)
    {
        var map = new Dictionary<int, int>();
        switch (U16(p))
        {
            case 0:
                for (int c = 0; c < 256 && p + 6 + c < end; c++)
                    if (RawData[p + 6 + c] is > 0 and var g) map[c] = g;
                break;
            case 4:
            {
                int segX2 = U16(p + 6);
                int ends = p + 14, starts = ends + segX2 + 2, deltas = starts + segX2, ranges = deltas + segX2;
                for (int s = 0; s < segX2 / 2; s++)
                {
                    int last = U16(ends + s * 2), first = U16(starts + s * 2), delta = U16(deltas + s * 2);
                    int rangePos = ranges + s * 2, rangeOffset = U16(rangePos);
                    for (int c = first; c <= last && c != 0xFFFF; c++)
                    {
                        int g = rangeOffset == 0 ? c : U16(rangePos + rangeOffset + (c - first) * 2);
                        if (rangeOffset != 0 && g == 0) continue;
                        g = (g + delta) & 0xFFFF;
                        if (g != 0) map.TryAdd(c, g);
                    }
                }
                break;
            }
            case 6:
            {
                int first = U16(p + 6), n = U16(p + 8);
                for (int i = 0; i < n; i++)
                    if (U16(p + 10 + i * 2) is > 0 and var g) map.TryAdd(first + i, g);
                break;
            }
            case 12:
            {
                int groups = U32(p + 12);
                for (int i = 0; i < groups && p + 16 + i * 12 + 12 <= end; i++)
                {
                    int q = p + 16 + i * 12;
                    int first = U32(q), last = Math.Min(U32(q + 4), 0x10FFFF), g = U32(q + 8);
                    for (int c = first; c >= 0 && c <= last; c++, g++)
                        if (g != 0) map.TryAdd(c, g);
                }
                break;
            }
            default:
                return null;
        }
        return map;
    }

    // ------------------------------------------------------------------ glyf

    private const int ArgsAreWords = 0x1, ArgsAreXy = 0x2, HaveScale = 0x8, MoreComponents = 0x20,
        HaveXyScale = 0x40, HaveTwoByTwo = 0x80, ScaledComponentOffset = 0x800;

    private static int ComponentArgumentSize(int flags)
        => ((flags & ArgsAreWords) != 0 ? 4 : 2)
           + ((flags & HaveScale) != 0 ? 2 : (flags & HaveXyScale) != 0 ? 4 : (flags & HaveTwoByTwo) != 0 ? 8 : 0);

    /// <summary>Offset of a glyph's record in RawData, false for a glyph without outline.</summary>
    private bool GlyphStart(int gid, out int offset)
    {
        offset = 0;
        if (_loca == null || gid < 0 || gid + 1 >= _loca.Length || _loca[gid + 1] - _loca[gid] < 10) return false;
        offset = _glyfOffset + _loca[gid];
        return true;
    }

    /// <summary>Adds a glyph's points and contour end indices (composites resolved into their components).</summary>
    private void AppendOutline(int gid, List<(double X, double Y, bool On)> points, List<int> ends, int depth)
    {
        if (!GlyphStart(gid, out int p)) return;
        int contours = S16(p);
        if (contours >= 0)
            AppendSimple(p, contours, points, ends);
        else if (depth < 8)
            AppendComposite(p, points, ends, depth);
    }

    private void AppendSimple(int p, int contours, List<(double X, double Y, bool On)> points, List<int> ends)
    {
        int basePoint = points.Count, q = p + 10, nPoints = 0;
        for (int c = 0; c < contours; c++, q += 2)
        {
            nPoints = U16(q) + 1;
            ends.Add(basePoint + nPoints - 1);
        }
        q += 2 + U16(q); // instructions
        var flags = new byte[nPoints];
        for (int i = 0; i < nPoints;)
        {
            byte f = B(q++);
            flags[i++] = f;
            if ((f & 8) != 0)
                for (int repeat = B(q++); repeat > 0 && i < nPoints; repeat--) flags[i++] = f;
        }
        var xs = new int[nPoints];
        for (int i = 0, x = 0; i < nPoints; i++)
        {
            byte f = flags[i];
            if ((f & 2) != 0) x += (f & 16) != 0 ? B(q++) : -B(q++);
            else if ((f & 16) == 0) { x += S16(q); q += 2; }
            xs[i] = x;
        }
        for (int i = 0, y = 0; i < nPoints; i++)
        {
            byte f = flags[i];
            if ((f & 4) != 0) y += (f & 32) != 0 ? B(q++) : -B(q++);
            else if ((f & 32) == 0) { y += S16(q); q += 2; }
            points.Add((xs[i], y, (f & 1) != 0));
        }
    }

    private void AppendComposite(int p, List<(double X, double Y, bool On)> points, List<int> ends, int depth)
    {
        int q = p + 10, flags;
        do
        {
            flags = U16(q);
            int glyph = U16(q + 2);
            q += 4;
            int arg1, arg2;
            bool xy = (flags & ArgsAreXy) != 0;
            if ((flags & ArgsAreWords) != 0)
            {
                arg1 = xy ? S16(q) : U16(q);
                arg2 = xy ? S16(q + 2) : U16(q + 2);
                q += 4;
            }
            else
            {
                arg1 = xy ? (sbyte)B(q) : B(q);
                arg2 = xy ? (sbyte)B(q + 1) : B(q + 1);
                q += 2;
            }
            double a = 1, b = 0, c = 0, d = 1;
            if ((flags & HaveScale) != 0) { a = d = F2Dot14(q); q += 2; }
            else if ((flags & HaveXyScale) != 0) { a = F2Dot14(q); d = F2Dot14(q + 2); q += 4; }
            else if ((flags & HaveTwoByTwo) != 0) { a = F2Dot14(q); b = F2Dot14(q + 2); c = F2Dot14(q + 4); d = F2Dot14(q + 6); q += 8; }

            var sub = new List<(double X, double Y, bool On)>();
            var subEnds = new List<int>();
            AppendOutline(glyph, sub, subEnds, depth + 1);
            for (int i = 0; i < sub.Count; i++)
                sub[i] = (a * sub[i].X + c * sub[i].Y, b * sub[i].X + d * sub[i].Y, sub[i].On);

            double dx = 0, dy = 0;
            if (xy)
            {
                (dx, dy) = (arg1, arg2);
                if ((flags & ScaledComponentOffset) != 0) (dx, dy) = (a * arg1 + c * arg2, b * arg1 + d * arg2);
            }
            else if (arg1 < points.Count && arg2 < sub.Count)
            {
                // Point matching: the component's point arg2 lands on the parent's point arg1.
                (dx, dy) = (points[arg1].X - sub[arg2].X, points[arg1].Y - sub[arg2].Y);
            }
            int basePoint = points.Count;
            foreach (var pt in sub) points.Add((pt.X + dx, pt.Y + dy, pt.On));
            foreach (int e in subEnds) ends.Add(basePoint + e);
        }
        while ((flags & MoreComponents) != 0 && q < RawData.Length);
    }

    /// <summary>Adds one closed quadratic contour, with implied on-curve points between two off-curve ones.</summary>
    private static void AddContour(VectorPath path, List<(double X, double Y, bool On)> points, int start, int end)
    {
        int n = end - start + 1;
        if (n < 2) return;
        int first = -1;
        for (int i = 0; i < n && first < 0; i++)
            if (points[start + i].On) first = i;
        double sx, sy;
        int visit = n - 1;
        if (first >= 0) (sx, sy) = (points[start + first].X, points[start + first].Y);
        else
        {
            // Every point off the curve: start midway between the last and the first, visit them all.
            (first, visit) = (n - 1, n);
            (sx, sy) = ((points[end].X + points[start].X) / 2, (points[end].Y + points[start].Y) / 2);
        }
        path.MoveTo(sx, sy);
        (double X, double Y)? control = null;
        for (int k = 1; k <= visit + 1; k++)
        {
            bool back = k == visit + 1;
            (double X, double Y, bool On) pt = back ? (sx, sy, true) : points[start + (first + k) % n];
            if (pt.On)
            {
                if (control is { } cp) path.QuadTo(cp.X, cp.Y, pt.X, pt.Y);
                else if (!back) path.LineTo(pt.X, pt.Y);
                control = null;
            }
            else
            {
                if (control is { } cp) path.QuadTo(cp.X, cp.Y, (cp.X + pt.X) / 2, (cp.Y + pt.Y) / 2);
                control = (pt.X, pt.Y);
            }
        }
        path.Close();
    }

    // ------------------------------------------------------------------ reading

    private byte B(int p) => p < RawData.Length ? RawData[p] : (byte)0;
    private int U16(int p) => SystemFonts.U16(RawData, p);
    private int S16(int p) => (short)SystemFonts.U16(RawData, p);
    private int U32(int p) => SystemFonts.U32(RawData, p);
    private double F2Dot14(int p) => S16(p) / 16384.0;

    /// <summary>The 258 standard Macintosh glyph names of post tables (formats 1 and 2).</summary>
    private static readonly string[] MacGlyphNames = (""
        + ".notdef .null nonmarkingreturn space exclam quotedbl numbersign dollar percent ampersand quotesingle parenleft "
        + "parenright asterisk plus comma hyphen period slash zero one two three four five six seven eight nine colon "
        + "semicolon less equal greater question at A B C D E F G H I J K L M N O P Q R S T U V W X Y Z bracketleft "
        + "backslash bracketright asciicircum underscore grave a b c d e f g h i j k l m n o p q r s t u v w x y z "
        + "braceleft bar braceright asciitilde Adieresis Aring Ccedilla Eacute Ntilde Odieresis Udieresis aacute agrave "
        + "acircumflex adieresis atilde aring ccedilla eacute egrave ecircumflex edieresis iacute igrave icircumflex "
        + "idieresis ntilde oacute ograve ocircumflex odieresis otilde uacute ugrave ucircumflex udieresis dagger degree "
        + "cent sterling section bullet paragraph germandbls registered copyright trademark acute dieresis notequal AE "
        + "Oslash infinity plusminus lessequal greaterequal yen mu partialdiff summation product pi integral ordfeminine "
        + "ordmasculine Omega ae oslash questiondown exclamdown logicalnot radical florin approxequal Delta guillemotleft "
        + "guillemotright ellipsis nonbreakingspace Agrave Atilde Otilde OE oe endash emdash quotedblleft quotedblright "
        + "quoteleft quoteright divide lozenge ydieresis Ydieresis fraction currency guilsinglleft guilsinglright fi fl "
        + "daggerdbl periodcentered quotesinglbase quotedblbase perthousand Acircumflex Ecircumflex Aacute Edieresis "
        + "Egrave Iacute Icircumflex Idieresis Igrave Oacute Ocircumflex apple Ograve Uacute Ucircumflex Ugrave dotlessi "
        + "circumflex tilde macron breve dotaccent ring cedilla hungarumlaut ogonek caron Lslash lslash Scaron scaron "
        + "Zcaron zcaron brokenbar Eth eth Yacute yacute Thorn thorn minus multiply onesuperior twosuperior threesuperior "
        + "onehalf onequarter threequarters franc Gbreve gbreve Idotaccent Scedilla scedilla Cacute cacute Ccaron ccaron "
        + "dcroat"
        ).Split(' ');
}
