namespace Garrobex.Pdf.Images;

/// <summary>
/// The MQ arithmetic decoder shared by JBIG2 (ITU-T T.88 Annex E) and JPEG 2000
/// (ISO/IEC 15444-1 Annex C). Each call decodes one binary decision in a context whose
/// probability state the caller keeps in a <see cref="ContextState"/>.
/// </summary>
public sealed class MqDecoder
{
    // Qe probability estimates with the next state after an MPS / LPS and the MPS switch flag.
    private static readonly ushort[] Qe =
    [
        0x5601, 0x3401, 0x1801, 0x0AC1, 0x0521, 0x0221, 0x5601, 0x5401, 0x4801, 0x3801, 0x3001, 0x2401,
        0x1C01, 0x1601, 0x5601, 0x5401, 0x5101, 0x4801, 0x3801, 0x3401, 0x3001, 0x2801, 0x2401, 0x2201,
        0x1C01, 0x1801, 0x1601, 0x1401, 0x1201, 0x1101, 0x0AC1, 0x09C1, 0x08A1, 0x0521, 0x0441, 0x02A1,
        0x0221, 0x0141, 0x0111, 0x0085, 0x0049, 0x0025, 0x0015, 0x0009, 0x0005, 0x0001, 0x5601,
    ];
    private static readonly byte[] NextMps =
    [
        1, 2, 3, 4, 5, 38, 7, 8, 9, 10, 11, 12, 13, 29, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24,
        25, 26, 27, 28, 29, 30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 40, 41, 42, 43, 44, 45, 45, 46,
    ];
    private static readonly byte[] NextLps =
    [
        1, 6, 9, 12, 29, 33, 6, 14, 14, 14, 17, 18, 20, 21, 14, 14, 15, 16, 17, 18, 19, 19, 20, 21,
        22, 23, 24, 25, 26, 27, 28, 29, 30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 40, 41, 42, 43, 46,
    ];
    // States 0, 6 and 14 swap the MPS sense on an LPS.
    private static bool Switch(int i) => i is 0 or 6 or 14;

    private readonly byte[] _data;
    private readonly int _end;
    private int _bp;
    private uint _c;
    private uint _a;
    private int _ct;

    /// <summary>Starts decoding the <paramref name="length"/> bytes of <paramref name="data"/> at
    /// <paramref name="start"/> (INITDEC); bytes past them read as 0xFF.</summary>
    public MqDecoder(byte[] data, int start, int length)
    {
        _data = data;
        _bp = Math.Max(0, start);
        _end = (int)Math.Clamp((long)_bp + Math.Max(0, length), 0, data.Length);
        _c = (uint)ByteAt(_bp) << 16;
        ByteIn();
        _c <<= 7;
        _ct -= 7;
        _a = 0x8000;
    }

    /// <summary>Decodes one decision (0 or 1) in context <paramref name="cx"/> and updates its state.</summary>
    public int Decode(ref ContextState cx)
    {
        int i = cx.Index;
        uint qe = Qe[i];
        int d;
        _a -= qe;
        if ((_c >> 16) < qe)
        {
            // LPS exchange
            if (_a < qe)
            {
                d = cx.Mps;
                cx.Index = NextMps[i];
            }
            else
            {
                d = 1 - cx.Mps;
                if (Switch(i)) cx.Mps = (byte)(1 - cx.Mps);
                cx.Index = NextLps[i];
            }
            _a = qe;
        }
        else
        {
            _c -= qe << 16;
            if ((_a & 0x8000) != 0)
                return cx.Mps;
            // MPS exchange
            if (_a < qe)
            {
                d = 1 - cx.Mps;
                if (Switch(i)) cx.Mps = (byte)(1 - cx.Mps);
                cx.Index = NextLps[i];
            }
            else
            {
                d = cx.Mps;
                cx.Index = NextMps[i];
            }
        }
        // RENORMD
        do
        {
            if (_ct == 0) ByteIn();
            _a <<= 1;
            _c <<= 1;
            _ct--;
        }
        while ((_a & 0x8000) == 0);
        return d;
    }

    private int ByteAt(int p) => p < _end ? _data[p] : 0xFF;

    /// <summary>BYTEIN: feeds the next byte into C, allowing for the 0xFF bit stuffing.</summary>
    private void ByteIn()
    {
        if (ByteAt(_bp) == 0xFF)
        {
            int next = ByteAt(_bp + 1);
            if (next > 0x8F)
            {
                _c += 0xFF00;
                _ct = 8;
            }
            else
            {
                _bp++;
                _c += (uint)next << 9;
                _ct = 7;
            }
        }
        else
        {
            _bp++;
            _c += (uint)ByteAt(_bp) << 8;
            _ct = 8;
        }
    }
}
