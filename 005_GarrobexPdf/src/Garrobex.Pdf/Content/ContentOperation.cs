using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Content;

/// <summary>One content-stream operation (§8.1). Operands are the raw operand objects
/// (not resolved — resolution is the caller's business). Inline-image data is attached
/// on BI.</summary>
public sealed class ContentOperation
{
    public string Operator { get; }
    public List<PdfObject> Operands { get; }
    public InlineImage? InlineImage { get; }
    /// <summary>Start offset in the concatenated stream, for selection-by-operator-range.</summary>
    public int Offset { get; }
    public int EndOffset { get; }

    public ContentOperation(string op, List<PdfObject> operands, int offset, int endOffset = -1,
        InlineImage? inlineImage = null)
    {
        Operator = op; Operands = operands; Offset = offset;
        // A negative endOffset means none was given, so the range collapses to zero length at the
        // start offset.
        EndOffset = endOffset < 0 ? offset : endOffset;
        InlineImage = inlineImage;
    }

    /// <summary>
    /// Missing or non-numeric operands return the fallback instead of throwing, so malformed
    /// operations still yield usable values.
    /// </summary>
    public double Number(int i, double fallback = 0) =>
        i < Operands.Count && Operands[i] is PdfNumber n ? n.Value : fallback;

    public PdfName? Name(int i) => i < Operands.Count ? Operands[i] as PdfName : null;

    /// <summary>
    /// Trim removes the leading space left when there are no operands.
    /// </summary>
    public override string ToString() => (string.Join(" ", Operands) + " " + Operator).Trim();
}

/// <summary>An inline image operand (BI … ID … EI): dictionary plus raw (encoded) data.</summary>
public sealed class InlineImage
{
    public PdfDictionary Dictionary { get; }
    public byte[] Data { get; }
    public InlineImage(PdfDictionary dictionary, byte[] data) { Dictionary = dictionary; Data = data; }
}
