/*
 * Turns PDF colour-space objects into converters from component values to sRGB. The static Parse
 * resolves a name, array or dictionary, follows resource entries and nested spaces recursively
 * under a depth limit, and returns either a shared device singleton or a new Lab, Indexed,
 * Separation/DeviceN or Pattern instance. Unknown or unreadable spaces are logged to the optional
 * diagnostics and yield null. Each subclass implements ToRgb and the base ToArgb packs that
 * result. Indexed precomputes a packed colour per palette entry when built, while single-colorant
 * Separation fills a 256-entry tint cache on demand. DefaultDecode and InitialColor give the
 * sample ranges and starting colour used when a space is set or an image is decoded.
 */
using Garrobex.Pdf.Functions;
using Garrobex.Pdf.Graphics;
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Color;

/// <summary>An abstract PDF colour space: maps component values to sRGB.</summary>
public abstract class ColorSpace
{
    /// <summary>Number of components an operand list uses for this space.</summary>
    public abstract int Components { get; }

    /// <summary>The PDF family name, e.g. <c>DeviceRGB</c>.</summary>
    public abstract string Family { get; }

    /// <summary>Converts component values (0..1) to an sRGB triple in 0..1.</summary>
    public abstract (double R, double G, double B) ToRgb(ReadOnlySpan<double> components);

    /// <summary>Packed 0xAARRGGBB (alpha forced opaque).</summary>
    public uint ToArgb(ReadOnlySpan<double> components)
    {
        (double r, double g, double b) = ToRgb(components);
        // Every subclass conversion funnels through here, so Indexed and Separation can store
        // packed values and unpack them with shifts later.
        return ColorUtil.FromDoubles(r, g, b);
    }

    /// <summary>True for Pattern, where the operands are a pattern name rather than colours.</summary>
    public virtual bool IsPattern => false;

    /// <summary>Default decode array mapping samples into this space's component range.</summary>
    public virtual double[] DefaultDecode(int bitsPerComponent)
    {
        // One [min, max] pair per component, all 0..1; for three components this gives [0, 1, 0,
        // 1, 0, 1].
        var d = new double[Components * 2];
        for (int i = 0; i < Components; i++)
        {
            d[2 * i] = 0;
            d[2 * i + 1] = 1;
        }
        return d;
    }

    /// <summary>Initial component values when the space is set (e.g. a dark CMYK black).</summary>
    public virtual double[] InitialColor => new double[Components];

    /// <summary>Parses a colour-space object (name, array or stream dictionary).</summary>
    public static ColorSpace? Parse(PdfObject? obj, PdfDictionary? resources, IPdfResolver resolver,
        PdfDiagnostics? diagnostics = null, int depth = 0)
    {
        // Caps recursion through resource names, one-element arrays, alternates and bases, so a
        // cyclic chain of references ends with null after a few levels.
        if (depth > 8) return null;
        obj = resolver.Resolve(obj);

        if (obj is PdfName name)
        {
            switch (name.Value)
            {
                // Calibrated and abbreviated inline-image names collapse onto the shared device
                // singletons, which ignore any calibration data.
                case "DeviceGray" or "CalGray" or "G": return DeviceGray;
                case "DeviceRGB" or "RGB" or "CalRGB": return DeviceRGB;
                case "DeviceCMYK" or "CMYK": return DeviceCMYK;
                case "Pattern": return Pattern;
                case "Indexed" or "I": return null; // needs operands; handled via array
                default:
                    // A non-standard name is looked up in the resource dictionary's /ColorSpace
                    // entry.
                    PdfObject? cs = resources?.GetDictionary("ColorSpace")?.GetRaw(name);
                    // Resources are passed as null here, so a name nested inside the looked-up
                    // entry only resolves if it is one of the built-in names above.
                    if (cs is not null) return Parse(cs, null, resolver, diagnostics, depth + 1);
                    diagnostics?.Warn($"Unknown colour space /{name.Value}");
                    return null;
            }
        }

        if (obj is PdfArray a && a.Count > 0)
        {
            string? family = a.GetName(0)?.Value;
            // A one-element space array names another space (e.g. [/DeviceRGB]);
            // follow the reference to the real space.
            if (a.Count == 1) return Parse(a[0], resources, resolver, diagnostics, depth + 1);
            // Operands are read by position, such as a[1] through a[3]; any exception while
            // reading them is reported as a warning and turns into null.
            try
            {
                switch (family)
                {
                    case "DeviceGray" or "G": return DeviceGray;
                    case "DeviceRGB" or "RGB": return DeviceRGB;
                    case "DeviceCMYK" or "CMYK": return DeviceCMYK;
                    case "CalGray": return DeviceGray;
                    case "CalRGB": return DeviceRGB;
                    // The second element is the parameter dictionary with /WhitePoint and /Range;
                    // a missing dictionary leaves the defaults.
                    case "Lab": return new LabColorSpace(a.GetDictionary(1));
                    case "ICCBased":
                    {
                        // Use the /Alternate space when it agrees with /N; otherwise
                        // pick a device space by component count.
                        PdfDictionary? icc = a.GetStream(1)?.Dictionary ?? a.GetDictionary(1);
                        // A missing /N gives 0, which accepts any alternate and otherwise falls
                        // back to RGB.
                        int n = icc?.GetInt("N") ?? 0;
                        PdfObject? alt = icc?.GetRaw("Alternate");
                        if (alt is not null)
                        {
                            ColorSpace? altSpace = Parse(alt, resources, resolver, diagnostics, depth + 1);
                            // Example: with /N 3 and an /Alternate of DeviceGray the component
                            // counts disagree, so the alternate is dropped and DeviceRGB is chosen
                            // by the switch below.
                            if (altSpace is not null && (n == 0 || altSpace.Components == n)) return altSpace;
                        }
                        return n switch { 1 => DeviceGray, 4 => DeviceCMYK, _ => DeviceRGB };
                    }
                    case "Indexed" or "I":
                    {
                        // An unparseable base falls back to RGB so the palette can still be built.
                        ColorSpace? baseSpace = Parse(a[1], resources, resolver, diagnostics, depth + 1) ?? DeviceRGB;
                        // The high index is clamped to one byte's range, so the palette has at
                        // most 256 entries.
                        int hival = Math.Clamp(a.GetInt(2), 0, 255);
                        PdfObject? lookupObj = a.Get(3);
                        // The palette bytes come either from a literal string or a decoded stream;
                        // any other object gives an empty palette, and every entry then reads as
                        // zero components in the base space.
                        byte[] lookup = lookupObj switch
                        {
                            PdfString s => s.Bytes,
                            PdfStream st => st.GetDecodedData(diagnostics),
                            _ => []
                        };
                        return new IndexedColorSpace(baseSpace, hival, lookup);
                    }
                    case "Separation":
                    {
                        // Array layout is [/Separation name alternate tintTransform]; an unusable
                        // alternate falls back to gray.
                        ColorSpace alt = Parse(a[2], resources, resolver, diagnostics, depth + 1) ?? DeviceGray;
                        PdfFunction tint = PdfFunction.Parse(a[3], resolver, diagnostics);
                        // The special colorant names None and All are passed as flags; any other
                        // name only identifies the colorant.
                        string sepName = a.GetName(1)?.Value ?? "";
                        return new SeparationColorSpace(1, alt, tint, sepName == "None", sepName == "All");
                    }
                    case "DeviceN":
                    {
                        PdfArray? names = a.GetArray(1);
                        // The component count is the number of colorant names, never less than
                        // one.
                        int n = Math.Max(1, names?.Count ?? 1);
                        ColorSpace alt = Parse(a[2], resources, resolver, diagnostics, depth + 1) ?? DeviceGray;
                        PdfFunction tint = PdfFunction.Parse(a[3], resolver, diagnostics);
                        // The space counts as None only when every colorant name, resolved through
                        // references, is None.
                        bool none = names is { Count: > 0 } && names.All(x => resolver.Resolve(x) is PdfName nm && nm.Value == "None");
                        return new SeparationColorSpace(n, alt, tint, none, isAll: false);
                    }
                    case "Pattern":
                        // The optional second element is the underlying space of an uncoloured
                        // pattern; without it the pattern takes one operand.
                        return new PatternColorSpace(a.Count > 1 ? Parse(a[1], resources, resolver, diagnostics, depth + 1) : null);
                    case "DeviceRGBA": return DeviceRGB;
                    default:
                        diagnostics?.Warn($"Unknown colour space family /{family}");
                        return null;
                }
            }
            catch (Exception ex)
            {
                // The exception message is kept in the warning so an unreadable space can be
                // traced.
                diagnostics?.Warn($"Colour space /{family} unreadable: {ex.Message}");
                return null;
            }
        }

        // An image's /ColorSpace can be a bare stream dictionary form.
        if (obj is PdfDictionary d && d.ContainsKey("ColorSpace"))
            return Parse(d.GetRaw("ColorSpace"), resources, resolver, diagnostics, depth + 1);

        // Anything else, such as a number or a dictionary without /ColorSpace, is not a colour
        // space.
        return null;
    }

    /// <summary>A device space for <c>n</c> components, used as an inline-image fallback.</summary>
    public static ColorSpace ForComponents(int n) => n switch
    {
        1 => DeviceGray,
        4 => DeviceCMYK,
        _ => DeviceRGB
    };

    // Shared singletons for the device spaces.
    public static readonly ColorSpace DeviceGray = new DeviceGrayColorSpace();
    /// <summary>
    /// The device spaces hold no state, so one instance of each is shared by every caller.
    /// </summary>
    public static readonly ColorSpace DeviceRGB = new DeviceRgbColorSpace();
    public static readonly ColorSpace DeviceCMYK = new DeviceCmykColorSpace();
    public static readonly ColorSpace Pattern = new PatternColorSpace(null);
}

/// <summary>DeviceGray: a single gray component.</summary>
public sealed class DeviceGrayColorSpace : ColorSpace
{
    public override int Components => 1;
    public override string Family => "DeviceGray";

    public override (double R, double G, double B) ToRgb(ReadOnlySpan<double> c)
    {
        // A missing component reads as 0 and out-of-range values are clamped, so gray 1.4 gives
        // white.
        double g = Math.Clamp(c.Length > 0 ? c[0] : 0, 0, 1);
        return (g, g, g);
    }
}

/// <summary>DeviceRGB.</summary>
public sealed class DeviceRgbColorSpace : ColorSpace
{
    public override int Components => 3;
    public override string Family => "DeviceRGB";

    public override (double R, double G, double B) ToRgb(ReadOnlySpan<double> c) =>
        (Math.Clamp(c.Length > 0 ? c[0] : 0, 0, 1),
         Math.Clamp(c.Length > 1 ? c[1] : 0, 0, 1),
         Math.Clamp(c.Length > 2 ? c[2] : 0, 0, 1));
}

/// <summary>DeviceCMYK with the simple subtractive conversion.</summary>
public sealed class DeviceCmykColorSpace : ColorSpace
{
    public override int Components => 4;
    public override string Family => "DeviceCMYK";
    /// <summary>
    /// Starting colour is pure black ink, with K at 1 and no C, M or Y.
    /// </summary>
    public override double[] InitialColor => [0, 0, 0, 1];

    public override (double R, double G, double B) ToRgb(ReadOnlySpan<double> c)
    {
        double cv = Math.Clamp(c.Length > 0 ? c[0] : 0, 0, 1);
        double m = Math.Clamp(c.Length > 1 ? c[1] : 0, 0, 1);
        double y = Math.Clamp(c.Length > 2 ? c[2] : 0, 0, 1);
        double k = Math.Clamp(c.Length > 3 ? c[3] : 0, 0, 1);
        // Each channel is the inverse ink scaled by the inverse black; for example (0, 1, 0, 0.5)
        // gives (0.5, 0, 0.5).
        return ((1 - cv) * (1 - k), (1 - m) * (1 - k), (1 - y) * (1 - k));
    }
}

/// <summary>CIE L*a*b* with a white point and an a*/b* range.</summary>
public sealed class LabColorSpace : ColorSpace
{
    /// <summary>
    /// These defaults stay in use unless the dictionary supplies a valid white point.
    /// </summary>
    private readonly double _xw = 0.9505;
    private readonly double _yw = 1.0;
    private readonly double _zw = 1.089;
    private readonly double[] _range = [-100, 100, -100, 100];

    public LabColorSpace(PdfDictionary? dict)
    {
        double[]? wp = dict?.GetArray("WhitePoint")?.ToDoubleArray();
        // All three white-point values must be positive; otherwise the defaults stay.
        if (wp is { Length: >= 3 } && wp[0] > 0 && wp[1] > 0 && wp[2] > 0) { _xw = wp[0]; _yw = wp[1]; _zw = wp[2]; }
        double[]? rng = dict?.GetArray("Range")?.ToDoubleArray();
        // At least four values are needed; only the first four, a* min/max then b* min/max, are
        // read.
        if (rng is { Length: >= 4 }) _range = rng;
    }

    public override int Components => 3;
    public override string Family => "Lab";
    /// <summary>
    /// L* is decoded over 0..100 and a*, b* over the configured range, so a sample byte of 255 for
    /// L* means 100.
    /// </summary>
    public override double[] DefaultDecode(int bpc) => [0, 100, _range[0], _range[1], _range[2], _range[3]];

    public override (double R, double G, double B) ToRgb(ReadOnlySpan<double> c)
    {
        // Inverse of the Lab companding curve: cubic above 6/29 and linear below, so both pieces
        // meet at that point.
        static double G(double x) => x >= 6.0 / 29 ? x * x * x : 3 * (6.0 / 29) * (6.0 / 29) * (x - 4.0 / 29);
        // sRGB transfer curve applied to clamped linear values; the linear segment covers the
        // darkest values.
        static double Gamma(double v) { v = Math.Clamp(v, 0, 1); return v <= 0.0031308 ? 12.92 * v : 1.055 * Math.Pow(v, 1.0 / 2.4) - 0.055; }

        double l = Math.Clamp(c.Length > 0 ? c[0] : 0, 0, 100);
        double a = Math.Clamp(c.Length > 1 ? c[1] : 0, _range[0], _range[1]);
        double b = Math.Clamp(c.Length > 2 ? c[2] : 0, _range[2], _range[3]);
        // Worked value: L* 100 with a* = b* = 0 gives fy = fx = fz = 1, so G returns 1 and X, Y, Z
        // equal the white point.
        double fy = (l + 16) / 116, fx = fy + a / 500, fz = fy - b / 200;
        double x = _xw * G(fx), y = _yw * G(fy), z = _zw * G(fz);
        // XYZ -> linear sRGB.
        double r = 3.2406 * x - 1.5372 * y - 0.4986 * z;
        double gg = -0.9689 * x + 1.8758 * y + 0.0415 * z;
        double bb = 0.0557 * x - 0.2040 * y + 1.0570 * z;
        return (Gamma(r), Gamma(gg), Gamma(bb));
    }
}

/// <summary>Indexed: a base space and a palette.</summary>
public sealed class IndexedColorSpace : ColorSpace
{
    private readonly byte[] _lookup;
    /// <summary>
    /// One packed colour per index from 0 to HiVal, filled in the constructor so lookups never
    /// convert again.
    /// </summary>
    private readonly uint[] _cache; // resolved ARGB per index

    public ColorSpace Base { get; }
    public int HiVal { get; }

    public IndexedColorSpace(ColorSpace baseSpace, int hival, byte[] lookup)
    {
        Base = baseSpace; HiVal = hival; _lookup = lookup;
        // HiVal is clamped to 0..255 by Parse, so the cache has between 1 and 256 entries.
        _cache = new uint[hival + 1];
        var tmp = new double[Base.Components];
        // Palette bytes are scaled into the base space's range with its 8-bit decode array, which
        // for Lab maps L* onto 0..100.
        double[] dec = Base.DefaultDecode(8);
        for (int i = 0; i <= hival; i++)
        {
            for (int k = 0; k < tmp.Length; k++)
            {
                int idx = i * tmp.Length + k;
                // Palette entry i starts at byte i times the base component count; bytes past the
                // end of a short palette read as 0.
                double s = idx < _lookup.Length ? _lookup[idx] / 255.0 : 0;
                // Example for an RGB base with hival 1: index 1, component 2 reads byte 5, and a
                // value of 255 maps to 1.0.
                tmp[k] = dec[2 * k] + s * (dec[2 * k + 1] - dec[2 * k]);
            }
            _cache[i] = Base.ToArgb(tmp);
        }
    }

    public override int Components => 1;
    public override string Family => "Indexed";
    /// <summary>
    /// For 8-bit samples this is [0, 255] and for 4-bit [0, 15], so decoded samples stay whole
    /// indexes.
    /// </summary>
    public override double[] DefaultDecode(int bpc) => [0, (1 << bpc) - 1]; // raw index; LookupArgb resolves
    /// <summary>
    /// Out-of-range indexes are clamped to the nearest entry, so 300 with HiVal 255 returns entry
    /// 255.
    /// </summary>
    public uint LookupArgb(int index) => _cache[Math.Clamp(index, 0, HiVal)];

    public override (double R, double G, double B) ToRgb(ReadOnlySpan<double> c)
    {
        // The component is rounded to the nearest index, then the cached packed colour is split
        // back into channels.
        uint argb = LookupArgb((int)Math.Round(c.Length > 0 ? c[0] : 0));
        return (((argb >> 16) & 0xFF) / 255.0, ((argb >> 8) & 0xFF) / 255.0, (argb & 0xFF) / 255.0);
    }
}

/// <summary>Separation / DeviceN: tint transformed through an alternate space.</summary>
public sealed class SeparationColorSpace : ColorSpace
{
    private readonly int _n;
    private readonly PdfFunction? _tint;
    /// <summary>
    /// Present only for one colorant; each slot holds the packed colour for a tint quantised to
    /// 0..255.
    /// </summary>
    private readonly uint[]? _cache1;

    public ColorSpace Alternate { get; }
    public bool IsNone { get; }
    public bool IsAll { get; }

    public SeparationColorSpace(int n, ColorSpace alternate, PdfFunction? tint, bool isNone, bool isAll)
    {
        _n = n; Alternate = alternate; _tint = tint; IsNone = isNone; IsAll = isAll;
        // Memoise the common single-colorant case across all 256 tints.
        if (n == 1) _cache1 = new uint[256];
        // Every slot starts at the marker value that means not yet converted.
        _cache1?.AsSpan().Fill(uint.MaxValue - 1);
    }

    public override int Components => _n;
    public override string Family => _n == 1 ? "Separation" : "DeviceN";
    /// <summary>
    /// Every colorant starts at full tint 1.0.
    /// </summary>
    public override double[] InitialColor => Enumerable.Repeat(1.0, _n).ToArray();

    public override (double R, double G, double B) ToRgb(ReadOnlySpan<double> c)
    {
        // For All and for a missing tint function, tint 1 gives black and tint 0 white.
        if (IsAll)
        {
            double v1 = 1 - Math.Clamp(c.Length > 0 ? c[0] : 0, 0, 1);
            return (v1, v1, v1);
        }
        if (_tint is null)
        {
            double v = 1 - Math.Clamp(c.Length > 0 ? c[0] : 0, 0, 1);
            return (v, v, v);
        }
        // Only the single-colorant case is cached, filling each slot on first use.
        if (_cache1 is not null)
        {
            // The tint is clamped and quantised to 0..255; 0.5 rounds 127.5 to the even 128.
            int q = (int)Math.Round(Math.Clamp(c.Length > 0 ? c[0] : 0, 0, 1) * 255);
            uint argb = _cache1[q];
            // The marker shows this slot has not been converted yet, so the tint function runs
            // once for that quantised tint.
            if (argb == uint.MaxValue - 1)
            {
                double[] outv = _tint.Evaluate([q / 255.0]);
                argb = Alternate.ToArgb(outv);
                _cache1[q] = argb;
            }
            return (((argb >> 16) & 0xFF) / 255.0, ((argb >> 8) & 0xFF) / 255.0, (argb & 0xFF) / 255.0);
        }
        // DeviceN values run through the tint function on every call with no caching.
        double[] o = _tint.Evaluate(c.ToArray());
        return Alternate.ToRgb(o);
    }
}

/// <summary>Pattern space; colour is resolved per pattern at fill time.</summary>
public sealed class PatternColorSpace : ColorSpace
{
    public ColorSpace? Under { get; }
    public PatternColorSpace(ColorSpace? under) => Under = under;
    /// <summary>
    /// An uncoloured pattern takes as many operands as its underlying space; otherwise the single
    /// operand is the pattern name.
    /// </summary>
    public override int Components => Under?.Components ?? 1;
    public override string Family => "Pattern";
    public override bool IsPattern => true;

    /// <summary>
    /// Only the underlying space gives a real colour; without one the result is black.
    /// </summary>
    public override (double R, double G, double B) ToRgb(ReadOnlySpan<double> c) =>
        Under?.ToRgb(c) ?? (0, 0, 0);
}
