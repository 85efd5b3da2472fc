/*
 * Decodes run-length data. A length byte from 0 to 127 copies the next length+1 bytes, one from
 * 129 to 255 repeats the next byte 257-length times, and 128 ends the data.
 */
namespace Garrobex.Pdf.Filters;

public static class RunLengthFilter
{
    public static byte[] Decode(ReadOnlySpan<byte> input)
    {
        MemoryStream output = new MemoryStream(input.Length * 2);
        int i = 0;
        while (i < input.Length)
        {
            int length = input[i++];
            if (length == 128) break;
            if (length < 128)
            {
                // A literal run cut short by the end of input copies only what remains.
                int count = Math.Min(length + 1, input.Length - i);
                output.Write(input.Slice(i, count));
                i += count;
            }
            else
            {
                // A repeat length with no byte after it ends decoding.
                if (i >= input.Length) break;
                byte b = input[i++];
                // For example, length 254 repeats the byte three times.
                for (int j = 0; j < 257 - length; j++) output.WriteByte(b);
            }
        }
        return output.ToArray();
    }
}
