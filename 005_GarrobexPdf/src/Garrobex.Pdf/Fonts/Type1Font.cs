/*
 * Turns the bytes of a Type 1 font into glyph outlines and advance widths. Parse removes any .pfb
 * segment framing, then reads the font name, font matrix and built-in encoding from the clear-text
 * part before "eexec". It decrypts the rest and collects the Subrs and CharStrings it finds there.
 * Glyphs are only interpreted when first requested: GetGlyph runs a fresh T1Context over the
 * charstring and stores both the path and the width that hsbw or sbw set. GetAdvance depends on
 * that cache, and seac glyphs call back into GetGlyph to fetch their base and accent components.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using Garrobex.Pdf.Filters;
using Garrobex.Pdf.Graphics;
using Garrobex.Pdf.Parsing;

namespace Garrobex.Pdf.Fonts;

/// <summary>
/// PostScript Type 1 font (.pfb/.pfa): segment parsing, eexec + charstring
/// decryption, Type 1 charstring interpreter producing path coordinates in
/// the font's 1000-unit design space.
/// </summary>
public sealed class Type1Font
{
    /// <summary>
    /// Decrypted charstrings keyed by glyph name; every name listed here counts as a glyph for
    /// GlyphCount, HasGlyph and GlyphNames.
    /// </summary>
    private readonly Dictionary<string, byte[]> _charStrings = new Dictionary<string, byte[]>(StringComparer.Ordinal);
    /// <summary>
    /// Decrypted subroutines indexed by subr number; indexes that the font skips hold empty arrays
    /// so callsubr can still index directly.
    /// </summary>
    private readonly List<byte[]> _subrs = new List<byte[]>();
    /// <summary>
    /// Interpreted outlines keyed by glyph name. Each entry is written together with the matching
    /// _advances entry in GetGlyph.
    /// </summary>
    private readonly Dictionary<string, VectorPath> _cache = new Dictionary<string, VectorPath>(StringComparer.Ordinal);
    private readonly Dictionary<string, double> _advances = new Dictionary<string, double>(StringComparer.Ordinal);

    /// <summary>
    /// Set only when /Encoding is followed by the StandardEncoding keyword; a dup-based array
    /// leaves it false.
    /// </summary>
    public bool UsesStandardEncoding { get; private set; }
    public string FontName { get; private set; }
    /// <summary>Font matrix (normally 1/1000). Defaults if /FontMatrix absent.</summary>
    public Matrix FontMatrix { get; private set; } = new Matrix(0.001, 0, 0, 0.001, 0, 0);

    /// <summary>Built-in encoding: code → glyph name (filled from /Encoding in the font).</summary>
    public string[] BuiltInEncoding { get; private set; } = new string[256];

    /// <summary>
    /// Uses a private constructor plus ParseCore, so every instance is fully populated before
    /// callers see it; glyph outlines are still built lazily.
    /// </summary>
    public static Type1Font Parse(byte[] data)
    {
        var f = new Type1Font();
        f.ParseCore(data);
        return f;
    }

    /// <summary>Number of glyphs defined in the font.</summary>
    public int GlyphCount => _charStrings.Count;

    /// <summary>Whether the font defines a glyph of this name.</summary>
    public bool HasGlyph(string name) => _charStrings.ContainsKey(name);

    /// <summary>All glyph names defined in the font.</summary>
    public IEnumerable<string> GlyphNames => _charStrings.Keys;

    /// <summary>
    /// Any input is accepted. Missing pieces leave defaults rather than throwing, so a font with no
    /// eexec section has an encoding and matrix but no glyphs.
    /// </summary>
    private void ParseCore(byte[] data)
    {
        // Strip segment framing: .pfb segments start with 0x80, a type byte and a
        // 4-byte little-endian length; .pfa is raw PostScript with hex tokens.
        if (data.Length > 6 && data[0] == 0x80)
        {
            var ms = new MemoryStream();
            var p = 0;
            // A segment with type byte 3 marks the end of the file and stops the loop. Text and
            // binary segments are both concatenated as raw bytes.
            while (p + 6 <= data.Length && data[p] == 0x80 && data[p + 1] != 3)
            {
                // The length is little-endian, so bytes 10 00 00 00 give 16. A value with the top
                // bit set comes out negative and is replaced by the remaining length.
                var len = data[p + 2] | (data[p + 3] << 8) | (data[p + 4] << 16) | (data[p + 5] << 24);
                p += 6;
                if (len < 0 || p + len > data.Length) len = data.Length - p;
                ms.Write(data, p, len);
                p += len;
            }
            data = ms.ToArray();
        }
        // Split clear/encrypted portions at "eexec".
        var split = Lexer.IndexOf(data, "eexec"u8, 0);
        // Only the bytes before "eexec" are scanned for /FontName, /FontMatrix and /Encoding, so
        // matches inside the encrypted portion cannot be picked up.
        var clear = split < 0 ? data : data[..split].ToArray();
        ParseClearText(clear);
        if (split < 0) return;
        // Adds the five bytes of the word "eexec" to reach the first byte after it.
        var cStart = split + 5;
        // Whitespace after eexec.
        while (cStart < data.Length && (data[cStart] == '\n' || data[cStart] == '\r' || data[cStart] == ' ' || data[cStart] == '\t')) cStart++;
        var cipher = data[cStart..].ToArray();
        // A .pfa stores the encrypted section as hex text, which is recognised when its first four
        // bytes are all hex digits; a .pfb stores binary, whose first bytes are unlikely to all be
        // hex characters.
        if (cipher.Length >= 4 && Lexer.IsHex(cipher[0]) && Lexer.IsHex(cipher[1]) && Lexer.IsHex(cipher[2]) && Lexer.IsHex(cipher[3]))
            cipher = AsciiHexFilter.Decode(cipher);
        // 55665 is the standard Type 1 eexec key. The first four plaintext bytes are random
        // padding and are dropped.
        var plain = Decrypt(cipher, 55665, 4);
        ParsePrivate(plain);
    }

    /// <summary>
    /// Applies the Type 1 running-key cipher. Each plaintext byte is the cipher byte XOR the high
    /// byte of r, and r then advances using the cipher byte, so bytes must be processed in order
    /// even when they are skipped. Output is d.Length minus skip bytes, or empty if the input is
    /// shorter than skip.
    /// </summary>
    private static byte[] Decrypt(byte[] d, ushort key, int skip)
    {
        const ushort c1 = 52845, c2 = 22719;
        ushort r = key;
        var outBuf = new byte[Math.Max(0, d.Length - skip)];
        for (var i = 0; i < d.Length; i++)
        {
            var cipher = d[i];
            var plain = (byte)(cipher ^ (r >> 8));
            r = (ushort)((cipher + r) * c1 + c2);
            if (i >= skip) outBuf[i - skip] = plain;
        }
        return outBuf;
    }

    private void ParseClearText(byte[] clear)
    {
        // Latin-1 maps each byte to one char, so string indexes from IndexOf line up exactly with
        // byte offsets in the Lexer over the same array.
        var text = Encoding.Latin1.GetString(clear);
        // /FontName
        var fn = text.IndexOf("/FontName", StringComparison.Ordinal);
        if (fn >= 0)
        {
            // 9 is the length of "/FontName", so the lexer starts just after the key and the next
            // token should be the name value.
            var lx = new Lexer(clear, fn + 9);
            var t = lx.Next();
            if (t.Kind == TokenKind.Name) FontName = t.Text;
        }
        // /FontMatrix
        var fm = text.IndexOf("/FontMatrix", StringComparison.Ordinal);
        if (fm >= 0)
        {
            var lx = new Lexer(clear, fm + 11);
            var nums = new List<double>();
            var tok = lx.Next();
            if (tok.Kind == TokenKind.ArrayOpen)
            {
                // Reads at most six numbers. A shorter or non-numeric array leaves nums short of
                // six and keeps the default 0.001 matrix.
                while (nums.Count < 6)
                {
                    tok = lx.Next();
                    if (tok.Kind != TokenKind.Number) break;
                    nums.Add(tok.Number);
                }
            }
            if (nums.Count == 6)
                FontMatrix = new Matrix(nums[0], nums[1], nums[2], nums[3], nums[4], nums[5]);
        }
        // /Encoding: either StandardEncoding or dup-based array.
        var enc = text.IndexOf("/Encoding", StringComparison.Ordinal);
        if (enc >= 0)
        {
            var lx = new Lexer(clear, enc + 9);
            var t = lx.Next();
            if (t.IsKeyword("StandardEncoding"))
            {
                UsesStandardEncoding = true;
                BuiltInEncoding = (string[])Encodings.Standard.Clone();
            }
            else
            {
                // dup code /name put  … until readonly|def
                var guard = 0;
                // Scans tokens looking for "dup code /name put" groups. The guard caps the scan at
                // 100000 tokens in case no terminator ever appears.
                while (guard++ < 100000)
                {
                    t = lx.Next();
                    if (t.Kind == TokenKind.EndOfInput) break;
                    if (t.IsKeyword("dup"))
                    {
                        var c = lx.Next();
                        var n = lx.Next();
                        // Codes outside 0 to 255 or with a non-name value are ignored, so
                        // BuiltInEncoding is never indexed out of range.
                        if (c.Kind == TokenKind.Number && n.Kind == TokenKind.Name && c.IntValue >= 0 && c.IntValue < 256)
                            BuiltInEncoding[c.IntValue] = n.Text;
                    }
                    else if (t.IsKeyword("readonly") || (t.IsKeyword("def") && guard > 3)) break;
                }
            }
        }
    }

    private void ParsePrivate(byte[] priv)
    {
        // Defaults to four leading random bytes per charstring. A negative /lenIV means the
        // charstrings are stored without encryption and are used as-is.
        var lenIV = 4;
        var li = Lexer.IndexOf(priv, "/lenIV"u8, 0);
        if (li >= 0)
        {
            var lx = new Lexer(priv, li + 6);
            var t = lx.Next();
            if (t.Kind == TokenKind.Number) lenIV = t.IntValue;
        }
        // Subrs
        var sIdx = Lexer.IndexOf(priv, "/Subrs"u8, 0);
        if (sIdx >= 0)
        {
            var lx = new Lexer(priv, sIdx + 6);
            var count = lx.Next();
            // The number after /Subrs is the declared entry count and bounds the loop; a missing
            // number yields zero entries.
            var n = count.Kind == TokenKind.Number ? count.IntValue : 0;
            for (var k = 0; k < n; k++)
            {
                if (!SeekKeyword(lx, "dup")) break;
                var idx = lx.Next();
                var len = lx.Next();
                var bin = lx.Next(); // "RD" or "-|"
                if (idx.Kind != TokenKind.Number || len.Kind != TokenKind.Number) break;
                // Binary data is taken to start exactly one byte after the RD or -| token, so a
                // separator longer than one byte would shift every subr.
                var start = bin.End + 1; // single space after RD
                var l = len.IntValue;
                if (l < 0 || start + l > priv.Length) break;
                var enc = priv[start..(start + l)].ToArray();
                // 4330 is the charstring key; unlike eexec, the number of dropped leading bytes
                // comes from lenIV.
                var plain = lenIV < 0 ? enc : Decrypt(enc, 4330, lenIV);
                while (_subrs.Count <= idx.IntValue) _subrs.Add(Array.Empty<byte>());
                if (idx.IntValue >= 0) _subrs[idx.IntValue] = plain;
                // Moves the lexer past the binary bytes so the ciphertext is never tokenised; the
                // next dup search resumes from there.
                lx.Position = start + l;
            }
        }
        // CharStrings
        var cIdx = Lexer.IndexOf(priv, "/CharStrings"u8, 0);
        if (cIdx >= 0)
        {
            var lx = new Lexer(priv, cIdx + 12);
            // skip count + "begin"
            var guard = 0;
            // Skips the dictionary size and related tokens until "begin"; the guard stops after
            // ten tokens even if "begin" never appears.
            while (guard++ < 10)
            {
                var t = lx.Next();
                if (t.IsKeyword("begin") || t.Kind == TokenKind.EndOfInput) break;
            }
            while (true)
            {
                var nameTok = lx.Next();
                if (nameTok.Kind == TokenKind.EndOfInput || nameTok.IsKeyword("end")) break;
                // Tokens that are not glyph names, such as stray keywords, are skipped so one odd
                // token does not end the whole CharStrings scan.
                if (nameTok.Kind != TokenKind.Name) continue;
                var lenTok = lx.Next();
                if (lenTok.Kind != TokenKind.Number) continue;
                var bin = lx.Next();
                var start = bin.End + 1;
                var l = lenTok.IntValue;
                // A length running past the buffer stops all further reading, so glyphs parsed
                // before it are kept and later ones are lost.
                if (l < 0 || start + l > priv.Length) break;
                var enc = priv[start..(start + l)].ToArray();
                // A repeated glyph name overwrites the earlier charstring.
                _charStrings[nameTok.Text] = lenIV < 0 ? enc : Decrypt(enc, 4330, lenIV);
                lx.Position = start + l;
                // consume trailing "ND"
                var nd = lx.Next();
                // If the token after the data is not a keyword such as ND, the lexer is rewound so
                // that token is read as the next glyph name.
                if (nd.Kind != TokenKind.Keyword) lx.Position = nd.Start;
            }
        }
    }

    /// <summary>
    /// Advances the shared lexer until it reaches kw. It gives up at end of input or after 1000
    /// tokens, and on failure the lexer is left wherever it stopped.
    /// </summary>
    private static bool SeekKeyword(Lexer lx, string kw)
    {
        var guard = 0;
        while (guard++ < 1000)
        {
            var t = lx.Next();
            if (t.Kind == TokenKind.EndOfInput) return false;
            if (t.IsKeyword(kw)) return true;
        }
        return false;
    }

    /// <summary>Glyph outline in font design units. Closed subpath per contour.</summary>
    public VectorPath GetGlyph(string name) => GetGlyph(name, false);

    /// <summary>Glyph outline; a seac component (<paramref name="seacPart"/>) does not expand seac itself.</summary>
    private VectorPath GetGlyph(string name, bool seacPart)
    {
        // A cached path is returned directly, so seac components and repeated lookups reuse the
        // same VectorPath instance.
        if (_cache.TryGetValue(name, out var c)) return c;
        // Unknown names give null and leave _advances untouched, so GetAdvance reports 0 for them.
        if (!_charStrings.TryGetValue(name, out var cs)) return null;
        var path = new VectorPath();
        var ctx = new T1Context(this, seacPart);
        // An exception while interpreting does not propagate. Whatever segments were emitted
        // before it stay in the path, and Width keeps its last value.
        try { ctx.Run(cs, path, 0); } catch { /* malformed charstring → keep partial */ }
        path.Close();
        _cache[name] = path;
        _advances[name] = ctx.Width;
        return path;
    }

    /// <summary>Horizontal advance in font units (from hsbw/sbw).</summary>
    public double GetAdvance(string name)
    {
        // Asking for a width builds and caches the outline as a side effect, because widths only
        // come from running the charstring.
        if (!_advances.ContainsKey(name)) GetGlyph(name);
        return _advances.TryGetValue(name, out var w) ? w : 0;
    }

    /// <summary>Type 1 charstring interpreter (subset of operators).</summary>
    private sealed class T1Context
    {
        /// <summary>
        /// The owning font, used for subr lookup and for fetching seac components.
        /// </summary>
        private readonly Type1Font _f;
        private readonly bool _seacPart;
        /// <summary>
        /// Current point plus the side-bearing point; hsbw or sbw resets the current point to the
        /// side bearing.
        /// </summary>
        private double _x, _y, _sbx, _sby;
        public double Width;
        private readonly List<double> _stack = new List<double>();
        /// <summary>
        /// Values that othersubrs hand back; the pop operator moves them onto the operand stack.
        /// </summary>
        private readonly List<double> _psStack = new List<double>();
        /// <summary>
        /// Points collected by move operators while a flex sequence is active; they are replayed as
        /// two curves when othersubr 0 runs.
        /// </summary>
        private readonly List<(double x, double y)> _flex = new List<(double, double)>();
        private bool _inFlex;
        /// <summary>
        /// Whether a subpath has been started. It lets line and curve operators begin one
        /// automatically and lets a new moveto close the previous one.
        /// </summary>
        private bool _open;
        /// <summary>
        /// Set by endchar or seac. Once set, every nested Run loop exits, including the callers
        /// that made a callsubr.
        /// </summary>
        private bool _ended;

        public T1Context(Type1Font f, bool seacPart) { _f = f; _seacPart = seacPart; }

        private void MoveTo(VectorPath p, double x, double y)
        {
            // During flex, moves record their point instead of drawing; _x and _y still advance in
            // the caller.
            if (_inFlex) { _flex.Add((x, y)); return; }
            if (_open) p.Close();
            p.MoveTo(x, y);
            _open = true;
        }

        private void LineTo(VectorPath p, double x, double y)
        {
            // Drawing without an open subpath starts one at the current point, so a charstring
            // that draws before any moveto still yields a valid path.
            if (!_open) { p.MoveTo(_x, _y); _open = true; }
            p.LineTo(x, y);
        }

        private void CurveTo(VectorPath p, double x1, double y1, double x2, double y2, double x3, double y3)
        {
            if (!_open) { p.MoveTo(_x, _y); _open = true; }
            p.CurveTo(x1, y1, x2, y2, x3, y3);
        }

        public void Run(byte[] cs, VectorPath path, int depth)
        {
            // Caps subroutine nesting at 15 levels; deeper calls return without running, which
            // prevents endless recursion through subrs that call themselves.
            if (depth > 15) return;
            var i = 0;
            while (i < cs.Length && !_ended)
            {
                var b0 = cs[i++];
                if (b0 >= 32)
                {
                    // Single-byte operands map 32 to 246 onto -107 to 107, so 139 gives 0. The
                    // two-byte forms cover 108 to 1131 and -1131 to -108: byte 247 followed by 0
                    // gives 108, byte 251 followed by 0 gives -108.
                    if (b0 <= 246) _stack.Add(b0 - 139);
                    else if (b0 <= 250) _stack.Add((b0 - 247) * 256 + cs[i++] + 108);
                    else if (b0 <= 254) _stack.Add(-(b0 - 251) * 256 - cs[i++] - 108);
                    else
                    {
                        // Byte 255 introduces a big-endian 32-bit signed integer taken from the
                        // next four bytes.
                        var v = (cs[i] << 24) | (cs[i + 1] << 16) | (cs[i + 2] << 8) | cs[i + 3];
                        i += 4;
                        _stack.Add(v);
                    }
                    continue;
                }
                switch (b0)
                {
                    case 13: // hsbw  sbx wx
                        // Only the x side bearing is read, and y restarts at 0. For example hsbw
                        // 50 600 puts the current point at (50, 0) with an advance of 600.
                        if (_stack.Count >= 2) { _sbx = _stack[0]; Width = _stack[1]; _x = _sbx; _y = 0; }
                        _stack.Clear();
                        break;
                    case 9: // closepath
                        if (_open) path.Close();
                        _open = false;
                        _stack.Clear();
                        break;
                    case 1: case 3: // hstem vstem
                        _stack.Clear();
                        break;
                    case 21: // rmoveto
                        if (_stack.Count >= 2) { _x += _stack[0]; _y += _stack[1]; }
                        MoveTo(path, _x, _y);
                        _stack.Clear();
                        break;
                    case 22: // hmoveto
                        if (_stack.Count >= 1) _x += _stack[0];
                        MoveTo(path, _x, _y);
                        _stack.Clear();
                        break;
                    case 4: // vmoveto
                        if (_stack.Count >= 1) _y += _stack[0];
                        MoveTo(path, _x, _y);
                        _stack.Clear();
                        break;
                    case 5: // rlineto
                        if (_stack.Count >= 2) { _x += _stack[0]; _y += _stack[1]; LineTo(path, _x, _y); }
                        _stack.Clear();
                        break;
                    case 6: // hlineto
                        if (_stack.Count >= 1) { _x += _stack[0]; LineTo(path, _x, _y); }
                        _stack.Clear();
                        break;
                    case 7: // vlineto
                        if (_stack.Count >= 1) { _y += _stack[0]; LineTo(path, _x, _y); }
                        _stack.Clear();
                        break;
                    case 8: // rrcurveto
                        if (_stack.Count >= 6)
                            RrCurve(path, _stack[0], _stack[1], _stack[2], _stack[3], _stack[4], _stack[5]);
                        _stack.Clear();
                        break;
                    case 30: // vhcurveto
                        // Starts vertical and ends horizontal. The four operands become dy1, dx2,
                        // dy2 and dx3, with the missing deltas set to 0.
                        if (_stack.Count >= 4) RrCurve(path, 0, _stack[0], _stack[1], _stack[2], _stack[3], 0);
                        _stack.Clear();
                        break;
                    case 31: // hvcurveto
                        // Mirror of vhcurveto: starts horizontal and ends vertical. The operands
                        // become dx1, dx2, dy2 and dy3.
                        if (_stack.Count >= 4) RrCurve(path, _stack[0], 0, _stack[1], _stack[2], 0, _stack[3]);
                        _stack.Clear();
                        break;
                    case 10: // callsubr
                        if (_stack.Count >= 1)
                        {
                            // The subr number is taken from the top of the stack. The remaining
                            // operands stay on the shared stack so the subroutine can consume
                            // them.
                            var n = (int)_stack[^1];
                            _stack.RemoveAt(_stack.Count - 1);
                            if (n >= 0 && n < _f._subrs.Count) Run(_f._subrs[n], path, depth + 1);
                        }
                        break;
                    case 11: // return
                        // Ends only this Run level; control continues in the caller after its
                        // callsubr.
                        return;
                    case 14: // endchar
                        if (_open) path.Close();
                        _open = false;
                        _ended = true;
                        return;
                    case 12:
                        var b1 = i < cs.Length ? cs[i++] : 0;
                        switch (b1)
                        {
                            case 0: _stack.Clear(); break; // dotsection
                            case 1: case 2: _stack.Clear(); break; // vstem3/hstem3
                            case 6: // seac asb adx ady bchar achar  — accent composition
                                if (_stack.Count >= 5)
                                    Seac(path, _stack[0], _stack[1], _stack[2], (int)_stack[3], (int)_stack[4]);
                                _stack.Clear();
                                // After seac the glyph is complete, so _ended stops interpretation
                                // at every nesting level.
                                _ended = true;
                                return;
                            case 7: // sbw  sbx sby wx wy
                                if (_stack.Count >= 4)
                                {
                                    // Unlike hsbw, sbw sets both side-bearing coordinates and the
                                    // current point's y.
                                    _sbx = _stack[0]; _sby = _stack[1]; Width = _stack[2];
                                    _x = _sbx; _y = _sby;
                                }
                                _stack.Clear();
                                break;
                            case 12: // div
                                if (_stack.Count >= 2)
                                {
                                    var d = _stack[^1];
                                    var a = _stack[^2];
                                    _stack.RemoveRange(_stack.Count - 2, 2);
                                    // Division by zero pushes 0 instead of failing. For example 10
                                    // 4 div pushes 2.5.
                                    _stack.Add(d == 0 ? 0 : a / d);
                                }
                                break;
                            case 16: // callothersubr
                                if (_stack.Count >= 2)
                                {
                                    var othersubr = (int)_stack[^1];
                                    var n = (int)_stack[^2];
                                    _stack.RemoveRange(_stack.Count - 2, 2);
                                    // A count larger than the stack is clamped, so a count of 5
                                    // with three operands consumes only those three.
                                    n = Math.Clamp(n, 0, _stack.Count);
                                    var args = _stack.GetRange(_stack.Count - n, n);
                                    _stack.RemoveRange(_stack.Count - n, n);
                                    switch (othersubr)
                                    {
                                        case 1: _inFlex = true; _flex.Clear(); break;
                                        case 0:
                                            _inFlex = false;
                                            // Flex needs at least seven collected points. Only the
                                            // last six are used, as two curves; for seven points,
                                            // index 0 is the reference point and indexes 1 to 6
                                            // are the control points.
                                            if (_flex.Count >= 7)
                                            {
                                                var fl = _flex;
                                                var b = fl.Count - 6;
                                                CurveTo(path, fl[b].x, fl[b].y, fl[b + 1].x, fl[b + 1].y, fl[b + 2].x, fl[b + 2].y);
                                                CurveTo(path, fl[b + 3].x, fl[b + 3].y, fl[b + 4].x, fl[b + 4].y, fl[b + 5].x, fl[b + 5].y);
                                                _x = fl[b + 5].x; _y = fl[b + 5].y;
                                            }
                                            _psStack.Clear();
                                            // y is pushed before x, so the two pops that follow
                                            // return x and then y, ready for setcurrentpoint.
                                            _psStack.Add(_y);
                                            _psStack.Add(_x);
                                            break;
                                        case 3:
                                            _psStack.Clear();
                                            // A following pop returns 3 as a subr number for the
                                            // next callsubr.
                                            _psStack.Add(3);
                                            break;
                                        default:
                                            _psStack.Clear();
                                            // Arguments are pushed in reverse, so successive pops
                                            // return them in their original order: args[0] first.
                                            for (var k = args.Count - 1; k >= 0; k--) _psStack.Add(args[k]);
                                            break;
                                    }
                                }
                                else _stack.Clear();
                                break;
                            case 17: // pop
                                if (_psStack.Count > 0)
                                {
                                    _stack.Add(_psStack[^1]);
                                    _psStack.RemoveAt(_psStack.Count - 1);
                                }
                                else _stack.Add(0);
                                break;
                            case 33: // setcurrentpoint
                                if (_stack.Count >= 2) { _x = _stack[0]; _y = _stack[1]; }
                                _stack.Clear();
                                break;
                            default:
                                _stack.Clear();
                                break;
                        }
                        break;
                    default:
                        _stack.Clear();
                        break;
                }
            }
        }

        /// <summary>
        /// Operands are relative deltas chained from the current point. From (100, 0) with deltas
        /// 10 0 20 30 0 40, the control points are (110, 0) and (130, 30), and the curve ends at
        /// (130, 70), which becomes the new current point.
        /// </summary>
        private void RrCurve(VectorPath path, double dx1, double dy1, double dx2, double dy2, double dx3, double dy3)
        {
            var x1 = _x + dx1; var y1 = _y + dy1;
            var x2 = x1 + dx2; var y2 = y1 + dy2;
            _x = x2 + dx3; _y = y2 + dy3;
            CurveTo(path, x1, y1, x2, y2, _x, _y);
        }

        /// <summary>seac: base glyph StandardEncoding[bchar] plus accent StandardEncoding[achar] shifted by (sbx - asb + adx, ady).</summary>
        private void Seac(VectorPath path, double asb, double adx, double ady, int bchar, int achar)
        {
            // Codes outside 0 to 255 are ignored, because the component names come from the
            // 256-entry StandardEncoding table.
            if (bchar < 0 || bchar > 255 || achar < 0 || achar > 255) return;
            var bName = Encodings.Standard[bchar];
            var aName = Encodings.Standard[achar];
            // A seac inside a component is not expanded, which stops components from recursing
            // into each other.
            if (bName == null || aName == null || _seacPart) return;
            if (_open) path.Close();
            _open = false;
            var bPath = _f.GetGlyph(bName, true);
            var aPath = _f.GetGlyph(aName, true);
            if (bPath != null) path.Append(bPath);
            if (aPath != null)
            {
                // The accent shift is sbx minus asb plus adx. For example sbx 50, asb 30 and adx
                // 100 move the accent 120 units right and ady units up.
                var m = Matrix.Translation(_sbx - asb + adx, ady);
                path.Append(aPath.Transform(m));
            }
        }
    }
}
