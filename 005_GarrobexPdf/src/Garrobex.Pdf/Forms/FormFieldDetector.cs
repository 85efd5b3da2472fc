using Garrobex.Pdf.Content;

namespace Garrobex.Pdf.Forms;

/// <summary>A proposed form field: where it is, what it probably is, and what its label says.</summary>
public sealed class FieldCandidate
{
    public required FieldType Type { get; init; }
    public required PdfRectangle Rect { get; init; }
    public required string SuggestedName { get; init; }
    /// <summary>Nearest text that looks like the field's label, if any.</summary>
    public string? Label { get; init; }
    /// <summary>0–1. High means a box, an underline, or both.</summary>
    public required double Confidence { get; init; }
    /// <summary>What made us think this — for the UI and for debugging.</summary>
    public required string Source { get; init; }

    /// <summary>
    /// One-line summary for the UI and logs. Confidence is printed with two decimals, so 0.9 shows
    /// as 0.90.
    /// </summary>
    public override string ToString() => $"{Type} '{SuggestedName}' {Rect} ({Source}, {Confidence:0.00})";
}
