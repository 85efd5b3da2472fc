/*
 * Turns a PDF font dictionary into something that can decode string operands, measure advances,
 * draw glyph outlines, map codes to Unicode and encode text back into codes. The constructor runs
 * its steps in a fixed order. First it reads the subtype, descriptor flags and metrics. Then it
 * loads an embedded program, a system substitute or Type 3 procedures. Next it builds the simple
 * encoding and widths, or the composite CMap, CID widths and CIDToGIDMap. Last it parses
 * ToUnicode. Later calls share the encoding-name table, the width tables, a per-glyph path cache
 * and a lazily built reverse map that RegisterObservedCode invalidates.
 */
namespace Garrobex.Pdf.Fonts;

using System.Runtime.InteropServices;
using System.Text;
using Garrobex.Pdf.Graphics;
using Garrobex.Pdf.Objects;

/// <summary>A PDF font: embedded program (Type 1 / CFF / OpenType), or a
/// standard-14/system substitute, plus encoding and width machinery.</summary>
public sealed class PdfFont
{
    public PdfDictionary Dictionary { get; }
    public string BaseFont { get; }
    public string Subtype { get; }
    public bool IsType0 { get; }
    public bool IsType3 { get; }
    public bool IsVertical { get; }
    /// <summary>
    /// Set only after a program parser kept a usable font. A decode or parse failure leaves it
    /// false, which routes the font to LoadSubstitute.
    /// </summary>
    public bool IsEmbedded { get; private set; }
    /// <summary>
    /// True only when the Symbolic flag is set and the Nonsymbolic flag is clear, so a descriptor
    /// with both flags counts as non-symbolic.
    /// </summary>
    public bool IsSymbolic { get; }
    public int Flags { get; }

    // Type 3
    public PdfDictionary Type3CharProcs { get; private set; }
    public PdfDictionary Type3Resources { get; private set; }
    public Matrix Type3Matrix { get; private set; } = new(1d / 1000, 0, 0, 1d / 1000, 0, 0);

    /// <summary>Where we fell back to, if substitution happened.</summary>
    public string SubstituteName { get; private set; }

    /// <summary>(ascent, descent) in text space units, for line-height heuristics
    /// and selection boxes; defaults 0.9/-0.22.</summary>
    public (double Ascent, double Descent) AscentDescent { get; private set; } = (0.9, -0.22);

    // Simple-font glyph selection.
    private Matrix _glyphMatrix = new(1d / 1000, 0, 0, 1d / 1000, 0, 0);
    private CffFont _cff;
    private TrueTypeFont _ttf;
    private Type1Font _t1;
    private StandardFonts.StdFont? _stdFont;
    private readonly string[] _encodingNames = new string[256]; // null ⇒ .notdef
    /// <summary>
    /// Null means no Widths entry covers the code. Values are in text-space units: divided by 1000,
    /// except for Type 3, where they stay in glyph space for Type3Matrix.
    /// </summary>
    private readonly double?[] _simpleWidths = new double?[256];
    private bool _hasEncodingDict;
    private bool _hasDifferences;
    /// <summary>
    /// Recorded even when the name is not a known encoding. Any non-null value disables the
    /// symbolic-cmap shortcut in SimpleGid.
    /// </summary>
    private string _baseEncodingName;
    private double _missingWidth;

    // Composite (Type 0) data.
    private CMap _cmap;
    private bool _cidToGidIdentity = true;
    /// <summary>
    /// One entry per CID, read as big-endian 16-bit pairs from the CIDToGIDMap stream. It stays
    /// null when that entry is not a stream, and CidToGid then falls back to the CFF charset or
    /// identity.
    /// </summary>
    private int[] _cidToGid;
    private readonly Dictionary<int, double> _cidWidths = [];
    /// <summary>
    /// DW divided by 1000. The initial 1 is replaced in LoadComposite, where a missing DW gives
    /// 1000/1000.
    /// </summary>
    private double _defaultWidth = 1;
    private CMap _toUnicode;
    /// <summary>
    /// Only a script-specific ordering survives. Identity, UCS and empty are cleared so they do not
    /// steer system-font lookup.
    /// </summary>
    private string _cjkOrdering;

    // Glyph path cache by glyph id (CFF charstrings are not cheap to interpret).
    private readonly Dictionary<int, VectorPath> _pathCache = [];
    private readonly PdfDiagnostics _diagnostics;

    /// <summary>
    /// Memoizes HasAnyWidths. _simpleWidths is filled only during construction, so one scan stays
    /// valid afterwards.
    /// </summary>
    private bool _anyWidthsChecked, _anyWidths;

    // Reverse cmap, built lazily for text encoding. Priority wins per codepoint:
    // observed usage 3 → an encoding name that maps to the codepoint 2 → anything else 1.
    // Every seed must be a code whose glyph can actually be drawn.
    private Dictionary<int, (uint Code, int NumBytes)> _reverse;
    private Dictionary<int, (uint Code, int NumBytes)> _observed;

    /// <summary>Whether a code has a glyph that can actually be drawn.</summary>
    private bool HasUsableGlyph(uint code, int cid, int codePoint)
    {
        // A Type 3 code is drawable when its encoding name resolves to a stream in CharProcs.
        if (IsType3)
            return Type3CharProc((int)code & 0xFF) != null;
        if (!IsEmbedded && !IsType0)
            // No program at all: only renderable names are real.
            return _encodingNames[(int)code & 0xFF] != null || (codePoint >= 0x20 && codePoint != 0x7F);
        // NumBytes is 2 for every Type 0 code here. GetGlyphPath keys composite fonts by Cid, so
        // the real code length does not matter for this check.
        var path = GetGlyphPath(new GlyphCode { Code = code, Cid = cid, NumBytes = IsType0 ? 2 : 1 });
        // An empty outline is accepted only for whitespace, since a space glyph has no ink.
        // Math.Min squeezes supplementary codepoints into a char so char.IsWhiteSpace can be
        // called.
        return path != null && (!path.IsEmpty || char.IsWhiteSpace((char)Math.Min(codePoint, 0xFFFF)));
    }

    private Dictionary<int, (uint Code, int NumBytes)> BuildReverseMap()
    {
        var map = new Dictionary<int, (uint, int)>();
        // Parallel to map: the rank of the code currently chosen for each codepoint. Add replaces
        // an entry only when a strictly higher rank arrives.
        var score = new Dictionary<int, int>();
        if (_observed != null)
            foreach (var kv in _observed) Add(kv.Key, kv.Value.Code, kv.Value.NumBytes, 3);

        // Simple fonts don't need a ToUnicode stream: re-encode any code this font could
        // decode to exactly the character its own mapping yields.
        if (!IsType0)
        {
            for (uint c = 0; c < 256; c++)
            {
                // Uses the font's own decoding (ToUnicode stream, then glyph name, then Latin-1
                // fallback). A re-encoded character therefore round-trips through Decode and
                // ToUnicode.
                string s = ToUnicode(new GlyphCode { Code = c, Cid = (int)c, NumBytes = 1 });
                if (string.IsNullOrEmpty(s))
                    continue;
                int cpPre = char.ConvertToUtf32(s, 0);
                // Only results that are exactly one codepoint qualify. A one-char BMP string or a
                // surrogate pair passes, while a two-letter expansion such as "ff" is skipped.
                if (s.Length != (cpPre > 0xFFFF ? 2 : 1) || !HasUsableGlyph(c, (int)c, cpPre))
                    continue;
                var nm = _encodingNames[(int)c];
                // Example: code 0x41 named "A" whose glyph-list value is U+0041 ranks 2. If
                // another code decodes to the same letter only through ToUnicode or the raw-code
                // fallback, it ranks 1 and cannot win over it.
                Add(cpPre, c, 1, nm != null && GlyphList.ToUnicode(nm) == cpPre ? 2 : 1);
            }
            return map;
        }
        if (_cmap == null)
            return map;

        // 1. ToUnicode: the declared mapping, seeded with its exact codes.
        bool toUnicodeSeeded = false;
        if (_toUnicode != null)
            foreach (var (code, s) in _toUnicode.UnicodeMappings())
            {
                if (string.IsNullOrEmpty(s)) continue;
                int cpPre = char.ConvertToUtf32(s, 0);
                if (s.Length != (cpPre > 0xFFFF ? 2 : 1)) continue;
                // A ToUnicode mapping is a claim, not proof: only a renderable code may seed.
                int c = _cmap.ToCid(code);
                if (!HasUsableGlyph(code, c, cpPre))
                    continue;
                // Same rank for every ToUnicode entry, so when two codes claim one codepoint, the
                // first one enumerated is kept.
                Add(cpPre, code, _cmap.CodeLength(code));
                toUnicodeSeeded = true;
            }

        // 2. Programs without usable ToUnicode: give each Unicode cmap entry of the
        // program whose glyph is reachable through a CID a code.
        if (!toUnicodeSeeded && _ttf?.UnicodeMap is { } uni)
        {
            // Inverts CIDToGIDMap. TryAdd keeps the lowest CID for a GID; for example, map [0, 5,
            // 5] sends GID 5 back to CID 1.
            Dictionary<int, int> gidToCid = null;
            if (_cidToGid is { } c2g)
            {
                gidToCid = [];
                for (int i = 0; i < c2g.Length; i++) gidToCid.TryAdd(c2g[i], i);
            }
            foreach (var (cp, gidVal) in uni)
            {
                // Without an explicit map, the GID is used as the CID (identity). With a map, GIDs
                // that no CID reaches are skipped.
                if (!(gidToCid == null ? (gidVal >= 0) : gidToCid.TryGetValue(gidVal, out _)))
                    continue;
                int cid = gidToCid == null ? gidVal : gidToCid[gidVal];
                // Only CIDs that the CMap can produce from some code receive an entry, because the
                // output must be a code and not a CID.
                if (_cmap.CodeForCid(cid) is { } ccode)
                {
                    // Only a codepoint that shows real glyph ink may be aliased.
                    if (!HasUsableGlyph(ccode, cid, cp))
                        continue;
                    Add(cp, ccode, _cmap.CodeLength(ccode));
                }
            }
        }
        return map;

        void Add(int cp, uint code, int nBytes, int rank = 1)
        {
            if (cp >= 0)
            {
                // One lookup per dictionary. When the codepoint is new, had is false and the
                // default entry is overwritten below.
                ref var entry = ref CollectionsMarshal.GetValueRefOrAddDefault(map, cp, out bool had);
                ref var best = ref CollectionsMarshal.GetValueRefOrAddDefault(score, cp, out _);
                // A strictly greater rank is required, so ties keep the earlier seed. This is why
                // seeding order matters as much as rank.
                if (!had || best < rank) { entry = (code, nBytes); best = rank; }
            }
        }
    }

    /// <param name="diagnostics">Receives warnings when the font renders in a fallback face.</param>
    private PdfFont(PdfDictionary dict, IPdfResolver resolver, PdfDiagnostics diagnostics)
    {
        Dictionary = dict;
        _diagnostics = diagnostics;
        // Missing names become empty strings rather than null, so string comparisons and messages
        // stay non-null.
        Subtype = dict.GetNameValue(PdfName.Subtype) ?? "";
        BaseFont = dict.GetNameValue((PdfName)"BaseFont") ?? "";
        IsType0 = Subtype == "Type0";
        IsType3 = Subtype == "Type3";

        PdfDictionary desc = dict;
        // For Type 0, the descriptor, CIDSystemInfo, W, DW and CIDToGIDMap are all read from the
        // first DescendantFonts entry. The top dictionary is kept if that entry is absent.
        if (IsType0)
        {
            // Descriptor hangs off the descendant font.
            var d = dict.GetArray((PdfName)"DescendantFonts")?.GetDictionary(0);
            if (d != null) desc = d;
        }
        var descriptor = desc.GetDictionary((PdfName)"FontDescriptor");
        Flags = descriptor?.GetInt((PdfName)"Flags") ?? 0;
        IsSymbolic = (Flags & (int)FontFlags.Symbolic) != 0 && (Flags & (int)FontFlags.Nonsymbolic) == 0;
        // Kept in glyph units (per 1000). SimpleWidth divides it by 1000 when it uses it.
        _missingWidth = descriptor?.GetNumber((PdfName)"MissingWidth") ?? 0;

        // Metric box. Invented metrics on garbage producers are worse than defaults.
        if (descriptor != null)
        {
            double ascent = descriptor.GetNumber((PdfName)"Ascent"), descent = descriptor.GetNumber((PdfName)"Descent");
            // FontBBox is [llx lly urx ury], so index 3 stands in for ascent and index 1 for
            // descent when Ascent is not positive.
            if (ascent <= 0 && descriptor.GetArray((PdfName)"FontBBox") is { Count: >= 4 } bb)
            { ascent = bb.GetNumber(3); descent = bb.GetNumber(1); }
            double d = Math.Min(0, descent) / 1000;
            // Example: Ascent 880 and Descent -250 give (0.88, -0.25). An ascent outside (0, 3000)
            // keeps the defaults. A positive descent is clamped to 0, and one below -3 em becomes
            // -0.22.
            if (ascent > 0 && ascent < 3000)
                AscentDescent = (ascent / 1000, d > -3 ? d : -0.22);
        }

        // The CID ordering guides substitution; generic orderings say nothing about the script.
        if (IsType0)
        {
            _cjkOrdering = desc.GetDictionary((PdfName)"CIDSystemInfo")?.GetText((PdfName)"Ordering");
            if (string.IsNullOrEmpty(_cjkOrdering) && dict.Get((PdfName)"Encoding") is PdfName en)
                _cjkOrdering = PredefinedCMaps.OrderingOf(en.Value);
            if (_cjkOrdering is "Identity" or "UCS" or "")
                _cjkOrdering = null;
        }

        // The program must be loaded before LoadSimple, because the built-in encoding choice reads
        // _t1, _cff, _ttf and _stdFont.
        if (IsType3)
        { LoadType3(dict, resolver); }
        else
            LoadProgram(descriptor, desc);

        // A Type 3 font also goes through LoadSimple, which supplies the encoding names that
        // Type3CharProc looks up.
        if (IsType0)
            LoadComposite(dict, desc, resolver);
        else
            LoadSimple(dict);

        var tu = dict.GetStream((PdfName)"ToUnicode");
        if (tu != null)
        {
            // A ToUnicode stream that cannot be parsed is dropped silently. Decoding then falls
            // back to glyph names or the program's cmap.
            try { _toUnicode = CMap.Parse(tu.GetDecodedData(diagnostics), null); }
            catch { /* ignore */ }
        }

        // Only a Type 0 CMap can make a font vertical. Simple fonts always stay horizontal.
        IsVertical = _cmap?.Vertical ?? false;
    }

    /// <summary>Builds a font from its dictionary.</summary>
    public static PdfFont Load(PdfDictionary dict, IPdfResolver resolver, PdfDiagnostics diagnostics = null)
        => new(dict, resolver, diagnostics);

    // --------------------------------------------------------------- programs

    private void LoadProgram(PdfDictionary descriptor, PdfDictionary fontDict)
    {
        // FontFile3 is CFF (Type1C/CIDFontType0C) or OpenType — sniff, don't trust the name.
        byte[] prog = null;
        string sub = "";
        if (descriptor != null)
        {
            // Lookup order is FontFile2, then FontFile3, then FontFile. Only the first present
            // stream is tried, and only FontFile3 contributes its own Subtype as the kind.
            if (descriptor.GetStream((PdfName)"FontFile2") is { } ff2)
            { prog = SafeDecode(ff2); sub = "FontFile2"; }
            else if (descriptor.GetStream((PdfName)"FontFile3") is { } ff3)
            { prog = SafeDecode(ff3); sub = ff3.Dictionary.GetNameValue(PdfName.Subtype) ?? "FontFile3"; }
            else if (descriptor.GetStream((PdfName)"FontFile") is { } ff1)
            { prog = SafeDecode(ff1); sub = "FontFile"; }
        }
        // At least five bytes are needed because LoadProgramBytes reads a four-byte tag before
        // doing anything else.
        if (prog is { Length: > 4 })
        {
            try { LoadProgramBytes(prog, sub); IsEmbedded = _cff != null || _ttf != null || _t1 != null; }
            catch (Exception ex)
            {
                // Any parser exception lands here. IsEmbedded stays false, so the substitute path
                // runs next.
                _diagnostics?.Warn($"Font {BaseFont}: embedded {sub} unreadable ({ex.Message}); substituting");
            }
        }
        if (!IsEmbedded) LoadSubstitute(fontDict);
    }

    private byte[] SafeDecode(PdfStream s)
    {
        // Returns null instead of throwing, so a corrupt stream behaves like a missing one.
        try { return s.GetDecodedData(_diagnostics); }
        catch { return null; }
    }

    private void LoadProgramBytes(byte[] data, string kind)
    {
        // The first four bytes are read big-endian, giving the sfnt version tag for OpenType and
        // TrueType data.
        uint tag = (uint)((data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3]);
        // These are sfnt headers: TrueType 1.0, 'true', CFF-flavoured 'OTTO', and a 'ttcf'
        // collection.
        if (tag is 0x00010000 or 0x74727565 /*true*/ or 0x4F54544F /*OTTO*/ or 0x74746366 /*ttcf*/)
        {
            _ttf = TrueTypeFont.Parse(data);
            if (!_ttf.HasOutlines)
            {
                // sfnt without glyf and CFF: nothing to draw, and its cmap must not be trusted.
                _ttf = null;
                // Thrown so LoadProgram warns and substitutes, instead of keeping a font that has
                // nothing to draw.
                throw new PdfException("no outlines");
            }
            // CFF-based OpenType draws through the CFF FontMatrix. glyf outlines use 1/unitsPerEm;
            // for example, 2048 units per em scales by 1/2048.
            if (_ttf.Cff != null && !_ttf.HasGlyf)
            { _cff = _ttf.Cff; _glyphMatrix = _cff.FontMatrix; }
            else _glyphMatrix = new Matrix(1d / _ttf.UnitsPerEm, 0, 0, 1d / _ttf.UnitsPerEm, 0, 0);
        }
        else if (data[0] == '%' || data[0] == 0x80 || (kind == "FontFile" && data[0] != 1))
        {
            // A Type 1 program with no charstrings is rejected like an outline-less sfnt.
            _t1 = Type1Font.Parse(data);
            if (_t1.GlyphCount == 0) { _t1 = null; throw new PdfException("no charstrings"); }
            _glyphMatrix = _t1.FontMatrix;
        }
        else if (data[0] == 1 && data[1] == 0)
        {
            // A first byte of 1 and a second byte of 0 match a CFF header with major version 1.
            _cff = CffFont.Parse(data);
            _glyphMatrix = _cff.FontMatrix;
        }
        else
        {
            // Sniff: CFF or TrueType without tag info (FontFile3 generally).
            try { _cff = CffFont.Parse(data); _glyphMatrix = _cff.FontMatrix; return; }
            catch { _cff = null; }
            try
            {
                _ttf = TrueTypeFont.Parse(data);
                if (_ttf.HasOutlines)
                {
                    _glyphMatrix = new Matrix(1d / _ttf.UnitsPerEm, 0, 0, 1d / _ttf.UnitsPerEm, 0, 0);
                    return;
                }
                // No outlines: its embedded cmap must not be trusted.
                _ttf = null;
            }
            catch { _ttf = null; }
            _t1 = Type1Font.Parse(data);
            if (_t1.GlyphCount == 0) { _t1 = null; throw new PdfException("unrecognised font program"); }
            _glyphMatrix = _t1.FontMatrix;
        }
    }

    private void LoadSubstitute(PdfDictionary fontDict)
    {
        // Picks the closest standard-14 face by name and flags, or the fallback one. Its metrics
        // serve even if no outline source is found.
        _stdFont = StandardFonts.Match(BaseFont, Flags) ?? StandardFonts.Fallback(BaseFont, Flags);
        bool serif = (Flags & (int)FontFlags.Serif) != 0;
        var entry = SystemFonts.Find(BaseFont, Flags, serif, _cjkOrdering);
        // A system face is accepted only if it has outlines. Otherwise _ttf stays null and only
        // standard metrics remain.
        if (entry != null && SystemFonts.Load(entry) is { HasOutlines: true } ttf)
        {
            _ttf = ttf;
            SubstituteName = entry.FullName;
            if (_ttf.Cff != null && !_ttf.HasGlyf)
            { _cff = _ttf.Cff; _glyphMatrix = _cff.FontMatrix; }
            else _glyphMatrix = new Matrix(1d / _ttf.UnitsPerEm, 0, 0, 1d / _ttf.UnitsPerEm, 0, 0);
        }

        if (_ttf == null)
            _diagnostics?.Warn($"Font {BaseFont}: no system substitute available");
    }

    private void LoadType3(PdfDictionary dict, IPdfResolver resolver)
    {
        // A missing or unreadable FontMatrix falls back to the conventional 1/1000 scale.
        Type3Matrix = Matrix.FromArray(dict.GetArray((PdfName)"FontMatrix")) ?? new Matrix(1d / 1000, 0, 0, 1d / 1000, 0, 0);
        Type3CharProcs = dict.GetDictionary((PdfName)"CharProcs");
        Type3Resources = dict.GetDictionary(PdfName.Resources);
        // The glyph matrix is the FontMatrix (maps to text space).
        _glyphMatrix = Type3Matrix;
    }

    // ---------------------------------------------------------------- simple

    private void LoadSimple(PdfDictionary dict)
    {
        // Built-in encoding.
        string[] builtIn = null;
        // Order of the built-in encoding source: a Type 1 program's own encoding, Standard for a
        // bare CFF without one, Symbol or ZapfDingbats for a symbolic standard font, none for a
        // symbolic TrueType, and Standard otherwise.
        if (_t1 != null) builtIn = _t1.BuiltInEncoding;
        else if (_cff != null && !IsType0 && _cff.BuiltInEncoding == null && _ttf == null)
        {
            // Bare CFF without its own encoding: standard encoding.
            builtIn = Encodings.Standard;
        }
        else if (_stdFont is { IsSymbolic: true } s)
        {
            // Any symbolic standard font that is not the Symbol family is treated as ZapfDingbats.
            builtIn = s.Family == StandardFonts.Family.Symbol ? Encodings.Symbol : Encodings.ZapfDingbats;
        }
        else if (IsSymbolic && _ttf != null)
        {
            // Symbolic TT: the font's own cmap decides; leave names null so SimpleGid uses it.
        }
        else builtIn = Encodings.Standard;

        // Encoding entry overrides.
        var encObj = dict.Get((PdfName)"Encoding");
        if (encObj is PdfName en)
        {
            _baseEncodingName = en.Value;
            // An unknown encoding name keeps the built-in table but is still recorded in
            // _baseEncodingName.
            if (Encodings.ByName(en.Value) is { } e) builtIn = e;
        }
        else if (encObj is PdfDictionary ed)
        {
            _hasEncodingDict = true;
            var be = ed.GetNameValue((PdfName)"BaseEncoding");
            if (be != null)
            {
                _baseEncodingName = be;
                if (Encodings.ByName(be) is { } e) builtIn = e;
            }
            else if (builtIn == null && !IsSymbolic) builtIn = Encodings.Standard;
        }
        // The chosen table is copied, so Differences below edit this font's array and not a shared
        // encoding table.
        if (builtIn != null) Array.Copy(builtIn, _encodingNames, 256);

        if (encObj is PdfDictionary encDict && encDict.GetArray((PdfName)"Differences") is { } diffs)
        {
            _hasDifferences = true;
            // A number sets the next code, and each name after it fills consecutive codes. For
            // example, [32 /space /exclam 65 /A] assigns 32, 33 and 65. Names at codes outside
            // 0–255 are dropped without advancing.
            int code = 0;
            for (int i = 0; i < diffs.Count; i++)
            {
                var item = diffs.Get(i);
                if (item is PdfNumber n) code = n.IntValue;
                else if (item is PdfName nm && code >= 0 && code < 256)
                    _encodingNames[code++] = nm.Value;
            }
        }

        // Widths: FirstChar/Widths, fall back to standard metrics.
        int first = dict.GetInt((PdfName)"FirstChar", -1);
        var widths = dict.GetArray((PdfName)"Widths");
        bool haveWidths = widths is { Count: > 0 };
        if (haveWidths)
        {
            // A missing FirstChar counts as 0. For example, FirstChar 32 with Widths[0] = 250
            // gives code 32 a width of 0.25.
            if (first < 0) first = 0;
            for (int i = 0; i < widths.Count; i++)
            {
                int code = first + i;
                if (code is < 0 or > 255) continue;
                // Non-numeric entries leave the slot null, so that code falls through to the other
                // width sources.
                if (widths.Get(i) is PdfNumber w) _simpleWidths[code] = IsType3 ? w.Value : w.Value / 1000;
            }
        }
        if (!haveWidths)
        {
            // Without Widths, a matching standard font supplies the metrics.
            if (_stdFont == null)
                _stdFont = StandardFonts.Match(BaseFont, Flags);
        }
    }


    // ------------------------------------------------------------- composite

    private void LoadComposite(PdfDictionary dict, PdfDictionary cidFont, IPdfResolver resolver)
    {
        var enc = dict.Get((PdfName)"Encoding");
        if (enc is PdfName en)
        {
            _cmap = CMap.Predefined(en.Value);
            if (_cmap == null)
            {
                _diagnostics?.Warn($"Font {BaseFont}: predefined CMap /{en.Value} is not built in; using Identity");
                // An unknown predefined name is decoded as Identity, vertical only when the name
                // ends in "-V".
                _cmap = CMap.Identity(en.Value.EndsWith("-V"));
            }
        }
        else if (enc is PdfStream es)
        {
            try { _cmap = CMap.Parse(es.GetDecodedData(_diagnostics), null); }
            catch (Exception ex) { _diagnostics?.Warn($"Font {BaseFont}: embedded CMap unreadable ({ex.Message})"); }
        }
        // Covers a missing Encoding and a stream that failed to parse, so _cmap is never null for
        // a composite font after this point.
        _cmap ??= CMap.Identity(false);

        // DW defaults to 1000 glyph units, which is 1.0 in text space.
        _defaultWidth = (cidFont.GetNumber((PdfName)"DW", 1000)) / 1000;
        ParseWidths(cidFont.GetArray((PdfName)"W"));

        if (cidFont.Get((PdfName)"CIDToGIDMap") is PdfStream map)
        {
            var data = SafeDecode(map);
            if (data != null)
            {
                // Two bytes per CID, so an odd trailing byte is ignored. A name value such as
                // Identity is not a stream and leaves _cidToGid null.
                _cidToGid = new int[data.Length / 2];
                for (int i = 0; i < _cidToGid.Length; i++)
                    _cidToGid[i] = (data[2 * i] << 8) | data[2 * i + 1];
                _cidToGidIdentity = false;
            }
        }
    }

    private void ParseWidths(PdfArray w)
    {
        if (w == null) return;
        // W mixes two forms: c [w1 w2 …] and cfirst clast w. For example, [1 [500 600] 10 20 250]
        // gives CID 1 0.5, CID 2 0.6, and CIDs 10–20 0.25.
        for (int i = 0; i < w.Count;)
        {
            // A stray non-number is skipped one element at a time. A number followed by an
            // unrecognised shape ends the parse.
            if (w.Get(i) is not PdfNumber c0) { i++; continue; }
            var next = w.Get(i + 1);
            if (next is PdfArray arr)
            {
                for (int k = 0; k < arr.Count; k++)
                    if (arr.Get(k) is PdfNumber n) _cidWidths[c0.IntValue + k] = n.Value / 1000;
                i += 2;
            }
            else if (next is PdfNumber c1 && w.Get(i + 2) is PdfNumber ww)
            {
                int last = c1.IntValue;
                // Caps a single range at 65536 CIDs, so an enormous clast cannot fill the
                // dictionary without bound.
                if (last - c0.IntValue > 65535) last = c0.IntValue + 65535; // hostile ranges
                for (int k = c0.IntValue; k <= last; k++)
                    _cidWidths[k] = ww.Value / 1000;
                i += 3;
            }
            else break;
        }
    }

    // ------------------------------------------------------------- decoding

    /// <summary>Splits a string operand into glyph codes.</summary>
    public IEnumerable<GlyphCode> Decode(byte[] bytes)
    {
        if (IsType0 && _cmap != null)
        {
            foreach (var (code, len) in _cmap.SplitCodes(bytes))
            {
                int cid = _cmap.ToCid(code);
                // CMaps that map through Unicode measure through the program's Unicode cmap. All
                // others use W, then DW.
                double w = _cmap.ThroughUnicode ? UnicodeWidth(code, len)
                    : _cidWidths.TryGetValue(cid, out var dw) ? dw : _defaultWidth;
                yield return new GlyphCode
                {
                    Code = code,
                    Cid = cid,
                    Width = w,
                    IsWordSpace = len == 1 && code == 32,
                    NumBytes = len,
                };
            }
            yield break;
        }

        // A simple font consumes exactly one byte per code, and the CID simply mirrors the byte.
        foreach (var b in bytes)
            yield return new GlyphCode
            {
                Code = b,
                Cid = b,
                Width = SimpleWidth(b),
                IsWordSpace = b == 32,
                NumBytes = 1,
            };
    }

    /// <summary>Widths for CMaps that map through Unicode: the program's advance for the
    /// mapped character, else a share of the default width.</summary>
    private double UnicodeWidth(uint code, int numBytes)
    {
        string s = _cmap?.ToUnicode(code);
        if (s is { Length: > 0 } && _ttf != null)
        {
            try
            {
                int cp = char.ConvertToUtf32(s, 0);
                // GID 0 is .notdef, so a hit on it does not count as a measurable glyph.
                if (_ttf.UnicodeMap is { } um && um.TryGetValue(cp, out int gid) && gid > 0)
                {
                    double adv = (double)_ttf.GetAdvance(gid) / _ttf.UnitsPerEm;
                    if (adv > 0) return adv;
                }
            }
            catch { }
        }
        // Nothing measurable: single-byte codes take half the default width.
        return numBytes == 1 ? _defaultWidth / 2 : _defaultWidth;
    }

    private double SimpleWidth(int code)
    {
        // A declared Widths entry always wins over any metric derived from a program.
        if (_simpleWidths[code] is { } w) return w;
        if (IsType3) return 0; // Type 3 without a Widths entry has no width.

        // Only non-embedded fonts take standard-14 metrics this early. Embedded programs reach
        // their own advances first.
        if (_stdFont is { } s && !IsEmbedded) return StandardFonts.Width(s, _encodingNames[code]) / 1000; // Widths absent ⇒ standard metrics for non-embedded

        // MissingWidth is used only when Widths exist but skip this code. A font with no Widths at
        // all measures its glyphs instead.
        if (_missingWidth > 0 && HasAnyWidths())
            return _missingWidth / 1000;

        // Glyph advance as fallback, then standard widths.
        try
        {
            if (_t1 != null && _encodingNames[code] is { } name)
                return _glyphMatrix.TransformVector(_t1.GetAdvance(name), 0).x;
            if (_cff != null)
            {
                int gid = SimpleGid(code);
                if (gid >= 0)
                    return _glyphMatrix.TransformVector(_cff.GetAdvance(gid), 0).x;
            }
            if (_ttf != null)
            {
                int gid = SimpleGid(code);
                // A TrueType advance in font units is divided by unitsPerEm to get text-space
                // units.
                if (gid >= 0) return (double)_ttf.GetAdvance(gid) / _ttf.UnitsPerEm;
            }
        }
        catch { }

        if (_stdFont is { } s2) return StandardFonts.Width(s2, _encodingNames[code]) / 1000;
        // Last resort: MissingWidth if positive, else half an em.
        return _missingWidth > 0 ? _missingWidth / 1000 : 0.5;
    }

    private bool HasAnyWidths()
    {
        if (!_anyWidthsChecked) { _anyWidths = _simpleWidths.Any(w => w != null); _anyWidthsChecked = true; }
        return _anyWidths;
    }

    // ------------------------------------------------------------ glyph lookup

    /// <summary>Glyph name for a simple-font code (null ⇒ .notdef).</summary>
    public string GlyphName(int code) => code is >= 0 and < 256 ? _encodingNames[code] : null;

    /// <summary>Notes a code→Unicode pairing observed in content. Highest-priority seed
    /// for the reverse map.</summary>
    public void RegisterObservedCode(string text, uint code, int numBytes)
    {
        if (string.IsNullOrEmpty(text)) return;
        int cp = char.ConvertToUtf32(text, 0);
        if (text.Length != (cp > 0xFFFF ? 2 : 1)) return;
        _observed ??= [];
        // The first pairing seen for a codepoint is kept. Adding one clears _reverse so the next
        // TryEncode includes it. Byte counts below 1 are raised to 1.
        if (!_observed.ContainsKey(cp)) { _observed[cp] = (code, Math.Max(1, numBytes)); _reverse = null; }
    }

    /// <summary>Advance of a code in text space units.</summary>
    public double WidthOfCode(uint code, int nBytes)
    {
        if (IsType0 && _cmap != null)
            return _cidWidths.TryGetValue(_cmap.ToCid(code), out var w) ? w : _defaultWidth;
        double width = SimpleWidth((int)code & 0xFF);
        // Type 3 widths are still in glyph space. For example, 500 under the default 1/1000 matrix
        // gives 0.5.
        return IsType3 ? Type3Matrix.TransformVector(width, 0).x : width;
    }

    /// <summary>Encodes text into this font's codes; characters without a code are
    /// collected in <paramref name="missing"/>.</summary>
    public bool TryEncode(string text, List<EncodedGlyph> output, out string missing)
    {
        // Built on first use and reused until an observed pairing invalidates it.
        _reverse ??= BuildReverseMap();
        var missed = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            int cp = char.ConvertToUtf32(text, i);
            string ch = char.ConvertFromUtf32(cp);
            // A supplementary codepoint occupies two chars, so the extra index step skips its low
            // surrogate.
            if (cp > 0xFFFF) i++;
            if (_reverse.TryGetValue(cp, out var hit))
                output.Add(new EncodedGlyph(CodeBytes(hit.Code, hit.NumBytes), WidthOfCode(hit.Code, hit.NumBytes), ch));
            else if (cp == 0xA0 && _reverse.TryGetValue(32, out var space))
                // No-break space falls back to the plain space.
                output.Add(new EncodedGlyph(CodeBytes(space.Code, space.NumBytes), WidthOfCode(space.Code, space.NumBytes), " "));
            else
                missed.Append(ch);
        }
        missing = missed.ToString();
        // Glyphs for encodable characters are appended even when some characters are missing.
        // Callers get partial output alongside the missing text.
        return missing.Length == 0;
    }

    private static byte[] CodeBytes(uint code, int numBytes)
    {
        var bytes = new byte[numBytes];
        for (int i = 0; i < numBytes; i++)
            bytes[i] = (byte)(code >> (8 * (numBytes - 1 - i)));
        return bytes;
    }

    /// <summary>
    /// Encodes into a throwaway list and only reports whether every character had a code.
    /// </summary>
    public bool CanEncode(string text) => TryEncode(text, new List<EncodedGlyph>(), out _);

    /// <summary>Unicode text for a glyph code, or null when unknown.</summary>
    public string ToUnicode(GlyphCode g)
    {
        if (_toUnicode?.ToUnicode(g.Code) is { } mapped)
        {
            // Only single-char ToUnicode results for simple fonts are second-guessed against the
            // glyph name.
            if (mapped.Length == 1 && !IsType0)
            {
                string name = _encodingNames[(int)g.Code & 0xFF];
                // When the encoding has no name for a code, a pure CFF font can still name the
                // glyph through its charset.
                if (name == null && _cff != null && _ttf == null)
                {
                    try
                    {
                        int gid = SimpleGid((int)g.Code & 0xFF);
                        if (gid >= 0 && gid < _cff.GlyphNames.Length) name = _cff.GlyphNames[gid];
                    }
                    catch { }
                }
                if (name != null)
                {
                    // A Latin ligature glyph (U+FB00–FB06) mapped to a single letter keeps the ligature.
                    int lig = GlyphList.ToUnicode(name);
                    // Example: a glyph whose name maps to U+FB01 while ToUnicode gives "f" returns
                    // U+FB01, so the ligature's letters are not lost.
                    if (lig is >= 0xFB00 and <= 0xFB06 && lig != mapped[0])
                        return char.ConvertFromUtf32(lig);
                }
            }
            return mapped;
        }

        if (!IsType0)
        {
            string name = _encodingNames[(int)g.Code & 0xFF];
            if (name != null)
            {
                int cp = GlyphList.ToUnicode(name);
                if (cp >= 0) return char.ConvertFromUtf32(cp);
            }
            // Symbolic standard fonts get no Latin fallback. Their codes do not stand for ASCII or
            // Latin-1 characters.
            if (_stdFont is { IsSymbolic: true }) return null;
            if (g.Code is >= 32 and < 127) return ((char)g.Code).ToString();
            // Codes 32–126 and 160–255 are read as Latin-1. For example, 0xE9 gives "é".
            if (g.Code is >= 160 and <= 255) return ((char)g.Code).ToString();
            return null;
        }

        if (_cmap?.HasUnicodeMappings ?? false)
        {
            string s = _cmap.ToUnicode(g.Code);
            if (!string.IsNullOrEmpty(s)) return s;
        }
        // Last resort for composite fonts: scans the program's Unicode cmap for an entry that
        // points at this glyph.
        if (_ttf?.UnicodeMap is { } uni)
        {
            int gid = CidToGid(g.Cid);
            foreach (var (cp, gidVal) in uni)
                if (gidVal == gid) return char.ConvertFromUtf32(cp);
        }
        return null;
    }

    private int CidToGid(int cid)
    {
        if (_cidToGid != null)
            return cid < _cidToGid.Length ? _cidToGid[cid] : 0;
        if (_cff != null)
            return _cff.IsCid ? _cff.GidForCid(cid) : cid;
        return cid;
    }

    /// <summary>Glyph id for a simple-font code, or -1.</summary>
    private int SimpleGid(int code)
    {
        string name = _encodingNames[code];
        // Pure CFF lookup order: encoding name, the glyph-list name for the same codepoint, an
        // index-style name, the CFF's built-in encoding, the Standard-encoding name, then the code
        // as a CID.
        if (_cff != null && _ttf == null)
        {
            if (name != null)
            {
                int gid = _cff.GidForName(name);
                if (gid >= 0) return gid;
                int cp = GlyphList.ToUnicode(name);
                if (cp >= 0)
                {
                    gid = _cff.GidForName(GlyphList.ToName(cp));
                    if (gid >= 0) return gid;
                }
                if (TryGlyphIndexName(name, out int indexed) && indexed < _cff.GlyphCount) return indexed;
            }
            if (_cff.BuiltInEncoding is { } builtIn && builtIn[code] != 0) return builtIn[code];
            // The Standard name is tried only when the code has no name or there are no
            // Differences, so an explicit Differences name is not silently replaced by another
            // glyph.
            if (name == null || !_hasDifferences)
            {
                string std = Encodings.Standard[code];
                if (std != null)
                {
                    int gid = _cff.GidForName(std);
                    if (gid >= 0) return gid;
                }
            }
            if (_cff.IsCid) return _cff.GidForCid(code);
            return -1;
        }

        if (_ttf != null)
        {
            // Symbolic fonts without Differences or BaseEncoding are addressed by raw code through
            // the font's symbol and Mac Roman tables.
            bool symbolicCmap = IsSymbolic && !_hasDifferences && _baseEncodingName == null;
            int gid;
            if (_ttf.SymbolMap is { } sym && (symbolicCmap || name == null || IsSymbolic))
            {
                // Symbol cmaps often place glyphs in the F000 private-use block. For example, code
                // 0x41 tries 0x41, 0xF041, 0xF141, then 0xF241.
                if (sym.TryGetValue(code, out gid) || sym.TryGetValue(0xF000 | code, out gid)
                    || sym.TryGetValue(0xF100 | code, out gid) || sym.TryGetValue(0xF200 | code, out gid))
                    return gid;
            }
            if (symbolicCmap && _ttf.MacRomanMap is { } macSymbolic && macSymbolic.TryGetValue(code, out gid))
                return gid;

            // Named codes try, in order: the Unicode cmap via the glyph list, the symbol map, the
            // Mac Roman position of the name, post-table names, embedded CFF names, index-style
            // names, and finally the Unicode map keyed by the raw code.
            if (name != null)
            {
                int cp = GlyphList.ToUnicode(name);
                if (_ttf.UnicodeMap is { } uni)
                {
                    if (cp >= 0 && uni.TryGetValue(cp, out gid)) return gid;
                    if (cp >= 0 && uni.TryGetValue(0xF000 | (cp & 0xFF), out gid) && !_ttf.HasCmap) return gid;
                }
                if (_ttf.SymbolMap is { } symByName)
                {
                    if (cp >= 0 && (symByName.TryGetValue(0xF000 | cp, out gid) || symByName.TryGetValue(cp, out gid)))
                        return gid;
                    if (symByName.TryGetValue(0xF000 | code, out gid) || symByName.TryGetValue(code, out gid))
                        return gid;
                }
                if (_ttf.MacRomanMap is { } mac)
                {
                    int macCode = MacRomanCode(name);
                    if (macCode >= 0 && mac.TryGetValue(macCode, out gid)) return gid;
                    // The raw code is used in the Mac Roman map only without Differences, where
                    // code and name still agree.
                    if (mac.TryGetValue(code, out gid) && !_hasDifferences) return gid;
                }
                if (_ttf.PostNames is { } post && post.TryGetValue(name, out gid)) return gid;
                if (_ttf.Cff is { } embeddedCff)
                {
                    gid = embeddedCff.GidForName(name);
                    if (gid >= 0) return gid;
                }
                if (TryGlyphIndexName(name, out int indexed)) return indexed;
                if (_ttf.UnicodeMap is { } uniByCode && cp < 0 && uniByCode.TryGetValue(code, out gid)) return gid;
            }

            // Fallbacks for unnamed or unresolved codes: the Standard-encoding codepoint (or the
            // raw code when unnamed), the raw code, then the Mac Roman map.
            if (_ttf.UnicodeMap is { } uniStd)
            {
                string std = Encodings.Standard[code];
                int cp = std != null ? GlyphList.ToUnicode(std) : code;
                if (cp >= 0 && uniStd.TryGetValue(cp, out gid)) return gid;
                if (uniStd.TryGetValue(code, out gid)) return gid;
            }
            if (_ttf.MacRomanMap is { } macFallback && macFallback.TryGetValue(code, out gid)) return gid;
            // A font with a cmap falls back to .notdef. A font without one treats the code as the
            // GID.
            return _ttf.HasCmap ? 0 : code;
        }
        // -1 means no CFF or TrueType program is loaded.
        return -1;
    }

    /// <summary>Names like "g12", "glyph12", "cid12" that address a glyph id directly.</summary>
    private static bool TryGlyphIndexName(string name, out int gid)
    {
        gid = -1;
        string digits = name;
        // Prefixes are tried in order and the first match is used. "glyph12" strips "glyph";
        // "gid5" strips "g" and fails on "id5". A bare "12" matches no prefix and is rejected.
        foreach (var prefix in new[] { "glyph", "index", "cid", "g", "G", "c", "C" })
        {
            if (name.Length > prefix.Length && name.StartsWith(prefix, StringComparison.Ordinal))
            {
                digits = name.Substring(prefix.Length);
                break;
            }
        }
        return digits != name && int.TryParse(digits, out gid) && gid >= 0;
    }

    private static int MacRomanCode(string name)
    {
        string[] mac = Encodings.MacRoman;
        // Returns the first code whose Mac Roman name matches, or -1 when none does.
        for (int i = 0; i < 256; i++)
            if (mac[i] == name) return i;
        return -1;
    }

    /// <summary>Outline of a glyph in text space, or null when there is none.</summary>
    public VectorPath GetGlyphPath(in GlyphCode g)
    {
        // Type 3 glyphs have no outline here; they are drawn from Type3CharProc.
        if (IsType3) return null;
        int key = IsType0 ? g.Cid : (int)(g.Code & 0xFF);
        if (_pathCache.TryGetValue(key, out var cached)) return cached;
        VectorPath path = null;
        try { path = BuildGlyphPath(in g); }
        catch (Exception ex) { _diagnostics?.Warn($"Font {BaseFont}: glyph {key} failed: {ex.Message}"); }
        // Caches null after a failure too, so later calls return quickly and do not warn again.
        _pathCache[key] = path;
        return path;
    }

    private VectorPath BuildGlyphPath(in GlyphCode g)
    {
        VectorPath path = null;
        if (IsType0)
        {
            int gid = CidToGid(g.Cid);
            // For an embedded font whose CMap maps through Unicode, a nonzero GID from the
            // program's Unicode cmap replaces the CID-derived one.
            if (IsEmbedded && (_cmap?.ThroughUnicode ?? false) && _ttf?.UnicodeMap is { } embeddedUni)
            {
                string s = ToUnicode(g);
                if (!string.IsNullOrEmpty(s) && embeddedUni.TryGetValue(char.ConvertToUtf32(s, 0), out int viaUnicode) && viaUnicode > 0)
                    gid = viaUnicode;
            }
            if (!IsEmbedded && _ttf != null)
            {
                // A substitute face is addressed by Unicode, not by the document's glyph ids.
                string s = ToUnicode(g);
                if (!string.IsNullOrEmpty(s) && _ttf.UnicodeMap is { } subUni && subUni.TryGetValue(char.ConvertToUtf32(s, 0), out int subGid))
                    gid = subGid;
                else
                    gid = 0;
            }
            // The CFF outline is preferred whenever it is present, including CFF inside an
            // OpenType wrapper.
            path = _cff != null ? _cff.GetGlyph(gid) : _ttf?.GetGlyph(gid);
        }
        else
        {
            int code = (int)g.Code & 0xFF;
            string name = _encodingNames[code];
            if (_t1 != null)
            {
                // Type 1 order: the encoding name, its glyph-list name, a uniXXXX name, the
                // built-in encoding when the code is unnamed or there are no Differences, then the
                // Standard name for unnamed codes.
                if (name != null) path = _t1.GetGlyph(name);
                if (path == null && name != null)
                {
                    int cp = GlyphList.ToUnicode(name);
                    if (cp >= 0) path = _t1.GetGlyph(GlyphList.ToName(cp));
                    if (path == null && cp >= 0) path = _t1.GetGlyph($"uni{cp:X4}");
                }
                if (path == null && (name == null || !_hasDifferences) && _t1.BuiltInEncoding[code] is { } builtInName)
                    path = _t1.GetGlyph(builtInName);
                if (path == null && name == null && Encodings.Standard[code] is { } stdName)
                    path = _t1.GetGlyph(stdName);
            }
            else if (_ttf != null && !IsEmbedded)
            {
                // The substitute is reached by Unicode. The codepoint comes from the glyph name,
                // then the symbol tables for symbolic standard fonts, then Standard encoding for
                // non-symbolic fonts, and finally the raw code.
                int cp = name != null ? GlyphList.ToUnicode(name) : -1;
                if (cp < 0 && _stdFont is { IsSymbolic: true } std)
                {
                    string symName = (std.Family == StandardFonts.Family.Symbol ? Encodings.Symbol : Encodings.ZapfDingbats)[code];
                    if (symName != null) cp = GlyphList.ToUnicode(symName);
                }
                if (cp < 0 && !IsSymbolic && Encodings.Standard[code] is { } stdName)
                    cp = GlyphList.ToUnicode(stdName);
                if (cp < 0) cp = code;

                int gid = 0, found;
                if (_ttf.UnicodeMap is { } uni && uni.TryGetValue(cp, out found)) gid = found;
                else if (_ttf.SymbolMap is { } sym && (sym.TryGetValue(0xF000 | (cp & 0xFF), out found) || sym.TryGetValue(cp, out found)))
                    gid = found;
                if (gid == 0 && _ttf.Cff is { } substituteCff && name != null)
                {
                    int byName = substituteCff.GidForName(name);
                    if (byName > 0) gid = byName;
                }
                if (gid == 0 && cp != code && _ttf.UnicodeMap is { } uniByCode && uniByCode.TryGetValue(code, out found))
                    gid = found;
                // GID 0 is treated as no glyph, so a substitute never draws its .notdef box.
                path = gid > 0 ? _ttf.GetGlyph(gid) : null;

                // Stretch the substitute horizontally to the advance the document declares.
                if (path != null && _simpleWidths[code] is { } declared && declared > 0)
                {
                    double advance = _cff == null
                        ? (double)_ttf.GetAdvance(gid) / _ttf.UnitsPerEm
                        : _cff.FontMatrix.TransformVector(_cff.GetAdvance(gid), 0).x;
                    if (advance > 0.01)
                    {
                        double scale = declared / advance;
                        // Example: a declared width of 0.6 against a substitute advance of 0.5
                        // gives scale 1.2 and is applied. A scale of 1.01 (within 2%) or one
                        // outside 0.3–3 is left alone.
                        if (Math.Abs(scale - 1) > 0.02 && scale > 0.3 && scale < 3)
                        {
                            var stretch = Matrix.Scaling(scale, 1);
                            path = path.Transform(in stretch);
                        }
                    }
                }
            }
            else
            {
                int gid = SimpleGid(code);
                if (gid >= 0)
                {
                    path = _cff != null && _ttf == null ? _cff.GetGlyph(gid) : _ttf?.GetGlyph(gid);
                    // An empty TrueType .notdef stands for a missing glyph.
                    if (path != null && path.IsEmpty && _ttf != null && gid == 0) path = null;
                }
            }
        }
        // Converts glyph units to text space. For example, a point at x = 1000 under a 1/1000
        // matrix lands at 1.0.
        return path?.Transform(in _glyphMatrix);
    }

    /// <summary>The content stream that draws a Type 3 glyph, or null.</summary>
    public PdfStream Type3CharProc(int code)
    {
        if (!IsType3 || Type3CharProcs == null) return null;
        string name = _encodingNames[code & 0xFF];
        // The code's encoding name selects the stream in CharProcs. An unnamed code has no
        // procedure.
        return name == null ? null : Type3CharProcs.GetStream((PdfName)name);
    }

    public override string ToString()
        => Subtype + " " + BaseFont + (IsEmbedded ? " (embedded)" : SubstituteName != null ? " → " + SubstituteName : "");
}
