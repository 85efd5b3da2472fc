/*
 * Detects tables in positioned text by merging text lines into rows ordered by falling vertical
 * middle, then splitting each row into fragments wherever there is a wide horizontal gap.
 * Consecutive rows that each have at least two fragments, and are not too far apart vertically,
 * form a candidate group. Groups of three or more rows go to Build, which marks every fragment's
 * horizontal extent in a one-unit occupancy array and places column boundaries in the middle of
 * empty gutters. Each fragment then goes to the column that holds its centre, and each cell takes
 * its style from the first glyph placed there.
 */
using System.Text;
using Garrobex.Pdf.Text;

namespace Garrobex.Pdf.Export;

/// <summary>
/// Finds tables from positioned text. A row must split into several aligned fragments;
/// vertically adjacent compatible rows form a table, and column gutters are derived across those rows.
/// </summary>
public static class TableFinder
{
    /// <summary>
    /// Serves both as the minimum gap that splits a row into fragments and as the minimum empty run
    /// that counts as a gutter.
    /// </summary>
    private const double MinColumnGap = 5;

    private sealed class Row
    {
        public double Top, Bottom;
        public double Middle => (Top + Bottom) / 2;
        /// <summary>
        /// The floor of 4 keeps very thin rows from making the vertical break distance in Find
        /// almost zero.
        /// </summary>
        public double Height => Math.Max(4, Top - Bottom);
        public readonly List<TextGlyph> Glyphs = [];
    }

    private readonly record struct Segment(double Left, double Right, string Text, TextGlyph First);

    /// <summary>Finds tables in reading order.</summary>
    public static List<ExportTable> Find(IReadOnlyList<TextLine> lines)
    {
        var rows = Rows(lines);
        var result = new List<ExportTable>();
        for (var start = 0; start < rows.Count; start++)
        {
            var group = new List<(Row Row, List<Segment> Cells)>();
            var index = start;
            double? previousMiddle = null;
            for (; index < rows.Count; index++)
            {
                var cells = Split(rows[index]);
                // Rows are sorted with the highest middle first, so the middle-to-middle distance
                // is positive; for example, a row of height 10 ends the group if it sits more than
                // 35 below the previous row.
                if (cells.Count < 2 || (previousMiddle is not null && previousMiddle.Value - rows[index].Middle > rows[index].Height * 3.5)) break;
                group.Add((rows[index], cells));
                previousMiddle = rows[index].Middle;
            }
            // Setting start to index - 1 lets the loop increment resume at the row that broke the
            // group, so rows already in the group are not scanned again.
            if (group.Count >= 3 && Build(group) is { } table) { result.Add(table); start = index - 1; }
            else start = group.Count > 0 ? index - 1 : start;
        }
        return result;
    }

    private static List<Row> Rows(IReadOnlyList<TextLine> lines)
    {
        var result = new List<Row>();
        foreach (var line in lines.OrderByDescending(l => (l.Box.Top + l.Box.Bottom) / 2))
        {
            var middle = (line.Box.Top + line.Box.Bottom) / 2;
            var row = result.Count == 0 ? null : result[^1];
            // A line joins the last row when the two middles differ by less than max(2, half the
            // line height); for a line of height 10 that tolerance is 5.
            if (row is not null && Math.Abs(row.Middle - middle) < Math.Max(2, line.Box.Height * 0.5))
            {
                row.Glyphs.AddRange(line.Glyphs);
                row.Top = Math.Max(row.Top, line.Box.Top);
                row.Bottom = Math.Min(row.Bottom, line.Box.Bottom);
            }
            else
            {
                var next = new Row { Top = line.Box.Top, Bottom = line.Box.Bottom };
                next.Glyphs.AddRange(line.Glyphs);
                result.Add(next);
            }
        }
        return result;
    }

    private static List<Segment> Split(Row row)
    {
        var result = new List<Segment>();
        // Whitespace-only glyphs are dropped so that spaces cannot bridge a column gap.
        var glyphs = row.Glyphs.Where(g => g.Text.Trim().Length > 0).OrderBy(g => g.Box.Left).ToList();
        if (glyphs.Count == 0) return result;
        var text = new StringBuilder();
        var left = glyphs[0].Box.Left;
        var right = glyphs[0].Box.Right;
        var first = glyphs[0];
        text.Append(glyphs[0].Text);
        for (var index = 1; index < glyphs.Count; index++)
        {
            var gap = glyphs[index].Box.Left - right;
            // A font size of 12 gives a split threshold of 10.8, while a font size of 4 falls back
            // to the floor of 5.
            var threshold = Math.Max(MinColumnGap, glyphs[index].FontSize * 0.9);
            if (gap > threshold)
            {
                result.Add(new Segment(left, right, text.ToString().Trim(), first));
                text.Clear();
                left = glyphs[index].Box.Left;
                first = glyphs[index];
            }
            else if (gap > glyphs[index].FontSize * 0.16) text.Append(' ');
            text.Append(glyphs[index].Text);
            // Taking the maximum keeps the right edge from moving left when glyphs overlap.
            right = Math.Max(right, glyphs[index].Box.Right);
        }
        result.Add(new Segment(left, right, text.ToString().Trim(), first));
        return result.Where(s => s.Text.Length > 0).ToList();
    }

    private static ExportTable? Build(List<(Row Row, List<Segment> Cells)> group)
    {
        var left = group.Min(r => r.Cells.Min(s => s.Left));
        var right = group.Max(r => r.Cells.Max(s => s.Right));
        // Groups narrower than 40 units are rejected.
        if (right - left < 40) return null;
        var width = (int)Math.Ceiling(right - left) + 1;
        var occupied = new bool[width];
        foreach (var item in group)
            foreach (var cell in item.Cells)
                for (var x = (int)Math.Floor(cell.Left - left); x <= (int)Math.Ceiling(cell.Right - left) && x < width; x++)
                    if (x >= 0) occupied[x] = true;
        var gutters = new List<double>();
        var run = 0;
        for (var x = 0; x < width; x++)
            if (!occupied[x]) run++;
            else
            {
                // The gutter sits at the centre of the empty run: a run of 8 that ends at x = 28
                // gives left + 24. A run that starts at x = 0 is skipped, and a run at the far
                // right never closes, so page edges yield no gutters.
                if (run >= MinColumnGap && x - run > 0) gutters.Add(left + x - run / 2.0);
                run = 0;
            }
        if (gutters.Count == 0) return null;
        var boundaries = new List<double> { left - 1 };
        boundaries.AddRange(gutters);
        boundaries.Add(right + 1);
        var columns = boundaries.Count - 1;
        // More than 24 columns rejects the group.
        if (columns < 2 || columns > 24) return null;
        var rows = new List<IReadOnlyList<ExportCell>>();
        var multi = 0;
        foreach (var item in group)
        {
            var cells = item.Cells;
            var values = new string[columns];
            var styles = new TextGlyph?[columns];
            foreach (var cell in cells)
            {
                var centre = (cell.Left + cell.Right) / 2;
                // Picks the last boundary at or left of the centre; clamping keeps a centre that
                // falls outside the boundaries in a valid column.
                var column = Math.Clamp(boundaries.FindLastIndex(e => e <= centre), 0, columns - 1);
                values[column] = string.IsNullOrEmpty(values[column]) ? cell.Text : $"{values[column]} {cell.Text}";
                // The first fragment in a column sets that column's style; empty columns keep a
                // null style, which Cell checks for.
                styles[column] ??= cell.First;
            }
            if (values.Count(c => !string.IsNullOrEmpty(c)) >= 2) multi++;
            rows.Add([.. values.Select((text, column) => Cell(text ?? "", styles[column]!))]);
        }
        // Avoid promoting ordinary two-column prose to a table unless most rows have the paired shape.
        if (multi < group.Count * 0.7) return null;
        var widths = new List<double>();
        // Column widths are the distance between adjacent boundaries, floored at 10.
        for (var column = 0; column < columns; column++) widths.Add(Math.Max(10, boundaries[column + 1] - Math.Max(boundaries[column], left - 1)));
        return new ExportTable
        {
            Box = new PdfRectangle(left, group.Min(r => r.Row.Bottom), right, group.Max(r => r.Row.Top)),
            Rows = rows,
            ColumnWidths = widths
        };
    }

    /// <summary>
    /// Empty text gives a cell with no runs; a null style falls back to Times New Roman at size 11
    /// in opaque black.
    /// </summary>
    private static ExportCell Cell(string text, TextGlyph style) => new()
    {
        Runs = text.Length == 0 ? [] :
        [
            new ExportRun
            {
                Text = text,
                Font = style is null ? "Times New Roman" : PageAnalyzer.FamilyName(style.Font),
                Size = style is null ? 11 : Math.Round(style.FontSize, 1),
                Bold = style is not null && PageAnalyzer.IsBold(style.Font),
                Italic = style is not null && PageAnalyzer.IsItalic(style.Font),
                Argb = style?.Source.FillArgb ?? 0xFF000000
            }
        ]
    };
}
