/*
 * Builds an Excel workbook from an ExportDocument in two passes. The first pass collects named
 * sheets, each made of rows of plain cell strings. The second builds the fixed package parts plus
 * one worksheet part per sheet, and WordExporter.WritePackage zips them all. Sheet i is linked by
 * the number i + 1 across the content types, workbook.xml, its relationship and its part name, so
 * those lists must keep the same order.
 */
using System.Globalization;
using System.Text;

namespace Garrobex.Pdf.Export;

/// <summary>
/// Writes an <see cref="ExportDocument"/> as an Excel workbook (.xlsx, Office Open XML): each
/// table found on a page on a sheet of its own, and for a page with no table, its paragraphs
/// one to a row. Cells that read as numbers are stored as numbers.
/// </summary>
public static class ExcelExporter
{
    /// <summary>Writes <paramref name="document"/> to <paramref name="path"/> as a .xlsx file.</summary>
    public static void Write(ExportDocument document, string path)
    {
        var sheets = new List<(string Name, List<List<string>> Rows)>();
        for (var p = 0; p < document.Pages.Count; p++)
        {
            var blocks = document.Pages[p].Blocks;
            var tables = blocks.OfType<ExportTable>().ToList();
            // One table gives a sheet named "Page 3", while two give "Page 3 table 1" and "Page 3
            // table 2". Run styling is dropped, and so are images.
            for (var t = 0; t < tables.Count; t++)
                sheets.Add(($"Page {p + 1}" + (tables.Count > 1 ? $" table {t + 1}" : ""),
                    tables[t].Rows.Select(r => r.Select(c => Text(c.Runs)).ToList()).ToList()));
            var lines = blocks.OfType<ExportParagraph>().Select(para => new List<string> { Text(para.Runs) }).ToList();
            // Paragraphs become one-cell rows only on a page with no table. A page with tables
            // loses its paragraphs, and a page with neither adds no sheet.
            if (tables.Count == 0 && lines.Count > 0)
                sheets.Add(($"Page {p + 1}", lines));
        }
        // An empty document still yields one empty sheet, Sheet1, so the workbook always lists at
        // least one sheet.
        if (sheets.Count == 0)
            sheets.Add(("Sheet1", []));

        const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        const string rels = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        var parts = new List<(string, string)>
        {
            ("[Content_Types].xml",
                "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                string.Concat(sheets.Select((_, i) => $"<Override PartName=\"/xl/worksheets/sheet{i + 1}.xml\" " +
                    "ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>")) + "</Types>"),
            ("_rels/.rels",
                "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                $"<Relationship Id=\"rId1\" Type=\"{rels}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>"),
            ("xl/workbook.xml",
                $"<workbook xmlns=\"{main}\" xmlns:r=\"{rels}\"><sheets>" +
                string.Concat(sheets.Select((s, i) => $"<sheet name=\"{WordExporter.E(s.Name)}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"/>")) +
                "</sheets></workbook>"),
            ("xl/_rels/workbook.xml.rels",
                "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                string.Concat(sheets.Select((_, i) =>
                    $"<Relationship Id=\"rId{i + 1}\" Type=\"{rels}/worksheet\" Target=\"worksheets/sheet{i + 1}.xml\"/>")) +
                "</Relationships>"),
        };
        for (var i = 0; i < sheets.Count; i++)
        {
            var x = new StringBuilder($"<worksheet xmlns=\"{main}\"><sheetData>");
            for (var r = 0; r < sheets[i].Rows.Count; r++)
            {
                x.Append("<row r=\"").Append(r + 1).Append("\">");
                for (var c = 0; c < sheets[i].Rows[r].Count; c++)
                {
                    var text = sheets[i].Rows[r][c];
                    var cell = Column(c) + (r + 1).ToString(CultureInfo.InvariantCulture);
                    // An empty cell writes no element, but its column still counts, so later cells
                    // in the row keep their letters.
                    if (text.Length == 0)
                        continue;
                    // Parsing uses the invariant culture with NumberStyles.Float, so "1.5e3" is
                    // stored as 1500 while "1,000" stays text, and IsFinite keeps "NaN" and
                    // "Infinity" as text. The "R" format writes the value back without loss.
                    if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number))
                        x.Append($"<c r=\"{cell}\"><v>{number.ToString("R", CultureInfo.InvariantCulture)}</v></c>");
                    else
                        x.Append($"<c r=\"{cell}\" t=\"inlineStr\"><is><t xml:space=\"preserve\">{WordExporter.E(text)}</t></is></c>");
                }
                x.Append("</row>");
            }
            parts.Add(($"xl/worksheets/sheet{i + 1}.xml", x.Append("</sheetData></worksheet>").ToString()));
        }
        WordExporter.WritePackage(path, parts, []);
    }

    /// <summary>
    /// Runs are joined without separators and then trimmed, so a cell holding only spaces counts as
    /// empty.
    /// </summary>
    private static string Text(IReadOnlyList<ExportRun> runs) => string.Concat(runs.Select(r => r.Text)).Trim();

    /// <summary>The column letters of a 0-based column: A … Z, AA, AB …</summary>
    private static string Column(int index)
    {
        var s = "";
        // Bijective base 26 on index + 1, where each pass takes (index - 1) % 26 as the next
        // letter from the right. For index 27: 28 gives B, then (28 - 1) / 26 = 1 gives A, so the
        // result is AB.
        for (index++; index > 0; index = (index - 1) / 26)
            s = (char)('A' + (index - 1) % 26) + s;
        return s;
    }
}
