namespace Garrobex.Pdf.Fonts;

using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Parsing;

/// <summary>Parsed PDF CMap used both for CMap files and ToUnicode streams: codespace ranges (used to split
/// multi-byte codes), code→CID mappings (Type0 fonts) and code→Unicode mappings (text extraction).</summary>
public sealed class CMap
{
    // Codespace ranges; readers select bytes using these.
    private readonly List<Codespace> _codespaces = new();

    // CMap mappings (Type0): code → CID.
    private readonly Dictionary<uint, int> _cidSingle = new();
    private readonly List<CidRange> _cidRanges = new();

    // ToUnicode mappings: code → Unicode string.
    private readonly Dictionary<uint, string> _uniSingle = new();
    private readonly List<(int NumBytes, uint Low, uint High, string DstBase)> _uniRanges = new();

    /// <summary>
    /// Width used for the inferred codespace when only bfchar/cidchar entries exist; each such
    /// entry overwrites it, so the last entry read decides.
    /// </summary>
    private int _inferredSingleBytes = 2;

    public bool Vertical { get; private set; }
    public bool IsIdentity { get; private set; }
    public string? Name { get; private set; }
    /// <summary>
    /// The UTF-16 and UTF-8 carriers count as having mappings even with empty tables, because
    /// ToUnicode derives text from the code itself.
    /// </summary>
    public bool HasUnicodeMappings => _uniSingle.Count > 0 || _uniRanges.Count > 0 || CodeIsUtf16 || CodeIsUtf8;

    /// <summary>
    /// ToUnicode direction only: this is a byte→Unicode encoding (Identity-H/V, the CJK Uni*-UCS2 maps, …), so the
    /// code goes through <see cref="ToUnicode"/>/<see cref="UnicodeMappings"/> rather than ToCid/CodeForCid.
    /// </summary>
    public bool ThroughUnicode { get; private init; }

    /// <summary>
    /// ToUnicode direction only: the code itself is the (BMP) UTF-16 code unit for this character, unless it is a
    /// surrogate half (PDF 1.7 table 118).
    /// </summary>
    internal bool CodeIsUtf16 { get; private init; }

    /// <summary>
    /// ToUnicode direction only: the code is a big-endian one-to-four byte UTF-8 sequence (the UniCNS-UTF8 maps).
    /// </summary>
    internal bool CodeIsUtf8 { get; private init; }
    public bool HasCidMappings => IsIdentity || _cidSingle.Count > 0 || _cidRanges.Count > 0;
    /// <summary>
    /// Two-byte codespace over the full 0..0xFFFF range, so SplitCodes always reads byte pairs.
    /// </summary>
    public static CMap Identity(bool vertical = false) => new()
    {
        IsIdentity = true,
        Vertical = vertical,
        Name = vertical ? "Identity-V" : "Identity-H",
        _codespaces = { new Codespace(2, 0, 0xFFFF) }
    };

    /// <summary>Returns a predefined CMap by name (Identity-H/V or one of the built-in maps), or null when unknown.</summary>
    public static CMap? Predefined(string name)
    {
        if (name == "Identity-H") return Identity(false);
        if (name == "Identity-V") return Identity(true);
        // Identity names are handled here, not by PredefinedCMaps.
        return PredefinedCMaps.Build(name);
    }

    /// <summary>
    /// A pattern-built UCS-2/UTF-16 ToUnicode carrier: identity byte mapping that also stamps the UTF-16 flag
    /// (<see cref="CodeIsUtf16"/>).
    /// </summary>
    internal static CMap Utf16Based(string name, bool vertical) => new()
    {
        IsIdentity = true,
        Vertical = vertical,
        Name = name,
        ThroughUnicode = true,
        CodeIsUtf16 = true,
        _codespaces = { new Codespace(2, 0, 0xFFFF) }
    };

    /// <summary>
    /// A pattern-built UTF-8 ToUnicode carrier: byte-level 1–4 byte identity mapping that also stamps the UTF-8
    /// flag (<see cref="CodeIsUtf8"/>) and the UTF-8 codespaces.
    /// </summary>
    internal static CMap Utf8Based(string name, bool vertical) => new()
    {
        IsIdentity = true,
        Vertical = vertical,
        Name = name,
        ThroughUnicode = true,
        CodeIsUtf8 = true,
        _codespaces =
        {
            new Codespace(1, 0x00, 0x7F), new Codespace(2, 0xC000, 0xDFFF),
            new Codespace(3, 0xE00000, 0xEFFFFF), new Codespace(4, 0xF0000000, 0xF7FFFFFF)
        }
    };

    /// <summary>A ToUnicode carrier with no code→Unicode mappings at all: every code takes the identity fallback
    /// of <see cref="ToUnicode"/>.</summary>
    internal static CMap Empty(string name, bool vertical) =>
        new() { IsIdentity = true, Vertical = vertical, Name = name, ThroughUnicode = true };

    /// <summary>Adds one codespace range programmatically (used by code that emulates a CMap, e.g. the UCS-2 UTF-16
    /// mapping for the CJK Uni*-UCS2 encodings).</summary>
    internal void AddCodespace(int numBytes, uint low, uint high) => _codespaces.Add(new Codespace(numBytes, low, high));

    /// <summary>Adds a single code→Unicode mapping programmatically (synthetic ToUnicode CMaps).</summary>
    internal void AddUnicode(uint code, string text) => _uniSingle[code] = text;

    /// <summary>Parses CMap program bytes (a CMap stream or a direct /Encoding CMap stream).</summary>
    public static CMap Parse(byte[] data, Func<string, CMap?>? resolveUseCMap = null)
    {
        var map = new CMap();
        var parser = new ObjectParser(new Lexer(data), null);
        var arguments = new List<PdfObject>();
        CMap? inherited = null;
        var steps = 0;
        // Caps the number of parsed objects so a malformed or endless stream cannot loop forever.
        while (steps++ < 5_000_000)
        {
            var obj = parser.ParseNext();
            if (obj is null) break;

            if (obj is PdfOperator op)
            {
                switch (op.Name)
                {
                    case "begincodespacerange": map.ReadCodespace(parser); break;
                    case "begincidrange": map.ReadCidRange(parser); break;
                    case "begincidchar": map.ReadCidChar(parser); break;
                    case "beginbfrange": map.ReadBfRange(parser); break;
                    case "beginbfchar": map.ReadBfChar(parser); break;
                    case "usecmap":
                        // Only the last name operand counts, and a later usecmap replaces an
                        // earlier one.
                        var parent = arguments.OfType<PdfName>().LastOrDefault();
                        if (parent is not null)
                        {
                            var pmap = Predefined(parent.Value) ?? resolveUseCMap?.Invoke(parent.Value);
                            if (pmap is not null) inherited = pmap;
                        }
                        break;
                    case "def":
                        // "/WMode 1 def" / "/CMapName /X def".
                        if (arguments.Count >= 2
                            && arguments[^2] is PdfName key)
                        {
                            // Only WMode 1 selects vertical; any other number means horizontal.
                            if (key.Value == "WMode" && arguments[^1] is PdfNumber wm) map.Vertical = wm.IntValue == 1;
                            if (key.Value == "CMapName" && arguments[^1] is PdfName cn) map.Name = cn.Value;
                        }
                        break;
                }
                // Operands belong only to the operator that directly follows them.
                arguments.Clear();
            }
            else
            {
                arguments.Add(obj);
                // Keeps at most the 32 most recent operands; older ones are dropped.
                if (arguments.Count > 32) arguments.RemoveAt(0);
            }
        }

        // The CMap's own mappings take precedence over those it inherits through usecmap.
        if (inherited is not null) map.Merge(inherited);

        // Infer codespace from what we found if none was declared.
        if (map._codespaces.Count == 0)
        {
            // Inferred codespaces start at 0 and span the whole width: 1 byte gives 0..0xFF, 2
            // bytes 0..0xFFFF. Width 4 is special-cased because a uint shift by 32 is masked to a
            // shift by 0, so (1u << 32) - 1 would be 0.
            var widths = map._cidRanges.Select(r => r.NumBytes)
                .Concat(map._uniRanges.Select(r => r.NumBytes)).Distinct().ToList();
            if (widths.Count == 0) widths.Add(map._cidSingle.Count > 0 || map._uniSingle.Count > 0 ? map._inferredSingleBytes : 2);
            foreach (var n in widths) map._codespaces.Add(new Codespace(n, 0, n >= 4 ? uint.MaxValue : (1u << (8 * n)) - 1));
        }

        return map;
    }

    /// <summary>
    /// Child entries were read first, so TryAdd keeps them on duplicate codes. Parent ranges are
    /// appended after the child's, and lookups scan ranges in list order, so the child's ranges
    /// also match first.
    /// </summary>
    private void Merge(CMap parent)
    {
        // An identity parent makes unmapped codes fall back to identity in ToCid and CodeForCid.
        if (parent.IsIdentity) IsIdentity = true;
        _codespaces.AddRange(parent._codespaces);
        foreach (var kv in parent._cidSingle) _cidSingle.TryAdd(kv.Key, kv.Value);
        _cidRanges.AddRange(parent._cidRanges);
        foreach (var kv in parent._uniSingle) _uniSingle.TryAdd(kv.Key, kv.Value);
        _uniRanges.AddRange(parent._uniRanges);
    }

    private void ReadCodespace(ObjectParser parser)
    {
        // Alternating pairs of `<hex>` tokens until `endcodespacerange`.
        while (parser.ParseNext() is PdfString lo)
        {
            if (parser.ParseNext() is not PdfString hi) return;
            var (low, n) = CodeOf(lo);
            var (high, _) = CodeOf(hi);
            _codespaces.Add(new Codespace(n, low, high));
        }
    }

    /// <summary>
    /// Big-endian code and its byte width, e.g. &lt;0102&gt; gives (0x0102, 2). An empty string
    /// gives (0, 1).
    /// </summary>
    private static (uint Code, int NumBytes) CodeOf(PdfString s)
    {
        uint code = 0;
        // A code can never exceed four bytes; an over-length codespace/cid entry is cut rather than overflowed.
        var take = Math.Min(4, s.Bytes.Length);
        for (var i = 0; i < take; i++) code = (code << 8) | s.Bytes[i];
        return (code, Math.Max(1, take));
    }

    private void ReadCidRange(ObjectParser parser)
    {
        // `<lo> <hi> cid` triples until `endcidrange`.
        while (parser.ParseNext() is PdfString lo)
        {
            if (parser.ParseNext() is not PdfString hi) return;
            if (parser.ParseNext() is not PdfNumber cid) return;
            var (low, n) = CodeOf(lo);
            var (high, _) = CodeOf(hi);
            if (high >= low) _cidRanges.Add(new CidRange(n, low, high, cid.IntValue));
        }
    }

    private void ReadCidChar(ObjectParser parser)
    {
        // `<code> cid` pairs until `endcidchar`.
        while (parser.ParseNext() is PdfString code)
        {
            if (parser.ParseNext() is not PdfNumber cid) return;
            var (c, n) = CodeOf(code);
            _inferredSingleBytes = n;
            _cidSingle[c] = cid.IntValue;
        }
    }

    private void ReadBfRange(ObjectParser parser)
    {
        // `<lo> <hi> <dstring>` triples, or `<lo> <hi> [ <d0> <d1> ... ]` until `endbfrange`.
        while (parser.ParseNext() is PdfString lo)
        {
            if (parser.ParseNext() is not PdfString hi) return;
            var dst = parser.ParseNext();
            var (low, n) = CodeOf(lo);
            var (high, _) = CodeOf(hi);
            if (high < low) continue;

            // The per-range span cap: without it a hostile range can force huge numbers of mapping entries.
            if (high - low <= 65535u)
            {
                if (dst is PdfArray arr)
                {
                    // Array form: each code takes its own entry as a single mapping; codes past
                    // the end of the array stay unmapped.
                    for (var u = low; u <= high && u - low < arr.Count; u++)
                        _uniSingle[u] = DstToString(arr[(int)(u - low)]);
                }
                else
                {
                    var s = DstToString(dst);
                    // An empty destination (such as an unknown glyph name) is not stored.
                    if (s.Length > 0) _uniRanges.Add((n, low, high, s));
                }
            }
        }
    }

    private void ReadBfChar(ObjectParser parser)
    {
        while (parser.ParseNext() is PdfString code)
        {
            var dst = parser.ParseNext();
            // A missing destination or a reached operator such as endbfchar ends the block.
            if (dst is null or PdfOperator) return;
            var (c, n) = CodeOf(code);
            _inferredSingleBytes = n;
            _uniSingle[c] = DstToString(dst);
        }
    }

    private static string DstToString(PdfObject dst)
    {
        switch (dst)
        {
            case PdfString s:
                // UTF-16BE in byte pairs.
                var b = s.Bytes;
                // Even lengths become one char per byte pair, so surrogate pairs stay as two
                // chars.
                if (b.Length % 2 == 0 && b.Length >= 2)
                {
                    var sb = new System.Text.StringBuilder(b.Length / 2);
                    for (var i = 0; i + 1 < b.Length; i += 2) sb.Append((char)((b[i] << 8) | b[i + 1]));
                    return sb.ToString();
                }
                // A single byte maps straight to a char; other odd lengths go through the
                // BigEndianUnicode decoder.
                return b.Length == 1 ? ((char)b[0]).ToString() : System.Text.Encoding.BigEndianUnicode.GetString(b);
            case PdfName n:
                // A ligature/glyph name ("/fi") mapped to a single unit: resolve through the Adobe Glyph List.
                var uni = GlyphList.ToUnicode(n.Value);
                return uni < 0 ? "" : char.ConvertFromUtf32(uni);
            // The number is cast to char, so only its low 16 bits are kept.
            case PdfNumber num: return ((char)num.IntValue).ToString();
            default: return "";
        }
    }

    /// <summary>Splits a byte string into (code, bytesUsed) entries per the codespace ranges.</summary>
    public IEnumerable<(uint Code, int NumBytes)> SplitCodes(byte[] bytes)
    {
        // Tries widths 1 to 4 and takes the shortest match. With <00>-<80> as 1 byte and
        // <8140>-<9FFC> as 2 bytes, bytes 81 40 miss at width 1 and give code 0x8140 at width 2.
        // Empty input yields nothing.
        var i = 0;
        while (i < bytes.Length)
        {
            var used = 0;
            uint code = 0;
            uint acc = 0;
            for (var n = 1; n <= 4 && i + n <= bytes.Length; n++)
            {
                acc = (acc << 8) | bytes[i + n - 1];
                foreach (var cs in _codespaces)
                {
                    if (cs.NumBytes == n && acc >= cs.Low && acc <= cs.High)
                    {
                        used = n;
                        code = acc;
                        break;
                    }
                }
                if (used > 0) break;
            }
            if (used == 0)
            {
                // No codespace matched (malformed): fall back to the narrowest declared width, else 1 byte.
                var fallback = _codespaces.Count > 0 ? _codespaces.Min(c => c.NumBytes) : 1;
                // Prefer a codespace whose high-byte range covers this first byte.
                foreach (var cs in _codespaces)
                {
                    // Compares the first byte against each range's leading byte: for <8140>-<9FFC>
                    // that is 0x81..0x9F.
                    var shift = 8 * (cs.NumBytes - 1);
                    if (bytes[i] >= (cs.Low >> shift) && bytes[i] <= (cs.High >> shift)) { fallback = cs.NumBytes; break; }
                }
                // Clipped so a truncated trailing code consumes only the bytes left.
                used = Math.Min(fallback, bytes.Length - i);
                code = 0;
                for (var n = 0; n < used; n++) code = (code << 8) | bytes[i + n];
            }
            yield return (code, used);
            i += used;
        }
    }

    /// <summary>Maps a character code (CMap direction) to a CID; 0 when unmapped.</summary>
    public int ToCid(uint code)
    {
        if (IsIdentity && _cidSingle.Count == 0 && _cidRanges.Count == 0) return (int)code;
        if (_cidSingle.TryGetValue(code, out var cid)) return cid;
        foreach (var r in _cidRanges)
            if (code >= r.Low && code <= r.High) return r.Cid + (int)(code - r.Low);
        // Unmapped codes fall back to identity only for identity CMaps.
        return IsIdentity ? (int)code : 0;
    }

    /// <summary>Width of the code (1–4 bytes) per codespace ranges, or a default width when no range matches.</summary>
    public int CodeLength(uint code)
    {
        foreach (var cs in _codespaces)
        {
            // Same masking reason as in Parse; codes too wide for the range's byte count are
            // skipped.
            var max = cs.NumBytes >= 4 ? uint.MaxValue : (1u << (8 * cs.NumBytes)) - 1;
            if (code <= max && code >= cs.Low && code <= cs.High) return cs.NumBytes;
        }
        // Identity CMaps keep the two-byte convention.
        if (IsIdentity) return 2;
        return _codespaces.Count > 0 ? _codespaces.Min(c => c.NumBytes) : (code <= 0xFF ? 1 : 2);
    }

    /// <summary>Yields (code, unicode) for this ToUnicode map (bfchar singles + expanded bfrange entries, capped).</summary>
    public IEnumerable<(uint Code, string Text)> UnicodeMappings()
    {
        foreach (var kv in _uniSingle) yield return (kv.Key, kv.Value);
        var emitted = 0;
        foreach (var r in _uniRanges)
        {
            if (r.DstBase.Length == 0) continue;
            const int expansionMax = 200_000; // bound a malicious bfrange
            // The 200,000 cap is shared across all ranges, not applied per range.
            for (uint u = r.Low; u <= r.High && emitted < expansionMax; u++)
            {
                var chars = r.DstBase.ToCharArray();
                // Only the last UTF-16 unit is offset, with no carry into earlier units: base "A"
                // over <20>-<22> gives 0x21 → "B".
                chars[^1] = (char)(chars[^1] + (u - r.Low));
                yield return (u, new string(chars));
                // Without this, u++ would wrap to 0 and the loop would never end.
                if (u == uint.MaxValue) break;
                emitted++;
            }
        }
    }

    /// <summary>Decodes one UTF-8 sequence (ToUnicode direction for the UniCNS-UTF8 maps).</summary>
    private static string? FromUtf8(uint code)
    {
        // Width comes from magnitude, so a code such as 0xC3A9 is read as two bytes. Leading zero
        // bytes cannot be represented.
        var numBytes = code <= 0x7F ? 1 : code <= 0xFFFF ? 2 : code <= 0xFFFFFF ? 3 : 4;
        var bytes = new byte[numBytes];
        for (var i = 0; i < numBytes; i++) bytes[numBytes - 1 - i] = (byte)(code >> (8 * i));
        try
        {
            var decoded = System.Text.Encoding.UTF8.GetString(bytes);
            // Invalid sequences decode to U+FFFD and are reported as unmapped.
            return decoded.Length == 0 || decoded[0] == '\uFFFD' ? null : decoded;
        }
        catch { return null; }
    }

    /// <summary>
    /// Reverse mapping for writing: the character code that renders a CID. Returns null when unknown, deriving
    /// the reverse map on first use (capped so a hostile CMap cannot force unbounded memory).
    /// </summary>
    private Dictionary<int, uint>? _cidToCode;

    public uint? CodeForCid(int cid)
    {
        // Pure identity maps need no table; only 16-bit CIDs have a code.
        if (IsIdentity && _cidSingle.Count == 0 && _cidRanges.Count == 0)
            return cid is >= 0 and <= 0xFFFF ? (uint)cid : null;
        if (_cidToCode is null)
        {
            var map = new Dictionary<int, uint>();
            // Singles are added before ranges and TryAdd keeps the first code, so a CID reachable
            // by several codes resolves to a single-mapping code when one exists.
            foreach (var kv in _cidSingle) map.TryAdd(kv.Value, kv.Key);
            var n = 0;
            // The 200,000 cap is shared across ranges; the table is built once and then reused.
            foreach (var r in _cidRanges)
                for (uint u = r.Low; u <= r.High && n < 200_000; u++, n++)
                {
                    map.TryAdd(r.Cid + (int)(u - r.Low), u);
                    // Stops before u++ wraps to 0.
                    if (u == uint.MaxValue) break;
                }
            _cidToCode = map;
        }
        if (_cidToCode.TryGetValue(cid, out var c)) return c;
        return IsIdentity && cid is >= 0 and <= 0xFFFF ? (uint)cid : null;
    }

    /// <summary>Looks up the Unicode string for a character code (ToUnicode direction).</summary>
    public string? ToUnicode(uint code)
    {
        if (CodeIsUtf16)
        {
            // Code-is-UTF-16 (the Uni*-UCS2 ToUnicode base): surrogate halves are not chars (PDF 1.7 table 118).
            return (code >= 0xD800 && code <= 0xDFFF) || code > 0xFFFF ? null : ((char)code).ToString();
        }
        if (CodeIsUtf8) return FromUtf8(code); // code is a big-endian UTF-8 sequence (UniCNS-UTF8)
        if (_uniSingle.TryGetValue(code, out var s)) return s;
        foreach (var r in _uniRanges)
        {
            if (code >= r.Low && code <= r.High)
            {
                var baseStr = r.DstBase;
                // Such ranges are never stored by ReadBfRange; the check covers any that are.
                if (baseStr.Length == 0) return null;
                var offset = (int)(code - r.Low);
                var chars = baseStr.ToCharArray();
                chars[^1] = (char)(chars[^1] + offset);
                return new string(chars);
            }
        }
        return null;
    }

    private readonly record struct Codespace(int NumBytes, uint Low, uint High);
    private readonly record struct CidRange(int NumBytes, uint Low, uint High, int Cid);
}
