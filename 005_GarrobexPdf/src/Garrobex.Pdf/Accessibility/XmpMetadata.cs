using System.Globalization;
using System.Security;
using System.Text;
using Garrobex.Pdf.Annotations;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Accessibility;

/// <summary>
/// The document's XMP metadata packet (the catalog's <c>/Metadata</c> stream), which screen
/// readers and PDF/A validators read in preference to the document information dictionary.
/// </summary>
public static class XmpMetadata
{
    /// <summary>
    /// Writes a new metadata packet in place of any the catalog has: the title, author and
    /// language given (null leaves an entry out), the dates, creator tool and producer of the
    /// document information dictionary, and the PDF/A identification when
    /// <paramref name="pdfa"/> is given. The stream is left uncompressed, as PDF/A requires.
    /// </summary>
    public static void Write(PdfDocument doc, string? title, string? author, string? language,
        (int Part, string Conformance)? pdfa = null)
    {
        var info = doc.Info;
        // Each date comes from the info dictionary, and a missing or unparsable one becomes the
        // current time. zzz writes the offset with a colon, such as +01:00.
        string Date(string key) =>
            (Annotator.ParseDate(info?.GetText((PdfName)key)) ?? DateTimeOffset.Now).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
        // Escapes &, <, >, quotes and apostrophes so that values cannot break the XML. A null
        // result becomes empty.
        string E(string s) => SecurityElement.Escape(s) ?? "";

        var x = new StringBuilder();
        // The begin attribute holds a byte order mark, so the UTF-8 encoding below writes it as EF
        // BB BF.
        x.Append("<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n")
         .Append("<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">\n")
         .Append("<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n")
         .Append("<rdf:Description rdf:about=\"\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\"")
         .Append(" xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\" xmlns:pdf=\"http://ns.adobe.com/pdf/1.3/\"")
         .Append(" xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\">\n")
         .Append("<dc:format>application/pdf</dc:format>\n");
        // Title is an rdf:Alt with an x-default entry, creator an ordered Seq, and language an
        // unordered Bag.
        if (!string.IsNullOrWhiteSpace(title))
            x.Append("<dc:title><rdf:Alt><rdf:li xml:lang=\"x-default\">").Append(E(title)).Append("</rdf:li></rdf:Alt></dc:title>\n");
        if (!string.IsNullOrWhiteSpace(author))
            x.Append("<dc:creator><rdf:Seq><rdf:li>").Append(E(author)).Append("</rdf:li></rdf:Seq></dc:creator>\n");
        if (!string.IsNullOrWhiteSpace(language))
            x.Append("<dc:language><rdf:Bag><rdf:li>").Append(E(language)).Append("</rdf:li></rdf:Bag></dc:language>\n");
        x.Append("<xmp:CreateDate>").Append(Date("CreationDate")).Append("</xmp:CreateDate>\n")
         .Append("<xmp:ModifyDate>").Append(Date("ModDate")).Append("</xmp:ModifyDate>\n")
         .Append("<xmp:MetadataDate>").Append(DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture)).Append("</xmp:MetadataDate>\n");
        if (info?.GetText((PdfName)"Creator") is { } creator)
            x.Append("<xmp:CreatorTool>").Append(E(creator)).Append("</xmp:CreatorTool>\n");
        if (info?.GetText((PdfName)"Producer") is { } producer)
            x.Append("<pdf:Producer>").Append(E(producer)).Append("</pdf:Producer>\n");
        // A claim of (2, "B") gives pdfaid:part 2 and pdfaid:conformance B.
        if (pdfa is { } id)
            x.Append("<pdfaid:part>").Append(id.Part).Append("</pdfaid:part>\n")
             .Append("<pdfaid:conformance>").Append(E(id.Conformance)).Append("</pdfaid:conformance>\n");
        x.Append("</rdf:Description>\n</rdf:RDF>\n</x:xmpmeta>\n<?xpacket end=\"w\"?>");

        var stream = new PdfStream(Encoding.UTF8.GetBytes(x.ToString()), doc);
        stream.Dictionary.Set(PdfName.Type, "Metadata");
        stream.Dictionary.Set(PdfName.Subtype, "XML");
        // This replaces any earlier /Metadata reference in the catalog.
        doc.Catalog.Set(PdfName.Metadata, doc.AddObject(stream));
        doc.MarkCatalogDirty();
    }
}
