using System;

namespace Garrobex.Pdf.Graphics;

/// <summary>
/// The rendering target: the raster on which paths are rasterized and colour is composited.
///
/// A path is rasterized into a <see cref="CoverageMask"/>. The colour is sampled by the <see cref="Paint"/>
/// over the rows of the mask. The result is composited into the raster under the current
/// <see cref="CompositeParams"/>: the clip, the soft mask, the alpha and the blend mode. Fills, strokes,
/// images, stencil masks and transparency layers all go through the same compositing.
/// </summary>
public sealed class Canvas(Bitmap target)
{
    /// <summary>The raster drawn on.</summary>
    public Bitmap Target { get; } = target;

    /// <summary>The width of the target in pixels.</summary>
    public int Width => Target.Width;

    /// <summary>The height of the target in pixels.</summary>
    public int Height => Target.Height;

    /// <summary>
    /// Converts a device path into a coverage mask, limited to the raster and the bounds of <paramref name="clip"/>.
    /// Returns null if those bounds are empty.
    /// </summary>
    public CoverageMask? Rasterize(VectorPath devicePath, FillRule rule, CoverageMask? clip, double flattenTolerance = 0.2)
    {
        var (x0, y0, rw, rh) = ClipBounds(clip);
        // The result is null when the clip lies wholly off the raster or has an empty bounding
        // box. Callers treat null as nothing to draw.
        if (rw <= 0 || rh <= 0) return null;
        var polys = devicePath.Flatten(flattenTolerance);
        return Rasterizer.Rasterize(polys, rule, x0, y0, rw, rh);
    }

    /// <summary>Like <see cref="Rasterize"/>, but a stroke: the outlines are first expanded into a filled outline.</summary>
    public CoverageMask? RasterizeStroke(VectorPath devicePath, StrokeStyle style, double deviceWidth, CoverageMask? clip, double flattenTolerance = 0.2)
    {
        var (x0, y0, rw, rh) = ClipBounds(clip);
        if (rw <= 0 || rh <= 0) return null;
        var outline = Stroker.Stroke(devicePath.Flatten(flattenTolerance), style, deviceWidth);
        return Rasterizer.Rasterize(outline, FillRule.NonZero, x0, y0, rw, rh);
    }

    /// <summary>
    /// The work rectangle: the raster, cut back to the bounding box of the clip.
    /// </summary>
    private (int X, int Y, int W, int H) ClipBounds(CoverageMask? clip)
    {
        if (clip == null) return (0, 0, Width, Height);
        var x0 = Math.Max(0, clip.X);
        var y0 = Math.Max(0, clip.Y);
        var x1 = Math.Min(Width, clip.Right);
        var y1 = Math.Min(Height, clip.Bottom);
        // Width or height can come out zero or negative when the clip lies off the raster, which
        // is why callers check for <= 0.
        return (x0, y0, x1 - x0, y1 - y0);
    }

    /// <summary>Rasterize + composite: fill the path with the paint.</summary>
    public void FillPath(VectorPath devicePath, FillRule rule, Paint paint, in CompositeParams cp)
    {
        var mask = Rasterize(devicePath, rule, cp.Clip);
        if (mask != null) FillMask(mask, paint, in cp);
    }

    /// <summary>Rasterize the expanded outline and fill it with the paint.</summary>
    public void StrokePath(VectorPath devicePath, StrokeStyle style, double deviceWidth, Paint paint, in CompositeParams cp)
    {
        var mask = RasterizeStroke(devicePath, style, deviceWidth, cp.Clip);
        if (mask != null) FillMask(mask, paint, in cp);
    }

    /// <summary>
    /// Composite the coverage with the paint. The coverage, the clip, the soft mask and the alpha are combined
    /// into one opacity per pixel. The colour is then blended into the raster by <see cref="Compositor.Blend"/>.
    /// </summary>
    public void FillMask(CoverageMask mask, Paint paint, in CompositeParams cp)
    {
        // An empty mask or zero alpha draws nothing. Alpha above 1 is clamped below.
        if (mask.IsEmpty || cp.Alpha <= 0) return;
        // The working rectangle: the mask, cut back to the raster and, if any, to the bounds of the clip.
        int x0 = Math.Max(0, mask.X), y0 = Math.Max(0, mask.Y);
        int x1 = Math.Min(Width, mask.Right), y1 = Math.Min(Height, mask.Bottom);
        // FillMask takes any mask, so it is cut back to the clip bounds here as well.
        if (cp.Clip != null)
        {
            x0 = Math.Max(x0, cp.Clip.X); y0 = Math.Max(y0, cp.Clip.Y);
            x1 = Math.Min(x1, cp.Clip.Right); y1 = Math.Min(y1, cp.Clip.Bottom);
        }
        if (x1 <= x0 || y1 <= y0) return;

        int w = x1 - x0;
        // Rows up to 4096 pixels (16 KB) live on the stack. Wider rows fall back to a heap array.
        Span<uint> rowColors = w <= 4096 ? stackalloc uint[w] : new uint[w];
        // Alpha is scaled to 0..256, so 1.0 gives 256. With coverage 255 and source alpha 255, the
        // product divided by 255 x 256 is exactly 255; alpha 0.5 (128) gives 127.
        int a256 = (int)Math.Round(Math.Clamp(cp.Alpha, 0f, 1f) * 256f);
        bool solid = paint is SolidPaint;
        if (solid) paint.Shade(0, 0, rowColors); // one colour for the whole object: sample it once

        for (int y = y0; y < y1; y++)
        {
            // Subtracting mask.X lets the row be indexed by absolute x. With mask.X = 10, width 20
            // and row 2, the offset is 30, and x = 10 reads index 40, which is column 0 of row 2.
            int mrow = (y - mask.Y) * mask.Width - mask.X; // offset into mask.Data for row y
            // Other paints, such as images, vary across the raster and are sampled per row,
            // starting at x0.
            if (!solid) paint.Shade(y, x0, rowColors);
            int prow = y * Width;
            for (int x = x0; x < x1; x++)
            {
                // Pixels without coverage are skipped before the clip and the soft mask are read.
                int cov = mask.Data[mrow + x];
                if (cov == 0) continue;
                // The opacity of a pixel: coverage * clip * soft mask * source alpha * alpha.
                if (cp.Clip != null) { cov = cov * cp.Clip.At(x, y) / 255; if (cov == 0) continue; }
                if (cp.SoftMask != null) { cov = cov * cp.SoftMask.At(x, y) / 255; if (cov == 0) continue; }
                uint src = rowColors[x - x0];
                int sa = (int)(src >> 24);
                // Coverage 128, alpha 256 and source alpha 255 give 128 x 256 x 255 / 65280 = 128.
                int a255 = cov * a256 * sa / (255 * 256);
                if (a255 == 0) continue;
                ref uint dst = ref Target.Pixels[prow + x];
                dst = Compositor.Blend(dst, src, a255, cp.Mode);
            }
        }
    }

    /// <summary>
    /// Draws an image into the unit square of user space, mapped to the device by <paramref name="unitToDevice"/>.
    /// A strongly minified image is first downsampled. Sampling is bilinear when asked for or when the image
    /// is not much smaller than its size on the device; a strongly magnified image is sampled nearest-neighbour.
    /// </summary>
    public void DrawImage(Bitmap image, in Matrix unitToDevice, bool interpolate, in CompositeParams cp)
    {
        // A singular matrix squashes the image to a line or a point, so nothing is drawn. Invert
        // below also needs an inverse.
        if (!unitToDevice.IsInvertible) return;
        var unit = new VectorPath();
        unit.MoveTo(0, 0); unit.LineTo(1, 0); unit.LineTo(1, 1); unit.LineTo(0, 1); unit.Close();
        var deviceUnit = unit.Transform(in unitToDevice);
        var coverage = Rasterize(deviceUnit, FillRule.NonZero, cp.Clip);
        if (coverage == null) return; // nothing of the image can be visible
        // Minification with antialiasing: without this, a large image shrunk small aliases.
        double szx = Math.Sqrt(unitToDevice.A * unitToDevice.A + unitToDevice.B * unitToDevice.B);
        double szy = Math.Sqrt(unitToDevice.C * unitToDevice.C + unitToDevice.D * unitToDevice.D);
        // val is the whole-number minification factor. Sizes under one device pixel count as one,
        // so the factor never exceeds the pixel count. Example: 1000 x 800 pixels onto 200 x 200
        // gives min(5, 4) = 4.
        int val = (int)Math.Floor(Math.Min(image.Width / Math.Max(szx, 1), image.Height / Math.Max(szy, 1)));
        Bitmap src = val >= 2 ? image.Downsample(Math.Min(val, 64)) : image; // the reduction factor is capped at 64
        bool smooth = interpolate || val >= 2 || (src.Width > szx * 0.9 && src.Height > szy * 0.9);
        // Strong magnification means the device size is more than twice the pixel count in both
        // directions, for example 100 pixels over 250 device pixels.
        if (src.Width * 2 < szx && src.Height * 2 < szy && !interpolate)
            smooth = false; // strong magnification without Interpolate: nearest neighbour keeps the pixels sharp
        var paint = new ImagePaint(src, unitToDevice.Invert(), smooth);
        FillMask(coverage, paint, in cp);
    }

    /// <summary>
    /// Draws a stencil mask: the paint is applied through the alpha of <paramref name="stencil"/>, which is placed
    /// in the unit square as in <see cref="DrawImage"/>.
    /// </summary>
    public void DrawStencil(Bitmap stencil, in Matrix unitToDevice, Paint paint, bool interpolate, in CompositeParams cp)
    {
        if (!unitToDevice.IsInvertible) return;
        var unit = new VectorPath();
        unit.MoveTo(0, 0); unit.LineTo(1, 0); unit.LineTo(1, 1); unit.LineTo(0, 1); unit.Close();
        var coverage = Rasterize(unit.Transform(in unitToDevice), FillRule.NonZero, cp.Clip);
        if (coverage == null) return;
        double szx = Math.Sqrt(unitToDevice.A * unitToDevice.A + unitToDevice.B * unitToDevice.B);
        double szy = Math.Sqrt(unitToDevice.C * unitToDevice.C + unitToDevice.D * unitToDevice.D);
        int val = (int)Math.Floor(Math.Min(stencil.Width / Math.Max(szx, 1), stencil.Height / Math.Max(szy, 1)));
        Bitmap src = val >= 2 ? stencil.Downsample(Math.Min(val, 64)) : stencil;
        bool smooth = interpolate || val >= 2 || (src.Width > szx * 0.9 && src.Height > szy * 0.9);
        // Only the alpha of the stencil is used; its colour channels are ignored.
        var mpaint = new ImagePaint(src, unitToDevice.Invert(), smooth);
        // The alpha of the stencil is multiplied into the coverage; the paint is then composited by FillMask.
        int n = coverage.Width;
        Span<uint> colors = n <= 4096 ? stackalloc uint[n] : new uint[n];
        for (int r = 0; r < coverage.Height; r++)
        {
            // Row r of the coverage lies at device row coverage.Y + r and starts at column
            // coverage.X.
            mpaint.Shade(coverage.Y + r, coverage.X, colors);
            int prow = r * n;
            for (int x = 0; x < n; x++)
            {
                int c = coverage.Data[prow + x];
                // The coverage is scaled in place: full coverage 255 with stencil alpha 128
                // becomes 128.
                if (c != 0) coverage.Data[prow + x] = (byte)(c * (int)(colors[x] >> 24) / 255);
            }
        }
        FillMask(coverage, paint, in cp);
    }

    /// <summary>
    /// Composite a finished transparency layer (premultiplied) onto the raster, pixel for pixel without resampling,
    /// under the alpha, the clip, the soft mask and the blend mode of <paramref name="cp"/>.
    /// </summary>
    public void DrawLayer(Bitmap layer, in CompositeParams cp)
    {
        // The layer is aligned with the origin of the raster, with no offset or scaling, and only
        // the overlapping part is drawn.
        int w = Math.Min(Width, layer.Width), h = Math.Min(Height, layer.Height);
        int a256 = (int)Math.Round(Math.Clamp(cp.Alpha, 0f, 1f) * 256f);
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                uint s = layer.Pixels[y * layer.Width + x];
                int sa = (int)(s >> 24);
                if (sa == 0) continue;
                int g = 255;
                if (cp.Clip != null) { g = cp.Clip.At(x, y); if (g == 0) continue; }
                if (cp.SoftMask != null) { g = g * cp.SoftMask.At(x, y) / 255; if (g == 0) continue; }
                // This is the same scaling as in FillMask: sa 255, g 255 and full alpha give 255.
                int a255 = sa * g * a256 / (255 * 256);
                if (a255 == 0) continue;
                ref uint dst = ref Target.Pixels[y * Width + x];
                // The layer is premultiplied, but Blend expects a non-premultiplied source colour.
                dst = Compositor.Blend(dst, ColorUtil.Unpremultiply(s), a255, cp.Mode);
            }
        }
    }
}

/// <summary>
/// Samples an image placed in the unit square [0,1]^2 through the inverse CTM, either nearest-neighbour or
/// bilinear. Pixel centres lie at half-integer image coordinates; rows run down from the top of the image (uy = 1).
/// </summary>
public sealed class ImagePaint(Bitmap image, in Matrix deviceToUnit, bool bilinear) : Paint
{
    private readonly Bitmap _image = image;
    private readonly Matrix _deviceToUnit = deviceToUnit; // device coords -> unit square of user space
    private readonly bool _bilinear = bilinear;

    public override void Shade(int y, int x0, Span<uint> dest)
    {
        // Sampling starts at the centre (x0 + 0.5, y + 0.5) of the first pixel of the row.
        int w = _image.Width, h = _image.Height;
        var px = _image.Pixels;
        (double ux, double uy) = _deviceToUnit.Transform(x0 + 0.5, y + 0.5);
        // The matrix is affine: each step of one device pixel to the right adds the same vector.
        (double dux, double duy) = _deviceToUnit.TransformVector(1, 0);
        for (int i = 0; i < dest.Length; i++)
        {
            double fx = ux * w - 0.5; // x of the sample in the image, pixel centres at integers
            // Unit-space y points up while image rows run down. uy = 1 gives fy = -0.5, which
            // clamps to the top row.
            double fy = (1 - uy) * h - 0.5; // y of the sample in the image, measured from the top edge
            if (_bilinear)
            {
                int x = (int)Math.Floor(fx), y2 = (int)Math.Floor(fy);
                double dx = fx - x, dy = fy - y2;
                uint c00 = Get(px, w, h, x, y2), c10 = Get(px, w, h, x + 1, y2);
                uint c01 = Get(px, w, h, x, y2 + 1), c11 = Get(px, w, h, x + 1, y2 + 1);
                var top = Lerp(c00, c10, dx); var bot = Lerp(c01, c11, dx);
                // Interpolating premultiplied values keeps transparent neighbours from bleeding
                // their colour into edges. The result is unpremultiplied for the compositor.
                dest[i] = ColorUtil.Unpremultiply(Lerp(top, bot, dy));
            }
            else
            {
                // The sample rounds to the nearest pixel centre: fx 2.4 gives pixel 2, and fx 2.6
                // gives pixel 3.
                int x = (int)Math.Floor(fx + 0.5), y2 = (int)Math.Floor(fy + 0.5);
                dest[i] = ColorUtil.Unpremultiply(Get(px, w, h, x, y2));
            }
            // The step vector is added per pixel instead of transforming each pixel again.
            ux += dux; uy += duy;
        }
    }

    private static uint Get(uint[] px, int w, int h, int x, int y)
    {
        if (x < 0) x = 0; else if (x >= w) x = w - 1; // extend (edge) outside the image
        if (y < 0) y = 0; else if (y >= h) y = h - 1;
        return px[y * w + x];
    }

    /// <summary>Interpolation of two premultiplied pixels, all four channels alike.</summary>
    private static uint Lerp(uint a, uint b, double t)
    {
        if (a == b) return a;
        // t is quantised to steps of 1/256, and the shift by 8 divides by 256, rounding down.
        int ti = (int)(t * 256);
        int a0 = (int)(a >> 24), r0 = (int)(a >> 16 & 0xFF), g0 = (int)(a >> 8 & 0xFF), b0 = (int)(a & 0xFF);
        int a1 = (int)(b >> 24), r1 = (int)(b >> 16 & 0xFF), g1 = (int)(b >> 8 & 0xFF), b1 = (int)(b & 0xFF);
        uint A = (uint)(a0 + ((a1 - a0) * ti >> 8)), R = (uint)(r0 + ((r1 - r0) * ti >> 8));
        uint G = (uint)(g0 + ((g1 - g0) * ti >> 8)), B = (uint)(b0 + ((b1 - b0) * ti >> 8));
        return (A << 24) | (R << 16) | (G << 8) | B;
    }
}

#region Compositing of colours with blend modes
/// <summary>
/// Compositing of colours into the raster with the blend modes of PDF (§11.3.5). The source colour
/// (<c>src</c>) is not premultiplied; the raster is premultiplied.
/// </summary>
public static class Compositor
{
    /// <summary>Blend <paramref name="src"/> (non premultiplied) into <paramref name="dst"/> with opacity <paramref name="a"/> 0..255.</summary>
    public static uint Blend(uint dst, uint src, int a, BlendMode mode)
    {
        int da = (int)(dst >> 24);
        int sr = (int)(src >> 16 & 0xFF), sg = (int)(src >> 8 & 0xFF), sb = (int)(src & 0xFF);

        // With an empty backdrop (da = 0) the source colour is used as it is.
        if (mode != BlendMode.Normal && da > 0)
        {
            // backdrop colour, not premultiplied, in [0, 255]
            int dr0 = (int)(dst >> 16 & 0xFF) * 255 / da, dg0 = (int)(dst >> 8 & 0xFF) * 255 / da, db0 = (int)(dst & 0xFF) * 255 / da;
            int mr, mg, mb;
            // This relies on the enum order: Hue and every mode after it are the non-separable
            // ones.
            if (mode >= BlendMode.Hue)
                NonSeparable(mode, dr0, dg0, db0, sr, sg, sb, out mr, out mg, out mb);
            else
            {
                mr = Separable(mode, dr0, sr); mg = Separable(mode, dg0, sg); mb = Separable(mode, db0, sb);
            }
            // Cs = (1 - αb) x Cs + αb x B(Cb, Cs) (§11.3.6).
            sr = (sr * (255 - da) + mr * da) / 255;
            sg = (sg * (255 - da) + mg * da) / 255;
            sb = (sb * (255 - da) + mb * da) / 255;
        }

        // Fast path: full opacity replaces the pixel.
        if (a >= 255) return 0xFF000000u | (uint)(sr << 16) | (uint)(sg << 8) | (uint)sb;

        int inv = 255 - a;
        // Alpha over is a + da x (1 - a). For example, a = 128 over da = 255 gives 128 + 127 =
        // 255.
        int outA = a + da * inv / 255;
        // The source is weighted by a, which premultiplies it. The backdrop is already
        // premultiplied and only takes the remainder inv.
        uint r = (uint)(sr * a + (int)(dst >> 16 & 0xFF) * inv) / 255;
        uint g = (uint)(sg * a + (int)(dst >> 8 & 0xFF) * inv) / 255;
        uint b = (uint)(sb * a + (int)(dst & 0xFF) * inv) / 255;
        return ((uint)outA << 24) | (r << 16) | (g << 8) | b;
    }

    /// <summary>Separable modes (§11.3.5.2): the function B(Cb, Cs) <em>per channel</em>, Cb and Cs in [0, 255].</summary>
    private static int Separable(BlendMode mode, int cb, int cs)
    {
        switch (mode)
        {
            case BlendMode.Multiply:
                return cb * cs / 255;

            case BlendMode.Screen:
                return cb + cs - cb * cs / 255;

            case BlendMode.Overlay: // HardLight with the arguments swapped: Multiply in the shadows, Screen in the highlights
                return HardLight(cs, cb);

            case BlendMode.Darken:
                return Math.Min(cb, cs);

            case BlendMode.Lighten:
                return Math.Max(cb, cs);

            case BlendMode.ColorDodge:
                // A black backdrop stays black even under a white source, because this check comes
                // first.
                if (cb == 0) return 0;
                if (cs >= 255) return 255;
                // cs is below 255 here, so the divisor is at least 1.
                return Math.Min(255, cb * 255 / (255 - cs));

            case BlendMode.ColorBurn:
                if (cb >= 255) return 255;
                if (cs <= 0) return 0;
                // cs is above 0 here, so the division is defined.
                return 255 - Math.Min(255, (255 - cb) * 255 / cs);

            // HardLight splits at 127. Above it, 2 x Cs - 255 maps 128..255 onto 1..255.
            case BlendMode.HardLight:
                return HardLight(cb, cs);

            case BlendMode.SoftLight:
                {
                    // the formula of §11.3.5.2 with Cb and Cs in [0, 1].
                    double b = cb / 255.0, s = cs / 255.0;
                    double d;
                    if (s <= 0.5) d = b - (1 - 2 * s) * b * (1 - b);
                    else
                    {
                        // g is the D(Cb) of the soft-light formula: a polynomial up to 0.25 and
                        // the square root above.
                        double g = b <= 0.25 ? ((16 * b - 12) * b + 4) * b : Math.Sqrt(b);
                        d = b + (2 * s - 1) * (g - b);
                    }
                    return (int)Math.Clamp(d * 255 + 0.5, 0, 255);
                }

            case BlendMode.Difference:
                return Math.Abs(cb - cs);

            case BlendMode.Exclusion:
                return cb + cs - 2 * cb * cs / 255;

            default: // Normal: the source colour
                return cs;
        }
    }

    // HardLight(Cb, Cs) = Multiply(Cb, 2 x Cs) for Cs up to half, Screen(Cb, 2 x Cs - 1) above.
    private static int HardLight(int cb, int cs) =>
        cs > 127 ? Screen(cb, 2 * cs - 255) : cb * 2 * cs / 255;

    private static int Screen(int cb, int cs) => cb + cs - cb * cs / 255;

    /// <summary>Non-separable modes (§11.3.5.3): the support functions Lum/Sat/SetLum/SetSat on the colour components.</summary>
    private static void NonSeparable(BlendMode mode, int br, int bg, int bb, int sr, int sg, int sb,
        out int rr, out int rg, out int rb)
    {
        double Cb0 = br / 255.0, Cb1 = bg / 255.0, Cb2 = bb / 255.0;
        double Cs0 = sr / 255.0, Cs1 = sg / 255.0, Cs2 = sb / 255.0;
        double o0, o1, o2;
        switch (mode)
        {
            case BlendMode.Hue:
                (o0, o1, o2) = SetLum(SetSat((Cs0, Cs1, Cs2), Sat((Cb0, Cb1, Cb2))), Lum((Cb0, Cb1, Cb2)));
                break;
            case BlendMode.Saturation:
                (o0, o1, o2) = SetLum(SetSat((Cb0, Cb1, Cb2), Sat((Cs0, Cs1, Cs2))), Lum((Cb0, Cb1, Cb2)));
                break;
            case BlendMode.Color:
                (o0, o1, o2) = SetLum((Cs0, Cs1, Cs2), Lum((Cb0, Cb1, Cb2)));
                break;
            default: // Luminosity
                (o0, o1, o2) = SetLum((Cb0, Cb1, Cb2), Lum((Cs0, Cs1, Cs2)));
                break;
        }
        rr = (int)Math.Clamp(o0 * 255 + 0.5, 0, 255);
        rg = (int)Math.Clamp(o1 * 255 + 0.5, 0, 255);
        rb = (int)Math.Clamp(o2 * 255 + 0.5, 0, 255);
    }

    private static double Lum((double r, double g, double b) c) => 0.3 * c.r + 0.59 * c.g + 0.11 * c.b;

    private static double Sat((double r, double g, double b) c) =>
        Math.Max(c.r, Math.Max(c.g, c.b)) - Math.Min(c.r, Math.Min(c.g, c.b));

    /// <summary>SetLum (§11.3.5.3): setting the colour luminosity, with clipping into [0, 1].</summary>
    private static (double, double, double) SetLum((double r, double g, double b) c, double l)
    {
        double d = l - Lum(c);
        double r = c.r + d, g = c.g + d, b = c.b + d;
        // The 1e-9 margins below keep the pull-back from dividing by a near-zero distance.
        double cl = Lum((r, g, b)), mn = Math.Min(r, Math.Min(g, b)), mx = Math.Max(r, Math.Max(g, b));
        // The extreme values: if the colour went below 0 (mn) or above 1 (mx), it is pulled back between Lum and the boundary.
        if (mn < 0 && cl - mn > 1e-9) { r = cl + (r - cl) * cl / (cl - mn); g = cl + (g - cl) * cl / (cl - mn); b = cl + (b - cl) * cl / (cl - mn); }
        if (mx > 1 && mx - cl > 1e-9) { r = cl + (r - cl) * (1 - cl) / (mx - cl); g = cl + (g - cl) * (1 - cl) / (mx - cl); b = cl + (b - cl) * (1 - cl) / (mx - cl); }
        return (r, g, b);
    }

    /// <summary>SetSat (§11.3.5.3): setting the colour saturation; if the source is achromatic, the result is zero.</summary>
    private static (double, double, double) SetSat((double r, double g, double b) c, double s)
    {
        double[] v = { c.r, c.g, c.b };
        int min = 0, max = 0;
        for (int i = 1; i < 3; i++) { if (v[i] > v[max]) max = i; if (v[i] < v[min]) min = i; }
        if (max == min) return (0, 0, 0); // achromatic: all three are equal
        // Indices 0, 1 and 2 sum to 3, so the middle index follows from the other two.
        int mid = 3 - max - min;
        double range = v[max] - v[min];
        double[] o = new double[3];
        o[mid] = range > 1e-12 ? (v[mid] - v[min]) * s / range : 0;
        o[max] = s;
        o[min] = 0;
        return (o[0], o[1], o[2]);
    }
}
#endregion
