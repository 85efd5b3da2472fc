/*
 * Builds a Word document from an ExportDocument. Write walks the pages in order, appending each
 * block's XML to one body buffer through Paragraph, Table and Picture and collecting the PNG bytes
 * as it goes. It then closes the body with a single section, assembles the package parts and
 * passes them to WritePackage, which ExcelExporter uses as well. An image's 1-based position in
 * the collected list is its only key, shared by its drawing ids, its rIdImg relationship and its
 * media part name. Lengths arrive in points and are converted to twips or EMUs.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace Garrobex.Pdf.Export;

/// <summary>
/// Writes an <see cref="ExportDocument"/> as a Word document (.docx, Office Open XML): page by
/// page, its paragraphs with their runs' font, size, weight, slant and colour, alignment,
/// heading level and indent, its tables and its pictures.
/// </summary>
public static class WordExporter
{
    private const string Rels = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>Writes <paramref name="document"/> to <paramref name="path"/> as a .docx file.</summary>
    public static void Write(ExportDocument document, string path)
    {
        var body = new StringBuilder();
        var images = new List<byte[]>();
        for (var p = 0; p < document.Pages.Count; p++)
        {
            // A page-break paragraph goes between pages, never before the first.
            if (p > 0)
                body.Append("<w:p><w:r><w:br w:type=\"page\"/></w:r></w:p>");
            foreach (var block in document.Pages[p].Blocks)
            {
                switch (block)
                {
                    case ExportParagraph para:
                        Paragraph(body, para.Runs, para.Alignment, para.HeadingLevel, para.Indent);
                        break;
                    case ExportTable table:
                        Table(body, table);
                        break;
                    // An empty PNG is skipped outright, with no drawing, no relationship and no
                    // media part, so image numbering stays contiguous.
                    case ExportImage image when image.Png.Length > 0:
                        images.Add(image.Png);
                        // images.Count, read after the Add, is this picture's 1-based number.
                        Picture(body, images.Count, image.Box.Width, image.Box.Height);
                        break;
                }
            }
        }
        var first = document.Pages.FirstOrDefault();
        // The single section takes its page size from the first page only, or 612 by 792 points
        // (12240 by 15840 twips) when there are no pages. Margins of 1134 twips are 56.7 points.
        body.Append("<w:sectPr><w:pgSz w:w=\"").Append(Twips(first?.Width ?? 612)).Append("\" w:h=\"")
            .Append(Twips(first?.Height ?? 792))
            .Append("\"/><w:pgMar w:top=\"1134\" w:right=\"1134\" w:bottom=\"1134\" w:left=\"1134\" w:header=\"567\" w:footer=\"567\" w:gutter=\"0\"/></w:sectPr>");

        // The rIdImg ids listed here must match the r:embed values Picture wrote, and a null Title
        // gives an empty dc:title.
        var parts = new List<(string, string)>
        {
            ("[Content_Types].xml",
                "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                "<Default Extension=\"png\" ContentType=\"image/png\"/>" +
                "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>" +
                "<Override PartName=\"/docProps/core.xml\" ContentType=\"application/vnd.openxmlformats-package.core-properties+xml\"/></Types>"),
            ("_rels/.rels",
                "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                $"<Relationship Id=\"rId1\" Type=\"{Rels}/officeDocument\" Target=\"word/document.xml\"/>" +
                "<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties\" Target=\"docProps/core.xml\"/></Relationships>"),
            ("docProps/core.xml",
                "<cp:coreProperties xmlns:cp=\"http://schemas.openxmlformats.org/package/2006/metadata/core-properties\" " +
                "xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:title>" + E(document.Title ?? "") + "</dc:title></cp:coreProperties>"),
            ("word/_rels/document.xml.rels",
                "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                string.Concat(images.Select((_, i) =>
                    $"<Relationship Id=\"rIdImg{i + 1}\" Type=\"{Rels}/image\" Target=\"media/image{i + 1}.png\"/>")) +
                "</Relationships>"),
            ("word/document.xml",
                "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" " +
                $"xmlns:r=\"{Rels}\" xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\" " +
                "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" " +
                "xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><w:body>" + body + "</w:body></w:document>"),
        };
        WritePackage(path, parts, images.Select((png, i) => ($"word/media/image{i + 1}.png", png)));
    }

    /// <summary>Writes the parts of an Open XML package as a zip file, XML parts in UTF-8 with a declaration.</summary>
    internal static void WritePackage(string path, IEnumerable<(string Name, string Xml)> xmlParts,
        IEnumerable<(string Name, byte[] Data)> binaryParts)
    {
        // File.Create replaces an existing file. The archive owns the stream and writes the zip's
        // central directory when it is disposed at the end of the method.
        using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
        foreach (var (name, xml) in xmlParts)
        {
            using var s = zip.CreateEntry(name).Open();
            // The XML declaration is prepended to every XML part, and Encoding.UTF8.GetBytes adds
            // no byte-order mark.
            s.Write(Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" + xml));
        }
        foreach (var (name, data) in binaryParts)
        {
            // PNG data is already compressed, so it is stored as is.
            using var s = zip.CreateEntry(name, CompressionLevel.NoCompression).Open();
            s.Write(data);
        }
    }

    private static void Paragraph(StringBuilder b, IReadOnlyList<ExportRun> runs, ExportAlignment alignment,
        int headingLevel, double indent)
    {
        b.Append("<w:p><w:pPr>");
        // Indents of half a point or less are left out; an indent of 10 points gives w:left 200.
        if (indent > 0.5)
            b.Append("<w:ind w:left=\"").Append(Twips(indent)).Append("\"/>");
        // Justify maps to both, and any other value, Left included, maps to left.
        b.Append("<w:jc w:val=\"").Append(alignment switch
        {
            ExportAlignment.Center => "center",
            ExportAlignment.Right => "right",
            ExportAlignment.Justify => "both",
            _ => "left",
        }).Append("\"/>");
        // Heading level 1 becomes outline level 0. Levels outside 1 to 9, such as 0 for body text,
        // set no outline level.
        if (headingLevel is >= 1 and <= 9)
            b.Append("<w:outlineLvl w:val=\"").Append(headingLevel - 1).Append("\"/>");
        b.Append("</w:pPr>");
        foreach (var run in runs)
        {
            b.Append("<w:r><w:rPr>");
            if (run.Font.Length > 0)
                b.Append("<w:rFonts w:ascii=\"").Append(E(run.Font)).Append("\" w:hAnsi=\"").Append(E(run.Font))
                 .Append("\" w:cs=\"").Append(E(run.Font)).Append("\"/>");
            if (run.Bold) b.Append("<w:b/>");
            if (run.Italic) b.Append("<w:i/>");
            // Alpha is dropped and the RGB part is written as six upper-case hex digits, so
            // 0xFF1A2B3C gives 1A2B3C. Every run gets a colour, so an Argb of 0 writes black.
            b.Append("<w:color w:val=\"").Append((run.Argb & 0xFFFFFF).ToString("X6")).Append("\"/>");
            // Word sizes are in half-points, and Math.Round rounds halves to even: 11 gives 22,
            // while 10.25 gives 20.5 and then 20. A size of 0 or less writes no size.
            if (run.Size > 0)
                b.Append("<w:sz w:val=\"").Append((int)Math.Round(run.Size * 2)).Append("\"/>");
            // xml:space preserve keeps the run's leading and trailing spaces.
            b.Append("</w:rPr><w:t xml:space=\"preserve\">").Append(E(run.Text)).Append("</w:t></w:r>");
        }
        b.Append("</w:p>");
    }

    private static void Table(StringBuilder b, ExportTable table)
    {
        // This is the shared tail of each border element. w:sz counts eighths of a point, so 4
        // draws a half-point line.
        const string line = " w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"000000\"/>";
        b.Append("<w:tbl><w:tblPr><w:tblW w:w=\"0\" w:type=\"auto\"/><w:tblBorders>")
         .Append("<w:top").Append(line).Append("<w:left").Append(line).Append("<w:bottom").Append(line)
         .Append("<w:right").Append(line).Append("<w:insideH").Append(line).Append("<w:insideV").Append(line)
         .Append("</w:tblBorders></w:tblPr><w:tblGrid>");
        foreach (var w in table.ColumnWidths)
            b.Append("<w:gridCol w:w=\"").Append(Twips(w)).Append("\"/>");
        b.Append("</w:tblGrid>");
        foreach (var row in table.Rows)
        {
            b.Append("<w:tr>");
            for (var c = 0; c < row.Count; c++)
            {
                // Cells beyond the listed widths get 72 points, which is 1440 twips.
                b.Append("<w:tc><w:tcPr><w:tcW w:w=\"")
                 .Append(Twips(c < table.ColumnWidths.Count ? table.ColumnWidths[c] : 72)).Append("\" w:type=\"dxa\"/></w:tcPr>");
                // Cell text is always left-aligned with no heading or indent, and each cell holds
                // exactly one paragraph, even when it has no runs.
                Paragraph(b, row[c].Runs, ExportAlignment.Left, 0, 0);
                b.Append("</w:tc>");
            }
            b.Append("</w:tr>");
        }
        // Word keeps a paragraph after every table.
        b.Append("</w:tbl><w:p/>");
    }

    private static void Picture(StringBuilder b, int n, double width, double height)
    {
        // English Metric Units: 12,700 to the point.
        string cx = ((long)(width * 12700)).ToString(CultureInfo.InvariantCulture);
        // Both sizes are truncated, not rounded; 100.5 points gives 1276350.
        string cy = ((long)(height * 12700)).ToString(CultureInfo.InvariantCulture);
        // n is used as the docPr and cNvPr ids and in the rIdImg reference, which ties this
        // drawing to the relationship Write lists for image n.
        b.Append("<w:p><w:r><w:drawing><wp:inline distT=\"0\" distB=\"0\" distL=\"0\" distR=\"0\">")
         .Append($"<wp:extent cx=\"{cx}\" cy=\"{cy}\"/><wp:docPr id=\"{n}\" name=\"Picture {n}\"/>")
         .Append("<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:pic>")
         .Append($"<pic:nvPicPr><pic:cNvPr id=\"{n}\" name=\"image{n}.png\"/><pic:cNvPicPr/></pic:nvPicPr>")
         .Append($"<pic:blipFill><a:blip r:embed=\"rIdImg{n}\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill>")
         .Append($"<pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{cx}\" cy=\"{cy}\"/></a:xfrm>")
         .Append("<a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr></pic:pic></a:graphicData></a:graphic>")
         .Append("</wp:inline></w:drawing></w:r></w:p>");
    }

    /// <summary>
    /// Converts points to twentieths of a point, rounded, so 612 gives 12240.
    /// </summary>
    private static string Twips(double points) => ((int)Math.Round(points * 20)).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Escapes &lt;, &gt;, &amp;, " and ' as XML entities, and a null result from Escape becomes an
    /// empty string.
    /// </summary>
    internal static string E(string s) => SecurityElement.Escape(s) ?? "";
}
