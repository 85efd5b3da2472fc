using Garrobex.Pdf.Fonts;

namespace Garrobex.Pdf.Xfa;

/// <summary>
/// Resolves the typefaces the form declares to installed system fonts, cached per typeface,
/// weight and style.
/// </summary>
internal sealed class XfaFonts
{
    /// <summary>
    /// The installed font used for names the designs declare; an unknown face is looked up as
    /// it stands.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Myriad Pro"] = "Arial", ["MyriadPro"] = "Arial", ["Myriad"] = "Arial",
        ["Helvetica"] = "Arial", ["Arial Unicode MS"] = "Arial",
        ["Minion Pro"] = "Times New Roman", ["Times"] = "Times New Roman", ["Times-Roman"] = "Times New Roman",
        ["Courier"] = "Courier New", ["Courier Std"] = "Courier New",
        ["Segoe UI Semibold"] = "Segoe UI",
    };

    public XfaFontFace Resolve(XfaFont font, bool? boldOverride = null, bool? italicOverride = null, string? typefaceOverride = null)
    {
        string typeface = typefaceOverride ?? font.TypefaceOrDefault;
        bool bold = boldOverride ?? font.Bold ?? false;
        bool italic = italicOverride ?? font.Italic ?? false;
        // The key holds the name before aliasing, so "Helvetica" and "Arial" are cached apart. The
        // cache comparer ignores case.
        string key = $"{typeface}|{bold}|{italic}";
        if (_cache.TryGetValue(key, out XfaFontFace? face)) return face;

        string family = Aliases.TryGetValue(typeface, out string? alias) ? alias : typeface;
        int flags = (bold ? (int)FontFlags.ForceBold : 0) | (italic ? (int)FontFlags.Italic : 0);
        // The serif hint is tested after aliasing, so "Minion Pro" counts as serif.
        bool serif = family.Contains("Times", StringComparison.OrdinalIgnoreCase)
            || family.Contains("Georgia", StringComparison.OrdinalIgnoreCase);

        // The fallback order is: the requested family, then Arial with the same flags, then any
        // Arial.
        SystemFonts.Entry? entry = SystemFonts.Find(family, flags, serif)
            ?? SystemFonts.Find("Arial", flags)
            ?? SystemFonts.Find("Arial");
        // Without a usable outline font with a Unicode map, fall back to any installed one
        // rather than fail the whole layout.
        TrueTypeFont? ttf = entry is null ? null : SystemFonts.Load(entry);
        if (entry is null || ttf is not { HasGlyf: true, UnicodeMap: not null })
        {
            // The first usable entry in listing order wins, whatever its weight or style. Bold and
            // Italic on the face still record what was asked for.
            foreach (SystemFonts.Entry candidate in SystemFonts.Entries)
            {
                TrueTypeFont? t = SystemFonts.Load(candidate);
                if (t is { HasGlyf: true, UnicodeMap: not null }) { entry = candidate; ttf = t; break; }
            }
        }
        if (entry is null || ttf is null)
            throw new PdfException("No TrueType font is installed to lay out the form with.");

        XfaFontFace f = new() { Entry = entry, Ttf = ttf, Bold = bold, Italic = italic };
        _cache[key] = f;
        return f;
    }

    private readonly Dictionary<string, XfaFontFace> _cache = new(StringComparer.OrdinalIgnoreCase);
}
