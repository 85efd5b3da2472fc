/*
 * Callback that takes a rectangle, fill and stroke flags, and a stroke width.
 */
namespace Garrobex.Pdf.Rendering;

public interface IShapeSink
{
    void OnRectangle(PdfRectangle rect, bool filled, bool stroked, double strokeWidth);
}
