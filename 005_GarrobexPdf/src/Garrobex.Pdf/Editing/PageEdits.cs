using System.Buffers.Binary;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Editing;

/// <summary>Shared machinery for writing additions onto an existing page: content merging, page-scoped resources, font resources.</summary>
internal static class PageEdits
{
    /// <summary>Marker on the q/Q wrapper written around a page's original content, so a page that was already wrapped isn't wrapped again.</summary>
    public const string Marker = "%VPE";

    /// <summary>Appends <paramref name="segment"/> after the page's existing content (wrapped in q/Q only when that content doesn't carry the library marker already) as a fresh stream.</summary>
    public static void AppendContent(PdfDocument doc, PdfPage page, byte[] segment)
    {
        var existing = page.GetContentBytes();
        var prefix = System.Text.Encoding.Latin1.GetBytes("q " + Marker + "\n");
        // A page counts as wrapped only when its content starts exactly with the marker prefix.
        // The marker anywhere else is ignored.
        var isMarked = existing.Length >= prefix.Length && existing.AsSpan(0, prefix.Length).SequenceEqual(prefix);
        using var ms = new System.IO.MemoryStream(existing.Length + segment.Length + 32);
        // Wrapping the original content in q/Q restores the graphics state after it, so a
        // transform or colour it leaves set cannot shift or tint the appended segment.
        if (!isMarked) ms.Write(prefix);
        ms.Write(existing);
        // The leading newline keeps Q from running into the last token of the existing content.
        if (!isMarked) ms.Write(System.Text.Encoding.Latin1.GetBytes("\nQ " + Marker + "\n"));
        ms.Write(segment);
        // Contents is replaced by one new stream holding everything. The old stream objects are no
        // longer referenced from this page.
        var stream = new PdfStream(ms.ToArray(), doc);
        var streamRef = doc.AddObject(stream);
        page.Dictionary.Set(PdfName.Contents, streamRef);
        MarkPageDirty(doc, page);
    }

    /// <summary>Inserts <paramref name="segment"/> BEFORE the page's existing content (same q/Q marker handling), so it's painted underneath - watermarks.</summary>
    public static void PrependContent(PdfDocument doc, PdfPage page, byte[] segment)
    {
        var existing = page.GetContentBytes();
        var prefix = System.Text.Encoding.Latin1.GetBytes("q " + Marker + "\n");
        var isMarked = existing.Length >= prefix.Length && existing.AsSpan(0, prefix.Length).SequenceEqual(prefix);
        using var ms = new System.IO.MemoryStream(existing.Length + segment.Length + 32);
        // The segment comes first and is not wrapped, so it is painted underneath. Any graphics
        // state it leaves set also applies to the page's own content.
        ms.Write(segment);
        if (!isMarked) ms.Write(prefix);
        ms.Write(existing);
        if (!isMarked) ms.Write(System.Text.Encoding.Latin1.GetBytes("\nQ " + Marker + "\n"));
        var stream = new PdfStream(ms.ToArray(), doc);
        var streamRef = doc.AddObject(stream);
        page.Dictionary.Set(PdfName.Contents, streamRef);
        MarkPageDirty(doc, page);
    }

    /// <summary>Replaces the page's content entirely with <paramref name="content"/>.</summary>
    public static void SetContent(PdfDocument doc, PdfPage page, byte[] content)
    {
        // The old content is dropped, marker included. A later AppendContent therefore wraps this
        // content afresh unless it starts with the marker prefix itself.
        var stream = new PdfStream(content, doc);
        var streamRef = doc.AddObject(stream);
        page.Dictionary.Set(PdfName.Contents, streamRef);
        MarkPageDirty(doc, page);
    }

    /// <summary>Registers <paramref name="value"/> (a direct object or an indirect ref) under <paramref name="category"/> (e.g. <c>XObject</c> or <c>ExtGState</c>) in the page's resources. The resources dictionary is edited where the page or one of its ancestors holds it; otherwise it is set on the page itself. Returns the key chosen (<paramref name="baseName"/> + unique suffix).</summary>
    public static string AddResource(PdfDocument doc, PdfPage page, string category, PdfObject value, string baseName)
    {
        var resources = page.Resources;
        // Ownership is by reference identity: the resources object must be the very one stored on
        // the page or an ancestor, not an equal copy.
        var owned = ReferenceEquals(page.Dictionary.Get(PdfName.Resources), resources);
        for (var parent = page.Dictionary.GetDictionary("Parent"); parent is not null && !owned; parent = parent.GetDictionary("Parent"))
        {
            if (ReferenceEquals(parent.Get(PdfName.Resources), resources)) owned = true;
        }
        // Resources that no dictionary holds would not be written back, so they are stored on the
        // page. Inherited resources are edited in place on the ancestor, so every page sharing
        // them gets the new entry.
        if (!owned)
        {
            page.Dictionary.Set(PdfName.Resources, resources);
            MarkPageDirty(doc, page);
        }

        var cat = resources.GetDictionary(category);
        if (cat is null)
        {
            cat = new PdfDictionary(doc);
            resources.Set(category, cat);
        }

        // Get yields PdfNull for an absent key, so this picks the first free number: with Im1 and
        // Im2 taken, the key is Im3.
        int counter = 1;
        while (cat.Get(PdfName.Get(baseName + counter)) is not PdfNull) counter++;
        var name = baseName + counter;
        cat.Set(name, value);
        doc.MarkDirty(cat);
        MarkResourcesDirty(doc, page, resources);
        return name;
    }

    /// <summary>Marks the page's resources dirty; when they are a direct value, whichever dictionary holds them - the page itself or the nearest ancestor.</summary>
    public static void MarkResourcesDirty(PdfDocument doc, PdfPage page, PdfDictionary resources)
    {
        // MarkDirty returns false when the resources are not a stored object themselves. In that
        // case the dictionary that holds them directly must be rewritten.
        if (doc.MarkDirty(resources)) return;
        var holder = page.Dictionary;
        while (holder is not null && !ReferenceEquals(holder.Get(PdfName.Resources), resources)) holder = holder.GetDictionary("Parent");
        if (holder is null || ReferenceEquals(holder, page.Dictionary)) MarkPageDirty(doc, page);
        else doc.MarkDirty(holder);
    }

    /// <summary>Marks the page's dictionary dirty so it is written back when saving.</summary>
    public static void MarkPageDirty(PdfDocument doc, PdfPage page)
    {
        // Fall back to the page's own object number when the dictionary isn't a stored object itself.
        if (!doc.MarkDirty(page.Dictionary))
        {
            if (page.Reference is { } r) doc.MarkDirty(r.Number);
        }
    }

    /// <summary>Ensures the page's resources have a <c>Font</c> sub-dictionary and registers <paramref name="fontDict"/> there under a unique <paramref name="baseName"/>{n} name (or returns the key it already has), marking the changed objects dirty. Returns the chosen font key.</summary>
    public static string AddFontResource(PdfDocument doc, PdfPage page, PdfDictionary fontDict, string baseName)
    {
        var resources = page.Resources;
        var owned = ReferenceEquals(page.Dictionary.Get(PdfName.Resources), resources);
        for (var parent = page.Dictionary.GetDictionary("Parent"); parent is not null && !owned; parent = parent.GetDictionary("Parent"))
        {
            if (ReferenceEquals(parent.Get(PdfName.Resources), resources)) owned = true;
        }
        if (!owned)
        {
            page.Dictionary.Set(PdfName.Resources, resources);
            MarkPageDirty(doc, page);
        }

        var fonts = resources.GetDictionary("Font");
        if (fonts is null)
        {
            fonts = new PdfDictionary(doc);
            resources.Set("Font", fonts);
        }

        // Idempotent: reuse an existing font resource if this same dictionary is already there (re-running an edit on the same document doesn't stack duplicate resources).
        foreach (var key in fonts.Keys)
        {
            // Matching is by identity, so an equal but separate font dictionary gets a new key.
            if (fonts.Get(key) is PdfDictionary existing && ReferenceEquals(existing, fontDict)) return key.Value;
        }

        int counter = 1;
        while (fonts.Get(PdfName.Get(baseName + counter)) is not PdfNull) counter++;
        var name = baseName + counter;
        fonts.Set(name, doc.EnsureIndirect(fontDict));
        doc.MarkDirty(fonts);
        MarkResourcesDirty(doc, page, resources);
        return name;
    }
}
