/*
 * Builds a Type0 font with Identity-H encoding over a CIDFontType2 descendant, so the glyph id
 * itself is the two-byte character code. The constructor creates every PDF object up front, with
 * the font-file and ToUnicode streams left empty. TryEncode maps text to glyph ids and records
 * each newly used glyph with its code point, which marks the font dirty. Flush must run after
 * encoding to rebuild the subset program, the W widths and the ToUnicode CMap from those records,
 * and it does nothing when no new glyph was used since the last flush.
 */
using System.Text;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Fonts;

// An embedded TrueType font: Type0/Identity-H with a subset of the face embedded and a
// ToUnicode CMap so the text stays copyable/searchable.
public sealed class EmbeddedFont
{
    private readonly PdfDocument _doc;
    private readonly TrueTypeFont _ttf;
    private readonly SystemFonts.Entry _entry;
    private readonly PdfStream _fontFile;
    private readonly PdfDictionary _cidFont;
    private readonly PdfStream _toUnicode;
    /// <summary>
    /// Keyed by glyph id and sorted, so W and bfchar entries come out in ascending glyph order; the
    /// first code point recorded for a glyph is kept.
    /// </summary>
    private readonly SortedDictionary<int, int> _usedGidToUnicode = [];
    private bool _dirty;

    public PdfDictionary Dictionary { get; }
    public string BaseFont { get; }
    /// <summary>
    /// Font units over units per em, e.g. an hhea ascent of 1900 at 2048 units gives about 0.928.
    /// </summary>
    public double Ascent => _ttf.HheaMetrics.ascent / (double)_ttf.UnitsPerEm;
    public double Descent => _ttf.HheaMetrics.descent / (double)_ttf.UnitsPerEm;
    public SystemFonts.Entry Entry => _entry;

    private EmbeddedFont(PdfDocument doc, SystemFonts.Entry entry, TrueTypeFont ttf)
    {
        _doc = doc;
        _entry = entry;
        _ttf = ttf;
        // Fallback name drops spaces, e.g. family "My Face" bold and italic gives
        // "MyFace-BoldItalic", bold only "MyFace-Bold", italic only "MyFaceItalic".
        var psName = entry.PostScriptName.Length > 0 ? entry.PostScriptName
            : (entry.Family + (entry.Bold ? "-Bold" : "") + (entry.Italic ? "Italic" : "")).Replace(" ", "");
        // Six random uppercase letters and a plus sign mark the font as a subset.
        BaseFont = SubsetTag() + "+" + psName;

        _fontFile = new PdfStream([], doc);
        var fileRef = doc.AddObject(_fontFile);
        var descriptor = new PdfDictionary(doc);
        descriptor.Set(PdfName.Type, "FontDescriptor");
        descriptor.Set("FontName", PdfName.Get(BaseFont));
        int flags = (int)FontFlags.Symbolic; // symbolic — we supply our own cmap
        var post = ttf.PostMetrics;
        if (post.isFixedPitch) flags |= (int)FontFlags.FixedPitch;
        if (entry.Italic || post.italicAngle != 0) flags |= (int)FontFlags.Italic;
        var os2 = ttf.Os2Metrics;
        if (entry.Bold || os2.weightClass >= 600) flags |= (int)FontFlags.ForceBold;
        descriptor.Set("Flags", flags);
        var bb = ttf.FontBBox;
        // Converts font units to the 1000-unit glyph space, e.g. 2048 units per em gives
        // 0.48828125, so an xMax of 2048 becomes 1000.
        double scale = 1000.0 / ttf.UnitsPerEm;
        descriptor.Set("FontBBox", new PdfArray(
        [
            Math.Round(bb.xMin * scale), Math.Round(bb.yMin * scale),
            Math.Round(bb.xMax * scale), Math.Round(bb.yMax * scale),
        ]));
        descriptor.Set("ItalicAngle", post.italicAngle);
        var hhea = ttf.HheaMetrics;
        descriptor.Set("Ascent", Math.Round(hhea.ascent * scale));
        descriptor.Set("Descent", Math.Round(hhea.descent * scale));
        // When the OS/2 cap height is zero or below, 70% of the ascent stands in for it.
        descriptor.Set("CapHeight", Math.Round((os2.capHeight > 0 ? os2.capHeight : hhea.ascent * 0.7) * scale));
        descriptor.Set("StemV", entry.Bold ? 120 : 80);
        descriptor.Set("FontFile2", fileRef);
        var descRef = doc.AddObject(descriptor);

        _cidFont = new PdfDictionary(doc);
        _cidFont.Set(PdfName.Type, "Font");
        _cidFont.Set(PdfName.Subtype, "CIDFontType2");
        _cidFont.Set("BaseFont", PdfName.Get(BaseFont));
        var sysInfo = new PdfDictionary(doc);
        sysInfo.SetText("Registry", "Adobe");
        sysInfo.SetText("Ordering", "Identity");
        sysInfo.Set("Supplement", 0);
        _cidFont.Set("CIDSystemInfo", sysInfo);
        _cidFont.Set("FontDescriptor", descRef);
        // Default width for any glyph that has no entry in W.
        _cidFont.Set("DW", 1000);
        // Identity mapping makes CID equal glyph id, which is why AppendGlyph writes the glyph id
        // directly as the code.
        _cidFont.Set("CIDToGIDMap", "Identity");
        var cidRef = doc.AddObject(_cidFont);

        _toUnicode = new PdfStream([], doc);
        var tuRef = doc.AddObject(_toUnicode);

        Dictionary = new PdfDictionary(doc);
        Dictionary.Set(PdfName.Type, "Font");
        Dictionary.Set(PdfName.Subtype, "Type0");
        Dictionary.Set("BaseFont", PdfName.Get(BaseFont));
        Dictionary.Set("Encoding", "Identity-H");
        Dictionary.Set("DescendantFonts", new PdfArray([cidRef], doc));
        Dictionary.Set("ToUnicode", tuRef);
        doc.AddObject(Dictionary);

        // Registering glyph 0 keeps .notdef in every subset, and setting dirty makes the first
        // Flush fill the empty streams even if nothing was encoded.
        _usedGidToUnicode[0] = 0;
        _dirty = true;
    }

    private static string SubsetTag()
    {
        var rnd = Random.Shared;
        Span<char> tag = stackalloc char[6];
        for (int i = 0; i < 6; i++) tag[i] = (char)('A' + rnd.Next(26));
        return new string(tag);
    }

    public static EmbeddedFont? Create(PdfDocument doc, SystemFonts.Entry entry)
    {
        var ttf = SystemFonts.Load(entry);
        // Returns null when the face cannot be loaded, has no glyf outlines or has no Unicode
        // cmap.
        if (ttf == null || !ttf.HasGlyf || ttf.UnicodeMap == null) return null;
        return new EmbeddedFont(doc, entry, ttf);
    }

    // Encodes every char it can; returns false with the chars that have no glyph.
    public bool TryEncode(string text, List<EncodedGlyph> output, out string missing)
    {
        var map = _ttf.UnicodeMap!;
        var miss = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            // Combines a surrogate pair starting at i into one code point.
            int cp = char.ConvertToUtf32(text, i);
            string unit = char.ConvertFromUtf32(cp);
            // Steps past the low surrogate that was just consumed.
            if (cp > 0xFFFF) i++;
            // Glyph 0 and ids at or past the glyph count count as unmapped.
            if (!map.TryGetValue(cp, out int gid) || gid <= 0 || gid >= _ttf.GlyphCount)
            {
                // Compatibility/decomposition rescue first: splits characters into base+combining
                // sequences (ℓ̈ → ℓ + U+0308) when the cmap lacks a fused glyph, and folds ligatures
                // (a lost fi typed as ﬁ) back to their ASCII letters. Only when EVERY piece
                // resolves — a partial rewrite would corrupt the text.
                var dec = Pdf.Editing.TextEditor.Decompose(unit);
                // When Decompose leaves the text unchanged, compatibility decomposition is tried
                // instead; a throwing Normalize leaves dec equal to unit, so the character falls
                // through.
                if (dec == unit)
                {
                    try { dec = unit.Normalize(NormalizationForm.FormKD); } catch { }
                }
                if (dec != unit && dec.All(c => map.TryGetValue(c, out var g) && g > 0 && g < _ttf.GlyphCount))
                {
                    // Each piece carries its own char as text, so ToUnicode maps the decomposed
                    // code points rather than the original.
                    foreach (char c in dec) AppendGlyph(map[c], c, c.ToString(), output);
                    continue;
                }

                // A tab has no glyph — keep the column's word gap as a space instead of failing the write.
                if (cp == 0x09 && map.TryGetValue(0x20, out gid) && gid > 0)
                    { unit = " "; cp = 0x20; }
                else
                {
                    // Unmapped characters add nothing to output but the loop goes on, so a false
                    // return still leaves the encodable part in output.
                    miss.Append(unit);
                    continue;
                }
            }
            AppendGlyph(gid, cp, unit, output);
        }
        missing = miss.ToString();
        return missing.Length == 0;
    }

    private void AppendGlyph(int gid, int cp, string text, List<EncodedGlyph> output)
    {
        // A glyph already recorded neither changes its code point nor re-dirties the font.
        if (!_usedGidToUnicode.ContainsKey(gid)) { _usedGidToUnicode[gid] = cp; _dirty = true; }
        // Big-endian two-byte code matching Identity-H and the <0000> <FFFF> codespace.
        var code = new[] { (byte)(gid >> 8), (byte)gid };
        // Advance in em units, e.g. 1229 at 2048 units per em is about 0.6.
        output.Add(new EncodedGlyph(code, _ttf.GetAdvance(gid) / (double)_ttf.UnitsPerEm, text));
    }

    // Rebuild the file programs (subset + W + ToUnicode) from accumulated usage. Lazy and coalesced:
    // further encodes re-dirty it.
    public void Flush()
    {
        if (!_dirty) return;
        _dirty = false;
        var subset = TrueTypeSubsetter.Subset(_ttf, _usedGidToUnicode.Keys);
        _fontFile.SetData(subset);
        // FontFile2 needs Length1, the length of the font program before any stream filter.
        _fontFile.Dictionary.Set("Length1", (int)_fontFile.RawLength);
        _doc.MarkDirty(_fontFile);

        double scale = 1000.0 / _ttf.UnitsPerEm;
        var w = new PdfArray(_doc);
        // Each glyph gets its own "gid [width]" pair, e.g. glyph 36 with advance 1229 at 2048
        // units per em becomes 36 [600].
        foreach (int gid in _usedGidToUnicode.Keys)
        {
            w.Add(gid);
            w.Add(new PdfArray([Math.Round(_ttf.GetAdvance(gid) * scale)]));
        }
        _cidFont.Set("W", w);
        _doc.MarkDirty(_cidFont);

        var cmap = new StringBuilder();
        cmap.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n"
            + "/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n"
            + "/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n"
            + "1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
        // Glyph 0 is left out of the ToUnicode map.
        var mapped = _usedGidToUnicode.Where(kv => kv.Key > 0).ToList();
        // Writes bfchar blocks of at most 100 entries each, e.g. 250 glyphs give blocks of 100,
        // 100 and 50.
        for (int start = 0; start < mapped.Count; start += 100)
        {
            var chunk = mapped.Skip(start).Take(100).ToList();
            cmap.Append(chunk.Count).Append(" beginbfchar\n");
            foreach (var (gid, cp) in chunk)
            {
                cmap.Append('<').Append(gid.ToString("X4")).Append("> <");
                // Code points above FFFF are written as two UTF-16 units, e.g. U+1D400 becomes
                // <D835DC00>.
                foreach (char ch in char.ConvertFromUtf32(cp)) cmap.Append(((int)ch).ToString("X4"));
                cmap.Append(">\n");
            }
            cmap.Append("endbfchar\n");
        }
        cmap.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
        _toUnicode.SetData(Encoding.ASCII.GetBytes(cmap.ToString()));
        _doc.MarkDirty(_toUnicode);
        _doc.MarkDirty(Dictionary);
    }
}
