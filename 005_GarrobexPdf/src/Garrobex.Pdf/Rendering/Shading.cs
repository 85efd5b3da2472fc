/*
 * Turns a shading dictionary into a Paint chosen by its ShadingType: 1 function based, 2 axial, 3
 * radial, and 4 to 7 mesh, which need stream data. When colour space parsing gives null, DeviceRGB
 * is used. An optional Background array is converted to ARGB and passed to the axial and radial
 * paints. Unknown types, missing mesh data and exceptions while building the paint are logged as
 * warnings and give null. BuildLut samples a one-input function into a colour table, and
 * FunctionPaint evaluates a two-input function at each device pixel through a cache.
 */
using Garrobex.Pdf.Color;
using Garrobex.Pdf.Functions;
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Graphics;

namespace Garrobex.Pdf.Rendering;

/// <summary>Creates paints for shadings: type 1 (function based), 2 (axial), 3 (radial), 4-7 (mesh).</summary>
public static class Shading
{
    /// <param name="shadingToDevice">shading space → device.</param>
    public static Paint? CreatePaint(PdfDictionary dict, PdfStream? stream, in Matrix shadingToDevice,
        PdfDictionary? resources, IPdfResolver resolver, PdfDiagnostics diagnostics,
        (int x0, int y0, int x1, int y1) deviceClip)
    {
        int type = dict.GetInt("ShadingType", 0);
        ColorSpace cs = ColorSpace.Parse(dict.GetRaw("ColorSpace"), resources, resolver, diagnostics)
                        ?? ColorSpace.DeviceRGB;
        PdfFunction? fn = PdfFunction.Parse(dict.GetRaw("Function"), resolver, diagnostics);
        uint? background = null;
        var bg = dict.GetArray("Background");
        if (bg is not null) background = cs.ToArgb(bg.ToDoubleArray());

        try
        {
            switch (type)
            {
                case 1: return new FunctionPaint(dict, cs, fn, shadingToDevice);
                case 2: return new AxialPaint(dict, cs, fn, shadingToDevice, background);
                case 3: return new RadialPaint(dict, cs, fn, shadingToDevice, background);
                case 4: case 5: case 6: case 7:
                    if (stream is null) { diagnostics?.Warn($"Shading type {type} requires stream data"); return null; }
                    return MeshPaint.Create(type, dict, stream, cs, fn, shadingToDevice, deviceClip, diagnostics);
                default: diagnostics?.Warn($"Unsupported shading type {type}"); return null;
            }
        }
        catch (Exception e) { diagnostics?.Warn($"Shading type {type} unreadable: {e.Message}"); return null; }
    }

    internal static uint[] BuildLut(ColorSpace cs, PdfFunction? fn, double t0, double t1, int steps = 256)
    {
        var lut = new uint[steps];
        var tmp = new double[cs.Components];
        for (int i = 0; i < steps; i++)
        {
            // Samples run evenly from t0 to t1 inclusive: with 256 steps, t0 0 and t1 1, entry i
            // gets t = i/255, so entry 0 is t0 and entry 255 is t1.
            double t = t0 + (t1 - t0) * i / (steps - 1);
            if (fn is not null)
            {
                var o = fn.Evaluate(new[] { t });
                // Components the function does not return are set to 0; with no function, tmp
                // stays all zero for every entry.
                for (int c = 0; c < tmp.Length; c++) tmp[c] = c < o.Length ? o[c] : 0;
            }
            lut[i] = cs.ToArgb(tmp);
        }
        return lut;
    }
}

/// <summary>Shading type 1: the colour of each point inside the Domain rectangle comes from the function of its shading-space coordinates.</summary>
internal sealed partial class FunctionPaint : Paint
{
    private readonly ColorSpace _cs;
    private readonly PdfFunction? _fn;
    private readonly Matrix _deviceToShading;
    private readonly double[] _domain;
    private readonly Dictionary<long, uint> _cache = new();

    /// <summary>Reads /Domain (default [0 1 0 1]) and /Matrix (shading space → target space).</summary>
    public FunctionPaint(PdfDictionary dict, ColorSpace cs, PdfFunction? fn, in Matrix shadingToDevice)
    {
        _cs = cs;
        _fn = fn;
        _domain = dict.GetArray(PdfName.Domain)?.ToDoubleArray() is { Length: >= 4 } d ? d : [0, 1, 0, 1];
        var m = Matrix.FromArray(dict.GetArray("Matrix")) ?? Matrix.Identity;
        // The combined matrix is inverted so each device pixel can be mapped back to shading
        // coordinates for the function.
        _deviceToShading = (m * shadingToDevice).Invert();
    }

    public override void Shade(int y, int x0, Span<uint> dest)
    {
        // One buffer is reused for the row; with no function it stays zero, so every pixel inside
        // the domain gets the colour of all-zero components.
        var comps = new double[_cs.Components];
        for (int i = 0; i < dest.Length; i++)
        {
            // Each pixel is sampled at its centre, offset by 0.5 in both axes.
            var (sx, sy) = _deviceToShading.Transform(x0 + i + 0.5, y + 0.5);
            if (sx < _domain[0] || sx > _domain[1] || sy < _domain[2] || sy > _domain[3])
            { dest[i] = 0; continue; } // Outside the domain nothing is painted.
            // Cache key: the position within the domain quantized to 256 steps per axis.
            long key = ((long)(int)((sx - _domain[0]) / (_domain[1] - _domain[0] + 1e-12) * 255) << 16)
                       | (uint)(int)((sy - _domain[2]) / (_domain[3] - _domain[2] + 1e-12) * 255);
            // The key holds the x step in bits 16 and up and the y step in the low bits. For
            // example, domain [0 1 0 1] and point (0.5, 0.25) give steps 127 and 63. The cache
            // lives as long as the paint, so every pixel falling in one of the 256×256 cells
            // reuses the first colour computed there.
            if (_cache.TryGetValue(key, out var hit)) { dest[i] = hit; continue; }
            if (_fn is not null)
            {
                var o = _fn.Evaluate(new[] { sx, sy });
                for (int c = 0; c < comps.Length; c++) comps[c] = c < o.Length ? o[c] : 0;
            }
            uint argb = _cs.ToArgb(comps);
            _cache[key] = argb;
            dest[i] = argb;
        }
    }
}
