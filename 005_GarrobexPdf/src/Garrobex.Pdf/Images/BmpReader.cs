namespace Garrobex.Pdf.Images;

/// <summary>
/// Minimal Windows BMP decoder. Handles uncompressed BI_RGB / BI_BITFIELDS rasters at
/// 1/4/8/16/24/32 bits per pixel, BITMAPINFOHEADER-style and OS/2 v1 headers, bottom-up or
/// top-down. RLE-compressed BMPs are not supported.
/// </summary>
public static class BmpReader
{
    /// <summary>
    /// Only the "BM" signature and a length past the 14-byte file header are checked here; the
    /// header fields are validated by the callers.
    /// </summary>
    public static bool IsBmp(ReadOnlySpan<byte> data) =>
        data.Length > 14 && data[0] == (byte)'B' && data[1] == (byte)'M';

    /// <summary>Width/height (absolute, sign-stripped) without decoding pixels.</summary>
    public static (int w, int h)? Measure(byte[] data)
    {
        if (!IsBmp(data) || data.Length < 26) return null;
        // A header size of 12 marks the OS/2 core header, with 16-bit width and height at offsets
        // 18 and 20; other headers use 32-bit fields at 18 and 22.
        bool core = I32(data, 14) == 12;
        int w = core ? I16(data, 18) : I32(data, 18);
        int h = core ? I16(data, 20) : I32(data, 22);
        if (w <= 0 || h == 0) return null;
        return (w, Math.Abs(h));
    }

    public static PngReader.Image Decode(byte[] data)
    {
        // Any malformed header/offset must degrade to "no image", never an exception.
        try { return DecodeCore(data); }
        catch { return null; }
    }

    private static PngReader.Image DecodeCore(byte[] data)
    {
        // 54 bytes covers the 14-byte file header plus a 40-byte info header, so every
        // fixed-offset read below stays in range.
        if (!IsBmp(data) || data.Length < 54) return null;
        int dataOffset = I32(data, 10);
        int headerSize = I32(data, 14);
        if (headerSize < 12) return null;

        int w, hRaw, bpp, compression, colorsUsed;
        if (headerSize == 12) // BITMAPCOREHEADER (OS/2)
        {
            w = I16(data, 18);
            hRaw = I16(data, 20);
            bpp = I16(data, 24);
            compression = 0;
            colorsUsed = 0;
        }
        else
        {
            w = I32(data, 18);
            hRaw = I32(data, 22);
            bpp = I16(data, 28);
            compression = I32(data, 30);
            colorsUsed = headerSize >= 36 ? I32(data, 46) : 0;
        }

        bool topDown = hRaw < 0;
        int h = Math.Abs(hRaw);
        // The 80,000,000-pixel cap bounds the RGB buffer at 240 MB and keeps w * h * 3 within int
        // range.
        if (w <= 0 || h <= 0 || (long)w * h > 80_000_000) return null;
        if (compression is not (0 or 3)) return null; // BI_RGB / BI_BITFIELDS only

        if (bpp is not (1 or 4 or 8 or 16 or 24 or 32)) return null;
        // Offset of the color table, which follows the 14-byte file header and the info header.
        int paletteSize = 14 + headerSize;
        // Palette length: the header's colors-used field, or the default count for 1/4/8-bit
        // DIBs when that field is zero; entries are 3 bytes (B,G,R) with the OS/2 header,
        // otherwise 4 bytes (B,G,R,reserved).
        int defaultColors = bpp <= 8 ? 1 << bpp : 0;
        int colorCount = colorsUsed != 0 ? colorsUsed : defaultColors;
        int entry = headerSize == 12 ? 3 : 4;
        // Trust the declared dataOffset only when it lies inside the file;
        // otherwise assume the pixels follow the palette directly.
        if (dataOffset <= 0 || dataOffset >= data.Length)
            dataOffset = paletteSize + colorCount * entry;

        // Rows pad to 4-byte boundaries.
        int stride = ((w * bpp + 31) / 32) * 4;
        // The whole raster must fit in the file, and the long product avoids int overflow.
        // Example: w=3 at 24 bpp is 72 bits, so the stride is (72+31)/32*4 = 12 bytes.
        if (dataOffset + (long)stride * h > data.Length) return null;

        var rgb = new byte[w * h * 3];
        byte[] alpha = bpp == 32 ? new byte[w * h] : null;
        // 16-bit BI_BITFIELDS is read as 5-6-5 only when the green mask at offset 58 is 0x07E0;
        // every other 16-bit file decodes as 5-5-5.
        bool rgb565 = bpp == 16 && compression == 3 && data.Length >= 62 && I32(data, 58) == 0x07E0;
        bool anyAlpha = false;

        for (int row = 0; row < h; row++)
        {
            // File rows run bottom-up unless the height was negative.
            int srcRow = topDown ? row : h - 1 - row;
            int src = dataOffset + srcRow * stride;
            for (int x = 0; x < w; x++)
            {
                byte b, g, r, a = 255;
                switch (bpp)
                {
                    case 24:
                        b = data[src + x * 3]; g = data[src + x * 3 + 1]; r = data[src + x * 3 + 2];
                        break;
                    case 16: // 5-5-5 (top bit ignored), or 5-6-5 when the bitfield masks say so
                    {
                        int v = data[src + x * 2] | (data[src + x * 2 + 1] << 8);
                        // Channels scale to 0..255 by *255/max, so a 5-bit 31 gives 255 and 16
                        // gives 131.
                        r = rgb565 ? (byte)(((v >> 11) & 0x1F) * 255 / 31) : (byte)(((v >> 10) & 0x1F) * 255 / 31);
                        g = rgb565 ? (byte)(((v >> 5) & 0x3F) * 255 / 63) : (byte)(((v >> 5) & 0x1F) * 255 / 31);
                        b = (byte)((v & 0x1F) * 255 / 31);
                        break;
                    }
                    case 32: // 4th byte is reserved (alpha only in some producers' output)
                        b = data[src + x * 4]; g = data[src + x * 4 + 1];
                        r = data[src + x * 4 + 2]; a = data[src + x * 4 + 3];
                        break;
                    default: // palettised 1/4/8-bit
                    {
                        // 4-bit pixels take the high nibble first, and 1-bit pixels take the most
                        // significant bit first.
                        int idx = bpp switch
                        {
                            8 => data[src + x],
                            4 => (data[src + x / 2] >> (x % 2 == 0 ? 4 : 0)) & 0x0F,
                            _ => (data[src + x / 8] >> (7 - x % 8)) & 1,
                        };
                        int pal = paletteSize + idx * entry;
                        // A palette entry that runs past the end of the file yields black instead
                        // of an out-of-range read.
                        if (pal + 2 >= data.Length) { r = g = b = 0; }
                        else { b = data[pal]; g = data[pal + 1]; r = data[pal + 2]; }
                        break;
                    }
                }
                // Output is always top-down, row-major RGB, whatever the file's row order.
                int di = (row * w + x) * 3;
                rgb[di] = r; rgb[di + 1] = g; rgb[di + 2] = b;
                if (alpha != null)
                {
                    alpha[row * w + x] = a;
                    if (a != 255) anyAlpha = true;
                }
            }
        }

        // A 32-bit BMP whose alpha bytes are all zero carries no transparency information
        // (producers wrote zeros into the reserved byte): treat as opaque.
        if (alpha != null && (!anyAlpha || alpha.All(v => v == 0))) alpha = null;
        return new PngReader.Image(w, h, rgb, alpha);
    }

    /// <summary>
    /// Little-endian reads with no bounds checks; Decode's catch turns any stray index into null.
    /// I16 is unsigned, giving 0..65535.
    /// </summary>
    private static int I32(byte[] d, int at) => d[at] | (d[at + 1] << 8) | (d[at + 2] << 16) | (d[at + 3] << 24);
    private static int I16(byte[] d, int at) => d[at] | (d[at + 1] << 8);
}
