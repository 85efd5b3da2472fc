namespace Garrobex.Pdf.Graphics;

/// <summary>Flattened polygon (start..end, no curve verbs) for stroking/rasterization/analysis.</summary>
public sealed class Polyline
{
    public List<(double X, double Y)> Points { get; } = [];
    /// <summary>
    /// The rasterizer wraps every polyline back to its first point whatever this flag says.
    /// </summary>
    public bool Closed { get; set; }

    public void Add(double x, double y) => Points.Add((x, y));
}
