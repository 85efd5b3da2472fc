namespace Garrobex.Pdf.Graphics;

/// <summary>
/// A source of colour for the compositor: it shades one row of device pixels at a time,
/// writing non-premultiplied ARGB.
/// </summary>
public abstract class Paint
{
    /// <summary>Writes the colours of row <paramref name="y"/> from column <paramref name="x0"/> into <paramref name="dest"/>.</summary>
    public abstract void Shade(int y, int x0, Span<uint> dest);
}

/// <summary>One colour everywhere.</summary>
public sealed class SolidPaint(uint argb) : Paint
{
    /// <summary>The colour, non-premultiplied ARGB.</summary>
    public uint Argb { get; } = argb;

    public override void Shade(int y, int x0, Span<uint> dest) => dest.Fill(Argb);
}
