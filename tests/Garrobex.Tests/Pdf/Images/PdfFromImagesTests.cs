using Garrobex.Pdf.Document;
using Garrobex.Pdf.Rendering;
using Garrobex.Pdf.Writing;

namespace Garrobex.Tests.Pdf.Images;

/// <summary>Create a PDF from pictures, as the scan / "from pictures" dialog does:
/// PdfFromImages.Build, PdfWriter.Save, then the file opened and rendered.</summary>
public class PdfFromImagesTests
{
    // 8×8 pictures of four 4×4 squares in these colours (top left, top right, bottom left, bottom right).
    private static readonly byte[][] Squares = [[200, 30, 30], [30, 160, 60], [20, 40, 220], [250, 210, 0]];

    /// <summary>
    /// Maps a pixel of the 8×8 picture to its 4×4 square 0..3; for example (5, 2) is square 1.
    /// </summary>
    private static int Square(int x, int y) => x / 4 + 2 * (y / 4);

    /// <summary>
    /// Colour type 6 at 8 bits; square 3 is fully transparent (alpha 0), the others opaque.
    /// </summary>
    private static byte[] RgbaPng() => TestPictures.Png(8, 8, 6, 8, Enumerable.Range(0, 64)
        .SelectMany(i => Square(i % 8, i / 8) is var s && s == 3 ? new[] { 0, 0, 0, 0 } : [.. Squares[s].Select(b => (int)b), 255])
        .ToArray());

    /// <summary>
    /// Colour type 3 at 2 bits: each pixel's square number indexes a four-entry palette of the
    /// square colours.
    /// </summary>
    private static byte[] PalettePng() => TestPictures.Png(8, 8, 3, 2,
        Enumerable.Range(0, 64).Select(i => Square(i % 8, i / 8)).ToArray(), plte: [.. Squares.SelectMany(c => c)]);

    private static byte[] Bmp() => TestPictures.Bmp(8, 8, [.. Enumerable.Range(0, 64).SelectMany(i => Squares[Square(i % 8, i / 8)])]);

    [Fact]
    public void Build_FromPngWithAlphaPalettePngAndBmp_RendersEachPicture()
    {
        var pictures = new List<(string, byte[])>
        {
            ("alpha.png", RgbaPng()), ("palette.png", PalettePng()), ("notes.txt", "not a picture"u8.ToArray()), ("scan.bmp", Bmp()),
        };
        // A unique temp file, so runs do not collide; the finally block deletes it.
        string path = Path.Combine(Path.GetTempPath(), $"pictures-{Guid.NewGuid():N}.pdf");
        try
        {
            // At 72 DPI one pixel is one point, so every 8×8 picture gives an 8×8-point page.
            PdfWriter.Save(PdfFromImages.Build(pictures, new ImportOptions { Dpi = 72 }, out var skipped), path);
            var doc = PdfDocument.Load(path);

            Assert.Equal(["notes.txt"], skipped);
            Assert.Equal(3, doc.Pages.Count);
            for (int p = 0; p < 3; p++)
            {
                Assert.Equal((8d, 8d), (doc.Pages[p].MediaBox.Width, doc.Pages[p].MediaBox.Height));
                var bmp = PageRenderer.Render(doc.Pages[p], 4);
                for (int s = 0; s < 4; s++)
                {
                    // centre of square s, 16×16 device pixels each
                    uint px = bmp.Pixels[(s / 2 * 16 + 8) * bmp.Width + s % 2 * 16 + 8];
                    byte[] want = p == 0 && s == 3 ? [255, 255, 255] : Squares[s];   // transparent: the white page shows
                    Assert.Equal(want, new[] { (byte)(px >> 16), (byte)(px >> 8), (byte)px });
                }
            }
        }
        finally { File.Delete(path); }
    }

    /// <summary>Page sizes per PageFit: the picture's own size at the DPI, a fixed paper size
    /// (turned for a landscape picture), or the first page's size.</summary>
    [Theory]
    [InlineData(PageFit.AutoScreen, 144, 72, 36, 72)]
    [InlineData(PageFit.A4, 841.89, 595.28, 595.28, 841.89)]
    [InlineData(PageFit.Letter, 792, 612, 612, 792)]
    [InlineData(PageFit.FirstPicture, 144, 72, 144, 72)]
    public void Build_SizesPagesByPageFit(PageFit fit, double w1, double h1, double w2, double h2)
    {
        // a 16×8 (landscape) picture, then a 4×8 (portrait) one, at 8 DPI
        var first = TestPictures.Bmp(16, 8, new byte[16 * 8 * 3]);
        var second = TestPictures.Bmp(4, 8, new byte[4 * 8 * 3]);

        // At 8 DPI a pixel is 9 points: the 16×8 picture gives 144×72 and the 4×8 one 36×72.
        var doc = PdfFromImages.Build([("a.bmp", first), ("b.bmp", second)], new ImportOptions { Dpi = 8, Fit = fit }, out _);

        Assert.Equal((w1, h1), (doc.Pages[0].MediaBox.Width, doc.Pages[0].MediaBox.Height), Tolerance);
        Assert.Equal((w2, h2), (doc.Pages[1].MediaBox.Width, doc.Pages[1].MediaBox.Height), Tolerance);
    }

    /// <summary>
    /// A4 sizes in points are not whole numbers, so sizes are compared to within 0.01.
    /// </summary>
    private static readonly IEqualityComparer<(double, double)> Tolerance =
        EqualityComparer<(double, double)>.Create((a, b) => Math.Abs(a.Item1 - b.Item1) < 0.01 && Math.Abs(a.Item2 - b.Item2) < 0.01);
}
