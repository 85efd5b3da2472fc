using System.Globalization;
using System.Text;
using Garrobex.Pdf.Content;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Fonts;
using Garrobex.Pdf.Images;
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Text;

namespace Garrobex.Pdf.Editing;

/// <summary>
/// Watermarks, headers, footers, and Bates numbering — everything that puts marks on pages.
/// </summary>
/// <remarks>
/// <para>All of it is one mechanism. A mark is text or an image placed with a <c>cm</c> concatenation; a
/// header or a Bates number is the same thing anchored to an edge of the page rather than to its centre
/// and expanded from tokens first. Every stamp this library writes is bracketed by marked-content markers,
/// so <see cref="Remove"/> can take it back out without disturbing anything that was already on the page —
/// and a page that was never stamped is never rewritten at all.</para>
/// <para>Text is drawn with the embedded font <see cref="EmbeddedFont"/> negotiates with this document, so a
/// watermark uses the same font handling as a text edit and is subset to the characters it actually draws.</para>
/// </remarks>
public static class Stamper
{
    /// <summary>
    /// The markers begin with '%', so a content-stream reader treats them as comments and they draw
    /// nothing, yet they stay in the bytes for Remove and HasStamps to find.
    /// </summary>
    internal const string Begin = "%GarrobexStamp-begin";
    internal const string End = "%GarrobexStamp-end";

    /// <summary>The font-descriptor flag that asks for a bold face.</summary>
    private const int ForceBold = 0x40000;

    /// <summary>Draws a watermark on the pages; returns how many pages were stamped.</summary>
    public static int Apply(PdfDocument doc, Watermark mark, IReadOnlyList<int>? pages = null)
    {
        var targets = Targets(doc, pages);
        if (targets.Count == 0)
            return 0;
        if (string.IsNullOrEmpty(mark.Text) && mark.Image == null)
            return 0;

        // The font is only needed for text; when an image is set it wins, and TextStamp is never
        // reached.
        var font = mark.Text == null ? null : Font(doc, mark.FontFamily, mark.Bold);

        int done = 0;
        foreach (int i in targets)
        {
            var page = doc.Pages[i];
            // An image that cannot be decoded stamps nothing rather than something else.
            string? stamp = mark.Image != null
                ? ImageStamp(doc, page, mark)
                : TextStamp(doc, page, mark, font!);
            if (stamp == null)
                continue;

            byte[] bytes = Encoding.Latin1.GetBytes(stamp);
            // Prepending puts the mark first in the stream, so the page's own content paints over
            // it.
            if (mark.BehindContent)
                PageEdits.PrependContent(doc, page, bytes);
            else
                PageEdits.AppendContent(doc, page, bytes);
            done++;
        }
        // Called once, after every targeted page has encoded its glyphs.
        font?.Flush();
        return done;
    }

    /// <summary>Draws headers and footers; <c>bates</c>, where supplied, replaces <c>&lt;&lt;bates&gt;&gt;</c>.</summary>
    public static int Apply(PdfDocument doc, HeaderFooter hf, IReadOnlyList<int>? pages = null, BatesNumbering? bates = null)
    {
        var targets = Targets(doc, pages);
        if (targets.Count == 0)
            return 0;

        var font = Font(doc, hf.FontFamily, hf.Bold);
        int done = 0;
        // Counts only the pages actually targeted, so the first target gets StartNumber and
        // bates.Start whatever its index.
        int ordinal = 0;
        foreach (int i in targets)
        {
            var page = doc.Pages[i];
            var box = page.CropBox;
            var sb = new StringBuilder();
            Open(sb, hf.Argb, 1, null, null);
            string resource = PageEdits.AddFontResource(doc, page, font.Dictionary, "GarrobexStamp");

            var slots = new List<(string Template, StampPosition Where)>
            {
                (hf.TopLeft, StampPosition.TopLeft), (hf.TopCenter, StampPosition.TopCenter),
                (hf.TopRight, StampPosition.TopRight), (hf.BottomLeft, StampPosition.BottomLeft),
                (hf.BottomCenter, StampPosition.BottomCenter), (hf.BottomRight, StampPosition.BottomRight),
            };
            foreach (var (template, where) in slots)
            {
                if (string.IsNullOrWhiteSpace(template))
                    continue;
                string text = Fill(template, doc, i, hf.StartNumber + ordinal, doc.Pages.Count,
                    bates?.Format(bates.Start + ordinal));
                Text(sb, font, resource, text, hf.FontSize, box, where, hf.Margin);
            }
            Close(sb);
            ordinal++;

            if (sb.Length > Begin.Length + End.Length + 8)
            {
                PageEdits.AppendContent(doc, page, Encoding.Latin1.GetBytes(sb.ToString()));
                done++;
            }
        }
        font.Flush();
        return done;
    }

    /// <summary>Numbers the pages from <c>bates.Start</c>; returns the next free number.</summary>
    public static int Apply(PdfDocument doc, BatesNumbering bates, IReadOnlyList<int>? pages = null)
    {
        var targets = Targets(doc, pages);
        if (targets.Count == 0)
            return bates.Start;

        var font = Font(doc, bates.FontFamily, false);
        int number = bates.Start;
        foreach (int i in targets)
        {
            var page = doc.Pages[i];
            var sb = new StringBuilder();
            Open(sb, bates.Argb, 1, null, null);
            string resource = PageEdits.AddFontResource(doc, page, font.Dictionary, "GarrobexStamp");
            Text(sb, font, resource, bates.Format(number), bates.FontSize, page.CropBox, bates.Position, bates.Margin);
            Close(sb);
            PageEdits.AppendContent(doc, page, Encoding.Latin1.GetBytes(sb.ToString()));
            number++;
        }
        font.Flush();
        // With nothing targeted this is bates.Start unchanged; otherwise one past the last number
        // drawn.
        return number;
    }

    /// <summary>Takes the page's stamps back out, leaving everything else as it was; returns how many.</summary>
    public static int Remove(PdfDocument doc, IReadOnlyList<int>? pages = null)
    {
        int removed = 0;
        foreach (int i in Targets(doc, pages))
        {
            var page = doc.Pages[i];
            byte[] content;
            try { content = page.GetContentBytes(); }
            catch { continue; }

            // Latin-1 maps each byte to one char and back, so bytes outside the stamps come back
            // unchanged when re-encoded below.
            string text = Encoding.Latin1.GetString(content);
            if (!text.Contains(Begin, StringComparison.Ordinal))
                continue;

            // Cut out every marked block and its brackets; what is left is exactly what was there before.
            var sb = new StringBuilder(text.Length);
            int at = 0;
            int count = 0;
            while (true)
            {
                int start = text.IndexOf(Begin, at, StringComparison.Ordinal);
                if (start < 0)
                {
                    sb.Append(text, at, text.Length - at);
                    break;
                }
                // A Begin with no End after it leaves the rest of the stream as it is.
                int stop = text.IndexOf(End, start, StringComparison.Ordinal);
                if (stop < 0)
                {
                    sb.Append(text, at, text.Length - at);
                    break;
                }
                sb.Append(text, at, start - at);
                // Close always writes a newline after End, so one more char is skipped; Math.Min
                // guards a stream that ends right after End.
                at = Math.Min(text.Length, stop + End.Length + 1); // and the newline that followed it
                count++;
            }
            // Reached when Begin occurs only without a matching End, so the page is not rewritten.
            if (count == 0)
                continue;
            PageEdits.SetContent(doc, page, Encoding.Latin1.GetBytes(sb.ToString()));
            removed += count;
        }
        return removed;
    }

    /// <summary>True when the page carries a stamp this library wrote.</summary>
    public static bool HasStamps(PdfPage page)
    {
        try
        {
            return Encoding.Latin1.GetString(page.GetContentBytes()).Contains(Begin, StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    // ---- drawing ---------------------------------------------------------------------------------

    /// <summary>Text, rotated as one block about its own centre and then placed in the page box.</summary>
    /// <remarks>
    /// Rotating about the block's centre rather than its origin is what keeps a diagonal watermark
    /// centred on the page: the block is laid out around its own middle, turned, and only then carried
    /// to where it is meant to go, so a twisted word does not slide off the edge it started from.
    /// </remarks>
    private static string? TextStamp(PdfDocument doc, PdfPage page, Watermark mark, EmbeddedFont font)
    {
        var glyphs = new List<EncodedGlyph>();
        // Characters the font cannot encode are dropped; if none remain, the page is skipped.
        font.TryEncode(mark.Text!, glyphs, out _);
        if (glyphs.Count == 0)
            return null;

        var box = page.CropBox;
        double textUnits = glyphs.Sum(g => g.Width);
        // An explicit size wins. Otherwise the text spans ScalePercent of the box width, e.g.
        // width 612, 50%, 5 units of glyph width gives 612 * 50 / 100 / 5 = 61.2. The fallback 48
        // is used only when the glyphs have no width.
        double size = mark.FontSize > 0
            ? mark.FontSize
            : textUnits > 1e-6
                ? box.Width * Math.Clamp(mark.ScalePercent, 5, 200) / 100 / textUnits
                : 48;
        double width = textUnits * size;
        double height = (font.Ascent - font.Descent) * size;

        var (cx, cy) = Anchor(box, mark.Position, width, height, 36);

        double angle = mark.RotationDegrees * Math.PI / 180;
        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        double halfW = width / 2;
        // Height/2 plus Descent*size is (Ascent + Descent) / 2 * size, the distance from the
        // baseline up to the block's middle.
        double halfH = height / 2 + font.Descent * size;
        // Subtracts the rotated offset from origin to centre, so after Tm turns the run its middle
        // lands on (cx, cy).
        double x = cx - (halfW * cos - halfH * sin);
        double y = cy - (halfW * sin + halfH * cos);

        var sb = new StringBuilder();
        Open(sb, mark.Argb, mark.Opacity, doc, page);
        sb.Append("BT /").Append(PageEdits.AddFontResource(doc, page, font.Dictionary, "GarrobexStamp"))
          .Append(' ').Append(N(size)).Append(" Tf ");
        // Tm is [cos sin -sin cos x y], a counter-clockwise turn by the angle with the origin at
        // (x, y).
        sb.Append(N(cos)).Append(' ').Append(N(sin)).Append(' ').Append(N(-sin)).Append(' ').Append(N(cos))
          .Append(' ').Append(N(x)).Append(' ').Append(N(y)).Append(" Tm <");
        // Written as a hex string, so the glyph bytes need no escaping.
        foreach (var g in glyphs)
            foreach (byte b in g.Bytes)
                sb.Append(b.ToString("X2"));
        sb.Append("> Tj ET\n");
        Close(sb);
        return sb.ToString();
    }

    private static string? ImageStamp(PdfDocument doc, PdfPage page, Watermark mark)
    {
        var embedded = EmbedImage(doc, mark.Image!);
        if (embedded == null)
            return null;
        var (xobject, pixelWidth, pixelHeight) = embedded.Value;

        var box = page.CropBox;
        // Example: width 612 at 50% gives 306; a 1000 x 2000 pixel image is then 612 high, under
        // the 0.9 cap of 712.8 on a 792 page.
        double width = box.Width * Math.Clamp(mark.ScalePercent, 1, 200) / 100;
        double height = width * pixelHeight / Math.Max(1, pixelWidth);
        // An image taller than nine tenths of the page is scaled down to that height.
        if (height > box.Height * 0.9)
        {
            height = box.Height * 0.9;
            width = height * pixelWidth / Math.Max(1, pixelHeight);
        }

        var (cx, cy) = Anchor(box, mark.Position, width, height, 36);

        double angle = mark.RotationDegrees * Math.PI / 180;
        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        double w = width / 2, h = height / 2;
        string resource = PageEdits.AddResource(doc, page, "XObject", xobject, "GarrobexStampImg");

        var sb = new StringBuilder();
        Open(sb, mark.Argb, mark.Opacity, doc, page);
        // Carried to the centre, turned there, then the unit square is scaled to the stamp's size.
        sb.Append("1 0 0 1 ").Append(N(cx)).Append(' ').Append(N(cy)).Append(" cm ");
        sb.Append(N(cos)).Append(' ').Append(N(sin)).Append(' ').Append(N(-sin)).Append(' ').Append(N(cos))
          .Append(" 0 0 cm ");
        // An image paints the unit square; this maps it to -w..w by -h..h, centred on the origin,
        // before the turn and move above apply.
        sb.Append(N(width)).Append(" 0 0 ").Append(N(height)).Append(' ').Append(N(-w)).Append(' ')
          .Append(N(-h)).Append(" cm ");
        sb.Append('/').Append(resource).Append(" Do\n");
        Close(sb);
        return sb.ToString();
    }

    private static void Text(StringBuilder sb, EmbeddedFont font, string resource, string text, double size,
        PdfRectangle box, StampPosition position, double margin)
    {
        var glyphs = new List<EncodedGlyph>();
        font.TryEncode(text, glyphs, out _);
        if (glyphs.Count == 0)
            return;

        double width = glyphs.Sum(g => g.Width) * size;
        var (cx, cy) = Anchor(box, position, width, (font.Ascent - font.Descent) * size, margin);

        // Tm carries the line to its place; the run is drawn from there.
        double x = cx - width / 2;
        // Puts the line's vertical middle on cy: the baseline sits (Ascent + Descent) / 2 * size
        // below the anchor.
        double y = cy - (font.Ascent + font.Descent) / 2 * size;

        sb.Append("BT /").Append(resource).Append(' ').Append(N(size)).Append(" Tf 1 0 0 1 ")
          .Append(N(x)).Append(' ').Append(N(y)).Append(" Tm <");
        foreach (var g in glyphs)
            foreach (byte b in g.Bytes)
                sb.Append(b.ToString("X2"));
        sb.Append("> Tj ET\n");
    }

    /// <summary>The centre a box of the given width and height is placed at for a position within the page.</summary>
    private static (double X, double Y) Anchor(PdfRectangle box, StampPosition position, double width,
        double height, double margin)
    {
        // Each value is a centre, so a box of this size stays margin inside the edge; any position
        // not listed falls to the page centre.
        double left = box.Left + margin + width / 2;
        double right = box.Right - margin - width / 2;
        double centreX = (box.Left + box.Right) / 2;
        double top = box.Top - margin - height / 2;
        double bottom = box.Bottom + margin + height / 2;
        double centreY = (box.Bottom + box.Top) / 2;

        return position switch
        {
            StampPosition.TopLeft => (left, top),
            StampPosition.TopCenter => (centreX, top),
            StampPosition.TopRight => (right, top),
            StampPosition.BottomLeft => (left, bottom),
            StampPosition.BottomCenter => (centreX, bottom),
            StampPosition.BottomRight => (right, bottom),
            _ => (centreX, centreY),
        };
    }

    // ---- tokens ----------------------------------------------------------------------------------

    /// <summary>Replaces the placeholders a header, a footer, or a Bates template uses.</summary>
    internal static string Fill(string text, PdfDocument doc, int pageIndex, int pageNumber, int pageCount, string? bates)
    {
        // Read once per call, so <<date>> and <<time>> within one template agree.
        var now = DateTime.Now;
        var info = doc.Info;
        string title = info?.GetText((PdfName)"Title") ?? "";
        string file = doc.FilePath is { Length: > 0 } p ? Path.GetFileName(p) : "";

        // Matching ignores case. <<page>> cannot match inside <<pages>> because its closing >>
        // must follow "page" directly.
        return text
            .Replace("<<page>>", pageNumber.ToString(CultureInfo.CurrentCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("<<pages>>", pageCount.ToString(CultureInfo.CurrentCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("<<date>>", now.ToString("d MMMM yyyy", CultureInfo.CurrentCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("<<time>>", now.ToString("HH:mm", CultureInfo.CurrentCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("<<file>>", file, StringComparison.OrdinalIgnoreCase)
            .Replace("<<title>>", title, StringComparison.OrdinalIgnoreCase)
            .Replace("<<bates>>", bates ?? "", StringComparison.OrdinalIgnoreCase);
    }

    // ---- shared pieces ---------------------------------------------------------------------------

    private static List<int> Targets(PdfDocument doc, IReadOnlyList<int>? pages) =>
        (pages ?? Enumerable.Range(0, doc.Pages.Count))
            .Where(i => i >= 0 && i < doc.Pages.Count)
            .Distinct()
            .OrderBy(i => i)
            .ToList();

    private static EmbeddedFont Font(PdfDocument doc, string family, bool bold)
    {
        // Only the requested family honours bold; the fallbacks are looked up without it.
        var entry = SystemFonts.Find(family, bold ? ForceBold : 0, false)
            ?? SystemFonts.Find("Arial")
            ?? SystemFonts.Find("Segoe UI")
            ?? throw new PdfException("No system font is available to stamp with.");
        return EmbeddedFont.Create(doc, entry)
            ?? throw new PdfException($"The font {family} could not be embedded.");
    }

    /// <summary>Opens a stamp's graphics state, with its opacity and fill colour.</summary>
    private static void Open(StringBuilder sb, uint argb, double opacity, PdfDocument? doc = null, PdfPage? page = null)
    {
        // q and the Q in Close keep the colour, gs and cm changes from reaching content drawn
        // after the stamp.
        sb.Append(Begin).Append('\n').Append("q ");
        // Headers and Bates pass no doc or page, so they are always drawn opaque. ca sets fill
        // opacity and CA stroke opacity.
        if (opacity < 0.999 && doc != null && page != null)
        {
            var gs = new PdfDictionary(doc);
            gs.Set(PdfName.Type, "ExtGState");
            gs.Set((PdfName)"ca", Math.Clamp(opacity, 0, 1));
            gs.Set((PdfName)"CA", Math.Clamp(opacity, 0, 1));
            string resource = PageEdits.AddResource(doc, page, "ExtGState", doc.EnsureIndirect(gs), "GarrobexStampGs");
            sb.Append('/').Append(resource).Append(" gs ");
        }
        // The alpha byte is not used here. Example: 0xFF336699 gives 0.2 0.4 0.6 rg.
        sb.Append(N((argb >> 16 & 0xFF) / 255.0)).Append(' ')
          .Append(N((argb >> 8 & 0xFF) / 255.0)).Append(' ')
          .Append(N((argb & 0xFF) / 255.0)).Append(" rg\n");
    }

    /// <summary>
    /// The newline after End is the character Remove skips along with it.
    /// </summary>
    private static void Close(StringBuilder sb) => sb.Append("Q\n").Append(End).Append('\n');

    private static (PdfObject XObject, int Width, int Height)? EmbedImage(PdfDocument doc, byte[] data)
    {
        var image = ImageEmbedder.Embed(doc, data);
        return image == null ? null : (image.XObject, image.Width, image.Height);
    }

    private static string N(double value) => PdfNumber.FormatReal(value);
}
