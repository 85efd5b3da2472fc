using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Parsing;

/// <summary>Cross-reference entry type.</summary>
public enum XrefEntryType
{
    Free,
    Normal,
    Compressed
}

/// <summary>A single record in the cross-reference directory.</summary>
public readonly record struct XrefEntry(
    XrefEntryType Type,
    long Offset,            // Byte offset (for Normal)
    int Generation,         // Generation number (for Normal)
    int StreamNumber,       // objstm object number (for Compressed)
    int IndexInStream)      // Index in objstm (for Compressed)
{
    /// <summary>
    /// Every field is zero, so a Free entry is the same as default(XrefEntry).
    /// </summary>
    public static XrefEntry Free => new(XrefEntryType.Free, 0, 0, 0, 0);
    public static XrefEntry Direct(long offset, int generation) => new(XrefEntryType.Normal, offset, generation, 0, 0);
    public static XrefEntry InStream(int streamNumber, int index) => new(XrefEntryType.Compressed, 0, 0, streamNumber, index);
}

/// <summary>
/// The final xref merged from the chain of xref sections: a map from object
/// number to entry plus the trailer dictionary (newest-wins).
/// </summary>
public sealed class XrefTable
{
    /// <summary>
    /// Keyed by object number. The parser fills it first-writer-wins, newest section first.
    /// </summary>
    public Dictionary<int, XrefEntry> Entries { get; } = new();

    /// <summary>The trailer in force from the most recent section.</summary>
    public PdfDictionary Trailer { get; }

    /// <summary>
    /// Offsets of accepted sections in visiting order, starting with the startxref section.
    /// </summary>
    public List<long> SectionOffsets { get; } = new();

    /// <summary>True if the xref directory was reconstructed from a file scan.</summary>
    public bool Reconstructed { get; init; }

    public XrefTable(IPdfResolver resolver)
    {
        // Starts empty. Each parser copies trailer keys into it.
        Trailer = new PdfDictionary(resolver);
    }

    /// <summary>
    /// On a miss, entry is default, which reads as a Free entry with zero fields.
    /// </summary>
    public bool TryGet(int number, out XrefEntry entry) => Entries.TryGetValue(number, out entry);

    /// <summary>The size field for new objects.</summary>
    public int Size => Math.Max(Entries.Count == 0 ? 0 : Entries.Keys.Max() + 1, Trailer.GetInt(PdfName.Size));
}
