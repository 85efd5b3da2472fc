using Garrobex.Pdf.Graphics;
using Garrobex.Pdf.Images;
using Garrobex.Pdf.Rendering;

namespace Garrobex.Tests.Pdf.Rendering;

/// <summary>Viewing pages and saving them as pictures: PageRenderer.Render as the viewer, thumbnails and export call it.</summary>
public class PageRenderTests
{
    private const string Helvetica = "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>";

    /// <summary>A 200 x 100 pt page with a fill, a stroke, a clip, a colour image, a shading, a form XObject and text.</summary>
    private static byte[] DrawingPage(int rotate = 0) => TestPdf.Page(
        """
        1 0 0 rg 10 10 40 30 re f
        0 0 1 RG 4 w 10 70 m 50 70 l S
        q 60 10 30 30 re W n 0 1 0 rg 0 0 200 100 re f Q
        q 20 0 0 20 100 10 cm /Im1 Do Q
        q 130 10 60 30 re W n /Sh1 sh Q
        /Fm1 Do
        0 g BT /F1 24 Tf 100 60 Td (H) Tj ET
        """,
        $"<< /Font << /F1 {Helvetica} >> /XObject << /Im1 5 0 R /Fm1 6 0 R >> /Shading << /Sh1 << /ShadingType 2 " +
        "/ColorSpace /DeviceGray /Coords [130 0 190 0] /Function << /FunctionType 2 /Domain [0 1] /C0 [0] /C1 [1] /N 1 >> " +
        "/Extend [true true] >> >> >>",
        pageExtra: $"/Rotate {rotate}",
        more:
        [
            TestPdf.Stream("FF00000000FF>", "/Type /XObject /Subtype /Image /Width 2 /Height 1 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /ASCIIHexDecode"),
            TestPdf.Stream("1 1 0 rg 0 0 30 30 re f", "/Type /XObject /Subtype /Form /BBox [0 0 20 20] /Matrix [1 0 0 1 60 60]"),
        ]);

    [Theory]
    [InlineData(1.0, 0)]
    [InlineData(2.0, 0)]
    [InlineData(1.0, 90)]
    public void View_page_draws_each_kind_of_content_where_it_belongs(double scale, int rotate)
    {
        var doc = TestPdf.Load(DrawingPage(rotate));
        var bmp = PageRenderer.Render(doc.Pages[0], scale);

        // /Rotate 90 swaps width and height.
        Assert.Equal(rotate == 90 ? (100 * scale, 200 * scale) : (200 * scale, 100 * scale), (bmp.Width, bmp.Height));
        // Page point → device pixel (y down; /Rotate 90 turns the page clockwise).
        int At(double x, double y) => rotate == 90
            ? bmp.Rgb((int)(y * scale), (int)(x * scale))
            : bmp.Rgb((int)(x * scale), (int)((100 - y) * scale));

        Assert.Equal(0xFF0000, At(30, 25));      // filled path
        Assert.Equal(0x0000FF, At(30, 70));      // stroked path
        Assert.Equal(0x00FF00, At(75, 25));      // inside the clip
        Assert.Equal(0xFFFFFF, At(55, 25));      // outside the clip: background
        // The 2×1 image is scaled to 20×20 at x 100, so its left sample covers 100..110 and its
        // right 110..120.
        Assert.Equal(0xFF0000, At(105, 20));     // image, left sample
        Assert.Equal(0x0000FF, At(115, 20));     // image, right sample
        // The shading runs from black at x 130 to white at x 190; only the blue byte is checked.
        Assert.True((At(135, 25) & 0xFF) < 64 && (At(185, 25) & 0xFF) > 192); // axial shading black → white
        // The form's /Matrix moves it to 60, 60 and its 20-point /BBox cuts the 30-point fill to
        // 60..80.
        Assert.Equal(0xFFFF00, At(70, 70));      // form XObject under its /Matrix
        Assert.Equal(0xFFFFFF, At(85, 70));      // cut off by the form's /BBox
        Assert.Equal(0xFFFFFF, At(195, 95));
        // The glyph paints dark pixels inside its box and nothing beside it.
        bool dark = false;
        // Scans the glyph box of the 24-point H at 100, 60 in half-point steps for a pixel within
        // 64 of black.
        for (double x = 100; x < 120; x += 0.5)
            for (double y = 61; y < 77; y += 0.5)
                dark |= TestPdf.Near(At(x, y), 0x000000, 64);
        Assert.True(dark);
        Assert.Equal(0xFFFFFF, At(150, 70));
    }

    [Fact]
    public void Thumbnail_png_decodes_to_the_rendered_pixels()
    {
        var doc = TestPdf.Load(DrawingPage());
        // A quarter of 200×100 points gives a 50×25 image.
        var thumb = PageRenderer.Render(doc.Pages[0], 0.25);
        var png = PngReader.Decode(thumb.ToPng());

        Assert.NotNull(png);
        Assert.Equal((50, 25), (png.Width, png.Height));
        for (int i = 0; i < thumb.Pixels.Length; i++)
        {
            // Rendered pixels are premultiplied ARGB and the PNG holds straight colour, so they
            // are compared after unpremultiplying; a missing alpha array means opaque.
            uint p = ColorUtil.Unpremultiply(thumb.Pixels[i]);
            Assert.Equal(((byte)(p >> 16), (byte)(p >> 8), (byte)p), (png.Rgb[3 * i], png.Rgb[3 * i + 1], png.Rgb[3 * i + 2]));
            Assert.Equal((byte)(p >> 24), png.Alpha?[i] ?? 255);
        }
    }
}
