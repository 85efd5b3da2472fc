using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Annotations;

/// <summary>An RGB annotation color in 0...1, the array a <c>/C</c> entry carries.</summary>
public readonly record struct AnnotationColor(double R, double G, double B)
{
    /// <summary>A color from 0...255 components.</summary>
    public static AnnotationColor FromBytes(byte r, byte g, byte b) => new(r / 255.0, g / 255.0, b / 255.0);

    /// <summary>A standard highlighter yellow.</summary>
    public static AnnotationColor Yellow => FromBytes(247, 211, 12);

    /// <summary>A standard highlighter green.</summary>
    public static AnnotationColor Green => FromBytes(60, 193, 78);

    /// <summary>A standard highlighter blue.</summary>
    public static AnnotationColor Blue => FromBytes(53, 155, 240);

    /// <summary>A standard highlighter pink.</summary>
    public static AnnotationColor Pink => FromBytes(240, 92, 168);

    /// <summary>A standard note red.</summary>
    public static AnnotationColor Red => FromBytes(217, 50, 37);

    /// <summary>Black.</summary>
    public static AnnotationColor Black => new(0, 0, 0);

    /// <summary>
    /// Components are clamped only here, on writing. The record itself keeps out-of-range values,
    /// so a color built with R = 1.5 is written as 1 and G = -0.2 as 0. FromBytes never needs the
    /// clamp, since 255 / 255.0 is exactly 1.
    /// </summary>
    internal PdfArray ToArray(IPdfResolver? resolver = null) =>
        new(resolver) { Math.Clamp(R, 0, 1), Math.Clamp(G, 0, 1), Math.Clamp(B, 0, 1) };

    /// <summary>Reads a <c>/C</c> array of one, three, or four components, null otherwise.</summary>
    public static AnnotationColor? FromArray(PdfArray? a) => a?.Count switch
    {
        1 => new AnnotationColor(a.GetNumber(0), a.GetNumber(0), a.GetNumber(0)),
        3 => new AnnotationColor(a.GetNumber(0), a.GetNumber(1), a.GetNumber(2)),
        4 => new AnnotationColor(
            (1 - a.GetNumber(0)) * (1 - a.GetNumber(3)),
            (1 - a.GetNumber(1)) * (1 - a.GetNumber(3)),
            (1 - a.GetNumber(2)) * (1 - a.GetNumber(3))),
        _ => null
    };
}
