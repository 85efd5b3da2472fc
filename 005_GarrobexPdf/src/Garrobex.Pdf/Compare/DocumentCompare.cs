using Garrobex.Pdf.Document;
using Garrobex.Pdf.Fonts;
using Garrobex.Pdf.Text;

namespace Garrobex.Pdf.Compare;

/// <summary>
/// Textual comparison of two documents: page-aligned, then word-level diff.
/// </summary>
public static class DocumentCompare
{
    // An asymmetric alignment score above which two pages are considered the
    // same page in an edited form rather than unrelated. Set well BELOW typical
    // editing noise (a heavily revised page keeps roughly half its words) so a
    // rev-B page still aligns with its rev-A self and is DIFFED rather than shown
    // as a deletion + an unrelated insertion. Kept high enough that genuinely
    // different pages do not align.
    private const double SamePageThreshold = 0.45;

    /// <summary>Compares the extracted text of <paramref name="older"/> and <paramref name="newer"/>.</summary>
    /// <param name="maxPages">Caps processing per side (the O(n·m) alignment and per-page diff cost).</param>
    public static Comparison Compare(PdfDocument older, PdfDocument newer, int maxPages = 2000)
    {
        List<string[]> a = Pages(older, maxPages);
        List<string[]> b = Pages(newer, maxPages);
        List<PagePairing> pairing = AlignPages(a, b);
        var changes = new List<Change>();

        foreach (PagePairing p in pairing)
        {
            if (p.OldPage < 0)
                changes.Add(new Change(ChangeKind.Added, -1, p.NewPage, "", Join(b[p.NewPage])));
            else if (p.NewPage < 0)
                changes.Add(new Change(ChangeKind.Removed, p.OldPage, -1, Join(a[p.OldPage]), ""));
            else
                changes.AddRange(DiffWords(a[p.OldPage], b[p.NewPage], p.OldPage, p.NewPage));
        }
        // The totals are the full page counts, which can exceed the number of pages compared when
        // maxPages caps them.
        return new Comparison(changes, pairing, older.Pages.Count, newer.Pages.Count);
    }

    private static List<string[]> Pages(PdfDocument doc, int maxPages)
    {
        var list = new List<string[]>();
        for (int i = 0; i < doc.Pages.Count && i < maxPages; i++)
        {
            // A page whose extraction fails becomes an empty word list. Two such pages score 1.0
            // and align.
            try { list.Add(Words(TextExtractor.Extract(doc.Pages[i]).Plain)); }
            catch { list.Add(Array.Empty<string>()); }
        }
        return list;
    }

    internal static string[] Words(string text) =>
        text.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);

    private static string Join(IEnumerable<string> words) => string.Join(' ', words);

    // -------------------------------------------------------------- alignment

    /// <summary>
    /// Pairs the pages of the two documents with one dynamic program: bounded
    /// insertions/deletions, and pairs reward similarity with a neutral threshold.
    /// Internal so the matching can be tested directly: a reviewer must see a
    /// deleted page shown as removed, not as two pages each modified.
    /// </summary>
    internal static List<PagePairing> AlignPages(List<string[]> older, List<string[]> newer)
    {
        int n = older.Count, m = newer.Count;
        List<Dictionary<string, int>> oc = older.Select(Counts).ToList();
        List<Dictionary<string, int>> nc = newer.Select(Counts).ToList();
        // g[i, j] holds the best total similarity for pairing older[i..] with newer[j..]. Row n
        // and column m stay 0, so leftover pages cost nothing.
        var g = new double[n + 1, m + 1];
        for (int i = n - 1; i >= 0; i--)
        {
            for (int j = m - 1; j >= 0; j--)
            {
                double s = Similarity(oc[i], nc[j]);
                // Pages scoring below the threshold are never paired, only skipped on one side.
                double pair = s >= SamePageThreshold ? s + g[i + 1, j + 1] : double.NegativeInfinity;
                g[i, j] = Math.Max(pair, Math.Max(g[i + 1, j], g[i, j + 1]));
            }
        }

        var pairing = new List<PagePairing>();
        int a = 0, b = 0;
        while (a < n && b < m)
        {
            double s = Similarity(oc[a], nc[b]);
            // A pair is taken only when it achieves the optimum. The 1e-9 tolerance absorbs
            // floating-point rounding in the sums.
            if (s >= SamePageThreshold && Math.Abs(g[a, b] - (s + g[a + 1, b + 1])) < 1e-9)
            {
                pairing.Add(new PagePairing(a, b, s));
                a++;
                b++;
            }
            else if (g[a + 1, b] >= g[a, b + 1])
                pairing.Add(new PagePairing(a++, -1, 0));
            else
                pairing.Add(new PagePairing(-1, b++, 0));
        }
        while (a < n) pairing.Add(new PagePairing(a++, -1, 0));
        while (b < m) pairing.Add(new PagePairing(-1, b++, 0));
        return pairing;
    }

    private static Dictionary<string, int> Counts(string[] words)
    {
        var dict = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (string w in words) dict[w] = dict.GetValueOrDefault(w) + 1;
        return dict;
    }

    // Multiset similarity: 2·|A∩B| / (|A|+|B|). Cheap word-overlap that is robust
    // to edits and to reading-order changes... exactly what page alignment needs.
    private static double Similarity(Dictionary<string, int> a, Dictionary<string, int> b)
    {
        // Two empty pages count as identical, while one empty page against a non-empty one scores
        // 0.
        if (a.Count == 0 && b.Count == 0) return 1.0;
        if (a.Count == 0 || b.Count == 0) return 0.0;
        int inter = 0, total = 0;
        foreach ((string w, int cnt) in a)
        {
            inter += Math.Min(cnt, b.GetValueOrDefault(w));
            total += cnt;
        }
        foreach ((_, int cnt) in b) total += cnt;
        // Example: {x:2, y:1} against {x:1, z:1} gives 2·1/5 = 0.4, which is below the threshold.
        return total == 0 ? 0.0 : 2.0 * inter / total;
    }

    // ----------------------------------------------------------------- diff

    /// <summary>
    /// Word-level diff of one pair of aligned pages, reported as added, removed
    /// or replaced runs of words.
    /// </summary>
    internal static List<Change> DiffWords(string[] older, string[] newer, int oldPage, int newPage)
    {
        var changes = new List<Change>();

        // Trim the common prefix and suffix first. Real edits are small relative
        // to a page, so this usually leaves a small core to run the exact diff on.
        int prefix = 0;
        while (prefix < older.Length && prefix < newer.Length && older[prefix] == newer[prefix])
            prefix++;
        int osuffix = older.Length - 1, nsuffix = newer.Length - 1;
        // The suffix scan stops at the prefix, so no word counts in both. For example, "a b a"
        // against "a" trims the prefix only.
        while (osuffix >= prefix && nsuffix >= prefix && older[osuffix] == newer[nsuffix])
        {
            osuffix--;
            nsuffix--;
        }
        string[] a = [.. older[prefix..(osuffix + 1)]];
        string[] b = [.. newer[prefix..(nsuffix + 1)]];
        if (a.Length == 0 && b.Length == 0) return changes;

        // An edit scattered across the whole page leaves a core beyond the quadratic-cost
        // limit. Coarsen to a page-level change there rather than stall.
        if ((long)a.Length * b.Length > 16_000_000L)
        {
            changes.Add(new Change(ChangeKind.Replaced, oldPage, newPage, Join(a), Join(b)));
            return changes;
        }

        foreach (Run run in Runs(a, b))
        {
            string o = Join(a[run.OldFrom..run.OldTo]);
            string nw = Join(b[run.NewFrom..run.NewTo]);
            if (o.Length == 0 && nw.Length == 0) continue;
            ChangeKind kind = o.Length == 0 ? ChangeKind.Added : nw.Length == 0 ? ChangeKind.Removed : ChangeKind.Replaced;
            changes.Add(new Change(kind, oldPage, newPage, o, nw));
        }
        return changes;
    }

    // LCS diff returning the changed runs of the older (a) and newer (b) word streams.
    private readonly record struct Run(int OldFrom, int OldTo, int NewFrom, int NewTo);

    private static List<Run> Runs(string[] a, string[] b)
    {
        int n = a.Length, m = b.Length;
        var dp = new int[n + 1, m + 1];
        for (int i = n - 1; i >= 0; i--)
            for (int j = m - 1; j >= 0; j--)
                dp[i, j] = a[i] == b[j] ? dp[i + 1, j + 1] + 1 : Math.Max(dp[i + 1, j], dp[i, j + 1]);

        var runs = new List<Run>();
        int x = 0, y = 0;
        while (x < n || y < m)
        {
            if (x < n && y < m && a[x] == b[y])
            {
                x++;
                y++;
                continue;
            }
            int ox = x, ny = y;
            while (x < n || y < m)
            {
                if (x < n && y < m && a[x] == b[y]) break;
                // Each step follows the side that keeps the LCS. On a tie it advances in the older
                // stream.
                if (y >= m || (x < n && dp[x + 1, y] >= dp[x, y + 1])) x++;
                else y++;
            }
            // A run spans one whole gap between matches, so mixed removals and insertions become a
            // single Replaced change.
            runs.Add(new Run(ox, x, ny, y));
        }
        return runs;
    }
}
