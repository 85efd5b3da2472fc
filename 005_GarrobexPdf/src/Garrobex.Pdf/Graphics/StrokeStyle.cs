/*
 * Holds stroke parameters: width, cap, join, miter limit, dash array and phase. Clone copies
 * shallowly, so both instances share one DashArray array.
 */
namespace Garrobex.Pdf.Graphics;

/// <summary>Stroke rendering intent (line cap/join, dash).</summary>
public sealed class StrokeStyle
{
    public double Width { get; set; } = 1.0;

    public LineCap Cap { get; set; }

    public LineJoin Join { get; set; }

    public double MiterLimit { get; set; } = 10.0;

    public double[]? DashArray { get; set; }

    public double DashPhase { get; set; }

    public StrokeStyle Clone() => (StrokeStyle)MemberwiseClone();
}
