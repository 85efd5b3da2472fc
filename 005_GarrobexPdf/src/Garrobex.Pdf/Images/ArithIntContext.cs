namespace Garrobex.Pdf.Images;

/// <summary>
/// The JBIG2 integer arithmetic decoding procedure (ITU-T T.88 Annex A.2): one set of 512
/// contexts for one kind of integer (IADH, IADW, IAEX ...).
/// </summary>
public sealed class ArithIntContext
{
    private readonly ContextState[] _cx = new ContextState[512];

    /// <summary>Decodes one integer into <paramref name="value"/>; returns false for OOB.</summary>
    public bool Decode(MqDecoder dec, out int value)
    {
        int prev = 1;
        int Bit()
        {
            int d = dec.Decode(ref _cx[prev]);
            prev = prev < 256 ? (prev << 1) | d : (((prev << 1) | d) & 511) | 256;
            return d;
        }

        int s = Bit();
        int bits, offset;
        if (Bit() == 0) { bits = 2; offset = 0; }
        else if (Bit() == 0) { bits = 4; offset = 4; }
        else if (Bit() == 0) { bits = 6; offset = 20; }
        else if (Bit() == 0) { bits = 8; offset = 84; }
        else if (Bit() == 0) { bits = 12; offset = 340; }
        else { bits = 32; offset = 4436; }

        uint v = 0;
        for (int i = 0; i < bits; i++)
            v = (v << 1) | (uint)Bit();
        int magnitude = (int)(v + (uint)offset);
        if (s == 1 && magnitude == 0)
        {
            value = 0;
            return false;
        }
        value = s == 1 ? -magnitude : magnitude;
        return true;
    }
}
