/*
 * Decodes a JPEG byte array into a JpegImage whose samples are 8-bit and interleaved per pixel.
 * Decode makes a fresh decoder and runs DecodeCore. ParseMarkers walks the marker segments,
 * reading quantization and Huffman tables and the frame header, and decodes each scan into
 * per-component coefficient buffers. BuildOutput then dequantizes each block and runs an inverse
 * DCT into a per-component sample plane. Interleave upsamples those planes to full image size and
 * packs them. The read cursor, bit buffer, EOB run and DC predictors are instance fields shared by
 * every step, so each decoder instance is used for one pass only. ReadInfo stops as soon as the
 * frame header has been read.
 */
using System.Runtime.CompilerServices;

namespace Garrobex.Pdf.Images;

/// <summary>Decoded baseline/progressive DCT JPEG: interleaved 8-bit samples (1, 3 or 4 components).</summary>
public sealed class JpegImage
{
    public int Width { get; init; }
    public int Height { get; init; }
    public int Components { get; init; }
    /// <summary>Row-major, <see cref="Components"/> bytes per pixel, no padding.</summary>
    public byte[] Data { get; init; } = [];
    /// <summary>Adobe APP14 transform flag: 0 = CMYK/YCCK as-is, 1 = YCbCr, 2 = YCCK. -1 = no marker.</summary>
    public int AdobeTransform { get; init; } = -1;
    /// <summary>
    /// AdobeTransform stays -1 unless an APP14 segment with at least 12 payload bytes precedes the
    /// scans. Without that marker, NeedsYccTransform below converts three-component data unless the
    /// component ids are R, G, B. Four-component data is converted only when the transform is 2.
    /// </summary>
    public bool HasAdobeMarker => AdobeTransform >= 0;
    /// <summary>3-component data needs YCbCr → RGB at draw time.</summary>
    public bool NeedsYccTransform => Components == 3
        ? (AdobeTransform >= 0 ? AdobeTransform != 0
            : ComponentIds is [82, 71, 66] ? false  // 'R','G','B' ids are already RGB
            : true)
        : Components == 4 && AdobeTransform == 2;
    /// <summary>APP0 "JFIF" marker present.</summary>
    public bool HasJfifMarker { get; init; }
    /// <summary>
    /// Ids in frame-header order, which is also the order of the samples within each pixel of Data.
    /// </summary>
    public int[] ComponentIds { get; init; } = [];
}

/// <summary>
/// Baseline + progressive 8-bit Huffman-coded JPEG decoder. Handles multi-component
/// frames, non-square sampling factors (4:2:0 / 4:1:1 / 4:4:0) and restart markers.
/// Lossless, hierarchical and arithmetic-coded frames fail fast. Decode-or-throw.
/// </summary>
public sealed class JpegDecoder
{
    /// <summary>
    /// Maps a zigzag scan position k to its row-major index in the 8x8 block. Quant tables and
    /// coefficients are both stored through it, so BuildOutput can multiply them index by index.
    /// </summary>
    private static readonly int[] ZigZag =
    [
         0,  1,  8, 16,  9,  2,  3, 10, 17, 24, 32, 25, 18, 11,  4,  5,
        12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13,  6,  7, 14, 21, 28,
        35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51,
        58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63,
    ];
    /// <summary>
    /// Built once for the whole process; see BuildCos for the layout.
    /// </summary>
    private static readonly float[] CosTable = BuildCos();

    private readonly byte[] _d;
    /// <summary>
    /// Single read cursor shared by the marker parser, the table readers and the bit reader, so
    /// their calls must happen in stream order.
    /// </summary>
    private int _p;
    private int _width, _height;
    /// <summary>
    /// MCU grid size; an MCU covers 8*_maxH by 8*_maxV pixels.
    /// </summary>
    private int _mcusPerLine, _mcusPerColumn;
    private int _maxH, _maxV;
    private bool _progressive;
    /// <summary>
    /// Count of MCUs (or blocks, in a single-component scan) between restart markers; 0 means the
    /// scan has none.
    /// </summary>
    private int _restartInterval;
    private bool _jfif;
    private int _adobeTransform = -1;

    /// <summary>
    /// Quant and Huffman tables are indexed by the two low bits of their id, so slots are 0 to 3; a
    /// later table with the same id replaces the earlier one.
    /// </summary>
    private readonly ushort[][] _quant = new ushort[4][];
    private readonly HuffmanTable[] _dcTables = new HuffmanTable[4];
    private readonly HuffmanTable[] _acTables = new HuffmanTable[4];
    private Component[] _components = [];

    /// <summary>
    /// Number of further blocks in the current progressive AC band that carry no new coefficients;
    /// it carries over from block to block within a scan and is reset at each scan start and
    /// restart marker.
    /// </summary>
    private int _eobrun;
    /// <summary>
    /// _bitBuf holds one entropy-coded byte and _bitCount says how many of its bits are still
    /// unread.
    /// </summary>
    private int _bitBuf, _bitCount;
    /// <summary>
    /// Set once the bit reader meets a marker, a missing table or the end of data; from then on it
    /// yields 0 bits.
    /// </summary>
    private bool _hitMarker;

    /// <summary>
    /// All parse state lives in the instance, which is why Decode and ReadInfo each build their
    /// own.
    /// </summary>
    private JpegDecoder(byte[] data) { _d = data; }

    /// <summary>
    /// Unsupported or malformed headers throw PdfException. Running out of entropy data leaves the
    /// remaining coefficients untouched instead of throwing.
    /// </summary>
    public static JpegImage Decode(byte[] data) => new JpegDecoder(data).DecodeCore();

    /// <summary>Peeks only the SOF — (width, height, components, adobeTransform).</summary>
    public static (int, int, int, int)? ReadInfo(byte[] data)
    {
        // Any exception gives null. Data with no SOF at all still gives (0, 0, 0, -1), not null.
        // An APP14 segment placed after the SOF is not seen here, because parsing stops at the
        // frame header.
        try
        {
            var dec = new JpegDecoder(data);
            dec.ParseMarkers(headerOnly: true);
            return (dec._width, dec._height, dec._components.Length, dec._adobeTransform);
        }
        catch { return null; }
    }

    /// <summary>
    /// Returning 0 past the end lets truncated headers parse as zeros. U16 is big-endian.
    /// </summary>
    private int U8() => _p < _d.Length ? _d[_p++] : 0;                 // reads past the end return 0
    private int U16() => (U8() << 8) | U8();

    private JpegImage DecodeCore()
    {
        ParseMarkers();
        // Fails when no supported SOF was found, including when no SOI was found at all.
        if (_components.Length == 0 || _width <= 0 || _height <= 0)
        {
            throw new PdfException("JPEG: no frame");
        }

        // Every scan must already be decoded at this point, because progressive scans keep adding
        // bits to the same coefficients and BuildOutput discards them afterwards.
        foreach (Component c in _components)
        {
            BuildOutput(c);
        }

        return Interleave();
    }

    /// <summary>
    /// Walks marker segments from SOI. Scan data is handled inline: the entropy-coded segment is
    /// decoded in <see cref="ReadSosAndDecodeScan"/>, which leaves the read position at the marker
    /// that ended the scan. Multiple scans fill the coefficient buffers incrementally.
    /// </summary>
    private void ParseMarkers(bool headerOnly = false)
    {
        // Both Decode and ReadInfo start from byte 0.
        _p = 0;
        // Tolerate leading junk (some producers emit stray bytes before SOI): scan for FF D8.
        while (_p + 1 < _d.Length && !(_d[_p] == 0xFF && _d[_p + 1] == 0xD8))
        {
            _p++;
        }

        // Steps over FF D8. If no SOI exists, _p ends up past the data, the loop never runs and
        // DecodeCore throws.
        _p += 2;
        bool haveFrame = false;

        while (_p < _d.Length)
        {
            // find next marker
            if (U8() != 0xFF)
            {
                continue;
            }

            int marker = U8();
            // Runs of FF fill bytes before a marker code collapse into one marker.
            while (marker == 0xFF)
            {
                marker = U8();
            }

            if (marker == 0)
            {
                continue;    // stuffed byte outside a scan
            }
            if (marker is >= 0xD0 and <= 0xD7)
            {
                continue;    // stray restart marker between segments
            }
            if (marker == 0xD9)
            {
                break;       // EOI
            }
            if (marker == 0xD8)
            {
                continue;    // another SOI
            }

            // The length field counts its own two bytes, so segEnd is the first byte after the
            // segment. For example, an 8-bit DQT holding one table has length 67 = 2 + 1 + 64.
            int segStart = _p;
            int segLen = U16();
            int segEnd = segStart + segLen;
            // A length below 2 or one running past the data makes the segment extend to the end of
            // the data.
            if (segLen < 2 || segEnd > _d.Length)
            {
                segEnd = _d.Length;
            }

            switch (marker)
            {
                case 0xE0: // APP0 JFIF
                    // The test looks only at the first four payload bytes, 'J','F','I','F'.
                    if (segEnd - _p >= 5 && _d[_p] == 'J' && _d[_p + 1] == 'F' && _d[_p + 2] == 'I' && _d[_p + 3] == 'F')
                    {
                        _jfif = true;
                    }

                    break;
                case 0xEE: // APP14 Adobe: transform at payload offset 11 ("Adobe" + ver(2) + flags0(2) + flags1(2) + transform(1))
                    if (segEnd - _p >= 12 && _d[_p] == 'A' && _d[_p + 1] == 'd' && _d[_p + 2] == 'o' && _d[_p + 3] == 'b' && _d[_p + 4] == 'e')
                    {
                        _adobeTransform = _d[_p + 11];
                    }
                    break;
                case 0xDB:
                    // A single DQT or DHT segment may hold several tables; the readers loop until
                    // segEnd.
                    ReadDqt(segEnd);
                    break;
                case 0xC4:
                    ReadDht(segEnd);
                    break;
                case 0xDD:
                    // Reads the restart interval; the cursor is then set to segEnd like any other
                    // segment.
                    _restartInterval = U16();
                    break;
                case 0xC0: // baseline SOF
                case 0xC1: // extended sequential
                case 0xC2: // progressive
                    // C1 is decoded on the same path as baseline; only C2 selects the progressive
                    // branches in DecodeBlock.
                    _progressive = marker == 0xC2;
                    ReadSof();
                    haveFrame = true;
                    // Returns with dimensions and components known, before any scan is touched.
                    if (headerOnly)
                    {
                        return;
                    }

                    break;
                case 0xC3: // lossless SOF
                case 0xC5:
                case 0xC6:
                case 0xC7:
                case 0xC9: // arithmetic variants
                case 0xCA:
                case 0xCB:
                case 0xCD:
                case 0xCE:
                case 0xCF:
                    throw new PdfException($"JPEG: lossless/hierarchical/arithmetic coding is not supported");
                case 0xDA: // SOS — positions at the following entropy-coded data; decode advances _p
                    // A scan needs the component grids and coefficient buffers that ReadSof
                    // allocates.
                    if (!haveFrame)
                    {
                        throw new PdfException("JPEG: scan before frame");
                    }

                    // The SOS length covers only the scan header, not the entropy data, so this
                    // branch skips the jump to segEnd and resumes at the marker where the scan
                    // stopped.
                    ReadSosAndDecodeScan();
                    continue;  // _p is already past this scan
                default:
                    break;   // other APPn, COM, DNL and reserved markers are skipped by length
            }

            // Jumps to the declared end even when a reader stopped early or read past it, so the
            // next marker search starts in the right place.
            _p = segEnd;
        }
    }

    private void ReadDqt(int end)
    {
        // Each table takes 1 + 64 bytes at 8-bit precision or 1 + 128 bytes at 16-bit precision.
        while (_p < end)
        {
            int header = U8();
            int precision = header >> 4;     // 0: 8-bit, else 16-bit
            // For example, header 0x11 means 16-bit entries for table 1; the mask keeps the id
            // inside the four slots.
            int id = header & 0x3;
            var table = new ushort[64];
            for (int i = 0; i < 64; i++)
            {
                // Stores in natural row-major order, matching how coefficients are stored.
                table[ZigZag[i]] = (ushort)(precision == 0 ? U8() : U16());
            }

            _quant[id] = table;
        }
    }

    private void ReadDht(int end)
    {
        while (_p < end)
        {
            int header = U8();
            // Any class other than 0 is stored as an AC table.
            int tableClass = header >> 4;     // 0: DC, 1: AC
            int id = header & 0x3;
            // Counts of codes with lengths 1 to 16; their sum says how many symbol bytes follow.
            byte[] codeLengths = new byte[16];
            int total = 0;
            for (int i = 0; i < 16; i++)
            {
                codeLengths[i] = (byte)U8();
                total += codeLengths[i];
            }

            byte[] values = new byte[total];
            for (int i = 0; i < total; i++)
            {
                values[i] = (byte)U8();
            }

            HuffmanTable table = HuffmanTable.Build(codeLengths, values);
            if (tableClass == 0)
            {
                _dcTables[id] = table;
            }
            else
            {
                _acTables[id] = table;
            }
        }
    }

    private void ReadSof()
    {
        // Only 8-bit sample precision is decoded; 12-bit frames throw here.
        int precision = U8();
        if (precision != 8)
        {
            throw new PdfException($"JPEG: {precision}-bit precision is not supported");
        }

        // The frame header stores height before width.
        _height = U16();
        _width = U16();
        int componentCount = U8();
        if (componentCount is <= 0 or > 4)
        {
            throw new PdfException("JPEG: bad component count");
        }

        _components = new Component[componentCount];
        _maxH = _maxV = 1;
        for (int i = 0; i < componentCount; i++)
        {
            var c = new Component { Id = U8() };
            int hv = U8();
            // Zero sampling factors are raised to 1, which keeps the block grids non-empty and
            // avoids dividing by zero in Interleave.
            c.H = Math.Max(1, hv >> 4);
            c.V = Math.Max(1, hv & 0xF);
            // Quant table selector, masked to 0 to 3.
            c.Tq = U8() & 3;
            _components[i] = c;
            _maxH = Math.Max(_maxH, c.H);
            _maxV = Math.Max(_maxV, c.V);
        }

        // A height of 0 means it is given later by a DNL marker; DNL segments are skipped by
        // length, so the frame is decoded one pixel tall.
        if (_height == 0)
        {
            _height = 1;   // DNL marker case
        }

        // Caps the pixel count before any buffer is allocated.
        if ((long)_width * _height > 80_000_000)
        {
            throw new PdfException("JPEG: image too large");
        }

        // For example, 4:2:0 with width 100 and _maxH 2 gives ceil(100/16) = 7 MCUs per line.
        _mcusPerLine = (int)Math.Ceiling(_width / (8.0 * _maxH));
        _mcusPerColumn = (int)Math.Ceiling(_height / (8.0 * _maxV));

        foreach (Component c in _components)
        {
            // BlocksPerLine covers only the component's own samples, while the Alloc sizes cover
            // whole MCUs. Width 100 at 4:2:0 gives luma (H=2) 13 blocks and 14 allocated, and
            // chroma (H=1) 7 and 7.
            c.BlocksPerLine = (int)Math.Ceiling(Math.Ceiling(_width * c.H / (double)_maxH) / 8.0);
            c.BlocksPerColumn = (int)Math.Ceiling(Math.Ceiling(_height * c.V / (double)_maxV) / 8.0);
            c.BlocksPerLineAlloc = _mcusPerLine * c.H;
            c.BlocksPerColumnAlloc = _mcusPerColumn * c.V;
            // 64 coefficients per block, blocks laid out row by row across the allocated grid.
            c.Coeffs = new short[c.BlocksPerLineAlloc * c.BlocksPerColumnAlloc * 64];
        }
    }

    /// <summary>Reads one scan header, then decodes its entropy-coded data. Leaves <see cref="_p"/> on the ending marker.</summary>
    private void ReadSosAndDecodeScan()
    {
        int comps = U8();
        var scanComponents = new System.Collections.Generic.List<Component>();
        for (int j = 0; j < comps; j++)
        {
            int id = U8();
            int tables = U8();
            // Matches the scan's component id against the frame. If no id matches, the frame
            // component at the same position j is used; if j is also out of range, the entry is
            // dropped.
            Component c = Array.Find(_components, x => x.Id == id) ?? (j < _components.Length ? _components[j] : null!);
            if (c != null)
            {
                // High nibble picks the DC table and low nibble the AC table.
                c.DcTable = _dcTables[(tables >> 4) & 3];
                c.AcTable = _acTables[tables & 3];
                scanComponents.Add(c);
            }
        }

        // Ss and Se bound the spectral band. ssa receives the high nibble (Ah, previous bit
        // position) and sal the low nibble (Al, point transform), which DecodeBlock takes as ah
        // and al.
        int ss = U8();
        int se = U8();
        int ah = U8();
        int ssa = (ah >> 4) & 0xF, sal = ah & 0xF;
        // Sequential frames ignore these fields and always decode the full band of every block.
        if (!_progressive)
        {
            ss = 0;
            se = 63;
            ssa = 0;
            sal = 0;
        }

        // Each scan starts byte-aligned, with empty EOB run and DC predictors at zero.
        _bitBuf = 0;
        _bitCount = 0;
        _hitMarker = false;
        _eobrun = 0;
        foreach (Component c in _components)
        {
            c.Pred = 0;
        }

        // A single-component scan is non-interleaved and walks that component's own block grid.
        // Otherwise each MCU decodes H×V blocks per component in order; 4:2:0 gives 4 Y, 1 Cb and
        // 1 Cr.
        bool single = scanComponents.Count == 1;
        int scanItems = single
            ? scanComponents[0].BlocksPerLine * scanComponents[0].BlocksPerColumn
            : _mcusPerLine * _mcusPerColumn;
        // Without DRI the whole scan is one interval.
        int interval = _restartInterval > 0 ? _restartInterval : int.MaxValue;
        int block = 0;
        while (block < scanItems)
        {
            // decode one restart interval
            for (int n = 0; n < interval && block < scanItems; n++, block++)
            {
                if (single)
                {
                    Component c = scanComponents[0];
                    // Converts the running block number to coordinates inside the component's
                    // unpadded grid.
                    int dy = block / c.BlocksPerLine, dx = block % c.BlocksPerLine;
                    DecodeBlock(c, dy, dx, ss, se, ssa, sal);
                }
                else
                {
                    int mcuRow = block / _mcusPerLine, mcuCol = block % _mcusPerLine;
                    foreach (Component c in scanComponents)
                    {
                        for (int y = 0; y < c.V; y++)
                        {
                            for (int x = 0; x < c.H; x++)
                            {
                                // Block coordinates in the padded, allocated grid of this
                                // component.
                                DecodeBlock(c, (mcuRow * c.V) + y, (mcuCol * c.H) + x, ss, se, ssa, sal);
                            }
                        }
                    }
                }

                if (_hitMarker && _bitCount == 0)
                {
                    break;   // ran off the end of entropy data: rest of interval is zeros
                }
            }

            // Restart markers are byte-aligned, so any leftover bits of the last byte are dropped.
            _bitBuf = 0;
            _bitCount = 0;

            // expect a restart marker
            int need = FindMarker();
            if (need < 0)
            {
                return;    // no marker left in the data
            }

            if (need is >= 0xD0 and <= 0xD7)
            {
                // Steps over FF Dn and resets the EOB run and every DC predictor, as decoding
                // after a restart requires.
                _p += 2;
                _hitMarker = false;
                _eobrun = 0;
                foreach (Component c in _components)
                {
                    c.Pred = 0;
                }
            }
            else
            {
                // Any other marker ends the scan, and ParseMarkers continues from it.
                return;    // _p at the ending marker
            }
        }

        // position at the ending marker
        FindMarker();
    }

    /// <summary>First marker at or after the current position (non-stuffed); -1 if none.</summary>
    private int FindMarker()
    {
        // Skips FF 00 stuffing pairs and FF FF fill bytes; returns the marker code without moving
        // past it.
        while (_p + 1 < _d.Length)
        {
            if (_d[_p] == 0xFF && _d[_p + 1] != 0 && _d[_p + 1] != 0xFF)
            {
                return _d[_p + 1];
            }

            _p++;
        }

        return -1;
    }

    private int ReadBit()
    {
        // Bits are refilled one byte at a time and handed out most significant bit first; b = 0xA0
        // yields 1, 0, 1, 0, 0, ...
        if (_bitCount == 0)
        {
            if (_p >= _d.Length)
            {
                _hitMarker = true;
                return 0;
            }

            int b = _d[_p];
            if (b == 0xFF)
            {
                // An FF in the last byte is treated as if EOI followed it.
                int next = _p + 1 < _d.Length ? _d[_p + 1] : 0xD9;
                if (next == 0x00)
                {
                    // The pair FF 00 costs two bytes and yields one 0xFF data byte.
                    _p += 2;                       // stuffed: a real 0xFF in entropy data
                }
                else if (next == 0xFF)
                {
                    _p++;                          // fill byte — re-evaluate at the new position
                    return ReadBit();
                }
                else
                {
                    // _p stays on the FF so FindMarker sees the marker, and since _bitCount stays
                    // 0 every later call takes this branch again.
                    _hitMarker = true;             // a real marker: end the bitstream
                    return 0;
                }
            }
            else
            {
                _p++;
            }

            _bitBuf = b;
            _bitCount = 8;
        }

        _bitCount--;
        return (_bitBuf >> _bitCount) & 1;
    }

    /// <summary>
    /// Reads n bits, most significant first; n = 0 gives 0.
    /// </summary>
    private int Receive(int n)
    {
        int v = 0;
        for (int i = 0; i < n; i++)
        {
            v = (v << 1) | ReadBit();
        }

        return v;
    }

    private int ReceiveExtend(int s)
    {
        if (s == 0)
        {
            return 0;
        }

        if (s > 16)
        {
            return 0;   // corrupt category byte: treat as a zero diff/coefficient
        }

        int v = Receive(s);
        // Extends to a signed value: with s = 3, v = 2 gives 2 - 8 + 1 = -5, while v = 5 stays 5.
        return v < (1 << (s - 1)) ? v - (1 << s) + 1 : v;
    }

    private int DecodeHuffman(HuffmanTable t)
    {
        // A scan that names an undefined table stops decoding as though a marker had been reached.
        if (t == null)
        {
            _hitMarker = true;
            return 0;
        }

        int code = 0;
        // Canonical decoding: after i bits the code matches if it lies in MinCode[i]..MaxCode[i],
        // and its symbol sits at ValPtr[i] + code - MinCode[i].
        for (int i = 1; i <= 16; i++)
        {
            code = (code << 1) | ReadBit();
            if (t.MaxCode[i] >= 0 && code <= t.MaxCode[i] && code >= t.MinCode[i])
            {
                int index = t.ValPtr[i] + code - t.MinCode[i];
                return index < t.Values.Length ? t.Values[index] : 0;
            }

            if (_hitMarker && _bitCount == 0)
            {
                return 0;    // ran past end of data: stop decoding blocks to zero
            }
        }

        // No match within 16 bits gives symbol 0, which ends the block for AC and means a zero
        // difference for DC.
        return 0;
    }

    private void DecodeBlock(Component c, int row, int col, int ss, int se, int ah, int al)
    {
        // Blocks outside the allocated grid still consume their bits so the next block starts at
        // the right bit.
        if (row >= c.BlocksPerColumnAlloc || col >= c.BlocksPerLineAlloc)
        {
            SkipBlock(c, ss, se, ah, al);
            return;
        }

        // For example, row 1, col 2 in a 14-block-wide grid starts at (14 + 2) * 64 = 1024.
        int blockOffset = ((row * c.BlocksPerLineAlloc) + col) * 64;
        short[] coeffs = c.Coeffs;

        if (!_progressive)
        {
            // DC: a category t followed by t extra bits gives the difference, which is added to
            // the component's running predictor.
            int t = DecodeHuffman(c.DcTable);
            int diff = t == 0 ? 0 : ReceiveExtend(t);
            c.Pred += diff;
            coeffs[blockOffset] = (short)c.Pred;

            int k = 1;
            while (k < 64)
            {
                int rs = DecodeHuffman(c.AcTable);
                // The high nibble is a run of zeros and the low nibble is the coefficient size;
                // run 15 with size 0 skips 16 positions.
                int s = rs & 0xF, r = rs >> 4;
                if (s == 0)
                {
                    if (r < 15)
                    {
                        break;      // EOB
                    }

                    k += 16;
                    continue;
                }

                // Skips r zero coefficients before placing the next one.
                k += r;
                if (k > 63)
                {
                    break;
                }

                coeffs[blockOffset + ZigZag[k]] = (short)ReceiveExtend(s);
                k++;
            }
            return;
        }

        // progressive scans -----------------------------------------------------
        if (ss == 0)
        {
            // First DC scan: the predicted value is scaled by 2^Al. For example, a predictor of 5
            // with al = 1 stores 10.
            if (ah == 0)
            {
                int t = DecodeHuffman(c.DcTable);
                int diff = t == 0 ? 0 : ReceiveExtend(t);
                c.Pred += diff;
                coeffs[blockOffset] = (short)(c.Pred << al);
            }
            else if (ReadBit() != 0)
            {
                // DC refinement costs one raw bit per block, which sets bit al.
                coeffs[blockOffset] |= (short)(1 << al);
            }
        }
        else if (ah == 0)
        {
            // This block is covered by an earlier EOB run and contributes no bits in this band.
            if (_eobrun > 0)
            {
                _eobrun--;
                return;
            }

            int k = ss;
            while (k <= se)
            {
                int rs = DecodeHuffman(c.AcTable);
                int s = rs & 0xF, r = rs >> 4;
                if (s == 0)
                {
                    if (r < 15)
                    {
                        // The EOB run spans 2^r plus r extra bits of blocks, including this one.
                        // For example, r = 2 with extra bits 3 leaves 4 + 3 - 1 = 6 later blocks
                        // to skip.
                        _eobrun = (1 << r) - 1;
                        if (r > 0)
                        {
                            _eobrun += Receive(r);
                        }

                        break;
                    }

                    k += 16;
                    continue;
                }

                k += r;
                if (k > 63)
                {
                    break;
                }

                coeffs[blockOffset + ZigZag[k]] = (short)(ReceiveExtend(s) * (1 << al));
                k++;
            }
        }
        else
        {
            // successive approximation, AC
            int k = ss;
            // bit and negBit are the refinement step for positive and negative coefficients at
            // position al.
            int bit = 1 << al;
            int negBit = -1 << al;

            if (_eobrun <= 0)
            {
                while (k <= se)
                {
                    int rs = DecodeHuffman(c.AcTable);
                    int s = rs & 0xF, r = rs >> 4;
                    int newEnd = 0;
                    if (s != 0)
                    {
                        // One sign bit fixes the value of the newly significant coefficient, which
                        // is ±2^al.
                        newEnd = ReadBit() != 0 ? bit : negBit;
                    }
                    else if (r < 15)
                    {
                        // This run also counts the current block; the decrement at the end of this
                        // method accounts for it.
                        _eobrun = (1 << r) + Receive(r);
                        // then refine existing nonzero coefficients at the end like a normal eob
                        while (k <= se)
                        {
                            int z = blockOffset + ZigZag[k];
                            // A correction bit is read only for coefficients that are already
                            // nonzero, and it moves the magnitude away from zero unless that bit
                            // is already set.
                            if (coeffs[z] != 0 && ReadBit() != 0 && (coeffs[z] & bit) == 0)
                            {
                                coeffs[z] = (short)(coeffs[z] > 0 ? coeffs[z] + bit : coeffs[z] + negBit);
                            }

                            k++;
                        }

                        break;
                    }

                    // Nonzero positions take correction bits and do not count toward the run; zero
                    // positions use up r. The new coefficient lands on the (r+1)-th zero position,
                    // so r = 2 skips two zeros and places it on the third.
                    while (k <= se)
                    {
                        int z = blockOffset + ZigZag[k];
                        if (coeffs[z] != 0)
                        {
                            if (ReadBit() != 0 && (coeffs[z] & bit) == 0)
                            {
                                coeffs[z] = (short)(coeffs[z] > 0 ? coeffs[z] + bit : coeffs[z] + negBit);
                            }
                        }
                        else
                        {
                            if (r == 0)
                            {
                                if (newEnd != 0)
                                {
                                    coeffs[z] = (short)newEnd;
                                }

                                k++;
                                break;
                            }

                            r--;
                        }

                        k++;
                    }

                    // Stops refining once the data is exhausted, so the loop cannot keep reading
                    // zero bits.
                    if (_hitMarker && _bitCount == 0)
                    {
                        return;
                    }
                }
            }

            // Inside an EOB run, the only bits read are corrections for existing nonzero
            // coefficients from k to se.
            if (_eobrun > 0)
            {
                for (; k <= se; k++)
                {
                    int z = blockOffset + ZigZag[k];
                    if (coeffs[z] != 0 && ReadBit() != 0 && (coeffs[z] & bit) == 0)
                    {
                        coeffs[z] = (short)(coeffs[z] > 0 ? coeffs[z] + bit : coeffs[z] + negBit);
                    }
                }

                _eobrun--;
            }
        }
    }

    /// <summary>Consumes one block's bits for a block outside the allocated grid.</summary>
    private void SkipBlock(Component c, int ss, int se, int ah, int al)
    {
        // decode into a scratch block so the bitstream stays in sync; the result is discarded
        short[] save = c.Coeffs;
        // A temporary 1x1 grid passes DecodeBlock's bounds check and collects the output in a
        // scratch block. The predictor and EOB run still advance as they would for a real block.
        c.Coeffs = new short[64];
        int savedLine = c.BlocksPerLineAlloc, savedCol = c.BlocksPerColumnAlloc;
        c.BlocksPerLineAlloc = 1;
        c.BlocksPerColumnAlloc = 1;
        DecodeBlock(c, 0, 0, ss, se, ah, al);
        c.Coeffs = save;
        c.BlocksPerLineAlloc = savedLine;
        c.BlocksPerColumnAlloc = savedCol;
    }

    /// <summary>
    /// CosTable[x * 8 + u] = C(u)/2 * cos((2x + 1)uπ/16), with C(0) = √½ and C(u) = 1 otherwise. x
    /// is the sample position and u the frequency.
    /// </summary>
    private static float[] BuildCos()
    {
        var t = new float[64];
        for (int x = 0; x < 8; x++)
        {
            for (int u = 0; u < 8; u++)
            {
                t[(x * 8) + u] = (float)(((u == 0 ? Math.Sqrt(0.5) : 1.0) * Math.Cos(((2 * x) + 1) * u * Math.PI / 16.0)) * 0.5);
            }
        }

        return t;
    }

    private void BuildOutput(Component c)
    {
        // Uses the selected table. If that slot is empty it falls back to the first defined table,
        // then to all ones.
        ushort[] quantTable = _quant[c.Tq] ?? _quant.FirstOrDefault(x => x != null) ?? Enumerable.Repeat((ushort)1, 64).ToArray();
        // The plane covers the whole allocated grid, MCU padding included; Interleave clamps reads
        // into it.
        int outLineStride = c.BlocksPerLineAlloc * 8;
        int outBlockRows = c.BlocksPerColumnAlloc * 8;
        c.Output = new byte[outLineStride * outBlockRows];
        c.OutputStride = outLineStride;

        // Stack buffers reused for every block, so no heap allocation happens per block.
        Span<float> rows = stackalloc float[64], outRow = stackalloc float[64];
        for (int blockRow = 0; blockRow < c.BlocksPerColumnAlloc; blockRow++)
        {
            for (int blockCol = 0; blockCol < c.BlocksPerLineAlloc; blockCol++)
            {
                int blockOffset = ((blockRow * c.BlocksPerLineAlloc) + blockCol) * 64;
                bool dcOnly = true;
                for (int j = 0; j < 64; j++)
                {
                    // Dequantizes; coefficients and table are both in natural order.
                    rows[j] = c.Coeffs[blockOffset + j] * quantTable[j];
                    if (j > 0 && rows[j] != 0)
                    {
                        dcOnly = false;
                    }
                }

                int o = (blockRow * 8 * outLineStride) + (blockCol * 8);
                // With all AC terms zero, both IDCT passes scale the DC term by (√½/2)² = 1/8. A
                // dequantized DC of 80 thus fills the block with 10 + 128 = 138.
                if (dcOnly)
                {
                    byte dc = Clamp((rows[0] / 8f) + 128f);
                    for (int j = 0; j < 8; j++)
                    {
                        c.Output.AsSpan(o + (j * outLineStride), 8).Fill(dc);
                    }
                }
                else
                {
                    // row IDCT then column IDCT (type III DCT per axis via CosTable)
                    for (int row = 0; row < 8; row++)
                    {
                        // Horizontal pass: each coefficient row is turned into 8 samples along x.
                        for (int col = 0; col < 8; col++)
                        {
                            float sum = 0;
                            for (int t = 0; t < 8; t++)
                            {
                                sum += CosTable[(col * 8) + t] * rows[(row * 8) + t];
                            }

                            outRow[(row * 8) + col] = sum;
                        }
                    }

                    for (int col = 0; col < 8; col++)
                    {
                        for (int row = 0; row < 8; row++)
                        {
                            float sum = 0;
                            for (int t = 0; t < 8; t++)
                            {
                                // Vertical pass over the intermediate columns, written with the
                                // +128 level shift.
                                sum += CosTable[(row * 8) + t] * outRow[(t * 8) + col];
                            }

                            c.Output[o + (row * outLineStride) + col] = Clamp(sum + 128f);
                        }
                    }
                }
            }
        }

        // BuildOutput therefore runs once per component and only after every scan has been
        // decoded.
        c.Coeffs = [];   // drop the raw coefficient buffer once rendered
    }

    /// <summary>
    /// Rounds half up and saturates to 0..255.
    /// </summary>
    private static byte Clamp(float v) => v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)(v + 0.5f);

    /// <summary>Scales each component to image size, handling non-square sampling and chroma subsampling.
    /// <para>When the maximum sampling factor is an exact multiple of a component's factor, source rows and
    /// columns are found by integer division; otherwise they are scaled proportionally. Indices are clamped
    /// to the component's decoded area.</para>
    /// </summary>
    private JpegImage Interleave()
    {
        int n = _components.Length;
        var data = new byte[_width * _height * n];
        for (int c = 0; c < n; c++)
        {
            Component comp = _components[c];
            // For 4:2:0 chroma, H = 1 and _maxH = 2 give scaleX 2, so col = x / 2. For a
            // non-multiple such as H = 2 with _maxH = 3, the proportional form x * 2 / 3 applies.
            int scaleX = _maxH / comp.H;
            int scaleY = _maxV / comp.V;
            bool evenX = _maxH % comp.H == 0;
            bool evenY = _maxV % comp.V == 0;
            int stride = comp.OutputStride;
            byte[] src = comp.Output;
            // Number of rows in the padded plane; rows past it clamp to the last one.
            int outRows = src.Length / Math.Max(1, stride);

            for (int row = 0; row < _height; row++)
            {
                int srcRow = evenY ? row / scaleY : (int)((long)row * comp.V / _maxV);
                if (srcRow >= outRows)
                {
                    srcRow = outRows - 1;
                }

                int rowOffset = srcRow * stride;
                // Component c of pixel (x, row) sits at (row * _width + x) * n + c.
                int dstBase = (row * _width * n) + c;

                if (scaleX == 1 && evenX)
                {
                    for (int x = 0; x < _width; x++)
                    {
                        // Full-resolution component: same column, clamped to the plane width.
                        data[dstBase + (x * n)] = src[rowOffset + Math.Min(x, stride - 1)];
                    }
                }
                else
                {
                    for (int x = 0; x < _width; x++)
                    {
                        int col = evenX ? x / scaleX : (int)((long)x * comp.H / _maxH);
                        if (col >= stride)
                        {
                            col = stride - 1;
                        }

                        data[dstBase + (x * n)] = src[rowOffset + col];
                    }
                }
            }
        }

        // AdobeTransform and ComponentIds are passed through so NeedsYccTransform can choose the
        // color conversion.
        return new JpegImage
        {
            Width = _width,
            Height = _height,
            Components = n,
            Data = data,
            AdobeTransform = _adobeTransform,
            HasJfifMarker = _jfif,
            ComponentIds = _components.Select(c => c.Id).ToArray(),
        };
    }

    // --- helper types ---------------------------------------------------------

    private sealed class Component
    {
        /// <summary>
        /// Id comes from the frame header, H and V are sampling factors of at least 1, and Tq
        /// selects the quant table.
        /// </summary>
        public int Id, H, V, Tq;
        /// <summary>
        /// Unpadded block counts used by single-component scans; the Alloc counts are whole MCUs
        /// and size Coeffs and Output.
        /// </summary>
        public int BlocksPerLine, BlocksPerColumn;
        public int BlocksPerLineAlloc, BlocksPerColumnAlloc;
        public HuffmanTable? DcTable, AcTable;
        /// <summary>
        /// Running DC predictor, reset per scan and at every restart marker.
        /// </summary>
        public int Pred;
        public short[] Coeffs = [];
        public int OutputStride;
        public byte[] Output = [];
    }

    private sealed class HuffmanTable
    {
        /// <summary>
        /// Indexed by code length 1 to 16; a MaxCode of -1 marks a length with no codes.
        /// </summary>
        public readonly int[] MaxCode = new int[18];
        public readonly int[] ValPtr = new int[17];
        public readonly int[] MinCode = new int[17];
        public byte[] Values = [];
        /// <summary>9-bit lookup: (code length &lt;&lt; 8) | value for codes up to 9 bits.</summary>
        public readonly short[] Fast = new short[512];

        /// <summary>
        /// Canonical codes of one length are consecutive, and the next length starts from the
        /// shifted next code. Counts 0, 2, 1 give 00 and 01 at length 2 and 100 at length 3.
        /// </summary>
        public static HuffmanTable Build(byte[] counts, byte[] values)
        {
            var t = new HuffmanTable { Values = values };
            int code = 0, p = 0;
            for (int i = 1; i <= 16; i++)
            {
                t.ValPtr[i] = p;
                t.MinCode[i] = code;
                code += counts[i - 1];
                p += counts[i - 1];
                t.MaxCode[i] = counts[i - 1] > 0 ? code - 1 : -1;
                code <<= 1;
            }

            t.MaxCode[17] = int.MaxValue;

            code = 0;
            p = 0;
            // Each code of length up to 9 fills 2^(9 - length) entries. Code 01 of length 2 fills
            // 128..255 with (2 << 8) | symbol.
            for (int length = 1; length <= 9; length++)
            {
                for (int j = 0; j < counts[length - 1]; j++)
                {
                    int shift = 9 - length;
                    int start = code << shift;
                    for (int f = 0; f < 1 << shift; f++)
                    {
                        t.Fast[start + f] = (short)((length << 8) | values[p]);
                    }

                    code++;
                    p++;
                }

                code <<= 1;
            }

            return t;
        }
    }
}
