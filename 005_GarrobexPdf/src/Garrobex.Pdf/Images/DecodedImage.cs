using Garrobex.Pdf.Graphics;

namespace Garrobex.Pdf.Images;

/// <summary>An image XObject or inline image, decoded to pixels.</summary>
public sealed class DecodedImage
{
    /// <summary>The pixels; for a stencil mask, the paint's coverage in the alpha channel.</summary>
    public Bitmap Bitmap { get; set; } = null!;

    /// <summary>The image's /Interpolate flag.</summary>
    public bool Interpolate { get; set; }

    /// <summary>True for an /ImageMask stencil, painted with the fill colour.</summary>
    public bool IsStencil { get; set; }

    public int Width => Bitmap.Width;
    public int Height => Bitmap.Height;
}
