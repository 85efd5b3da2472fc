using Garrobex.Pdf.Forms;
using Garrobex.Pdf.Text;

namespace DalraTor.Views;

/// <summary>One undo or redo step: the whole document as it was, with the page and zoom to go back to.</summary>
internal sealed record Snapshot(string Label, byte[] Bytes, int Page, double Zoom);

/// <summary>A page's share of the text selection, with the text it was taken from.</summary>
internal sealed record SelectionPart(TextSelection.Part Range, PageText Text)
{
    /// <summary>The page this part is on.</summary>
    public int Page => Range.Page;
}

/// <summary>Field flags being changed together before they are written back.</summary>
internal struct FieldEdit
{
    /// <summary>The flags as they stand.</summary>
    public FieldFlags flags;
}
