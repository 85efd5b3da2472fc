/*
 * Finds places on a page that look fillable and returns them as suggested form fields, without
 * changing the document. The page content runs through the renderer with painting turned off, and
 * two collectors gather rectangles and glyphs. Drawn shapes become checkbox, box or ruled-line
 * candidates, and text lines add underscore runs and "Label:" gaps. Candidates are then filtered
 * by confidence against existing widgets and each other, ordered top-to-bottom and left-to-right,
 * and given names that are unique against the form's existing field names.
 */
using System.Text;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Graphics;
using Garrobex.Pdf.Rendering;
using Garrobex.Pdf.Text;

namespace Garrobex.Pdf.Forms;

/// <summary>
/// Heuristic detection of fillable-looking regions on a page — bordered
/// rectangles, ruled lines, underscore runs and labelled boxes — that do
/// not already carry form fields. Produces candidates only; nothing is
/// written to the document.
/// </summary>
public static class FormAutoDetector
{
    public static List<FieldCandidate> Detect(PdfPage page, RenderContext? context = null, AcroForm? existing = null)
    {
        context ??= new RenderContext(page.Document, new RenderOptions { DrawAnnotations = false });

        // Collect stroked/filled rectangles and line segments from the content
        // stream without rasterising anything.
        var shapes = new ShapeCollector();
        var text = new TextCollector();
        // The 1×1 bitmap is only a placeholder target; with PaintingDisabled set the renderer just
        // reports rectangles and glyphs to the two sinks.
        var renderer = new ContentRenderer(context, new Canvas(new Bitmap(1, 1)))
        {
            PaintingDisabled = true,
            ShapeSink = shapes,
            TextSink = text,
        };
        byte[] content;
        // Content that cannot be read is treated as empty, so no shapes or text are collected and
        // the method returns an empty list.
        try { content = page.GetContentBytes(); }
        catch { content = Array.Empty<byte>(); }
        renderer.RenderPageContent(content, page.Resources, Matrix.Identity);

        var pageText = TextExtractor.Assemble(text.Glyphs);
        var crop = page.CropBox;

        var occupied = new List<PdfRectangle>();
        if (existing != null) occupied.AddRange(existing.WidgetsOnPage(page.Index).Select(w => w.Rect));

        var raw = new List<FieldCandidate>();
        // Each line height is floored at 6 before averaging, e.g. heights 4 and 10 give (6+10)/2 =
        // 8; a page with no text uses 12.
        double bodyHeight = pageText.Lines.Count > 0
            ? pageText.Lines.Average(l => Math.Max(6, l.Box.Height)) : 12;

        // 1. Axis-aligned rectangles the page itself draws.
        foreach (var (r, filled, stroked, lw) in shapes.Shapes)
        {
            // A shape is considered only when its centre lies inside the crop box.
            if (!crop.Contains((r.Left + r.Right) / 2, (r.Bottom + r.Top) / 2)) continue;

            // Square, checkbox-sized
            if (Math.Abs(r.Width - r.Height) <= Math.Max(1.5, r.Width * 0.20) && r.Width >= 6 && r.Width <= 20
                && (stroked || (filled && lw >= 0)))
            {
                // skip filled squares with nothing painted inside them, and squares that hold text
                if (filled && !stroked && !IsHollow(r, shapes.Shapes)) continue;
                if (TextInside(pageText, r).Length > 0) continue;
                // With preferRight, a label line to the right of the box is favoured over one to
                // its left, as is usual for checkboxes.
                var label = NearestLabel(pageText, r, preferRight: true);
                raw.Add(new FieldCandidate { Type = FieldType.CheckBox, Rect = r, SuggestedName = Name(label, "Check"), Label = label, Confidence = 0.8, Source = "square" });
                continue;
            }

            // Wider boxes — text fields a tad larger than the text they hold
            if (r.Width >= 30 && r.Width <= crop.Width * 0.95 && r.Height >= 10 && r.Height <= 80
                && (stroked || (filled && IsLightFill(r, shapes.Shapes))))
            {
                if (!stroked) continue;
                var inside = TextInside(pageText, r);
                // A box holding up to two characters, or only placeholder text such as
                // underscores, dots or "yyyy", still counts as empty.
                if (inside.Length > 2 && !LooksLikePlaceholder(inside)) continue; // already filled with content
                var label = NearestLabel(pageText, r, preferRight: false);
                raw.Add(new FieldCandidate { Type = FieldType.Text, Rect = r, SuggestedName = Name(label, "Text"), Label = label,
                    Confidence = 0.75, Source = "box" });
                continue;
            }

            // Single horizontal stroke much wider than it is tall: a ruled line
            if (r.Height <= 2.5 && r.Width >= 40)
            {
                // The band of 1.3 body heights above the rule is checked; text there means the
                // rule underlines existing text and is not a blank.
                var above = new PdfRectangle(r.Left, r.Top, r.Right, r.Top + bodyHeight * 1.3);
                if (TextInside(pageText, above).Trim().Length > 0) continue;
                var label = NearestLabel(pageText, above, preferRight: false);
                // The field sits on the rule and is 1.4 body heights tall, slightly more than the
                // band searched for text.
                raw.Add(new FieldCandidate { Type = FieldType.Text, Rect = new PdfRectangle(r.Left, r.Top, r.Right, r.Top + bodyHeight * 1.4), SuggestedName = Name(label, "Text"), Label = label, Confidence = 0.6, Source = "line" });
            }
        }

        // 2. Underscore runs and "Label:" followed by blank space.
        foreach (var line in pageText.Lines)
        {
            var gs = line.Glyphs;
            for (int i = 0; i < gs.Count; i++)
            {
                if (gs[i].Text == "_")
                {
                    // j ends one past the run of underscores; only runs of three or more become
                    // fields.
                    int j = i; while (j < gs.Count && gs[j].Text == "_") j++;
                    if (j - i >= 3)
                    {
                        var box = gs[i].Box;
                        for (int k = i + 1; k < j; k++) box = box.Union(gs[k].Box);
                        // Height is the larger of the body height and 1.2× the underscore font
                        // size, measured up from the run's bottom.
                        var rect = new PdfRectangle(box.Left, box.Bottom, box.Right, box.Bottom + Math.Max(bodyHeight, gs[i].FontSize * 1.2));
                        var label = LabelBefore(line, i);
                        raw.Add(new FieldCandidate { Type = FieldType.Text, Rect = rect, SuggestedName = Name(label, "Text"), Label = label, Confidence = 0.7, Source = "line" });
                    }
                    // Jumps to the last underscore so the loop's increment resumes after the run,
                    // whether or not the run was long enough.
                    i = Math.Max(i, j - 1);
                    continue;
                }
                // A colon qualifies when it ends the line or the next glyph starts more than 1.5
                // font sizes after it.
                if (gs[i].Text == ":" && (i == gs.Count - 1 || gs[i + 1].BaselineStart.X - gs[i].BaselineEnd.X > gs[i].FontSize * 1.5))
                {
                    var label = LabelBefore(line, i + 1);
                    // Labels shorter than two characters are skipped, and scanning moves on to the
                    // next glyph.
                    if (label.Length < 2) continue;
                    double gap_start = gs[i].Box.Right + gs[i].FontSize * 0.4;
                    // At line end the field stretches up to 220 units, stopping 20 short of the
                    // crop edge; e.g. colon right 100, size 10 gives start 104 and end
                    // min(crop.Right − 20, 324). Otherwise it stops 4 units before the next glyph.
                    double gap_end = i == gs.Count - 1 ? Math.Min(crop.Right - 20, gap_start + 220) : gs[i + 1].Box.Left - 4;
                    if (gap_end - gap_start < 30) continue;
                    var rect = new PdfRectangle(gap_start, line.Box.Bottom - 2, gap_end, line.Box.Bottom - 2 + Math.Max(bodyHeight, gs[i].FontSize * 1.4));
                    raw.Add(new FieldCandidate { Type = FieldType.Text, Rect = rect, SuggestedName = Name(label, "Text"), Label = label, Confidence = 0.45, Source = "label" });
                }
            }
        }

        // Drop candidates that overlap existing widgets or each other, keeping the most confident.
        var kept = new List<FieldCandidate>();
        // Greedy pass: more confident candidates claim space first, and a later one is dropped if
        // it covers over 30% of an existing widget or a kept candidate.
        foreach (var c in raw.OrderByDescending(c => c.Confidence).ThenBy(c => c.Source == "box" ? 0 : 1))
        {
            if (occupied.Any(o => Overlap(o, c.Rect) > 0.3)) continue;
            if (kept.Any(r => Overlap(r.Rect, c.Rect) > 0.3)) continue;
            kept.Add(c);
        }

        // Unique names.
        var names = new HashSet<string>(existing?.Fields.Select(f => f.FullName) ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // Tops are grouped into 4-unit bands so slightly misaligned fields share a row: tops 101
        // and 99 both round to band 25 and are then ordered by Left.
        var ordered = kept.OrderByDescending(c => Math.Round(c.Rect.Top / 4)).ThenBy(c => c.Rect.Left).ToList();
        var final = new List<FieldCandidate>();
        foreach (var c in ordered)
        {
            var n = c.SuggestedName; int i = 2;
            while (names.Contains(n)) n = $"{c.SuggestedName}{i++}";
            names.Add(n);
            final.Add(new FieldCandidate { Type = c.Type, Rect = c.Rect, SuggestedName = n, Label = c.Label, Confidence = c.Confidence, Source = c.Source });
        }
        return final;
    }

    /// <summary>True when a smaller filled, unstroked shape is painted
    /// inside the rectangle (via shapes we've collected).</summary>
    private static bool IsHollow(PdfRectangle r, List<(PdfRectangle Rect, bool Filled, bool Stroked, double StrokeWidth)> shapes)
    {
        // The inner shape must differ from r, have its centre inside r and be strictly smaller in
        // both dimensions.
        return shapes.Any(s => s.Filled && !s.Stroked && !s.Rect.Equals(r)
            && r.Contains((s.Rect.Left + s.Rect.Right) / 2, (s.Rect.Bottom + s.Rect.Top) / 2)
            && s.Rect.Width < r.Width && s.Rect.Height < r.Height);
    }

    private static bool IsLightFill(PdfRectangle r, List<(PdfRectangle Rect, bool Filled, bool Stroked, double StrokeWidth)> shapes) =>
        false;

    /// <summary>
    /// A glyph counts when its box centre falls in r; matching glyphs are joined in collection
    /// order with no separators.
    /// </summary>
    private static string TextInside(PageText text, PdfRectangle r)
    {
        var sb = new StringBuilder();
        foreach (var g in text.Glyphs)
        {
            double cx = (g.Box.Left + g.Box.Right) / 2, cy = (g.Box.Bottom + g.Box.Top) / 2;
            if (r.Contains(cx, cy)) sb.Append(g.Text);
        }
        return sb.ToString();
    }

    private static bool LooksLikePlaceholder(string s) =>
        System.Text.RegularExpressions.Regex.IsMatch(s.Trim(), @"^[_\s\.\-]*$|^(mm|dd|yy|yyyy|\$|%|#)+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>Finds the text line nearest to a rectangle, preferring what
    /// sits to the left of (or above) it — the usual label position.</summary>
    private static string NearestLabel(PageText text, PdfRectangle r, bool preferRight)
    {
        TextLine? best = null;
        double bestScore = double.MaxValue;
        foreach (var line in text.Lines)
        {
            string t = line.Text.Trim();
            // Empty lines and lines over 60 characters are not considered labels.
            if (t.Length == 0 || t.Length > 60) continue;
            double gap = Math.Abs((line.Box.Top + line.Box.Bottom) / 2 - (r.Top + r.Bottom) / 2);
            double right = r.Left - line.Box.Right;
            double left = line.Box.Left - r.Right;
            double vert = line.Box.Bottom - r.Top; // text above the field
            double score = double.MaxValue;
            // right is the gap from the line's end to the field's left edge; e.g. gap 10, centre
            // offset 2 and preferRight give 10 + 4 + 30 = 44.
            if (gap < r.Height + 6 && right >= -2 && right < 120) score = right + gap * 2 + (preferRight ? 30 : 0);
            if (gap < r.Height + 6 && left >= -2 && left < 60) score = Math.Min(score, left + gap * 2 + (preferRight ? 0 : 40));
            // A line overlapping the field horizontally and ending within 18 units above it scores
            // vert + 25, whatever preferRight is.
            if (vert >= -2 && vert < 18 && line.Box.Left < r.Right && line.Box.Right > r.Left) score = Math.Min(score, vert + 25);
            if (score < bestScore) { bestScore = score; best = line; }
        }
        // Returns "" when no line scores, otherwise the text with any trailing colon removed.
        return best?.Text.Trim().TrimEnd(':').Trim() ?? "";
    }

    /// <summary>Text immediately preceding the given position on this line.</summary>
    private static string LabelBefore(TextLine line, int endExclusive)
    {
        var sb = new StringBuilder();
        // Walk backwards until a fair gap between glyphs.
        for (int i = endExclusive - 1; i >= 0; i--)
        {
            var g = line.Glyphs[i];
            // The glyph just before endExclusive is always included; the walk stops at the first
            // gap wider than 1.5× the earlier glyph's font size.
            if (i < endExclusive - 1 && line.Glyphs[i + 1].BaselineStart.X - g.BaselineEnd.X > g.FontSize * 1.5)
                break;
            sb.Insert(0, g.Text);
        }
        return sb.ToString().Trim().TrimEnd(':').Trim();
    }

    private static string Name(string label, string fallback)
    {
        // Non-alphanumerics become spaces and the first four words are capitalised and joined,
        // e.g. "Date of birth (mm/dd)" becomes "DateOfBirthMm"; an empty result uses the fallback.
        var words = System.Text.RegularExpressions.Regex.Replace(label ?? "", "[^A-Za-z0-9 ]", " ")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(4)
            .Select(w => char.ToUpperInvariant(w[0]) + w[1..]);
        var name = string.Concat(words);
        return name.Length == 0 ? fallback : name;
    }

    private static double Overlap(PdfRectangle a, PdfRectangle b)
    {
        var i = a.Intersect(b);
        if (i.IsEmpty) return 0;
        // Overlap is measured against the smaller rectangle, so a small box fully inside a large
        // one scores 1.
        double smaller = Math.Min(a.Width * a.Height, b.Width * b.Height);
        // Degenerate rectangles with zero area give 0 rather than dividing by zero.
        return smaller <= 0 ? 0 : (i.Width * i.Height) / smaller;
    }

    private sealed class ShapeCollector : IShapeSink
    {
        public readonly List<(PdfRectangle Rect, bool Filled, bool Stroked, double StrokeWidth)> Shapes = new();
        public void OnRectangle(PdfRectangle rect, bool filled, bool stroked, double strokeWidth)
        {
            // Collection stops after 20000 shapes; later rectangles are ignored.
            if (Shapes.Count < 20000) Shapes.Add((rect, filled, stroked, strokeWidth));
        }
    }

    private sealed class TextCollector : ITextSink
    {
        public readonly List<TextGlyph> Glyphs = new();
        public void OnGlyph(string text, in Matrix textToDevice, double advance, double ascent, double descent,
            Fonts.PdfFont? font, double fontSize, int renderMode, in GlyphSource source)
        {
            if (string.IsNullOrEmpty(text)) return;
            // The glyph box spans from (0, descent) to (advance, ascent) in text space, mapped to
            // device space; Normalised orders the corners.
            var origin = textToDevice.Transform(0, descent);
            var tip = textToDevice.Transform(advance, ascent);
            var box = PdfRectangle.Normalised(origin.x, origin.y, tip.x, tip.y);
            // FontSize is the matrix's scale factor, e.g. a uniform scale of 12 has determinant
            // 144, giving 12; Order records collection order.
            Glyphs.Add(new TextGlyph
            {
                Text = text, Box = box,
                BaselineStart = textToDevice.Transform(0, 0), BaselineEnd = textToDevice.Transform(advance, 0),
                FontSize = Math.Sqrt(Math.Abs(textToDevice.Determinant)),
                Font = font, Order = Glyphs.Count,
            });
        }
    }
}
