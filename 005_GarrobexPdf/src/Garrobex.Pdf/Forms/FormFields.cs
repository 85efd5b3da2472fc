using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Forms;

/// <summary>A concrete widget (terminal field) together with the page it is drawn on.</summary>
public sealed class FormWidget
{
    /// <summary>
    /// Annotation flag value 2 is the Hidden bit; a missing /F counts as no flags set.
    /// </summary>
    public required FormField Field { get; init; }
    public required PdfDictionary Dictionary { get; init; }
    public required int PageIndex { get; init; }
    public required PdfRectangle Rect { get; init; }
    public string? OnState { get; init; }
    public bool IsHidden => (Dictionary.GetInt("F", 0) & 2) != 0;
}
