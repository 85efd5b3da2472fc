namespace Garrobex.Pdf.Images;

using System;
using System.Collections.Generic;
using System.Linq;
using Garrobex.Pdf.Color;
using Garrobex.Pdf.Content;
using Garrobex.Pdf.Filters;
using Garrobex.Pdf.Graphics;
using Garrobex.Pdf.Objects;

/// <summary>
/// Decodes image XObjects and inline images into <see cref="Bitmap"/>s — baseline
/// decode (§8.9.5.2,§8.9.6.4) plus /Decode, colour keys, /Mask and /SMask.
/// </summary>
public static class ImageDecoder
{
    public static DecodedImage? Decode(PdfStream stream, PdfDictionary? resources,
        IPdfResolver resolver, PdfDiagnostics? diagnostics)
    {
        // Every failure, including codec exceptions, becomes a warning and a null result.
        try
        {
            var decoded = stream.Decode(diagnostics);
            return DecodeCore(stream.Dictionary, decoded, resources, resolver, diagnostics, isSoftMask: false);
        }
        catch (Exception ex)
        {
            diagnostics?.Warn($"Image undecodable: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// An inline image's declared sample length in bytes, or -1 if the length depends on
    /// the filter chain or the image has no positive width and height.
    /// </summary>
    public static int InlineImageLength(PdfDictionary dict, PdfDictionary? resources, IPdfResolver resolver)
    {
        // With any filter, the encoded length cannot be derived from the dictionary.
        if (dict.ContainsKey(PdfName.Filter))
            return -1;
        int w = dict.GetInt("Width"), h = dict.GetInt("Height");
        // /ImageMask forces 1 bit per sample whatever /BitsPerComponent says.
        int bpc = dict.GetBool("ImageMask") ? 1 : dict.GetInt(PdfName.BitsPerComponent, 8);
        int comps = 1;
        if (!dict.GetBool("ImageMask"))
        {
            // No diagnostics are passed, so this length probe never emits warnings.
            var cs = ColorSpace.Parse(dict.GetRaw("ColorSpace"), resources, resolver, null);
            comps = cs?.Components ?? 1;   // unknown family: 1:1 samples, a generous guess
        }
        if (w <= 0 || h <= 0)
            return -1;
        // Rows are padded to whole bytes. For example, w=10, bpc=1 and comps=3 give (30+7)/8 = 4
        // bytes per row, and h=5 gives 20.
        return (w * bpc * comps + 7) / 8 * h;
    }

    public static DecodedImage? DecodeInline(PdfDictionary dict, byte[] data, PdfDictionary? resources,
        IPdfResolver resolver, PdfDiagnostics? diagnostics)
    {
        try
        {
            // The inline data is wrapped as a stream and decoded whole, once.
            var stream = new PdfStream(dict, data);
            var decoded = stream.Decode(diagnostics);
            return DecodeCore(dict, decoded, resources, resolver, diagnostics, isSoftMask: false);
        }
        catch (Exception ex)
        {
            diagnostics?.Warn($"Inline image undecodable: {ex.Message}");
            return null;
        }
    }

    /// <summary>One image, decoded per its own subtype: a stencil mask becomes an ImageMask
    /// bitmap, everything else a colour bitmap with embedded alpha, /SMask, a /Mask stencil
    /// or colour keys applied.</summary>
    private static DecodedImage? DecodeCore(PdfDictionary dict, StreamDecodeResult decoded,
        PdfDictionary? resources, IPdfResolver resolver, PdfDiagnostics? diagnostics, bool isSoftMask)
    {
        int width = dict.GetInt("Width");
        int height = dict.GetInt("Height");
        if (width <= 0 || height <= 0)
            return null;
        if ((long)width * height > 100_000_000)   // 100 Mpx: a hostile /Width*/Height that
        {                                          // would otherwise allocate gigabytes first
            diagnostics?.Warn($"Image {width}x{height} too large, skipped");
            return null;
        }

        bool imageMask = dict.GetBool("ImageMask");
        bool interpolate = dict.GetBool("Interpolate");
        int bpc = imageMask ? 1 : dict.GetInt(PdfName.BitsPerComponent, 8);
        var decodeArr = dict.GetArray("Decode")?.ToDoubleArray();

        byte[] data = decoded.Data;
        ColorSpace? cs = null;
        int comps = 1;
        byte[]? alpha = null;

        if (decoded.ImageFilter is { } filter)
        {
            if (filter.Equals(FilterPipeline.DCTDecode))
            {
                var jpeg = JpegDecoder.Decode(data);
                var fromJpeg = FromJpeg(jpeg, dict, resources, resolver, decodeArr, diagnostics);
                if (fromJpeg is null)
                    return null;
                (data, cs, comps, bpc, width, height, decodeArr) = fromJpeg.Value;
                // Adobe-marked four-component JPEGs hold inverted samples: flip the Decode
                // ranges of the first three (YCCK) or all four (CMYK) components.
                if (jpeg.Components == 4 && jpeg.HasAdobeMarker)
                    decodeArr = InvertDecode(decodeArr, comps,
                        jpeg.NeedsYccTransform ? 3 : 4);
            }
            else if (filter.Equals(FilterPipeline.JPXDecode))
            {
                // JPEG 2000 (§7.4.9): the codestream carries its own size and components;
                // the image dict's colour space is used when its component count matches.
                var pdfCs = ColorSpace.Parse(
                    dict.GetRaw("ColorSpace") ?? dict.GetRaw("CS"), resources, resolver,
                    diagnostics);
                var jpx = JpxDecoder.Decode(data, diagnostics, pdfCs?.Components);
                width = jpx.Width;
                height = jpx.Height;
                bpc = 8;
                data = jpx.Data;
                comps = jpx.Components;
                // A palette expansion yields output colours that the dict's space no longer
                // describes, so the dict space applies only to unpaletted data with a matching
                // component count.
                if (pdfCs is not null && pdfCs.Components == comps && !jpx.PaletteApplied)
                    cs = pdfCs;
                else
                {
                    if (jpx.Kind == JpxColorKind.Ycc && comps == 3)
                        YccToRgb(data);
                    cs = comps switch { 1 => ColorSpace.DeviceGray, 3 => ColorSpace.DeviceRGB, 4 => ColorSpace.DeviceCMYK, _ => null };
                    if (cs is null)   // unknown component model: first comp as gray
                    {
                        data = TakeFirstComponent(data, comps);
                        comps = 1;
                        cs = ColorSpace.DeviceGray;
                    }
                    // /Decode was written for the dict's colour space, so it is dropped whenever a
                    // device space is substituted.
                    decodeArr = null;
                }
                // Embedded alpha is taken only when /SMaskInData is positive.
                if (jpx.Alpha is not null && dict.GetInt("SMaskInData") > 0)
                    alpha = jpx.Alpha;
                // A JPEG 2000 image is never treated as a stencil, even with /ImageMask set.
                imageMask = false;
            }
            else if (filter.Equals(FilterPipeline.CCITTFaxDecode))
            {
                var p = decoded.ImageFilterParms;
                int k = p?.GetInt("K") ?? 0;
                int columns = p?.GetInt("Columns", 1728) ?? 1728;
                // A /Rows value that is missing or not positive falls back to the image height.
                int rows = p?.GetInt("Rows", height) ?? height;
                bool blackIs1 = p?.GetBool("BlackIs1") ?? false;
                bool byteAlign = p?.GetBool("EncodedByteAlign") ?? false;
                if (columns <= 0)
                    columns = 1728;
                data = CcittDecoder.Decode(data, k, columns, rows > 0 ? rows : height,
                    blackIs1, byteAlign, diagnostics);
                bpc = 1;
                // The image is read with the codec's column count, so a mismatching /Width is
                // overridden.
                if (columns != width)
                    width = columns;   // the decoder's columns replace the image dict's width
                if (!imageMask)
                {
                    cs = ColorSpace.DeviceGray;
                    comps = 1;
                }
            }
            else if (filter.Equals(FilterPipeline.JBIG2Decode))
            {
                byte[]? globals = null;
                try { globals = decoded.ImageFilterParms?.GetStream("JBIG2Globals")?.GetDecodedData(diagnostics); }
                catch (Exception ex) { diagnostics?.Warn($"JBIG2Globals unreadable: {ex.Message}"); }
                data = Jbig2Decoder.Decode(data, globals, width, height, diagnostics);
                // JBIG2 output uses 1 for black, while DeviceGray and stencil decoding take 0 as
                // black or painting, so every byte is inverted before further use.
                for (int i = 0; i < data.Length; i++)
                    data[i] = (byte)~data[i];
                bpc = 1;
                if (!imageMask)
                {
                    cs = ColorSpace.DeviceGray;
                    comps = 1;
                }
            }
        }

        // A filter's own header (JPEG, JPEG 2000, CCITT /Columns) may have replaced the size.
        if (width <= 0 || height <= 0)
            return null;
        if ((long)width * height > 100_000_000)
        {
            diagnostics?.Warn($"Image {width}x{height} too large, skipped");
            return null;
        }

        if (imageMask)
        {
            // §8.9.6.4: sample value 0 paints. A stream /Decode of [1 0] means the opposite.
            bool zeroPaints = decodeArr is not { Length: >= 1 } || decodeArr[0] == 0;
            return new DecodedImage
            {
                Bitmap = DecodeStencil(data, width, height, zeroPaints),
                IsStencil = true,
                Interpolate = interpolate,
            };
        }

        if (cs is null)
        {
            // Filter promotion (JPXDecode / CCITTFaxDecode / JBIG2Decode) sets this above;
            // otherwise resolve /ColorSpace (or inline /CS) from the image dict.
            cs = ColorSpace.Parse(dict.GetRaw("ColorSpace") ?? dict.GetRaw("CS"), resources, resolver, diagnostics);
            if (cs is null)
            {
                // A mask with no usable colour space falls back to DeviceGray silently, since its
                // samples are coverage.
                if (isSoftMask)
                {
                    // A mask's samples are coverage; DeviceGray keeps them as they are.
                    cs = ColorSpace.DeviceGray;
                }
                else
                {
                    diagnostics?.Warn("Image without a usable colour space; assuming DeviceGray");
                    cs = ColorSpace.DeviceGray;
                }
            }
            comps = cs.Components;
        }
        // Checked after codec handling, because the codecs set bpc themselves.
        if (bpc is not (1 or 2 or 4 or 8 or 16))
        {
            diagnostics?.Warn($"Image BitsPerComponent {bpc} invalid; assuming 8");
            bpc = 8;
        }

        var bmp = ToBitmap(data, width, height, bpc, comps, cs, decodeArr, diagnostics);
        // Embedded JPEG 2000 alpha is used only when it has exactly one byte per pixel. It
        // replaces /SMask and /Mask handling, because ApplyMasks sits in the else branch. Colour
        // is premultiplied, so RGB (200,100,50) at a=128 is stored as (100,50,25).
        if (alpha is { Length: var an } && an == width * height)
        {
            uint[] pixels = bmp.Pixels;
            for (int i = 0; i < pixels.Length && i < alpha.Length; i++)
            {
                uint c = pixels[i];
                uint a = alpha[i];
                if (a == 255)
                    continue;
                uint r = ((c >> 16) & 0xFF) * a / 255;
                uint g = ((c >> 8) & 0xFF) * a / 255;
                uint b = (c & 0xFF) * a / 255;
                pixels[i] = (a << 24) | (r << 16) | (g << 8) | b;
            }
        }
        else if (!isSoftMask)   // nested soft masks carry coverage, not a second layer of masking
            ApplyMasks(bmp, dict, data, width, height, bpc, comps, resources, resolver, diagnostics);

        return new DecodedImage { Bitmap = bmp, Interpolate = interpolate };
    }

    /// <summary>Swaps the Decode range of the first <paramref name="invertCount"/> components,
    /// starting from [0 1] per component when the array is missing or short.</summary>
    private static double[] InvertDecode(double[]? decode, int comps, int invertCount)
    {
        // The array is cloned so the dictionary's own array is not altered. Example with comps=4,
        // invertCount=3 and no /Decode: [1 0 1 0 1 0 0 1].
        double[] result = decode is not null && decode.Length >= comps * 2
            ? (double[])decode.Clone()
            : Enumerable.Range(0, comps).SelectMany(_ => new[] { 0d, 1d }).ToArray();
        for (int c = 0; c < Math.Min(invertCount, comps); c++)
            (result[2 * c], result[2 * c + 1]) = (result[2 * c + 1], result[2 * c]);
        return result;
    }

    private static DecodedImage Placeholder(int w, int h, uint argb, bool interpolate)
    {
        var bmp = new Bitmap(Math.Min(w, 64), Math.Min(h, 64));
        bmp.Clear(argb);
        return new DecodedImage { Bitmap = bmp, Interpolate = interpolate };
    }

    /// <summary>A decoded JPEG's samples with the colour space they are read in: the image
    /// dict's when its component count fits (or an /Indexed one over a one-component JPEG),
    /// otherwise the device space for the JPEG's own component count.</summary>
    private static (byte[] Data, ColorSpace Cs, int Comps, int Bpc, int Width, int Height, double[]? Decode)? FromJpeg(
        JpegImage jpg, PdfDictionary dict, PdfDictionary? resources, IPdfResolver resolver,
        double[]? decodeArr, PdfDiagnostics? diagnostics)
    {
        byte[] data = jpg.Data;
        int comps = jpg.Components;
        if (jpg.NeedsYccTransform)
        {
            if (comps == 3)
                YccToRgb(data, 3);
            else if (comps == 4)
                YccToRgb(data, 4);
        }
        var declared = ColorSpace.Parse(dict.GetRaw("ColorSpace"), resources, resolver, diagnostics);
        ColorSpace cs;
        if (declared is not null && declared.Components == comps)
            cs = declared;
        else if (declared is IndexedColorSpace indexed && comps == 1)
            cs = indexed;
        else
        {
            if (declared is not null)
                diagnostics?.Warn($"JPEG has {comps} components but colour space {declared.Family} has {declared.Components}; using JPEG's");
            cs = ColorSpace.ForComponents(comps);
        }
        return (data, cs, comps, 8, jpg.Width, jpg.Height, decodeArr);
    }

    /// <summary>Decodes a soft mask stream with its own dictionary into a bitmap whose
    /// samples carry the coverage.</summary>
    public static Bitmap? DecodeSoftMaskGray(PdfStream smask, PdfDictionary? resources,
        IPdfResolver resolver, PdfDiagnostics? diagnostics)
    {
        try
        {
            var result = DecodeCore(smask.Dictionary, smask.Decode(diagnostics),
                resources, resolver, diagnostics, isSoftMask: true);
            return result?.Bitmap;
        }
        catch (Exception ex)
        {
            diagnostics?.Warn($"Image /SMask unreadable: {ex.Message}");
            return null;
        }
    }

    static void MultiplyAlpha(Bitmap target, Bitmap mask, bool invert,
        bool stencilPaintIsOpaque = true)
    {
        int tw = target.Width, th = target.Height, mw = mask.Width, mh = mask.Height;
        uint[] dst = target.Pixels, m = mask.Pixels;
        bool fromAlpha = !stencilPaintIsOpaque;
        for (int y = 0; y < th; y++)
        {
            // Nearest-neighbour scaling when mask and image sizes differ: with th=100 and mh=50,
            // y=99 samples mask row 49. The long product keeps large sizes from overflowing int.
            int my = mh == th ? y : (int)((long)y * mh / th);
            for (int x = 0; x < tw; x++)
            {
                int mx = mw == tw ? x : (int)((long)x * mw / tw);
                uint mv = m[my * mw + mx];
                // For a gray soft mask, the low byte is the gray level, since R=G=B.
                int coverage = fromAlpha ? ((mv >> 24) != 0 ? 0 : 255) : (int)(mv & 0xFF);
                if (invert) coverage = 255 - coverage;
                if (coverage == 255) continue;
                uint c = dst[y * tw + x];
                // All four channels are scaled, keeping the pixels premultiplied.
                uint a = ((c >> 24) * (uint)coverage) / 255;
                uint r = ((c >> 16 & 0xFF) * (uint)coverage) / 255;
                uint g = ((c >> 8 & 0xFF) * (uint)coverage) / 255;
                uint b = ((c & 0xFF) * (uint)coverage) / 255;
                dst[y * tw + x] = (a << 24) | (r << 16) | (g << 8) | b;
            }
        }
    }

    /// <summary>JPEG YCbCr → RGB in place with the given stride; a fourth (K) byte of
    /// YCCK data is left as it is.</summary>
    internal static void YccToRgb(byte[] d, int stride)
    {
        // A trailing partial pixel is left untouched.
        for (int i = 0; i + 2 < d.Length; i += stride)
        {
            double y = d[i], cb = d[i + 1] - 128, cr = d[i + 2] - 128;
            d[i] = Clamp(y + 1.402 * cr);
            d[i + 1] = Clamp(y - 0.344136 * cb - 0.714136 * cr);
            d[i + 2] = Clamp(y + 1.772 * cb);
        }

        // Rounds to the nearest value, clamping at 0 and 255. For example, y=100 and Cr byte 148
        // give 100+28.04, which becomes 128.
        static byte Clamp(double v) => v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)(v + 0.5);
    }

    /// <summary>JPEG 2000 YCbCr → RGB in place over packed three-byte pixels.</summary>
    private static void YccToRgb(byte[] d)
    {
        for (int i = 0; i + 2 < d.Length; i += 3)
        {
            double y = d[i], cb = d[i + 1] - 128, cr = d[i + 2] - 128;
            d[i] = (byte)Math.Clamp(y + 1.402 * cr, 0d, 255d);
            d[i + 1] = (byte)Math.Clamp(y - 0.34413 * cb - 0.71414 * cr, 0d, 255d);
            d[i + 2] = (byte)Math.Clamp(y + 1.772 * cb, 0d, 255d);
        }
    }

    private static byte[] TakeFirstComponent(byte[] d, int comps)
    {
        // Integer division drops any trailing partial pixel.
        var result = new byte[d.Length / Math.Max(1, comps)];
        for (int i = 0; i < result.Length; i++)
            result[i] = d[i * comps];
        return result;
    }

    static Bitmap DecodeStencil(byte[] data, int width, int height, bool zeroPaints)
    {
        var bmp = new Bitmap(width, height);
        int rowBytes = (width + 7) / 8;
        uint[] px = bmp.Pixels;
        for (int y = 0; y < height; y++)
        {
            int rowStart = y * rowBytes;
            for (int x = 0; x < width; x++)
            {
                int i = rowStart + (x >> 3);
                // Missing data reads as the non-painting sample.
                bool bit = i < data.Length ? ((data[i] >> (7 - (x & 7))) & 1) != 0 : zeroPaints;
                bool paint = zeroPaints ? !bit : bit;
                px[y * width + x] = paint ? 0xFF000000u : 0x00000000u;
            }
        }
        return bmp;
    }

    /// <summary>Sample components → RGB. The decode map runs per component, then the
    /// image space converts the mapped components to ARGB.</summary>
    private static Bitmap ToBitmap(byte[] data, int width, int height, int bpc, int comps,
        ColorSpace cs, double[]? decode, PdfDiagnostics? diagnostics)
    {
        var bmp = new Bitmap(width, height);
        uint[] px = bmp.Pixels;
        // Rows are padded to whole bytes. For example, width 5, 3 components and 4 bpc give 60
        // bits, which is 8 bytes. Long arithmetic keeps wide images from overflowing.
        long rowBytes = ((long)width * comps * bpc + 7) / 8;
        long expected = rowBytes * height;
        if (data.Length < expected)
            diagnostics?.Warn($"Image data short: {data.Length} of {expected} bytes; missing rows left white");

        double[] dec = cs.DefaultDecode(bpc);
        // A /Decode equal to the space's default counts as absent, so the fast paths still apply.
        bool hasDecode = decode is not null && decode.Length >= comps * 2
            && !decode.SequenceEqual(dec);
        // For example, bpc 4 gives maxV 15, so sample 15 maps to the top of the decode range.
        double maxV = bpc == 16 ? 65535 : (1 << bpc) - 1;

        // Fast paths for the overwhelmingly common layouts (8 bpc DeviceRGB/DeviceGray/
        // DeviceCMYK without /Decode inversion).
        if (bpc == 8 && !hasDecode)
        {
            if (cs is DeviceRgbColorSpace && comps == 3)
            {
                for (int y = 0; y < height; y++)
                {
                    long row = y * rowBytes;
                    // Once a row is incomplete, that row and all after it are filled white.
                    if (row + comps * width > data.Length)
                    {
                        FillWhite(px, y * width, (height - y) * width);
                        break;
                    }
                    int o = y * width;
                    for (int x = 0; x < width; x++)
                    {
                        int i = (int)row + x * 3;
                        px[o + x] = 0xFF000000u | ((uint)data[i] << 16) | ((uint)data[i + 1] << 8) | data[i + 2];
                    }
                }
                return bmp;
            }
            if (cs is DeviceGrayColorSpace && comps == 1)
            {
                for (int y = 0; y < height; y++)
                {
                    long row = y * rowBytes;
                    if (row + width > data.Length)
                        { FillWhite(px, y * width, (height - y) * width); break; }
                    int o = y * width;
                    for (int x = 0; x < width; x++)
                    {
                        uint g = data[row + x];
                        px[o + x] = 0xFF000000u | (g << 16) | (g << 8) | g;
                    }
                }
                return bmp;
            }
            if (cs is DeviceCmykColorSpace && comps == 4)
            {
                for (int y = 0; y < height; y++)
                {
                    long row = y * rowBytes;
                    if (row + comps * width > data.Length)
                    {
                        FillWhite(px, y * width, (height - y) * width);
                        break;
                    }
                    int o = y * width;
                    for (int x = 0; x < width; x++)
                    {
                        int i = (int)row + x * 4;
                        // Naive subtractive CMYK→RGB: r=(255-C)*(255-K)/255 etc.
                        uint k = (uint)(255 - data[i + 3]);
                        px[o + x] = 0xFF000000u
                            | (((uint)(255 - data[i]) * k / 255) << 16)
                            | (((uint)(255 - data[i + 1]) * k / 255) << 8)
                            | (uint)(255 - data[i + 2]) * k / 255;
                    }
                }
                return bmp;
            }
        }

        // One-component samples (Indexed / Gray / Separation at 1–8 bpc): build one
        // lookup table over all sample values and index it per pixel.
        if (comps == 1 && bpc <= 8)
        {
            // For example, bpc 2 with range [0 1] builds 4 entries for the values 0, 1/3, 2/3 and
            // 1.
            int size = 1 << bpc;
            var lut = new uint[size];
            var single = new double[1];
            double dMin = hasDecode ? decode![0] : dec[0];
            double dMax = hasDecode ? decode![1] : dec[1];
            for (int v = 0; v < size; v++)
            {
                // Mapped value, then the space's own ARGB conversion (a palette lookup
                // for Indexed).
                single[0] = dMin + v * (dMax - dMin) / maxV;
                // For Indexed, the mapped value is rounded to a palette index.
                lut[v] = cs is IndexedColorSpace indexed
                    ? indexed.LookupArgb((int)Math.Round(single[0]))
                    : cs.ToArgb(single);
            }
            // Row-by-row: from the first row whose bytes are missing on, the rest is
            // filled white.
            var bitsOnly = new BitReader(data);
            for (int y = 0; y < height; y++)
            {
                long rowOffset = y * rowBytes;
                if (rowOffset + rowBytes > data.Length)
                {
                    FillWhite(px, y * width, (height - y) * width);
                    break;
                }
                bitsOnly.Seek(rowOffset * 8);
                int o = y * width;
                for (int x = 0; x < width; x++)
                    px[o + x] = lut[bitsOnly.Read(bpc)];
            }
            return bmp;
        }

        var dedupe = new Dictionary<ulong, uint>();   // pixel memo keyed by packed samples
        var comp = new double[comps];
        var map = hasDecode ? decode! : dec;
        var bits = new BitReader(data);
        for (int y = 0; y < height; y++)
        {
            long rowOffset = y * rowBytes;
            if (rowOffset + rowBytes > data.Length)
            {
                FillWhite(px, y * width, (height - y) * width);
                break;
            }
            bits.Seek(rowOffset * 8);
            int o = y * width;
            for (int x = 0; x < width; x++)
            {
                ulong key = 0;
                bool packable = comps * bpc <= 64;
                for (int c = 0; c < comps; c++)
                {
                    int s = bits.Read(bpc);
                    if (packable) key = (key << bpc) | (uint)s;
                    comp[c] = map[2 * c] + s * (map[2 * c + 1] - map[2 * c]) / maxV;
                }
                if (packable && dedupe.TryGetValue(key, out uint cached))
                    px[o + x] = cached;
                else
                {
                    cached = cs.ToArgb(comp);
                    // Samples are packed into the key only when comps*bpc fits in 64 bits (3x16=48
                    // does, 5x16=80 does not), so distinct colours never share a key. The memo
                    // stops growing at 65536 entries; after that, unseen colours are converted on
                    // every pixel.
                    if (packable && dedupe.Count < 65536) dedupe[key] = cached;
                    px[o + x] = cached;
                }
            }
        }
        return bmp;
    }

    /// <summary>Fills a run of pixels with opaque white (0xFFFFFFFF), clipped to the
    /// buffer.</summary>
    static void FillWhite(uint[] px, int start, int count)
    {
        // Clipping keeps a count running past the buffer from throwing.
        int end = Math.Min(px.Length, start + count);
        for (int i = start; i < end; i++) px[i] = 0xFFFFFFFF;
    }

    static void ApplyMasks(Bitmap bitmap, PdfDictionary dict, byte[] samples,
        int width, int height, int bpc, int comps, PdfDictionary? resources,
        IPdfResolver resolver, PdfDiagnostics? diagnostics)
    {
        // An /SMask takes precedence over /Mask.
        if (dict.GetStream("SMask") is { } smask)
        {
            var smaskMap = DecodeSoftMaskGray(smask, resources, resolver, diagnostics);
            if (smaskMap is not null)
                MultiplyAlpha(bitmap, smaskMap, invert: false);
            // Returns even when the soft mask fails to decode, so /Mask is never consulted once
            // /SMask exists.
            return;
        }

        // /Mask is either a stencil mask stream or a colour-key range array.
        var mask = dict.Get("Mask");
        if (mask is PdfStream maskStream)
        {
            try
            {
                var result = DecodeCore(maskStream.Dictionary, maskStream.Decode(diagnostics),
                    resources, resolver, diagnostics, isSoftMask: true);
                // The mask is decoded with isSoftMask set so that it is not masked in turn. Only a
                // stencil result is applied.
                if (result is { IsStencil: true })
                    MultiplyAlpha(bitmap, result.Bitmap, invert: true, stencilPaintIsOpaque: false);
            }
            catch (Exception ex)
            {
                diagnostics?.Warn($"Image /Mask unreadable: {ex.Message}");
            }
            return;
        }
        // Colour-key ranges compare raw integer samples before /Decode mapping. An array shorter
        // than two entries per component is ignored.
        if (mask is PdfArray colorKey && colorKey.Count >= comps * 2 && bpc <= 16)
        {
            // §8.9.6.4 colour key masking: a pixel whose raw integer components all fall
            // inside their ranges is fully masked.
            int[] lows = new int[comps], highs = new int[comps];
            for (int c = 0; c < comps; c++)
            {
                lows[c] = colorKey.GetInt(2 * c);
                highs[c] = colorKey.GetInt(2 * c + 1);
            }
            long rowBytes = ((long)width * comps * bpc + 7) / 8;
            var bits = new BitReader(samples);
            uint[] dst = bitmap.Pixels;
            for (int y = 0; y < height; y++)
            {
                // Stops at the first incomplete row, so the rows after it stay unmasked.
                if ((y + 1) * rowBytes > samples.Length) break;
                bits.Seek(y * rowBytes * 8L);
                for (int x = 0; x < width; x++)
                {
                    bool masked = true;
                    for (int c = 0; c < comps; c++)
                    {
                        int s = bits.Read(bpc);
                        if (s < lows[c] || s > highs[c]) masked = false;
                    }
                    // Zero is transparent, which in premultiplied ARGB also means zero colour.
                    if (masked) dst[y * width + x] = 0;
                }
            }
        }
    }

    struct BitReader
    {
        readonly byte[] _d;
        long _bit;

        public BitReader(byte[] d) { _d = d; _bit = 0; }

        /// <summary>Position the reader at an absolute bit offset (rows are byte-aligned).</summary>
        public void Seek(long bit) => _bit = bit;

        public int Read(int bits)
        {
            // 8/16-bit samples are the common cases — byte loads, no per-bit loop.
            if (bits == 8)
            {
                long b = _bit >> 3;
                _bit += 8;
                // Reads past the end return 0 instead of throwing.
                return b < _d.Length ? _d[b] : 0;
            }
            if (bits == 16)
            {
                long b = _bit >> 3;
                _bit += 16;
                // 16-bit samples are big-endian.
                return b + 1 < _d.Length ? (_d[b] << 8) | _d[b + 1] : 0;
            }
            int v = 0;
            for (int i = 0; i < bits; i++)
            {
                long byteIdx = _bit >> 3;
                // Sub-byte samples are read MSB first.
                int bit = byteIdx < _d.Length ? (_d[byteIdx] >> (7 - (int)(_bit & 7))) & 1 : 0;
                v = (v << 1) | bit;
                _bit++;
            }
            return v;
        }
    }
}
