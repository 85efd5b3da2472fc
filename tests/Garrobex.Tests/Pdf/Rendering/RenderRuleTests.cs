/*
 * Renders one-page PDFs at scale 1 and reads single pixels to check blend modes, soft masks,
 * transparency groups, explicit image masks, clipping rules and annotation appearances. Pixel
 * loads the bytes, renders page 0 and flips y against the 100 pt page height, so every case is
 * written in page coordinates.
 */
using Garrobex.Pdf.Rendering;

namespace Garrobex.Tests.Pdf.Rendering;

/// <summary>The rules page rendering rests on: blend modes, soft masks and groups, clipping, annotation appearances.</summary>
public class RenderRuleTests
{
    private static int Pixel(byte[] pdf, double x, double y)
    {
        var bmp = PageRenderer.Render(TestPdf.Load(pdf).Pages[0], 1);
        return bmp.Rgb((int)x, (int)(100 - y));
    }

    /// <summary>
    /// Worked cases: yellow multiplied by cyan keeps only green, and white minus red is cyan under
    /// Difference. Darken takes the lower value in each channel, and Hue over a grey backdrop keeps
    /// the backdrop's zero saturation, which gives grey.
    /// </summary>
    [Theory]
    [InlineData("Normal", 0xFFFF00, 0x00FFFF, 0x00FFFF)]
    [InlineData("Multiply", 0xFFFF00, 0x00FFFF, 0x00FF00)]
    [InlineData("Screen", 0xFF0000, 0x0000FF, 0xFF00FF)]
    [InlineData("Difference", 0xFFFFFF, 0xFF0000, 0x00FFFF)]
    [InlineData("Darken", 0x808080, 0xFF0000, 0x800000)]
    [InlineData("Hue", 0x808080, 0xFF0000, 0x808080)]
    public void Blend_mode_from_the_ExtGState_combines_source_and_backdrop(string mode, int backdrop, int source, int expected)
    {
        // Turns 0xRRGGBB into an rg operator with each channel divided by 255.
        static string Rg(int c) => $"{(c >> 16) / 255.0} {(c >> 8 & 0xFF) / 255.0} {(c & 0xFF) / 255.0} rg";
        // The backdrop fills the page, then the ExtGState with the blend mode is set and the
        // source fills the page again.
        var pdf = TestPdf.Page($"{Rg(backdrop)} 0 0 200 100 re f /B gs {Rg(source)} 0 0 200 100 re f",
            $"<< /ExtGState << /B << /BM /{mode} >> >> >>");

        Assert.True(TestPdf.Near(expected, Pixel(pdf, 100, 50), 2), $"{Pixel(pdf, 100, 50):X6}");
    }

    /// <summary>
    /// Form XObject covering the whole page with a DeviceRGB transparency group, used both as the
    /// mask source and as the painted group.
    /// </summary>
    private const string Group = "/Type /XObject /Subtype /Form /BBox [0 0 200 100] /Group << /S /Transparency /CS /DeviceRGB >>";

    [Theory]
    [InlineData("/SM gs 1 0 0 rg 0 0 200 100 re f", "/S /Luminosity", 0xFF0000, 0xFFFFFF)]  // white left half lets red through
    [InlineData("/SM gs 1 0 0 rg 0 0 200 100 re f", "/S /Alpha", 0xFF0000, 0xFFFFFF)]       // the painted left half lets red through
    [InlineData("/Half gs /Fm Do", "", 0xFF8080, 0xFF8080)]  // the group is composited once, at half alpha
    public void Soft_masks_and_transparency_groups(string content, string maskType, int left, int right)
    {
        // Object 5 paints white over the left half only and serves as the soft mask group.
        // Luminosity takes its brightness and Alpha its coverage, and either way the left half is
        // masked in and the right half masked out. Object 6 fills red twice; the expected 0xFF8080
        // is red at one half over white, which the double fill reaches only if the group is
        // composited as a whole.
        var pdf = TestPdf.Page(content,
            $"<< /ExtGState << /SM << /SMask << /Type /Mask {maskType} /G 5 0 R >> >> /Half << /ca 0.5 >> >> /XObject << /Fm 6 0 R >> >>",
            more:
            [
                TestPdf.Stream("1 g 0 0 100 100 re f", Group),
                TestPdf.Stream("1 0 0 rg 0 0 200 100 re f 0 0 200 100 re f", Group),
            ]);

        Assert.True(TestPdf.Near(left, Pixel(pdf, 50, 50), 3), $"left {Pixel(pdf, 50, 50):X6}");
        Assert.True(TestPdf.Near(right, Pixel(pdf, 175, 50), 3), $"right {Pixel(pdf, 175, 50):X6}");
    }

    [Fact]
    public void Explicit_image_mask_paints_where_its_samples_are_0()
    {
        // A 2×1 red image whose /Mask has samples 0 1: the left half is painted, the right left as it was.
        var pdf = TestPdf.Page("q 200 0 0 100 0 0 cm /Im Do Q", "<< /XObject << /Im 5 0 R >> >>", more:
        [
            TestPdf.Stream("FF0000FF0000>", "/Type /XObject /Subtype /Image /Width 2 /Height 1 /ColorSpace /DeviceRGB " +
                "/BitsPerComponent 8 /Filter /ASCIIHexDecode /Mask 6 0 R"),
            TestPdf.Stream("40>", "/Type /XObject /Subtype /Image /Width 2 /Height 1 /ImageMask true /Filter /ASCIIHexDecode"),
        ]);

        Assert.Equal(0xFF0000, Pixel(pdf, 50, 50));
        Assert.Equal(0xFFFFFF, Pixel(pdf, 150, 50));
    }

    /// <summary>
    /// Tr 7 adds the glyph outline of the large l to the clip without painting it; the expected
    /// colours place (80, 50) inside that outline and (10, 10) outside it.
    /// </summary>
    [Theory]
    [InlineData("0 0 200 100 re 50 25 100 50 re W* n 1 0 0 rg 0 0 200 100 re f", 0xFF0000, 0xFFFFFF)] // even-odd: hole in the middle
    [InlineData("0 0 200 100 re 50 25 100 50 re W n 1 0 0 rg 0 0 200 100 re f", 0xFF0000, 0xFF0000)]  // non-zero: no hole
    [InlineData("q 0 0 10 10 re W n Q 1 0 0 rg 0 0 200 100 re f", 0xFF0000, 0xFF0000)]                 // Q drops the clip
    [InlineData("BT /F1 200 Tf 7 Tr 48 -40 Td (l) Tj ET 1 0 0 rg 0 0 200 100 re f", 0xFFFFFF, 0xFF0000)] // text clip (Tr 7)
    public void Clipping_limits_painting(string content, int edge, int centre)
    {
        var pdf = TestPdf.Page(content, "<< /Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> >> >>");

        // In the even-odd case (10, 10) lies in the outer ring and (80, 50) in the inner
        // rectangle, which becomes a hole.
        Assert.Equal(edge, Pixel(pdf, 10, 10));
        Assert.Equal(centre, Pixel(pdf, 80, 50));
    }

    [Theory]
    [InlineData("/F 4", 0xFF0000)]
    [InlineData("/F 2", 0xFFFFFF)]   // Hidden
    [InlineData("/F 32", 0xFFFFFF)]  // NoView
    public void Annotation_appearance_fills_its_rect_unless_hidden(string flags, int inside)
    {
        // The 10 x 10 appearance BBox is mapped onto the 100 x 20 Rect, so the red fill covers the
        // whole rect. /F 4 sets Print only, while flags 2 and 32 keep it out of the view.
        var pdf = TestPdf.Page("", pageExtra: "/Annots [5 0 R]", more:
        [
            $"<< /Type /Annot /Subtype /Square /Rect [50 20 150 40] {flags} /AP << /N 6 0 R >> >>",
            TestPdf.Stream("1 0 0 rg 0 0 10 10 re f", "/Type /XObject /Subtype /Form /BBox [0 0 10 10]"),
        ]);

        Assert.Equal(inside, Pixel(pdf, 52, 22));
        Assert.Equal(inside, Pixel(pdf, 147, 37));
        // Both probes are just outside the rect, one to the left and one above.
        Assert.Equal(0xFFFFFF, Pixel(pdf, 45, 30));
        Assert.Equal(0xFFFFFF, Pixel(pdf, 100, 45));
    }
}
