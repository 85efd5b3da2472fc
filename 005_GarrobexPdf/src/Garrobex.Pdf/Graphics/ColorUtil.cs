namespace Garrobex.Pdf.Graphics;

/// <summary>Conversions between colour components and packed ARGB pixels.</summary>
public static class ColorUtil
{
    /// <summary>An opaque ARGB colour from components in 0..1.</summary>
    public static uint FromDoubles(double r, double g, double b)
        => 0xFF000000u | (uint)ToByte(r) << 16 | (uint)ToByte(g) << 8 | ToByte(b);

    /// <summary>A component in 0..1 as a byte, clamped and rounded.</summary>
    public static byte ToByte(double v01) => (byte)Math.Round(Math.Clamp(v01, 0, 1) * 255);

    /// <summary>Multiplies the colour channels by alpha.</summary>
    public static uint Premultiply(uint argb)
    {
        uint a = argb >> 24;
        if (a == 255) return argb;
        if (a == 0) return 0;
        uint r = ((argb >> 16) & 0xFF) * a / 255, g = ((argb >> 8) & 0xFF) * a / 255, b = (argb & 0xFF) * a / 255;
        return a << 24 | r << 16 | g << 8 | b;
    }

    /// <summary>Divides the colour channels by alpha.</summary>
    public static uint Unpremultiply(uint argb)
    {
        uint a = argb >> 24;
        if (a == 255) return argb;
        if (a == 0) return 0;
        uint r = Math.Min(255, ((argb >> 16) & 0xFF) * 255 / a), g = Math.Min(255, ((argb >> 8) & 0xFF) * 255 / a), b = Math.Min(255, (argb & 0xFF) * 255 / a);
        return a << 24 | r << 16 | g << 8 | b;
    }
}
