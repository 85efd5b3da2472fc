using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Garrobex.Pdf.Graphics;

/// <summary>
/// The raster target: <see cref="Width"/> x <see cref="Height"/> pixels, row-major from the top,
/// each a premultiplied ARGB value. A new bitmap is fully transparent.
/// </summary>
public sealed class Bitmap
{
    private static readonly uint[] CrcTable = MakeCrcTable();

    /// <summary>Creates a transparent bitmap.</summary>
    public Bitmap(int width, int height)
    {
        Width = width;
        Height = height;
        Pixels = new uint[width * height];
    }

    public int Width { get; }
    public int Height { get; }

    /// <summary>The pixels, premultiplied ARGB, row-major from the top-left corner.</summary>
    public uint[] Pixels { get; }

    /// <summary>Sets every pixel to <paramref name="argb"/> (premultiplied).</summary>
    public void Clear(uint argb) => Array.Fill(Pixels, argb);

    /// <summary>A copy of this bitmap.</summary>
    public Bitmap Clone()
    {
        var copy = new Bitmap(Width, Height);
        Pixels.CopyTo(copy.Pixels, 0);
        return copy;
    }

    /// <summary>
    /// A bitmap reduced by <paramref name="factor"/> in each direction, each pixel the average of the
    /// block it covers (a box filter; the last row and column of blocks may be partial).
    /// </summary>
    public Bitmap Downsample(int factor)
    {
        int w = (Width + factor - 1) / factor, h = (Height + factor - 1) / factor;
        var result = new Bitmap(w, h);
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                long a = 0, r = 0, g = 0, b = 0;
                int n = 0;
                for (int sy = y * factor; sy < Math.Min(Height, (y + 1) * factor); sy++)
                {
                    for (int sx = x * factor; sx < Math.Min(Width, (x + 1) * factor); sx++)
                    {
                        uint p = Pixels[sy * Width + sx];
                        a += p >> 24; r += (p >> 16) & 0xFF; g += (p >> 8) & 0xFF; b += p & 0xFF;
                        n++;
                    }
                }
                result.Pixels[y * w + x] = (uint)((a / n) << 24 | (r / n) << 16 | (g / n) << 8 | (b / n));
            }
        }
        return result;
    }

    /// <summary>Encodes the bitmap as a PNG file (8-bit RGBA, not premultiplied).</summary>
    public byte[] ToPng()
    {
        var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Optimal, leaveOpen: true))
        {
            var row = new byte[1 + Width * 4];
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    uint p = ColorUtil.Unpremultiply(Pixels[y * Width + x]);
                    int i = 1 + x * 4;
                    row[i] = (byte)(p >> 16); row[i + 1] = (byte)(p >> 8); row[i + 2] = (byte)p; row[i + 3] = (byte)(p >> 24);
                }
                z.Write(row);
            }
        }
        var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, Width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), Height);
        header[8] = 8; // bit depth
        header[9] = 6; // colour type: RGBA
        WriteChunk(png, "IHDR", header);
        WriteChunk(png, "IDAT", raw.ToArray());
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    /// <summary>Writes the bitmap to <paramref name="path"/> as a PNG file.</summary>
    public void SavePng(string path) => File.WriteAllBytes(path, ToPng());

    private static void WriteChunk(Stream output, string type, byte[] data)
    {
        Span<byte> number = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        output.Write(number);
        byte[] typeAndData = [.. Encoding.ASCII.GetBytes(type), .. data];
        output.Write(typeAndData);
        uint crc = 0xFFFFFFFF;
        foreach (byte b in typeAndData) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        BinaryPrimitives.WriteUInt32BigEndian(number, crc ^ 0xFFFFFFFF);
        output.Write(number);
    }

    private static uint[] MakeCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }
}
