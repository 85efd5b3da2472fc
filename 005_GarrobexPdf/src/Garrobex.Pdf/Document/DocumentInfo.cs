using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Document;

/// <summary>
/// The document's title, author and language, as readers and screen readers find them:
/// the document information dictionary, the catalog's <c>/Lang</c> and the viewer
/// preference that shows the title in place of the file name.
/// </summary>
public static class DocumentInfo
{
    /// <summary>The <c>/Title</c> of the document information dictionary, or null.</summary>
    public static string? Title(PdfDocument doc) => doc.Info?.GetText((PdfName)"Title");

    /// <summary>The <c>/Author</c> of the document information dictionary, or null.</summary>
    public static string? Author(PdfDocument doc) => doc.Info?.GetText((PdfName)"Author");

    /// <summary>The natural language of the document, the catalog's <c>/Lang</c>, or null.</summary>
    public static string? Language(PdfDocument doc) => doc.Catalog.GetText(PdfName.Lang);

    /// <summary>Sets the title in the document information dictionary, creating it when there is none.</summary>
    public static void SetTitle(PdfDocument doc, string title)
    {
        var info = doc.Info;
        if (info is null)
        {
            info = new PdfDictionary(doc);
            doc.Trailer.Set(PdfName.Info, doc.AddObject(info));
        }
        info.SetText((PdfName)"Title", title);
        doc.MarkDirty(info);
    }

    /// <summary>Sets the catalog's <c>/Lang</c>, a language tag such as <c>en-GB</c>.</summary>
    public static void SetLanguage(PdfDocument doc, string language)
    {
        doc.Catalog.SetText(PdfName.Lang, language);
        doc.MarkCatalogDirty();
    }

    /// <summary>
    /// Whether the document asks readers to show its title instead of the file name
    /// (<c>/ViewerPreferences /DisplayDocTitle</c>). With <paramref name="set"/> true (the
    /// default) it asks them to first.
    /// </summary>
    public static bool ShowTitleInsteadOfFilename(PdfDocument doc, bool set = true)
    {
        var prefs = doc.Catalog.GetDictionary((PdfName)"ViewerPreferences");
        if (set && prefs?.GetBool((PdfName)"DisplayDocTitle") != true)
        {
            if (prefs is null)
                doc.Catalog.Set((PdfName)"ViewerPreferences", prefs = new PdfDictionary(doc));
            prefs.Set((PdfName)"DisplayDocTitle", true);
            if (!doc.MarkDirty(prefs))
                doc.MarkCatalogDirty();
        }
        return prefs?.GetBool((PdfName)"DisplayDocTitle") == true;
    }
}
