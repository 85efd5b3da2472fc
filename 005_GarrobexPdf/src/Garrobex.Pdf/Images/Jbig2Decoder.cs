/*
 * Decodes a JBIG2 embedded stream into a one-byte-per-pixel page bitmap and returns it packed.
 * Decode creates a blank page, runs the optional globals buffer through ProcessSegments and then
 * the data buffer. ProcessSegments parses each segment header and hands the segment to a
 * type-specific reader. Symbol dictionaries, pattern dictionaries, custom Huffman tables and
 * intermediate regions are stored in dictionaries keyed by segment number, and later segments find
 * them through their referred-segment lists. Region readers decode with MQ arithmetic coding,
 * Huffman tables or MMR, then compose the result into the page or keep it as an intermediate.
 */
using Garrobex.Pdf;

namespace Garrobex.Pdf.Images;

/// <summary>
/// JBIG2 embedded (PDF) stream decoder: page information, symbol/pattern dictionaries,
/// text/halftone/generic/refinement regions with arithmetic (MQ), Huffman and MMR coding.
/// Output is the packed page bitmap.
/// </summary>
public sealed class Jbig2Decoder
{
    private readonly PdfDiagnostics _diag;
    /// <summary>
    /// Target of every non-intermediate region. Decode creates it before any segment is read, and
    /// ReadPageInfo replaces it only when it is missing or zero-width.
    /// </summary>
    private Jbig2Bitmap? _page;
    /// <summary>
    /// Default pixel value taken from bit 2 of the page information flags; 1 causes the whole page
    /// to be filled with ones.
    /// </summary>
    private int _pageDefPixel;
    /// <summary>
    /// Page size comes from the caller; the width and height stored in the page information segment
    /// are read and discarded.
    /// </summary>
    private readonly int _width, _height;
    /// <summary>
    /// Counts every Warn call, but only the first ten messages are passed on to diagnostics.
    /// </summary>
    private int _warnings;

    /// <summary>
    /// Exported symbols of each symbol dictionary, keyed by segment number; ReferredSymbols
    /// concatenates these lists in referral order.
    /// </summary>
    private readonly Dictionary<int, List<Jbig2Bitmap>> _symbolDicts = new();
    /// <summary>
    /// Patterns of each pattern dictionary, keyed by segment number; the position of a pattern in
    /// the concatenated list is its gray value.
    /// </summary>
    private readonly Dictionary<int, List<Jbig2Bitmap>> _patternDicts = new();
    /// <summary>
    /// Custom code tables from type 53 segments, keyed by segment number. Readers consume the
    /// referred ones in order, one table for each selector that asks for a custom table.
    /// </summary>
    private readonly Dictionary<int, HuffTable> _tables = new();
    /// <summary>
    /// Intermediate region results with their page position, keyed by segment number; refinement
    /// regions read these back as references.
    /// </summary>
    private readonly Dictionary<int, (Jbig2Bitmap bmp, int x, int y)> _intermediate = new();

    /// <summary>
    /// Only Decode creates instances, so each decode starts with empty dictionaries and a fresh
    /// warning count.
    /// </summary>
    private Jbig2Decoder(int width, int height, PdfDiagnostics diag) { _width = width; _height = height; _diag = diag; }

    public static byte[] Decode(byte[] data, byte[]? globals, int width, int height, PdfDiagnostics diagnostics)
    {
        var d = new Jbig2Decoder(width, height, diagnostics);
        // The page exists before any segment runs, so regions still have a target when no page
        // information segment comes first.
        d._page = new Jbig2Bitmap(width, height, 0);
        // Globals go first because segments in the data buffer refer by number to dictionaries and
        // tables that the globals define.
        if (globals != null) d.ProcessSegments(globals);
        d.ProcessSegments(data);
        return d._page.ToPacked();
    }

    private void Warn(string msg)
    {
        // Post-increment lets counts 0 through 9 through, which is ten messages; later warnings
        // are dropped silently.
        if (_warnings++ < 10) _diag?.Warn("JBIG2: " + msg);
    }

    private void ProcessSegments(byte[] data)
    {
        var r = new Reader(data);
        // Eleven bytes is the smallest possible header: 4-byte number, flags byte, referral byte,
        // 1-byte page association and 4-byte data length.
        while (r.Remaining >= 11)
        {
            Segment seg;
            // Without a readable header the next segment's start is unknown, so a header error
            // ends the loop for this buffer.
            try { seg = ReadSegmentHeader(r); }
            catch (PdfException ex) { Warn(ex.Message); break; }

            // Any exception from a segment body is reduced to a warning, so one damaged segment
            // does not stop the segments that follow.
            try { ProcessSegment(seg); }
            catch (Exception ex) { Warn($"segment {seg.Number} (type {seg.Type}) failed: {ex.Message}"); }

            // End-of-file stops processing even when bytes remain in the buffer.
            if (seg.Type == 51) break; // end of file
            // The next header is found from the declared length, not from how far the reader got,
            // so a reader that stops early or fails does not shift the parse.
            r.Pos = seg.DataEnd;
        }
    }

    private static Segment ReadSegmentHeader(Reader r)
    {
        // Header fields are read in order: number, flags, referral count and retention bits,
        // referred numbers, page association, then data length.
        var seg = new Segment { Number = r.U32() };
        int flags = r.U8();
        // The low six bits give the segment type. Bit 6 selects a 4-byte page association instead
        // of one byte.
        seg.Type = flags & 0x3F;
        bool pageAssoc4 = (flags & 0x40) != 0;
        var refByte = r.U8();
        // The top three bits of the referral byte hold the count; the value 7 marks the long form.
        int count = refByte >> 5;
        if (count == 7)
        {
            // Long form: step back one byte, read four bytes and keep the low 29 bits as the
            // count. Then skip the retention-flag bytes, (count + 8) / 8 of them; with count 10
            // that is 2 bytes. In the short form the retention bits sit in the same byte, so
            // nothing more is skipped.
            r.Pos--;
            count = (int)r.U32() & 0x1FFFFFFF;
            r.Pos += (count + 8) / 8;
        }
        // The width of each referred number depends on this segment's own number. For example,
        // segment 300 refers with 2-byte numbers and segment 100 with single bytes.
        int refSize = seg.Number <= 256 ? 1 : seg.Number <= 65536 ? 2 : 4;
        for (int i = 0; i < count; i++)
            seg.Referred.Add(refSize == 2 ? (uint)r.U16() : refSize == 1 ? (uint)r.U8() : r.U32());
        seg.Page = pageAssoc4 ? r.U32() : (uint)r.U8();
        uint len = r.U32();
        seg.DataStart = r.Pos;
        // A length of 0xFFFFFFFF means the data runs to the end of the buffer. Other lengths are
        // clamped to the buffer end. Mixing int and uint here is done in long arithmetic, so large
        // lengths do not wrap.
        seg.DataEnd = len == 0xFFFFFFFF ? r.End : (int)Math.Min(r.End, r.Pos + len);
        // The segment keeps the whole buffer and absolute offsets into it; segment readers reach
        // their data through a Reader bounded to DataStart and DataEnd.
        seg.Data = r.Data;
        return seg;
    }

    private void ProcessSegment(Segment seg)
    {
        // Bounding the reader to the segment's data makes reads past the segment throw instead of
        // running into the next header.
        var r = new Reader(seg.Data, seg.DataStart, seg.DataEnd);
        switch (seg.Type)
        {
            case 0: // symbol dictionary
                // A later segment with the same number replaces the earlier dictionary.
                _symbolDicts[(int)seg.Number] = ReadSymbolDictionary(seg, r);
                break;
            // ReadTextRegion stores type 4 as an intermediate result and composes types 6 and 7
            // into the page.
            case 4:
            case 6:
            case 7: // text region
                ReadTextRegion(seg, r);
                break;
            case 16: // pattern dictionary
                _patternDicts[(int)seg.Number] = ReadPatternDictionary(r);
                break;
            // ReadHalftoneRegion stores type 20 as an intermediate and composes 22 and 23 into the
            // page.
            case 20:
            case 22:
            case 23: // halftone region
                ReadHalftoneRegion(seg, r);
                break;
            // ReadGenericRegion stores type 36 as an intermediate and composes 38 and 39 into the
            // page.
            case 36:
            case 38:
            case 39: // immediate generic region
                ReadGenericRegion(seg, r);
                break;
            // ReadRefinementRegion stores type 40 as an intermediate and composes 42 and 43 into
            // the page.
            case 40:
            case 42:
            case 43: // immediate refinement region
                ReadRefinementRegion(seg, r);
                break;
            case 48: // page information
                ReadPageInfo(r);
                break;
            // These types carry nothing this decoder acts on; end of file also ends the segment
            // loop in ProcessSegments.
            case 49: // end of page
            case 50: // end of stripe
            case 51: // end of file
            case 52: // profiles
            case 62: // extension
                break;
            case 53: // code table
                _tables[(int)seg.Number] = HuffTable.ReadCustom(r);
                break;
            // Unknown types only produce a warning; processing continues with the next segment.
            default:
                Warn($"unsupported segment type {seg.Type}");
                break;
        }
    }

    private void ReadPageInfo(Reader r)
    {
        // Page width, height and the two resolution fields are read past without use; the striping
        // field after the flags is not read.
        r.U32(); r.U32();
        r.U32(); r.U32();
        int flags = r.U8();
        _pageDefPixel = (flags >> 2) & 1;
        // An existing page keeps the dimensions Decode gave it, so a page information segment
        // never resizes the output.
        if (_page == null || _page.Width == 0)
            _page = new Jbig2Bitmap(_width, _height, 0);
        // Filling with ones overwrites any region already composed into the page before this
        // segment.
        if (_pageDefPixel != 0)
            Array.Fill(_page.Bits, (byte)1);
    }

    private static RegionInfo ReadRegionInfo(Reader r)
    {
        // The four 32-bit fields are cast to int, so values of 2^31 and above become negative.
        var w = (int)r.U32();
        var h = (int)r.U32();
        var x = (int)r.U32();
        var y = (int)r.U32();
        int flags = r.U8();
        // Only the low three flag bits are kept, as the external combination operator.
        return new RegionInfo(w, h, x, y, flags & 7);
    }

    private void Compose(Segment seg, RegionInfo info, Jbig2Bitmap bmp, bool intermediate)
    {
        // An intermediate result replaces any earlier one with the same segment number and is not
        // drawn on the page.
        if (intermediate)
            _intermediate[(int)seg.Number] = (bmp, info.X, info.Y);
        else
            _page?.Compose(bmp, info.X, info.Y, info.Op);
    }

    // --- generic region (types 36/38/39) ---------------------------------------

    private void ReadGenericRegion(Segment seg, Reader r)
    {
        var info = ReadRegionInfo(r);
        // Bit 0 selects MMR, bits 1 and 2 the template, and bit 3 turns on typical prediction.
        int flags = r.U8();
        bool mmr = (flags & 1) != 0;
        int template = (flags >> 1) & 3;
        bool tpgdon = (flags & 8) != 0;
        var at = new (int, int)[4];
        // AT pixel offsets are present only for arithmetic coding: four signed x,y byte pairs for
        // template 0 and one pair for the others.
        if (!mmr)
        {
            int n = template == 0 ? 4 : 1;
            for (int i = 0; i < n; i++)
                at[i] = (r.S8(), r.S8());
        }
        int h = info.H;
        // An unknown height of 0xFFFFFFFF arrives as -1. It is replaced, like any negative height
        // or one above 2^20, by the page height below the region's Y, floored at zero. For page
        // height 1000 and Y 200 that gives 800.
        if (h == -1 || h < 0 || h > 1 << 20) h = Math.Max(0, _height - info.Y);
        // The product is taken in long so a huge width cannot overflow before the 80-million-pixel
        // cap is checked.
        if ((long)info.W * h > 80_000_000) throw new PdfException("generic region too large");

        Jbig2Bitmap result;
        if (mmr)
        {
            // MMR data runs from just after the header fields to the end of the segment.
            result = DecodeMmr(r.Data, r.Pos, r.End, info.W, h);
        }
        else
        {
            var dec = new MqDecoder(r.Data, r.Pos, r.End - r.Pos);
            // A fresh table of 65536 contexts is used per region, enough for the 16-bit template 0
            // context.
            var cx = new ContextState[1 << 16];
            result = DecodeGeneric(info.W, h, template, at, tpgdon, dec, cx);
        }
        // Composition uses the corrected height, so a region of unknown height is placed with its
        // decoded size.
        Compose(seg, info with { H = h }, result, seg.Type == 36);
    }

    /// <summary>
    /// Decodes a w by h bitmap pixel by pixel, forming each context from already decoded
    /// neighbours. Callers pass the context array, so a symbol dictionary can keep adaptive
    /// statistics across many symbols. Pixels set in skip are forced to 0 and consume no decoder
    /// output.
    /// </summary>
    internal static Jbig2Bitmap DecodeGeneric(int w, int h, int template, (int, int)[] at,
        bool tpgdon, MqDecoder dec, ContextState[] cx, Jbig2Bitmap? skip = null)
    {
        var bmp = new Jbig2Bitmap(w, h, 0);
        // A zero or negative size returns an empty bitmap without reading from the decoder.
        if (w <= 0 || h <= 0) return bmp;
        var bits = bmp.Bits;
        // The unsigned comparison makes negative coordinates fail as well, so every neighbour
        // outside the bitmap reads as 0. Pixels not yet decoded still hold their initial 0.
        int P(int x, int y) => (uint)x >= (uint)w || (uint)y >= (uint)h ? 0 : bits[y * w + x];
        int ltp = 0;

        for (int y = 0; y < h; y++)
        {
            if (tpgdon)
            {
                // With typical prediction on, one bit per row is decoded with a fixed context that
                // depends on the template. A 1 flips the typical-row state.
                int ctx = template switch { 0 => 0x9B25, 1 => 0x0795, 2 => 0x00E5, _ => 0x0195 };
                if (dec.Decode(ref cx[ctx]) == 1) ltp ^= 1;
                if (ltp == 1)
                {
                    // A typical row is a copy of the row above and decodes nothing. On row 0 it
                    // stays all zeros, and the skip mask is not applied to copied rows.
                    if (y > 0) Array.Copy(bits, (y - 1) * w, bits, y * w, w);
                    continue;
                }
            }
            int row = y * w;
            for (int x = 0; x < w; x++)
            {
                // Skipped pixels are written as 0 and do not advance the decoder.
                if (skip != null && skip.Get(x, y) != 0) { bits[row + x] = 0; continue; }
                int ctx;
                switch (template)
                {
                    case 0:
                        // The 16-bit context has the four left neighbours in the low bits, five
                        // pixels of the row above, three of the row two above and the four AT
                        // pixels.
                        ctx = (P(x + at[3].Item1, y + at[3].Item2) << 15)
                             | (P(x - 1, y - 2) << 14) | (P(x, y - 2) << 13) | (P(x + 1, y - 2) << 12)
                             | (P(x + at[2].Item1, y + at[2].Item2) << 11)
                             | (P(x + at[1].Item1, y + at[1].Item2) << 10)
                             | (P(x - 2, y - 1) << 9) | (P(x - 1, y - 1) << 8) | (P(x, y - 1) << 7)
                             | (P(x + 1, y - 1) << 6) | (P(x + 2, y - 1) << 5)
                             | (P(x + at[0].Item1, y + at[0].Item2) << 4)
                             | (P(x - 4, y) << 3) | (P(x - 3, y) << 2) | (P(x - 2, y) << 1) | P(x - 1, y);
                        break;
                    case 1:
                        // The 13-bit context has four pixels two rows up, five from the row above,
                        // one AT pixel and three left neighbours.
                        ctx = (P(x - 1, y - 2) << 12) | (P(x, y - 2) << 11) | (P(x + 1, y - 2) << 10) | (P(x + 2, y - 2) << 9)
                             | (P(x - 2, y - 1) << 8) | (P(x - 1, y - 1) << 7) | (P(x, y - 1) << 6) | (P(x + 1, y - 1) << 5)
                             | (P(x + 2, y - 1) << 4) | (P(x + at[0].Item1, y + at[0].Item2) << 3)
                             | (P(x - 3, y) << 2) | (P(x - 2, y) << 1) | P(x - 1, y);
                        break;
                    case 2:
                        // The 10-bit context has three pixels two rows up, four from the row
                        // above, one AT pixel and two left neighbours.
                        ctx = (P(x - 1, y - 2) << 9) | (P(x, y - 2) << 8) | (P(x + 1, y - 2) << 7)
                             | (P(x - 2, y - 1) << 6) | (P(x - 1, y - 1) << 5) | (P(x, y - 1) << 4) | (P(x + 1, y - 1) << 3)
                             | (P(x + at[0].Item1, y + at[0].Item2) << 2) | (P(x - 2, y) << 1) | P(x - 1, y);
                        break;
                    default:
                        // Any other template uses one row above (five pixels), one AT pixel and
                        // four left neighbours, also 10 bits.
                        ctx = (P(x - 3, y - 1) << 9) | (P(x - 2, y - 1) << 8) | (P(x - 1, y - 1) << 7)
                             | (P(x, y - 1) << 6) | (P(x + 1, y - 1) << 5) | (P(x + at[0].Item1, y + at[0].Item2) << 4)
                             | (P(x - 4, y) << 3) | (P(x - 3, y) << 2) | (P(x - 2, y) << 1) | P(x - 1, y);
                        break;
                }
                // Storing each bit at once lets the next pixel's context include it.
                bits[row + x] = (byte)dec.Decode(ref cx[ctx]);
            }
        }
        return bmp;
    }

    // --- MMR via CCITT group 4 ---------------------------------------------------

    internal static Jbig2Bitmap DecodeMmr(byte[] data, int start, int end, int w, int h)
    {
        // The bitmap starts all zeros; DecodeMmrInto sets only the pixels inside black runs.
        var bmp = new Jbig2Bitmap(w, h, 0);
        var reader = new CcittDecoder.BitReader(data, start, end - start);
        DecodeMmrInto(reader, bmp);
        return bmp;
    }

    /// <summary>
    /// Decodes each row with two-dimensional coding against the previous row's changing elements.
    /// The reader is passed in and left positioned after the last row, which lets halftone regions
    /// decode several planes from one stream. If a row fails to decode, that row and all rows after
    /// it stay 0.
    /// </summary>
    internal static void DecodeMmrInto(CcittDecoder.BitReader reader, Jbig2Bitmap bmp)
    {
        int w = bmp.Width, h = bmp.Height;
        // Each array has room for one row's changes plus the two sentinel entries written after
        // them.
        int[] refChanges = new int[w + 3];
        // The row above the first row has no changes, so its list is just two sentinels at the
        // line width.
        refChanges[0] = w; refChanges[1] = w;
        int refCount = 0;
        var line = new int[w + 3];

        for (int row = 0; row < h; row++)
        {
            int n;
            if (!CcittDecoder.DecodeRow2D(reader, refChanges, refCount, w, line, out n))
                break;
            int off = row * w;
            // Change positions alternate start and end of black runs, so the pair [line[i],
            // line[i+1]) is filled with 1. With an odd count the last run reaches the row end.
            // Changes {3, 7} in width 10 set pixels 3 to 6.
            for (int i = 0; i < n; i += 2)
            {
                int s = Math.Clamp(line[i], 0, w), e = i + 1 < n ? Math.Clamp(line[i + 1], 0, w) : w;
                for (int x = s; x < e; x++) bmp.Bits[off + x] = 1;
            }
            (line, refChanges) = (refChanges, line);
            refCount = n;
            // Sentinels after the reference changes let the next row's lookups find the line end.
            refChanges[refCount] = w; refChanges[refCount + 1] = w;
        }
    }

    // --- refinement region (types 40/42/43) --------------------------------------

    private void ReadRefinementRegion(Segment seg, Reader r)
    {
        var info = ReadRegionInfo(r);
        // Bit 0 selects the refinement template and bit 1 turns on typical prediction.
        int flags = r.U8();
        int template = flags & 1;
        bool tpgron = (flags & 2) != 0;
        var at = new (int, int)[2];
        // Only template 0 carries AT pixels: one pair for this bitmap and one for the reference.
        if (template == 0) { at[0] = (r.S8(), r.S8()); at[1] = (r.S8(), r.S8()); }

        // reference: the first referred intermediate region, else the page
        Jbig2Bitmap reference;
        int dx = 0, dy = 0;
        // Takes the first referred segment number that has a stored intermediate result, or -1
        // when none does.
        int refIdx = seg.Referred.Select(n => (int)n).FirstOrDefault(_intermediate.ContainsKey, -1);
        if (refIdx >= 0)
        {
            var (bmp, x, y) = _intermediate[refIdx];
            reference = bmp;
            // The reference's offset from the region lets R translate region coordinates into
            // reference coordinates.
            dx = x - info.X;
            dy = y - info.Y;
        }
        else
        {
            // Without an intermediate, the reference is a copy of the page area the region covers,
            // so the region refines what the page already shows.
            reference = new Jbig2Bitmap(info.W, info.H, 0);
            for (int yy = 0; yy < info.H; yy++)
                for (int xx = 0; xx < info.W; xx++)
                    reference.Bits[yy * info.W + xx] = (byte)(_page?.Get(info.X + xx, info.Y + yy) ?? 0);
        }

        var dec = new MqDecoder(r.Data, r.Pos, r.End - r.Pos);
        // 8192 contexts cover the 13-bit context of template 0.
        var cx = new ContextState[1 << 13];
        var result = DecodeRefinement(info.W, info.H, template, reference, dx, dy, tpgron, at, dec, cx);
        // Type 40 is stored for later refinement. Other types are composed with the fixed operator
        // 4, not the region's own operator.
        if (seg.Type == 40)
            _intermediate[(int)seg.Number] = (result, info.X, info.Y);
        else
            _page?.Compose(result, info.X, info.Y, 4);
    }

    /// <summary>
    /// Decodes a w by h bitmap whose contexts mix already decoded pixels with pixels of the
    /// reference shifted by (dx, dy). The context array is supplied by the caller, so symbol and
    /// text decoding can share statistics across refinements.
    /// </summary>
    internal static Jbig2Bitmap DecodeRefinement(int w, int h, int template, Jbig2Bitmap reference,
        int dx, int dy, bool tpgron, (int, int)[] at, MqDecoder dec, ContextState[] cx)
    {
        var bmp = new Jbig2Bitmap(w, h, 0);
        var bits = bmp.Bits;
        int P(int x, int y) => (uint)x >= (uint)w || (uint)y >= (uint)h ? 0 : bits[y * w + x];
        // Reference pixels are read through reference.Get at the shifted position, whatever the
        // reference's own size.
        int R(int x, int y) => reference.Get(x - dx, y - dy);
        int ltp = 0;

        for (int y = 0; y < h; y++)
        {
            // With typical prediction on, one bit per row toggles the typical state. Its context
            // index depends on the template.
            if (tpgron && dec.Decode(ref cx[template == 0 ? 0x100 : 0x80]) == 1)
                ltp ^= 1;
            int row = y * w;
            for (int x = 0; x < w; x++)
            {
                if (ltp == 1)
                {
                    // typical prediction
                    int sum = 0;
                    // In typical mode, a pixel whose nine surrounding reference pixels are all 0
                    // (sum 0) or all 1 (sum 9) takes that value without decoding. Mixed
                    // neighbourhoods fall through to normal decoding.
                    for (int j = -1; j <= 1; j++)
                        for (int i = -1; i <= 1; i++)
                            sum += R(x + i, y + j);
                    if (sum == 0) { bits[row + x] = 0; continue; }
                    if (sum == 9) { bits[row + x] = 1; continue; }
                }
                int ctx;
                if (template == 0)
                {
                    // Template 0 uses 13 bits: four from this bitmap (left, two above, AT pixel)
                    // and nine from the reference (the area around the pixel plus the second AT
                    // pixel).
                    ctx = P(x - 1, y)
                        | (P(x + 1, y - 1) << 1) | (P(x, y - 1) << 2)
                        | (P(x + at[0].Item1, y + at[0].Item2) << 3)
                        | (R(x + 1, y + 1) << 4) | (R(x, y + 1) << 5) | (R(x - 1, y + 1) << 6)
                        | (R(x + 1, y) << 7) | (R(x, y) << 8) | (R(x - 1, y) << 9)
                        | (R(x + 1, y - 1) << 10) | (R(x, y - 1) << 11)
                        | (R(x + at[1].Item1, y + at[1].Item2) << 12);
                }
                else
                {
                    // Template 1 uses 10 bits: four from this bitmap and six from the reference.
                    ctx = P(x - 1, y)
                        | (P(x + 1, y - 1) << 1) | (P(x, y - 1) << 2) | (P(x - 1, y - 1) << 3)
                        | (R(x + 1, y + 1) << 4) | (R(x, y + 1) << 5) | (R(x + 1, y) << 6) | (R(x, y) << 7)
                        | (R(x - 1, y) << 8) | (R(x, y - 1) << 9);
                }
                bits[row + x] = (byte)dec.Decode(ref cx[ctx]);
            }
        }
        return bmp;
    }

    // --- huffman helpers ---------------------------------------------------------

    private List<HuffTable> ReferredTables(Segment seg) =>
        seg.Referred.Select(n => (int)n).Where(_tables.ContainsKey).Select(n => _tables[n]).ToList();

    /// <summary>
    /// Symbols from all referred symbol dictionaries in referral order. Referred numbers without a
    /// dictionary are ignored, and an index into this list is a symbol ID.
    /// </summary>
    private List<Jbig2Bitmap> ReferredSymbols(Segment seg) =>
        seg.Referred.Select(n => (int)n).Where(_symbolDicts.ContainsKey)
            .SelectMany(n => _symbolDicts[n]).ToList();

    /// <summary>
    /// Smallest bit count whose power of two reaches n, never less than 1. For example, n = 5 gives
    /// 3, and n = 0 or 1 gives 1.
    /// </summary>
    private static int CodeLen(int n)
    {
        int l = 0;
        while ((1 << l) < n) l++;
        return Math.Max(1, l);
    }

    // --- symbol dictionary (type 0) ----------------------------------------------

    private List<Jbig2Bitmap> ReadSymbolDictionary(Segment seg, Reader r)
    {
        // A 16-bit flag word selects Huffman or arithmetic coding, refinement/aggregation, the
        // Huffman table selectors and the templates.
        int flags = r.U16();
        bool huff = (flags & 1) != 0;
        bool refAgg = (flags & 2) != 0;
        // The height, width, bitmap size and aggregation selectors choose between standard tables
        // and the next custom table (value 3 for the 2-bit selectors, 1 for the 1-bit ones).
        int huffDh = (flags >> 2) & 3;
        int huffDw = (flags >> 4) & 3;
        int huffBmSize = (flags >> 6) & 1;
        int huffAgg = (flags >> 7) & 1;
        int template = (flags >> 10) & 3;
        int rTemplate = (flags >> 12) & 1;

        var at = new (int, int)[4];
        // Generic AT pixels are present only in arithmetic mode.
        if (!huff)
        {
            int n = template == 0 ? 4 : 1;
            for (int i = 0; i < n; i++) at[i] = (r.S8(), r.S8());
        }
        var rAt = new (int, int)[2];
        // Refinement AT pixels are present only when refinement is on and uses template 0.
        if (refAgg && rTemplate == 0) { rAt[0] = (r.S8(), r.S8()); rAt[1] = (r.S8(), r.S8()); }

        r.U32(); // SDNUMEXSYMS
        int numNew = (int)r.U32();
        // An unsigned count above int.MaxValue becomes negative after the cast and is rejected
        // with the other out-of-range counts.
        if (numNew < 0 || numNew > 100000) throw new PdfException("symbol count out of range");

        var inputSymbols = ReferredSymbols(seg);
        var tables = ReferredTables(seg);
        int tableIdx = 0;
        HuffTable? hDh = null, hDw = null, hBm = null, hAgg = null;
        if (huff)
        {
            // Custom tables are taken in the order DH, DW, BMSIZE, AGG. For instance, huffDh 0
            // selects standard table 4 and 1 selects table 5. Too few referred tables makes the
            // indexer throw and the segment fail.
            hDh = huffDh == 3 ? tables[tableIdx++] : HuffTable.GetStandard(huffDh == 0 ? 4 : 5);
            hDw = huffDw == 3 ? tables[tableIdx++] : HuffTable.GetStandard(huffDw == 0 ? 2 : 3);
            hBm = huffBmSize == 1 ? tables[tableIdx++] : HuffTable.GetStandard(1);
            hAgg = huffAgg == 1 ? tables[tableIdx++] : HuffTable.GetStandard(1);
        }

        var newSymbols = new List<Jbig2Bitmap>(numNew);
        // Refinement references are looked up among the input symbols followed by the new symbols
        // decoded so far.
        var allSymbols = new List<Jbig2Bitmap>(inputSymbols);
        // Symbol IDs must address input and new symbols together; 10 input plus 20 new gives 30,
        // which needs 5 bits.
        int codeLen = CodeLen(inputSymbols.Count + numNew);

        // Only one of the two decoders exists, depending on the coding mode.
        MqDecoder? dec = huff ? null : new MqDecoder(r.Data, r.Pos, r.End - r.Pos);
        var hr = huff ? new CcittDecoder.BitReader(r.Data, r.Pos, r.End - r.Pos) : null;
        // These context arrays and integer contexts last for the whole dictionary, so statistics
        // carry over from symbol to symbol.
        var genCx = new ContextState[1 << 16];
        var refCx = new ContextState[1 << 13];
        var iadh = new ArithIntContext(); var iadw = new ArithIntContext();
        var iaex = new ArithIntContext(); var iaai = new ArithIntContext();
        var iardx = new ArithIntContext(); var iardy = new ArithIntContext();
        var iaid = new ArithIaidContext(codeLen);

        // Heights are delta-coded, so this running value is the height of the current height
        // class.
        int hcHeight = 0;
        // decode
        int DecodeInt(ArithIntContext ctx, HuffTable? table, out bool oob)
        {
            int v;
            // Huffman mode ignores the arithmetic context and arithmetic mode ignores the table;
            // in both modes an out-of-band result comes back through oob.
            if (huff)
            {
                var ok = table!.Decode(hr!, out v);
                oob = !ok;
                return v;
            }
            oob = !ctx.Decode(dec!, out v);
            return v;
        }

        // Each pass decodes one height class. An out-of-band height delta ends the dictionary
        // early.
        while (newSymbols.Count < numNew)
        {
            int dh = DecodeInt(iadh, hDh, out var oob);
            if (oob) break;
            hcHeight += dh;
            // Bounding the height keeps bitmap allocations at most 10000 rows.
            if (hcHeight < 0 || hcHeight > 10000) throw new PdfException("symbol height out of range");
            int symWidth = 0;
            int totalWidth = 0;
            int firstSym = newSymbols.Count;
            // Widths within a class are delta-coded, and an out-of-band width delta ends the
            // class.
            while (true)
            {
                int dw = DecodeInt(iadw, hDw, out var oobW);
                if (oobW) break;
                symWidth += dw;
                // Also throws when the class would hold more symbols than the declared count.
                if (symWidth <= 0 || symWidth > 10000 || newSymbols.Count >= numNew)
                    throw new PdfException("symbol width out of range");
                // The running total is the width of the collective bitmap read after a Huffman
                // class.
                totalWidth += symWidth;

                if (huff && !refAgg)
                {
                    // Huffman without refinement: only sized placeholders are made here; their
                    // pixels are filled from the collective bitmap once the class ends.
                    newSymbols.Add(new Jbig2Bitmap(symWidth, hcHeight, 0));
                }
                else if (!refAgg)
                {
                    // Arithmetic mode decodes each symbol directly, without typical prediction,
                    // with the contexts shared across the dictionary.
                    newSymbols.Add(DecodeGeneric(symWidth, hcHeight, template, at, false, dec!, genCx));
                }
                else
                {
                    // The pattern match always succeeds, so k is the decoded aggregation count.
                    // Only a count of 1 is decoded as a refinement of one existing symbol.
                    int k = DecodeInt(iaai, hAgg, out _) is var ai ? ai : 0;
                    if (k == 1)
                    {
                        var combined = new List<Jbig2Bitmap>(allSymbols.Concat(newSymbols));
                        Jbig2Bitmap decoded;
                        if (huff)
                        {
                            // In Huffman mode the symbol ID is a fixed-width field of codeLen
                            // bits, the offsets use standard table 15 and the data size uses table
                            // 1.
                            int idi = (int)hr!.Read(codeLen);
                            HuffTable.GetStandard(15).Decode(hr, out var rdxv);
                            HuffTable.GetStandard(15).Decode(hr, out var rdyv);
                            HuffTable.GetStandard(1).Decode(hr, out var rsize);
                            hr.AlignToByte();
                            // Refinement data is arithmetic coded from the next byte boundary, so
                            // a new MQ decoder starts there. Afterwards the Huffman reader skips
                            // the rsize bytes that data occupies.
                            var refDec = new MqDecoder(r.Data, r.Pos + (int)(hr.Position / 8), r.End - r.Pos - (int)(hr.Position / 8));
                            // An out-of-range ID refines a blank 1x1 bitmap instead of failing the
                            // segment.
                            var reference = idi < combined.Count ? combined[idi] : new Jbig2Bitmap(1, 1, 0);
                            decoded = DecodeRefinement(symWidth, hcHeight, rTemplate, reference, rdxv, rdyv, false, rAt, refDec, refCx);
                            hr.Skip(rsize * 8);
                        }
                        else
                        {
                            // In arithmetic mode the ID, offsets and refinement bitmap all come
                            // from the same decoder stream.
                            int idi = (int)iaid.Decode(dec!);
                            iardx.Decode(dec!, out var rdxv);
                            iardy.Decode(dec!, out var rdyv);
                            var reference = idi < combined.Count ? combined[idi] : new Jbig2Bitmap(1, 1, 0);
                            decoded = DecodeRefinement(symWidth, hcHeight, rTemplate, reference, rdxv, rdyv, false, rAt, dec!, refCx);
                        }
                        newSymbols.Add(decoded);
                    }
                    else
                    {
                        // Other aggregation counts add a blank symbol of the class size, so symbol
                        // numbering stays in step.
                        Warn("symbol dictionary with aggregate text regions is not supported");
                        newSymbols.Add(new Jbig2Bitmap(symWidth, hcHeight, 0));
                    }
                }
            }

            // height class collective bitmap
            if (huff && !refAgg)
            {
                // In Huffman mode only the table matters, and it gives the byte size of the
                // collective bitmap.
                int collSize = DecodeInt(iaex, hBm, out _);
                hr!.AlignToByte();
                // The collective bitmap starts at the byte boundary following the Huffman bits, as
                // an absolute offset in the segment buffer.
                int dataStart = r.Pos + (int)(hr!.Position / 8);
                Jbig2Bitmap coll;
                // Size 0 means uncompressed rows padded to whole bytes, most significant bit
                // first. A total width of 20 gives 3 bytes per row, and bytes past the segment end
                // read as 0.
                if (collSize == 0)
                {
                    coll = new Jbig2Bitmap(totalWidth, hcHeight, 0);
                    int rowBytes = (totalWidth + 7) / 8;
                    for (int row = 0; row < hcHeight; row++)
                        for (int x = 0; x < totalWidth; x++)
                        {
                            int b = dataStart + row * rowBytes + (x >> 3);
                            coll.Bits[row * totalWidth + x] = b < r.End && (r.Data[b] & (0x80 >> (x & 7))) != 0 ? (byte)1 : (byte)0;
                        }
                    // Moves the Huffman reader past the raw rows so the next class reads from the
                    // right place.
                    hr.Skip(rowBytes * hcHeight * 8);
                }
                else
                {
                    // A nonzero size means MMR data limited to that many bytes.
                    coll = DecodeMmr(r.Data, dataStart, Math.Min(r.End, dataStart + collSize), totalWidth, hcHeight);
                    hr.Skip(collSize * 8);
                }
                // The collective bitmap is cut left to right in decoding order. Each symbol takes
                // the next columns of its own width.
                int x0 = 0;
                for (int i = firstSym; i < newSymbols.Count; i++)
                {
                    var sym = newSymbols[i];
                    for (int yy = 0; yy < sym.Height; yy++)
                        for (int xx = 0; xx < sym.Width; xx++)
                            sym.Bits[yy * sym.Width + xx] = (byte)coll.Get(x0 + xx, yy);
                    x0 += sym.Width;
                }
            }
        }

        // Export flags are alternating run lengths over input symbols followed by new symbols,
        // starting with a run that is not exported. With runs 3 and 2, the first three are skipped
        // and the next two exported.
        var exported = new List<Jbig2Bitmap>(inputSymbols.Concat(newSymbols));
        var flagged = new List<Jbig2Bitmap>();
        int fi = 0;
        bool exModeSet = false;
        // Huffman mode reads the run lengths with standard table 1.
        var huffExStd = HuffTable.GetStandard(1);
        while (fi < exported.Count)
        {
            int cur;
            bool ok = huff ? huffExStd.Decode(hr!, out cur) : iaex.Decode(dec!, out cur);
            // A failed read or a negative run stops the export scan.
            if (!ok || cur < 0) break;
            if (exModeSet)
                for (int i = 0; i < cur && fi + i < exported.Count; i++)
                    flagged.Add(exported[fi + i]);
            fi += cur;
            exModeSet = !exModeSet;
        }
        // When no symbol was flagged, all new symbols are exported instead.
        if (flagged.Count == 0) flagged = newSymbols;
        return flagged;
    }

    // --- text region (types 4/6/7) -----------------------------------------------

    private void ReadTextRegion(Segment seg, Reader r)
    {
        var info = ReadRegionInfo(r);
        // A 16-bit flag word holds coding mode, refinement, strip size, reference corner,
        // transposition, combination operator, default pixel, DS offset and refinement template.
        int flags = r.U16();
        var p = new TextParams
        {
            Huff = (flags & 1) != 0,
            Refine = (flags & 2) != 0,
            LogStrips = (flags >> 2) & 3,
            RefCorner = (flags >> 4) & 3,
            Transposed = (flags & 0x40) != 0,
            CombOp = (flags >> 7) & 3,
            DefPixel = (flags >> 9) & 1,
            RTemplate = (flags >> 15) & 1,
        };
        // LogStrips 0 to 3 gives strips of 1, 2, 4 or 8 rows.
        p.Strips = 1 << p.LogStrips;
        int dsOff = (flags >> 10) & 0x1F;
        // The 5-bit field is two's complement, so 0x1E (30) becomes -2.
        p.DsOffset = dsOff > 15 ? dsOff - 32 : dsOff;

        int huffFlags = 0;
        // The Huffman table selector word is present only in Huffman mode.
        if (p.Huff) huffFlags = r.U16();
        // Refinement AT pixels are present only for refinement template 0.
        if (p.Refine && p.RTemplate == 0)
        {
            p.RAt[0] = (r.S8(), r.S8());
            p.RAt[1] = (r.S8(), r.S8());
        }
        // A count above int.MaxValue becomes negative after the cast, and then no instances are
        // decoded.
        p.NumInstances = (int)r.U32();

        // symbols
        var symbols = ReferredSymbols(seg);
        var tables = ReferredTables(seg);
        int ti = 0;
        if (p.Huff)
        {
            // Selectors equal to 3 (or 1 for RSIZE) take the next referred custom table in the
            // order FS, DS, DT, RDW, RDH, RDX, RDY, RSIZE.
            int sbhuffFS = huffFlags & 3, sbhuffDS = (huffFlags >> 2) & 3, sbhuffDT = (huffFlags >> 4) & 3;
            int sbhuffRDW = (huffFlags >> 6) & 3, sbhuffRDH = (huffFlags >> 8) & 3;
            int sbhuffRDX = (huffFlags >> 10) & 3, sbhuffRDY = (huffFlags >> 12) & 3;
            int sbhuffRSize = (huffFlags >> 14) & 1;
            // Other selector values pick standard tables. For example, DS selector 1 gives table 9
            // and DT selector 2 gives table 13.
            p.FS = sbhuffFS == 3 ? tables[ti++] : HuffTable.GetStandard(sbhuffFS == 0 ? 6 : 7);
            p.DS = sbhuffDS == 3 ? tables[ti++] : HuffTable.GetStandard(8 + sbhuffDS);
            p.DT = sbhuffDT == 3 ? tables[ti++] : HuffTable.GetStandard(11 + sbhuffDT);
            p.RDW = sbhuffRDW == 3 ? tables[ti++] : HuffTable.GetStandard(sbhuffRDW == 0 ? 14 : 15);
            p.RDH = sbhuffRDH == 3 ? tables[ti++] : HuffTable.GetStandard(sbhuffRDH == 0 ? 14 : 15);
            p.RDX = sbhuffRDX == 3 ? tables[ti++] : HuffTable.GetStandard(sbhuffRDX == 0 ? 14 : 15);
            p.RDY = sbhuffRDY == 3 ? tables[ti++] : HuffTable.GetStandard(sbhuffRDY == 0 ? 14 : 15);
            p.RSize = sbhuffRSize == 1 ? tables[ti++] : HuffTable.GetStandard(1);
        }

        // The arithmetic symbol ID width covers every referred symbol.
        int codeLen = CodeLen(symbols.Count);
        HuffTable? symCodes = null;
        var hr = p.Huff ? new CcittDecoder.BitReader(r.Data, r.Pos, r.End - r.Pos) : null;
        // In Huffman mode the code lengths for symbol IDs are sent at the start of the region
        // data.
        if (p.Huff)
        {
            // build symbol ID Huffman table from the run-length coded code lengths
            var lines = new List<(int, int, int)>();
            // Thirty-five 4-bit prefix lengths define a table over the values 0 to 34; range
            // length 0 makes each line a single value.
            for (int i = 0; i < 35; i++)
                lines.Add(((int)hr!.Read(4), 0, i));
            var sbSymCodes = HuffTable.FromLines(lines, null);
            var lengths = new int[symbols.Count];
            int prev = 0, idx = 0;
            // Values 0 to 31 are literal lengths, and the last one is remembered. 32 repeats the
            // previous length 3 to 6 times, 33 writes 3 to 10 zeros and larger values write 11 to
            // 138 zeros. For example, value 32 with 2 bits equal to 1 gives four repeats. Runs
            // stop at the symbol count.
            while (idx < symbols.Count)
            {
                sbSymCodes.Decode(hr!, out int code);
                if (code < 32) lengths[idx++] = prev = code;
                else if (code == 32) { int rl = (int)hr!.Read(2) + 3; while (rl-- > 0 && idx < lengths.Length) lengths[idx++] = prev; }
                else if (code == 33) { int z = (int)hr!.Read(3) + 3; while (z-- > 0 && idx < lengths.Length) lengths[idx++] = 0; }
                else { int z = (int)hr!.Read(7) + 11; while (z-- > 0 && idx < lengths.Length) lengths[idx++] = 0; }
            }
            // Line i of this table decodes to symbol ID i. IDs with length 0 get no code.
            symCodes = HuffTable.FromLines(lengths.Select((l, i) => (l, 0, i)), null);
            // Instance data starts at the next byte boundary after the code lengths.
            hr!.AlignToByte();
        }
        var tdec = p.Huff ? null : new MqDecoder(r.Data, r.Pos, r.End - r.Pos);
        // The segment reader is passed so Huffman-mode refinements can start an MQ decoder at an
        // absolute offset.
        var bitmap = DecodeTextRegion(info.W, info.H, p, symbols, codeLen, tdec, hr, symCodes, r);
        Compose(seg, info, bitmap, seg.Type == 4);
    }

    /// <summary>
    /// Places NumInstances symbols into a bitmap prefilled with the default pixel. Instances come
    /// in strips: each strip adds a DT delta to the strip position and an FS delta to the first S.
    /// Later instances in the same strip add DS plus DsOffset until an out-of-band value. Each
    /// placed symbol can first be refined against itself.
    /// </summary>
    private Jbig2Bitmap DecodeTextRegion(int w, int h, TextParams p, List<Jbig2Bitmap> symbols, int codeLen,
        MqDecoder? dec, CcittDecoder.BitReader? br, HuffTable? symCodes, Reader r)
    {
        var bitmap = new Jbig2Bitmap(w, h, (byte)p.DefPixel);

        // Reads one integer from the table in Huffman mode or the integer context otherwise. A
        // null table is passed only on paths where Huffman mode reads raw bits instead.
        int T(ArithIntContext ictx, HuffTable? table, out bool oob)
        {
            int v;
            bool ok = p.Huff ? table!.Decode(br!, out v) : ictx.Decode(dec!, out v);
            oob = !ok;
            return v;
        }

        var iadt = new ArithIntContext();
        var iafs = new ArithIntContext();
        var iads = new ArithIntContext();
        var iait = new ArithIntContext();
        var iari = new ArithIntContext();
        var iardw = new ArithIntContext();
        var iardh = new ArithIntContext();
        var iardx = new ArithIntContext();
        var iardy = new ArithIntContext();
        var iaid = new ArithIaidContext(codeLen);
        // Refinement contexts are shared by every refined instance in the region.
        var refCx = new ContextState[1 << 13];

        // STRIPT = -DT * STRIPS
        int tStrip = -(T(ictx: iadt, table: p.DT, out _)) * p.Strips;
        int firstS = 0;
        int instanceCount = 0;
        // Every strip places at least one instance; the guard limits the strip count to 100000.
        int loopGuard = 0;
        while (instanceCount < p.NumInstances)
        {
            if (++loopGuard > 100000) break;
            // Each strip moves the strip position by a scaled DT delta.
            int dt = T(ictx: iadt, table: p.DT, out _) * p.Strips;
            tStrip += dt;

            // First S accumulates across strips, so each strip's first instance is relative to the
            // previous strip's first instance.
            int dfs = T(ictx: iafs, table: p.FS, out _);
            firstS += dfs;
            int curS = firstS;
            bool first = true;

            while (true)
            {
                // Only instances after the first read a DS delta, and an out-of-band DS ends the
                // strip.
                if (!first)
                {
                    int ds = T(ictx: iads, table: p.DS, out bool oob);
                    if (oob) break;
                    curS += ds + p.DsOffset;
                }
                first = false;
                // Once the declared count is reached, decoding stops even inside a strip.
                if (instanceCount >= p.NumInstances) break;

                // With one strip the in-strip offset is 0; Huffman mode reads it as LogStrips raw
                // bits.
                int curt = p.Strips == 1 ? 0 : (p.Huff ? (int)br!.Read(p.LogStrips) : T(ictx: iait, table: null, out _));
                int t = tStrip + curt;

                int symId;
                // A failed Huffman symbol code falls back to symbol 0.
                if (p.Huff) symId = symCodes != null && symCodes.Decode(br!, out var sv) ? sv : 0;
                else symId = (int)iaid.Decode(dec!);
                // IDs outside the referred symbols draw a blank 1x1 bitmap.
                var symbol = symId >= 0 && symId < symbols.Count ? symbols[symId] : new Jbig2Bitmap(1, 1, 0);

                if (p.Refine)
                {
                    // Huffman mode reads the refinement flag as a single raw bit.
                    int ri = p.Huff ? (int)br!.Read(1) : T(ictx: iari, table: null, out _);
                    if (ri != 0)
                    {
                        int rdw = T(ictx: iardw, table: p.RDW, out _);
                        int rdh = T(ictx: iardh, table: p.RDH, out _);
                        int rdx = T(ictx: iardx, table: p.RDX, out _);
                        int rdy = T(ictx: iardy, table: p.RDY, out _);
                        int rsize = 0;
                        // The refinement data size comes before byte alignment, and the arithmetic
                        // refinement data starts at that boundary.
                        if (p.Huff) { p.RSize.Decode(br!, out rsize); br!.AlignToByte(); }
                        int rw = symbol.Width + rdw, rh = symbol.Height + rdh;
                        // The reference offset is half the width change rounded down, plus the
                        // decoded offset. For rdw -3 and rdx 1 this is -2 + 1 = -1.
                        int rdxT = FloorDiv(rdw, 2) + rdx, rdyT = FloorDiv(rdh, 2) + rdy;
                        if (p.Huff)
                        {
                            // A fresh MQ decoder starts at the aligned byte, and afterwards the
                            // Huffman reader skips rsize bytes.
                            var refDec = new MqDecoder(r.Data, r.Pos + (int)(br!.Position / 8), r.End - r.Pos - (int)(br.Position / 8));
                            symbol = DecodeRefinement(rw, rh, p.RTemplate, symbol, rdxT, rdyT, false, p.RAt, refDec, refCx);
                            br!.Skip(rsize * 8);
                        }
                        else
                        {
                            // Arithmetic mode continues the region's shared decoder stream.
                            symbol = DecodeRefinement(rw, rh, p.RTemplate, symbol, rdxT, rdyT, false, p.RAt, dec!, refCx);
                        }
                    }
                }

                int sw = symbol.Width, sh = symbol.Height;
                // Not transposed: S runs horizontally. Reference corners 1 and 3 make t the top
                // edge; the others make it the bottom edge. With t = 50 and height 10, the top is
                // at 41.
                if (!p.Transposed)
                {
                    // top-left of the symbol
                    int x = curS;
                    int y = p.RefCorner == 1 || p.RefCorner == 3 ? t : t - sh + 1;
                    bitmap.Compose(symbol, x, y, p.CombOp);
                    // S advances by width minus one, so the next DS delta is the gap after the
                    // last column of this symbol.
                    curS += sw - 1;
                }
                else
                {
                    int xT = curS;
                    // Transposed: the t coordinate is passed as x and S as y. Corners 0 and 1
                    // place t at the near edge; the others subtract the width.
                    int yT = p.RefCorner == 0 || p.RefCorner == 1 ? t : t - sw + 1;
                    bitmap.Compose(symbol, yT, xT, p.CombOp);
                    // S advances by the symbol height in transposed mode.
                    curS += sh - 1;
                }
                instanceCount++;
            }
        }
        return bitmap;
    }

    /// <summary>
    /// Rounds toward negative infinity: FloorDiv(-3, 2) is -2, where integer division would give
    /// -1.
    /// </summary>
    private static int FloorDiv(int a, int b) => (int)Math.Floor(a / (double)b);

    // --- pattern dictionary (type 16) --------------------------------------------

    private List<Jbig2Bitmap> ReadPatternDictionary(Reader r)
    {
        // Bit 0 selects MMR and bits 1 and 2 the generic template.
        int flags = r.U8();
        bool mmr = (flags & 1) != 0;
        int template = (flags >> 1) & 3;
        // Each pattern's width and height is one byte.
        int hdpw = r.U8(), hdph = r.U8();
        int graymax = (int)r.U32();
        // Gray values run from 0 to graymax, so this bounds the pattern count at 10001.
        if (graymax < 0 || graymax > 10000) throw new PdfException("pattern count out of range");
        // All patterns sit side by side in one collective bitmap. With graymax 15 and width 4 it
        // is 64 pixels wide.
        int patW = (graymax + 1) * hdpw, patH = hdph;
        Jbig2Bitmap collective;
        if (mmr)
            collective = DecodeMmr(r.Data, r.Pos, r.End, patW, patH);
        else
        {
            // The first AT pixel lies one pattern width to the left, at the same position in the
            // preceding pattern.
            var at = new (int, int)[4] { (-hdpw, 0), (-3, -1), (2, -2), (-2, -2) };
            var dec = new MqDecoder(r.Data, r.Pos, r.End - r.Pos);
            collective = DecodeGeneric(patW, patH, template, at, false, dec, new ContextState[1 << 16]);
        }
        var res = new List<Jbig2Bitmap>();
        // Pattern i takes columns i * hdpw onward, so its list index equals its gray value.
        for (int i = 0; i <= graymax; i++)
        {
            var pat = new Jbig2Bitmap(hdpw, hdph, 0);
            for (int yy = 0; yy < hdph; yy++)
                for (int xx = 0; xx < hdpw; xx++)
                    pat.Bits[yy * hdpw + xx] = (byte)collective.Get(i * hdpw + xx, yy);
            res.Add(pat);
        }
        return res;
    }

    // --- halftone region (types 20/22/23) ----------------------------------------

    private void ReadHalftoneRegion(Segment seg, Reader r)
    {
        var info = ReadRegionInfo(r);
        // Bit 0 selects MMR, bits 1 and 2 the template, bit 3 skipping, bits 4 to 6 the
        // combination operator and bit 7 the default pixel.
        int flags = r.U8();
        bool mmr = (flags & 1) != 0;
        int template = (flags >> 1) & 3;
        bool enableSkip = (flags & 8) != 0;
        int combOp = (flags >> 4) & 7;
        int defPixel = (flags >> 7) & 1;
        // Grid size, grid origin and grid vector. Origin and vector are in 1/256 pixel units,
        // which is why positions are shifted right by 8 below.
        int hgw = (int)r.U32(), hgh = (int)r.U32();
        int hgx = (int)r.U32(), hgy = (int)r.U32();
        int hrx = r.U16(), hry = r.U16();

        // Patterns from all referred pattern dictionaries are concatenated, and a cell's gray
        // value indexes this list.
        var patterns = seg.Referred.Select(n => (int)n).Where(_patternDicts.ContainsKey).SelectMany(n => _patternDicts[n]).ToList();
        if (patterns.Count == 0) throw new PdfException("halftone region without patterns");

        var bitmap = new Jbig2Bitmap(info.W, info.H, (byte)defPixel);
        // Pattern size comes from the first pattern and is used only by the skip test.
        int hPatW = patterns[0].Width, hPatH = patterns[0].Height;
        // Bits per gray value: 16 patterns need 4 planes, 17 need 5.
        int bpp = CodeLen(patterns.Count);
        if ((long)hgw * hgh > 50_000_000) throw new PdfException("halftone grid too large");

        // skip mask
        Jbig2Bitmap? skip = null;
        if (enableSkip)
        {
            // Cells whose pattern would lie wholly outside the region are marked, so generic
            // decoding skips them and drawing leaves them out.
            skip = new Jbig2Bitmap(hgw, hgh, 0);
            for (int y = 0; y < hgh; y++)
                for (int x = 0; x < hgw; x++)
                {
                    // The arithmetic shift rounds negative positions down, so cells above or left
                    // of the region get negative coordinates.
                    int xx = (hgx + y * hry + x * hrx) >> 8;
                    int yy = (hgy + y * hrx - x * hry) >> 8;
                    if (xx + hPatW <= 0 || xx >= info.W || yy + hPatH <= 0 || yy >= info.H)
                        skip.Bits[y * hgw + x] = 1;
                }
        }

        var gray = new int[hgw * hgh];
        // The first AT pixel is at x = 3 for templates 0 and 1 and x = 2 otherwise; the other
        // three are fixed.
        var at = new (int, int)[4] { (template <= 1 ? 3 : 2, -1), (-3, -1), (2, -2), (-2, -2) };
        // Only one of the arithmetic decoder and the bit reader exists, depending on the coding
        // mode.
        MqDecoder? dec = mmr ? null : new MqDecoder(r.Data, r.Pos, r.End - r.Pos);
        // One context table serves all planes, so statistics carry from plane to plane.
        var genCx = new ContextState[1 << 16];
        var hr = mmr ? new CcittDecoder.BitReader(r.Data, r.Pos, r.End - r.Pos) : null;

        Jbig2Bitmap? prev = null;
        // Planes come most significant first. Each plane after the first is XORed with the
        // previous result, which turns Gray-coded planes into binary. Decoded bits 1 and 1 give
        // planes 1 and 0, which is value 2.
        for (int j = bpp - 1; j >= 0; j--)
        {
            Jbig2Bitmap plane;
            if (mmr)
            {
                plane = new Jbig2Bitmap(hgw, hgh, 0);
                // All MMR planes are read one after another from the same bit reader.
                DecodeMmrInto(hr!, plane);
            }
            else
            {
                plane = DecodeGeneric(hgw, hgh, template, at, false, dec!, genCx, skip);
            }
            if (prev != null)
                for (int i2 = 0; i2 < plane.Bits.Length; i2++)
                    plane.Bits[i2] ^= prev.Bits[i2];
            // Sets bit j of every cell's gray value from this plane.
            for (int i2 = 0; i2 < gray.Length; i2++)
                gray[i2] |= plane.Bits[i2] << j;
            prev = plane;
        }

        for (int m = 0; m < hgh; m++)
            for (int n = 0; n < hgw; n++)
            {
                // Skipped cells draw nothing, leaving the default pixel.
                if (skip != null && skip.Bits[m * hgw + n] != 0) continue;
                // The cell position is the origin plus the grid vector. With origin 0, hrx 1024
                // and hry 0, cell column 3, row 2 lands at (12, 8).
                int x = (hgx + m * hry + n * hrx) >> 8;
                int y = (hgy + m * hrx - n * hry) >> 8;
                // Gray values past the last pattern use the last pattern.
                var pat = patterns[Math.Min(gray[m * hgw + n], patterns.Count - 1)];
                bitmap.Compose(pat, x, y, combOp);
            }

        // The halftone bitmap is then composed into the page with the region's own operator, or
        // stored for type 20.
        Compose(seg, info, bitmap, seg.Type == 20);
    }


    // --- types & Huffman tables --------------------------------------------------

    readonly record struct RegionInfo(int W, int H, int X, int Y, int Op);

    /// <summary>
    /// Parsed segment header. DataStart and DataEnd are absolute offsets into Data, the buffer
    /// shared by every segment of one ProcessSegments call.
    /// </summary>
    sealed class Segment
    {
        public uint Number;
        public int Type;
        public uint Page;
        public List<uint> Referred = new();
        public int DataStart, DataEnd;
        public byte[] Data = Array.Empty<byte>();
    }

    /// <summary>Byte reader over a segment buffer.</summary>
    internal sealed class Reader
    {
        public readonly byte[] Data;
        public int Pos;
        public readonly int End;
        /// <summary>
        /// An end of -1 means the buffer end, and any end is clamped to the buffer length.
        /// </summary>
        public Reader(byte[] d, int start = 0, int end = -1)
        {
            Data = d; Pos = start; End = end < 0 ? d.Length : Math.Min(end, d.Length);
        }
        public int U8()
        {
            // Reads past End throw PdfException, which ProcessSegments turns into a warning.
            if (Pos >= End) throw new PdfException("JBIG2: unexpected end of segment");
            return Data[Pos++];
        }
        /// <summary>
        /// Multi-byte values are big-endian.
        /// </summary>
        public int U16() => (U8() << 8) | U8();
        /// <summary>
        /// A high half at or above 0x8000 gives a negative int before the cast, but the bit pattern
        /// survives into the uint.
        /// </summary>
        public uint U32() => (uint)((U16() << 16) | U16());
        /// <summary>
        /// Reinterprets the byte as signed, so 0xFF gives -1.
        /// </summary>
        public int S8() => (sbyte)U8();
        public int Remaining => End - Pos;
    }

    /// <summary>Huffman table (standard tables B.1–B.15 and user-supplied).</summary>
    internal sealed class HuffTable
    {
        /// <summary>
        /// True when any line is the out-of-band entry.
        /// </summary>
        public bool HasOob => _lines.Any(l => l.Oob);

        /// <summary>
        /// Each tuple gives prefix length, range bits and range start. The first element of lower
        /// becomes the prefix length of a lower-range line with a 32-bit range. That line goes just
        /// before the last line, and values decode as its start minus the extra bits. A positive
        /// oobPrefLen adds an out-of-band line at the end.
        /// </summary>
        public static HuffTable FromLines(IEnumerable<(int prefLen, int rangeLen, int rangeLow)> lines, (int rangeLen, int rangeLow)? lower, int oobPrefLen = 0)
        {
            var t = new HuffTable();
            foreach (var l in lines) t._lines.Add((l.prefLen, l.rangeLen, l.rangeLow, false, false));
            if (lower is var (rl, low)) t._lines.Insert(t._lines.Count - 1, (rl, 32, low, true, false));
            if (oobPrefLen > 0) t._lines.Add((oobPrefLen, 0, 0, false, true));
            t.AssignCodes();
            return t;
        }

        /// <summary>Build from the serialized form a user code table segment carries.</summary>
        public static HuffTable ReadCustom(Reader r)
        {
            // Bit 0 adds an out-of-band line. Bits 1 to 3 and 4 to 6 give the prefix and range
            // field widths minus one.
            int flags = r.U8();
            bool htOob = (flags & 1) != 0;
            int prefBits = ((flags >> 1) & 7) + 1;
            int rangeBits = ((flags >> 4) & 7) + 1;
            int low = (int)r.U32();
            int high = (int)r.U32();
            var hr = new CcittDecoder.BitReader(r.Data, r.Pos, r.End - r.Pos);
            var t = new HuffTable();
            // Lines are read bit-packed until they cover low up to high, each covering 2^rl values
            // from the current start. With low 0 and range bits 2 then 3, the lines start at 0
            // (four values) and at 4 (eight values).
            long cur = low;
            while (cur < high)
            {
                int pl = (int)hr.Read(prefBits);
                int rl = (int)hr.Read(rangeBits);
                t._lines.Add((pl, rl, (int)cur, false, false));
                cur += 1L << rl;
                if (rl >= 32) break; // guard against runaway
            }
            // The lower line decodes values below low, counting down from low - 1. The upper line
            // decodes high and above.
            int lowerPref = (int)hr.Read(prefBits);
            t._lines.Add((lowerPref, 32, low - 1, true, false));
            int upperPref = (int)hr.Read(prefBits);
            t._lines.Add((upperPref, 32, high, false, false));
            if (htOob)
            {
                int oobPref = (int)hr.Read(prefBits);
                t._lines.Add((oobPref, 0, 0, false, true));
            }
            t.AssignCodes();
            return t;
        }

        /// <summary>
        /// List order decides code order among lines with the same prefix length.
        /// </summary>
        private readonly List<(int PrefLen, int RangeLen, int RangeLow, bool IsLower, bool Oob)> _lines = new();
        /// <summary>
        /// Maps a (prefix length, code) pair to a line index, so Decode can test after each bit.
        /// </summary>
        private readonly Dictionary<(int Len, int Code), int> _codes = new();
        /// <summary>
        /// The standard-table cache is shared by every decoder instance and guarded by a lock in
        /// GetStandard.
        /// </summary>
        private static readonly Dictionary<int, HuffTable> Standard = new();

        /// <summary>
        /// Assigns canonical prefix codes. The first code of each length is the previous first code
        /// plus the previous count, shifted left once. Codes are then handed out in list order, and
        /// lines of length 0 get none. Lengths 1, 2, 3, 3 give 0, 10, 110, 111.
        /// </summary>
        private void AssignCodes()
        {
            int max = _lines.Count == 0 ? 0 : _lines.Max(l => l.PrefLen);
            var lenCount = new int[max + 2];
            foreach (var l in _lines)
                if (l.PrefLen > 0) lenCount[l.PrefLen]++;
            int code = 0;
            var firstCode = new int[max + 2];
            lenCount[0] = 0;
            for (int len = 1; len <= max; len++)
            {
                firstCode[len] = (firstCode[len - 1] + lenCount[len - 1]) << 1;
                code = firstCode[len];
                for (int i = 0; i < _lines.Count; i++)
                    if (_lines[i].PrefLen == len)
                        _codes[(len, code++)] = i;
            }
        }

        /// <summary>Reads one value; returns false (with <paramref name="value"/> 0) for the OOB entry.</summary>
        public bool Decode(CcittDecoder.BitReader br, out int value)
        {
            // Reads one bit at a time, most significant first, and checks after each bit for a
            // matching code of that length, up to 32 bits. Then it adds the line's range bits to
            // its start, or subtracts them for a lower line. With standard table 1, bits 10
            // followed by the 8-bit value 5 give 16 + 5 = 21.
            int code = 0;
            for (int len = 1; len <= 32; len++)
            {
                code = (code << 1) | (int)br.Read(1);
                if (_codes.TryGetValue((len, code), out var li))
                {
                    var l = _lines[li];
                    if (l.Oob) { value = 0; return false; }
                    // A 32-bit range read is cast to int.
                    int extra = l.RangeLen == 32 ? (int)br.Read(32) : (int)br.Read(l.RangeLen);
                    value = l.IsLower ? l.RangeLow - extra : l.RangeLow + extra;
                    return true;
                }
            }
            // No code matching within 32 bits fails the current segment.
            throw new PdfException("JBIG2: bad Huffman code");
        }

        public static HuffTable GetStandard(int n)
        {
            // Builds each standard table once on first use, under the lock, so concurrent decodes
            // share the cached instances.
            lock (Standard)
                return Standard.TryGetValue(n, out var t) ? t : (Standard[n] = BuildStandard(n));
        }

        /// <summary>
        /// Each tuple is prefix length, range bits and range start. The optional second argument
        /// adds a lower-range line, and the third gives the out-of-band prefix length. Numbers
        /// without a table throw.
        /// </summary>
        private static HuffTable BuildStandard(int n) => n switch
        {
            1 => FromLines(new[] { (1, 4, 0), (2, 8, 16), (3, 16, 272), (3, 32, 65808) }, null),
            2 => FromLines(new[] { (1, 0, 0), (2, 0, 1), (3, 0, 2), (4, 3, 3), (5, 6, 11), (6, 32, 75) }, null, 6),
            3 => FromLines(new[] { (8, 8, -256), (1, 0, 0), (2, 0, 1), (3, 0, 2), (4, 3, 3), (5, 6, 11), (7, 32, 75) }, (8, -257), 6),
            4 => FromLines(new[] { (1, 0, 1), (2, 0, 2), (3, 0, 3), (4, 3, 4), (5, 6, 12), (5, 32, 76) }, null),
            5 => FromLines(new[] { (7, 8, -255), (1, 0, 1), (2, 0, 2), (3, 0, 3), (4, 3, 4), (5, 6, 12), (6, 32, 76) }, (7, -256)),
            6 => FromLines(new[] { (5, 10, -2048), (4, 9, -1024), (4, 8, -512), (4, 7, -256), (5, 6, -128), (5, 5, -64), (4, 5, -32),
                                   (2, 7, 0), (3, 7, 128), (3, 8, 256), (4, 9, 512), (4, 10, 1024), (6, 32, 2048) }, (6, -2049)),
            7 => FromLines(new[] { (4, 9, -1024), (3, 8, -512), (4, 7, -256), (5, 6, -128), (5, 5, -64), (4, 5, -32), (4, 5, 0),
                                   (5, 5, 32), (5, 6, 64), (4, 7, 128), (3, 8, 256), (3, 9, 512), (3, 10, 1024), (5, 32, 2048) }, (5, -1025)),
            8 => FromLines(new[] { (8, 3, -15), (9, 1, -7), (8, 1, -5), (9, 0, -3), (7, 0, -2), (4, 0, -1), (2, 1, 0), (5, 0, 2),
                                   (6, 0, 3), (3, 4, 4), (6, 1, 20), (4, 4, 22), (4, 5, 38), (5, 6, 70), (5, 7, 134), (6, 7, 262),
                                   (7, 8, 390), (6, 10, 646), (9, 32, 1670) }, (9, -16), 2),
            9 => FromLines(new[] { (8, 4, -31), (9, 2, -15), (8, 2, -11), (9, 1, -7), (7, 1, -5), (4, 1, -3), (3, 1, -1), (3, 1, 1),
                                   (5, 1, 3), (6, 1, 5), (3, 5, 7), (6, 2, 39), (4, 5, 43), (4, 6, 75), (5, 7, 139), (5, 8, 267),
                                   (6, 8, 523), (7, 9, 779), (6, 11, 1291), (9, 32, 3339) }, (9, -32), 2),
            10 => FromLines(new[] { (7, 4, -21), (8, 0, -5), (7, 0, -4), (5, 0, -3), (2, 2, -2), (5, 0, 2), (6, 0, 3), (7, 0, 4),
                                    (8, 0, 5), (2, 6, 6), (5, 5, 70), (6, 5, 102), (6, 6, 134), (6, 7, 198), (6, 8, 326), (6, 9, 582),
                                    (6, 10, 1094), (7, 11, 2118), (8, 32, 4166) }, (8, -22), 2),
            11 => FromLines(new[] { (1, 0, 1), (2, 1, 2), (4, 0, 4), (4, 1, 5), (5, 1, 7), (5, 2, 9), (6, 2, 13), (7, 2, 17),
                                    (7, 3, 21), (7, 4, 29), (7, 5, 45), (7, 6, 77), (7, 32, 141) }, null),
            12 => FromLines(new[] { (1, 0, 1), (2, 0, 2), (3, 1, 3), (5, 0, 5), (5, 1, 6), (6, 1, 8), (7, 0, 10), (7, 1, 11),
                                    (7, 2, 13), (7, 3, 17), (7, 4, 25), (8, 5, 41), (8, 32, 73) }, null),
            13 => FromLines(new[] { (1, 0, 1), (3, 0, 2), (4, 0, 3), (5, 0, 4), (4, 1, 5), (3, 3, 7), (6, 1, 15), (6, 2, 17), (6, 3, 21),
                                    (6, 4, 29), (6, 5, 45), (7, 6, 77), (7, 32, 141) }, null),
            14 => FromLines(new[] { (3, 0, -2), (3, 0, -1), (1, 0, 0), (3, 0, 1), (3, 0, 2) }, null),
            15 => FromLines(new[] { (7, 4, -24), (6, 2, -8), (5, 1, -4), (4, 0, -2), (3, 0, -1), (1, 0, 0), (3, 0, 1), (4, 0, 2),
                                    (5, 1, 3), (6, 2, 5), (7, 4, 9), (7, 32, 25) }, (7, -25)),
            _ => throw new PdfException($"JBIG2: no standard table B.{n}"),
        };
    }

    /// <summary>
    /// Settings of one text region, parsed by ReadTextRegion and read by DecodeTextRegion.
    /// </summary>
    sealed class TextParams
    {
        public bool Huff, Refine, Transposed;
        /// <summary>
        /// Strips equals 1 &lt;&lt; LogStrips. DsOffset is signed, from -16 to 15.
        /// </summary>
        public int LogStrips, Strips, RefCorner, CombOp, DefPixel, DsOffset, RTemplate;
        /// <summary>
        /// Tables are assigned only in Huffman mode and read only when Huff is set.
        /// </summary>
        public HuffTable FS = null!, DS = null!, DT = null!, RDW = null!, RDH = null!, RDX = null!, RDY = null!, RSize = null!;
        public int NumInstances;
        /// <summary>
        /// Two AT pairs, filled only for refinement template 0.
        /// </summary>
        public (int, int)[] RAt = new (int, int)[2];
    }
}
