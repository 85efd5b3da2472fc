/*
 * Decodes a PNG byte array into 8-bit RGB plus an optional 8-bit alpha plane. DecodeCore first
 * walks the chunks, keeping the header fields, the palette and the transparency chunk, and joins
 * every IDAT body into one stream. From the header it works out the exact size of the filtered
 * image and inflates exactly that many bytes with zlib. It then turns each pass's rows into
 * pixels, using ReadSample, and writes them into the output arrays. Decode wraps all of this, so
 * any exception, such as a broken zlib stream or an index past the end of the data, returns null
 * just as rejected input does.
 */
using System.IO.Compression;
using Garrobex.Pdf.Filters;

namespace Garrobex.Pdf.Images;

/// <summary>
/// PNG decoder: every colour type (grey, RGB, palette, grey + alpha, RGBA) at bit depths
/// 1–16, PLTE, tRNS and Adam7 interlacing. Pictures come out as 8-bit RGB plus an optional
/// 8-bit alpha plane.
/// </summary>
public static class PngReader
{
    /// <summary>A decoded picture: <paramref name="Rgb"/> holds 3 bytes per pixel, row by row;
    /// <paramref name="Alpha"/> 1 byte per pixel, or null when the picture is opaque.</summary>
    public sealed record Image(int Width, int Height, byte[] Rgb, byte[]? Alpha);

    private static ReadOnlySpan<byte> Signature => [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];

    // Adam7 passes: x start, y start, x step, y step.
    private static readonly (int X, int Y, int Dx, int Dy)[] Adam7 =
        [(0, 0, 8, 8), (4, 0, 8, 8), (0, 4, 4, 8), (2, 0, 4, 4), (0, 2, 2, 4), (1, 0, 2, 2), (0, 1, 1, 2)];

    /// <summary>True when <paramref name="data"/> starts with the PNG signature.</summary>
    public static bool IsPng(byte[] data) => data.Length >= 8 && data.AsSpan(0, 8).SequenceEqual(Signature);

    /// <summary>Decodes a PNG file; null when it is not a PNG or cannot be read.</summary>
    public static Image? Decode(byte[] data)
    {
        try { return DecodeCore(data); }
        catch { return null; }
    }

    private static Image? DecodeCore(byte[] data)
    {
        if (!IsPng(data))
            return null;
        int width = 0, height = 0, depth = 0, colourType = -1, interlace = 0;
        byte[]? palette = null, trns = null;
        var idat = new MemoryStream();
        // Chunks start after the 8-byte signature. Each chunk is a 4-byte big-endian length, a
        // 4-byte type, the body and a 4-byte CRC.
        int p = 8;
        while (p + 8 <= data.Length)
        {
            int len = BigEndian(data, p);
            string type = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
            int body = p + 8;
            // A length with its top bit set comes out of BigEndian as a negative number. The long
            // sum keeps body + len from overflowing.
            if (len < 0 || body + (long)len > data.Length)
                return null;
            switch (type)
            {
                case "IHDR":
                    if (len < 13) return null;
                    width = BigEndian(data, body);
                    height = BigEndian(data, body + 4);
                    depth = data[body + 8];
                    colourType = data[body + 9];
                    interlace = data[body + 12];
                    break;
                case "PLTE": palette = data.AsSpan(body, len).ToArray(); break;
                case "tRNS": trns = data.AsSpan(body, len).ToArray(); break;
                case "IDAT": idat.Write(data, body, len); break;
            }
            // Chunks after IEND are never read, and chunk types not listed in the switch are
            // skipped without error.
            if (type == "IEND")
                break;
            p = body + len + 4;   // + CRC
        }

        // Samples per pixel: a palette index counts as one channel. Unknown colour types get 0 and
        // are then rejected because depthOk is false.
        int channels = colourType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
        bool depthOk = colourType switch
        {
            0 => depth is 1 or 2 or 4 or 8 or 16,
            3 => depth is 1 or 2 or 4 or 8,
            2 or 4 or 6 => depth is 8 or 16,
            _ => false,
        };
        // Rejects a missing IHDR (width stays 0), bad depths, interlace methods other than Adam7,
        // and RGB output too large for one array.
        if (width <= 0 || height <= 0 || !depthOk || interlace > 1 || (long)width * height * 3 > Array.MaxLength)
            return null;
        if (colourType == 3 && palette is null)
            return null;

        // Sizes of the filtered image: one filter byte per row of each pass.
        var passes = interlace == 1 ? Adam7 : [(0, 0, 1, 1)];
        long expected = 0;
        foreach (var (x0, y0, dx, dy) in passes)
        {
            // Pixels of this pass in each direction, rounded up. For width 10, the first Adam7
            // pass has (10 - 0 + 7) / 8 = 2 columns and the second has (10 - 4 + 7) / 8 = 1.
            long pw = (width - x0 + dx - 1) / dx, ph = (height - y0 + dy - 1) / dy;
            if (pw > 0 && ph > 0)
                expected += ph * (1 + (pw * channels * depth + 7) / 8);
        }
        if (expected > Array.MaxLength)
            return null;
        var raw = new byte[expected];
        idat.Position = 0;
        using (var z = new ZLibStream(idat, CompressionMode.Decompress))
        {
            int got = 0;
            // Reads until the buffer is full. A stream that ends early returns null, and bytes
            // past the expected size are never read.
            while (got < raw.Length)
            {
                int n = z.Read(raw, got, raw.Length - got);
                if (n <= 0) return null;
                got += n;
            }
        }

        var rgb = new byte[(long)width * height * 3];
        // An alpha plane exists for colour types that carry alpha, or whenever a tRNS chunk was
        // seen. It starts fully opaque, so only pixels that match become transparent.
        byte[]? alpha = colourType is 4 or 6 || trns is not null ? new byte[(long)width * height] : null;
        if (alpha is not null)
            Array.Fill(alpha, (byte)255);
        int maxValue = (1 << depth) - 1;
        int src = 0;
        foreach (var (x0, y0, dx, dy) in passes)
        {
            int pw = (width - x0 + dx - 1) / dx, ph = (height - y0 + dy - 1) / dy;
            if (pw <= 0 || ph <= 0)
                continue;
            int rowLength = (pw * channels * depth + 7) / 8;
            int size = ph * (rowLength + 1);
            // Each pass is passed on its own to Predictor.Apply with predictor 15 (the PDF value
            // for PNG row filters), the pass width and the depth. The code below reads the result
            // as packed rows of rowLength bytes with no filter byte.
            byte[] samples = Predictor.Apply(raw.AsSpan(src, size).ToArray(), 15, channels, depth, pw);
            src += size;
            for (int row = 0; row < ph; row++)
            {
                int rowStart = row * rowLength;
                int y = y0 + row * dy;
                for (int col = 0; col < pw; col++)
                {
                    // Pass pixel col lands at column x0 + col * dx of row y. Without interlacing
                    // this is simply y * width + col.
                    int px = y * width + x0 + col * dx;
                    int first = col * channels;
                    int Sample(int c) => ReadSample(samples, rowStart, first + c, depth);
                    // 16-bit samples keep their high byte, and smaller ones scale to 0-255. For
                    // example, a 4-bit 5 becomes 5 * 255 / 15 = 85.
                    byte To8(int v) => depth == 16 ? (byte)(v >> 8) : (byte)(v * 255 / maxValue);
                    byte r, g, b;
                    switch (colourType)
                    {
                        case 0:
                        case 4:
                        {
                            int v = Sample(0);
                            r = g = b = To8(v);
                            // For greyscale, tRNS holds one 16-bit grey value. A pixel whose raw
                            // sample equals it becomes fully transparent.
                            if (colourType == 4) alpha![px] = To8(Sample(1));
                            else if (trns is { Length: >= 2 } && v == ((trns[0] << 8) | trns[1])) alpha![px] = 0;
                            break;
                        }
                        case 3:
                        {
                            int index = Sample(0);
                            // Indices past the palette paint black. tRNS gives alpha only to the
                            // first trns.Length indices; the rest keep 255.
                            if (index * 3 + 2 < palette!.Length)
                            {
                                r = palette[index * 3]; g = palette[index * 3 + 1]; b = palette[index * 3 + 2];
                            }
                            else r = g = b = 0;
                            if (trns is not null && index < trns.Length) alpha![px] = trns[index];
                            break;
                        }
                        default:
                        {
                            int sr = Sample(0), sg = Sample(1), sb = Sample(2);
                            r = To8(sr); g = To8(sg); b = To8(sb);
                            // For RGB, tRNS holds three 16-bit values, and only a pixel matching
                            // all three raw samples becomes transparent.
                            if (colourType == 6) alpha![px] = To8(Sample(3));
                            else if (trns is { Length: >= 6 } && sr == ((trns[0] << 8) | trns[1])
                                && sg == ((trns[2] << 8) | trns[3]) && sb == ((trns[4] << 8) | trns[5]))
                                alpha![px] = 0;
                            break;
                        }
                    }
                    rgb[px * 3] = r; rgb[px * 3 + 1] = g; rgb[px * 3 + 2] = b;
                }
            }
        }
        return new Image(width, height, rgb, alpha);
    }

    /// <summary>The <paramref name="index"/>-th sample of a row, MSB first for depths below 8.</summary>
    private static int ReadSample(byte[] row, int rowStart, int index, int depth)
    {
        switch (depth)
        {
            case 8: return row[rowStart + index];
            case 16: return (row[rowStart + index * 2] << 8) | row[rowStart + index * 2 + 1];
            default:
                // Below 8 bits, samples are packed most significant bit first. At depth 2, index 5
                // starts at bit 10, so byte 1 is shifted right by 8 - 2 - 2 = 4 and masked to 2
                // bits.
                int bit = index * depth;
                int shift = 8 - depth - (bit & 7);
                return (row[rowStart + (bit >> 3)] >> shift) & ((1 << depth) - 1);
        }
    }

    /// <summary>
    /// Reads a 32-bit big-endian integer; values with the top bit set come out negative.
    /// </summary>
    private static int BigEndian(byte[] d, int p) => (d[p] << 24) | (d[p + 1] << 16) | (d[p + 2] << 8) | d[p + 3];
}
