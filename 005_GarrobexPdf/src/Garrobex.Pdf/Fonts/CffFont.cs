/*
 * Parses a CFF font program from its bytes and turns glyph ids into outlines and advance widths.
 * Parse runs ParseCore once: it reads the header, the INDEXes of names, top DICTs, strings and
 * global subroutines, then the charstrings, the charset and either the font DICT array with its
 * per-glyph selector (CID-keyed) or the single private dict and encoding (name-keyed). GidForCid
 * and GidForName only read the maps filled there. GetGlyph runs a fresh Type2Context over one
 * charstring with the private dict the selector picks, following local and global subroutines, and
 * stores the advance it found in _widths, which GetAdvance fills on demand.
 */
namespace Garrobex.Pdf.Fonts;

using System.Globalization;
using System.Text;
using Garrobex.Pdf.Graphics;

/// <summary>
/// A CFF font program (bare Type1C or CID-keyed CIDFontType0C, or the CFF table of an OpenType
/// font): INDEX/DICT structures, charset, encoding, FDSelect/FDArray with their private dicts and
/// subroutines, and a Type 2 charstring interpreter producing outlines in glyph space.
/// </summary>
public sealed class CffFont
{
    /// <summary>
    /// The whole font program; every offset read from a DICT is taken from the start of this array.
    /// </summary>
    private readonly byte[] _data;
    /// <summary>
    /// One charstring per glyph id, so the length of this array is the glyph count.
    /// </summary>
    private byte[][] _charStrings = [];
    private byte[][] _globalSubrs = [];
    /// <summary>
    /// Indexed by font DICT number; a name-keyed font has exactly one entry, built from the top
    /// DICT.
    /// </summary>
    private PrivateDict[] _privates = [];
    /// <summary>
    /// One font DICT number per glyph id, only for a CID-keyed font that has a selector; null means
    /// every glyph uses entry 0.
    /// </summary>
    private byte[]? _fdSelect;
    /// <summary>
    /// Filled only for a name-keyed font with charset offset 0 or above 2; the first glyph holding
    /// a name wins through TryAdd.
    /// </summary>
    private readonly Dictionary<string, int> _nameToGid = new(StringComparer.Ordinal);
    /// <summary>
    /// Filled only for a CID-keyed font, where the charset values are CIDs rather than string ids;
    /// the first glyph wins.
    /// </summary>
    private readonly Dictionary<int, int> _cidToGid = [];
    /// <summary>
    /// NaN until the glyph has been run once, so GetAdvance can tell a cached width from one not
    /// yet computed.
    /// </summary>
    private double[] _widths = [];

    private CffFont(byte[] data) => _data = data;

    /// <summary>Maps glyph space to text space (normally 1/1000).</summary>
    public Matrix FontMatrix { get; private set; } = new(0.001, 0, 0, 0.001, 0, 0);

    /// <summary>The font's own encoding, code → glyph id (0 = none); null for StandardEncoding (or a CID font).</summary>
    public int[]? BuiltInEncoding { get; private set; }

    /// <summary>Glyph names by glyph id (from the charset); empty strings in a CID-keyed font.</summary>
    public string[] GlyphNames { get; private set; } = [];

    /// <summary>Number of glyphs (charstrings).</summary>
    public int GlyphCount => _charStrings.Length;

    /// <summary>Whether the font is CID-keyed (ROS in the top DICT).</summary>
    public bool IsCid { get; private set; }

    /// <summary>Parses the first font of a CFF FontSet.</summary>
    /// <exception cref="PdfException">The data is not CFF.</exception>
    public static CffFont Parse(byte[] data)
    {
        // ParseCore throws PdfException on a bad header, a missing font or a broken INDEX, so no
        // half-built font is returned.
        var font = new CffFont(data);
        font.ParseCore();
        return font;
    }

    /// <summary>Glyph id of a CID through the charset (0 when the font lacks it).</summary>
    public int GidForCid(int cid) => _cidToGid.TryGetValue(cid, out int gid) ? gid : 0;

    /// <summary>Glyph id of a glyph name, -1 when the font lacks it.</summary>
    public int GidForName(string name) => _nameToGid.TryGetValue(name, out int gid) ? gid : -1;

    /// <summary>Advance width of a glyph in glyph space (apply <see cref="FontMatrix"/> for text space).</summary>
    public double GetAdvance(int gid)
    {
        // Out-of-range ids give a zero advance rather than throwing.
        if (gid < 0 || gid >= GlyphCount) return 0;
        // The advance is only known after running the charstring, so the outline is built here and
        // thrown away.
        if (double.IsNaN(_widths[gid])) GetGlyph(gid);
        return _widths[gid];
    }

    /// <summary>The outline of a glyph in glyph space, null for a glyph id the font does not have.</summary>
    public VectorPath? GetGlyph(int gid) => GetGlyph(gid, false);

    /// <summary>The outline of a glyph; a seac component (<paramref name="seacPart"/>) does not expand seac itself.</summary>
    private VectorPath? GetGlyph(int gid, bool seacPart)
    {
        if (gid < 0 || gid >= GlyphCount) return null;
        // Uses the selector's font DICT number when the selector covers this glyph and names an
        // existing private dict; otherwise private dict 0.
        var priv = _privates[_fdSelect != null && gid < _fdSelect.Length && _fdSelect[gid] < _privates.Length ? _fdSelect[gid] : 0];
        var path = new VectorPath();
        var ctx = new Type2Context(this, priv, seacPart);
        // Any exception from a truncated or malformed charstring ends the run; the path keeps the
        // segments drawn before it.
        try { ctx.Run(_charStrings[gid], path, 0); } catch { /* malformed charstring: keep what was drawn */ }
        path.Close();
        double width = ctx.Width;
        // Only font DICTs whose matrix differs from FontMatrix carry Adjust; both the outline and
        // the width are mapped, the width as a vector so translation does not touch it.
        if (priv.Adjust is { } adjust)
        {
            path = path.Transform(in adjust);
            width = adjust.TransformVector(width, 0).x;
        }
        // Seac components also pass through here, so their widths are cached under their own ids.
        _widths[gid] = width;
        return path;
    }

    // ------------------------------------------------------------------ structure

    private sealed class PrivateDict
    {
        /// <summary>
        /// Local subroutines, reached by callsubr with the bias for this array's length.
        /// </summary>
        public byte[][] Subrs = [];
        public double DefaultWidthX, NominalWidthX;

        /// <summary>Maps this font DICT's glyph space onto the one <see cref="FontMatrix"/> applies to.</summary>
        public Matrix? Adjust;
    }

    /// <summary>
    /// Fills every field in one pass; the order matters because the charset needs the glyph count
    /// and the encoding needs the charset's string ids.
    /// </summary>
    private void ParseCore()
    {
        var d = _data;
        // Requires major version 1, a header size of at least 4 and an offset size of 1 to 4.
        if (d.Length < 4 || d[0] != 1 || d[2] < 4 || d[3] is < 1 or > 4)
            throw new PdfException("CFF: bad header");
        // The third header byte is the header size, so the name INDEX starts right after it.
        int p = d[2];
        var names = ReadIndex(ref p);
        var topDicts = ReadIndex(ref p);
        var strings = ReadIndex(ref p);
        _globalSubrs = ReadIndex(ref p);
        // Only the first font of the set is read; the names themselves are not used.
        if (names.Length == 0 || topDicts.Length == 0) throw new PdfException("CFF: no font");
        var top = ReadDict(topDicts[0]);

        // String ids below 391 are standard strings; higher ones index the string INDEX (id 391 is
        // its item 0); ids past both give an empty name.
        string StringOf(int sid) => sid < StandardStrings.Length ? StandardStrings[sid]
            : sid - StandardStrings.Length < strings.Length ? Encoding.Latin1.GetString(strings[sid - StandardStrings.Length]) : "";

        // Operator 17 holds the charstrings' offset; without it there are no glyphs to draw.
        if (!top.TryGetValue(17, out var cs) || cs.Length == 0) throw new PdfException("CFF: no CharStrings");
        int at = (int)cs[0];
        _charStrings = ReadIndex(ref at);
        int n = _charStrings.Length;
        _widths = new double[n];
        // Marks every width as not yet computed.
        Array.Fill(_widths, double.NaN);
        // Operator 1230 (ROS in the top DICT) makes the font CID-keyed.
        IsCid = top.ContainsKey(1230);

        // Charset: glyph id → SID (a CID in a CID-keyed font).
        var sids = new int[n];
        // A missing charset operator means offset 0, which the loop below treats as identity:
        // glyph g gets string id g.
        int charset = top.TryGetValue(15, out var co) ? (int)co[0] : 0;
        if (charset == 0)
            for (int g = 0; g < n; g++) sids[g] = g; // ISOAdobe
        else if (charset > 2)
        {
            // The format byte precedes the data; glyph 0 is not listed, so filling starts at glyph
            // 1 and sids[0] stays 0.
            int q = charset, format = d[q++];
            for (int g = 1; g < n && q < d.Length;)
            {
                // Format 0 lists one 16-bit value per glyph.
                if (format == 0) { sids[g++] = U16(q); q += 2; continue; }
                // Formats 1 and 2 give ranges as a first value plus a count of further ones, one
                // byte in format 1 and two in format 2.
                int first = U16(q), left = format == 1 ? d[q + 2] : U16(q + 2);
                q += format == 1 ? 3 : 4;
                // A range covers left + 1 glyphs: format 1 with first 5 and left 2 gives glyphs 1,
                // 2 and 3 the values 5, 6 and 7.
                for (int k = 0; k <= left && g < n; k++) sids[g++] = first + k;
            }
        }

        GlyphNames = new string[n];
        for (int g = 0; g < n; g++)
        {
            // In a CID font the charset values are CIDs, so no names are made.
            if (IsCid) { GlyphNames[g] = ""; _cidToGid.TryAdd(sids[g], g); }
            else if (charset is 0 or > 2)
            {
                GlyphNames[g] = StringOf(sids[g]);
                _nameToGid.TryAdd(GlyphNames[g], g);
            }
            else GlyphNames[g] = "";
        }

        // Operator 1207 overrides the default 1/1000 scale when it has six operands.
        var topMatrix = MatrixOf(top);
        FontMatrix = topMatrix ?? FontMatrix;
        // Operator 1236 points to the font DICT INDEX; a CID font without it falls to the
        // name-keyed branch below.
        if (IsCid && top.TryGetValue(1236, out var fda))
        {
            int q = (int)fda[0];
            var fontDicts = ReadIndex(ref q);
            // At least one private dict always exists, so index 0 in GetGlyph is valid even with
            // an empty font DICT INDEX.
            _privates = new PrivateDict[Math.Max(1, fontDicts.Length)];
            var matrices = new Matrix[_privates.Length];
            for (int i = 0; i < fontDicts.Length; i++)
            {
                var fd = ReadDict(fontDicts[i]);
                _privates[i] = ReadPrivate(fd);
                var own = MatrixOf(fd);
                // A font DICT's own matrix is combined with the top matrix when both exist; with
                // none of its own it takes the current FontMatrix.
                matrices[i] = own is { } m ? (topMatrix is { } t ? m.Multiply(in t) : m) : FontMatrix;
            }
            // Covers the empty font DICT INDEX, where the loop above created nothing.
            _privates[0] ??= new PrivateDict();
            if (fontDicts.Length > 0)
            {
                // The first font DICT's combined matrix becomes the public FontMatrix; the other
                // font DICTs are expressed relative to it.
                FontMatrix = matrices[0];
                var inverse = FontMatrix.Invert();
                // Each differing font DICT gets its own matrix times the inverse of FontMatrix,
                // which maps its glyph space onto the one FontMatrix applies to.
                for (int i = 1; i < fontDicts.Length; i++)
                    if (matrices[i] != FontMatrix) _privates[i].Adjust = matrices[i].Multiply(in inverse);
            }
            // Operator 1237 gives the selector's offset; without it every glyph uses font DICT 0.
            if (top.TryGetValue(1237, out var fds)) _fdSelect = ReadFdSelect((int)fds[0], n);
        }
        else
        {
            // The top DICT itself carries the private dict's size and offset in a name-keyed font.
            _privates = [ReadPrivate(top)];
            int enc = top.TryGetValue(16, out var eo) ? (int)eo[0] : 0;
            // Encoding offsets 0 and 1 leave BuiltInEncoding null; only a custom encoding is read.
            if (enc > 1) BuiltInEncoding = ReadEncoding(enc, sids);
        }
    }

    private PrivateDict ReadPrivate(Dictionary<int, double[]> dict)
    {
        var priv = new PrivateDict();
        // Operator 18 holds size then offset; without both the font gets zero widths and no local
        // subroutines.
        if (!dict.TryGetValue(18, out var pr) || pr.Length < 2) return priv;
        int size = (int)pr[0], offset = (int)pr[1];
        // A private dict that would run past the data is ignored rather than read partly.
        if (offset < 0 || size < 0 || offset + size > _data.Length) return priv;
        var pd = ReadDict(_data.AsSpan(offset, size).ToArray());
        if (pd.TryGetValue(20, out var dw)) priv.DefaultWidthX = dw[0];
        if (pd.TryGetValue(21, out var nw)) priv.NominalWidthX = nw[0];
        if (pd.TryGetValue(19, out var subrs))
        {
            // The subroutine offset is relative to the private dict's start, not to the font's.
            int q = offset + (int)subrs[0];
            priv.Subrs = ReadIndex(ref q);
        }
        return priv;
    }

    /// <summary>
    /// Needs all six operands; anything shorter yields null, so the caller keeps its current
    /// matrix.
    /// </summary>
    private static Matrix? MatrixOf(Dictionary<int, double[]> dict)
        => dict.TryGetValue(1207, out var m) && m.Length >= 6 ? new Matrix(m[0], m[1], m[2], m[3], m[4], m[5]) : null;

    private int[] ReadEncoding(int offset, int[] sids)
    {
        var enc = new int[256];
        int q = offset, format = _data[q++];
        // The low seven bits of the format byte choose the layout; the high bit flags supplements.
        if ((format & 0x7F) == 0)
        {
            int count = _data[q++];
            // Format 0 lists codes in glyph order: the i-th code maps to glyph i + 1; codes beyond
            // the glyph count map to 0.
            for (int i = 0; i < count; i++) enc[_data[q++]] = i + 1 < sids.Length ? i + 1 : 0;
        }
        else
        {
            // Format 1 gives ranges of a first code and a count of further codes, assigned to
            // consecutive glyph ids from 1; codes past 255 are dropped.
            int ranges = _data[q++], gid = 1;
            for (int r = 0; r < ranges; r++, q += 2)
                for (int k = 0, first = _data[q]; k <= _data[q + 1] && gid < sids.Length; k++, gid++)
                    if (first + k < 256) enc[first + k] = gid;
        }
        // q now sits on the supplement count after the main table.
        if ((format & 0x80) != 0)
        {
            // Supplements: further codes for glyphs named by SID.
            for (int s = 0, count = _data[q++]; s < count; s++, q += 3)
            {
                // Each supplement is a code byte and a string id; the id is looked up in the
                // charset, and glyph 0 or a missing id adds nothing.
                int gid = Array.IndexOf(sids, U16(q + 1));
                if (gid > 0) enc[_data[q]] = gid;
            }
        }
        return enc;
    }

    private byte[] ReadFdSelect(int offset, int glyphs)
    {
        var fd = new byte[glyphs];
        // Format 0 stores one font DICT number per glyph; a short table leaves the rest at 0.
        int format = _data[offset];
        if (format == 0)
            Array.Copy(_data, offset + 1, fd, 0, Math.Min(glyphs, _data.Length - offset - 1));
        else if (format == 3)
        {
            // Format 3 stores 16-bit ranges of first glyph and font DICT number; each range ends
            // where the next starts, so the loop reads one 16-bit value past the last range.
            int ranges = U16(offset + 1), q = offset + 3;
            for (int r = 0; r < ranges; r++, q += 3)
                for (int g = U16(q), end = Math.Min(U16(q + 3), glyphs); g < end; g++) fd[g] = _data[q + 2];
        }
        return fd;
    }

    private int U16(int p) => SystemFonts.U16(_data, p);

    /// <summary>Reads an INDEX at <paramref name="p"/> and moves past it.</summary>
    private byte[][] ReadIndex(ref int p)
    {
        // A count of 0 is followed by nothing else, so the INDEX takes exactly two bytes.
        int count = U16(p);
        if (count == 0) { p += 2; return []; }
        // The offset size byte follows the count; reading past the data gives 0, which is then
        // rejected.
        int offSize = p + 2 < _data.Length ? _data[p + 2] : 0;
        if (offSize is < 1 or > 4) throw new PdfException("CFF: bad INDEX");
        // Offsets are 1-based, so the data starts one byte before the end of the offset array:
        // count 2, offSize 1, p 4 gives offsets at 7 and data at 9.
        int offsets = p + 3, dataStart = offsets + (count + 1) * offSize - 1;
        int Offset(int i)
        {
            int v = 0;
            for (int k = 0; k < offSize; k++) v = (v << 8) | _data[offsets + i * offSize + k];
            return v;
        }
        // Checks the offset array fits before Offset reads from it.
        if (offsets + (count + 1) * offSize > _data.Length) throw new PdfException("CFF: INDEX past end");
        var items = new byte[count][];
        for (int i = 0; i < count; i++)
        {
            int start = Offset(i), end = Offset(i + 1);
            // A first offset below 1, a decreasing pair or an item past the data rejects the whole
            // font.
            if (start < 1 || end < start || dataStart + end > _data.Length) throw new PdfException("CFF: bad INDEX offsets");
            items[i] = _data.AsSpan(dataStart + start, end - start).ToArray();
        }
        // Moves p past the last item, where the next structure starts: with the offsets 1, 4 and 6
        // above, p becomes 15.
        p = dataStart + Offset(count);
        return items;
    }

    /// <summary>Reads a DICT: operator (12 x as 1200 + x) → operands.</summary>
    private static Dictionary<int, double[]> ReadDict(byte[] d)
    {
        var dict = new Dictionary<int, double[]>();
        var operands = new List<double>();
        for (int i = 0; i < d.Length;)
        {
            // Bytes 0 to 21 are operators; later bytes are operands or, for 22 to 27, 31 and 255,
            // skipped.
            int b = d[i++];
            if (b <= 21)
            {
                // The escape byte 12 folds the next byte into one key: 12 7 becomes 1207.
                int op = b == 12 && i < d.Length ? 1200 + d[i++] : b;
                // An operator takes all operands read since the previous one; a repeated operator
                // keeps its last operands.
                dict[op] = [.. operands];
                operands.Clear();
            }
            else if (b == 28) { operands.Add((short)((d[i] << 8) | d[i + 1])); i += 2; }
            else if (b == 29) { operands.Add((d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3]); i += 4; }
            else if (b == 30)
            {
                // Real numbers are nibble strings ended by nibble 15: bytes E2 A2 5F read as
                // -2.25.
                var s = new StringBuilder();
                for (bool end = false; !end && i < d.Length; i++)
                    foreach (int nibble in new[] { d[i] >> 4, d[i] & 15 })
                    {
                        if (end) break;
                        switch (nibble)
                        {
                            case < 10: s.Append((char)('0' + nibble)); break;
                            case 10: s.Append('.'); break;
                            case 11: s.Append('E'); break;
                            case 12: s.Append("E-"); break;
                            case 14: s.Append('-'); break;
                            case 15: end = true; break;
                        }
                    }
                // A nibble string that does not parse as a number becomes 0.
                operands.Add(double.TryParse(s.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0);
            }
            else if (b is >= 32 and <= 246) operands.Add(b - 139);
            else if (b is >= 247 and <= 250) operands.Add((b - 247) * 256 + d[i++] + 108);
            else if (b is >= 251 and <= 254) operands.Add(-(b - 251) * 256 - d[i++] - 108);
        }
        return dict;
    }

    /// <summary>
    /// Subroutine numbers are stored biased by an amount set by the array's size: with 500
    /// subroutines the bias is 107, so operand -107 calls subroutine 0.
    /// </summary>
    private static int Bias(int count) => count < 1240 ? 107 : count < 33900 ? 1131 : 32768;

    // ------------------------------------------------------------------ Type 2 charstrings

    /// <summary>Runs one glyph's Type 2 charstring (with its subroutines) into a path.</summary>
    private sealed class Type2Context(CffFont font, PrivateDict priv, bool seacPart)
    {
        /// <summary>
        /// Shared by the glyph's charstring and every subroutine it calls, so arguments pushed
        /// before a call stay visible inside it.
        /// </summary>
        private readonly List<double> _stack = [];
        /// <summary>
        /// Storage for the put and get operators, 32 slots.
        /// </summary>
        private readonly double[] _transient = new double[32];
        /// <summary>
        /// Counts stem hints so hintmask and cntrmask know how many mask bytes follow them.
        /// </summary>
        private int _stems;
        /// <summary>
        /// _ended is set by endchar and stops every nested Run, not only the innermost.
        /// </summary>
        private bool _widthRead, _ended;
        private double _x, _y;

        /// <summary>The glyph's advance: defaultWidthX, or nominalWidthX plus the charstring's width operand.</summary>
        public double Width = priv.DefaultWidthX;

        /// <summary>The first stack-clearing operator may carry the width as an extra first operand.</summary>
        private void ReadWidth(bool extra)
        {
            // Only the first stack-clearing operator can carry the width; later calls do nothing.
            if (_widthRead) return;
            _widthRead = true;
            // The caller passes whether the stack holds one more operand than the operator takes:
            // with nominalWidthX 500 and [-20 10 30] before rmoveto, Width is 480 and the move is
            // (10, 30).
            if (extra && _stack.Count > 0)
            {
                Width = priv.NominalWidthX + _stack[0];
                _stack.RemoveAt(0);
            }
        }

        private void MoveTo(VectorPath path, double dx, double dy)
        {
            // Each moveto closes the current contour before starting a new one.
            path.Close();
            _x += dx;
            _y += dy;
            path.MoveTo(_x, _y);
        }

        private void LineTo(VectorPath path, double dx, double dy)
        {
            _x += dx;
            _y += dy;
            path.LineTo(_x, _y);
        }

        private void CurveTo(VectorPath path, double dx1, double dy1, double dx2, double dy2, double dx3, double dy3)
        {
            // All three points are relative to the previous one, not to the start point.
            double x1 = _x + dx1, y1 = _y + dy1, x2 = x1 + dx2, y2 = y1 + dy2;
            _x = x2 + dx3;
            _y = y2 + dy3;
            path.CurveTo(x1, y1, x2, y2, _x, _y);
        }

        public void Run(byte[] cs, VectorPath path, int depth)
        {
            // Nesting deeper than ten subroutine calls draws nothing more from that call.
            if (depth > 10) return;
            var s = _stack;
            for (int i = 0; i < cs.Length && !_ended;)
            {
                int b0 = cs[i++];
                // Byte 28 and bytes 32 and above push numbers; all others are operators.
                if (b0 >= 32 || b0 == 28)
                {
                    if (b0 == 28) { s.Add((short)((cs[i] << 8) | cs[i + 1])); i += 2; }
                    else if (b0 <= 246) s.Add(b0 - 139);
                    else if (b0 <= 250) s.Add((b0 - 247) * 256 + cs[i++] + 108);
                    else if (b0 <= 254) s.Add(-(b0 - 251) * 256 - cs[i++] - 108);
                    else { s.Add(((cs[i] << 24) | (cs[i + 1] << 16) | (cs[i + 2] << 8) | cs[i + 3]) / 65536.0); i += 4; }
                    // Byte 255 pushes a 16.16 fixed-point value, hence the division by 65536.
                    continue;
                }
                switch (b0)
                {
                    case 1: case 3: case 18: case 23: // hstem vstem hstemhm vstemhm
                        // Stem operators take pairs, so an odd count means a width comes first.
                        ReadWidth(s.Count % 2 == 1);
                        _stems += s.Count / 2;
                        s.Clear();
                        break;
                    case 19: case 20: // hintmask cntrmask (operands are an implied vstem)
                        ReadWidth(s.Count % 2 == 1);
                        _stems += s.Count / 2;
                        s.Clear();
                        // The mask has one bit per stem, rounded up to whole bytes: 10 stems skip
                        // 2 bytes.
                        i += (_stems + 7) / 8;
                        break;
                    case 21: // rmoveto
                        // rmoveto takes two operands, hmoveto and vmoveto one; any more means a
                        // width first.
                        ReadWidth(s.Count > 2);
                        MoveTo(path, s[0], s[1]);
                        s.Clear();
                        break;
                    case 22: // hmoveto
                        ReadWidth(s.Count > 1);
                        MoveTo(path, s[0], 0);
                        s.Clear();
                        break;
                    case 4: // vmoveto
                        ReadWidth(s.Count > 1);
                        MoveTo(path, 0, s[0]);
                        s.Clear();
                        break;
                    case 5: // rlineto
                        // A trailing odd operand is ignored.
                        for (int k = 0; k + 1 < s.Count; k += 2) LineTo(path, s[k], s[k + 1]);
                        s.Clear();
                        break;
                    case 6: case 7: // hlineto vlineto: alternating directions
                        for (int k = 0; k < s.Count; k++)
                        {
                            // hlineto starts horizontal and vlineto vertical; each operand then
                            // switches direction.
                            if ((k % 2 == 0) == (b0 == 6)) LineTo(path, s[k], 0);
                            else LineTo(path, 0, s[k]);
                        }
                        s.Clear();
                        break;
                    case 8: // rrcurveto
                        for (int k = 0; k + 5 < s.Count; k += 6) CurveTo(path, s[k], s[k + 1], s[k + 2], s[k + 3], s[k + 4], s[k + 5]);
                        s.Clear();
                        break;
                    case 24: // rcurveline
                    {
                        int k = 0;
                        // Curves use all but the last two operands, which make the closing line.
                        for (; k + 5 < s.Count - 2; k += 6) CurveTo(path, s[k], s[k + 1], s[k + 2], s[k + 3], s[k + 4], s[k + 5]);
                        if (k + 1 < s.Count) LineTo(path, s[k], s[k + 1]);
                        s.Clear();
                        break;
                    }
                    case 25: // rlinecurve
                    {
                        int k = 0;
                        // Lines use all but the last six operands, which make the closing curve.
                        for (; k + 1 < s.Count - 6; k += 2) LineTo(path, s[k], s[k + 1]);
                        if (k + 5 < s.Count) CurveTo(path, s[k], s[k + 1], s[k + 2], s[k + 3], s[k + 4], s[k + 5]);
                        s.Clear();
                        break;
                    }
                    case 26: // vvcurveto: dx1? {dya dxb dyb dyc}+
                    {
                        int k = 0;
                        double dx1 = 0;
                        // An odd count means an extra first operand, used only by the first curve,
                        // which then is not vertical at its start.
                        if (s.Count % 2 == 1) dx1 = s[k++];
                        for (; k + 3 < s.Count; k += 4, dx1 = 0) CurveTo(path, dx1, s[k], s[k + 1], s[k + 2], 0, s[k + 3]);
                        s.Clear();
                        break;
                    }
                    case 27: // hhcurveto: dy1? {dxa dxb dyb dxc}+
                    {
                        int k = 0;
                        double dy1 = 0;
                        if (s.Count % 2 == 1) dy1 = s[k++];
                        for (; k + 3 < s.Count; k += 4, dy1 = 0) CurveTo(path, s[k], dy1, s[k + 1], s[k + 2], s[k + 3], 0);
                        s.Clear();
                        break;
                    }
                    case 30: case 31: // vhcurveto hvcurveto: alternating start tangents, optional last delta
                    {
                        // hvcurveto starts with a horizontal tangent, vhcurveto with a vertical
                        // one; the direction flips for each curve.
                        bool horizontal = b0 == 31;
                        for (int k = 0; k + 3 < s.Count; k += 4, horizontal = !horizontal)
                        {
                            // An operand left over after the last group of four becomes the last
                            // curve's final delta across its end tangent.
                            double last = k + 5 == s.Count ? s[k + 4] : 0;
                            if (horizontal) CurveTo(path, s[k], 0, s[k + 1], s[k + 2], last, s[k + 3]);
                            else CurveTo(path, 0, s[k], s[k + 1], s[k + 2], s[k + 3], last);
                        }
                        s.Clear();
                        break;
                    }
                    case 10: case 29: // callsubr callgsubr
                    {
                        var subrs = b0 == 10 ? priv.Subrs : font._globalSubrs;
                        // The subroutine number is popped from the stack's top and unbiased; a
                        // number outside the array calls nothing.
                        int index = (int)s[^1] + Bias(subrs.Length);
                        s.RemoveAt(s.Count - 1);
                        if (index >= 0 && index < subrs.Length) Run(subrs[index], path, depth + 1);
                        break;
                    }
                    // Ends only the current subroutine; the caller continues after its call.
                    case 11: // return
                        return;
                    case 14: // endchar, optionally with the seac operands adx ady bchar achar
                        // endchar can carry the width too, as an odd extra operand.
                        ReadWidth(s.Count % 2 == 1);
                        if (s.Count >= 4) Seac(path, s[0], s[1], (int)s[2], (int)s[3]);
                        path.Close();
                        _ended = true;
                        return;
                    case 12:
                        // Two-byte operators, including flex and arithmetic, are handled by Escape
                        // with the second byte.
                        Escape(cs[i++], path);
                        break;
                    default:
                        // Unknown one-byte operators discard their operands.
                        s.Clear();
                        break;
                }
            }
        }

        private void Escape(int op, VectorPath path)
        {
            var s = _stack;
            double Pop()
            {
                double v = s[^1];
                s.RemoveAt(s.Count - 1);
                return v;
            }
            switch (op)
            {
                // Twelve operands give two relative curves; the thirteenth, the flex depth, is not
                // read.
                case 35: // flex: two curves, fd ignored
                    CurveTo(path, s[0], s[1], s[2], s[3], s[4], s[5]);
                    CurveTo(path, s[6], s[7], s[8], s[9], s[10], s[11]);
                    s.Clear();
                    break;
                // The second curve ends at the starting height, since its rise undoes the first
                // curve's dy2.
                case 34: // hflex: dx1 dx2 dy2 dx3 dx4 dx5 dx6
                    CurveTo(path, s[0], 0, s[1], s[2], s[3], 0);
                    CurveTo(path, s[4], 0, s[5], -s[2], s[6], 0);
                    s.Clear();
                    break;
                case 36: // hflex1: dx1 dy1 dx2 dy2 dx3 dx4 dx5 dy5 dx6
                    CurveTo(path, s[0], s[1], s[2], s[3], s[4], 0);
                    CurveTo(path, s[5], 0, s[6], s[7], s[8], -(s[1] + s[3] + s[7]));
                    s.Clear();
                    break;
                // The last point is along x when the total x movement is larger; the other
                // coordinate goes back to the start.
                case 37: // flex1: five points, the sixth runs along the larger overall delta
                {
                    double dx = s[0] + s[2] + s[4] + s[6] + s[8], dy = s[1] + s[3] + s[5] + s[7] + s[9];
                    bool alongX = Math.Abs(dx) > Math.Abs(dy);
                    CurveTo(path, s[0], s[1], s[2], s[3], s[4], s[5]);
                    CurveTo(path, s[6], s[7], s[8], s[9], alongX ? s[10] : -dx, alongX ? -dy : s[10]);
                    s.Clear();
                    break;
                }
                // Logic operators push 1 for true and 0 for false.
                case 3: { double b = Pop(), a = Pop(); s.Add(a != 0 && b != 0 ? 1 : 0); break; } // and
                case 4: { double b = Pop(), a = Pop(); s.Add(a != 0 || b != 0 ? 1 : 0); break; } // or
                case 5: s.Add(Pop() == 0 ? 1 : 0); break; // not
                case 9: s.Add(Math.Abs(Pop())); break; // abs
                case 10: s.Add(Pop() + Pop()); break; // add
                case 11: { double b = Pop(), a = Pop(); s.Add(a - b); break; } // sub
                // Division by zero pushes 0 instead of failing.
                case 12: { double b = Pop(), a = Pop(); s.Add(b == 0 ? 0 : a / b); break; } // div
                case 14: s.Add(-Pop()); break; // neg
                case 15: s.Add(Pop() == Pop() ? 1 : 0); break; // eq
                case 18: Pop(); break; // drop
                // Slots outside 0 to 31 are ignored by put and read as 0 by get.
                case 20: { int at = (int)Pop(); double v = Pop(); if (at is >= 0 and < 32) _transient[at] = v; break; } // put
                case 21: { int at = (int)Pop(); s.Add(at is >= 0 and < 32 ? _transient[at] : 0); break; } // get
                case 22: { double v2 = Pop(), v1 = Pop(), s2 = Pop(), s1 = Pop(); s.Add(v1 <= v2 ? s1 : s2); break; } // ifelse
                case 24: s.Add(Pop() * Pop()); break; // mul
                case 26: s.Add(Math.Sqrt(Math.Abs(Pop()))); break; // sqrt
                case 27: s.Add(s[^1]); break; // dup
                case 28: (s[^1], s[^2]) = (s[^2], s[^1]); break; // exch
                // The index is clamped to the stack, so a negative one copies the top like dup.
                case 29: { int k = (int)Pop(); s.Add(s[^(Math.Clamp(k, 0, s.Count - 1) + 1)]); break; } // index
                case 30: // roll
                {
                    // Rotates the top count elements by shift places: count 3, shift 1 turns [a b
                    // c] into [c a b]; a count outside the stack does nothing.
                    int shift = (int)Pop(), count = (int)Pop();
                    if (count > 0 && count <= s.Count)
                    {
                        var top = s.GetRange(s.Count - count, count);
                        for (int k = 0; k < count; k++) s[s.Count - count + (((k + shift) % count) + count) % count] = top[k];
                    }
                    break;
                }
                // The stack is cleared, as for unknown one-byte operators.
                default: // hint operators (dotsection and the like) and reserved ones
                    s.Clear();
                    break;
            }
        }

        /// <summary>endchar's accented character: the base glyph plus the accent moved by (adx, ady),
        /// both named by StandardEncoding codes.</summary>
        private void Seac(VectorPath path, double adx, double ady, int bchar, int achar)
        {
            // Codes outside 0 to 255 or without a StandardEncoding name draw no accent.
            if (bchar is < 0 or > 255 || achar is < 0 or > 255) return;
            if (Encodings.Standard[bchar] is not { } baseName || Encodings.Standard[achar] is not { } accentName) return;
            // A component that itself asks for seac stops here, so seac cannot recurse.
            if (seacPart) return;
            path.Close();
            // Components are found by name and appended as separate contours; a name missing from
            // the font gives -1, which GetGlyph turns into null and skips.
            if (font.GetGlyph(font.GidForName(baseName), true) is { } basePath) path.Append(basePath);
            if (font.GetGlyph(font.GidForName(accentName), true) is { } accentPath)
                path.Append(accentPath.Transform(Matrix.Translation(adx, ady)));
        }
    }

    /// <summary>The 391 standard strings (SIDs 0–390) of CFF.</summary>
    private static readonly string[] StandardStrings = (""
        + ".notdef space exclam quotedbl numbersign dollar percent ampersand quoteright parenleft parenright asterisk "
        + "plus comma hyphen period slash zero one two three four five six seven eight nine colon semicolon less equal "
        + "greater question at A B C D E F G H I J K L M N O P Q R S T U V W X Y Z bracketleft backslash bracketright "
        + "asciicircum underscore quoteleft a b c d e f g h i j k l m n o p q r s t u v w x y z braceleft bar braceright "
        + "asciitilde exclamdown cent sterling fraction yen florin section currency quotesingle quotedblleft "
        + "guillemotleft guilsinglleft guilsinglright fi fl endash dagger daggerdbl periodcentered paragraph bullet "
        + "quotesinglbase quotedblbase quotedblright guillemotright ellipsis perthousand questiondown grave acute "
        + "circumflex tilde macron breve dotaccent dieresis ring cedilla hungarumlaut ogonek caron emdash AE ordfeminine "
        + "Lslash Oslash OE ordmasculine ae dotlessi lslash oslash oe germandbls onesuperior logicalnot mu trademark Eth "
        + "onehalf plusminus Thorn onequarter divide brokenbar degree thorn threequarters twosuperior registered minus "
        + "eth multiply threesuperior copyright Aacute Acircumflex Adieresis Agrave Aring Atilde Ccedilla Eacute "
        + "Ecircumflex Edieresis Egrave Iacute Icircumflex Idieresis Igrave Ntilde Oacute Ocircumflex Odieresis Ograve "
        + "Otilde Scaron Uacute Ucircumflex Udieresis Ugrave Yacute Ydieresis Zcaron aacute acircumflex adieresis agrave "
        + "aring atilde ccedilla eacute ecircumflex edieresis egrave iacute icircumflex idieresis igrave ntilde oacute "
        + "ocircumflex odieresis ograve otilde scaron uacute ucircumflex udieresis ugrave yacute ydieresis zcaron "
        + "exclamsmall Hungarumlautsmall dollaroldstyle dollarsuperior ampersandsmall Acutesmall parenleftsuperior "
        + "parenrightsuperior twodotenleader onedotenleader zerooldstyle oneoldstyle twooldstyle threeoldstyle "
        + "fouroldstyle fiveoldstyle sixoldstyle sevenoldstyle eightoldstyle nineoldstyle commasuperior "
        + "threequartersemdash periodsuperior questionsmall asuperior bsuperior centsuperior dsuperior esuperior "
        + "isuperior lsuperior msuperior nsuperior osuperior rsuperior ssuperior tsuperior ff ffi ffl parenleftinferior "
        + "parenrightinferior Circumflexsmall hyphensuperior Gravesmall Asmall Bsmall Csmall Dsmall Esmall Fsmall Gsmall "
        + "Hsmall Ismall Jsmall Ksmall Lsmall Msmall Nsmall Osmall Psmall Qsmall Rsmall Ssmall Tsmall Usmall Vsmall "
        + "Wsmall Xsmall Ysmall Zsmall colonmonetary onefitted rupiah Tildesmall exclamdownsmall centoldstyle Lslashsmall "
        + "Scaronsmall Zcaronsmall Dieresissmall Brevesmall Caronsmall Dotaccentsmall Macronsmall figuredash "
        + "hypheninferior Ogoneksmall Ringsmall Cedillasmall questiondownsmall oneeighth threeeighths fiveeighths "
        + "seveneighths onethird twothirds zerosuperior foursuperior fivesuperior sixsuperior sevensuperior eightsuperior "
        + "ninesuperior zeroinferior oneinferior twoinferior threeinferior fourinferior fiveinferior sixinferior "
        + "seveninferior eightinferior nineinferior centinferior dollarinferior periodinferior commainferior Agravesmall "
        + "Aacutesmall Acircumflexsmall Atildesmall Adieresissmall Aringsmall AEsmall Ccedillasmall Egravesmall "
        + "Eacutesmall Ecircumflexsmall Edieresissmall Igravesmall Iacutesmall Icircumflexsmall Idieresissmall Ethsmall "
        + "Ntildesmall Ogravesmall Oacutesmall Ocircumflexsmall Otildesmall Odieresissmall OEsmall Oslashsmall "
        + "Ugravesmall Uacutesmall Ucircumflexsmall Udieresissmall Yacutesmall Thornsmall Ydieresissmall 001.000 001.001 "
        + "001.002 001.003 Black Bold Book Light Medium Regular Roman Semibold"
        ).Split(' ');
}
