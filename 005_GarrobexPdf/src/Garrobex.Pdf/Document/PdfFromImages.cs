using Garrobex.Pdf.Images;
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Document;

/// <summary>One-page-per-picture PDF construction (§8.7). The source picture is embedded once
/// (as <c>Im0</c>); each source pixel spans 72/DPI points, so sharpness is preserved. This
/// takes raw PNG/BMP/JPEG bytes and never throws on a bad file: unreadable entries are
/// skipped and reported, and only zero-page results throw.</summary>
public sealed class ImportOptions
{
    public double Dpi { get; init; } = 300;
    public PageFit Fit { get; init; } = PageFit.AutoScreen;
    /// <summary>Border in points around pictures on fixed sizes (ignored for AutoScreen).</summary>
    public double Margin { get; init; } = 18;
    /// <summary>On fixed page sizes, turn a portrait page to landscape for a landscape picture
    /// so the picture keeps its orientation.</summary>
    public bool AutoRotate { get; init; } = true;
}

public static class PdfFromImages
{
    /// <summary>Build a document with one page per picture, in the given order. Unreadable
    /// pictures are skipped and their names listed in <paramref name="skipped"/>; throws
    /// <see cref="PdfException"/> when nothing was readable.</summary>
    public static PdfDocument Build(IEnumerable<(string Name, byte[] Data)> pictures,
        ImportOptions? options, out List<string> skipped)
    {
        options ??= new ImportOptions();
        skipped = [];
        var doc = PdfDocument.CreateNew();
        // The first page's size is recorded here after rotation. PageFit.FirstPicture reuses it
        // for every later page.
        double defaultW = 0, defaultH = 0;
        foreach (var (name, data) in pictures)
        {
            var dims = MeasureImage(data);
            // Measuring comes first, so a picture with an unreadable header is skipped before
            // anything is added to the document.
            if (dims is not (var wpx, var hpx)) { skipped.Add(name); continue; }

            var embedded = ImageEmbedder.Embed(doc, data);
            if (embedded is null) { skipped.Add(name); continue; }

            // A non-positive DPI would give zero, infinite or negative sizes, so 300 is used
            // instead.
            double dpi = options.Dpi > 0 ? options.Dpi : 300;
            // Example: 2480 px at 300 DPI is 2480 * 72 / 300 = 595.2 pt.
            double imgW = wpx * 72.0 / dpi, imgH = hpx * 72.0 / dpi;

            double pageW, pageH;
            switch (options.Fit)
            {
                case PageFit.A4: pageW = 595.28; pageH = 841.89; break;
                case PageFit.Letter: pageW = 612; pageH = 792; break;
                // For the first picture defaultW is still 0, so it falls to the default branch and
                // the page takes the picture's own size.
                case PageFit.FirstPicture when defaultW > 0: pageW = defaultW; pageH = defaultH; break;
                default: pageW = imgW; pageH = imgH; break;
            }
            // AutoScreen is excluded because there the page already matches the picture.
            if (options.AutoRotate && options.Fit != PageFit.AutoScreen
                && imgW > imgH && pageW < pageH) (pageW, pageH) = (pageH, pageW);
            if (defaultW <= 0) (defaultW, defaultH) = (pageW, pageH);

            int pageIndex = doc.Pages.Count;
            PageOperations.InsertBlankPage(doc, pageIndex, pageW, pageH);
            var page = doc.Pages[pageIndex];

            double m = options.Fit == PageFit.AutoScreen ? 0 : Math.Max(0, options.Margin);
            // Max(1, …) keeps the available area positive when the margins exceed the page.
            double aw = Math.Max(1, pageW - m * 2), ah = Math.Max(1, pageH - m * 2);
            double scale = Math.Min(aw / Math.Max(1, imgW), ah / Math.Max(1, imgH));
            // AutoScreen draws at 1:1. The page equals the picture, so no fit scaling is applied.
            if (options.Fit == PageFit.AutoScreen) scale = 1.0;
            double w = imgW * scale, h = imgH * scale;
            double x = (pageW - w) / 2, y = (pageH - h) / 2;

            // Each page gets its own XObject dictionary, so the fixed name Im0 does not clash
            // between pages.
            string imgName = PageEditsAddImage(doc, page, embedded.XObject);
            var content = new System.Text.StringBuilder();
            // The cm matrix [w 0 0 h x y] maps the image's unit square onto a w×h box at (x, y),
            // centred on the page.
            content.Append("q ").Append(PdfNumber.FormatReal(w)).Append(" 0 0 ")
                   .Append(PdfNumber.FormatReal(h)).Append(' ')
                   .Append(PdfNumber.FormatReal(x)).Append(' ')
                   .Append(PdfNumber.FormatReal(y)).Append(" cm /").Append(imgName)
                   .Append(" Do Q\n");
            page.Dictionary.Set(PdfName.Contents, doc.AddObject(new PdfStream(
                System.Text.Encoding.Latin1.GetBytes(content.ToString()), doc)));
            doc.MarkDirty(page.Dictionary);
        }
        if (doc.Pages.Count == 0) throw new PdfException("None of those files could be read as a picture.");
        return doc;
    }

    /// <summary>Build straight from file paths (read bytes, natural-sorted by the caller).
    /// Files that can't be read are skipped and reported.</summary>
    public static PdfDocument Build(IEnumerable<string> paths, ImportOptions? options, out List<string> skipped)
    {
        var pics = new List<(string Name, byte[] Data)>();
        var readFailed = new List<string>();
        foreach (string p in paths)
        {
            try { pics.Add((Path.GetFileName(p), File.ReadAllBytes(p))); }
            catch { readFailed.Add(Path.GetFileName(p)); }
        }
        var doc = Build(pics, options, out skipped);
        // Read failures are appended after decode failures, so skipped is not in input order.
        skipped.AddRange(readFailed);
        return doc;
    }

    // ----- internals ----------------------------------------------------------------

    /// <summary>Register an XObject in a page's /Resources and return its resource name.
    /// If the page's resources are inherited, a fresh dictionary is set on the page.</summary>
    private static string PageEditsAddImage(PdfDocument doc, PdfPage page, PdfObject xobject)
    {
        var res = page.Resources;
        // Resources that did not come from the page's own entry are inherited or newly made.
        // Setting a fresh dictionary on the page leaves the inherited one unmodified.
        if (!ReferenceEquals(page.Dictionary.Get(PdfName.Resources), res))
        {
            res = new PdfDictionary(doc);
            page.Dictionary.Set(PdfName.Resources, res);
        }
        var xobjects = res.GetDictionary("XObject");
        if (xobjects is null) { xobjects = new PdfDictionary(doc); res.Set("XObject", xobjects); }
        // Any existing Im0 entry on this page is overwritten.
        xobjects.Set("Im0", xobject);
        return "Im0";
    }

    /// <summary>Pixel size from a picture's header without a full decode: PNG IHDR, JPEG SOF,
    /// BMP header — in that order.</summary>
    public static (int W, int H)? MeasureImage(byte[] data)
    {
        // Eight bytes covers the PNG signature and the two-byte JPEG check below.
        if (data.Length < 8) return null;
        if (PngReader.IsPng(data))
        {
            if (data.Length < 24) return null;
            // PNG: IHDR width at 16..19, height at 20..23 (big-endian). No decode needed.
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return w > 0 && h > 0 ? (w, h) : null;
        }
        if (data[0] == 0xFF && data[1] == 0xD8)
        {
            var info = JpegDecoder.ReadInfo(data);
            // A JPEG whose info can't be read falls through to the BMP reader.
            if (info is { } ji && ji.Item1 > 0) return (ji.Item1, ji.Item2);
        }
        return BmpReader.Measure(data);
    }
}
