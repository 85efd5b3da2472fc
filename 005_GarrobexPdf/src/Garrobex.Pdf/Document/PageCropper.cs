using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Rendering;

namespace Garrobex.Pdf.Document;

/// <summary>
/// Sets and resets the crop box of pages (§14.11.2): what a reader shows and prints of the
/// sheet. Nothing on the page is removed, so widening the crop brings it back.
/// </summary>
public static class PageCropper
{
    /// <summary>Sets each page's crop box to the box <paramref name="box"/> gives for its index; an empty box leaves the page alone.</summary>
    /// <returns>How many pages' crop box changed.</returns>
    private static int Crop(PdfDocument doc, IEnumerable<int> pages, Func<int, PdfRectangle> box)
    {
        var list = doc.Pages;
        var count = 0;
        // Duplicate indices are applied once, and out-of-range ones are ignored.
        foreach (var i in pages.Distinct())
        {
            if (i < 0 || i >= list.Count)
                continue;
            var b = box(i);
            // Boxes equal to the current crop are not written, so the count covers real changes
            // only.
            if (b.IsEmpty || b == list[i].CropBox)
                continue;
            list[i].Dictionary.Set(PdfName.CropBox, b.ToArray());
            MarkDirty(doc, list[i]);
            count++;
        }
        doc.InvalidatePages();
        return count;
    }

    /// <summary>
    /// Trims the given margins, in points, off each page's visible area, the margins named as
    /// the page is shown (after its rotation). Pages the margins would leave nothing of are skipped.
    /// </summary>
    /// <returns>How many pages were cropped.</returns>
    public static int Crop(PdfDocument doc, IEnumerable<int> pages, double left, double bottom, double right, double top) =>
        Crop(doc, pages, i =>
        {
            // With Rotate 90, the margin asked for on top comes off the page's own left edge.
            var page = doc.Pages[i];
            // The page's own edges that are shown left, bottom, right and top.
            var (l, b, r, t) = page.Rotate switch
            {
                90 => (top, left, bottom, right),
                180 => (right, top, left, bottom),
                270 => (bottom, right, top, left),
                _ => (left, bottom, right, top),
            };
            var c = page.CropBox;
            // Margins come off the current crop box, so repeated calls trim further each time.
            return new PdfRectangle(c.Left + l, c.Bottom + b, c.Right - r, c.Top - t);
        });

    /// <summary>
    /// Crops each page to what is drawn on it, plus <paramref name="margin"/> points on every side.
    /// Pages with nothing drawn, or whose drawing already fills their visible area, are left alone.
    /// </summary>
    /// <returns>How many pages were cropped.</returns>
    public static int CropToContent(PdfDocument doc, IEnumerable<int> pages, double margin) =>
        Crop(doc, pages, i =>
        {
            var page = doc.Pages[i];
            // Drawn on a transparent background, every pixel with some alpha has something on it.
            var bm = PageRenderer.Render(page, 1, new RenderOptions { Background = 0, DrawAnnotations = false });
            // Starting from an inverted box lets the first inked pixel set all four bounds.
            int x0 = bm.Width, y0 = bm.Height, x1 = -1, y1 = -1;
            for (var y = 0; y < bm.Height; y++)
                for (var x = 0; x < bm.Width; x++)
                    if (bm.Pixels[y * bm.Width + x] >> 24 != 0)
                    {
                        x0 = Math.Min(x0, x); x1 = Math.Max(x1, x);
                        y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
                    }
            // Returning the current crop box makes Crop skip the page as unchanged.
            if (x1 < 0)
                return page.CropBox;
            var toPage = PageRenderer.BaseMatrix(page, 1, out _, out _).Invert();
            var (ax, ay) = toPage.Transform(x0, y0);
            // Adding 1 takes the far edge of the last pixel, so a single inked pixel still spans
            // one point at scale 1.
            var (bx, by) = toPage.Transform(x1 + 1, y1 + 1);
            // Rotation can flip or swap the axes, so the corners are normalised.
            var drawn = PdfRectangle.Normalised(ax, ay, bx, by);
            // Clipping to the current crop box means content outside it never widens the crop.
            return new PdfRectangle(drawn.Left - margin, drawn.Bottom - margin, drawn.Right + margin, drawn.Top + margin)
                .Intersect(page.CropBox);
        });

    /// <summary>Shows the whole sheet again: each cropped page's crop box becomes its media box.</summary>
    /// <returns>How many pages were cropped before.</returns>
    public static int Reset(PdfDocument doc, IEnumerable<int> pages)
    {
        var list = doc.Pages;
        var count = 0;
        foreach (var i in pages.Distinct())
        {
            // A page whose crop already equals its media box is not counted.
            if (i < 0 || i >= list.Count || list[i].CropBox == list[i].MediaBox)
                continue;
            var page = list[i];
            page.Dictionary.Remove(PdfName.CropBox);
            // A crop box inherited from the page tree would still apply.
            for (var node = page.Dictionary.GetDictionary(PdfName.Parent); node is not null; node = node.GetDictionary(PdfName.Parent))
                if (node.ContainsKey(PdfName.CropBox))
                {
                    // Writing the media box explicitly overrides the inherited crop box.
                    page.Dictionary.Set(PdfName.CropBox, page.MediaBox.ToArray());
                    break;
                }
            MarkDirty(doc, page);
            count++;
        }
        doc.InvalidatePages();
        return count;
    }

    private static void MarkDirty(PdfDocument doc, PdfPage page)
    {
        // A page dictionary that cannot be marked directly is marked through its object number
        // instead.
        if (!doc.MarkDirty(page.Dictionary) && page.Reference is { } r)
            doc.MarkDirty(r.Number);
    }
}
