/*
 * Decodes the first image of a GIF byte array into a row-major RGB buffer, top row first. Decode
 * wraps DecodeCore and turns a null result or any thrown exception into a null return, with the
 * reason in LastError. DecodeCore walks the header, the optional global palette and the extension
 * blocks. At the first image descriptor it joins that image's LZW data, has Lzw expand it to
 * palette indices, and paints those indices onto a white canvas.
 */
using System;
using System.Collections.Generic;

namespace Garrobex.Pdf.Xfa
{
    /// <summary>
    /// Tiny GIF decoder for baking XFA image placements onto the page at PDF-build time.
    /// Decodes the first frame into RGB with transparency resolved onto white
    /// (PDF images have no alpha here).
    /// Any failure returns null.
    /// </summary>
    internal static class GifDecoder
    {
        /// <summary>Last internal failure.</summary>
        public static string? LastError { get; private set; }

        public sealed record Image(int Width, int Height, byte[] Rgb);

        public static Image? Decode(byte[] data)
        {
            // LastError is static and is reset on every call, so it only describes the most recent
            // Decode.
            LastError = null;
            try
            {
                var img = DecodeCore(data);
                if (img == null && LastError == null)
                    LastError = "not a GIF this decoder understands";
                return img;
            }
            catch (Exception ex)
            {
                LastError = ex.GetType().Name + ": " + ex.Message;
                return null;
            }
        }

        private static Image? DecodeCore(byte[] d)
        {
            if (d.Length < 13 || d[0] != 'G' || d[1] != 'I' || d[2] != 'F')
                return null;

            // Only the three signature bytes are checked, and the version bytes are skipped by
            // starting at 6. The screen descriptor holds width, height, a flags byte and two
            // unused bytes, which is why pos advances by 7.
            int pos = 6;
            int canvasW = d[pos] | (d[pos + 1] << 8);
            int canvasH = d[pos + 2] | (d[pos + 3] << 8);
            byte flags = d[pos + 4];
            pos += 7; // logical screen descriptor
            byte[]? globalPalette = null;
            if ((flags & 0x80) != 0)
            {
                // The palette holds 2^(low three bits + 1) RGB triples, so low bits of 7 give 256
                // colours in 768 bytes. A truncated palette makes the range slice throw, and
                // Decode catches that.
                int n = 3 * (1 << ((flags & 7) + 1));
                globalPalette = d[pos..(pos + n)];
                pos += n;
            }

            int transIndex = -1;
            while (pos < d.Length)
            {
                byte block = d[pos++];
                if (block == 0x3B) // trailer
                    break;
                if (block == 0x21) // extension
                {
                    byte label = d[pos++];
                    // Here d[pos] is the block size, and bit 0 of the packed byte flags
                    // transparency. A later control block before the image overwrites an earlier
                    // index.
                    if (label == 0xF9 && d[pos] >= 4)
                    {
                        // graphic control: packed flags at +1, transparent index at +4
                        if ((d[pos + 1] & 0x01) != 0)
                            transIndex = d[pos + 4];
                    }
                    // The skip starts at the size byte, so the data of any extension is skipped,
                    // including this one.
                    pos = SkipSubBlocks(d, pos);
                    continue;
                }
                // Any byte other than a trailer, an extension or an image start means the stream
                // is not understood.
                if (block != 0x2C) // image descriptor
                    return null;

                int left = d[pos] | (d[pos + 1] << 8);
                int top = d[pos + 2] | (d[pos + 3] << 8);
                int w = d[pos + 4] | (d[pos + 5] << 8);
                int h = d[pos + 6] | (d[pos + 7] << 8);
                byte id = d[pos + 8];
                pos += 9;
                byte[]? palette = globalPalette;
                if ((id & 0x80) != 0)
                {
                    int n = 3 * (1 << ((id & 7) + 1));
                    palette = d[pos..(pos + n)];
                    pos += n;
                }
                bool interlaced = (id & 0x40) != 0;
                int minCode = d[pos++];
                // The sub-block data is joined into one stream, because LZW codes can run across
                // sub-block boundaries.
                var blocks = new List<byte>();
                while (pos < d.Length)
                {
                    int len = d[pos++];
                    if (len == 0)
                        break;
                    for (int i = 0; i < len && pos < d.Length; i++)
                        blocks.Add(d[pos++]);
                }
                // Lzw always returns w*h indices. Pixels it could not decode stay 0 and so take
                // palette entry 0.
                var indices = Lzw(blocks.ToArray(), minCode, w * h);

                if (palette == null)
                    return null;
                // The output grows to cover a frame that extends past the logical screen: a screen
                // 10 wide with a frame at left 8 and width 5 gives 13.
                int imgW = Math.Max(canvasW, left + w);
                int imgH = Math.Max(canvasH, top + h);
                var rgb = new byte[imgW * imgH * 3];
                Array.Fill(rgb, (byte)255); // white canvas

                var rows = new int[h];
                // rows maps the stored row order to image rows. The four passes start at 0, 4, 2
                // and 1 with steps 8, 8, 4 and 2, so h=5 gives [0,4,2,1,3].
                if (interlaced)
                {
                    int o = 0;
                    foreach (var (start, step) in new (int, int)[] { (0, 8), (4, 8), (2, 4), (1, 2) })
                        for (int y = start; y < h; y += step)
                            rows[o++] = y;
                }
                else
                {
                    for (int y = 0; y < h; y++)
                        rows[y] = y;
                }
                for (int sy = 0; sy < h; sy++)
                {
                    int dy = rows[sy];
                    for (int x = 0; x < w; x++)
                    {
                        int si = sy * w + x;
                        if (si >= indices.Length)
                            break;
                        int ci = indices[si];
                        if (ci == transIndex)
                            continue;
                        int s = ci * 3;
                        // Transparent pixels and indices past the palette's end are skipped, which
                        // leaves them white.
                        if (s + 2 >= palette.Length)
                            continue;
                        int dp = ((top + dy) * imgW + left + x) * 3;
                        rgb[dp] = palette[s];
                        rgb[dp + 1] = palette[s + 1];
                        rgb[dp + 2] = palette[s + 2];
                    }
                }
                // The method returns inside the loop, so frames after the first are never read.
                return new Image(imgW, imgH, rgb);
            }
            return null;
        }

        private static int SkipSubBlocks(byte[] d, int pos)
        {
            // Each sub-block is a length byte followed by that many bytes. A zero length ends the
            // run, and the returned position is just past it.
            while (pos < d.Length)
            {
                int len = d[pos++];
                if (len == 0)
                    break;
                pos += len;
            }
            return pos;
        }

        /// <summary>GIF LZW decode of the concatenated sub-block stream into exactly
        /// expected palette indices.</summary>
        private static byte[] Lzw(byte[] src, int minCodeSize, int expected)
        {
            var outBuf = new byte[expected];
            int filled = 0;
            // Codes below clear are single-byte roots, clear and end come next, and new entries
            // start at end+1. For minCodeSize 2 this gives clear 4, end 5, first entry 6 and a
            // starting width of 3 bits.
            int clear = 1 << minCodeSize;
            int end = clear + 1;
            int codeSize = minCodeSize + 1;
            int next = end + 1;
            var prefix = new int[4096];
            var suffix = new byte[4096];
            // The tables hold 4096 entries because codes are at most 12 bits. Each entry stores
            // its string length so the string can be written front to back.
            var length = new int[4096];
            for (int i = 0; i < clear; i++)
            {
                prefix[i] = -1;
                suffix[i] = (byte)i;
                length[i] = 1;
            }

            int bits = 0, bitCount = 0, p = 0;
            int old = -1;
            var stack = new byte[4097];

            while (filled < expected)
            {
                // Bits are read least significant first: each new byte is placed above the bits
                // already held.
                while (bitCount < codeSize && p < src.Length)
                {
                    bits |= src[p++] << bitCount;
                    bitCount += 8;
                }
                if (bitCount < codeSize)
                    break;
                int code = bits & ((1 << codeSize) - 1);
                bits >>= codeSize;
                bitCount -= codeSize;

                // A clear code resets the width and the next free entry. Setting old to -1 stops
                // the following code from adding a table entry.
                if (code == clear)
                {
                    codeSize = minCodeSize + 1;
                    next = end + 1;
                    old = -1;
                    continue;
                }
                if (code == end)
                    break;

                int c;
                byte firstByte;
                if (code < next)
                {
                    c = code;
                    firstByte = FirstByte(code, prefix, suffix);
                }
                else if (code == next && old >= 0)
                {
                    firstByte = FirstByte(old, prefix, suffix);
                    c = -1;
                }
                else
                {
                    break; // corrupt
                }

                // Each code after the first adds an entry made of old plus the first byte of the
                // current string. The width grows when next reaches 2^codeSize, for example from 3
                // to 4 bits at 8, up to a limit of 12.
                if (old >= 0 && next < 4096)
                {
                    prefix[next] = old;
                    suffix[next] = firstByte;
                    length[next] = length[old] + 1;
                    next++;
                    if (next == (1 << codeSize) && codeSize < 12)
                        codeSize++;
                }
                if (c < 0)
                    c = next - 1;

                // The string is rebuilt by following prefix links back from its last byte, filling
                // stack from the end so that it comes out in order.
                int len = length[c];
                int x = c;
                for (int i = len - 1; i >= 0; i--)
                {
                    stack[i] = suffix[x];
                    x = prefix[x];
                }
                // The copy is clipped to expected, so an overlong stream cannot run past outBuf.
                int copy = Math.Min(len, expected - filled);
                Array.Copy(stack, 0, outBuf, filled, copy);
                filled += copy;
                old = c;
            }
            return outBuf;
        }

        private static byte FirstByte(int code, int[] prefix, byte[] suffix)
        {
            while (prefix[code] >= 0)
                code = prefix[code];
            return suffix[code];
        }
    }
}
