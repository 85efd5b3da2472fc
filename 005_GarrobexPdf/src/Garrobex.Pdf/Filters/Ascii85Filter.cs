/*
 * Converts between binary data and the ASCII base-85 text form. Decode reads five printable digits
 * at a time into four big-endian bytes, and Encode does the reverse, writing z for all-zero groups
 * and ending with ~>. Both handle a short final group by padding it and keeping one fewer output
 * unit than the group holds.
 */
using Garrobex.Pdf.Parsing;

namespace Garrobex.Pdf.Filters;

public static class Ascii85Filter
{
    public static unsafe byte[] Decode(ReadOnlySpan<byte> input)
    {
        int start = 0;
        // A leading <~ is skipped. Encode never writes it, so input with or without it decodes the
        // same way.
        if (input.Length >= 2 && input[0] == (byte)'<' && input[1] == (byte)'~') start = 2;

        MemoryStream output = new MemoryStream(input.Length * 4 / 5);
        Span<uint> group = stackalloc uint[5];
        int groupLen = 0;

        int i = start;
        while (i < input.Length)
        {
            byte b = input[i++];
            if (Lexer.IsWhitespace(b)) continue;
            // A tilde ends the data, so the closing > and anything after it are never read.
            if (b == (byte)'~') break;
            // z stands for four zero bytes only between groups; inside a partial group it fails
            // the range check below and is dropped.
            if (b == (byte)'z' && groupLen == 0)
            {
                output.Write([0, 0, 0, 0]);
                continue;
            }
            if (b is < (byte)'!' or > (byte)'u') continue;
            group[groupLen++] = (uint)(b - '!');
            if (groupLen == 5)
            {
                uint v = 0;
                // The digits are read most significant first; for example, the digits 0,0,0,0,1
                // give v = 1 and write the bytes 00 00 00 01.
                for (int j = 0; j < 5; j++) v = v * 85 + group[j];
                output.WriteByte((byte)(v >> 24));
                output.WriteByte((byte)(v >> 16));
                output.WriteByte((byte)(v >> 8));
                output.WriteByte((byte)v);
                groupLen = 0;
            }
        }
        if (groupLen > 0)
        {
            // Missing digits are padded with 84, the highest digit, so dropping the low bytes
            // rounds correctly. n digits yield n-1 bytes: two digits give one byte, and a lone
            // digit gives none.
            for (int j = groupLen; j < 5; j++) group[j] = 84;
            uint v = 0;
            for (int j = 0; j < 5; j++) v = v * 85 + group[j];
            Span<byte> bytes = stackalloc byte[4];
            bytes[0] = (byte)(v >> 24);
            bytes[1] = (byte)(v >> 16);
            bytes[2] = (byte)(v >> 8);
            bytes[3] = (byte)v;
            output.Write(bytes[..(groupLen - 1)]);
        }
        return output.ToArray();
    }

    public static byte[] Encode(ReadOnlySpan<byte> input)
    {
        MemoryStream output = new MemoryStream(input.Length * 5 / 4 + 4);
        int i = 0;
        // reused for the tail group, which needs the same digit loop minus the z shortcut
        Span<byte> digits = stackalloc byte[5];
        // Each full four-byte group becomes five digits, or the single character z when all four
        // bytes are zero.
        for (; i + 4 <= input.Length; i += 4)
        {
            uint v = ((uint)input[i] << 24) | ((uint)input[i + 1] << 16) | ((uint)input[i + 2] << 8) | input[i + 3];
            if (v == 0)
            {
                output.WriteByte((byte)'z');
                continue;
            }
            for (int k = 4; k >= 0; k--)
            {
                digits[k] = (byte)(v % 85 + 33);
                v /= 85;
            }
            output.Write(digits);
        }
        int rem = input.Length - i;
        if (rem > 0)
        {
            uint v = 0;
            // The last one to three bytes are padded with zeros and only rem+1 digits are kept;
            // one byte gives two digits, which Decode restores by padding with 84.
            for (int j = 0; j < 4; j++) v = (v << 8) | (j < rem ? input[i + j] : (byte)0);
            for (int k = 4; k >= 0; k--)
            {
                digits[k] = (byte)(v % 85 + 33);
                v /= 85;
            }
            output.Write(digits[..(rem + 1)]);
        }
        output.WriteByte((byte)'~');
        output.WriteByte((byte)'>');
        return output.ToArray();
    }
}
