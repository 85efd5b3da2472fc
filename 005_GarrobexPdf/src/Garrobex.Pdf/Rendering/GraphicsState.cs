/*
 * Holds the mutable drawing state of a page: transform, fill and stroke colour spaces with their
 * components and cached ARGB, stroke style, blending, alpha, soft mask, clip and text parameters.
 * Setting a colour space resets the colour to that space's initial colour. Setting components
 * recomputes the cached ARGB, so painting reads FillArgb/StrokeArgb without converting again.
 * Clone copies the state for saving, with its own stroke style and colour arrays, while masks,
 * patterns and the font stay shared between copies.
 */
using Garrobex.Pdf.Color;
using Garrobex.Pdf.Fonts;
using Garrobex.Pdf.Graphics;
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Rendering;

public sealed class GraphicsState
{
    public PdfObject? FillPattern;
    public PdfObject? StrokePattern;

    public Matrix Ctm = Matrix.Identity;

    public ColorSpace FillColorSpace = ColorSpace.DeviceGray;
    public ColorSpace StrokeColorSpace = ColorSpace.DeviceGray;
    public double[] FillColor = new double[1];
    public double[] StrokeColor = new double[1];
    public uint FillArgb = 0xFF000000;
    public uint StrokeArgb = 0xFF000000;
    public StrokeStyle Stroke = new();
    public BlendMode Blend = BlendMode.Normal;
    public float FillAlpha = 1, StrokeAlpha = 1;
    public CoverageMask? SoftMask;
    public CoverageMask? Clip;
    public bool StrokeAdjust;

    // Text state.
    public PdfFont? Font;
    public PdfName? FontName;
    public double FontSize;
    public double CharSpacing, WordSpacing, Leading, Rise;
    public double HorizontalScale = 1;
    public int RenderMode;

    public GraphicsState Clone()
    {
        // MemberwiseClone copies references only, so the mutable stroke style and component arrays
        // are cloned below; otherwise changing the colour in a nested state would also change the
        // saved one.
        var copy = (GraphicsState)MemberwiseClone();
        copy.Stroke = Stroke.Clone();
        copy.FillColor = (double[])FillColor.Clone();
        copy.StrokeColor = (double[])StrokeColor.Clone();
        return copy;
    }

    public void SetFillColorSpace(ColorSpace cs)
    {
        FillColorSpace = cs;
        FillColor = cs.InitialColor;
        FillPattern = null;
        // A pattern space has no direct colour, so the cached ARGB falls back to opaque black.
        FillArgb = cs.IsPattern ? 0xFF000000 : cs.ToArgb(FillColor);
    }
    public void SetStrokeColorSpace(ColorSpace cs)
    {
        StrokeColorSpace = cs;
        StrokeColor = cs.InitialColor;
        StrokePattern = null;
        StrokeArgb = cs.IsPattern ? 0xFF000000 : cs.ToArgb(StrokeColor);
    }
    public void SetFillColor(double[] comps)
    {
        FillColor = comps;
        // For a pattern space the components belong to its underlying space; when there is none,
        // or comps is empty, the previous ARGB is kept.
        var under = FillColorSpace is PatternColorSpace ps ? ps.Under : (FillColorSpace is not null ? FillColorSpace : null);
        if (under is not null && comps.Length > 0) FillArgb = under.ToArgb(comps);
    }
    public void SetStrokeColor(double[] comps)
    {
        StrokeColor = comps;
        var under = StrokeColorSpace is PatternColorSpace ps ? ps.Under : (StrokeColorSpace is not null ? StrokeColorSpace : null);
        if (under is not null && comps.Length > 0) StrokeArgb = under.ToArgb(comps);
    }

    public CompositeParams FillParams => new() { Alpha = FillAlpha, Mode = Blend, Clip = Clip, SoftMask = SoftMask };
    public CompositeParams StrokeParams => new() { Alpha = StrokeAlpha, Mode = Blend, Clip = Clip, SoftMask = SoftMask };

    public void IntersectClip(CoverageMask? mask)
    {
        // A null mask means an empty clip region.
        if (mask is null) { Clip = new CoverageMask(0, 0, 0, 0, null); return; }
        // A null Clip means nothing is clipped yet, so the first mask is taken as is and later
        // masks narrow it by intersection.
        Clip = Clip is null ? mask : Clip.Intersect(mask);
    }
}
