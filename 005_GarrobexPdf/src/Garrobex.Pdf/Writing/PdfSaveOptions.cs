namespace Garrobex.Pdf.Writing;

/// <summary>
/// Every option defaults to true, so a default save is incremental; object streams matter only for
/// full rewrites.
/// </summary>
public sealed class PdfSaveOptions
{
    /// <summary>
    /// When true, append changes as an incremental update instead of rewriting the file.
    /// </summary>
    public bool Incremental { get; set; } = true;

    /// <summary>Pack non-stream objects into object streams (smaller output for full saves).</summary>
    public bool UseObjectStreams { get; set; } = true;

    /// <summary>Recompress streams that aren't already compressed.</summary>
    public bool CompressStreams { get; set; } = true;

    /// <summary>Drop objects that are no longer reachable.</summary>
    public bool RemoveUnusedObjects { get; set; } = true;
}
