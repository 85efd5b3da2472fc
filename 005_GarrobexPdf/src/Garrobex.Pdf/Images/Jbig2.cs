/*
 * Jbig2Bitmap stores a bilevel image as one byte per pixel. Get and Set quietly ignore coordinates
 * outside the bitmap. Compose merges another bitmap onto it at an offset, and ToPacked writes rows
 * MSB-first, padded to whole bytes.
 */
namespace Garrobex.Pdf.Images;
public sealed class Jbig2Bitmap
{
    public readonly int Width;
    public readonly int Height;
    public readonly byte[] Bits; // 1 per pixel: [y*Width + x]
    /// <summary>
    /// Negative sizes are clamped to zero.
    /// </summary>
    public Jbig2Bitmap(int w, int h, byte fill = 0) { Width = Math.Max(0, w); Height = Math.Max(0, h); Bits = new byte[(long)Width * Height > 200_000_000 ? 0 : Width * Height]; if (fill != 0) Array.Fill(Bits, fill); }
    /// <summary>
    /// The unsigned cast rejects negative values and values at or above the size in a single
    /// comparison. Reads outside the bitmap return 0.
    /// </summary>
    public int Get(int x, int y) => (uint)x >= (uint)Width || (uint)y >= (uint)Height ? 0 : Bits[y * Width + x];
    public void Set(int x, int y, int v) { if ((uint)x < (uint)Width && (uint)y < (uint)Height) Bits[y * Width + x] = (byte)v; }
    public void Compose(Jbig2Bitmap src, int x0, int y0, int op)
    {
        for (int y = 0; y < src.Height; y++)
        {
            int ty = y0 + y; if ((uint)ty >= (uint)Height) continue;
            int srow = y * src.Width, drow = ty * Width;
            for (int x = 0; x < src.Width; x++)
            {
                int tx = x0 + x; if ((uint)tx >= (uint)Width) continue;
                int s = src.Bits[srow + x]; ref byte d = ref Bits[drow + tx];
                // Ops: 0 is OR, 1 is AND, 2 is XOR, and 3 is XNOR, since 1-(d^s) works on 0/1
                // pixels. Any other value replaces the pixel.
                d = (byte)(op switch { 0 => d | s, 1 => d & s, 2 => d ^ s, 3 => 1 - (d ^ s), _ => s });
            }
        }
    }
    /// <summary>
    /// For example, width 10 gives 2 bytes per row, and pixel x=9 sets 0x80&gt;&gt;1 = 0x40 in the
    /// second byte.
    /// </summary>
    public byte[] ToPacked() { int wb = (Width + 7) / 8; byte[] o = new byte[wb * Height]; for (int y = 0; y < Height; y++) { int srow = y * Width, drow = y * wb; for (int x = 0; x < Width; x++) if (Bits[srow + x] != 0) o[drow + (x >> 3)] |= (byte)(0x80 >> (x & 7)); } return o; }
}
