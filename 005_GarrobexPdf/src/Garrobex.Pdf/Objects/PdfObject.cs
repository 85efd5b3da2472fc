namespace Garrobex.Pdf.Objects;

/// <summary>
/// Base type for every PDF object. Objects are plain immutable-ish data nodes; indirect
/// references are represented by <see cref="PdfReference"/> and resolved on demand through
/// an <see cref="IPdfResolver"/> owned by the containing dictionary or array.
/// </summary>
public abstract class PdfObject
{
    /// <summary>Object kind discriminator.</summary>
    public abstract PdfObjectKind Kind { get; }

    /// <summary>Serializes the object in PDF syntax.</summary>
    public abstract void Write(PdfWriterContext ctx);

    public override string ToString()
    {
        // This uses display mode, so the result is a debugging aid, not byte-exact PDF; a stream,
        // for example, prints its length instead of its data.
        var ctx = new PdfWriterContext(forDisplay: true);
        Write(ctx);
        return ctx.ToString();
    }
}

/// <summary>Output sink threaded through <see cref="PdfObject.Write"/>.</summary>
public sealed class PdfWriterContext
{
    private readonly MemoryStream _buffer = new();

    public PdfWriterContext(bool forDisplay = false)
    {
        ForDisplay = forDisplay;
    }

    /// <summary>
    /// When true, serialization is loose (debugging aid); when false (the default) the
    /// output is a byte-exact, parseable PDF token stream.
    /// </summary>
    public bool ForDisplay { get; }

    public void Write(byte b) => _buffer.WriteByte(b);
    public void Write(ReadOnlySpan<byte> bytes) => _buffer.Write(bytes);

    public void Write(string ascii)
    {
        // Each char keeps only its low byte, so only ASCII or Latin-1 text round-trips.
        foreach (var ch in ascii) _buffer.WriteByte((byte)ch);
    }

    /// <summary>Returns a copy of everything written so far.</summary>
    public byte[] ToArray() => _buffer.ToArray();

    public long Length => _buffer.Length;

    /// <summary>
    /// GetBuffer avoids a copy, and the length bound excludes the buffer's unused capacity. Latin-1
    /// maps each byte to exactly one char.
    /// </summary>
    public override string ToString() => System.Text.Encoding.Latin1.GetString(_buffer.GetBuffer(), 0, (int)_buffer.Length);
}
