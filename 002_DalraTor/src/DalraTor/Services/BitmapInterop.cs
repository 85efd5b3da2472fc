using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Media.Imaging;
using Garrobex.Pdf.Graphics;

namespace DalraTor.Services;

/// <summary>Cross-API pixel formats: Garrobex.Pdf keeps premultiplied BGRA pixels, and WinUI
/// WriteableBitmaps are exactly that too, so the bridge between them is a single copy.</summary>
public static class BitmapInterop
{
    public static WriteableBitmap ToWriteableBitmap(Bitmap bmp)
    {
        var wb = new WriteableBitmap(bmp.Width, bmp.Height);
        using (var stream = wb.PixelBuffer.AsStream())
        {
            // Reinterprets the uint pixels as bytes in memory order. On little-endian Windows,
            // 0xAARRGGBB lands as B, G, R, A. The byte count is Width*Height*4, which matches a
            // buffer of the same size.
            stream.Write(MemoryMarshal.AsBytes(bmp.Pixels.AsSpan()));
        }
        // Without this the UI keeps showing the old contents.
        wb.Invalidate();
        return wb;
    }

    /// <summary>Straight-alpha PNG bytes, decoded by <see cref="Garrobex.Pdf.Images.PngReader"/>, into our
    /// premultiplied ARGB pixels.</summary>
    public static Bitmap? FromPng(byte[] png)
    {
        var decoded = Garrobex.Pdf.Images.PngReader.Decode(png);
        if (decoded is null) return null;
        var bmp = new Bitmap(decoded.Width, decoded.Height);
        for (int i = 0; i < decoded.Width * decoded.Height; i++)
        {
            int a = decoded.Alpha is null ? 255 : decoded.Alpha[i];
            // Rgb holds 3 bytes per pixel, so pixel i starts at i*3. With no alpha channel every
            // pixel is opaque (255).
            uint argb = ((uint)a << 24) | ((uint)decoded.Rgb[i * 3] << 16) | ((uint)decoded.Rgb[i * 3 + 1] << 8) | decoded.Rgb[i * 3 + 2];
            // The PNG alpha is straight, so the colour is scaled by alpha here to match the
            // premultiplied pixels.
            bmp.Pixels[i] = Garrobex.Pdf.Graphics.ColorUtil.Premultiply(argb);
        }
        return bmp;
    }

    /// <summary>For the signature-capture preview.</summary>
    public static WriteableBitmap? PreviewOf(byte[] png)
    {
        var bmp = FromPng(png);
        return bmp is null ? null : ToWriteableBitmap(bmp);
    }
}
