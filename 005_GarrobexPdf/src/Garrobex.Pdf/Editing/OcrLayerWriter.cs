using System.Globalization;
using System.Text;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Fonts;
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Editing;

/// <summary>One recognised word and where its box sits on the page.</summary>
public sealed record OcrWord(string Text, PdfRectangle Box);

/// <summary>
/// Invisible (render-mode 3) text laid over a flattened scan so the page becomes searchable and its words selectable, without changing what it looks like. Each word is set on its recognised box, horizontally stretched to fit the box's width (<c>Tz</c>) so selection highlights line up with the original image. The words are encoded through a font embedded from the host system.
/// </summary>
public sealed class OcrLayerWriter
{
    private readonly PdfDocument _doc;
    // created lazily on the first write
    private EmbeddedFont? _font;

    public OcrLayerWriter(PdfDocument doc) => _doc = doc;

    private EmbeddedFont Font
    {
        get
        {
            if (_font is not null) return _font;
            // Arial is tried first, then Segoe UI. With neither installed, every Apply call that
            // has words throws here.
            var entry = SystemFonts.Find("Arial") ?? SystemFonts.Find("Segoe UI")
                        ?? throw new PdfException("No system font available for the OCR text layer.");
            _font = EmbeddedFont.Create(_doc, entry) ?? throw new PdfException("OCR font could not be embedded.");
            // reserve the space glyph up front
            _font.TryEncode(" ", new(), out _);
            return _font;
        }
    }

    /// <summary>
    /// Overlays <paramref name="words"/> onto <paramref name="page"/>'s current content. Returns how many words were actually drawn - words that are blank, have an empty box, or encode to no glyphs are skipped.
    /// </summary>
    public int Apply(PdfPage page, IReadOnlyList<OcrWord> words)
    {
        // An empty list returns before the font is looked up, so no font is embedded and the page
        // is left untouched.
        if (words.Count == 0) return 0;
        var font = Font;
        var fontResource = PageEdits.AddFontResource(_doc, page, font.Dictionary, "GarrobexOcr");

        var sb = new StringBuilder();
        sb.Append("q BT 3 Tr\n");
        int drawn = 0;
        // font size is chosen so ascent-descent spans the box height
        double lineDesc = Math.Max(0.5, font.Ascent - font.Descent);
        var glyphs = new List<EncodedGlyph>();
        foreach (var word in words)
        {
            var text = word.Text.Trim();
            if (text.Length == 0 || word.Box.Width <= 0.01 || word.Box.Height <= 0.01) continue;
            glyphs.Clear();
            font.TryEncode(text, glyphs, out _);
            if (glyphs.Count == 0) continue;

            // With ascent 0.9 and descent -0.2, lineDesc is 1.1, so a box 22 pt tall gets a 20 pt
            // font.
            var fontSizePt = word.Box.Height / lineDesc;
            double naturalWidth = glyphs.Sum(g => g.Width) * fontSizePt;
            // Tz is a percentage: a 50 pt box over a 40 pt natural width gives 125. It is held to
            // 10..1000, and a run with zero natural width keeps 100.
            var horizontalScale = naturalWidth > 0.000001
                ? double.Clamp(word.Box.Width / naturalWidth * 100.0, 10.0, 1000.0)
                : 100.0;
            // descent here is negative; inset makes the ink baseline land at the box's bottom edge
            var baselineY = word.Box.Bottom - font.Descent * fontSizePt;

            // Each word sets its own Tf, Tz and absolute Tm, so where it lands never depends on
            // the word before it.
            sb.Append('/').Append(fontResource).Append(' ')
              .Append(F(fontSizePt)).Append(" Tf ")
              .Append(F(horizontalScale)).Append(" Tz ")
              .Append("1 0 0 1 ")
              .Append(F(word.Box.Left)).Append(' ')
              .Append(F(baselineY)).Append(" Tm <");
            foreach (var glyph in glyphs)
                foreach (var b in glyph.Bytes) sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
            sb.Append("> Tj\n");
            drawn++;
        }
        sb.Append("ET Q\n");
        if (drawn == 0) return 0;

        font.Flush();
        PageEdits.AppendContent(_doc, page, Encoding.Latin1.GetBytes(sb.ToString()));
        return drawn;
    }

    /// <summary>Flushes the embedded text font, if one was created.</summary>
    public void Flush() => _font?.Flush();

    private static string F(double v) => PdfNumber.FormatReal(v);
}
