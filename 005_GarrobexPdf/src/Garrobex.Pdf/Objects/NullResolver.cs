namespace Garrobex.Pdf.Objects;

/// <summary>
/// Resolver that never resolves (for unconnected structures).
/// </summary>
public sealed class NullResolver : IPdfResolver
{
    public static readonly NullResolver Instance = new();
    /// <summary>
    /// Returns the object unchanged. Null becomes PdfNull, so callers never get null back.
    /// </summary>
    public PdfObject Resolve(PdfObject obj) => obj ?? PdfNull.Instance;
}
