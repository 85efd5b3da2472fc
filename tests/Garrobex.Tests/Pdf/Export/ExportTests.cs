/*
 * Drives the export paths end to end on small PDFs built in memory. Each test loads a document
 * through TestPdf, then either runs PageAnalyzer and hands the result to WordExporter or
 * ExcelExporter, or calls PageImageWriter or PdfWriter directly, and finally opens the written
 * file and checks it. Word and Excel output is checked as a zip package by reading single XML
 * parts as text. Pictures are decoded back with PngReader and sampled at one pixel, and the
 * compressed PDF is reloaded and its text compared with the source's. All output goes into one
 * temporary folder per test instance, which Dispose removes.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Export;
using Garrobex.Pdf.Images;
using Garrobex.Pdf.Rendering;
using Garrobex.Pdf.Text;
using Garrobex.Pdf.Writing;
using Garrobex.Tests.Pdf.Rendering;

namespace Garrobex.Tests.Pdf.Export;

/// <summary>Export to Word and Excel, save pictures and compress, through the engine calls DocumentView makes.</summary>
public sealed class ExportTests : IDisposable
{
    /// <summary>
    /// xUnit builds a fresh instance for each test, so every test writes into its own new temporary
    /// folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("export").FullName;

    /// <summary>
    /// The delete is recursive, so the folder goes even though the tests leave files in it.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A heading, two paragraphs (one with a bold word), a 3 x 3 table and a picture.</summary>
    private static PdfDocument Report() => TestPdf.Load(TestPdf.Page(
        """
        BT /F1 24 Tf 40 540 Td (Annual report) Tj ET
        BT /F1 11 Tf 40 500 Td (The first paragraph says what the year was like.) Tj ET
        BT /F1 11 Tf 40 460 Td (The second paragraph has a ) Tj /F2 11 Tf (bold) Tj /F1 11 Tf ( word in it.) Tj ET
        BT /F1 11 Tf 40 400 Td (Item) Tj 150 0 Td (Count) Tj 150 0 Td (Price) Tj ET
        BT /F1 11 Tf 40 385 Td (Apples) Tj 150 0 Td (3) Tj 150 0 Td (1.5) Tj ET
        BT /F1 11 Tf 40 370 Td (Pears) Tj 150 0 Td (12) Tj 150 0 Td (0.25) Tj ET
        q 60 0 0 60 40 250 cm /Im1 Do Q
        """,
        "<< /Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> " +
        "/F2 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold >> >> /XObject << /Im1 5 0 R >> >>",
        w: 500, h: 600,
        more: [TestPdf.Stream("FF000000FF00>", "/Type /XObject /Subtype /Image /Width 2 /Height 1 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /ASCIIHexDecode")]));

    /// <summary>
    /// Returns one package part as text. A missing entry makes the null-forgiving GetEntry fail the
    /// test with an exception rather than an assertion.
    /// </summary>
    private static string Part(string path, string name)
    {
        using var zip = ZipFile.OpenRead(path);
        using var reader = new StreamReader(zip.GetEntry(name)!.Open());
        return reader.ReadToEnd();
    }

    [Fact]
    public void Export_to_Word_writes_the_text_in_order_the_table_and_the_picture()
    {
        var path = Path.Combine(_dir, "report.docx");
        // The exporter works from the analyzed page layout, not from the raw document.
        WordExporter.Write(PageAnalyzer.Analyze(Report()), path);

        // The content type and the root relationship together show a Word package whose main part
        // is word/document.xml.
        Assert.Contains("wordprocessingml.document.main+xml", Part(path, "[Content_Types].xml"));
        Assert.Contains("word/document.xml", Part(path, "_rels/.rels"));
        var xml = Part(path, "word/document.xml");
        // Joins the text of every w:t run, so a sentence split across runs, like the one around
        // the bold word, still reads as one string.
        var text = string.Concat(Regex.Matches(xml, "<w:t[^>]*>([^<]*)</w:t>").Select(m => m.Groups[1].Value));
        Assert.Matches("Annual report.*first paragraph.*second paragraph has a bold word in it.*Item.*Count.*Price.*Pears.*12.*0.25", text);
        Assert.Contains("<w:outlineLvl w:val=\"0\"/>", xml);
        // The bold run carries its own properties: bold, black, and size 22 half-points, which is
        // the 11 pt of the source font.
        Assert.Matches("<w:b/><w:color w:val=\"000000\"/><w:sz w:val=\"22\"/></w:rPr><w:t xml:space=\"preserve\">bold</w:t>", xml);
        // The match is greedy, running from the first table start to the last table end.
        var table = Regex.Match(xml, "<w:tbl>.*</w:tbl>").Value;
        // Three rows: the header row plus Apples and Pears.
        Assert.Equal(3, Regex.Matches(table, "<w:tr>").Count);
        // The picture is referenced by relationship id, and that id must resolve to the PNG stored
        // in the package.
        Assert.Contains("r:embed=\"rIdImg1\"", xml);
        Assert.Contains("media/image1.png", Part(path, "word/_rels/document.xml.rels"));
        using var zip = ZipFile.OpenRead(path);
        Assert.True(PngReader.IsPng(ReadAll(zip.GetEntry("word/media/image1.png")!)));
    }

    [Fact]
    public void Export_to_Excel_puts_the_table_in_A1_to_C3_with_numbers_as_numbers()
    {
        var path = Path.Combine(_dir, "report.xlsx");
        ExcelExporter.Write(PageAnalyzer.Analyze(Report()), path);

        Assert.Contains("/xl/worksheets/sheet1.xml", Part(path, "[Content_Types].xml"));
        Assert.Contains("<sheet name=\"Page 1\"", Part(path, "xl/workbook.xml"));
        var sheet = Part(path, "xl/worksheets/sheet1.xml");
        // Text cells are written as inline strings, while numeric cells carry a plain value with
        // no type attribute.
        Assert.Contains("<c r=\"A1\" t=\"inlineStr\"><is><t xml:space=\"preserve\">Item</t></is></c>", sheet);
        Assert.Contains("<c r=\"C1\" t=\"inlineStr\"><is><t xml:space=\"preserve\">Price</t></is></c>", sheet);
        Assert.Contains("<c r=\"B3\"><v>12</v></c>", sheet);
        Assert.Contains("<c r=\"C3\"><v>0.25</v></c>", sheet);
        // There is no fourth column and no fourth row: only the 3 × 3 table reaches the sheet, and
        // the heading and paragraphs do not push it down from A1.
        Assert.DoesNotContain("r=\"D", sheet);
        Assert.DoesNotContain("r=\"A4\"", sheet);
    }

    [Theory]
    [InlineData(72)]
    [InlineData(150)]
    public void Save_pictures_writes_one_png_per_page_at_the_resolution(int dpi)
    {
        // Two pages of different shape, 200 × 100 pt and 100 × 200 pt, each filling a 100 pt
        // square at the origin, one red and one blue.
        var doc = TestPdf.Load(TestPdf.Build([3, 5],
        [
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] /Contents 4 0 R >>", TestPdf.Stream("1 0 0 rg 0 0 100 100 re f"),
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 100 200] /Contents 6 0 R >>", TestPdf.Stream("0 0 1 rg 0 0 100 100 re f"),
        ]));

        // The return value counts the files written, one for each requested page index.
        Assert.Equal(2, PageImageWriter.SavePageImages(doc, [0, 1], dpi, "doc", _dir));

        for (var i = 0; i < 2; i++)
        {
            // Files are named from the base name and the 1-based page number.
            var png = PngReader.Decode(File.ReadAllBytes(Path.Combine(_dir, $"doc - page {i + 1}.png")))!;
            // The pixel size must equal what the renderer reports for the page at dpi/72 device
            // pixels per point; 72 dpi is a scale of 1.
            Assert.Equal(PageRenderer.DeviceSize(doc.Pages[i], dpi / 72d), (png.Width, png.Height));
            // The middle of the square drawn 50 pt from the bottom-left corner: red on page 1, blue on page 2.
            var p = ((png.Height - (int)(50 * dpi / 72d)) * png.Width + (int)(50 * dpi / 72d)) * 3;
            // Rgb holds three bytes per pixel, row by row from the top. At 72 dpi on the 200 × 100
            // px first page, the sample is row 100 − 50 = 50, column 50, byte (50 × 200 + 50) × 3
            // = 30150.
            Assert.Equal(i == 0 ? "FF0000" : "0000FF", Convert.ToHexString(png.Rgb, p, 3));
        }
    }

    [Fact]
    public void Compress_gives_a_smaller_file_with_the_same_pages_and_text()
    {
        // Forty nearly identical text lines, 15 pt apart from y = 700 down to 115, give the
        // compressor plenty of repetition.
        var lines = string.Concat(Enumerable.Range(0, 40).Select(i => $"BT /F1 10 Tf 20 {700 - 15 * i} Td (Line {i} of a page that repeats itself) Tj ET\n"));
        // The source is written without compression, so its byte length is the baseline for the
        // size check.
        var original = TestPdf.Page(lines, "<< /Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> >> >>", 400, 800);
        var path = Path.Combine(_dir, "small.pdf");

        // DocumentView.SaveAsync(path, compress: true).
        PdfWriter.Save(TestPdf.Load(original), path, new PdfSaveOptions { Incremental = false, CompressStreams = true, UseObjectStreams = true });

        // Compressed streams and object streams together must at least halve the file.
        Assert.True(new FileInfo(path).Length < original.Length / 2);
        var doc = PdfDocument.Load(path);
        Assert.Equal(1, doc.PageCount);
        // Identical extracted text shows the content streams still mean the same after
        // compression.
        Assert.Equal(TextExtractor.Extract(TestPdf.Load(original).Pages[0]).Plain, TextExtractor.Extract(doc.Pages[0]).Plain);
    }

    /// <summary>
    /// Copies the entry's decompressed bytes into memory so they can be checked as PNG.
    /// </summary>
    private static byte[] ReadAll(ZipArchiveEntry entry)
    {
        using var s = new MemoryStream();
        entry.Open().CopyTo(s);
        return s.ToArray();
    }
}
