/*
 * Builds PNGs from seeded random samples with TestPictures.Png and checks that PngReader.Decode
 * gives the expected 8-bit RGB and alpha for every pixel. Expected values are recomputed per pixel
 * from the samples, the palette and tRNS. A second test expects null for truncated, non-PNG or
 * invalid-combination files.
 */
using Garrobex.Pdf.Images;

namespace Garrobex.Tests.Pdf.Images;

public class PngReaderTests
{
    /// <summary>Every colour type and bit depth, with all five row filters, plain and Adam7
    /// interlaced (13×11 leaves some passes short), with and without tRNS.</summary>
    [Theory]
    [InlineData(0, 1, false, false)]
    [InlineData(0, 2, true, false)]
    [InlineData(0, 4, false, true)]
    [InlineData(0, 8, true, true)]
    [InlineData(0, 16, true, false)]
    [InlineData(2, 8, true, true)]
    [InlineData(2, 16, false, false)]
    [InlineData(3, 1, true, true)]
    [InlineData(3, 2, false, false)]
    [InlineData(3, 4, true, true)]
    [InlineData(3, 8, false, true)]
    [InlineData(4, 8, true, false)]
    [InlineData(4, 16, false, false)]
    [InlineData(6, 8, false, false)]
    [InlineData(6, 16, true, false)]
    public void Decode_GivesRgbAndAlphaOfEveryLayout(int colourType, int depth, bool interlace, bool withTrns)
    {
        const int w = 13, h = 11;
        // max is the largest sample at this depth, for example 15 at 4 bits; ch is the sample
        // count per pixel.
        int ch = TestPictures.Channels(colourType), max = (1 << depth) - 1;
        // The seed comes from the parameters, so each row decodes the same samples on every run.
        var rnd = new Random(colourType * 100 + depth);
        int[] samples = Enumerable.Range(0, w * h * ch).Select(_ => rnd.Next(max + 1)).ToArray();
        byte[]? plte = colourType == 3 ? Enumerable.Range(0, 3 * (max + 1)).Select(_ => (byte)rnd.Next(256)).ToArray() : null;
        byte[]? trns = !withTrns ? null : colourType switch
        {
            3 => Enumerable.Range(0, (max + 2) / 2).Select(_ => (byte)rnd.Next(256)).ToArray(),
            0 => [(byte)(samples[0] >> 8), (byte)samples[0]],
            _ => samples.Take(3).SelectMany(s => new[] { (byte)(s >> 8), (byte)s }).ToArray(),
        };

        var img = PngReader.Decode(TestPictures.Png(w, h, colourType, depth, samples, interlace, plte, trns));

        Assert.NotNull(img);
        Assert.Equal((w, h), (img.Width, img.Height));
        Assert.Equal(colourType is 4 or 6 || withTrns, img.Alpha is not null);
        // 16-bit samples keep their high byte, and lower depths scale up, for example 2 at 2 bits
        // gives 2 * 255 / 3 = 170.
        byte To8(int v) => depth == 16 ? (byte)(v >> 8) : (byte)(v * 255 / max);
        for (int i = 0; i < w * h; i++)
        {
            int[] s = samples[(i * ch)..(i * ch + ch)];
            byte[] rgb = colourType switch
            {
                0 or 4 => [To8(s[0]), To8(s[0]), To8(s[0])],
                3 => plte![(s[0] * 3)..(s[0] * 3 + 3)],
                _ => [To8(s[0]), To8(s[1]), To8(s[2])],
            };
            int alpha = colourType switch
            {
                4 => To8(s[1]),
                6 => To8(s[3]),
                3 when trns is not null => s[0] < trns.Length ? trns[s[0]] : 255,
                0 when trns is not null => s[0] == samples[0] ? 0 : 255,
                2 when trns is not null => s.SequenceEqual(samples[..3]) ? 0 : 255,
                _ => 255,
            };
            Assert.Equal(rgb, img.Rgb[(i * 3)..(i * 3 + 3)]);
            if (img.Alpha is not null) Assert.Equal(alpha, img.Alpha[i]);
        }
    }

    [Fact]
    public void Decode_ReturnsNullForBadFiles()
    {
        // An all-zero 4 × 4 RGB image at 8 bits gives a valid file that the bad cases cut or
        // alter.
        byte[] good = TestPictures.Png(4, 4, 2, 8, new int[48]);

        Assert.Null(PngReader.Decode(good[..(good.Length / 2)]));                       // truncated
        Assert.Null(PngReader.Decode([.. "GIF89a"u8, .. good[6..]]));                  // not a PNG
        Assert.Null(PngReader.Decode(TestPictures.Png(4, 4, 3, 8, new int[16])));      // palette colour type, no PLTE
        Assert.Null(PngReader.Decode(TestPictures.Png(4, 4, 2, 4, new int[48])));      // RGB at 4 bits is not allowed
    }
}
