namespace Garrobex.Pdf.Annotations;

/// <summary>One run of a text markup annotation, four corners (PDF 32000-1 12.5.6.10).</summary>
/// <param name="X1">Upper-left corner x.</param>
/// <param name="Y1">Upper-left corner y.</param>
/// <param name="X2">Upper-right corner x.</param>
/// <param name="Y2">Upper-right corner y.</param>
/// <param name="X3">Lower-left corner x.</param>
/// <param name="Y3">Lower-left corner y.</param>
/// <param name="X4">Lower-right corner x.</param>
/// <param name="Y4">Lower-right corner y.</param>
public readonly record struct TextQuad(double X1, double Y1, double X2, double Y2, double X3, double Y3, double X4, double Y4)
{
    /// <summary>An upright quad for a rectangle.</summary>
    public static TextQuad FromRect(double left, double bottom, double right, double top) =>
        new(left, top, right, top, left, bottom, right, bottom);

    /// <summary>The four corners' bounding box.</summary>
    public PdfRectangle Bounds => new(
        Math.Min(Math.Min(X1, X2), Math.Min(X3, X4)), Math.Min(Math.Min(Y1, Y2), Math.Min(Y3, Y4)),
        Math.Max(Math.Max(X1, X2), Math.Max(X3, X4)), Math.Max(Math.Max(Y1, Y2), Math.Max(Y3, Y4)));
}
