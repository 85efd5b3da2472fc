using Garrobex.Pdf.Graphics;

namespace Garrobex.Pdf.Text;

/// <summary>
/// Glyph-to-source metadata.
/// Emitted by <see cref="Garrobex.Pdf.Rendering.ContentRenderer"/> at every OnGlyph call so edit
/// tools and text-stream analyzers can map a rendered glyph back to its
/// source location in the content-stream bytes.
/// </summary>
/// <param name="OpOffset">Byte offset where the source operator starts.</param>
/// <param name="OpEndOffset">Byte offset right after the source operator's closing byte. Used to slice the content for preserved ops.</param>
/// <param name="Operator">Operator keyword that produced the glyph. Empty when Show is entered without an op path (rare).</param>
/// <param name="Element">For multi-glyph ops (TJ array element), the 0-based index within the operand array. -1 otherwise (Tj, ', ").</param>
/// <param name="ByteIndex">Byte index into the string operand where this glyph's code started. 0 for single-byte fonts unless TJ element offsets a multi-byte glyph.</param>
/// <param name="NumBytes">Number of bytes of the code consumed for this glyph.</param>
/// <param name="FormDepth">Form nesting depth (0 for page content).</param>
/// <param name="FontResource">Font resource name referenced by the setting Tf (e.g. "F1"). Empty when no Tf has been applied.</param>
/// <param name="FillArgb">Fill colour ARGB (alpha + RGB). 0xFF000000 = opaque black.</param>
/// <param name="CharSpacing">Tc operand, in text-space units.</param>
/// <param name="WordSpacing">Tw operand, in text-space units.</param>
/// <param name="HorizontalScale">Tz as a fraction (100% → 1.0).</param>
/// <param name="Rise">Ts operand, in text-space units.</param>
/// <param name="Ctm">Combined CTM + flip at the moment of drawing.</param>
/// <param name="TextMatrix">The embedded font's text matrix (Tfs · Th · Tm for glyph (0,0)).</param>
/// <param name="Code">Character code of the glyph.</param>
/// <param name="ContentStream">Content stream the glyph was read from, when known.</param>
public readonly record struct GlyphSource(
    int OpOffset,
    int OpEndOffset,
    string Operator,
    int Element,
    int ByteIndex,
    int NumBytes,
    int FormDepth,
    string FontResource,
    uint FillArgb,
    double CharSpacing,
    double WordSpacing,
    double HorizontalScale,
    double Rise,
    Matrix Ctm,
    Matrix TextMatrix,
    uint Code = 0,
    object? ContentStream = null) {
  /// <summary>True iff this glyph's range lies within the page's immediate content stream (not a Form XObject).</summary>
  public bool IsFromPage => FormDepth == 0 && OpEndOffset > OpOffset;
}
