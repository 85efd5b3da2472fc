/*
 * Decodes LZW-compressed data using a 4096-entry table, reading codes most significant bit first
 * at a width that starts at 9 bits and grows to 12. Code 256 resets the table and the width, and
 * 257 ends the data. An unknown code stops decoding with a warning, returning the bytes produced
 * so far.
 */
namespace Garrobex.Pdf.Filters;

public static class LzwFilter
{
    public static byte[] Decode(ReadOnlySpan<byte> input, int earlyChange = 1, PdfDiagnostics? diagnostics = null)
    {
        MemoryStream output = new MemoryStream(input.Length * 3);
        byte[][] table = new byte[4096][];
        for (int i = 0; i < 256; i++) table[i] = [(byte)i];
        int next = 258;
        int bits = 9;
        byte[]? previous = null;
        long bitBuffer = 0;
        int bitsInBuffer = 0;
        int position = 0;
        // With early change, which is the default, the width grows one code sooner: at 9 bits it
        // switches to 10 once next reaches 511 rather than 512.
        int bump = earlyChange != 0 ? 1 : 0;

        while (true)
        {
            while (bitsInBuffer < bits && position < input.Length)
            {
                bitBuffer = (bitBuffer << 8) | input[position++];
                bitsInBuffer += 8;
            }
            // Fewer bits left than a full code means the input is exhausted, and the leftover
            // padding bits are discarded.
            if (bitsInBuffer < bits) break;
            int code = (int)((bitBuffer >> (bitsInBuffer - bits)) & ((1 << bits) - 1));
            bitsInBuffer -= bits;

            if (code == 256)
            {
                next = 258;
                bits = 9;
                previous = null;
                continue;
            }
            if (code == 257) break;

            byte[]? entry;
            // A known code adds previous plus its first byte as the next entry. Once the table
            // holds 4096 entries nothing more is added, but decoding continues.
            if (code < next && table[code] != null)
            {
                entry = table[code];
                if (previous != null && next < 4096)
                {
                    byte[] combined = new byte[previous.Length + 1];
                    previous.CopyTo(combined, 0);
                    combined[previous.Length] = entry[0];
                    table[next++] = combined;
                }
            }
            else if (previous != null && code == next)
            {
                // The code being defined right now is previous followed by its own first byte.
                entry = new byte[previous.Length + 1];
                previous.CopyTo(entry, 0);
                entry[previous.Length] = previous[0];
                if (next < 4096) table[next++] = entry;
            }
            else
            {
                diagnostics?.Warn($"LZWDecode: invalid code {code}, stopping");
                break;
            }

            output.Write(entry);
            previous = entry;

            if (next + bump >= (1 << bits))
            {
                // The width stays at 12 once reached; only a clear code brings it back to 9.
                if (bits < 12) bits++;
            }
        }
        return output.ToArray();
    }
}
