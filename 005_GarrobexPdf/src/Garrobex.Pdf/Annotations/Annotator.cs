/*
 * Builds PDF annotations (text markup, notes, ink, image stamps, shapes, lines and free text) and
 * also lists, removes and edits existing ones. Each Add method follows the same path.
 * NewAnnotation fills in the keys they share, the method adds its own keys and builds a
 * content-stream string with the small operator helpers, SetAppearance wraps that string in a form
 * XObject under /AP /N, and Attach adds the dictionary as an indirect object to the page's /Annots
 * array. Edits reach the saver through doc.MarkDirty, and when that returns false the page is
 * marked through PageEdits.MarkPageDirty instead. Dates are written by PdfDate and read back by
 * ParseDate.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Editing;
using Garrobex.Pdf.Images;
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Annotations;

/// <summary>
/// Writes annotations into a document the way an editor expects, so they open and print the same
/// everywhere: appearance streams are on every annotation, the page's <c>/Annots</c> array is
/// created or extended, and every change is recorded on the copy-on-write path.
/// </summary>
public static class Annotator
{
    /// <summary>
    /// Default stroke width in points for ink, shapes and lines; it also feeds the padding that
    /// sizes each of those annotations' Rect.
    /// </summary>
    private const double DefaultBorderWidth = 2;

    // --- Markup -----------------------------------------------------------------------

    /// <summary>
    /// Highlights (or underlines, strikes out, or squiggles) text.
    /// </summary>
    public static PdfDictionary AddTextMarkup(PdfDocument doc, PdfPage page, AnnotationKind kind, IReadOnlyList<TextQuad> quads, AnnotationColor color, string? author = null, string? contents = null, double opacity = 1)
    {
        // Union reads quads[0], so an empty list must be rejected here, before anything is
        // created.
        if (quads.Count == 0) throw new ArgumentException("Text markup needs at least one quad.", nameof(quads));
        // Only the four markup kinds map to a subtype; any other kind throws before any object
        // exists, so nothing is added to the document.
        var subtype = kind switch
        {
            AnnotationKind.Highlight => "Highlight",
            AnnotationKind.Underline => "Underline",
            AnnotationKind.StrikeOut => "StrikeOut",
            AnnotationKind.Squiggly => "Squiggly",
            _ => throw new ArgumentException("Not a text markup kind: " + kind, nameof(kind)),
        };
        // The Rect is the union of all quad bounds grown by 1 pt on each side, e.g. a box of
        // 100,700 to 200,712 becomes 99,699 to 201,713.
        var box = Union(quads);
        var annot = NewAnnotation(doc, page, subtype, Inflate(box, 1), color, author, contents, opacity);
        var points = new PdfArray(doc);
        // Eight numbers go in per quad, so n quads give a /QuadPoints array of 8n entries.
        foreach (var q in quads)
        {
            // Reading order per the spec: top-left, top-right, bottom-left, bottom-right.
            points.Add(q.X1); points.Add(q.Y1); points.Add(q.X2); points.Add(q.Y2);
            points.Add(q.X3); points.Add(q.Y3); points.Add(q.X4); points.Add(q.Y4);
        }
        annot.Set(PdfName.Get("QuadPoints"), points);

        // The BBox equals the Rect and no /Matrix is set, so the form maps onto the page unscaled
        // and the content below can use page coordinates directly.
        var ap = Inflate(box, 1);
        var content = new StringBuilder();
        // The name GSm in this content must match the ExtGState key set further down, or the
        // multiply blend is not found.
        if (kind == AnnotationKind.Highlight)
        {
            // Multiply over the text reads as a real marker without hiding what it covers.
            content.Append("/GSm gs ").Append(Rgb(color, fill: true));
            foreach (var q in quads) Append(content, Re(q.Bounds)).Append(" f\n");
        }
        else
        {
            content.Append(Rgb(color, fill: false));
            foreach (var q in quads)
            {
                var r = q.Bounds;
                // Stroke width is 6% of the quad height with a 0.6 pt floor: a 12 pt quad gets
                // 0.72, and an 8 pt quad gets 0.6 instead of 0.48.
                var w = Math.Max(0.6, r.Height * 0.06);
                content.Append(N(w)).Append(" w ");
                switch (kind)
                {
                    case AnnotationKind.Underline:
                        // The underline sits one stroke width above the bottom edge, so the whole
                        // stroke stays inside the quad.
                        Line(content, r.Left, r.Bottom + w, r.Right, r.Bottom + w);
                        break;
                    case AnnotationKind.StrikeOut:
                        // The strike line sits 42% of the height above the bottom: for a 12 pt
                        // quad at 700 it is drawn at 705.04.
                        var y = r.Bottom + r.Height * 0.42;
                        Line(content, r.Left, y, r.Right, y);
                        break;
                    default: // squiggly: a little zigzag along the baseline
                        // Amplitude is 9% of the height, at least 1, and each zigzag step is twice
                        // that. For a 12 pt quad: amp 1.08, step 2.16, with vertices alternating
                        // between bottom+2.16 and bottom+1.08. The loop stops before r.Right, so
                        // the last vertex can fall up to one step short of the edge.
                        var amp = Math.Max(1, r.Height * 0.09);
                        var step = amp * 2;
                        var baseY = r.Bottom + amp;
                        content.Append(N(r.Left)).Append(' ').Append(N(baseY)).Append(" m ");
                        var up = true;
                        for (double x = r.Left + step; x < r.Right; x += step)
                        {
                            content.Append(N(x)).Append(' ').Append(N(up ? baseY + amp : baseY)).Append(" l ");
                            up = !up;
                        }
                        content.Append("S\n");
                        break;
                }
            }
        }
        // A resources dictionary is always passed, empty for the non-highlight kinds, because
        // SetAppearance writes it unconditionally.
        var resources = new PdfDictionary(doc);
        if (kind == AnnotationKind.Highlight)
        {
            // The state sets a multiply blend mode with fill alpha 1; the annotation's overall
            // opacity comes from /CA, set in NewAnnotation.
            var gs = new PdfDictionary(doc);
            gs.Set(PdfName.Type, "ExtGState");
            gs.Set(PdfName.Get("BM"), PdfName.Get("Multiply"));
            gs.Set(PdfName.Get("ca"), 1);
            var states = new PdfDictionary(doc);
            states.Set(PdfName.Get("GSm"), gs);
            resources.Set(PdfName.Get("ExtGState"), states);
        }
        // Only highlights ask for a transparency group, the one kind here that draws with a blend
        // mode.
        SetAppearance(doc, annot, ap, content.ToString(), resources, transparencyGroup: kind == AnnotationKind.Highlight);
        // Attach runs last, so the annotation is complete before the page array refers to it.
        return Attach(doc, page, annot);
    }

    /// <summary>A sticky-note annotation: a small balloon that expands to show its text.</summary>
    public static PdfDictionary AddNote(PdfDocument doc, PdfPage page, double x, double y, AnnotationColor color, string contents, string? author = null)
    {
        // A 20 by 20 box whose top-left corner is (x, y): x=100, y=500 gives 100,480 to 120,500.
        var rect = new PdfRectangle(x, y - 20, x + 20, y);
        var annot = NewAnnotation(doc, page, "Text", rect, color, author, contents, 1);
        annot.Set(PdfName.Get("Name"), "Comment");
        // /Open false keeps the note's popup closed at first.
        annot.Set(PdfName.Get("Open"), false);
        var c = new StringBuilder();
        // The balloon is filled with the chosen colour and outlined in black at 0.7 pt; B fills
        // and strokes the same path.
        c.Append(Rgb(color, fill: true)).Append("0 0 0 RG 0.7 w\n");
        // The balloon path stays within 1..19.5 on both axes, inside the 0..20 BBox set below.
        Append(c, "1 5.5 m 1 3 3 1 5.5 1 c 14.5 1 l 17 1 19 3 19 5.5 c 19 12 l 19 14.5 17 16.5 14.5 16.5 c ");
        Append(c, "8 16.5 l 4 19.5 l 5 16.5 l 4 16.4 1 14.5 1 12 c h B\n");
        // Lines of text inside the balloon, so the icon reads as a comment.
        c.Append("1 1 1 RG 1.1 w\n");
        Line(c, 5, 12.5, 15, 12.5);
        Line(c, 5, 9.2, 15, 9.2);
        Line(c, 5, 5.9, 11, 5.9);
        // Unlike the markup BBox, this one starts at the origin, and the viewer maps it onto the
        // 20 pt Rect.
        SetAppearance(doc, annot, new PdfRectangle(0, 0, 20, 20), c.ToString(), new PdfDictionary(doc));
        return Attach(doc, page, annot);
    }

    // --- Drawing ------------------------------------------------------------------------

    /// <summary>Freehand ink: one or more strokes, each a list of points, in page space.</summary>
    public static PdfDictionary AddInk(PdfDocument doc, PdfPage page, IReadOnlyList<IReadOnlyList<(double X, double Y)>> strokes, AnnotationColor color, double width = DefaultBorderWidth, string? author = null, string? contents = null, double opacity = 1)
    {
        // All strokes are flattened only to find the bounds. Empty strokes add no points, and if
        // every stroke is empty the call throws.
        var all = strokes.SelectMany(s => s).ToList();
        if (all.Count == 0) throw new ArgumentException("Ink needs at least one point.", nameof(strokes));
        // The padding is the width plus 1, so round caps at the extreme points fit. Points (10,10)
        // and (50,30) at width 2 give a Rect of 7,7 to 53,33.
        var pad = width + 1;
        var rect = new PdfRectangle(all.Min(p => p.X) - pad, all.Min(p => p.Y) - pad, all.Max(p => p.X) + pad, all.Max(p => p.Y) + pad);
        var annot = NewAnnotation(doc, page, "Ink", rect, color, author, contents, opacity);
        var list = new PdfArray(doc);
        // /InkList keeps one array per stroke, writing an empty stroke as an empty array, while
        // the appearance below skips such strokes.
        foreach (var stroke in strokes)
        {
            var pts = new PdfArray(doc);
            foreach (var (x, y) in stroke) { pts.Add(x); pts.Add(y); }
            list.Add(pts);
        }
        annot.Set(PdfName.Get("InkList"), list);
        annot.Set(PdfName.Get("BS"), BorderStyle(doc, width));
        var content = new StringBuilder();
        // 1 J and 1 j select round caps and round joins.
        content.Append(Rgb(color, fill: false)).Append(N(width)).Append(" w 1 J 1 j\n");
        foreach (var stroke in strokes)
        {
            if (stroke.Count == 0) continue;
            content.Append(N(stroke[0].X)).Append(' ').Append(N(stroke[0].Y)).Append(" m ");
            // A one-point stroke is drawn as a zero-length segment; with round caps it shows as a
            // dot as wide as the stroke.
            if (stroke.Count == 1) content.Append(N(stroke[0].X)).Append(' ').Append(N(stroke[0].Y)).Append(" l ");
            else for (var i = 1; i < stroke.Count; i++) content.Append(N(stroke[i].X)).Append(' ').Append(N(stroke[i].Y)).Append(" l ");
            content.Append("S\n");
        }
        // As with markup, the BBox equals the Rect, so the points are written in page coordinates.
        SetAppearance(doc, annot, rect, content.ToString(), new PdfDictionary(doc), transparencyGroup: opacity < 1);
        return Attach(doc, page, annot);
    }

    /// <summary>Stamps a PNG or JPEG onto the page — a signature, a seal, a logo.</summary>
    public static PdfDictionary AddImageStamp(PdfDocument doc, PdfPage page, PdfRectangle rect, byte[] image, string? name = null, string? author = null, double opacity = 1)
    {
        // The size is checked before the image is embedded.
        if (rect.Width <= 0 || rect.Height <= 0) throw new ArgumentException("A stamp needs a positive size.", nameof(rect));
        // Embed returns null for bytes it cannot read as PNG or JPEG, and that becomes a
        // PdfException.
        var embedded = ImageEmbedder.Embed(doc, image)
            ?? throw new PdfException("That picture is not a PNG or a JPEG we can read.");
        // A stamp has no colour choice, so /C is black, and its contents are written as an empty
        // string.
        var annot = NewAnnotation(doc, page, "Stamp", rect, AnnotationColor.Black, author, null, opacity);
        annot.Set(PdfName.Get("Name"), PdfName.Get("#Garrobex"));
        // /Subj is set only when the name has some non-whitespace text.
        if (!string.IsNullOrWhiteSpace(name)) annot.SetText(PdfName.Get("Subj"), name);
        var resources = new PdfDictionary(doc);
        var xobjects = new PdfDictionary(doc);
        xobjects.Set(PdfName.Get("Im0"), embedded.XObject);
        resources.Set(PdfName.Get("XObject"), xobjects);
        // An image XObject paints into the unit square, so cm scales it to the full BBox: a 200 by
        // 80 Rect gives "q 200 0 0 80 0 0 cm /Im0 Do Q".
        var ap = new PdfRectangle(0, 0, rect.Width, rect.Height);
        var content = $"q {N(rect.Width)} 0 0 {N(rect.Height)} 0 0 cm /Im0 Do Q\n";
        // A group is requested when the picture has its own transparency or the stamp is
        // translucent.
        SetAppearance(doc, annot, ap, content, resources, transparencyGroup: embedded.HasTransparency || opacity < 1);
        return Attach(doc, page, annot);
    }

    /// <summary>A rectangle or an ellipse, with an optional fill.</summary>
    public static PdfDictionary AddShape(PdfDocument doc, PdfPage page, AnnotationKind kind, PdfRectangle rect, AnnotationColor stroke, AnnotationColor? fill = null, double width = DefaultBorderWidth, string? author = null, string? contents = null, double opacity = 1)
    {
        var subtype = kind switch
        {
            AnnotationKind.Square => "Square",
            AnnotationKind.Circle => "Circle",
            _ => throw new ArgumentException("Not a shape kind: " + kind, nameof(kind)),
        };
        // The stroke is drawn inside the rectangle; the reported bounds grow by the stroke width.
        var drawn = Inflate(Normalize(rect), width);
        var annot = NewAnnotation(doc, page, subtype, drawn, stroke, author, contents, opacity);
        annot.Set(PdfName.Get("BS"), BorderStyle(doc, width));
        // /IC, the interior colour, is written only when a fill is given.
        if (fill is { } f) annot.Set(PdfName.Get("IC"), f.ToArray(doc));
        // The path is inset by half the width, so the centred stroke's outer edge lands on the
        // caller's rectangle. For 100,100 to 200,150 at width 2, drawn is 98,98 to 202,152 and
        // inner is 101,101 to 199,149.
        var inner = Inflate(Normalize(rect), -width / 2);
        var content = new StringBuilder();
        content.Append(Rgb(stroke, false));
        if (fill is { } fc) content.Append(Rgb(fc, true));
        content.Append(N(width)).Append(" w\n");
        if (kind == AnnotationKind.Square) Append(content, Re(inner));
        else Ellipse(content, inner);
        // S only strokes the path; B fills and then strokes it, using the rg colour set above.
        content.Append(fill is null ? " S\n" : " B\n");
        SetAppearance(doc, annot, drawn, content.ToString(), new PdfDictionary(doc), transparencyGroup: opacity < 1);
        return Attach(doc, page, annot);
    }

    /// <summary>A straight line, optionally with an arrowhead at the end.</summary>
    public static PdfDictionary AddLine(PdfDocument doc, PdfPage page, double x1, double y1, double x2, double y2, AnnotationColor color, double width = DefaultBorderWidth, bool arrow = false, string? author = null, string? contents = null, double opacity = 1)
    {
        // The head length is four times the width, at least 6. At width 2 with an arrow, head is 8
        // and pad is 12.
        var head = arrow ? Math.Max(6, width * 4) : 0;
        var pad = width + head + 2;
        var rect = new PdfRectangle(Math.Min(x1, x2) - pad, Math.Min(y1, y2) - pad, Math.Max(x1, x2) + pad, Math.Max(y1, y2) + pad);
        var annot = NewAnnotation(doc, page, "Line", rect, color, author, contents, opacity);
        var l = new PdfArray(doc); l.Add(x1); l.Add(y1); l.Add(x2); l.Add(y2);
        annot.Set(PdfName.Get("L"), l);
        annot.Set(PdfName.Get("BS"), BorderStyle(doc, width));
        if (arrow)
        {
            // /LE asks viewers that rebuild the appearance for nothing at the start and an open
            // arrow at the end.
            var le = new PdfArray(doc);
            le.Add(PdfName.Get("None")); le.Add(PdfName.Get("OpenArrow"));
            annot.Set(PdfName.Get("LE"), le);
        }
        var content = new StringBuilder();
        // Both stroke and fill colours are set: the shaft is stroked and the head is filled.
        content.Append(Rgb(color, false)).Append(Rgb(color, true)).Append(N(width)).Append(" w 1 J 1 j\n");
        // Direction of the shaft, to put the head on; a zero-length line just gets a round dot.
        var dx = x2 - x1; var dy = y2 - y1;
        var length = Math.Sqrt(dx * dx + dy * dy);
        // Forcing a unit +x direction avoids dividing by zero below.
        if (length < 1e-6) { dx = 1; dy = 0; length = 1; }
        var ux = dx / length; var uy = dy / length;
        // The shaft stops 80% of the head length short of the end, so its round cap sits under the
        // triangle. For (0,0) to (100,0) at width 2, the shaft ends at 93.6.
        var tipX = arrow ? x2 - ux * head * 0.8 : x2;
        var tipY = arrow ? y2 - uy * head * 0.8 : y2;
        Line(content, x1, y1, tipX, tipY);
        if (arrow)
        {
            // A filled triangle reads far better at small sizes than a bare stroked V.
            var bx = x2 - ux * head; var by = y2 - uy * head;
            var px = -uy; var py = ux;
            var half = head * 0.42;
            content.Append(N(x2)).Append(' ').Append(N(y2)).Append(" m ")
                   .Append(N(bx + px * half)).Append(' ').Append(N(by + py * half)).Append(" l ")
                   .Append(N(bx - px * half)).Append(' ').Append(N(by - py * half)).Append(" l h f\n");
        }
        SetAppearance(doc, annot, rect, content.ToString(), new PdfDictionary(doc), transparencyGroup: opacity < 1);
        return Attach(doc, page, annot);
    }

    /// <summary>Text placed directly on the page.</summary>
    public static PdfDictionary AddFreeText(PdfDocument doc, PdfPage page, PdfRectangle rect, string text, double fontSize = 11, AnnotationColor? color = null, AnnotationColor? background = null, string? author = null, string fontName = "Helvetica")
    {
        // A free-text box with no colour at all prints oddly, so it defaults to black.
        var stroke = color ?? AnnotationColor.Black;
        // Normalized once, so the Rect, the BBox size and the wrap width all agree.
        rect = Normalize(rect);
        var annot = NewAnnotation(doc, page, "FreeText", rect, stroke, author, text, 1);
        // /DA records colour and size under the resource name Helv, for viewers that rebuild the
        // appearance.
        annot.Set(PdfName.Get("DA"), new PdfString($"{N(stroke.R)} {N(stroke.G)} {N(stroke.B)} rg /Helv {N(fontSize)} Tf"));
        // /Q 0 means left-justified text.
        annot.Set(PdfName.Get("Q"), 0);
        // For free text /C is the background. Without one, the /C that NewAnnotation set from the
        // text colour is removed.
        if (background is { } bg) annot.Set(PdfName.Get("C"), bg.ToArray(doc));
        else annot.Remove(PdfName.Get("C"));

        // The appearance uses a standard Type1 font with single-byte WinAnsi encoding; characters
        // it cannot show are written as '?'.
        var font = new PdfDictionary(doc);
        font.Set(PdfName.Type, "Font");
        font.Set(PdfName.Subtype, "Type1");
        font.Set(PdfName.Get("BaseFont"), fontName);
        font.Set(PdfName.Get("Encoding"), "WinAnsiEncoding");
        var fonts = new PdfDictionary(doc);
        // Whatever fontName is, it is filed under the key Helv, the name both /DA and the content
        // stream use.
        fonts.Set(PdfName.Get("Helv"), doc.EnsureIndirect(font));
        var resources = new PdfDictionary(doc);
        resources.Set(PdfName.Get("Font"), fonts);

        // Leading is 1.18 times the font size: 11 pt gives 12.98.
        var lineHeight = fontSize * 1.18;
        // The wrap width leaves a 3 pt margin on each side, with a floor of 1.
        var lines = WrapText(text, Math.Max(1, rect.Width - 6), fontSize);
        var content = new StringBuilder();
        if (background is { } bg2)
        {
            content.Append(Rgb(bg2, fill: true));
            // The background covers the whole BBox and is painted before the text, so it sits
            // underneath.
            Append(content, Re(new PdfRectangle(0, 0, rect.Width, rect.Height))).Append(" f\n");
        }
        content.Append("BT /Helv ").Append(N(fontSize)).Append(" Tf ").Append(Rgb(stroke, fill: true)).Append(N(lineHeight)).Append(" TL\n");
        // The first baseline is 2 pt below the top minus 0.85 of the font size. With a box 40 high
        // at 11 pt that is 28.65, and Td puts it at x=3.
        var y = rect.Height - 2 - fontSize * 0.85;
        content.Append(N(3)).Append(' ').Append(N(y)).Append(" Td\n");
        for (var i = 0; i < lines.Count; i++)
        {
            // T* moves down by the TL leading set above. Lines that run past the bottom are still
            // written, but the BBox clips them.
            if (i > 0) content.Append("T*\n");
            content.Append('(').Append(EscapeString(lines[i])).Append(") Tj\n");
        }
        content.Append("ET\n");
        // The BBox starts at the origin, so the text positions above are relative to the box, not
        // the page.
        SetAppearance(doc, annot, new PdfRectangle(0, 0, rect.Width, rect.Height), content.ToString(), resources);
        return Attach(doc, page, annot);
    }

    // --- Listing and removing --------------------------------------------------------

    /// <summary>All the annotations on a page.</summary>
    public static IReadOnlyList<AnnotationInfo> List(PdfPage page, int pageIndex)
    {
        // With no /Annots the result is an empty list, not null.
        var result = new List<AnnotationInfo>();
        var annots = page.Annotations;
        if (annots is null) return result;
        for (var i = 0; i < annots.Count; i++)
        {
            PdfDictionary? d;
            // An entry that throws or does not resolve to a dictionary is skipped, but Index stays
            // its position in the array, so the indices can have gaps.
            try { d = annots.GetDictionary(i); } catch { continue; }
            if (d is null) continue;
            // A missing /Subtype becomes "", which KindOf maps to Other.
            var subtype = d.GetNameValue(PdfName.Subtype) ?? "";
            result.Add(new AnnotationInfo
            {
                Dictionary = d,
                PageIndex = pageIndex,
                Index = i,
                Subtype = subtype,
                Kind = KindOf(subtype),
                Rect = PdfRectangle.FromArray(d.GetArray(PdfName.Get("Rect"))) ?? new PdfRectangle(0, 0, 0, 0),
                Color = AnnotationColor.FromArray(d.GetArray(PdfName.Get("C"))),
                Author = d.GetText(PdfName.Get("T")) ?? "",
                Contents = d.GetText(PdfName.Get("Contents")) ?? "",
                Created = ParseDate(d.GetText(PdfName.Get("CreationDate"))),
                Modified = ParseDate(d.GetText(PdfName.Get("M"))),
                IsMarkup = subtype is "Highlight" or "Underline" or "StrikeOut" or "Squiggly" or "FreeText"
                    or "PolyLine" or "Text" or "Line" or "Ink" or "Square" or "Circle" or "Polygon" or "Stamp" or "Caret" or "FileAttachment",
            });
        }
        return result;
    }

    /// <summary>Every annotation in the document, in page order.</summary>
    public static IReadOnlyList<AnnotationInfo> ListAll(PdfDocument doc)
    {
        var result = new List<AnnotationInfo>();
        // Page indices are zero-based, from this loop.
        for (var i = 0; i < doc.PageCount; i++)
            result.AddRange(List(doc.Pages[i], i));
        return result;
    }

    /// <summary>Removes an annotation by the dictionary <see cref="List"/> handed back.</summary>
    public static bool Remove(PdfDocument doc, PdfPage page, PdfDictionary annot)
    {
        var annots = page.Annotations;
        if (annots is null) return false;
        for (var i = 0; i < annots.Count; i++)
        {
            // The match is by object identity, so the caller must pass the very instance that List
            // returned. Only the first match is removed.
            if (!ReferenceEquals(annots.GetDictionary(i), annot)) continue;
            annots.RemoveAt(i);
            MarkAnnotsDirty(doc, page, annots);
            return true;
        }
        return false;
    }

    /// <summary>Replaces the note text of an annotation.</summary>
    public static void SetContents(PdfDocument doc, PdfPage page, PdfDictionary annot, string contents, string? author = null)
    {
        annot.SetText(PdfName.Get("Contents"), contents);
        if (!string.IsNullOrWhiteSpace(author)) annot.SetText(PdfName.Get("T"), author);
        // Every edit updates /M to the current local time.
        annot.Set(PdfName.Get("M"), new PdfString(PdfDate(DateTimeOffset.Now)));
        // When the annotation cannot be marked dirty by itself, its page is marked instead.
        if (!doc.MarkDirty(annot)) PageEdits.MarkPageDirty(doc, page);
    }

    // --- Plumbing ---------------------------------------------------------------------

    private static PdfDictionary NewAnnotation(PdfDocument doc, PdfPage page, string subtype, PdfRectangle rect, AnnotationColor color, string? author, string? contents, double opacity)
    {
        var a = new PdfDictionary(doc);
        a.Set(PdfName.Type, "Annot");
        a.Set(PdfName.Subtype, subtype);
        a.Set(PdfName.Get("Rect"), Rect(doc, rect));
        a.Set(PdfName.Get("C"), color.ToArray(doc));
        // /F 4 sets the Print flag, so the annotation also appears when printed.
        a.Set(PdfName.Get("F"), 4);
        // /NM is a per-annotation unique name made from the first 16 of a new GUID's 32 hex
        // digits.
        a.Set(PdfName.Get("NM"), new PdfString("VPP-" + Guid.NewGuid().ToString("N")[..16]));
        // One timestamp serves both /CreationDate and /M, so a new annotation shows no
        // modification.
        var now = PdfDate(DateTimeOffset.Now);
        a.Set(PdfName.Get("CreationDate"), new PdfString(now));
        a.Set(PdfName.Get("M"), new PdfString(now));
        if (!string.IsNullOrWhiteSpace(author)) a.SetText(PdfName.Get("T"), author!);
        // /Contents is always written, as an empty string when none is given.
        a.SetText(PdfName.Get("Contents"), contents ?? "");
        // /CA is written only below 1, and the clamp turns a negative opacity into 0.
        if (opacity < 1) a.Set(PdfName.Get("CA"), Math.Clamp(opacity, 0, 1));
        // /P is a back-pointer: omitting it is legal, and a dangling one is worse than none.
        if (page.Reference is { } pageRef) a.Set(PdfName.Get("P"), pageRef);
        return a;
    }

    private static PdfDictionary Attach(PdfDocument doc, PdfPage page, PdfDictionary annot)
    {
        // The array may be an indirect object of its own: adding to it must dirty that object, or the
        // new annotation lives in an array the saver copies out byte-for-byte.
        var annots = page.Annotations;
        // When the page has no array yet, one is created directly in the page dictionary.
        if (annots is null)
        {
            annots = new PdfArray(doc);
            page.Dictionary.Set(PdfName.Annots, annots);
        }
        // The array holds an indirect reference, but the dictionary itself is returned, and that
        // is what Remove and SetContents take.
        annots.Add(doc.AddObject(annot));
        MarkAnnotsDirty(doc, page, annots);
        return annot;
    }

    private static void MarkAnnotsDirty(PdfDocument doc, PdfPage page, PdfArray annots)
    {
        // When the array cannot be marked on its own, the page is marked instead.
        if (!doc.MarkDirty(annots)) PageEdits.MarkPageDirty(doc, page);
        // When the page's /Annots entry is not this very array object, the page is rewritten too.
        if (!ReferenceEquals(page.Dictionary.Get(PdfName.Annots), annots)) PageEdits.MarkPageDirty(doc, page);
    }

    /// <summary>
    /// An appearance stream: a form XObject with the given BBox, stored as the annotation's
    /// normal appearance.
    /// </summary>
    private static void SetAppearance(PdfDocument doc, PdfDictionary annot, PdfRectangle bbox, string content, PdfDictionary resources, bool transparencyGroup = false)
    {
        // Latin-1 writes one byte per character, so the content, whose characters EscapeString
        // keeps at or below 0xFF, is stored byte for byte.
        var n = new PdfStream(Encoding.Latin1.GetBytes(content), doc);
        n.Dictionary.Set(PdfName.Type, "XObject");
        n.Dictionary.Set(PdfName.Subtype, "Form");
        n.Dictionary.Set(PdfName.Get("FormType"), 1);
        n.Dictionary.Set(PdfName.Get("BBox"), Rect(doc, bbox));
        n.Dictionary.Set(PdfName.Get("Resources"), resources);
        if (transparencyGroup)
        {
            // Highlights and translucent ink must blend against what is under them, not a white slab.
            var group = new PdfDictionary(doc);
            group.Set(PdfName.Get("S"), PdfName.Get("Transparency"));
            group.Set(PdfName.Get("CS"), PdfName.Get("DeviceRGB"));
            // /I false and /K false make the group non-isolated and non-knockout, so its content
            // composites against the page beneath.
            group.Set(PdfName.Get("I"), false);
            group.Set(PdfName.Get("K"), false);
            n.Dictionary.Set(PdfName.Get("Group"), group);
        }
        // The normal appearance stream is an indirect object, as the spec expects.
        var ap = new PdfDictionary(doc);
        // /AP holds only the normal (/N) appearance: no rollover or down state is written.
        ap.Set(PdfName.Get("N"), doc.AddObject(n));
        annot.Set(PdfName.Get("AP"), ap);
    }

    private static PdfDictionary BorderStyle(PdfDocument doc, double width)
    {
        var bs = new PdfDictionary(doc);
        // /S /S selects the solid border style, with /W as its width.
        bs.Set(PdfName.Type, PdfName.Get("Border"));
        bs.Set(PdfName.Get("W"), width);
        bs.Set(PdfName.Get("S"), PdfName.Get("S"));
        return bs;
    }

    private static PdfArray Rect(PdfDocument doc, PdfRectangle r)
    {
        var a = new PdfArray(doc);
        // The array order is left, bottom, right, top, as PDF rectangles expect.
        a.Add(r.Left); a.Add(r.Bottom); a.Add(r.Right); a.Add(r.Top);
        return a;
    }

    /// <summary>
    /// Swaps corners as needed, so left is at most right and bottom is at most top.
    /// </summary>
    private static PdfRectangle Normalize(PdfRectangle r) => new(
        Math.Min(r.Left, r.Right), Math.Min(r.Bottom, r.Top), Math.Max(r.Left, r.Right), Math.Max(r.Bottom, r.Top));

    /// <summary>
    /// A negative amount shrinks the rectangle; shrinking by more than half its size turns it
    /// inside out.
    /// </summary>
    private static PdfRectangle Inflate(PdfRectangle r, double by) => new(r.Left - by, r.Bottom - by, r.Right + by, r.Top + by);

    /// <summary>
    /// The caller must pass at least one quad, because this reads quads[0] unchecked.
    /// </summary>
    private static PdfRectangle Union(IReadOnlyList<TextQuad> quads)
    {
        var r = quads[0].Bounds;
        for (var i = 1; i < quads.Count; i++)
        {
            var b = quads[i].Bounds;
            r = new PdfRectangle(Math.Min(r.Left, b.Left), Math.Min(r.Bottom, b.Bottom), Math.Max(r.Right, b.Right), Math.Max(r.Top, b.Top));
        }
        return r;
    }

    /// <summary>
    /// Subtypes not listed here, including some that List counts as markup such as Polygon or
    /// Caret, map to Other.
    /// </summary>
    private static AnnotationKind KindOf(string subtype) => subtype switch
    {
        "Highlight" => AnnotationKind.Highlight,
        "Underline" => AnnotationKind.Underline,
        "StrikeOut" => AnnotationKind.StrikeOut,
        "Squiggly" => AnnotationKind.Squiggly,
        "Text" => AnnotationKind.Note,
        "FreeText" => AnnotationKind.FreeText,
        "Ink" => AnnotationKind.Ink,
        "Square" => AnnotationKind.Square,
        "Circle" => AnnotationKind.Circle,
        "Line" => AnnotationKind.Line,
        "Stamp" => AnnotationKind.Stamp,
        _ => AnnotationKind.Other,
    };

    /// <summary>
    /// Up to four decimals, trailing zeros dropped, always with '.' as the separator: 2.0 gives "2"
    /// and 1.23456 gives "1.2346".
    /// </summary>
    private static string N(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
    private static StringBuilder Append(StringBuilder sb, string s) => sb.Append(s);

    /// <summary>
    /// Emits x, y, width and height for the re operator, not the two corners.
    /// </summary>
    private static string Re(PdfRectangle r) => $"{N(r.Left)} {N(r.Bottom)} {N(r.Width)} {N(r.Height)} re";

    /// <summary>
    /// The trailing space lets the next operator be appended directly.
    /// </summary>
    private static string Rgb(AnnotationColor c, bool fill) => $"{N(c.R)} {N(c.G)} {N(c.B)} {(fill ? "rg" : "RG")} ";

    /// <summary>
    /// Each call strokes its own segment, with the width and colour in force at that point.
    /// </summary>
    private static void Line(StringBuilder sb, double x1, double y1, double x2, double y2) =>
        sb.Append(N(x1)).Append(' ').Append(N(y1)).Append(" m ").Append(N(x2)).Append(' ').Append(N(y2)).Append(" l S\n");

    /// <summary>An ellipse from four Béziers — there is no native ellipse operator.</summary>
    private static void Ellipse(StringBuilder sb, PdfRectangle r)
    {
        var cx = (r.Left + r.Right) / 2;
        var cy = (r.Bottom + r.Top) / 2;
        var rx = r.Width / 2;
        var ry = r.Height / 2;
        const double k = 0.5523; // the standard control-point fraction for a circular quarter arc
        var ox = rx * k;
        var oy = ry * k;
        // The path starts at the leftmost point and runs through four arcs: up to the top, to the
        // right, down to the bottom, and back. It is closed with h but not painted, so the caller
        // appends S or B.
        sb.Append(N(cx - rx)).Append(' ').Append(N(cy)).Append(" m ");
        sb.Append(N(cx - rx)).Append(' ').Append(N(cy + oy)).Append(' ').Append(N(cx - ox)).Append(' ').Append(N(cy + ry)).Append(' ').Append(N(cx)).Append(' ').Append(N(cy + ry)).Append(" c ");
        sb.Append(N(cx + ox)).Append(' ').Append(N(cy + ry)).Append(' ').Append(N(cx + rx)).Append(' ').Append(N(cy + oy)).Append(' ').Append(N(cx + rx)).Append(' ').Append(N(cy)).Append(" c ");
        sb.Append(N(cx + rx)).Append(' ').Append(N(cy - oy)).Append(' ').Append(N(cx + ox)).Append(' ').Append(N(cy - ry)).Append(' ').Append(N(cx)).Append(' ').Append(N(cy - ry)).Append(" c ");
        sb.Append(N(cx - ox)).Append(' ').Append(N(cy - ry)).Append(' ').Append(N(cx - rx)).Append(' ').Append(N(cy - oy)).Append(' ').Append(N(cx - rx)).Append(' ').Append(N(cy)).Append(" c h");
    }

    /// <summary>Escapes a literal string for a single-byte font: control characters and anything beyond one byte become '?'.</summary>
    private static string EscapeString(string s)
    {
        var sb = new StringBuilder(s.Length + 8);
        foreach (var ch in s)
        {
            switch (ch)
            {
                // Parentheses and backslash would end or alter a PDF literal string, so they are
                // escaped.
                case '(' or ')' or '\\':
                    sb.Append('\\').Append(ch);
                    break;
                // WrapText has already split the lines, so any stray line breaks become spaces.
                case '\r' or '\n':
                    sb.Append(' ');
                    break;
                default:
                    // Characters 0x80 to 0xFF pass through as single bytes, so é stays é, while
                    // control characters and anything above 0xFF, such as €, become '?'.
                    sb.Append(ch < 0x20 || ch > 0xFF ? '?' : ch);
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>A greedy fit of <paramref name="text"/> to <paramref name="width"/> points at <paramref name="fontSize"/>.</summary>
    private static List<string> WrapText(string text, double width, double fontSize)
    {
        var lines = new List<string>();
        // Helvetica averaged over the lowercase run — close enough that the box is filled, not overdrawn.
        var avg = fontSize * 0.5;
        // This is a character count per line, not a width: a 200 pt box at 11 pt gives a wrap
        // width of 194, an average glyph of 5.5 and 35 characters.
        var perLine = Math.Max(1, (int)(width / Math.Max(0.01, avg)));
        foreach (var paragraph in text.Replace("\r\n", "\n").Split('\n'))
        {
            // Blank paragraphs become empty lines, so blank lines in the text are kept.
            if (paragraph.Length == 0) { lines.Add(""); continue; }
            var words = paragraph.Split(' ');
            var current = new StringBuilder();
            foreach (var word in words)
            {
                // A line is emitted when the next word, plus its space, would pass the limit; a
                // first word always starts the line.
                if (current.Length > 0 && current.Length + 1 + word.Length > perLine)
                {
                    lines.Add(current.ToString());
                    current.Clear();
                }
                if (current.Length > 0) current.Append(' ');
                // A word longer than a whole line is cut to perLine characters and the rest is
                // dropped. Runs of spaces give empty words, which show up as extra spaces.
                current.Append(word.Length > perLine ? word[..Math.Min(word.Length, perLine)] : word);
            }
            lines.Add(current.ToString());
        }
        return lines;
    }

    /// <summary>The PDF date format: <c>D:YYYYMMDDHHmmSS±HH'mm'</c>.</summary>
    public static string PdfDate(DateTimeOffset t)
    {
        // The sign is read before Duration makes the offset positive: -05:30 is written as
        // -05'30'.
        var o = t.Offset;
        var sign = o < TimeSpan.Zero ? '-' : '+';
        o = o.Duration();
        return string.Create(CultureInfo.InvariantCulture, $"D:{t:yyyyMMddHHmmss}{sign}{o.Hours:00}'{o.Minutes:00}'");
    }

    /// <summary>Parses a PDF (or ISO) date loosely; null when there is nothing usable in it.</summary>
    public static DateTimeOffset? ParseDate(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        // The D: prefix is optional, so bare digit strings such as ISO-style stamps without
        // separators also parse.
        if (s.StartsWith("D:", StringComparison.Ordinal)) s = s[2..];
        // Only the leading run of digits is used; the timezone is read from what follows it.
        var digits = new string(s.TakeWhile(char.IsDigit).ToArray());
        // Eight digits are required, so the year, month and day are always read; the hour, minute
        // and second default to 0 when missing.
        if (digits.Length < 8) return null;
        // Day, hour, minute and second are clamped to their ranges, and a day of 31 in a 30-day
        // month becomes 30. A year of 0000 or an offset beyond what DateTimeOffset allows still
        // throws, and the catch returns null.
        try
        {
            var year = int.Parse(digits[..4], CultureInfo.InvariantCulture);
            var month = digits.Length >= 6 ? int.Parse(digits[4..6], CultureInfo.InvariantCulture) : 1;
            var day = digits.Length >= 8 ? int.Parse(digits[6..8], CultureInfo.InvariantCulture) : 1;
            var hour = digits.Length >= 10 ? int.Parse(digits[8..10], CultureInfo.InvariantCulture) : 0;
            var minute = digits.Length >= 12 ? int.Parse(digits[10..12], CultureInfo.InvariantCulture) : 0;
            var second = digits.Length >= 14 ? int.Parse(digits[12..14], CultureInfo.InvariantCulture) : 0;
            month = Math.Clamp(month, 1, 12);
            var offset = TimeSpan.Zero;
            // Accepts +HH, +HH'mm or +HH'mm' right after the digits. A trailing Z or nothing at
            // all leaves a zero offset.
            var tz = Regex.Match(s[digits.Length..], @"^([+-])(\d{2})'?(\d{2})?");
            if (tz.Success)
            {
                offset = new TimeSpan(int.Parse(tz.Groups[2].Value, CultureInfo.InvariantCulture), tz.Groups[3].Success ? int.Parse(tz.Groups[3].Value, CultureInfo.InvariantCulture) : 0, 0);
                if (tz.Groups[1].Value == "-") offset = -offset;
            }
            return new DateTimeOffset(year, month, Math.Clamp(day, 1, DateTime.DaysInMonth(year, month)), Math.Clamp(hour, 0, 23), Math.Clamp(minute, 0, 59), Math.Clamp(second, 0, 59), offset);
        }
        catch { return null; }
    }
}
