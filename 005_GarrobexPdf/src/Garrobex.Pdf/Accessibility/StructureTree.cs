namespace Garrobex.Pdf.Accessibility;

/// <summary>A read of the document's structure tree — the thing that makes a PDF accessible at all.</summary>
public static class StructureTree
{
    /// <summary>Whether the document is tagged, which is what a screen reader actually depends on.</summary>
    public static bool IsTagged(Document.PdfDocument doc)
    {
        var cat = doc.Catalog;
        // Tagged means both a StructTreeRoot and MarkInfo /Marked true; a missing MarkInfo counts
        // as untagged.
        if (cat.GetDictionary("StructTreeRoot") is null) return false;
        var mark = cat.GetDictionary("MarkInfo");
        return mark?.GetBool("Marked", false) ?? false;
    }

    /// <summary>The tree itself, from the structure root down.</summary>
    public static Node? Read(Document.PdfDocument doc, int maxNodes = 20000)
    {
        var root = doc.Catalog.GetDictionary("StructTreeRoot");
        if (root is null) return null;
        // One budget is shared by the whole walk through ref. Only elements with /S spend it, so
        // at most maxNodes nodes (default 20000) are built.
        int budget = maxNodes;
        // Only the root's /K is resolved here.
        var children = ReadKids(Resolve(doc, root.Get("K")), ref budget, 0);
        // The synthetic root has no Alt or ActualText, and Descendants never yields it, so counts
        // leave it out.
        return new Node("StructTreeRoot", null, null, children);
    }

    private static Objects.PdfObject? Resolve(Document.PdfDocument doc, Objects.PdfObject? obj)
        => obj is null ? null : doc.Resolve(obj);

    private static List<Node> ReadKids(Objects.PdfObject? kids, ref int budget, int depth)
    {
        var result = new List<Node>();
        // Deeper levels or an exhausted budget return an empty list rather than throwing, so a
        // cyclic /K chain ends. Depth rises for arrays and non-element dictionaries too, so 40
        // counts nesting levels, not elements.
        if (depth > 40 || budget <= 0) return result;

        // Any other kind, such as an integer MCID or null, yields no nodes.
        switch (kids)
        {
            case Objects.PdfArray arr:
                // Stops as soon as the budget runs out, leaving later entries unread in a partial
                // tree.
                for (int i = 0; i < arr.Count && budget > 0; i++)
                    result.AddRange(ReadKids(arr.Get(i), ref budget, depth + 1));
                break;

            case Objects.PdfDictionary d:
                // An element has a /S type; anything without one is an MCID
                // reference or a marked-content ref, which is not a node.
                var s = d.GetNameValue("S");
                if (s is not null)
                {
                    // The element spends its budget before its children do, so a node at budget 1
                    // is kept but gets no children.
                    budget--;
                    var childKids = ReadKids(d.Get("K"), ref budget, depth + 1);
                    result.Add(new Node(s,
                        d.GetText("Alt"),
                        d.GetText("ActualText"),
                        childKids));
                }
                else
                {
                    // Children under a dictionary with no /S are lifted into the parent's list.
                    result.AddRange(ReadKids(d.Get("K"), ref budget, depth + 1));
                }
                break;
        }
        return result;
    }

    /// <summary>
    /// How many elements of each role the tree holds.
    /// </summary>
    public static Dictionary<string, int> RoleCounts(Document.PdfDocument doc)
    {
        // Ordinal comparison, so role names are counted case-sensitively as stored.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        // Rebuilds the tree with the default budget on every call.
        var tree = Read(doc);
        if (tree is null) return counts;
        foreach (var node in tree.Descendants())
            counts[node.Role] = counts.GetValueOrDefault(node.Role) + 1;
        return counts;
    }

    /// <summary>
    /// Figures without descriptive text. PDF/UA checkers fail this
    /// regardless of whether a human would be helped by it, because the
    /// check is mechanical.
    /// </summary>
    public static int FiguresWithoutDescription(Document.PdfDocument doc)
    {
        var tree = Read(doc);
        if (tree is null) return 0;
        // Either Alt or ActualText is enough. Whitespace-only text counts as missing.
        return tree.Descendants().Count(n =>
            n.Role is "Figure" or "Formula" &&
            string.IsNullOrWhiteSpace(n.Alt) &&
            string.IsNullOrWhiteSpace(n.ActualText));
    }

    /// <param name="Role">The /S value, as stored — which may be a custom role mapped into the standard set.</param>
    /// <param name="Alt">Alternate text, the thing a screen reader announces.</param>
    /// <param name="ActualText">The socalled replacement text: what this element reads as.</param>
    /// <param name="Children">Elements nested inside.</param>
    public sealed record Node(
        string Role,
        string? Alt,
        string? ActualText,
        IReadOnlyList<Node> Children)
    {
        /// <summary>
        /// Depth-first pre-order: each node comes before its own children.
        /// </summary>
        public IEnumerable<Node> Descendants()
        {
            foreach (var child in Children)
            {
                yield return child;
                foreach (var c in child.Descendants()) yield return c;
            }
        }
    }
}
