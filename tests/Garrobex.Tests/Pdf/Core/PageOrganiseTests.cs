/*
 * Runs the page organisation operations on generated documents and checks each result after a save
 * and reload through PdfWriter, using the shared Pages and Text helpers. PageRange.Parse turns
 * one-based page text into zero-based indexes, so "1" selects index 0. Those indexes are what
 * PageOperations, PageSplitter and PageCropper take.
 */
using Garrobex.Pdf;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Writing;
using static Garrobex.Tests.Pdf.Core.DocumentFileTests;

namespace Garrobex.Tests.Pdf.Core;

/// <summary>Organise pages: PageOperations, PageSplitter, PageRange and PageCropper; every result saved and re-opened.</summary>
public class PageOrganiseTests
{
    /// <summary>
    /// Saving and reloading makes every assertion read what was written rather than the in-memory
    /// objects.
    /// </summary>
    private static PdfDocument Reopen(PdfDocument doc) => PdfDocument.Load(PdfWriter.ToBytes(doc));

    private static string[] Texts(PdfDocument doc) => Enumerable.Range(0, doc.PageCount).Select(i => Text(doc, i)).ToArray();

    [Fact]
    public void Rotate_delete_insert_import_and_reorder_pages()
    {
        var doc = PdfDocument.Load(Pages(3));
        var other = PdfDocument.Load(Pages(2));

        PageOperations.RotatePages(doc, PageRange.Parse("1", doc.PageCount), 90);
        PageOperations.DeletePages(doc, PageRange.Parse("2", doc.PageCount));
        PageOperations.InsertBlankPage(doc, 1, 100, 100);
        // ImportPages returns how many pages it copied, and inserting at PageCount appends them at
        // the end.
        Assert.Equal(2, PageOperations.ImportPages(doc, other, [1, 0], doc.PageCount));
        // After the rotate, delete and insert, the pages are Page 1 (rotated 90), a blank page and
        // Page 3. The import then appends the other file's Page 2 and Page 1, and the order
        // [4,0,1,2,3] moves that last page to the front.
        PageOperations.ReorderPages(doc, [4, 0, 1, 2, 3]);
        doc = Reopen(doc);

        Assert.Equal(["Page 1", "Page 1", "", "Page 3", "Page 2"], Texts(doc));
        Assert.Equal([0, 90, 0, 0, 0], doc.Pages.Select(p => p.Rotate));
        Assert.Equal(100, doc.Pages[2].MediaBox.Width);
    }

    [Fact]
    public void Extract_and_merge_make_new_documents()
    {
        var doc = PdfDocument.Load(Pages(3));

        // The range lists page 3 before page 1, yet the extract comes out in document order, as
        // the assertion shows.
        var extracted = Reopen(PageOperations.Extract(doc, PageRange.Parse("3,1", doc.PageCount)));
        var merged = Reopen(PageOperations.Merge([extracted, PdfDocument.Load(Pages(1))]));

        Assert.Equal(["Page 1", "Page 3"], Texts(extracted));
        Assert.Equal(["Page 1", "Page 3", "Page 1"], Texts(merged));
    }

    /// <summary>
    /// Splits five pages in three ways: every 2 pages, at pages [3] so the break falls before Page
    /// 4, and at the bookmarks on Page 2 and Page 5. The last case checks that the bookmarks give
    /// the same split even when the outline lists them out of page order.
    /// </summary>
    [Theory]
    [InlineData(SplitMode.EveryNPages, "Page 1 Page 2|Page 3 Page 4|Page 5")]
    [InlineData(SplitMode.AtPages, "Page 1 Page 2 Page 3|Page 4 Page 5")]
    [InlineData(SplitMode.AtBookmarks, "Page 1|Page 2 Page 3 Page 4|Page 5")]
    [InlineData(SplitMode.AtBookmarks, "Page 1|Page 2 Page 3 Page 4|Page 5", true)]
    public void Split_writes_one_file_per_piece(SplitMode mode, string expected, bool bookmarksReversed = false)
    {
        var doc = PdfDocument.Load(Pages(5));
        // Two top-level bookmarks, at pages 2 and 5 (or 5 and 2).
        var outlines = new PdfDictionary(doc);
        // Each outline item points its Dest at a page reference with /Fit and links back to the
        // outline root through Parent; only the first item gets a Next link.
        var items = (bookmarksReversed ? new[] { (4, "Five"), (1, "Two") } : new[] { (1, "Two"), (4, "Five") }).Select(b =>
        {
            var item = new PdfDictionary(doc);
            item.SetText("Title", b.Item2);
            item.Set("Parent", doc.EnsureIndirect(outlines));
            item.Set("Dest", new PdfArray([doc.Pages[b.Item1].Reference!, PdfName.Get("Fit")]));
            return doc.AddObject(item);
        }).ToList();
        ((PdfDictionary)doc.Resolve(items[0])).Set("Next", items[1]);
        outlines.Set("First", items[0]);
        outlines.Set("Last", items[1]);
        // Count is 2 because both items sit at the top level.
        outlines.Set("Count", 2);
        doc.Catalog.Set("Outlines", doc.EnsureIndirect(outlines));

        var folder = Directory.CreateTempSubdirectory("split").FullName;
        try
        {
            // The 2 serves EveryNPages and [3] serves AtPages; each piece is written into the
            // folder and reloaded from its Path.
            var pieces = PageSplitter.Split(doc, folder, "doc", mode, 2, [3]);

            Assert.Equal(expected, string.Join("|", pieces.Select(p => string.Join(" ", Texts(PdfDocument.Load(p.Path))))));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void Crop_and_reset_crop()
    {
        var doc = PdfDocument.Load(Pages(2));
        PageOperations.RotatePages(doc, [1], 90);

        // The margins are left, bottom, right and top. On the 200 x 100 first page, 10, 20, 30 and
        // 40 give the box (10, 20, 170, 60).
        Assert.Equal(2, PageCropper.Crop(doc, [0, 1], 10, 20, 30, 40));
        // Margins of 100 + 100 use up the whole 200 width, so the page is not counted and the crop
        // set before it stays.
        Assert.Equal(0, PageCropper.Crop(doc, [0], 100, 0, 100, 0));
        doc = Reopen(doc);
        Assert.Equal(new PdfRectangle(10, 20, 170, 60), doc.Pages[0].CropBox);
        // Margins are as the page is shown: page 2 is turned a quarter clockwise.
        Assert.Equal(new PdfRectangle(40, 10, 180, 70), doc.Pages[1].CropBox);

        // Reset counts both pages and makes each CropBox equal to its MediaBox again.
        Assert.Equal(2, PageCropper.Reset(doc, [0, 1]));
        doc = Reopen(doc);
        Assert.All(doc.Pages, p => Assert.Equal(p.MediaBox, p.CropBox));
    }

    [Fact]
    public void Crop_to_content_keeps_what_is_drawn_and_a_margin()
    {
        // The content fills a blue rectangle at (50, 20) that is 40 wide and 30 high, spanning 50
        // to 90 across and 20 to 50 up.
        var doc = PdfDocument.Load(Garrobex.Tests.Pdf.Rendering.TestPdf.Page("0 0 1 rg 50 20 40 30 re f"));

        // A second run returns 0, so a page already cropped to its content is not counted again.
        Assert.Equal(1, PageCropper.CropToContent(doc, [0], 9));
        Assert.Equal(0, PageCropper.CropToContent(doc, [0], 9));
        var box = Reopen(doc).Pages[0].CropBox;
        // A margin of 9 grows the 50..90 by 20..50 rectangle to 41..99 by 11..59.
        Assert.Equal((41, 11, 99, 59), ((int)Math.Round(box.Left), (int)Math.Round(box.Bottom), (int)Math.Round(box.Right), (int)Math.Round(box.Top)));
    }
}
