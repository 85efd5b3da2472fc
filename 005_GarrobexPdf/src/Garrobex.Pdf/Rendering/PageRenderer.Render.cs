using Garrobex.Pdf.Document;
using Garrobex.Pdf.Graphics;
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Rendering;

public static partial class PageRenderer
{
    /// <summary>
    /// Renders a page at <paramref name="scale"/> (1.0 = 1pt for 1px) with the caches, time budget, extra rotation
    /// and device region of <paramref name="context"/>: the background, the page content, then the annotations.
    /// </summary>
    public static Bitmap Render(PdfPage page, double scale, RenderContext context)
    {
        var options = context.Options;
        context.StartClock();
        var baseCtm = BaseMatrix(page, scale, out int width, out int height, options.ExtraRotation);
        if (options.DeviceRegion is { } region)
        {
            // Only the requested part of the device raster is drawn.
            baseCtm *= Matrix.Translation(-region.x0, -region.y0);
            width = Math.Max(1, region.w);
            height = Math.Max(1, region.h);
        }
        var bitmap = new Bitmap(width, height);
        bitmap.Clear(ColorUtil.Premultiply(options.Background));
        var canvas = new Canvas(bitmap);

        byte[] content;
        try { content = page.GetContentBytes(); }
        catch (Exception e)
        {
            context.Diagnostics.Error($"Page {page.Index + 1}: content unreadable: {e.Message}");
            content = Array.Empty<byte>();
        }
        new ContentRenderer(context, canvas).RenderPageContent(content, page.Resources, in baseCtm);
        if (options.DrawAnnotations)
            DrawAnnotations(page, in baseCtm, context, canvas);
        return bitmap;
    }

    /// <summary>
    /// The page → device matrix: the CropBox scaled by <paramref name="scale"/>, turned clockwise by /Rotate plus
    /// <paramref name="extraRotation"/>, with y pointing down and the top-left corner of the result at (0, 0).
    /// </summary>
    public static Matrix BaseMatrix(PdfPage page, double scale, out int width, out int height, int extraRotation = 0)
    {
        var box = page.CropBox;
        double bw = box.Width * scale, bh = box.Height * scale;
        int rotation = ((page.Rotate + extraRotation) % 360 + 360) % 360 / 90 * 90;

        // Page space → unrotated device space (y down).
        var m = Matrix.Translation(-box.Left, -box.Bottom) * Matrix.Scaling(scale, -scale) * Matrix.Translation(0, bh);
        m *= rotation switch
        {
            90 => new Matrix(0, 1, -1, 0, bh, 0),
            180 => new Matrix(-1, 0, 0, -1, bw, bh),
            270 => new Matrix(0, -1, 1, 0, 0, bw),
            _ => Matrix.Identity,
        };
        bool sideways = rotation is 90 or 270;
        width = Pixels(sideways ? bh : bw);
        height = Pixels(sideways ? bw : bh);
        return m;

        static int Pixels(double v) => Math.Max(1, (int)Math.Ceiling(v - 1e-6));
    }

    /// <summary>
    /// Draws one annotation's normal appearance (/AP /N, picked by /AS when it holds states) so that its BBox,
    /// transformed by its /Matrix, fills /Rect (§12.5.5). Hidden and NoView annotations are skipped.
    /// </summary>
    private static void DrawAnnotation(PdfDictionary annot, in Matrix baseCtm, RenderContext ctx, Canvas canvas, PdfPage page)
    {
        const int Hidden = 1 << 1, NoView = 1 << 5;
        if ((annot.GetInt("F") & (Hidden | NoView)) != 0) return;
        if (ctx.Options.RespectOptionalContent && annot.ContainsKey("OC") &&
            !ctx.OptionalContent.IsVisible(annot.GetRaw("OC"))) return;

        var normal = annot.GetDictionary("AP")?.Get(PdfName.N);
        var form = normal as PdfStream;
        if (normal is PdfDictionary states && annot.GetName("AS") is { } state)
            form = states.GetStream(state);
        if (form is null) return;

        if (PdfRectangle.FromArray(annot.GetArray("Rect")) is not { } rect) return;
        if (PdfRectangle.FromArray(form.Dictionary.GetArray("BBox")) is not { } bbox) return;
        var formMatrix = Matrix.FromArray(form.Dictionary.GetArray("Matrix")) ?? Matrix.Identity;
        var box = formMatrix.TransformBounds(bbox);
        double sx = box.Width > 0 ? rect.Width / box.Width : 1;
        double sy = box.Height > 0 ? rect.Height / box.Height : 1;
        var toRect = Matrix.Translation(-box.Left, -box.Bottom) * Matrix.Scaling(sx, sy) *
                     Matrix.Translation(rect.Left, rect.Bottom);
        new ContentRenderer(ctx, canvas).RenderForm(form, toRect * baseCtm, page.Resources);
    }
}
