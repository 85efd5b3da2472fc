using System.Collections.Generic;
using System.Linq;

namespace Garrobex.Pdf.Compare;

/// <summary>One difference in visible page content between the two files.</summary>
/// <param name="Kind">The kind of difference.</param>
/// <param name="PageInOld">1-based page number in the first file (-1 if added).</param>
/// <param name="PageInNew">1-based page number in the second file (-1 if removed).</param>
/// <param name="Removed">The old text.</param>
/// <param name="Added">The new text.</param>
public sealed record Change(ChangeKind Kind, int PageInOld, int PageInNew, string Removed, string Added);

/// <summary>How two pages were matched up.</summary>
/// <param name="OldPage">1-based page number in the first file (-1 if added).</param>
/// <param name="NewPage">1-based page number in the second file (-1 if removed).</param>
/// <param name="Similarity">How closely the two pages' text agrees.</param>
public sealed record PagePairing(int OldPage, int NewPage, double Similarity);

/// <summary>The result of comparing two documents.</summary>
public sealed record Comparison(IReadOnlyList<Change> Changes, IReadOnlyList<PagePairing> Pages,
    int OldPageCount, int NewPageCount)
{
    /// <summary>True when there are no changes and both files have the same page count.</summary>
    public bool Identical => Changes.Count == 0 && OldPageCount == NewPageCount;

    /// <summary>1-based page numbers in the second file whose content changed.</summary>
    public IEnumerable<int> ChangedNewPages =>
        Changes.Where(c => c.PageInNew >= 0).Select(c => c.PageInNew).Distinct().OrderBy(p => p);
}
