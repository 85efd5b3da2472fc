namespace Garrobex.Pdf.Graphics;

/// <summary>The PDF blend modes. The separable modes come first; <see cref="Hue"/> and after are non-separable.</summary>
public enum BlendMode
{
    Normal,
    Multiply,
    Screen,
    Overlay,
    Darken,
    Lighten,
    ColorDodge,
    ColorBurn,
    HardLight,
    SoftLight,
    Difference,
    Exclusion,
    Hue,
    Saturation,
    Color,
    Luminosity,
}

/// <summary>How a drawing is composited onto the raster: alpha, blend mode, clip and soft mask.</summary>
public struct CompositeParams
{
    /// <summary>The constant alpha, 0 to 1.</summary>
    public float Alpha;

    /// <summary>The blend mode.</summary>
    public BlendMode Mode;

    /// <summary>The clip, or null for none.</summary>
    public CoverageMask? Clip;

    /// <summary>The soft mask, or null for none.</summary>
    public CoverageMask? SoftMask;

    /// <summary>Fully opaque, normal blending, no clip and no mask.</summary>
    public static CompositeParams Opaque => new() { Alpha = 1f, Mode = BlendMode.Normal };
}
