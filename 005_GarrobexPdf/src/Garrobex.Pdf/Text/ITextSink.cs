/*
 * Callback for each glyph, carrying its text, device matrix, metrics, font, size, render mode and
 * source.
 */
namespace Garrobex.Pdf.Text;

public interface ITextSink
{
    void OnGlyph(string text, in Graphics.Matrix textToDevice, double advance, double ascent, double descent, Fonts.PdfFont font, double fontSize, int renderMode, in GlyphSource source);
}
