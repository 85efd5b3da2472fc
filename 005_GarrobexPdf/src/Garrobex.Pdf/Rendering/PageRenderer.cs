using Garrobex.Pdf.Color;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Fonts;
using Garrobex.Pdf.Graphics;
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Rendering;

public static partial class PageRenderer
{
    /// <summary>Render page with given scale (1.0 = 1pt for 1px).</summary>
    public static Bitmap Render(PdfPage page, double scale, RenderOptions? options = null)
        => Render(page, scale, new RenderContext(page.Document, options));

    /// <summary>Device pixel dimensions (after rotation). Used for pre-allocating pixel buffers.</summary>
    public static (int width, int height) DeviceSize(PdfPage page, double scale, int extraRotation = 0)
    {
        // Only the device size is wanted here; the base matrix is discarded.
        BaseMatrix(page, scale, out int w, out int h, extraRotation);
        return (w, h);
    }

    /// <summary>Draws the page's annotations after the content. An error in one annotation is logged as a warning and the rest continue.</summary>
    private static void DrawAnnotations(PdfPage page, in Matrix baseCtm, RenderContext context, Canvas canvas)
    {
        var annots = page.Annotations;
        if (annots is null) return;
        // A malformed PDF can claim a huge count; scan at most 5,000 annotations.
        for (int i = 0; i < annots.Count && i < 5000; i++)
        {
            // Checked before each annotation, so a timeout or cancellation leaves the annotations
            // already drawn in place.
            if (context.OutOfTime) return;
            PdfDictionary? ann;
            // An entry that cannot be fetched is skipped without a warning, unlike a failure while
            // drawing.
            try { ann = annots.GetDictionary(i); }
            catch { continue; }
            if (ann is null) continue;
            try { DrawAnnotation(ann, baseCtm, context, canvas, page); }
            catch (Exception e) { context.Diagnostics.Warn($"Annotation {i} failed: {e.Message}"); }
        }
    }
}
