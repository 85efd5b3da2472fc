using Garrobex.Pdf.Content;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Graphics;
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Rendering;

namespace Garrobex.Pdf.Redaction;

public static partial class Redactor
{
    /// <summary>How deep form XObjects inside form XObjects are followed.</summary>
    private const int MaxFormDepth = 12;

    /// <summary>
    /// The drawing half of a stream's rewrite. Walks <paramref name="ops"/> with the CTM
    /// (<c>q</c>, <c>Q</c>, <c>cm</c>) and, for the areas mapped into this stream's space:
    /// removes each painted path that lies inside an area (clipping paths stay); removes an
    /// image an area covers whole, and every inline image an area touches; erases the covered
    /// pixels of any other image under an area; and rewrites a form XObject that reaches
    /// into an area as a copy with its own content rewritten, drawn in place of the original
    /// so that other uses of the form keep it as it was.
    /// </summary>
    private static IEnumerable<Edit> GraphicsEdits(PdfDocument doc, RenderContext ctx, RedactionResult result,
        List<ContentOperation> ops, PdfDictionary? resources, IReadOnlyList<PdfRectangle> areas, Matrix toUser,
        Dictionary<PdfStream, List<Hit>> textByStream, HashSet<PdfStream> seen, RedactionOptions options, int depth)
    {
        var edits = new List<Edit>();
        // The boxes below are built in this stream's space, starting from the identity CTM, so the
        // areas are mapped into that same space first.
        var local = MapAreas(areas, toUser);
        var gs = new GState { Ctm = Matrix.Identity };
        var stack = new Stack<GState>();

        // The path under construction: where its first operator starts, its extent in this
        // stream's space, and whether it is used as a clip.
        var pathStart = -1;
        var clip = false;
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        void Point(ContentOperation op, double x, double y)
        {
            // The removal spans from the path's first point operator to its painting operator, so
            // the whole path construction goes with it.
            if (pathStart < 0) pathStart = op.Offset;
            var (px, py) = gs.Ctm.Transform(x, y);
            minX = Math.Min(minX, px); maxX = Math.Max(maxX, px);
            minY = Math.Min(minY, py); maxY = Math.Max(maxY, py);
        }

        foreach (var op in ops)
        {
            switch (op.Operator)
            {
                case "q":
                    stack.Push(gs.Clone());
                    break;
                case "Q":
                    // A Q with no matching q is ignored, not treated as an error.
                    if (stack.Count > 0) gs = stack.Pop();
                    break;
                case "cm":
                    // The new matrix goes before the current CTM, which is how cm concatenates in
                    // PDF.
                    gs.Ctm = new Matrix(op.Number(0), op.Number(1), op.Number(2), op.Number(3),
                        op.Number(4), op.Number(5)).Multiply(gs.Ctm);
                    break;

                case "m" or "l":
                    Point(op, op.Number(0), op.Number(1));
                    break;
                case "c":
                    Point(op, op.Number(0), op.Number(1));
                    Point(op, op.Number(2), op.Number(3));
                    Point(op, op.Number(4), op.Number(5));
                    break;
                case "v" or "y":
                    Point(op, op.Number(0), op.Number(1));
                    Point(op, op.Number(2), op.Number(3));
                    break;
                // All four corners go through the CTM, because a rotation or skew can move any
                // corner to the extreme.
                case "re":
                {
                    double x = op.Number(0), y = op.Number(1), w = op.Number(2), h = op.Number(3);
                    Point(op, x, y);
                    Point(op, x + w, y);
                    Point(op, x + w, y + h);
                    Point(op, x, y + h);
                    break;
                }
                case "W" or "W*":
                    clip = true;
                    break;
                case "S" or "s" or "f" or "F" or "f*" or "B" or "B*" or "b" or "b*" or "n":
                    // A Bezier curve stays within its control points, so a covered box means a
                    // covered path. Clipping paths and n paths are never removed.
                    if (pathStart >= 0 && op.Operator != "n" && !clip)
                    {
                        var box = new PdfRectangle(minX, minY, maxX, maxY);
                        if (local.Any(a => Covers(a, box)))
                        {
                            // A single space keeps the tokens on either side from running
                            // together.
                            edits.Add(new Edit(pathStart, op.EndOffset, " "));
                            result.PathsRemoved++;
                        }
                    }
                    // Reset after every painting operator, removed or not, so the next path starts
                    // a fresh extent.
                    pathStart = -1;
                    clip = false;
                    minX = minY = double.MaxValue;
                    maxX = maxY = double.MinValue;
                    break;

                case "BI":
                    // Inline images go when an area touches them at all, not only when it covers
                    // them.
                    if (ImageBox(gs.Ctm) is { } inline && local.Any(a => !a.Intersect(inline).IsEmpty))
                    {
                        edits.Add(new Edit(op.Offset, op.EndOffset, " "));
                        result.ImagesRemoved++;
                    }
                    break;

                case "Do":
                {
                    var name = op.Name(0);
                    var xobjects = resources?.GetDictionary((PdfName)"XObject");
                    // A name missing from the resources, or not naming a stream, is passed over.
                    if (name is null || xobjects?.Get(name) is not PdfStream xo)
                        break;
                    var subtype = xo.Dictionary.GetNameValue(PdfName.Subtype);
                    if (subtype == "Image")
                        ImageEdit(doc, ctx, result, op, xo, resources, gs.Ctm, local, edits);
                    else if (subtype == "Form")
                        FormEdit(doc, ctx, result, op, xo, xobjects, resources, areas, gs.Ctm.Multiply(toUser), local,
                            gs.Ctm, textByStream, seen, options, depth, edits);
                    break;
                }
            }
        }
        return edits;
    }

    /// <summary>
    /// An image XObject drawn under the CTM <paramref name="ctm"/>: removed when an area covers
    /// it whole or it cannot be decoded, otherwise erased where the areas lie over it.
    /// </summary>
    private static void ImageEdit(PdfDocument doc, RenderContext ctx, RedactionResult result, ContentOperation op,
        PdfStream image, PdfDictionary? resources, Matrix ctm, List<PdfRectangle> local, List<Edit> edits)
    {
        // An image with no box, or lying outside every area, is left as drawn.
        if (ImageBox(ctm) is not { } box || !local.Any(a => !a.Intersect(box).IsEmpty))
            return;
        if (!local.Any(a => Covers(a, box)))
        {
            if (ClearImageRegion(doc, ctx, image, ctm, local, result))
            {
                result.ImagesCleared++;
                return;
            }
            // Nothing of it lay under an area after all, unless it could not be read.
            if (ctx.GetImage(image, resources) is not null)
                return;
        }
        // Reached when an area covers the image whole, or when erasing changed nothing and the
        // image cannot be decoded.
        edits.Add(new Edit(op.Offset, op.EndOffset, " "));
        result.ImagesRemoved++;
    }

    /// <summary>
    /// A form XObject drawn at <paramref name="op"/>: when it has text to remove or its bounding
    /// box reaches into an area, its content is rewritten into a new form, which the
    /// <c>Do</c> draws instead under a new resource name.
    /// </summary>
    private static void FormEdit(PdfDocument doc, RenderContext ctx, RedactionResult result, ContentOperation op,
        PdfStream form, PdfDictionary xobjects, PdfDictionary? resources, IReadOnlyList<PdfRectangle> areas,
        Matrix ctmToUser, List<PdfRectangle> local, Matrix ctm, Dictionary<PdfStream, List<Hit>> textByStream,
        HashSet<PdfStream> seen, RedactionOptions options, int depth, List<Edit> edits)
    {
        var fm = form.Dictionary.GetArray((PdfName)"Matrix") is { Count: 6 } m
            ? new Matrix(m.GetNumber(0), m.GetNumber(1), m.GetNumber(2), m.GetNumber(3), m.GetNumber(4), m.GetNumber(5))
            : Matrix.Identity;
        var bbox = PdfRectangle.FromArray(form.Dictionary.GetArray((PdfName)"BBox"));
        // The form reaches an area when it holds text hits, has no usable BBox, or its BBox meets
        // an area once mapped. The matrix maps the unit square onto the BBox: [10 20 110 70] gives
        // (100, 0, 0, 50, 10, 20).
        var reaches = textByStream.ContainsKey(form) || bbox is not { } bb
            || ImageBox(new Matrix(bb.Width, 0, 0, bb.Height, bb.Left, bb.Bottom).Multiply(fm).Multiply(ctm)) is { } fb
               && local.Any(a => !a.Intersect(fb).IsEmpty);
        if (!reaches)
            return;
        // Checked only after the reach test, so forms needing no change raise no warning.
        if (depth >= MaxFormDepth)
        {
            result.Warn("Forms nested too deeply inside each other were left as they were. " +
                        "Check the result before sharing it.");
            return;
        }

        byte[] content;
        try { content = form.GetDecodedData(doc.Diagnostics); }
        catch (Exception ex)
        {
            result.Warn("A form's content could not be read (" + ex.Message + "), so it was left alone.");
            return;
        }
        // A form without its own Resources uses those of the stream drawing it.
        var formResources = form.Dictionary.GetDictionary(PdfName.Resources) ?? resources;
        // Form space reaches user space through the form Matrix, then the CTM, then this stream's
        // toUser.
        var rewritten = RewriteStream(doc, ctx, result, content, formResources, areas, fm.Multiply(ctmToUser),
            textByStream, form, seen, options, depth + 1);
        seen.Add(form);
        // The same array back means nothing was rewritten, and the original Do stays.
        if (ReferenceEquals(rewritten, content))
            return;

        // A new object with a cloned dictionary, so the original form and every other Do of it
        // keep the old content.
        var copy = new PdfStream(form.Dictionary.Clone(), ReadOnlyMemory<byte>.Empty);
        copy.SetData(rewritten);
        // The first free name among RdFm1, RdFm2, and so on: with RdFm1 and RdFm2 taken, the copy
        // becomes RdFm3.
        var n = 1;
        while (xobjects.ContainsKey(PdfName.Get("RdFm" + n))) n++;
        var newName = "RdFm" + n;
        xobjects.Set(PdfName.Get(newName), doc.AddObject(copy));
        // The XObject dictionary was changed in place, so it is marked to be written out.
        doc.MarkDirty(xobjects);
        edits.Add(new Edit(op.Offset, op.EndOffset, " /" + newName + " Do"));
        result.FormsRewritten++;
    }

    /// <summary>Whether <paramref name="area"/> holds all of <paramref name="box"/>.</summary>
    private static bool Covers(PdfRectangle area, PdfRectangle box) =>
        box.Left >= area.Left - 1e-6 && box.Right <= area.Right + 1e-6 &&
        box.Bottom >= area.Bottom - 1e-6 && box.Top <= area.Top + 1e-6;
}
