using Garrobex.Pdf.Document;
using Garrobex.Pdf.Writing;

namespace DalraTor.Services;

/// <summary>
/// Merges queued documents, in the order they were added, into a new file in the temporary folder.
/// </summary>
public sealed class MergeJobDriver
{
    private readonly List<PdfDocument> _documents = new();
    private MergeResult? _last;

    /// <summary>Queues a document; its pages follow those of the documents queued before it.</summary>
    public void Add(PdfDocument document) => _documents.Add(document);

    /// <summary>
    /// Drops the file of any earlier run, then merges the queued documents and writes the result.
    /// </summary>
    public MergeResult ResetAndRun(CancellationToken ct)
    {
        if (_last is not null)
        {
            try { Directory.Delete(Path.GetDirectoryName(_last.BackingPath)!, recursive: true); }
            catch (Exception ex) { Log.Warn("An earlier merge could not be removed: " + ex.Message); }
            _last = null;
        }
        ct.ThrowIfCancellationRequested();
        var merged = PageOperations.Merge(_documents);
        ct.ThrowIfCancellationRequested();

        // A folder of its own, so the file can carry a plain name and the tab reads "Merged.pdf".
        string folder = Path.Combine(Path.GetTempPath(), "DalraTor", "merge-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "Merged.pdf");
        PdfWriter.Save(merged, path);
        Log.Info($"Merged {_documents.Count} documents, {merged.PageCount} pages, into {path}");
        return _last = new MergeResult(path, merged.PageCount);
    }
}

/// <summary>What a merge produced: the file written and how many pages it has.</summary>
public sealed record MergeResult(string BackingPath, int PageCount);
