/*
 * Builds small PNG and BMP files in memory for image decoding tests. Png walks one full-image
 * pass, or the seven Adam7 passes when interlacing, and packs each pass row at the given bit
 * depth. It filters each row by its index, zlib-compresses all rows, and writes IHDR, optional
 * PLTE and tRNS, IDAT and IEND through Chunk, which adds the length and CRC. Bmp writes a 54-byte
 * header followed by bottom-up BGR rows.
 */
using System.IO.Compression;

namespace Garrobex.Tests.Pdf.Images;

/// <summary>Small PNG and BMP files made in the test, so no picture files are kept.</summary>
internal static class TestPictures
{
    /// <summary>
    /// Each Adam7 pass as first column, first row, column step and row step.
    /// </summary>
    private static readonly (int X, int Y, int Dx, int Dy)[] Adam7 =
        [(0, 0, 8, 8), (4, 0, 8, 8), (0, 4, 4, 8), (2, 0, 4, 4), (0, 2, 2, 4), (1, 0, 2, 2), (0, 1, 1, 2)];

    public static int Channels(int colourType) => colourType switch { 0 or 3 => 1, 2 => 3, 4 => 2, _ => 4 };

    /// <summary>A PNG of the given samples (channels per pixel, row by row). Row r of each pass
    /// uses filter r % 5, so None, Sub, Up, Average and Paeth all occur.</summary>
    public static byte[] Png(int w, int h, int colourType, int depth, int[] samples, bool interlace = false,
        byte[]? plte = null, byte[]? trns = null)
    {
        int ch = Channels(colourType);
        var raw = new MemoryStream();
        foreach (var (x0, y0, dx, dy) in interlace ? Adam7 : [(0, 0, 1, 1)])
        {
            // Pixels of this pass across and down, rounded up: w = 5 in the second pass (x0 4, dx
            // 8) gives (5 - 4 + 7) / 8 = 1.
            int pw = (w - x0 + dx - 1) / dx, ph = (h - y0 + dy - 1) / dy;
            // Small images leave some passes empty, and an empty pass gets no rows and no filter
            // bytes.
            if (pw <= 0 || ph <= 0) continue;
            // Rows with sub-byte samples round up to whole bytes; bpp, the left-neighbour distance
            // the filters use, is 1 for depths below 8.
            int rowLen = (pw * ch * depth + 7) / 8, bpp = Math.Max(1, ch * depth / 8);
            var prior = new byte[rowLen];
            for (int r = 0; r < ph; r++)
            {
                var row = new byte[rowLen];
                for (int c = 0; c < pw * ch; c++)
                {
                    // Sample c of the pass row comes from image pixel (x0 + c / ch * dx, y0 + r *
                    // dy), channel c % ch.
                    int v = samples[((y0 + r * dy) * w + x0 + c / ch * dx) * ch + c % ch];
                    // 16-bit samples are stored big-endian; smaller ones pack from the high bit,
                    // so at depth 4 sample 1 shifts by 8 - 4 - 4 = 0 into the low nibble of byte
                    // 0.
                    if (depth == 16) { row[c * 2] = (byte)(v >> 8); row[c * 2 + 1] = (byte)v; }
                    else row[c * depth / 8] |= (byte)(v << (8 - depth - c * depth % 8));
                }
                int f = r % 5;
                raw.WriteByte((byte)f);
                for (int i = 0; i < rowLen; i++)
                {
                    // Left, above and above-left bytes; bytes before the first pixel, and the row
                    // above a pass's first row, count as 0.
                    int a = i >= bpp ? row[i - bpp] : 0, b = prior[i], c = i >= bpp ? prior[i - bpp] : 0;
                    int p = a + b - c;
                    // Paeth picks whichever neighbour is closest to a + b - c, with ties going to
                    // a, then b.
                    int paeth = Math.Abs(p - a) <= Math.Abs(p - b) && Math.Abs(p - a) <= Math.Abs(p - c) ? a
                        : Math.Abs(p - b) <= Math.Abs(p - c) ? b : c;
                    raw.WriteByte((byte)(row[i] - f switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => paeth, _ => 0 }));
                }
                // Filters predict from unfiltered bytes, so the raw row is kept as the next prior.
                prior = row;
            }
        }
        var z = new MemoryStream();
        // Disposing the zlib stream flushes its data into z; leaveOpen keeps z usable afterwards.
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal, leaveOpen: true)) raw.WriteTo(zs);

        var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        byte[] ihdr = [.. BigEndian(w), .. BigEndian(h), (byte)depth, (byte)colourType, 0, 0, (byte)(interlace ? 1 : 0)];
        Chunk(png, "IHDR", ihdr);
        if (plte is not null) Chunk(png, "PLTE", plte);
        if (trns is not null) Chunk(png, "tRNS", trns);
        Chunk(png, "IDAT", z.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    /// <summary>A 24-bit bottom-up BMP of 3-byte RGB pixels.</summary>
    public static byte[] Bmp(int w, int h, byte[] rgb)
    {
        // Rows pad to a multiple of 4 bytes: w = 5 gives 15 bytes, rounded to 16.
        int stride = (w * 3 + 3) & ~3;
        var bmp = new byte[54 + stride * h];
        bmp[0] = (byte)'B'; bmp[1] = (byte)'M';
        BitConverter.TryWriteBytes(bmp.AsSpan(2), bmp.Length);
        BitConverter.TryWriteBytes(bmp.AsSpan(10), 54);
        BitConverter.TryWriteBytes(bmp.AsSpan(14), 40);
        BitConverter.TryWriteBytes(bmp.AsSpan(18), w);
        BitConverter.TryWriteBytes(bmp.AsSpan(22), h);
        bmp[26] = 1; bmp[28] = 24;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // A positive height means bottom-up storage, so source row y lands in file row h -
                // 1 - y, with bytes in blue, green, red order.
                int s = (y * w + x) * 3, d = 54 + (h - 1 - y) * stride + x * 3;
                bmp[d] = rgb[s + 2]; bmp[d + 1] = rgb[s + 1]; bmp[d + 2] = rgb[s];
            }
        return bmp;
    }

    private static byte[] BigEndian(int v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];

    private static void Chunk(Stream s, string type, byte[] body)
    {
        byte[] typeAndBody = [.. System.Text.Encoding.ASCII.GetBytes(type), .. body];
        // CRC-32 over type and body only, computed bit by bit with the reflected polynomial,
        // starting from all ones and inverted at the end.
        uint crc = 0xFFFFFFFF;
        foreach (byte b in typeAndBody)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }
        s.Write(BigEndian(body.Length));
        s.Write(typeAndBody);
        s.Write(BigEndian((int)~crc));
    }
}
