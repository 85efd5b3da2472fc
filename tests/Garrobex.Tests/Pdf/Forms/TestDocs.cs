using System.Text;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Forms;
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Writing;

namespace Garrobex.Tests.Pdf.Forms;

/// <summary>The one-page documents the form and comment tests work on.</summary>
internal static class TestDocs
{
    /// <summary>A blank 300 x 200 page with Helvetica as /F1 and the given content.</summary>
    public static PdfDocument Page(string content = "")
    {
        // Everything is added to a new document, so no state is shared with other tests.
        var doc = PdfDocument.CreateNew();
        PageOperations.InsertBlankPage(doc, 0, 300, 200);
        var page = doc.Pages[0];
        var font = new PdfDictionary(doc);
        font.Set(PdfName.Type, "Font");
        font.Set(PdfName.Subtype, "Type1");
        font.Set("BaseFont", "Helvetica");
        font.Set("Encoding", "WinAnsiEncoding");
        var fonts = new PdfDictionary(doc);
        // /F1 is the resource name the given content must use to select Helvetica.
        fonts.Set("F1", doc.AddObject(font));
        page.Resources.Set("Font", fonts);
        // Latin-1 turns each character into exactly one stream byte, so operators and string bytes
        // arrive unchanged; the default empty string gives an empty content stream.
        page.Dictionary.Set(PdfName.Contents, doc.AddObject(new PdfStream(Encoding.Latin1.GetBytes(content), doc)));
        return doc;
    }

    /// <summary>Saves the document and opens what was saved.</summary>
    public static PdfDocument Reopen(PdfDocument doc) => PdfDocument.Load(PdfWriter.ToBytes(doc));

    /// <summary>The content of a field's first widget's normal appearance stream.</summary>
    public static string Appearance(FormField field) =>
        Encoding.Latin1.GetString(field.Widgets[0].Dictionary.GetDictionary("AP")!.GetStream("N")!.GetDecodedData());

    /// <summary>A JavaScript action, as the form designer writes one into /AA.</summary>
    public static PdfDictionary Script(PdfDocument doc, string js)
    {
        var action = new PdfDictionary(doc);
        action.Set("S", "JavaScript");
        // The script goes in with SetText, while Set is used in these helpers for names such as
        // /JavaScript and /Font.
        action.SetText("JS", js);
        return action;
    }
}
