/*
 * Checks the annotation workflow. Annotator adds each kind of comment to a page, TestDocs saves
 * and reopens the document, and Annotator.List or ListAll reads back the kind, colour, contents,
 * author and modified date. Rendering the page once with annotations and once without proves that
 * each saved appearance stream actually draws. The other tests edit and remove comments, read PDF
 * date strings with time-zone offsets, and check that SignatureImage.FromPhoto keeps the colour of
 * a photo.
 */
using Garrobex.Pdf;
using Garrobex.Pdf.Annotations;
using Garrobex.Pdf.Graphics;
using Garrobex.Pdf.Images;
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Rendering;
using Garrobex.Pdf.Text;
using Garrobex.Tests.Pdf.Forms;

namespace Garrobex.Tests.Pdf.Annotations;

public class CommentTests
{
    [Fact]
    public void Comments_of_each_kind_are_saved_with_kind_colour_contents_and_an_appearance_that_renders()
    {
        var doc = TestDocs.Page("BT /F1 12 Tf 20 170 Td (Mark this text) Tj ET");
        var page = doc.Pages[0];
        var text = TextExtractor.Extract(page);
        // PDF coordinates grow upward, so the union takes the lowest Bottom and the highest Top of
        // the matched glyphs.
        TextQuad Quad(string word)   // one quad over the found glyphs, as DocumentView.QuadOf makes it
        {
            var g = text.Find(word).Single();
            return TextQuad.FromRect(g.Min(x => x.Box.Left), g.Min(x => x.Box.Bottom), g.Max(x => x.Box.Right), g.Max(x => x.Box.Top));
        }
        // The bitmap is filled with a single opaque colour and then encoded as the PNG for the
        // image stamp.
        var stamp = new Bitmap(4, 4);
        Array.Fill(stamp.Pixels, 0xFFFF0000u);
        Annotator.AddTextMarkup(doc, page, AnnotationKind.Highlight, [Quad("Mark")], AnnotationColor.Yellow, "Ann");
        Annotator.AddTextMarkup(doc, page, AnnotationKind.Underline, [Quad("this")], AnnotationColor.Green, "Ann");
        Annotator.AddTextMarkup(doc, page, AnnotationKind.StrikeOut, [Quad("text")], AnnotationColor.Red, "Ann");
        Annotator.AddNote(doc, page, 250, 190, AnnotationColor.Yellow, "Sticky", "Ann");
        Annotator.AddFreeText(doc, page, new PdfRectangle(20, 110, 140, 140), "Text box", 11, AnnotationColor.Black, author: "Ann");
        Annotator.AddInk(doc, page, [[(160, 110), (180, 140), (200, 110)]], AnnotationColor.Blue, 2, "Ann");
        Annotator.AddShape(doc, page, AnnotationKind.Square, new PdfRectangle(20, 20, 60, 60), AnnotationColor.Red, null, 2, "Ann");
        Annotator.AddShape(doc, page, AnnotationKind.Circle, new PdfRectangle(70, 20, 110, 60), AnnotationColor.Green, null, 2, "Ann");
        // The arrow flag is false here and true on the next line. That second line is the one
        // whose LE entry must end in OpenArrow.
        Annotator.AddLine(doc, page, 130, 30, 170, 30, AnnotationColor.Black, 2, false, "Ann");
        Annotator.AddLine(doc, page, 130, 70, 170, 70, AnnotationColor.Pink, 2, true, "Ann");
        Annotator.AddImageStamp(doc, page, new PdfRectangle(200, 20, 240, 60), stamp.ToPng(), "Signature", "Ann");

        var saved = TestDocs.Reopen(doc);
        // The assertions that follow depend on List returning the annotations in the order they
        // were added.
        var list = Annotator.List(saved.Pages[0], 0);
        AnnotationKind[] kinds = [AnnotationKind.Highlight, AnnotationKind.Underline, AnnotationKind.StrikeOut, AnnotationKind.Note,
            AnnotationKind.FreeText, AnnotationKind.Ink, AnnotationKind.Square, AnnotationKind.Circle, AnnotationKind.Line,
            AnnotationKind.Line, AnnotationKind.Stamp];
        // FreeText is expected to have no colour (null), and the image stamp reads back as Black.
        AnnotationColor?[] colours = [AnnotationColor.Yellow, AnnotationColor.Green, AnnotationColor.Red, AnnotationColor.Yellow, null,
            AnnotationColor.Blue, AnnotationColor.Red, AnnotationColor.Green, AnnotationColor.Black, AnnotationColor.Pink, AnnotationColor.Black];
        Assert.Equal(kinds, list.Select(a => a.Kind));
        // The colours are rounded to three decimals, so tiny differences from writing the
        // components as numbers in the file do not fail the match.
        Assert.Equal(colours.Select(Round), list.Select(a => Round(a.Color)));
        // Only the note and the text box carry contents. Every other kind reads back as an empty
        // string, not null.
        Assert.Equal(["", "", "", "Sticky", "Text box", "", "", "", "", "", ""], list.Select(a => a.Contents));
        Assert.All(list, a => Assert.Equal("Ann", a.Author));
        // Index 9 is the second line, which was drawn with the flag set, and element 1 of its LE
        // array is the style at the end point.
        Assert.Equal("OpenArrow", list[9].Dictionary.GetArray("LE")!.GetName(1)!.Value);

        // Each appearance stream is there and draws: the page differs inside each rectangle when annotations are drawn.
        var on = PageRenderer.Render(saved.Pages[0], 1);
        // Rendering a second time with annotations off lets Drawn spot each appearance by the
        // pixels that differ.
        var off = PageRenderer.Render(saved.Pages[0], 1, new RenderOptions { DrawAnnotations = false });
        Assert.All(list, a =>
        {
            // AP must hold an N entry that is a stream, meaning a normal appearance was saved for
            // each annotation.
            Assert.IsType<PdfStream>(a.Dictionary.GetDictionary("AP")!.Get("N"));
            Assert.True(Drawn(on, off, a.Rect), $"{a.Kind} is not drawn");
        });
    }

    [Fact]
    public void Reviewing_lists_comments_edits_one_and_deletes_another()
    {
        var doc = TestDocs.Page();
        Annotator.AddNote(doc, doc.Pages[0], 50, 150, AnnotationColor.Yellow, "First", "Ann");
        Annotator.AddNote(doc, doc.Pages[0], 100, 150, AnnotationColor.Red, "Second", "Ann");
        var saved = TestDocs.Reopen(doc);

        // ListAll walks every page, and both notes count as markup annotations.
        var all = Annotator.ListAll(saved);
        Assert.Equal(["First", "Second"], all.Select(a => a.Contents));
        Assert.All(all, a => Assert.True(a.IsMarkup));
        // The new contents are saved under a different author, and the modified date must be set;
        // both are checked after reopening.
        Annotator.SetContents(saved, saved.Pages[0], all[0].Dictionary, "Edited", "Bob");
        Assert.True(Annotator.Remove(saved, saved.Pages[0], all[1].Dictionary));
        // A second removal of the same dictionary returns false, so Remove reports whether it
        // found the annotation.
        Assert.False(Annotator.Remove(saved, saved.Pages[0], all[1].Dictionary));

        var left = Assert.Single(Annotator.ListAll(TestDocs.Reopen(saved)));
        Assert.Equal(("Edited", "Bob"), (left.Contents, left.Author));
        Assert.NotNull(left.Modified);
    }

    [Theory]
    [InlineData("D:20240102030405-08'00'", -8 * 60)]
    [InlineData("D:20240102030405+05'30'", 5 * 60 + 30)]
    [InlineData("D:20240102030405Z", 0)]
    public void A_comment_date_is_read_with_its_time_zone(string date, int offsetMinutes)
    {
        var doc = TestDocs.Page();
        var note = Annotator.AddNote(doc, doc.Pages[0], 50, 150, AnnotationColor.Yellow, "Note", "Ann");
        // The M entry is overwritten with a raw date string, so the parser must read each offset
        // form: a minus or plus sign with hours and minutes separated by apostrophes, or Z for
        // UTC.
        note.Set("M", new PdfString(date));

        var listed = Assert.Single(Annotator.ListAll(TestDocs.Reopen(doc)));

        // The clock fields are the same in every case and only the offset differs. The expected
        // offset is the sign applied to the hours times 60 plus the minutes, so +05'30' gives 330.
        Assert.Equal(new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.FromMinutes(offsetMinutes)), listed.Modified);
    }

    [Fact]
    public void A_JPEG_photo_signature_keeps_its_ink_colour()
    {
        // An 8x8 JPEG (YCbCr, as JPEG photos are) of solid dark blue, rgb(30, 60, 160).
        var photo = Convert.FromBase64String(
            "/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDAAEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQH/2wBDAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQH/wAARCAAIAAgDASIAAhEBAxEB/8QAFQABAQAAAAAAAAAAAAAAAAAAAAr/xAAUEAEAAAAAAAAAAAAAAAAAAAAA/8QAFQEBAQAAAAAAAAAAAAAAAAAACAn/xAAUEQEAAAAAAAAAAAAAAAAAAAAA/9oADAMBAAIRAxEAPwCe8BbgR3//2Q==");

        // FromPhoto returns PNG bytes, and decoding them gives an RGB buffer whose first three
        // bytes are the first pixel.
        var ink = PngReader.Decode(SignatureImage.FromPhoto(photo))!;

        var (r, g, b) = (ink.Rgb[0], ink.Rgb[1], ink.Rgb[2]);
        // The summed error over the three channels may be at most 8. This allows for JPEG and
        // colour-conversion rounding but fails if the ink colour is lost.
        Assert.True(Math.Abs(r - 30) + Math.Abs(g - 60) + Math.Abs(b - 160) <= 8, $"the ink came out rgb({r}, {g}, {b})");
    }

    /// <summary>
    /// A null colour stays null, so an expected null matches only a listed null.
    /// </summary>
    private static (double, double, double)? Round(AnnotationColor? c) =>
        c is { } v ? (Math.Round(v.R, 3), Math.Round(v.G, 3), Math.Round(v.B, 3)) : null;

    /// <summary>
    /// Maps the annotation rectangle from PDF space, where the origin is bottom left, to bitmap
    /// rows, where it is top left, at scale 1. The range is clamped to the bitmap, and the method
    /// returns true at the first pixel that differs. For example, on a bitmap 200 pixels high, a
    /// rectangle from Bottom 20 to Top 60 scans rows 140 to 179.
    /// </summary>
    private static bool Drawn(Bitmap on, Bitmap off, PdfRectangle r)
    {
        for (int y = Math.Max(0, (int)(on.Height - r.Top)); y < Math.Min(on.Height, (int)(on.Height - r.Bottom)); y++)
            for (int x = Math.Max(0, (int)r.Left); x < Math.Min(on.Width, (int)r.Right); x++)
                if (on.Pixels[y * on.Width + x] != off.Pixels[y * on.Width + x]) return true;
        return false;
    }
}
