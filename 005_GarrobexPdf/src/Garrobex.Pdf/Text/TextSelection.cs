using System;
using System.Collections.Generic;
using System.Linq;
using Garrobex.Pdf;

namespace Garrobex.Pdf.Text;

/// <summary>
/// Turns an anchor→caret drag into a reading-order selection over the extracted
/// glyph layout of several pages. Pure geometry — no UI — so the reading order
/// across columns, the per-line clipping and the cross-page clipping are
/// unit-testable.
///
/// Within a page the selection sweeps line by line: the first line in reading
/// order is cut from its point *onwards*, the last line *up to* its point, and
/// every line between is taken whole. Lines outside the horizontal span of the
/// two end lines are skipped, so a two-column layout selects column by column
/// instead of bleeding a line of one column into the other.
///
/// Across pages the first page is cut from its point onwards, the last page up
/// to its point, and every page between is taken whole.
/// </summary>
public static class TextSelection
{
    /// <summary>One contiguous run of plain-text indices (inclusive both ends).</summary>
    public readonly record struct Range(int Start, int End);

    /// <summary>A page's contribution to the selection: its ranges, in reading order.</summary>
    public sealed record Part(int Page, IReadOnlyList<Range> Ranges);

    /// <summary>Below this travel in points the gesture is a click, not a selection.</summary>
    public const double ClickTolerance = 2;

    /// <summary>
    /// Selection between two points that may be on different pages, in either
    /// order. The result holds one <see cref="Part"/> per page that contributes
    /// at least one character, in page order; empty when either page is out of
    /// range or has no text.
    /// </summary>
    public static List<Part> Between(
        Func<int, PageText?> textOf,
        int anchorPage, (double X, double Y) anchor,
        int caretPage, (double X, double Y) caret)
    {
        var parts = new List<Part>();
        // Only negative pages are rejected here; a page past the end is skipped because textOf
        // returns null for it.
        if (anchorPage < 0 || caretPage < 0) return parts;

        if (anchorPage == caretPage)
        {
            var single = textOf(anchorPage);
            if (single is null) return parts;
            // A drag whose travel stays within ClickTolerance on both axes selects nothing. This
            // check applies only on one page; a drag across pages is never treated as a click.
            if (Math.Abs(anchor.X - caret.X) <= ClickTolerance
                && Math.Abs(anchor.Y - caret.Y) <= ClickTolerance)
                return parts; // a click: no stray letter
            var sweep = Sweep(single, anchor, caret);
            if (sweep.Count > 0) parts.Add(new Part(anchorPage, sweep));
            return parts;
        }

        var first = Math.Min(anchorPage, caretPage);
        var last = Math.Max(anchorPage, caretPage);
        // Points are reordered by page so that firstPoint always cuts the lower page and lastPoint
        // the higher one, whichever end was the anchor.
        var firstPoint = anchorPage < caretPage ? anchor : caret;
        var lastPoint = anchorPage < caretPage ? caret : anchor;

        for (var page = first; page <= last; page++)
        {
            var text = textOf(page);
            if (text is null || text.PlainMap.Count == 0) continue;
            var from = page == first ? NearestIndex(text, firstPoint) : 0;
            var to = page == last ? NearestIndex(text, lastPoint) : text.PlainMap.Count - 1;
            // A -1 from NearestIndex means the page has no lines. to < from happens when both
            // points land on one page in reverse order of index, and that page is then dropped.
            if (from < 0 || to < 0 || to < from) continue;
            parts.Add(new Part(page, new[] { new Range(from, to) }));
        }
        return parts;
    }

    /// <summary>All the text of a page range.</summary>
    public static List<Part> All(Func<int, PageText?> textOf, int pageCount)
    {
        var parts = new List<Part>();
        for (var page = 0; page < pageCount; page++)
        {
            var text = textOf(page);
            if (text is null || text.PlainMap.Count == 0) continue;
            parts.Add(new Part(page, new[] { new Range(0, text.PlainMap.Count - 1) }));
        }
        return parts;
    }

    /// <summary>The sweep on one page between two points, lines in reading order.</summary>
    private static List<Range> Sweep(
        PageText text, (double X, double Y) a, (double X, double Y) b)
    {
        var ranges = new List<Range>();
        var lineA = LineAt(text, a);
        var lineB = LineAt(text, b);
        if (lineA < 0 || lineB < 0) return ranges;

        if (lineA == lineB)
        {
            var line = text.Lines[lineA];
            var i = IndexInLine(text, line, a);
            var j = IndexInLine(text, line, b);
            ranges.Add(new Range(Math.Min(i, j), Math.Max(i, j)));
            return ranges;
        }

        // Line index order is treated as reading order, so each point is swapped along with its
        // line.
        var (first, firstPoint, last, lastPoint) = lineA < lineB
            ? (lineA, a, lineB, b)
            : (lineB, b, lineA, a);
        var firstLine = text.Lines[first].Box;
        var lastLine = text.Lines[last].Box;
        // The corridor is the union of the two end lines' horizontal spans. For example, lines at
        // 50–300 and 320–560 give a corridor of 50–560.
        var left = Math.Min(firstLine.Left, lastLine.Left);
        var right = Math.Max(firstLine.Right, lastLine.Right);

        for (var line = first; line <= last; line++)
        {
            var box = text.Lines[line].Box;
            // The sweep corridor: a line outside the two end lines' horizontal
            // span belongs to another column, so it is skipped rather than
            // clipped — the selection stays in its own column.
            if (box.Right <= left || box.Left >= right) continue;
            var from = line == first
                ? IndexInLine(text, text.Lines[line], firstPoint)
                : LineStart(text.Lines[line]);
            var to = line == last
                ? IndexInLine(text, text.Lines[line], lastPoint)
                : LineEnd(text.Lines[line]);
            // On the first or last line the point can map behind the line's other bound, and that
            // line then contributes nothing.
            if (to >= from) ranges.Add(new Range(from, to));
        }
        return ranges;
    }

    /// <summary>
    /// The plain index a point maps to on a page: the nearest line of text
    /// first (a click in a gap between paragraphs still selects the nearest
    /// run of text instead of nothing), then the stop within that line.
    /// -1 when the page has no text at all.
    /// </summary>
    public static int NearestIndex(PageText text, (double X, double Y) point)
    {
        var line = LineAt(text, point);
        return line < 0 ? -1 : IndexInLine(text, text.Lines[line], point);
    }

    /// <summary>The line containing the point, else the nearest one in distance.</summary>
    private static int LineAt(PageText text, (double X, double Y) point)
    {
        var best = -1;
        var bestVertical = double.MaxValue;
        var bestHorizontal = double.MaxValue;
        for (var i = 0; i < text.Lines.Count; i++)
        {
            var box = text.Lines[i].Box;
            // A larger Y means higher on the page: a point above Top is measured down to Top, and
            // a point below Bottom is measured up to Bottom.
            var vertical = point.Y > box.Top ? point.Y - box.Top
                : point.Y < box.Bottom ? box.Bottom - point.Y
                : 0;
            var horizontal = point.X < box.Left ? box.Left - point.X
                : point.X > box.Right ? point.X - box.Right
                : 0;
            // Vertical distance dominates (lines are a couple of points apart,
            // a paragraph gap is several times that); horizontal breaks a tie
            // between two lines at the same height — the column the point is in.
            var better = best < 0
                || vertical < bestVertical - 1
                || (Math.Abs(vertical - bestVertical) <= 1 && horizontal < bestHorizontal);
            if (best < 0 || better)
            {
                best = i;
                bestVertical = vertical;
                bestHorizontal = horizontal;
            }
        }
        return best;
    }

    /// <summary>
    /// The stop a point maps to on a line: the line's start when the point is
    /// above it, its end when below, otherwise the glyph whose centre is
    /// horizontally nearest to the point.
    /// </summary>
    private static int IndexInLine(PageText text, TextLine line, (double X, double Y) point)
    {
        if (point.Y > line.Box.Top) return LineStart(line);
        if (point.Y < line.Box.Bottom) return LineEnd(line);
        TextGlyph? glyph = null;
        var best = double.MaxValue;
        foreach (var g in line.Glyphs)
        {
            // The comparison is strict, so on equal distances the earlier glyph in the line wins.
            var distance = Math.Abs(point.X - (g.Box.Left + g.Box.Right) / 2);
            if (distance < best) { best = distance; glyph = g; }
        }
        if (glyph is null) return LineStart(line);
        var lineFrom = LineStart(line);
        // LineEnd is derived from the line text length, so it is capped to the map to keep the
        // scan in bounds.
        var lineTo = Math.Min(LineEnd(line), text.PlainMap.Count - 1);
        for (var i = lineFrom; i <= lineTo; i++)
            if (ReferenceEquals(text.PlainMap[i], glyph)) return i;
        return LineStart(line);
    }

    private static int LineStart(TextLine line) => line.PlainOffset;

    /// <summary>
    /// For an offset of 10 and a text length of 4 this gives 13. Empty text gives the offset
    /// itself, not offset - 1.
    /// </summary>
    private static int LineEnd(TextLine line) =>
        line.PlainOffset + Math.Max(0, line.Text.Length - 1);

    /// <summary>The selected text, pages joined by a blank line.</summary>
    public static string TextOf(IEnumerable<(PageText Text, Part Part)> parts)
    {
        return string.Join("\n\n", parts.Select(p =>
        {
            var chars = string.Join("\n", p.Part.Ranges.Select(r =>
            {
                var from = Math.Clamp(r.Start, 0, p.Text.Plain.Length);
                // End is inclusive, hence +1. For Start 3 and End 5 this takes Substring(3, 3).
                var to = Math.Clamp(r.End + 1, from, p.Text.Plain.Length);
                // The trailing newline is trimmed so the "\n" join does not double line breaks.
                // Ranges and pages that end up empty are left out.
                return p.Text.Plain.Substring(from, to - from).TrimEnd('\n');
            }).Where(s => s.Length > 0));
            return chars;
        }).Where(s => s.Length > 0));
    }

    /// <summary>Every distinct glyph the part's ranges cover, in stream order.</summary>
    public static List<TextGlyph> GlyphsOf(PageText text, Part part)
    {
        var glyphs = new List<TextGlyph>();
        foreach (var range in part.Ranges)
            for (int i = System.Math.Max(0, range.Start);
                 i <= range.End && i < text.PlainMap.Count; i++)
            {
                var g = text.PlainMap[i];
                // Only consecutive repeats are merged, since a glyph mapped to several indices
                // appears as a run. Null entries are skipped.
                if (g is not null && (glyphs.Count == 0 || !ReferenceEquals(glyphs[^1], g)))
                    glyphs.Add(g);
            }
        return glyphs;
    }
}
