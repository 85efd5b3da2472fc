/*
 * Converts bytes to and from hexadecimal text, two digits per byte, with > as the end marker.
 */
using Garrobex.Pdf.Parsing;

namespace Garrobex.Pdf.Filters;

public static class AsciiHexFilter
{
    public static byte[] Decode(ReadOnlySpan<byte> input)
    {
        MemoryStream output = new MemoryStream(input.Length / 2);
        int pending = -1;
        foreach (byte b in input)
        {
            // Non-hex bytes such as whitespace are skipped and > ends the input, so digits pair up
            // across gaps.
            if (b == (byte)'>') break;
            if (!Lexer.IsHex(b)) continue;
            int value = Lexer.HexValue(b);
            if (pending < 0)
            {
                pending = value;
            }
            else
            {
                output.WriteByte((byte)((pending << 4) | value));
                pending = -1;
            }
        }
        // An odd final digit is treated as if followed by 0, so A alone decodes to 0xA0.
        if (pending >= 0) output.WriteByte((byte)(pending << 4));
        return output.ToArray();
    }

    public static byte[] Encode(ReadOnlySpan<byte> input)
    {
        // Each byte becomes two uppercase digits, plus one closing >; for example, 0x3F becomes
        // 3F.
        byte[] output = new byte[input.Length * 2 + 1];
        for (int i = 0; i < input.Length; i++)
        {
            output[i * 2] = (byte)"0123456789ABCDEF"[input[i] >> 4];
            output[i * 2 + 1] = (byte)"0123456789ABCDEF"[input[i] & 0xF];
        }
        output[^1] = (byte)'>';
        return output;
    }
}
