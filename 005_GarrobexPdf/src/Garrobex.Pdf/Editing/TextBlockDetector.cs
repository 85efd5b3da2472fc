using Garrobex.Pdf.Fonts;
using Garrobex.Pdf.Text;

namespace Garrobex.Pdf.Editing;

/// <summary>
/// Groups the lines of a page's text into editable blocks.
///
/// Lines that share a font, with between-line spacing close to the glyph size,
/// become one block together.
/// </summary>
public static class TextBlockDetector
{
    public static List<TextBlock> Detect(PageText text)
    {
        // Only lines with at least one non-blank glyph go on. Size, Baseline, LineLeft and
        // LineRight all assume a line has glyphs, and LineLeft and LineRight call Min and Max,
        // which throw on an empty line.
        var lines = text.Lines.Where(l => l.Glyphs.Count > 0
                                          && l.Glyphs.Any(g => g.Text.Trim().Length > 0)).ToList();
        // Invisible text is a layer over a scan. Where the page also has visible
        // text, only the lines holding visible text are kept.
        if (lines.Any(l => l.Glyphs.Any(g => !g.IsInvisible && g.Text.Trim().Length > 0)))
            lines = lines.Where(l => l.Glyphs.Any(g => !g.IsInvisible && g.Text.Trim().Length > 0)).ToList();
        // Marks are merged before grouping. Left on their own line, a small mark would fail the
        // size ratio and pitch tests in Joins and split its paragraph.
        lines = AbsorbSuperscripts(lines);

        // Join a line to an existing group only when it continues that group's
        // most recent line. A continuation sits immediately below the line it
        // continues, so by the time it arrives that line is the last of its
        // group. Only the eight most recent groups are tried.
        var groups = new List<List<TextLine>>();
        foreach (var l in lines)
        {
            List<TextLine>? target = null;
            // Groups are tried from newest to oldest, and the first that accepts the line wins.
            for (int k = groups.Count - 1; k >= Math.Max(0, groups.Count - 8) && target == null; k--)
            {
                var g = groups[k];
                if (Joins(g[^1], l, g)) target = g;
            }
            if (target == null) groups.Add(new List<TextLine> { l });
            else target.Add(l);
        }
        // The spacing test cannot tell a paragraph from a contents list: both
        // are lines at one pitch, on one indent, in one font. The difference is
        // that a paragraph runs to its right margin while a contents entry ends
        // wherever its title ends. So a group is walked in reading order, and
        // wherever a line falls well short of the group's right edge, the lines
        // either side become separate blocks.
        return groups.SelectMany(SplitAndBuild).ToList();
    }

    private static IEnumerable<TextBlock> SplitAndBuild(List<TextLine> group)
    {
        if (group.Count < 2)
        {
            yield return Build(group);
            yield break;
        }
        bool invisible = group.All(l => l.Glyphs.All(g => g.IsInvisible));
        double right = group.Max(LineRight);
        double left = group.Min(LineLeft);
        double width = right - left;
        // A visible group splits where a line misses the right edge by a quarter
        // of the group's width; an invisible (OCR) layer splits where a line
        // misses by an eighth. Either way the miss must exceed 2.5 glyph sizes.
        double frac = invisible ? 0.12 : 0.25;
        var run = new List<TextLine>();
        for (int i = 0; i < group.Count; i++)
        {
            run.Add(group[i]);
            // The last line is never tested, because a final line is expected to end short.
            if (i == group.Count - 1) break;
            double size = Size(group[i]);
            // With width 400 and size 10, a visible line must end more than 100 short to split,
            // and an invisible line more than 48.
            if (right - LineRight(group[i]) > Math.Max(2.5 * size, frac * width))
            {
                yield return Build(run);
                run = new List<TextLine>();
            }
        }
        if (run.Count > 0) yield return Build(run);
    }

    internal static double Size(TextLine l) =>
        l.Glyphs.Count == 0 ? 0 : Median(l.Glyphs.Select(g => g.FontSize));

    internal static double Baseline(TextLine l) =>
        Median(l.Glyphs.Select(g => g.BaselineStart.Y));

    private static double LineLeft(TextLine l) =>
        l.Glyphs.Min(g => Math.Min(g.BaselineStart.X, g.BaselineEnd.X));

    private static double LineRight(TextLine l) =>
        l.Glyphs.Max(g => Math.Max(g.BaselineStart.X, g.BaselineEnd.X));

    /// <summary>
    /// A short line of at most four glyphs, set smaller than a longer line and
    /// lying close to that line's baseline, is a superscript or subscript mark.
    /// It is merged into the nearest such line within 1.2 of that line's glyph
    /// size horizontally.
    /// </summary>
    private static List<TextLine> AbsorbSuperscripts(List<TextLine> lines)
    {
        List<TextLine> result = new(lines);
        foreach (var sup in lines.Where(l => l.Glyphs.Count <= 4).ToList())
        {
            double supSize = Size(sup);
            double supBl = Baseline(sup);
            double supLeft = LineLeft(sup);
            double supRight = LineRight(sup);
            TextLine? anchor = null;
            double best = double.MaxValue;
            foreach (var other in result)
            {
                // An anchor needs more than four glyphs, so two short marks never merge with each
                // other.
                if (other == sup || other.Glyphs.Count <= 4) continue;
                double size = Size(other);
                if (supSize > size * 0.8) continue;
                double bl = Baseline(other);
                // The band is asymmetric around the anchor's baseline, from 0.15 size below to
                // 0.85 above. For a 10-size anchor at baseline 100, the mark's baseline must lie
                // in 98.5..108.5.
                if (supBl < bl - size * 0.15 || supBl > bl + size * 0.85) continue;
                double oLeft = LineLeft(other), oRight = LineRight(other);
                double gap = supLeft > oRight ? supLeft - oRight
                           : supRight < oLeft ? oLeft - supRight : 0;
                if (gap > size * 1.2) continue;
                if (gap < best) { best = gap; anchor = other; }
            }
            if (anchor == null) continue;
            var merged = MergeLines(anchor, sup);
            // The merged line takes the anchor's place, so reading order is kept. It keeps the
            // anchor's PlainOffset.
            result[result.IndexOf(anchor)] = merged;
            result.Remove(sup);
        }
        return result;
    }

    /// <summary>One line built from two lines read together.</summary>
    private static TextLine MergeLines(TextLine a, TextLine b)
    {
        var glyphs = TextExtractor.DropOverlappedSpaces(
            a.Glyphs.Concat(b.Glyphs).OrderBy(g => g.BaselineStart.X).ToList());
        return new TextLine
        {
            Text = TextFromGlyphs(glyphs, null),
            Box = a.Box.Union(b.Box),
            Glyphs = glyphs,
            PlainOffset = a.PlainOffset,
        };
    }

    /// <summary>
    /// A line's text, with the gaps between its glyphs made explicit as spaces.
    ///
    /// When <paramref name="map"/> is given, the glyph behind each character
    /// position in the result is also recorded there, and a null entry marks a
    /// space that was added rather than read.
    /// </summary>
    private static string TextFromGlyphs(IReadOnlyList<TextGlyph> glyphs, List<TextGlyph?>? map)
    {
        var sb = new System.Text.StringBuilder();
        TextGlyph? prev = null;
        foreach (var g in glyphs)
        {
            // A space is added only when the gap exceeds 0.22 of the larger size, for example 2.2
            // at size 10, and neither side already has a space.
            if (prev != null
                && g.BaselineStart.X - prev.BaselineEnd.X
                > Math.Max(prev.FontSize, g.FontSize) * 0.22
                && !prev.Text.EndsWith(' ') && !g.Text.StartsWith(' '))
            {
                sb.Append(' ');
                // The null keeps map aligned with the string, one entry per character.
                map?.Add(null);
            }
            sb.Append(g.Text);
            if (map != null) for (int i = 0; i < g.Text.Length; i++) map.Add(g);
            prev = g;
        }
        return sb.ToString();
    }

    private static bool Joins(TextLine prev, TextLine next, List<TextLine> group)
    {
        double size = Size(prev), nextSize = Size(next);
        if (size <= 0 || nextSize <= 0) return false;
        // The bounds are reciprocals, so the test is symmetric in which line is larger.
        if (nextSize / size is < 0.8 or > 1.25) return false;
        double step = Baseline(prev) - Baseline(next);
        // A next line above prev, or overlapping it vertically, gives a small or negative step and
        // never joins.
        if (step <= size * 0.5) return false;
        // At size 10 the step must lie in 5..19.
        double limit = Math.Max(size, nextSize) * 1.9;
        if (step > limit) return false;
        // Once a group has a pitch, a new line joins only at that pitch, within
        // a quarter of it.
        if (group.Count >= 2)
        {
            double last = Baseline(group[^2]) - Baseline(group[^1]);
            // With a pitch of 12, only steps of 9..15 join.
            if (last > 0 && Math.Abs(step - last) > last * 0.25) return false;
        }
        // The left margin may shift from line to line: a hanging indent, or
        // the closing lines of an indented quotation, sit at their own x.
        // What must hold is that consecutive lines overlap, so two columns
        // level with each other stay apart.
        double left = LineLeft(prev), right = LineRight(prev);
        double nLeft = LineLeft(next), nRight = LineRight(next);
        double overlap = Math.Min(right, nRight) - Math.Max(left, nLeft);
        // The lines are kept apart only when the overlap is below 30% of the narrower line and
        // also below two glyph sizes.
        if (overlap < Math.Min(right - left, nRight - nLeft) * 0.3 && overlap < size * 2)
            return false;
        // And the two lines must be set in the same font.
        var pf = DominantFont(prev);
        var nf = DominantFont(next);
        // Distinct font objects with the same BaseFont count as one font.
        return ReferenceEquals(pf, nf) || pf.BaseFont == nf.BaseFont;
    }

    private static PdfFont DominantFont(TextLine l) =>
        l.Glyphs.GroupBy(g => g.Font).OrderByDescending(g => g.Count()).First().Key;

    private static double Median(IEnumerable<double> values)
    {
        var sorted = values.OrderBy(v => v).ToArray();
        // For an even count this takes the upper middle, so 1,2,3,4 gives 3. An empty input gives
        // 0.
        return sorted.Length == 0 ? 0 : sorted[sorted.Length / 2];
    }

    private static TextBlock Build(List<TextLine> lines)
    {
        var glyphs = lines.SelectMany(l => l.Glyphs).ToList();
        var font = glyphs.GroupBy(g => g.Font).OrderByDescending(g => g.Count()).First().Key;
        // This filter compares by reference. Glyphs in another font object with the same BaseFont
        // count towards Joins but not towards the block's size, spacing or scale.
        var onFont = glyphs.Where(g => ReferenceEquals(g.Font, font)).ToList();
        double size = Median(onFont.Select(g => g.FontSize));
        uint fill = glyphs.GroupBy(g => g.Source.FillArgb).OrderByDescending(g => g.Count())
                          .First().Key;
        string? resource = onFont.Select(g => g.Source.FontResource).FirstOrDefault(r => r != null);
        // Rounding to three decimals stops float noise from splitting equal values into separate
        // groups.
        double spacing = onFont.GroupBy(g => Math.Round(g.Source.CharSpacing, 3))
                               .OrderByDescending(g => g.Count()).First().Key;
        double hscale = onFont.GroupBy(g => Math.Round(g.Source.HorizontalScale, 3))
                              .OrderByDescending(g => g.Count()).First().Key;
        // A non-positive scale falls back to 1.
        if (hscale <= 0) hscale = 1;

        var box = lines[0].Box;
        foreach (var l in lines) box = box.Union(l.Box);
        double left = lines.Min(LineLeft), right = lines.Max(LineRight);
        double width = right - left;

        // The pitch is the median distance between consecutive baselines.
        double pitch = size * 1.2;
        if (lines.Count >= 2)
        {
            var gaps = new List<double>();
            for (int i = 1; i < lines.Count; i++) gaps.Add(Baseline(lines[i - 1]) - Baseline(lines[i]));
            pitch = Median(gaps);
        }

        // Where one paragraph ends and the next begins. A line ends a paragraph
        // when it falls well short of the right margin, or when the next line's
        // left edge moves by more than a glyph size, unless that move is the
        // first line's outdent or a hanging indent (bibliographies, numbered
        // lists).
        int n = lines.Count;
        bool[] hardAfter = new bool[n];
        for (int i = 0; i < n - 1; i++)
        {
            // A paragraph break uses 0.12 of the width even for visible text, so a block that
            // survived the 0.25 split can still break into paragraphs. With width 400 and size 10,
            // a line ending more than 48 short ends its paragraph.
            bool shortLine = right - LineRight(lines[i]) > Math.Max(2.5 * size, 0.12 * width);
            double step = LineLeft(lines[i + 1]) - LineLeft(lines[i]);
            bool indentOpens = i == 0 && n >= 3
                && step < -size * 0.8
                && Math.Abs(LineLeft(lines[2]) - LineLeft(lines[1])) < size * 0.5;
            // This is a hanging indent: the next line moves right, and the line after it stays
            // there, moves back left, or does not exist.
            bool hangingIndents = step > size * 0.8
                && (i + 2 >= n
                    || Math.Abs(LineLeft(lines[i + 2]) - LineLeft(lines[i + 1])) < size * 0.5
                    || LineLeft(lines[i + 2]) < LineLeft(lines[i + 1]));
            bool leftIndent = Math.Abs(step) > size * 0.8 && !indentOpens && !hangingIndents;
            hardAfter[i] = shortLine || leftIndent;
        }
        var paragraphs = new List<TextParagraph>();
        int startLine = 0;
        for (int i = 0; i < n; i++)
        {
            // The last line always closes a paragraph, so the paragraphs cover every line in
            // order.
            if (i == n - 1 || hardAfter[i])
            {
                int count = i - startLine + 1;
                double first = LineLeft(lines[startLine]);
                double second = count >= 2 ? LineLeft(lines[startLine + 1]) : first;
                paragraphs.Add(new TextParagraph(startLine, count, first, second));
                startLine = i + 1;
            }
        }

        // The alignment is the shape of the block: every line but a paragraph's
        // last ending at one edge, or the lines centred on one axis. A block of
        // one line has no shape, so it is left aligned.
        var alignment = TextAlignment.Left;
        if (n >= 2)
        {
            // The tolerance is at least 1 unit. At size 10 it is 1.5.
            double tol = Math.Max(1.0, size * 0.15);
            // Body holds the lines that continue their paragraph. A paragraph's last line is left
            // out of the right-edge test.
            var body = lines.Where((l, i) => i < n - 1 && !hardAfter[i]).ToList();
            bool leftRagged = lines.All(l => Math.Abs(LineLeft(l) - left) <= tol);
            double centre = (left + right) / 2;
            bool centred = lines.All(l => Math.Abs((LineLeft(l) + LineRight(l)) / 2 - centre) <= tol * 2);
            bool rightRagged = lines.All(l => Math.Abs(LineRight(l) - right) <= tol);
            // Two flush lines that are also centred have equal widths, so the shape is ambiguous.
            // Such a block is called Left rather than Justify.
            if (leftRagged && body.Count >= 1 && body.All(l => Math.Abs(LineRight(l) - right) <= tol))
                alignment = (centred && n <= 2) ? TextAlignment.Left : TextAlignment.Justify;
            else if (leftRagged)
                alignment = TextAlignment.Left;
            else if (rightRagged && !centred)
                alignment = TextAlignment.Right;
            else if (centred)
                alignment = TextAlignment.Center;
        }

        // Each line's glyphs, in reading order, with every gap between glyphs
        // made explicit.
        var sb = new System.Text.StringBuilder();
        var charStyles = new List<CharStyle?>();
        for (int q = 0; q < paragraphs.Count; q++)
        {
            var p = paragraphs[q];
            for (int r = 0; r < p.LineCount; r++)
            {
                var l = lines[p.FirstLine + r];
                double baseline = Baseline(l);
                var lineBacking = new List<TextGlyph?>();
                string text = TextFromGlyphs(l.Glyphs, lineBacking);
                // Each line's text is trimmed before it is joined to the next
                // with one space; a line ending in a hyphen is joined with none.
                int from = 0, to = text.Length;
                while (from < to && char.IsWhiteSpace(text[from])) from++;
                while (to > from && char.IsWhiteSpace(text[to - 1])) to--;
                for (int i = from; i < to; i++)
                {
                    sb.Append(text[i]);
                    var src = lineBacking[i];
                    // One entry per character of sb, kept index-aligned. It is null for added
                    // gaps, line joins and newlines. The rounded offset from the line's median
                    // baseline is nonzero for a raised or lowered mark.
                    charStyles.Add(src == null ? null
                        : new CharStyle(src.Font, src.Source.FontResource, src.FontSize,
                                        src.Source.FillArgb,
                                        Math.Round(src.BaselineStart.Y - baseline, 2)));
                }
                // An empty trimmed line (to <= from) still gets a joining space.
                if (r < p.LineCount - 1 && (to <= from || text[to - 1] != '-'))
                {
                    sb.Append(' ');
                    charStyles.Add(null);
                }
            }
            if (q < paragraphs.Count - 1)
            {
                sb.Append('\n');
                charStyles.Add(null);
            }
        }
        // The operators the text is drawn with, in order.
        var ops = (from g in glyphs
                   select g.Source into s
                   where s.OpEndOffset > s.OpOffset
                   group s by s.OpOffset into g
                   orderby g.Key
                   select (offset: g.Key, end: g.First().OpEndOffset, op: g.First().Operator)).ToList();

        // The checks run in order and the first match gives the reason. Render modes 4 to 7 add
        // text to the clipping path.
        string? uneditableReason = null;
        if (glyphs.Any(g => !g.Source.IsFromPage))
            uneditableReason = glyphs.Any(g => g.Source.FormDepth > 0)
                ? "This text is inside a form XObject; editing it is not supported yet."
                : "This text has no content-stream position.";
        else if (glyphs.Any(g => Math.Abs(g.BaselineEnd.Y - g.BaselineStart.Y)
                               > Math.Abs(g.BaselineEnd.X - g.BaselineStart.X) * 0.05 + 0.01))
            uneditableReason = "Rotated or vertical text cannot be edited yet.";
        else if (glyphs.Any(g => g.RenderMode >= 4))
            uneditableReason = "Text used as a clipping path cannot be edited.";
        else if (font.IsVertical)
            uneditableReason = "Vertical text cannot be edited yet.";
        else if (glyphs.Any(g => Math.Abs(g.Source.Ctm.B) > 1e-6 || Math.Abs(g.Source.Ctm.C) > 1e-6))
            uneditableReason = "Rotated or skewed text cannot be edited yet.";

        // The block is invisible only if every glyph is invisible. Mixed text counts as visible.
        bool invisible = glyphs.All(g => g.IsInvisible);

        return new TextBlock
        {
            Lines = lines,
            Paragraphs = paragraphs,
            Box = box,
            Left = left,
            Right = right,
            Font = font,
            FontResource = resource,
            FontSize = size,
            FillArgb = fill,
            Alignment = alignment,
            LinePitch = pitch,
            CharSpacing = spacing,
            HorizontalScale = hscale,
            Operations = ops,
            ParagraphText = sb.ToString(),
            TextStyles = charStyles,
            IsEditable = uneditableReason == null,
            NotEditableReason = uneditableReason,
            IsInvisible = invisible,
        };
    }
}
