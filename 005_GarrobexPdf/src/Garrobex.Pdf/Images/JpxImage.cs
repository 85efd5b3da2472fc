namespace Garrobex.Pdf.Images;

/// <summary>A decoded JPEG 2000 image: 8-bit samples, <see cref="Components"/> per pixel, row by row.</summary>
public sealed class JpxImage
{
    /// <summary>Width in pixels.</summary>
    public int Width { get; init; }

    /// <summary>Height in pixels.</summary>
    public int Height { get; init; }

    /// <summary>Colour components per pixel in <see cref="Data"/>.</summary>
    public int Components { get; init; }

    /// <summary>Interleaved 8-bit samples.</summary>
    public byte[] Data { get; init; } = [];

    /// <summary>The colour model the file declares (or one guessed from the component count).</summary>
    public JpxColorKind Kind { get; init; }

    /// <summary>One opacity byte per pixel when the image has an alpha channel.</summary>
    public byte[]? Alpha { get; init; }

    /// <summary>True when a palette was applied, so <see cref="Data"/> holds colours, not indices.</summary>
    public bool PaletteApplied { get; init; }
}
