using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Document;

/// <summary>One file embedded in the document, as the <c>EmbeddedFiles</c> name tree lists it.</summary>
public sealed class Attachment
{
    /// <summary>The file's name.</summary>
    public required string Name { get; init; }

    /// <summary>What the attacher said it is, or null.</summary>
    public string? Description { get; init; }

    /// <summary>The size in bytes the file declares, or -1 when it declares none.</summary>
    public long Size { get; init; } = -1;

    /// <summary>The file specification dictionary behind the entry.</summary>
    internal PdfDictionary FileSpec { get; init; } = null!;
}

/// <summary>Files attached to the document as a whole (§7.11.4, the catalog's <c>/Names /EmbeddedFiles</c>).</summary>
public static class Attachments
{
    /// <summary>The attached files, in name order.</summary>
    public static IReadOnlyList<Attachment> List(PdfDocument doc)
    {
        var tree = doc.Catalog.GetDictionary(PdfName.Names)?.GetDictionary((PdfName)"EmbeddedFiles");
        if (tree is null)
            return [];
        var list = new List<Attachment>();
        foreach (var (key, value) in NameTree.Enumerate(doc, tree))
        {
            if (doc.Resolve(value) is not PdfDictionary spec)
                continue;
            var size = File(spec)?.Dictionary.GetDictionary((PdfName)"Params")?.GetNumberOrNull(PdfName.Size);
            list.Add(new Attachment
            {
                Name = spec.GetText((PdfName)"UF") ?? spec.GetText((PdfName)"F") ?? new PdfString(key).ToText(),
                Description = spec.GetText((PdfName)"Desc"),
                Size = size is { } s ? (long)s : -1,
                FileSpec = spec,
            });
        }
        return list;
    }

    /// <summary>
    /// Attaches <paramref name="data"/> under <paramref name="name"/>, with an optional
    /// description and MIME type. When the name is already a key of the name tree, the new
    /// entry's key gets a number added.
    /// </summary>
    public static void Add(PdfDocument doc, string name, byte[] data, string? description, string? mimeType)
    {
        var file = new PdfStream(data, doc);
        file.Dictionary.Set(PdfName.Type, "EmbeddedFile");
        if (!string.IsNullOrEmpty(mimeType))
            file.Dictionary.Set(PdfName.Subtype, mimeType);
        var pars = new PdfDictionary(doc);
        pars.Set(PdfName.Size, data.Length);
        pars.SetText((PdfName)"ModDate", Annotations.Annotator.PdfDate(DateTimeOffset.Now));
        file.Dictionary.Set((PdfName)"Params", pars);
        var fileRef = doc.AddObject(file);

        var spec = new PdfDictionary(doc);
        spec.Set(PdfName.Type, "Filespec");
        spec.SetText((PdfName)"F", name);
        spec.SetText((PdfName)"UF", name);
        var ef = new PdfDictionary(doc);
        ef.Set((PdfName)"F", fileRef);
        ef.Set((PdfName)"UF", fileRef);
        spec.Set((PdfName)"EF", ef);
        if (!string.IsNullOrEmpty(description))
            spec.SetText((PdfName)"Desc", description);

        var names = doc.Catalog.GetDictionary(PdfName.Names);
        if (names is null)
            doc.Catalog.Set(PdfName.Names, names = new PdfDictionary(doc));
        var tree = names.GetDictionary((PdfName)"EmbeddedFiles");
        if (tree is null)
            names.Set((PdfName)"EmbeddedFiles", tree = new PdfDictionary(doc));

        // The tree is written back as one sorted leaf holding every entry.
        var entries = NameTree.Enumerate(doc, tree).ToList();
        var key = name;
        for (var n = 2; entries.Any(e => new PdfString(e.Key).ToText() == key); n++)
            key = $"{name} ({n})";
        entries.Add((new PdfString(key).Bytes, spec));
        entries.Sort((a, b) => a.Key.AsSpan().SequenceCompareTo(b.Key));
        var arr = new PdfArray(doc);
        foreach (var (k, v) in entries)
        {
            arr.Add(new PdfString(k));
            arr.Add(doc.EnsureIndirect(v));
        }
        tree.Remove(PdfName.Kids);
        tree.Remove((PdfName)"Limits");
        tree.Set(PdfName.Names, arr);

        doc.MarkDirty(tree);
        doc.MarkDirty(names);
        doc.MarkCatalogDirty();
    }

    /// <summary>The attached file's bytes, or null when the entry holds none.</summary>
    public static byte[]? Read(PdfDocument doc, Attachment attachment) =>
        File(attachment.FileSpec)?.GetDecodedData(doc.Diagnostics);

    private static PdfStream? File(PdfDictionary spec)
    {
        var ef = spec.GetDictionary((PdfName)"EF");
        return ef?.Get((PdfName)"UF") as PdfStream ?? ef?.Get((PdfName)"F") as PdfStream;
    }
}
