/*
 * Turns raw image bytes into a PDF image XObject and adds it to the document. JPEG data is
 * embedded unchanged under DCTDecode, with size and color space read from its header. Anything
 * else, including a JPEG whose header cannot be read, is decoded as PNG or BMP and stored as
 * Flate-compressed RGB. A separate grayscale soft-mask object is added when any alpha value is
 * below 255. Null is returned for input shorter than four bytes, a JPEG with a non-positive size,
 * or data that no reader accepts.
 */
using System.IO.Compression;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Filters;
using Garrobex.Pdf.Objects;
namespace Garrobex.Pdf.Images;
public static class ImageEmbedder
{
    public sealed record Embedded(PdfObject XObject, int Width, int Height, bool HasTransparency);

    public static Embedded? Embed(PdfDocument doc, byte[] data)
    {
        // The length check also keeps the JPEG marker test on data[0] and data[1] in range.
        if (data.Length < 4)
            return null;

        PdfDictionary d = new(doc);
        d.Set(PdfName.Type, "XObject");
        d.Set(PdfName.Subtype, "Image");
        // Set once here because both the JPEG and the decoded-pixel paths use 8-bit samples.
        d.Set(new PdfName("BitsPerComponent"), 8);
        if (data[0] == 0xFF && data[1] == 0xD8) // JPEG → DCTDecode passthrough
        {
            (int w, int h, int ncomp, int transform)? ji = JpegDecoder.ReadInfo(data);
            // A null header result does not fail; it falls through to PNG/BMP decoding.
            if (ji is { } info)
            {
                (int w, int h, int ncomp, int transform) = info;
                if (w <= 0 || h <= 0)
                    return null;
                d.Set(new PdfName("Width"), w);
                d.Set(new PdfName("Height"), h);
                // One component maps to gray and four to CMYK; any other count is treated as RGB.
                d.Set(new PdfName("ColorSpace"), ncomp == 1 ? "DeviceGray" : ncomp == 4 ? "DeviceCMYK" : "DeviceRGB");
                d.Set(PdfName.Filter, "DCTDecode");
                // Adobe-marked CMYK JPEGs store inverted samples.
                if (ncomp == 4 && transform >= 0)
                    d.Set(new PdfName("Decode"), new PdfArray(1, 0, 1, 0, 1, 0, 1, 0));
                // The JPEG path carries no alpha channel, so transparency is always reported
                // false.
                return new(doc.AddObject(new PdfStream(d, data)), w, h, false);
            }
        }

        PngReader.Image? img = PngReader.IsPng(data) ? PngReader.Decode(data) : BmpReader.Decode(data);
        if (img is null)
            return null;
        d.Set(new PdfName("Width"), img.Width);
        d.Set(new PdfName("Height"), img.Height);
        d.Set(new PdfName("ColorSpace"), "DeviceRGB");
        d.Set(PdfName.Filter, "FlateDecode");
        bool tr = false;
        byte[]? alpha = img.Alpha;
        // A fully opaque alpha channel (all 255) adds no SMask, so no extra object is written.
        if (alpha is not null && alpha.Any(a => a != 255))
        {
            PdfDictionary smd = new(doc);
            smd.Set(PdfName.Type, "XObject");
            smd.Set(PdfName.Subtype, "Image");
            smd.Set(new PdfName("Width"), img.Width);
            smd.Set(new PdfName("Height"), img.Height);
            smd.Set(new PdfName("ColorSpace"), "DeviceGray");
            smd.Set(new PdfName("BitsPerComponent"), 8);
            smd.Set(PdfName.Filter, "FlateDecode");
            // The mask is added as its own object, and the image dictionary refers to it.
            d.Set(new PdfName("SMask"), doc.AddObject(new PdfStream(smd, FlateFilter.Encode(alpha, CompressionLevel.Optimal))));
            tr = true;
        }

        return new Embedded(doc.AddObject(new PdfStream(d, FlateFilter.Encode(img.Rgb, CompressionLevel.Optimal))), img.Width, img.Height, tr);
    }
}
