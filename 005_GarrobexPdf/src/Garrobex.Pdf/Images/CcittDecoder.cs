namespace Garrobex.Pdf.Images;

/// <summary>
/// CCITT fax decoder for <c>/CCITTFaxDecode</c> (ITU-T T.4 and T.6): Group 3 one-dimensional
/// (K = 0), Group 3 two-dimensional (K &gt; 0) and Group 4 (K &lt; 0). Rows come out as packed
/// 1-bit samples, 0 for black unless BlackIs1. The two-dimensional row decoder is shared with
/// JBIG2 MMR regions.
/// </summary>
public static class CcittDecoder
{
    // Two-dimensional coding modes (T.4 Table 4).
    private const int ModePass = 1, ModeHorizontal = 2, ModeVertical0 = 6;

    // Lookup tables keyed by the next 13 bits: (code length << 16) | run length, 0 = no code.
    private static readonly int[] WhiteTable = BuildRunTable(WhiteCodes());
    private static readonly int[] BlackTable = BuildRunTable(BlackCodes());
    // Lookup keyed by the next 7 bits: (code length << 8) | mode, 0 = no code.
    private static readonly int[] ModeTable = BuildModeTable();

    /// <summary>
    /// Decodes CCITT fax data into <paramref name="rows"/> packed rows of
    /// <paramref name="columns"/> 1-bit samples. Rows the data does not reach stay white.
    /// </summary>
    public static byte[] Decode(byte[] data, int k, int columns, int rows, bool blackIs1, bool byteAlign,
        PdfDiagnostics? diag)
    {
        columns = Math.Max(1, columns);
        rows = Math.Max(0, rows);
        int rowBytes = (columns + 7) / 8;
        var output = new byte[(long)rowBytes * rows];
        if (!blackIs1)
            Array.Fill(output, (byte)0xFF);

        var reader = new BitReader(data, 0, data.Length);
        var refLine = new int[columns + 3];
        var line = new int[columns + 3];
        int refCount = 0;
        int row = 0;
        for (; row < rows; row++)
        {
            // End-of-line codes, with any fill before them, may precede a row.
            int eols = 0;
            while (!reader.AtEnd)
            {
                uint next = reader.Peek(12);
                if (next == 1) { reader.Skip(12); eols++; }
                else if (next == 0) reader.Skip(1);
                else break;
            }
            if (reader.AtEnd || eols >= 2)
                break;   // data ends, or RTC / EOFB
            if (eols == 0 && byteAlign)
                reader.AlignToByte();

            bool twoD = k < 0;
            if (k > 0)
            {
                twoD = reader.Read(1) == 0;
                if (reader.Peek(12) == 1)
                    break;   // RTC: EOL + 1 repeated
            }

            int n;
            bool ok = twoD
                ? DecodeRow2D(reader, refLine, refCount, columns, line, out n)
                : DecodeRow1D(reader, columns, line, out n);
            if (!ok)
            {
                if (k >= 0 || reader.Peek(12) != 1)   // a G4 EOFB is a normal end
                    diag?.Warn($"CCITT: bad code in row {row + 1}; the rest of the image is left white");
                break;
            }

            int offset = row * rowBytes;
            byte blackBit = blackIs1 ? (byte)1 : (byte)0;
            for (int i = 0; i < n; i += 2)
            {
                int start = line[i], end = i + 1 < n ? line[i + 1] : columns;
                for (int x = start; x < end; x++)
                {
                    int mask = 0x80 >> (x & 7);
                    if (blackBit == 1) output[offset + (x >> 3)] |= (byte)mask;
                    else output[offset + (x >> 3)] &= (byte)~mask;
                }
            }
            (line, refLine) = (refLine, line);
            refCount = n;
        }
        if (row < rows)
            diag?.Warn($"CCITT: data ended after {row} of {rows} rows");
        return output;
    }

    /// <summary>
    /// Decodes one two-dimensionally coded row (T.4 §4.2, T.6) against the reference row's
    /// changing elements. <paramref name="line"/> receives the row's changing elements (the
    /// first is where the row turns black); returns false at EOL/EOFB, an unknown code or the
    /// end of the data.
    /// </summary>
    public static bool DecodeRow2D(BitReader r, int[] refChanges, int refCount, int width, int[] line, out int n)
    {
        n = 0;
        if (r.AtEnd)
            return false;
        int a0 = -1, colour = 0, bi = 0;
        while (a0 < width)
        {
            int entry = ModeTable[r.Peek(7)];
            if (entry == 0)
                return false;
            r.Skip(entry >> 8);
            int mode = entry & 0xFF;

            // b1: first change on the reference row right of a0 to the colour opposite a0's;
            // b2: the change after it.
            while (bi > 0 && refChanges[bi - 1] > a0) bi--;
            while (bi < refCount && (refChanges[bi] <= a0 || (bi & 1) != colour)) bi++;
            int b1 = bi < refCount ? refChanges[bi] : width;
            int b2 = bi + 1 < refCount ? refChanges[bi + 1] : width;

            if (mode == ModePass)
            {
                a0 = b2;
            }
            else if (mode == ModeHorizontal)
            {
                int run1 = ReadRun(r, colour);
                int run2 = run1 < 0 ? -1 : ReadRun(r, colour ^ 1);
                if (run2 < 0)
                    return false;
                int a1 = Math.Max(a0, 0) + run1;
                int a2 = a1 + run2;
                if (!AddChange(line, ref n, a1, width) || !AddChange(line, ref n, a2, width))
                    return false;
                a0 = a2;
            }
            else
            {
                int a1 = Math.Max(Math.Max(a0, 0), b1 + (mode - ModeVertical0));
                if (!AddChange(line, ref n, a1, width))
                    return false;
                a0 = a1;
                colour ^= 1;
            }
        }
        return true;
    }

    /// <summary>One modified-Huffman row: alternating white and black runs from white.</summary>
    private static bool DecodeRow1D(BitReader r, int width, int[] line, out int n)
    {
        n = 0;
        int a0 = 0, colour = 0;
        while (a0 < width)
        {
            int run = ReadRun(r, colour);
            if (run < 0)
                return false;
            a0 += run;
            if (!AddChange(line, ref n, a0, width))
                return false;
            colour ^= 1;
        }
        return true;
    }

    /// <summary>Records a changing element. Changes at or past the row's end are dropped, and
    /// two changes at the same place cancel (a zero-length run).</summary>
    private static bool AddChange(int[] line, ref int n, int x, int width)
    {
        if (x >= width)
            return true;
        if (n > 0 && x <= line[n - 1])
        {
            n--;
            return true;
        }
        if (n >= line.Length)
            return false;
        line[n++] = x;
        return true;
    }

    /// <summary>A run of the given colour (0 white, 1 black): make-up codes then a terminating
    /// code. Returns -1 for a code that is not in the table.</summary>
    private static int ReadRun(BitReader r, int colour)
    {
        int[] table = colour == 0 ? WhiteTable : BlackTable;
        int total = 0;
        while (true)
        {
            int entry = table[r.Peek(13)];
            if (entry == 0)
                return -1;
            r.Skip(entry >> 16);
            int run = entry & 0xFFFF;
            total += run;
            if (run < 64)
                return total;
        }
    }

    private static int[] BuildRunTable((string Code, int Run)[] codes)
    {
        var table = new int[1 << 13];
        foreach (var (code, run) in codes)
        {
            int len = code.Length;
            int prefix = Convert.ToInt32(code, 2) << (13 - len);
            for (int i = 0; i < 1 << (13 - len); i++)
                table[prefix | i] = (len << 16) | run;
        }
        return table;
    }

    private static int[] BuildModeTable()
    {
        var codes = new (string Code, int Mode)[]
        {
            ("0001", ModePass), ("001", ModeHorizontal),
            ("0000010", ModeVertical0 - 3), ("000010", ModeVertical0 - 2), ("010", ModeVertical0 - 1),
            ("1", ModeVertical0),
            ("011", ModeVertical0 + 1), ("000011", ModeVertical0 + 2), ("0000011", ModeVertical0 + 3),
        };
        var table = new int[1 << 7];
        foreach (var (code, mode) in codes)
        {
            int len = code.Length;
            int prefix = Convert.ToInt32(code, 2) << (7 - len);
            for (int i = 0; i < 1 << (7 - len); i++)
                table[prefix | i] = (len << 8) | mode;
        }
        return table;
    }

    // T.4 Tables 2 and 3: terminating codes (runs 0–63), then make-up codes.
    private static (string, int)[] WhiteCodes() => Terminating(
    [
        "00110101", "000111", "0111", "1000", "1011", "1100", "1110", "1111",
        "10011", "10100", "00111", "01000", "001000", "000011", "110100", "110101",
        "101010", "101011", "0100111", "0001100", "0001000", "0010111", "0000011", "0000100",
        "0101000", "0101011", "0010011", "0100100", "0011000", "00000010", "00000011", "00011010",
        "00011011", "00010010", "00010011", "00010100", "00010101", "00010110", "00010111", "00101000",
        "00101001", "00101010", "00101011", "00101100", "00101101", "00000100", "00000101", "00001010",
        "00001011", "01010010", "01010011", "01010100", "01010101", "00100100", "00100101", "01011000",
        "01011001", "01011010", "01011011", "01001010", "01001011", "00110010", "00110011", "00110100",
    ],
    [
        "11011", "10010", "010111", "0110111", "00110110", "00110111", "01100100", "01100101",
        "01101000", "01100111", "011001100", "011001101", "011010010", "011010011", "011010100", "011010101",
        "011010110", "011010111", "011011000", "011011001", "011011010", "011011011", "010011000", "010011001",
        "010011010", "011000", "010011011",
    ]);

    private static (string, int)[] BlackCodes() => Terminating(
    [
        "0000110111", "010", "11", "10", "011", "0011", "0010", "00011",
        "000101", "000100", "0000100", "0000101", "0000111", "00000100", "00000111", "000011000",
        "0000010111", "0000011000", "0000001000", "00001100111", "00001101000", "00001101100", "00000110111", "00000101000",
        "00000010111", "00000011000", "000011001010", "000011001011", "000011001100", "000011001101", "000001101000", "000001101001",
        "000001101010", "000001101011", "000011010010", "000011010011", "000011010100", "000011010101", "000011010110", "000011010111",
        "000001101100", "000001101101", "000011011010", "000011011011", "000001010100", "000001010101", "000001010110", "000001010111",
        "000001100100", "000001100101", "000001010010", "000001010011", "000000100100", "000000110111", "000000111000", "000000100111",
        "000000101000", "000001011000", "000001011001", "000000101011", "000000101100", "000001011010", "000001100110", "000001100111",
    ],
    [
        "0000001111", "000011001000", "000011001001", "000001011011", "000000110011", "000000110100", "000000110101", "0000001101100",
        "0000001101101", "0000001001010", "0000001001011", "0000001001100", "0000001001101", "0000001110010", "0000001110011", "0000001110100",
        "0000001110101", "0000001110110", "0000001110111", "0000001010010", "0000001010011", "0000001010100", "0000001010101", "0000001011010",
        "0000001011011", "0000001100100", "0000001100101",
    ]);

    /// <summary>Terminating and make-up codes of one colour plus the shared extended make-up
    /// codes (T.4 Table 3, runs 1792–2560).</summary>
    private static (string, int)[] Terminating(string[] terminating, string[] makeUp)
    {
        string[] extended =
        [
            "00000001000", "00000001100", "00000001101", "000000010010", "000000010011", "000000010100",
            "000000010101", "000000010110", "000000010111", "000000011100", "000000011101", "000000011110",
            "000000011111",
        ];
        var codes = new List<(string, int)>();
        for (int i = 0; i < terminating.Length; i++) codes.Add((terminating[i], i));
        for (int i = 0; i < makeUp.Length; i++) codes.Add((makeUp[i], 64 * (i + 1)));
        for (int i = 0; i < extended.Length; i++) codes.Add((extended[i], 1792 + 64 * i));
        return codes.ToArray();
    }

    /// <summary>Most-significant-bit-first reader over a byte range; bits past the range read as 0.</summary>
    public sealed class BitReader
    {
        private readonly byte[] _data;
        private readonly int _start;
        private readonly long _bitLength;
        private long _pos;

        /// <summary>Reads <paramref name="length"/> bytes of <paramref name="data"/> from <paramref name="start"/>.</summary>
        public BitReader(byte[] data, int start, int length)
        {
            _data = data;
            _start = Math.Clamp(start, 0, data.Length);
            _bitLength = Math.Clamp(length, 0, data.Length - _start) * 8L;
        }

        /// <summary>Bits read so far, counted from the start of the range.</summary>
        public long Position => _pos;

        internal bool AtEnd => _pos >= _bitLength;

        /// <summary>Reads up to 32 bits, first bit most significant.</summary>
        public uint Read(int bits)
        {
            uint v = Peek(bits);
            _pos += bits;
            return v;
        }

        /// <summary>Moves to the next byte boundary (no move if already on one).</summary>
        public void AlignToByte() => _pos = (_pos + 7) & ~7L;

        /// <summary>Moves on by <paramref name="bits"/> bits.</summary>
        public void Skip(int bits) => _pos += bits;

        internal uint Peek(int bits)
        {
            ulong v = 0;
            long p = _pos;
            int need = bits;
            while (need > 0)
            {
                int bitOff = (int)(p & 7);
                int take = Math.Min(8 - bitOff, need);
                int b = p < _bitLength ? _data[_start + (int)(p >> 3)] : 0;
                v = (v << take) | (uint)((b >> (8 - bitOff - take)) & ((1 << take) - 1));
                need -= take;
                p += take;
            }
            return (uint)v;
        }
    }
}
