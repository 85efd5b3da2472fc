/*
 * Drives the editing features the way DocumentView does and checks each result after a save and
 * reload. The features are Stamper watermarks, headers, footers and Bates numbers and their
 * removal, TextEditor replacement and reflow, file attachments, the accessibility check with
 * auto-tagging, PDF/A conversion, DocumentCompare and the invisible OCR text layer. Documents come
 * from the shared Pages helper or from TestPdf pages that use a Helvetica resource. Most
 * assertions read text back through TextExtractor or pixels through PageRenderer.
 */
using System.Text;
using Garrobex.Pdf.Accessibility;
using Garrobex.Pdf.Compare;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Editing;
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Rendering;
using Garrobex.Pdf.Security;
using Garrobex.Pdf.Text;
using Garrobex.Pdf.Writing;
using Garrobex.Tests.Pdf.Rendering;
using static Garrobex.Tests.Pdf.Core.DocumentFileTests;

namespace Garrobex.Tests.Pdf.Editing;

/// <summary>Stamps, text editing, attachments, accessibility, PDF/A, compare and the OCR layer, as DocumentView calls them.</summary>
public class EditingTests
{
    /// <summary>
    /// A resource dictionary that names the standard Helvetica font as F1 without embedding it.
    /// </summary>
    private const string Helvetica = "<< /Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> >> >>";

    /// <summary>
    /// Saves with the default options and reloads, so each check reads what was written.
    /// </summary>
    private static PdfDocument Saved(PdfDocument doc) => PdfDocument.Load(PdfWriter.ToBytes(doc));

    private static string Plain(PdfDocument doc, int page) => TextExtractor.Extract(doc.Pages[page]).Plain;

    [Fact]
    public void Watermark_header_footer_and_Bates_numbers_go_on_the_chosen_pages_and_come_off_again()
    {
        var doc = PdfDocument.Load(Pages(3));
        var picture = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");

        // Apply returns the number of pages it stamped, here indexes 0 and 2 only.
        Assert.Equal(2, Stamper.Apply(doc, new Watermark { Text = "DRAFT", RotationDegrees = 0, FontSize = 10, Position = StampPosition.TopRight }, [0, 2]));
        // With no page list, every page is stamped, hence 3. The <<page>>, <<pages>> and <<date>>
        // placeholders are filled in for each page.
        Assert.Equal(3, Stamper.Apply(doc, new HeaderFooter { TopLeft = "Page <<page>> of <<pages>>", BottomRight = "<<date>>" }));
        // Numbering starts at 4 with four digits on index 0, so index 1 reads AB0005.
        Assert.Equal(6, Stamper.Apply(doc, new BatesNumbering { Prefix = "AB", Start = 4, Digits = 4 }, [0, 1]));
        // An empty Text with an Image makes a picture watermark, placed only on page index 1.
        Assert.Equal(1, Stamper.Apply(doc, new Watermark { Text = "", Image = picture, Opacity = 1, RotationDegrees = 0 }, [1]));
        doc = Saved(doc);

        Assert.Contains("DRAFT", Plain(doc, 2));
        Assert.DoesNotContain("DRAFT", Plain(doc, 1));
        Assert.Contains("Page 2 of 3", Plain(doc, 1));
        // The date placeholder is written in the d MMMM yyyy form and compared against today's
        // date.
        Assert.Contains(DateTime.Now.ToString("d MMMM yyyy"), Plain(doc, 0));
        Assert.Contains("AB0005", Plain(doc, 1));
        var header = TextExtractor.Extract(doc.Pages[0]).Find("Page 1 of 3").Single()[0].Box;
        // PDF y grows upward, so a top-left header has a small Left and a Top above 60 on a page
        // 100 high.
        Assert.True(header.Left < 50 && header.Top > 60, header.ToString());
        // The picture, one red pixel scaled to 60 % of the page width, centred.
        Assert.Equal(0xFF0000, PageRenderer.Render(doc.Pages[1], 1).Rgb(100, 50));

        // Removal returns 8 and leaves only the original "Page n" text on each page.
        Assert.Equal(8, Stamper.Remove(doc));
        doc = Saved(doc);
        Assert.Equal(["Page 1", "Page 2", "Page 3"], Enumerable.Range(0, 3).Select(i => Plain(doc, i).Trim()));
        Assert.False(Stamper.HasStamps(doc.Pages[1]));
    }

    [Fact]
    public void A_stamp_on_a_page_whose_font_dictionary_is_its_own_object_survives_the_save()
    {
        // The page's Font entry is a reference to a separate object, and the stamp's text must
        // still show after the save.
        var doc = TestPdf.Load(TestPdf.Page("BT /F1 12 Tf 20 50 Td (Page 1) Tj ET", "<< /Font 5 0 R >>",
            more: "<< /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> >>"));

        Stamper.Apply(doc, new Watermark { Text = "DRAFT", RotationDegrees = 0, FontSize = 10 });
        doc = Saved(doc);

        Assert.Contains("DRAFT", Plain(doc, 0));
    }

    [Fact]
    public void A_picture_stamp_on_a_page_that_inherits_its_resources_survives_the_save()
    {
        // The resources sit on the Pages node and the page has none of its own, so the picture
        // stamp has to cope with inherited resources.
        var doc = TestPdf.Load(TestPdf.Build([3], [
            "<< /Type /Pages /Parent 2 0 R /Count 1 /Kids [4 0 R] /Resources << >> >>",
            "<< /Type /Page /Parent 3 0 R /MediaBox [0 0 200 100] /Contents 5 0 R >>",
            TestPdf.Stream("")]));
        var picture = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");

        Stamper.Apply(doc, new Watermark { Text = "", Image = picture, Opacity = 1, RotationDegrees = 0 });
        doc = Saved(doc);

        // The pixel at (100, 50) is the centre of the 200 x 100 page, where the scaled picture
        // lands.
        Assert.Equal(0xFF0000, PageRenderer.Render(doc.Pages[0], 1).Rgb(100, 50));
    }

    /// <summary>
    /// Plain ASCII text is set in the document's Helvetica. The Ω is expected to need a second
    /// font, so UsedFallbackFont comes back true.
    /// </summary>
    [Theory]
    [InlineData("The price is 12 euros.", false)]
    [InlineData("Ωmega costs 12 euros.", true)]
    public void Edit_text_sets_the_new_words_in_the_documents_font_when_it_can(string replacement, bool fallback)
    {
        var doc = TestPdf.Load(TestPdf.Page("BT /F1 12 Tf 20 60 Td (The price is 10 euros.) Tj ET", Helvetica, 300));
        var editor = new TextEditor(doc);
        // BlockAt picks the block under the point (30, 64), which lies inside the 12-point line
        // drawn at y 60.
        var block = TextEditor.BlockAt(editor.GetBlocks(doc.Pages[0]), 30, 64)!;

        var result = editor.ReplaceText(doc.Pages[0], block, replacement);
        doc = Saved(doc);

        Assert.Equal(fallback, result.UsedFallbackFont);
        Assert.Equal(replacement, Plain(doc, 0).Trim());
        var fonts = TextExtractor.Extract(doc.Pages[0]).Glyphs.Select(g => g.Font.BaseFont).Distinct().ToList();
        // A fallback shows up as a second BaseFont among the glyphs, while Helvetica remains for
        // the rest of the text.
        Assert.Equal(fallback, fonts.Count > 1);
        Assert.Contains("Helvetica", fonts);
    }

    [Fact]
    public void Edit_text_reflows_a_paragraph_to_the_blocks_width()
    {
        // Two lines of 10-point text with a leading of 12 form a single block, as Single requires.
        var doc = TestPdf.Load(TestPdf.Page(
            "BT /F1 10 Tf 20 80 Td 12 TL (one two three four five six seven) Tj T* (eight nine ten eleven twelve) Tj ET", Helvetica, 300));
        var editor = new TextEditor(doc);
        var block = editor.GetBlocks(doc.Pages[0]).Single();
        // Twenty words are too long for the block's width, so they must wrap onto at least three
        // lines.
        var words = string.Join(" ", Enumerable.Range(1, 20).Select(i => "word" + i));

        var result = editor.ReplaceText(doc.Pages[0], block, words);
        var lines = TextExtractor.Extract(Saved(doc).Pages[0]).Lines;

        Assert.True(result.LineCount >= 3);
        Assert.Equal(result.LineCount, lines.Count);
        Assert.Equal(words, string.Join(" ", lines.Select(l => l.Text.Trim())));
        // Each line starts at the block's left edge, within 1 point, and ends no more than 5
        // points past its right edge.
        Assert.All(lines, l => Assert.True(l.Box.Right <= block.Right + 5 && Math.Abs(l.Box.Left - block.Left) < 1));
    }

    [Fact]
    public void Attach_a_file_list_it_and_read_it_back_after_saving()
    {
        var doc = PdfDocument.Load(Pages(1));
        var bytes = Encoding.UTF8.GetBytes("minutes of the meeting");

        // Adding the same name twice keeps two entries, and a null description and MIME type are
        // accepted.
        Attachments.Add(doc, "notes.txt", bytes, null, null);
        Attachments.Add(doc, "notes.txt", [1, 2, 3], "Second copy", "application/octet-stream");
        doc = Saved(doc);

        var list = Attachments.List(doc);
        Assert.Equal(["notes.txt", "notes.txt"], list.Select(a => a.Name));
        Assert.Equal(bytes.Length, list[0].Size);
        // The modified date is set when the file is added, so it falls within a minute of now.
        Assert.True(DateTimeOffset.Now - list[0].Modified < TimeSpan.FromMinutes(1));
        Assert.Equal("Second copy", list[1].Description);
        Assert.Equal(bytes, Attachments.Read(doc, list[0]));
        Assert.Equal([1, 2, 3], Attachments.Read(doc, list[1]));
    }

    [Fact]
    public void Accessibility_check_lists_the_problems_and_make_accessible_fixes_them()
    {
        var doc = TestPdf.Load(TestPdf.Page("BT /F1 20 Tf 20 70 Td (Heading) Tj /F1 10 Tf 0 -30 Td (Body text of the page.) Tj ET", Helvetica));
        // Run returns findings with a Title and a Severity. Before tagging, the document lacks
        // tags, a title and a language.
        var before = AccessibilityCheck.Run(doc).Select(f => f.Title).ToList();
        Assert.Contains("The document is not tagged", before);
        Assert.Contains("The document has no title", before);
        Assert.Contains("The language is not set", before);

        // DocumentView.MakeAccessibleAsync.
        var result = AutoTagger.Tag(doc, "en-GB", "Quarterly notes");
        DocumentInfo.ShowTitleInsteadOfFilename(doc);
        // The XMP packet gets the same title and language as the document information, and the
        // author is copied across from it.
        XmpMetadata.Write(doc, "Quarterly notes", DocumentInfo.Author(doc), "en-GB");
        doc = Saved(doc);

        Assert.True(result.Paragraphs + result.Headings >= 2);
        Assert.Equal(("Quarterly notes", "en-GB"), (DocumentInfo.Title(doc), DocumentInfo.Language(doc)));
        Assert.True(StructureTree.IsTagged(doc));
        // After the fix, only findings at the Advice level may remain.
        Assert.DoesNotContain(AccessibilityCheck.Run(doc), f => f.Severity != Severity.Advice);
        Assert.Contains("<rdf:li xml:lang=\"x-default\">Quarterly notes</rdf:li>",
            Encoding.UTF8.GetString(doc.Catalog.GetStream(PdfName.Metadata)!.GetDecodedData()));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Convert_to_PDF_A_adds_the_output_intent_and_claims_conformance_only_when_it_holds(bool embeddedFonts)
    {
        // A TrueType font with no embedded font program is the non-conforming case.
        var doc = TestPdf.Load(TestPdf.Page("BT /F1 12 Tf 20 50 Td (Archive copy) Tj ET",
            "<< /Font << /F1 << /Type /Font /Subtype /TrueType /BaseFont /Verdana >> >> >>"));
        if (embeddedFonts)
        {
            // The conforming case starts over from an empty page, stamps its text with Stamper and
            // encrypts with an empty user password. The later FontsNotEmbedded check expects this
            // stamped font to count as embedded.
            doc = TestPdf.Load(TestPdf.Page(""));
            Stamper.Apply(doc, new HeaderFooter { TopLeft = "Archive copy" });
            PdfProtection.Protect(doc, "", "owner");
            doc = PdfDocument.Load(PdfWriter.ToBytes(doc), "owner");
        }

        // The PdfAState path: a copy, converted, saved.
        var copy = PdfDocument.Load(PdfWriter.ToBytes(doc), "owner");
        // A2b is PDF/A-2 level B. The converted copy comes out unencrypted, as IsEncrypted shows.
        var result = PdfAConverter.Convert(copy, PdfAFlavour.A2b, "Archive", "en");
        copy = Saved(copy);

        Assert.Equal(embeddedFonts, result.Conforming);
        Assert.False(copy.IsEncrypted);
        Assert.Equal("GTS_PDFA1", copy.Catalog.GetArray("OutputIntents")!.GetDictionary(0)!.GetNameValue("S"));
        var metadata = copy.Catalog.GetStream(PdfName.Metadata)!;
        // The metadata stream must carry no Filter, so the XMP stays readable as plain bytes.
        Assert.False(metadata.Dictionary.ContainsKey(PdfName.Filter));
        var xmp = Encoding.UTF8.GetString(metadata.GetDecodedData());
        // The part and conformance entries appear only when the result conforms.
        Assert.Equal(embeddedFonts, xmp.Contains("<pdfaid:part>2</pdfaid:part>\n<pdfaid:conformance>B</pdfaid:conformance>"));
        Assert.Equal(embeddedFonts, AccessibilityCheck.FontsNotEmbedded(copy).Count == 0);
        Assert.Contains("<dc:title><rdf:Alt><rdf:li xml:lang=\"x-default\">Archive</rdf:li>", xmp);
    }

    [Fact]
    public void Compare_reports_a_changed_word_an_added_and_a_removed_page()
    {
        // Builds one page 400 wide for each string, each with its own content stream, with objects
        // numbered 3, 4, 5 and so on as in Pages.
        static byte[] Doc(params string[] pages) => TestPdf.Build(
            pages.Select((_, i) => 3 + 2 * i).ToArray(),
            pages.SelectMany((text, i) => new[]
            {
                $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 400 100] /Resources {Helvetica} /Contents {4 + 2 * i} 0 R >>",
                TestPdf.Stream($"BT /F1 10 Tf 20 50 Td ({text}) Tj ET"),
            }).ToArray());
        var older = PdfDocument.Load(Doc("the quick brown fox jumps over the lazy dog", "a page that goes away entirely now", "closing words stay as they were here"));
        // The first page differs by one word, the middle page is dropped and a new last page is
        // added. The closing page moves up but keeps its text.
        var newer = PdfDocument.Load(Doc("the quick red fox jumps over the lazy dog", "closing words stay as they were here", "a new page arrives with fresh words"));

        var comparison = DocumentCompare.Compare(older, newer, 2000);

        Assert.Contains(comparison.Changes, c => c.Kind == ChangeKind.Replaced && c.Removed == "brown" && c.Added == "red");
        Assert.Contains(comparison.Changes, c => c.Kind == ChangeKind.Removed && c.Removed.StartsWith("a page that goes away"));
        Assert.Contains(comparison.Changes, c => c.Kind == ChangeKind.Added && c.Added.StartsWith("a new page arrives"));
        // Exactly three changes are reported, so the closing page moving from third to second
        // place does not count as a change.
        Assert.Equal(3, comparison.Changes.Count);
    }

    [Fact]
    public void Ocr_text_layer_makes_a_scanned_page_searchable_without_drawing_anything()
    {
        // Saving and reloading a new document gives a loaded file, into which a 200 x 100 page is
        // then inserted.
        var doc = PdfDocument.Load(PdfWriter.ToBytes(PdfDocument.CreateNew()));
        PageOperations.InsertBlankPage(doc, 0, 200, 100);
        var writer = new OcrLayerWriter(doc);

        // Apply returns the number of words it placed on the page.
        Assert.Equal(2, writer.Apply(doc.Pages[0], [new OcrWord("Invoice", new(20, 60, 80, 75)), new OcrWord("42", new(90, 60, 110, 75))]));
        // Flush is called before the save, so the layer may hold back writes until then.
        writer.Flush();
        doc = Saved(doc);

        var text = TextExtractor.Extract(doc.Pages[0]);
        Assert.Equal("Invoice 42", text.Plain.Trim());
        // Every glyph is invisible and the rendered page stays pure white, so the layer adds
        // searchable text only.
        Assert.All(text.Glyphs, g => Assert.True(g.IsInvisible));
        // The lower-case query still finds "Invoice", so the search ignores case.
        var hit = Assert.Single(text.Find("invoice"));
        // The found glyphs stay within the word's 20-to-80 box, give or take a point.
        Assert.True(hit[0].Box.Left >= 19 && hit[^1].Box.Right <= 81, hit[0].Box.ToString());
        Assert.All(PageRenderer.Render(doc.Pages[0], 1).Pixels, p => Assert.Equal(0xFFFFFFFFu, p));
    }
}
