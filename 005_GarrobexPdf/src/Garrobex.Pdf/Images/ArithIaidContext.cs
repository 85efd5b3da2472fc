namespace Garrobex.Pdf.Images;

/// <summary>
/// The JBIG2 symbol ID arithmetic decoding procedure (ITU-T T.88 Annex A.3): symbol numbers
/// of a fixed code length, decoded bit by bit in 2^codeLen contexts.
/// </summary>
public sealed class ArithIaidContext
{
    private readonly int _codeLen;
    private readonly ContextState[] _cx;

    /// <summary>Contexts for symbol IDs of <paramref name="codeLen"/> bits (SBSYMCODELEN).</summary>
    public ArithIaidContext(int codeLen)
    {
        _codeLen = codeLen;
        _cx = new ContextState[1 << codeLen];
    }

    /// <summary>Decodes one symbol ID.</summary>
    public uint Decode(MqDecoder dec)
    {
        uint prev = 1;
        for (int i = 0; i < _codeLen; i++)
            prev = (prev << 1) | (uint)dec.Decode(ref _cx[prev]);
        return prev - (1u << _codeLen);
    }
}
