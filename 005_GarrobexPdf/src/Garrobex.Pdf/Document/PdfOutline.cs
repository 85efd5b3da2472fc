using Garrobex.Pdf.Graphics;
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Document;

/// <summary>A resolved destination or link target (§8.1).</summary>
public sealed class PdfDestination
{
    /// <summary>−1 for destinations we couldn't place on a page.</summary>
    public int PageIndex { get; init; } = -1;
    /// <summary>The destination kind: XYZ, Fit, FitH, FitV, FitR, FitB, FitBH, FitBV.</summary>
    public string Kind { get; init; } = "Fit";
    public double? Left { get; init; }
    public double? Top { get; init; }
    public double? Zoom { get; init; }
    public PdfRectangle? Rect { get; init; }
    /// <summary>External URI/file target for URI, Launch and GoToR actions; what <c>navigate</c>
    /// opens when <see cref="PageIndex"/> is −1.</summary>
    public string? Uri { get; init; }
    public override string ToString()
        => Uri ?? $"page {PageIndex + 1} {Kind}{(Top is { } t ? $" top {t:0}" : "")}";
}

/// <summary>One node of the document outline ("Bookmarks"), with its children (§8.1).</summary>
public sealed class PdfOutlineItem
{
    public required string Title { get; init; }
    public PdfDestination? Destination { get; init; }
    /// <summary>True when the item's /Count was positive (shown expanded initially).</summary>
    public bool IsOpen { get; init; }
    /// <summary>0xRRGGBB tint from /C, when present.</summary>
    public uint? Color { get; init; }
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public List<PdfOutlineItem> Children { get; } = [];
}

public static class PdfOutline
{
    public static List<PdfOutlineItem> Read(PdfDocument doc)
    {
        var list = new List<PdfOutlineItem>();
        var outlines = doc.Catalog.GetDictionary(PdfName.Outlines);
        if (outlines is null) return list;
        // The root is seeded into visited, so a /First or /Next chain that loops back to it stops.
        var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance) { outlines };
        ReadLevel(doc, outlines.GetDictionary("First"), list, visited, 0);
        return list;
    }

    private static void ReadLevel(PdfDocument doc, PdfDictionary? item, List<PdfOutlineItem> into,
        HashSet<PdfDictionary> visited, int depth)
    {
        // Each call has its own budget, so at most 5000 siblings are read per parent. depth < 32
        // bounds nesting.
        int budget = 5000;   // per level
        for (; item is not null && budget-- > 0 && depth < 32; item = item.GetDictionary("Next"))
        {
            // visited is shared by the whole tree, so an item reached a second time anywhere ends
            // its sibling chain.
            if (!visited.Add(item)) break;   // cycle
            string title = item.GetText("Title") ?? "";
            PdfDestination? dest = null;
            try { dest = ResolveDestination(doc, item.Get("Dest"), item.GetDictionary("A")); }
            catch { /* a broken destination shouldn't cost us the whole outline */ }
            int flags = item.GetInt("F", 0);
            uint? color = null;
            // A /C with fewer than three components gives no colour.
            if (item.GetArray("C") is { Count: >= 3 } c)
                color = ColorUtil.FromDoubles(c.GetNumber(0), c.GetNumber(1), c.GetNumber(2));
            // /F bit 1 is italic and bit 2 is bold. Only a positive /Count marks the item open.
            var node = new PdfOutlineItem
            {
                Title = title, Destination = dest,
                IsOpen = item.GetInt(PdfName.Count, 0) > 0, Color = color,
                Italic = (flags & 1) != 0, Bold = (flags & 2) != 0,
            };
            into.Add(node);
            ReadLevel(doc, item.GetDictionary("First"), node.Children, visited, depth + 1);
        }
    }

    /// <summary>Resolve a destination object into something concrete. Handles explicit
    /// destination arrays, named destinations (both /Dests tables), and the GoTo/URI/Launch/
    /// GoToR actions; returns null when the target can't be located. Safe against cyclic or
    /// missing targets.</summary>
    public static PdfDestination? ResolveDestination(PdfDocument doc, PdfObject? dest,
        PdfDictionary? action, int depth = 0)
    {
        // Depth bounds chains of named destinations and /Next actions, which may be cyclic.
        if (depth > 8) return null;
        // An explicit null is treated as absent, so the action is consulted.
        if (dest is PdfNull) dest = null;
        if (dest is null && action is not null)
        {
            string? s = action.GetNameValue("S");
            if (s == "GoTo")
                dest = action.Get("D");
            else if (s == "URI")
                return new PdfDestination { Uri = action.GetText("URI") };
            else if (s == "Launch")
            {
                // /F may be a file-specification dictionary holding /F, or a plain string.
                string? f = action.GetDictionary("F")?.GetText("F") ?? action.GetText("F");
                return new PdfDestination { Uri = f };
            }
            else if (s == "GoToR")
            {
                string? f = action.GetDictionary("F")?.GetText("F") ?? action.GetText("F");
                return new PdfDestination { Uri = f };
            }
            else if (action.GetDictionary("Next") is { } next)
                return ResolveDestination(doc, null, next, depth + 1);   // first usable /Next
            else return null;
        }

        if (dest is PdfString or PdfName)
        {
            // Names are turned into Latin-1 bytes so they share the byte-keyed lookup used for
            // string destinations.
            byte[] name = dest is PdfString ps ? ps.Bytes : System.Text.Encoding.Latin1.GetBytes(((PdfName)dest).Value);
            var looked = LookupNamedDestination(doc, name);
            if (looked is null) return null;
            if (looked is PdfDictionary ld) looked = ld.Get("D");   // /Dests values may wrap the array in /D
            return ResolveDestination(doc, looked, null, depth + 1);
        }

        if (dest is not PdfArray arr || arr.Count < 1) return null;

        int pageIndex = -1;
        // A page reference is matched by object number first, then by identity of the resolved
        // dictionary.
        if (arr[0] is PdfReference r)
        {
            var pages = doc.Pages;
            for (int i = 0; i < pages.Count; i++)
                if (pages[i].Reference is { } pr && pr.Number == r.Number) { pageIndex = i; break; }
            if (pageIndex < 0 && doc.Resolve(r) is PdfDictionary pd)
                for (int i = 0; i < pages.Count && pd is not null; i++)
                    if (ReferenceEquals(pages[i].Dictionary, pd)) { pageIndex = i; break; }
        }
        else if (arr.Get(0) is PdfNumber n)
            pageIndex = n.IntValue;   // rare, but legal

        // A missing or non-name kind is treated as Fit.
        string kind = arr.GetName(1)?.Value ?? "Fit";
        double? Num(int i) => arr.Get(i) is PdfNumber pn ? pn.Value : null;
        return kind switch
        {
            "XYZ" => new PdfDestination { PageIndex = pageIndex, Kind = kind, Left = Num(2), Top = Num(3), Zoom = Num(4) },
            "FitH" or "FitBH" => new PdfDestination { PageIndex = pageIndex, Kind = kind, Top = Num(2) },
            "FitV" or "FitBV" => new PdfDestination { PageIndex = pageIndex, Kind = kind, Left = Num(2) },
            "FitR" => new PdfDestination
            {
                PageIndex = pageIndex, Kind = kind,
                Rect = arr.Count >= 6 ? PdfRectangle.Normalised(arr.GetNumber(2), arr.GetNumber(3), arr.GetNumber(4), arr.GetNumber(5)) : null,
            },
            _ => new PdfDestination { PageIndex = pageIndex, Kind = kind },   // Fit, FitB
        };
    }

    /// <summary>Look up a name in the document's /Dests tables: the PDF 1.1 dictionary under
    /// Catalog /Dests first, then the balanced name tree under Catalog /Names /Dests.</summary>
    public static PdfObject? LookupNamedDestination(PdfDocument doc, byte[] name)
    {
        var dests = doc.Catalog.GetDictionary("Dests");
        if (dests is not null)
        {
            var entry = dests.Get(PdfName.Get(System.Text.Encoding.Latin1.GetString(name)));
            // A PdfNull result from the older /Dests dictionary falls through to the name tree.
            if (entry is not PdfNull) return entry;
        }
        var tree = doc.Catalog.GetDictionary(PdfName.Names)?.GetDictionary("Dests");
        return tree is null ? null : NameTree.Lookup(doc, tree, name);
    }
}

/// <summary>Walk a PDF name tree (§7.9.6): leaves hold Names arrays, interior nodes Kids.</summary>
public static class NameTree
{
    /// <summary>Look up an exact key. Kids whose /Limits exclude the key are skipped; kids
    /// with malformed /Limits are still searched.</summary>
    public static PdfObject? Lookup(PdfDocument doc, PdfDictionary node, byte[] key, int depth = 0)
    {
        if (depth > 32) return null;
        // Names holds key/value pairs. A trailing key without a value is ignored.
        if (node.GetArray(PdfName.Names) is { } names)
            for (int i = 0; i + 1 < names.Count; i += 2)
                if (names.Get(i) is PdfString k && k.Bytes.AsSpan().SequenceEqual(key))
                    return names.Get(i + 1);
        if (node.GetArray(PdfName.Kids) is { } kids)
            for (int i = 0; i < kids.Count; i++)
            {
                if (kids.GetDictionary(i) is not { } kid) continue;
                // Skip kids whose /Limits provably exclude the key (when well-formed).
                if (kid.GetArray("Limits") is { Count: >= 2 } lim
                    && lim.Get(0) is PdfString lo && lim.Get(1) is PdfString hi)
                {
                    // Compare orders bytes unsigned with a shorter prefix first, so "ab" < "abc" <
                    // "abd".
                    if (Compare(key, lo.Bytes) < 0 || Compare(key, hi.Bytes) > 0) continue;
                }
                // A miss in one kid does not stop the search. Kids with overlapping or malformed
                // limits are still tried.
                if (Lookup(doc, kid, key, depth + 1) is { } found) return found;
            }
        return null;
    }

    /// <summary>Enumerate every (key-bytes, value) pair in the tree, in name order.</summary>
    public static IEnumerable<(byte[] Key, PdfObject Value)> Enumerate(PdfDocument doc, PdfDictionary node, int depth = 0)
    {
        if (depth > 32) yield break;
        if (node.GetArray(PdfName.Names) is { } names)
            for (int i = 0; i + 1 < names.Count; i += 2)
                if (names.Get(i) is PdfString k)
                    yield return (k.Bytes, names.Get(i + 1));
        if (node.GetArray(PdfName.Kids) is { } kids)
            for (int i = 0; i < kids.Count; i++)
                if (kids.GetDictionary(i) is { } kid)
                    foreach (var pair in Enumerate(doc, kid, depth + 1)) yield return pair;
    }

    private static int Compare(byte[] a, byte[] b)
    {
        int n = Math.Min(a.Length, b.Length);
        // The difference of two byte values stays within -255..255, so it cannot overflow.
        for (int i = 0; i < n; i++) if (a[i] != b[i]) return a[i] - b[i];
        return a.Length - b.Length;
    }
}
