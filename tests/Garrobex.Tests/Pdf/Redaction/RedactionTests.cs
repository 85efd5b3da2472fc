/*
 * Tests Redactor.Apply on small PDFs built by TestPdf. Each test maps page indexes to mark
 * rectangles, applies redaction, then saves and reloads through PdfWriter and PdfDocument.Load. It
 * then checks the extracted text, raw content bytes, rendered pixels and the counts in the
 * returned result. Because of the save and reload, the assertions see what a written file holds
 * rather than only the objects in memory.
 */
using System.Text;
using Garrobex.Pdf;
using Garrobex.Pdf.Accessibility;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Redaction;
using Garrobex.Pdf.Rendering;
using Garrobex.Pdf.Text;
using Garrobex.Pdf.Writing;
using Garrobex.Tests.Pdf.Rendering;

namespace Garrobex.Tests.Pdf.Redaction;

/// <summary>Redaction as DocumentView applies it: Redactor.Apply over the marks by page, then saved and re-opened.</summary>
public class RedactionTests
{
    private const string Font = "/Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> >>";

    private static PdfDocument Saved(PdfDocument doc) => PdfDocument.Load(PdfWriter.ToBytes(doc));

    private static string Text(PdfDocument doc, int page) => TextExtractor.Extract(doc.Pages[page]).Plain;

    [Fact]
    public void Redact_area_removes_the_text_under_the_mark_keeps_the_rest_and_paints_the_fill()
    {
        // The page is 100 pt high; the first string starts at (20, 70) in 12 pt type and the
        // second sits 30 pt lower, at y 40.
        var doc = TestPdf.Load(TestPdf.Page("BT /F1 12 Tf 20 70 Td (Secret text) Tj 0 -30 Td (Public line) Tj ET", $"<< {Font} >>"));

        // The mark spans x 18 to 56 and y 66 to 84, covering the first word; by the assertions,
        // the word after it lies outside; the fill is opaque red.
        Redactor.Apply(doc, new Dictionary<int, List<PdfRectangle>> { [0] = [new(18, 66, 56, 84)] },
            new RedactionOptions { BoxArgb = 0xFFFF0000 });
        doc = Saved(doc);

        Assert.DoesNotContain("Secret", Text(doc, 0));
        Assert.Contains("text", Text(doc, 0));
        Assert.Contains("Public line", Text(doc, 0));
        Assert.DoesNotContain("Secret", Encoding.Latin1.GetString(doc.Pages[0].GetContentBytes()));
        // Device rows run downward, so page point (30, 75), inside the mark, is read at row 100 -
        // 75.
        Assert.Equal(0xFF0000, PageRenderer.Render(doc.Pages[0], 1).Rgb(30, 100 - 75));
    }

    [Fact]
    public void Find_and_mark_all_marks_every_hit_and_apply_removes_them_all()
    {
        string Page(int contents) => $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] /Resources << {Font} >> /Contents {contents} 0 R >>";
        var doc = TestPdf.Load(TestPdf.Build([3, 5],
        [
            Page(4), TestPdf.Stream("BT /F1 12 Tf 20 50 Td (name: Alice and ALICE) Tj ET"),
            Page(6), TestPdf.Stream("BT /F1 12 Tf 20 50 Td (alice again) Tj ET"),
        ]));

        // What DocumentView.MarkAllOccurrences marks.
        var marks = new Dictionary<int, List<PdfRectangle>>();
        for (var p = 0; p < doc.PageCount; p++)
            foreach (var hit in TextExtractor.Extract(doc.Pages[p]).Find("alice", true))
            {
                // A hit is a list of glyphs; their boxes are joined into one rectangle, which is
                // then grown by 1 pt above and below.
                var box = hit.Aggregate(hit[0].Box, (b, g) => b.Union(g.Box));
                (marks.TryGetValue(p, out var list) ? list : marks[p] = []).Add(new(box.Left, box.Bottom - 1, box.Right, box.Top + 1));
            }
        // The case-insensitive search finds both spellings on page 0 and one hit on page 1.
        Assert.Equal([2, 1], marks.Values.Select(m => m.Count));

        Redactor.Apply(doc, marks);
        doc = Saved(doc);

        Assert.DoesNotContain("alice", Text(doc, 0) + Text(doc, 1), StringComparison.OrdinalIgnoreCase);
        Assert.Contains("and", Text(doc, 0));
        Assert.Contains("again", Text(doc, 1));
    }

    [Fact]
    public void Images_drawings_and_forms_under_the_marks_are_cleared_removed_and_rewritten()
    {
        // The first image (10 to 50) is half under the first mark and the second image lies wholly
        // in the second mark. The third mark touches the inline image, and the blue square sits
        // inside the second mark. The green bar at y 70 to 73 crosses the second and fourth marks,
        // and the form, placed at (120, 50), keeps its text under the fourth.
        var doc = TestPdf.Load(TestPdf.Page(
            """
            q 40 0 0 40 10 10 cm /Im1 Do Q
            q 20 0 0 20 60 10 cm /Im1 Do Q
            q 20 0 0 20 100 10 cm BI /W 1 /H 1 /CS /RGB /BPC 8 /F /AHx ID 00FF00> EI Q
            0 0 1 rg 62 60 10 10 re f
            0 1 0 rg 0 70 200 3 re f
            q 1 0 0 1 120 50 cm /Fm1 Do Q
            """,
            $"<< {Font} /XObject << /Im1 5 0 R /Fm1 6 0 R >> >>",
            more:
            [
                TestPdf.Stream("FF0000FF0000FF0000FF0000>", "/Type /XObject /Subtype /Image /Width 2 /Height 2 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /ASCIIHexDecode"),
                TestPdf.Stream("BT /F1 10 Tf 2 5 Td (Hidden) Tj ET", $"/Type /XObject /Subtype /Form /BBox [0 0 80 20] /Resources << {Font} >>"),
            ]));

        // DrawBox false paints no fill, so erased areas show the white page.
        var result = Redactor.Apply(doc, new Dictionary<int, List<PdfRectangle>>
        {
            [0] = [new(0, 0, 30, 60), new(55, 5, 85, 75), new(95, 5, 105, 15), new(115, 45, 200, 80)],
        }, new RedactionOptions { DrawBox = false });
        doc = Saved(doc);
        var bmp = PageRenderer.Render(doc.Pages[0], 1);
        int At(int x, int y) => bmp.Rgb(x, 100 - y);

        // One image is cleared in part, the wholly covered image and the touched inline image are
        // removed, the square inside a mark is removed and the form is rewritten.
        Assert.Equal((1, 2, 1, 1), (result.ImagesCleared, result.ImagesRemoved, result.PathsRemoved, result.FormsRewritten));
        Assert.Equal(0xFFFFFF, At(15, 30));   // the covered half of the first image is erased
        Assert.Equal(0xFF0000, At(45, 30));   // the other half stays
        Assert.Equal(0xFFFFFF, At(70, 20));   // the image under a mark is gone
        Assert.Equal(0xFFFFFF, At(110, 20));  // so is the inline image a mark touches
        Assert.Equal(0xFFFFFF, At(67, 65));   // and the drawing inside a mark
        Assert.Equal(0x00FF00, At(150, 71));  // a drawing crossing a mark stays
        Assert.DoesNotContain("Hidden", Text(doc, 0));
    }

    [Fact]
    public void A_mark_inside_a_TJ_array_keeps_the_place_of_the_text_after_it()
    {
        // A TJ number moves the pen left by n/1000 of the font size, so -500 shifts the next
        // string 6 pt right at 12 pt.
        var pdf = TestPdf.Page("BT /F1 12 Tf 20 50 Td [(AAA) -500 (BBB) -200 (CCC)] TJ ET", $"<< {Font} >>");
        var glyphs = TextExtractor.Extract(TestPdf.Load(pdf).Pages[0]).Glyphs;
        var bs = glyphs.Where(g => g.Text == "B").Select(g => g.Box).ToList();
        var area = bs.Aggregate(bs[0], (a, b) => a.Union(b));
        // The document is loaded again from the same bytes, so the glyphs measured above come from
        // an unredacted copy.
        var doc = TestPdf.Load(pdf);

        Redactor.Apply(doc, new Dictionary<int, List<PdfRectangle>> { [0] = [area] });
        var after = TextExtractor.Extract(Saved(doc).Pages[0]).Glyphs;

        Assert.Equal("AAACCC", string.Concat(after.Select(g => g.Text)).Replace(" ", ""));
        // C must keep its left edge to three decimal places, so the space the removed B string
        // took up still has to be advanced over.
        Assert.Equal(glyphs.First(g => g.Text == "C").Box.Left, after.First(g => g.Text == "C").Box.Left, 3);
    }

    [Theory]
    [InlineData(true, 1)]
    [InlineData(false, 2)]
    public void Annotations_under_the_marks_and_the_metadata_go_when_asked(bool removeAnnotations, int annotationsLeft)
    {
        // One square annotation (20 to 40) lies inside the mark at 10 to 50; the other (150 to
        // 170) lies outside it.
        var doc = TestPdf.Load(TestPdf.Page("", $"<< {Font} >>", pageExtra:
            "/Annots [<< /Type /Annot /Subtype /Square /Rect [20 20 40 40] >> << /Type /Annot /Subtype /Square /Rect [150 20 170 40] >>]"));
        DocumentInfo.SetTitle(doc, "Private title");
        XmpMetadata.Write(doc, "Private title", "Someone", "en");

        // With RemoveOverlappingAnnotations set, only the covered annotation goes and one is left;
        // without it, both stay.
        var result = Redactor.Apply(doc, new Dictionary<int, List<PdfRectangle>> { [0] = [new(10, 10, 50, 50)] },
            new RedactionOptions { RemoveOverlappingAnnotations = removeAnnotations });
        // Metadata removal is a separate call from Apply; it must clear both the Info title and
        // the catalog's XMP Metadata entry written above.
        Redactor.RemoveMetadata(doc);
        doc = Saved(doc);

        Assert.Equal(2 - annotationsLeft, result.AnnotationsRemoved);
        Assert.Equal(annotationsLeft, doc.Pages[0].Annotations!.Count);
        Assert.Null(DocumentInfo.Title(doc));
        Assert.False(doc.Catalog.ContainsKey("Metadata"));
    }
}
