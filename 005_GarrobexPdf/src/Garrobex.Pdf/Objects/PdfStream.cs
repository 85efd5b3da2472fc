using Garrobex.Pdf.Filters;

namespace Garrobex.Pdf.Objects;

/// <summary>
/// A stream object: a dictionary plus raw (still encoded, possibly encrypted) data.
/// Decryption and filter decoding happen lazily and are cached.
/// </summary>
public sealed class PdfStream : PdfObject
{
    private ReadOnlyMemory<byte> _raw;
    private Func<ReadOnlyMemory<byte>, byte[]> _decryptor;
    private byte[] _rawDecrypted;
    private StreamDecodeResult _decoded;

    public PdfStream(PdfDictionary dictionary, ReadOnlyMemory<byte> rawData)
    {
        Dictionary = dictionary;
        _raw = rawData;
    }

    /// <summary>Creates an unfiltered stream holding <paramref name="data"/>.</summary>
    public PdfStream(byte[] data, IPdfResolver resolver = null) : this(new PdfDictionary(resolver), data)
    {
        Dictionary.Set(PdfName.Length, data.Length);
    }

    public PdfDictionary Dictionary { get; }

    public override PdfObjectKind Kind => PdfObjectKind.Stream;

    internal void SetDecryptor(Func<ReadOnlyMemory<byte>, byte[]> decryptor)
    {
        _decryptor = decryptor;
    }

    /// <summary>The stream's bytes after decryption, before filter decoding.</summary>
    public ReadOnlyMemory<byte> RawData
    {
        get
        {
            if (_decryptor == null) return _raw;
            // Decryption runs at most once; the result is cached until SetData or FreezeDecrypted
            // clears it.
            return _rawDecrypted ??= _decryptor(_raw);
        }
    }

    /// <summary>Length of the data as stored.</summary>
    public long RawLength => _raw.Length;

    /// <summary>Replaces the stored data with its decrypted form and drops the decryptor.</summary>
    internal void FreezeDecrypted()
    {
        if (_decryptor == null) return;
        // RawData must be read while the decryptor is still set, or it would return the encrypted
        // bytes.
        _raw = RawData;
        _decryptor = null;
        _rawDecrypted = null;
    }

    /// <summary>
    /// Replaces the stream data. Unless <paramref name="alreadyEncoded"/> is set, the filter
    /// entries are removed so the data is taken as unfiltered.
    /// </summary>
    public void SetData(byte[] data, bool alreadyEncoded = false)
    {
        _raw = data;
        _decryptor = null;
        _rawDecrypted = null;
        // Clearing the cached decode makes the next Decode call rebuild from the new data.
        _decoded = null;
        if (!alreadyEncoded)
        {
            Dictionary.Remove(PdfName.Filter);
            Dictionary.Remove(PdfName.DecodeParms);
        }
        // Length is always rewritten to the stored byte count, whether or not the data is encoded.
        Dictionary.Set(PdfName.Length, data.Length);
    }

    /// <summary>
    /// The first result is cached. Later calls return it, and their diagnostics go unused, until
    /// SetData or InvalidateDecoded clears it.
    /// </summary>
    public StreamDecodeResult Decode(PdfDiagnostics diagnostics = null)
        => _decoded ??= FilterPipeline.Decode(this, diagnostics);

    public byte[] GetDecodedData(PdfDiagnostics diagnostics = null) => Decode(diagnostics).Data;

    public void InvalidateDecoded()
    {
        _decoded = null;
    }

    public override void Write(PdfWriterContext ctx)
    {
        Dictionary.Write(ctx);
        if (ctx.ForDisplay)
        {
            ctx.Write($" stream[{RawLength} bytes]");
            return;
        }
        ctx.Write("\nstream\n");
        // Writes RawData, which is decrypted but still filter-encoded.
        ctx.Write(RawData.Span);
        ctx.Write("\nendstream");
    }
}

/// <summary>
/// Result of decoding a stream's filter chain: the decoded bytes plus, when the chain ended
/// in an image codec filter, that filter and its parameters (<see cref="ImageFilter"/> is
/// non-null only then — callers then consume <see cref="Data"/> as an image codec's input).
/// </summary>
public sealed class StreamDecodeResult
{
    public StreamDecodeResult(byte[] data, PdfName imageFilter = null, PdfDictionary imageFilterParms = null)
    {
        Data = data;
        ImageFilter = imageFilter;
        ImageFilterParms = imageFilterParms;
    }

    public byte[] Data { get; }
    public PdfName ImageFilter { get; }
    public PdfDictionary ImageFilterParms { get; }
}
