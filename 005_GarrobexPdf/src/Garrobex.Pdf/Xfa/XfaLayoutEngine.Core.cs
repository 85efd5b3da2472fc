namespace Garrobex.Pdf.Xfa;

/// <summary>
/// Lays an XFA form out on pages. Every node is measured first: positioned children at their
/// x and y, flowed ones stacked (tb), in wrapped lines (lr-tb, rl-tb) or in table rows set in
/// the table's columns, growable widths and heights taken from their text with
/// <see cref="XfaTextLayouter"/>. The root is then poured into the content areas of the
/// page areas in order: a growable flowed subform splits between its rows when it runs past
/// the bottom of a content area, a fixed-size node moves whole to the next one, and breaks
/// start a new content area. Hidden nodes take no room; invisible ones take room but are not drawn.
/// </summary>
internal sealed class XfaLayoutEngine
{
    /// <summary>
    /// Slack for height and width tests, so a box that fits up to rounding is not pushed on to the
    /// next line or content area.
    /// </summary>
    private const double Eps = 0.01;
    /// <summary>
    /// Pouring stops once this many pages exist, even if content is left over.
    /// </summary>
    private const int MaxPages = 2000;

    private readonly XfaTemplate _template;
    private readonly XfaFonts _fonts;
    private readonly XfaLayoutResult _result = new();
    private readonly List<XfaPageArea> _areas;
    /// <summary>
    /// _areaIndex indexes _areas, _usedOfArea counts pages made from that area so far,
    /// _contentIndex is the content area of the current page being filled.
    /// </summary>
    private int _areaIndex, _usedOfArea, _contentIndex;
    private XfaLayoutPage? _page;
    /// <summary>
    /// While _areaHasContent is false, a box is placed even if too tall, so pouring always moves
    /// on. _breakPending makes the next row start a new content area. Both are reset for each
    /// content area.
    /// </summary>
    private bool _areaHasContent, _breakPending;

    public XfaLayoutEngine(XfaTemplate template, XfaFonts fonts)
    {
        _template = template;
        _fonts = fonts;
        // Page areas without a content area are dropped, since nothing could be poured into them.
        _areas = template.PageSet?.PageAreas.Where(a => a.ContentAreas.Count > 0).ToList() ?? [];
        if (_areas.Count == 0)
        {
            // No page set: one Letter page with half-inch margins.
            var letter = new XfaPageArea();
            // 36 points is half an inch; 72 takes that margin off both sides.
            letter.ContentAreas.Add(new XfaContentArea { X = 36, Y = 36, W = letter.Width - 72, H = letter.Height - 72 });
            _areas.Add(letter);
        }
    }

    /// <summary>Lays the form out; there is always at least one page.</summary>
    public XfaLayoutResult Run()
    {
        // The first page must exist before measuring, because the root takes its width from the
        // first content area. It is not measured again for later content areas.
        NextContentArea();
        var root = Measure(_template.Root, Area.W, false);
        Continuation? rest = null;
        while (root is not null)
        {
            var ca = Area;
            var placed = Place(root, rest, ca.X, ca.Y, ca.H);
            if (placed.Item is not null) _page!.Items.Add(placed.Item);
            rest = placed.Rest;
            if (rest is null || _result.Pages.Count >= MaxPages) break;
            NextContentArea();
        }
        return _result;
    }

    // ------------------------------------------------------------------ pages

    private XfaContentArea Area => _page!.Area.ContentAreas[_contentIndex];

    /// <summary>Moves on to the next content area of the page, or to a new page.</summary>
    private void NextContentArea()
    {
        if (_page is not null && _contentIndex + 1 < _page.Area.ContentAreas.Count) _contentIndex++;
        else NewPage();
        _areaHasContent = false;
        _breakPending = false;
    }

    /// <summary>
    /// Starts a page: the page areas are taken in order, each for as many pages as its occur
    /// allows (max -1: any number), the last for every page after that.
    /// </summary>
    private void NewPage()
    {
        if (_page is not null)
        {
            var current = _areas[_areaIndex];
            // An OccurMax of 0 or less never moves on, and the last page area is kept for every
            // page after the others are used up.
            if (current.OccurMax > 0 && _usedOfArea >= current.OccurMax && _areaIndex + 1 < _areas.Count)
            {
                _areaIndex++;
                _usedOfArea = 0;
            }
        }
        var area = _areas[_areaIndex];
        _page = new XfaLayoutPage { Area = area, Width = area.Width, Height = area.Height };
        _result.Pages.Add(_page);
        _usedOfArea++;
        _contentIndex = 0;

        // The page area's own draws and fields sit at their places on every page it makes.
        foreach (var decoration in area.Decorations)
        {
            var box = Measure(decoration, decoration.W ?? area.Width, false);
            if (box is null) continue;
            var (x, y) = Anchored(decoration, box.W, box.H);
            _page.Items.Add(MakeItem(box, x, y, null));
        }
    }

    // ------------------------------------------------------------------ measuring

    /// <summary>A measured node: size, place within its parent box, and children.</summary>
    private sealed class Box
    {
        public required XfaNode Node;
        public double X, Y, W, H;
        public List<Box> Children { get; } = [];

        /// <summary>For a growable flowed subform: the rows it may be split between.</summary>
        public List<Row>? Rows;
    }

    /// <summary>Boxes that go onto a page together; Top is below the container's top margin.</summary>
    private sealed class Row
    {
        public List<Box> Boxes { get; } = [];
        public double Top, Height;
    }

    /// <summary>
    /// forceW makes availW the width even over the node's own w, as table columns need. Hidden
    /// nodes and unknown node kinds measure to null and take no room.
    /// </summary>
    private Box? Measure(XfaNode node, double availW, bool forceW) => node switch
    {
        _ when node.IsHidden => null,
        XfaSubform s => MeasureContainer(s, s.Layout, s.Children, availW, forceW),
        XfaExclGroup g => MeasureContainer(g, g.Layout, g.Children, availW, forceW),
        XfaField f => MeasureField(f, availW, forceW),
        XfaDraw d => MeasureDraw(d, availW, forceW),
        _ => null,
    };

    /// <summary>
    /// The children to lay out, hidden ones left out. A repeatable subform straight from the
    /// template (not an instance a session made) stands for its initial occurrences.
    /// </summary>
    private static IEnumerable<XfaNode> Occurrences(IEnumerable<XfaNode> children)
    {
        foreach (var child in children)
        {
            if (child.IsHidden) continue;
            int count = 1;
            if (child is XfaSubform { IsRepeatable: true, TemplateSource: null } s)
                count = s is { OccurMin: 0, OccurInitial: 0 } ? 0 : Math.Max(s.OccurMin, Math.Max(1, s.OccurInitial));
            for (int i = 0; i < count; i++) yield return child;
        }
    }

    private Box MeasureContainer(XfaNode n, XfaLayoutKind layout, IEnumerable<XfaNode> children, double availW, bool forceW)
    {
        var m = n.Margin;
        var box = new Box { Node = n };
        double w = forceW ? availW : n.W ?? Clamp(availW, n.MinW, n.MaxW);
        // At least 1, so children are never measured at zero or negative width.
        double innerW = Math.Max(1, w - m.Horizontal);
        var kids = Occurrences(children).ToList();
        var rows = new List<Row>();
        double contentH = 0;

        switch (layout)
        {
            case XfaLayoutKind.Position:
            {
                double right = 0;
                foreach (var kid in kids)
                {
                    // A child with no width may reach from its x to the right edge of the content
                    // box.
                    var cb = Measure(kid, kid.W ?? Math.Max(1, innerW - (kid.X ?? 0)), false);
                    if (cb is null) continue;
                    var (x, y) = Anchored(kid, cb.W, cb.H);
                    cb.X = m.Left + x;
                    cb.Y = m.Top + y;
                    box.Children.Add(cb);
                    right = Math.Max(right, x + cb.W);
                    contentH = Math.Max(contentH, y + cb.H);
                }
                if (n.W is null && !forceW) w = Clamp(right + m.Horizontal, n.MinW, n.MaxW);
                // Only the root pours positioned children into successive content areas.
                if (ReferenceEquals(n, _template.Root))
                    foreach (var cb in box.Children.OrderBy(c => c.Y))
                        rows.Add(SingleRow(cb, cb.Y - m.Top));
                break;
            }
            case XfaLayoutKind.LrTb:
            case XfaLayoutKind.RlTb:
            {
                double lineX = 0;
                Row? line = null;
                foreach (var kid in kids)
                {
                    var cb = Measure(kid, innerW, false);
                    if (cb is null) continue;
                    // lineX > 0 stops a child wider than the line from leaving an empty line
                    // behind; it goes on a line of its own.
                    if (line is null || (lineX > 0 && lineX + cb.W > innerW + Eps))
                    {
                        if (line is not null) contentH += line.Height;
                        line = new Row { Top = contentH };
                        rows.Add(line);
                        lineX = 0;
                    }
                    cb.X = m.Left + (layout == XfaLayoutKind.RlTb ? innerW - lineX - cb.W : lineX);
                    cb.Y = m.Top + line.Top;
                    lineX += cb.W;
                    line.Height = Math.Max(line.Height, cb.H);
                    line.Boxes.Add(cb);
                    box.Children.Add(cb);
                }
                if (line is not null) contentH += line.Height;
                break;
            }
            case XfaLayoutKind.Table:
            {
                var columns = ColumnWidths((n as XfaSubform)?.ColumnWidths, kids, innerW);
                // With no width of its own, the table is as wide as its columns, not as wide as
                // its children.
                if (n.W is null && !forceW && columns.Length > 0) w = Clamp(columns.Sum() + m.Horizontal, n.MinW, n.MaxW);
                foreach (var kid in kids)
                {
                    var cb = kid is XfaSubform { Layout: XfaLayoutKind.Row } r
                        ? MeasureRow(r, r.Children, columns, innerW)
                        : Measure(kid, innerW, false);
                    if (cb is null) continue;
                    Stack(box, rows, cb, m, ref contentH);
                }
                break;
            }
            case XfaLayoutKind.Row:
                return MeasureRow(n, children, null, availW, forceW);
            default: // tb
                foreach (var kid in kids)
                {
                    var cb = Measure(kid, innerW, false);
                    if (cb is null) continue;
                    Stack(box, rows, cb, m, ref contentH);
                }
                break;
        }

        box.W = w;
        box.H = n.H ?? Clamp(contentH + m.Vertical, n.MinH, n.MaxH);
        // Only a subform that grows with its content can be split between content areas.
        if (n is XfaSubform && n.H is null && rows.Count > 0) box.Rows = rows;
        return box;
    }

    private static Row SingleRow(Box b, double top)
    {
        var row = new Row { Top = top, Height = b.H };
        row.Boxes.Add(b);
        return row;
    }

    /// <summary>Puts a child below the ones before it (tb), as a row of its own.</summary>
    private static void Stack(Box box, List<Row> rows, Box cb, XfaMargin m, ref double contentH)
    {
        cb.X = m.Left;
        cb.Y = m.Top + contentH;
        box.Children.Add(cb);
        rows.Add(SingleRow(cb, contentH));
        contentH += cb.H;
    }

    /// <summary>
    /// The table's column widths: those it names, and for a column it leaves open (none, or -1)
    /// the widest cell that sits in that column alone.
    /// </summary>
    private double[] ColumnWidths(double[]? given, List<XfaNode> rows, double innerW)
    {
        var cells = rows.OfType<XfaSubform>().Where(r => r.Layout == XfaLayoutKind.Row)
            .Select(r => Occurrences(r.Children).ToList()).ToList();
        // Without named widths the column count is the largest span total of a row. A span of -1
        // counts as one column here.
        int count = given?.Length
            ?? (cells.Count == 0 ? 0 : cells.Max(c => c.Sum(x => Math.Max(1, x.ColSpan))));
        var widths = new double[count];
        for (int j = 0; j < count; j++)
            widths[j] = given is not null && j < given.Length ? given[j] : -1;
        for (int j = 0; j < count; j++)
        {
            if (widths[j] > 0) continue;
            double widest = 0;
            foreach (var row in cells)
            {
                int col = 0;
                foreach (var cell in row)
                {
                    // Only cells spanning exactly one column count. A column with no such cell
                    // ends up 0 wide, and so does a named width of 0 or less.
                    if (col == j && cell.ColSpan == 1 && Measure(cell, innerW, false) is { } cb)
                        widest = Math.Max(widest, cb.W);
                    // A span of -1 takes the rest of the row, so later cells in that row match no
                    // column.
                    col += cell.ColSpan < 0 ? count : cell.ColSpan;
                }
            }
            widths[j] = widest;
        }
        return widths;
    }

    /// <summary>
    /// A row: cells left to right, each as wide as the table columns it spans (or its own
    /// width outside a table), all as tall as the tallest.
    /// </summary>
    private Box MeasureRow(XfaNode row, IEnumerable<XfaNode> cells, double[]? columns, double availW, bool forceW = false)
    {
        var m = row.Margin;
        var box = new Box { Node = row };
        double x = 0;
        int col = 0;
        foreach (var cell in Occurrences(cells))
        {
            Box? cb;
            if (columns is not null && col < columns.Length)
            {
                // A span is cut to the columns left, and -1 takes them all. Example: with 4
                // columns, a span-3 cell at column 2 gets columns 2 and 3.
                int span = cell.ColSpan < 0 ? columns.Length - col : Math.Min(cell.ColSpan, columns.Length - col);
                cb = Measure(cell, columns.Skip(col).Take(span).Sum(), true);
                col += span;
            }
            else cb = Measure(cell, cell.W ?? Math.Max(1, availW - m.Horizontal - x), false);
            if (cb is null) continue;
            cb.X = m.Left + x;
            cb.Y = m.Top;
            x += cb.W;
            box.Children.Add(cb);
        }
        double height = box.Children.Count == 0 ? 0 : box.Children.Max(c => c.H);
        // Every cell is stretched to the tallest one, so the cells line up.
        foreach (var cb in box.Children) cb.H = height;
        box.W = forceW ? availW : row.W ?? (columns is not null ? Math.Max(x + m.Horizontal, availW) : Clamp(x + m.Horizontal, row.MinW, row.MaxW));
        box.H = row.H ?? Clamp(height + m.Vertical, row.MinH, row.MaxH);
        return box;
    }

    private Box MeasureField(XfaField f, double availW, bool forceW)
    {
        var font = f.EffectiveFont();
        var para = f.EffectivePara();
        var m = f.Margin;
        var um = f.Ui.Margin ?? XfaMargin.Zero;
        var cap = f.Caption is { IsVisible: true } c ? c : null;
        var capFont = (cap?.Font ?? new XfaFont()).Over(font);
        var capPara = (cap?.Para ?? new XfaPara()).Over(para);
        var capMargin = cap?.Margin ?? XfaMargin.Zero;
        // Any placement other than top, bottom or inline, including none, puts the caption beside
        // the value.
        bool side = cap is not null && cap.Placement is not ("top" or "bottom" or "inline");
        bool stacked = cap is not null && cap.Placement is "top" or "bottom";
        // As the builder reserves it: the caption's unbroken width, margins and a point to spare.
        double capNatural = cap is null ? 0 : Layout(cap.Text!, capFont, capPara, 10000, false).MaxWidth + capMargin.Horizontal + 1;

        var text = f.RawValue is { } raw ? XfaText.FromPlain(raw) : f.Value?.Text ?? XfaText.FromPlain("");
        bool hasText = f.Ui.Kind is not (XfaUiKind.CheckButton or XfaUiKind.Button or XfaUiKind.Barcode
            or XfaUiKind.ImageEdit or XfaUiKind.Signature);
        double check = f.Ui.CheckSize ?? 10;
        double valueNatural = f.Ui.Kind == XfaUiKind.CheckButton ? check
            : hasText ? Layout(text, font, para, 10000, false).MaxWidth : 0;

        double w = forceW ? availW : f.W ?? Clamp(
            Math.Max(m.Horizontal + um.Horizontal + valueNatural + (side ? cap!.Reserve ?? capNatural : 0),
                     stacked ? m.Horizontal + capNatural : 0),
            f.MinW, f.MaxW);

        double h;
        if (f.H is { } fixedH) h = fixedH;
        else
        {
            double bw = Math.Max(1, w - m.Horizontal);
            // As in the builder, a side caption takes at most half the box unless it names its
            // reserve.
            double reserve = side ? cap!.Reserve ?? Math.Min(bw / 2, capNatural) : 0;
            double valueW = Math.Max(1, bw - reserve - um.Horizontal);
            double valueH = f.Ui.Kind == XfaUiKind.CheckButton ? check
                : hasText ? Layout(text, font, para, valueW, f.Ui.MultiLine).Height : 0;
            valueH += um.Vertical;
            double capH = 0;
            if (side) capH = Layout(cap!.Text!, capFont, capPara, Math.Max(1, reserve - capMargin.Horizontal), true).Height + capMargin.Vertical;
            else if (stacked) capH = cap!.Reserve ?? Layout(cap.Text!, capFont, capPara, Math.Max(1, bw - capMargin.Horizontal), true).Height + capMargin.Vertical;
            // Side captions share the height with the value; top and bottom ones add to it.
            h = Clamp(m.Vertical + (side ? Math.Max(valueH, capH) : valueH + capH), f.MinH, f.MaxH);
        }
        return new Box { Node = f, W = w, H = h };
    }

    private Box MeasureDraw(XfaDraw d, double availW, bool forceW)
    {
        var m = d.Margin;
        if (d.Value?.Text is { } text && d.Value.Kind is not ("image" or "line" or "rectangle" or "arc"))
        {
            var font = d.EffectiveFont();
            var para = d.EffectivePara();
            double w = forceW ? availW : d.W ?? Clamp(Layout(text, font, para, 10000, false).MaxWidth + m.Horizontal, d.MinW, d.MaxW);
            double h = d.H ?? Clamp(Layout(text, font, para, Math.Max(1, w - m.Horizontal), true).Height + m.Vertical, d.MinH, d.MaxH);
            return new Box { Node = d, W = w, H = h };
        }
        // Images, lines, rectangles and arcs have no natural size: they take their w and h, else
        // their minimums, else 0.
        return new Box { Node = d, W = forceW ? availW : d.W ?? d.MinW ?? 0, H = d.H ?? d.MinH ?? 0 };
    }

    private XfaLaidText Layout(XfaText text, XfaFont font, XfaPara para, double width, bool wrap)
        => XfaTextLayouter.Layout(text, font, para, width, _fonts, wrap);

    /// <summary>A growable size kept within its minimum and maximum (a maximum of 0 is none).</summary>
    private static double Clamp(double v, double? min, double? max)
    {
        // The maximum is applied first, so the minimum wins when the two clash: 50 with min 60 and
        // max 40 gives 60.
        if (max is > 0 && v > max.Value) v = max.Value;
        return Math.Max(v, min ?? 0);
    }

    /// <summary>The top-left corner of a positioned node, from its x and y and the anchor they name.</summary>
    private static (double X, double Y) Anchored(XfaNode n, double w, double h)
    {
        int a = (int)n.Anchor;
        // Relies on XfaAnchor's order: a % 3 is the column (left, centre, right) and a / 3 the
        // row. BottomRight (8) gives (x - w, y - h); MiddleCenter (4) gives (x - w/2, y - h/2).
        return ((n.X ?? 0) - w * (a % 3) / 2, (n.Y ?? 0) - h * (a / 3) / 2);
    }

    // ------------------------------------------------------------------ placing

    /// <summary>Where a split container goes on: its row, and inside that row's own split box.</summary>
    private sealed class Continuation
    {
        public int Row;
        public Continuation? Inner;
    }

    /// <summary>
    /// Used is the height taken below y. Placed false means nothing was put, and the caller must
    /// retry with the same continuation.
    /// </summary>
    private readonly record struct Placement(XfaLayoutItem? Item, double Used, Continuation? Rest, bool Placed);

    /// <summary>
    /// Puts a box (or what is left of it) at (x, y) with <paramref name="avail"/> points of
    /// height below. A box that doesn't fit is not placed, unless the content area is still
    /// empty; a growable flowed subform places the rows that fit and returns where it goes on.
    /// </summary>
    private Placement Place(Box b, Continuation? from, double x, double y, double avail)
    {
        if (b.Rows is null)
        {
            // In an empty content area a too-tall box is placed anyway and overflows, instead of
            // moving on for ever.
            if (b.H > avail + Eps && _areaHasContent)
                return new Placement(null, 0, from, false);
            var whole = MakeItem(b, x, y, null);
            _areaHasContent = true;
            if (b.Node.BreakAfter) _breakPending = true;
            return new Placement(whole, b.H, null, true);
        }

        var m = b.Node.Margin;
        var rows = b.Rows;
        int start = from?.Row ?? 0;
        // The resumed rows start at the continuation row, whose top becomes the item's top.
        double shift = rows[start].Top;
        var item = NewItem(b.Node, x, y, b.W, 0);
        item.ContinuesAbove = from is not null;
        double bottom = m.Top;
        // How far rows now sit from where they were measured, once a row split before them
        // has taken less room on this page than it measured.
        double adjust = 0;
        bool any = false;
        Continuation? rest = null;

        for (int i = start; i < rows.Count; i++)
        {
            var row = rows[i];
            var inner = i == start ? from?.Inner : null;
            double rowTop = m.Top + row.Top - shift + adjust;
            // A row resumed inside its own split box skips its breakBefore, which has already
            // taken effect.
            if (_breakPending || (inner is null && row.Boxes[0].Node.BreakBefore && _areaHasContent))
            {
                rest = new Continuation { Row = i, Inner = inner };
                break;
            }

            if (row.Boxes.Count == 1 && row.Boxes[0].Rows is not null)
            {
                var child = row.Boxes[0];
                double offset = child.Y - shift + adjust;
                var placed = Place(child, inner, x + child.X, y + offset, avail - offset);
                if (!placed.Placed)
                {
                    rest = new Continuation { Row = i, Inner = inner };
                    break;
                }
                placed.Item!.Parent = item;
                item.Children.Add(placed.Item);
                any = true;
                bottom = Math.Max(bottom, offset + placed.Used);
                // Example: a row measured 300 high whose rest took 180 here gives adjust -120, so
                // later rows move up 120.
                adjust = offset + placed.Used - (m.Top + row.Top + row.Height - shift);
                if (placed.Rest is not null)
                {
                    rest = new Continuation { Row = i, Inner = placed.Rest };
                    break;
                }
                continue;
            }

            if (rowTop + row.Height > avail + Eps && _areaHasContent)
            {
                rest = new Continuation { Row = i };
                break;
            }
            foreach (var cb in row.Boxes)
            {
                item.Children.Add(MakeItem(cb, x + cb.X, y + cb.Y - shift + adjust, item));
                if (cb.Node.BreakAfter) _breakPending = true;
            }
            _areaHasContent = true;
            any = true;
            bottom = Math.Max(bottom, rowTop + row.Height);
        }

        // If nothing fitted, the whole remainder moves to the next content area with the same
        // continuation.
        if (!any && rest is not null)
            return new Placement(null, 0, from, false);
        item.ContinuesBelow = rest is not null;
        // A finished container is at least its measured remaining height, so a minimum height
        // still holds. A split one ends below its last placed row.
        item.H = rest is null ? Math.Max(bottom + m.Bottom, b.H - shift + adjust) : bottom + m.Bottom;
        // The container's own breakAfter counts only once its last row is placed.
        if (rest is null && b.Node.BreakAfter) _breakPending = true;
        return new Placement(item, item.H, rest, true);
    }

    private static XfaLayoutItem NewItem(XfaNode node, double x, double y, double w, double h) => new()
    {
        Node = node, X = x, Y = y, W = w, H = h,
        Invisible = node.Presence == XfaPresence.Invisible,
    };

    /// <summary>The item of a whole box and of everything in it, at page position (x, y).</summary>
    private static XfaLayoutItem MakeItem(Box b, double x, double y, XfaLayoutItem? parent)
    {
        var item = NewItem(b.Node, x, y, b.W, b.H);
        item.Parent = parent;
        foreach (var cb in b.Children)
            item.Children.Add(MakeItem(cb, x + cb.X, y + cb.Y, item));
        return item;
    }
}
