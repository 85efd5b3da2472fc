/*
 * Reverses the TIFF and PNG prediction that was applied to rows of samples before compression.
 * Apply clamps the image parameters, derives the bytes per pixel and per row, and sends predictor
 * 2 to ApplyTiff and every higher value to ApplyPng. ApplyTiff works in place, adding each sample
 * to the one a pixel to its left: byte-wise for 8 bits, as big-endian pairs for 16, and through a
 * bit reader and writer for 1, 2 and 4. ApplyPng returns a new buffer with each row's filter byte
 * removed.
 */
namespace Garrobex.Pdf.Filters;

public static class Predictor
{
    public static byte[] Apply(byte[] data, int predictor, int colors, int bitsPerComponent, int columns)
    {
        if (predictor <= 1) return data;
        colors = Math.Clamp(colors, 1, 64);
        // Unsupported bit depths are treated as 8.
        bitsPerComponent = bitsPerComponent is 1 or 2 or 4 or 8 or 16 ? bitsPerComponent : 8;
        columns = Math.Max(1, columns);
        // Bytes per pixel is at least 1: three 8-bit colors give 3, while one 4-bit color gives 0
        // and is raised to 1.
        int bpp = Math.Max(1, colors * bitsPerComponent / 8);
        // The row length rounds up to whole bytes; for example, 5 columns of one 4-bit color is 20
        // bits, so 3 bytes.
        int rowLength = (columns * colors * bitsPerComponent + 7) / 8;

        return predictor == 2
            ? ApplyTiff(data, colors, bitsPerComponent, columns, rowLength)
            : ApplyPng(data, bpp, rowLength);
    }

    private static byte[] ApplyPng(byte[] data, int bpp, int rowLength)
    {
        int fullRows = data.Length / (rowLength + 1);
        int partial = data.Length % (rowLength + 1);
        // A trailing fragment counts as a row only if it has its filter byte and at least one data
        // byte. For example, rowLength 3 and 9 bytes gives 2 full rows of 4 bytes plus one
        // leftover byte, which is dropped.
        int rows = fullRows + (partial >= 2 ? 1 : 0);
        byte[] output = new byte[rows * rowLength];
        // prior starts as zeros, so Up, Average and Paeth on the first row see an empty row above.
        byte[] prior = new byte[rowLength];
        int src = 0;

        for (int row = 0; row < rows; row++)
        {
            int filter = data[src++];
            // A short last row copies what is left and keeps zeros for the rest.
            int copy = Math.Min(rowLength, data.Length - src);
            int dst = row * rowLength;
            Span<byte> current = output.AsSpan(dst, rowLength);
            data.AsSpan(src, copy).CopyTo(current);
            src += copy;

            // Filter types outside 0 to 4 are left as they are, like type 0, and all the additions
            // wrap modulo 256.
            switch (filter)
            {
                case 1: // Sub
                    for (int i = bpp; i < rowLength; i++)
                        current[i] += current[i - bpp];
                    break;
                case 2: // Up
                    for (int i = 0; i < rowLength; i++)
                        current[i] += prior[i];
                    break;
                case 3: // Average
                    for (int i = 0; i < rowLength; i++)
                    {
                        int left = i < bpp ? 0 : current[i - bpp];
                        current[i] += (byte)((left + prior[i]) / 2);
                    }
                    break;
                case 4: // Paeth
                    for (int i = 0; i < rowLength; i++)
                    {
                        int left = i < bpp ? 0 : current[i - bpp];
                        int up = prior[i];
                        int upLeft = i < bpp ? 0 : prior[i - bpp];
                        int p = left + up - upLeft;
                        int dl = Math.Abs(p - left), du = Math.Abs(p - up), dul = Math.Abs(p - upLeft);
                        // Ties favour left, then up, then upper-left.
                        int pr = dl <= du && dl <= dul ? left : du <= dul ? up : upLeft;
                        current[i] += (byte)pr;
                    }
                    break;
                case 0:
                    break;
            }
            // The decoded row becomes the reference row for the next one.
            current.CopyTo(prior);
        }
        return output;
    }

    private static byte[] ApplyTiff(byte[] data, int colors, int bpc, int columns, int rowLength)
    {
        // The last row may be partial; the loops below stop at the end of the data.
        int rowCount = (data.Length + rowLength - 1) / rowLength;

        // byte-aligned samples (the common case) work a byte at a time on the buffer in place
        if (bpc == 8)
        {
            for (int r = 0; r < rowCount; r++)
            {
                int start = r * rowLength;
                int end = Math.Min(start + rowLength, data.Length);
                // Each byte after the first pixel adds the byte one pixel, that is colors bytes,
                // earlier.
                for (int i = start + colors; i < end; i++) data[i] = (byte)(data[i] + data[i - colors]);
            }
            return data;
        }

        if (bpc == 16)
        {
            for (int r = 0; r < rowCount; r++)
            {
                int start = r * rowLength;
                // end excludes the last byte so that i + 1 stays inside the row. Samples are
                // 16-bit big-endian sums, wrapped at 0xFFFF.
                int end = Math.Min(start + rowLength, data.Length) - 1;
                for (int i = start + colors * 2; i < end; i += 2)
                {
                    int prev = (data[i - colors * 2] << 8) | data[i - colors * 2 + 1];
                    int cur = (data[i] << 8) | data[i + 1];
                    int sum = (prev + cur) & 0xFFFF;
                    data[i] = (byte)(sum >> 8);
                    data[i + 1] = (byte)sum;
                }
            }
            return data;
        }

        int samplesPerRow = columns * colors;
        int mask = (1 << bpc) - 1;
        for (int r = 0; r < rowCount; r++)
        {
            int start = r * rowLength;
            // Holds the running value for each color, reset at the start of every row.
            int[] channel = new int[colors];
            BitReader reader = new BitReader(data, start, rowLength);
            // The writer and reader start at the same offset and each advances bpc bits per
            // sample, so every write only replaces bits already read. Padding bits at the end of
            // the row are left untouched.
            BitWriter writer = new BitWriter(data, start);
            for (int i = 0; i < samplesPerRow; i++)
            {
                int value = reader.Read(bpc);
                int c = i % colors;
                int sum = (value + channel[c]) & mask;
                channel[c] = sum;
                writer.Write(sum, bpc);
            }
        }
        return data;
    }

    /// <summary>
    /// Reads bits most significant first within a row, yielding zero bits past the row or array
    /// end.
    /// </summary>
    private struct BitReader
    {
        private readonly byte[] _d;
        private int _pos;
        private int _bit;
        private readonly int _end;

        public BitReader(byte[] d, int start, int len)
        {
            _d = d;
            _pos = start;
            _bit = 0;
            _end = Math.Min(d.Length, start + len);
        }

        public int Read(int bits)
        {
            int value = 0;
            for (int i = 0; i < bits; i++)
            {
                int bit = _pos < _end ? (_d[_pos] >> (7 - _bit)) & 1 : 0;
                value = (value << 1) | bit;
                if (++_bit == 8) { _bit = 0; _pos++; }
            }
            return value;
        }
    }

    /// <summary>
    /// Overwrites bits most significant first, stopping silently at the array end.
    /// </summary>
    private struct BitWriter
    {
        private readonly byte[] _d;
        private int _pos;
        private int _bit;

        public BitWriter(byte[] d, int start)
        {
            _d = d;
            _pos = start;
            _bit = 0;
        }

        public void Write(int v, int bits)
        {
            for (int i = bits - 1; i >= 0; i--)
            {
                if (_pos >= _d.Length) return;
                int bit = (v >> i) & 1;
                int shift = 7 - _bit;
                _d[_pos] = (byte)((_d[_pos] & ~(1 << shift)) | (bit << shift));
                if (++_bit == 8) { _bit = 0; _pos++; }
            }
        }
    }
}
