/*
 * Turns the template packet of an XFA form into a tree of subform, field, draw and exclGroup
 * nodes, plus the page set that describes pages and content areas. Parse finds the root subform,
 * and ParseNode then dispatches each element by its local name to a per-kind parser. Every
 * per-kind parser first calls ParseCommon for the shared attributes, styles, breaks, events and
 * validation, and then reads its own child elements. Each node gets a parent link as it is built,
 * and the finished tree goes to XfaTemplate.Index. Absent or unparsable attributes fall back to
 * fixed defaults rather than raising errors.
 */
using System.Globalization;
using System.Xml.Linq;

namespace Garrobex.Pdf.Xfa;

/// <summary>XFA 템플릿(namespace 없음) 패킷 파싱 — subform/pageSet/contentArea/field/draw, 스타일 요소(packets/SPEC.md).</summary>
internal static class XfaTemplateParser
{
    public static XfaTemplate Parse(XElement templateRoot)
    {
        // Only the direct children of the template element are searched for the root subform. A
        // template without one fails at once with a PdfException.
        XElement? rootSub = templateRoot.Elements().FirstOrDefault(e => e.Name.LocalName == "subform")
                            ?? throw new PdfException("XFA template has no root subform.");
        var t = new XfaTemplate();
        // The cast is sound because the "subform" case of ParseNode always returns an XfaSubform.
        // The root gets no parent.
        var root = (XfaSubform)ParseNode(rootSub, null)!;
        t.Root = root;
        // A page set declared on the root wins. Otherwise the first one found by a depth-first
        // walk of nested subforms is used.
        t.PageSet = root.PageSet ?? FindPageSet(root);
        // Index runs only after Root and PageSet are assigned, so it receives the complete tree.
        t.Index(root);
        return t;
    }

    /// <summary>
    /// Checks this subform's own page set before its children, in document order, so the
    /// shallowest, earliest match is returned. It descends only into XfaSubform children, which
    /// include areas but not exclGroups.
    /// </summary>
    static XfaPageSet? FindPageSet(XfaSubform s)
    {
        if (s.PageSet != null) return s.PageSet;
        foreach (var c in s.Children)
            if (c is XfaSubform cs) { var ps = FindPageSet(cs); if (ps != null) return ps; }
        return null;
    }

    /// <summary>
    /// Unknown element names yield null. Every caller drops null results instead of adding them to
    /// a child list.
    /// </summary>
    static XfaNode? ParseNode(XElement e, XfaNode? parent) => e.Name.LocalName switch
    {
        "subform" => ParseSubform(e, parent, isArea: false),
        "area" => ParseSubform(e, parent, isArea: true),
        "field" => ParseField(e, parent),
        "draw" => ParseDraw(e, parent),
        "exclGroup" => ParseExclGroup(e, parent),
        _ => null,
    };

    /// <summary>공통 속성 + 스타일(font/para/margin/border) + break/event 서브요소.</summary>
    static void ParseCommon(XElement e, XfaNode n, XfaNode? parent)
    {
        // Absent attributes stay null here. Measurements go through XfaMeasure.ToPtOrNull, so a
        // missing size is kept distinct from zero.
        n.Element = e; n.Parent = parent;
        n.Name = A(e, "name"); n.Id = A(e, "id");
        n.X = XfaMeasure.ToPtOrNull(A(e, "x")); n.Y = XfaMeasure.ToPtOrNull(A(e, "y"));
        n.W = XfaMeasure.ToPtOrNull(A(e, "w")); n.H = XfaMeasure.ToPtOrNull(A(e, "h"));
        n.MinW = XfaMeasure.ToPtOrNull(A(e, "minW")); n.MinH = XfaMeasure.ToPtOrNull(A(e, "minH"));
        n.MaxW = XfaMeasure.ToPtOrNull(A(e, "maxW")); n.MaxH = XfaMeasure.ToPtOrNull(A(e, "maxH"));
        n.Presence = ParsePresence(A(e, "presence"));
        // A missing or unrecognised anchorType falls back to TopLeft.
        n.Anchor = A(e, "anchorType") switch
        {
            "topCenter" => XfaAnchor.TopCenter, "topRight" => XfaAnchor.TopRight,
            "middleLeft" => XfaAnchor.MiddleLeft, "middleCenter" => XfaAnchor.MiddleCenter,
            "middleRight" => XfaAnchor.MiddleRight, "bottomLeft" => XfaAnchor.BottomLeft,
            "bottomCenter" => XfaAnchor.BottomCenter, "bottomRight" => XfaAnchor.BottomRight,
            _ => XfaAnchor.TopLeft,
        };
        // ColSpan is written only for a positive integer. Zero, negative or unparsable values
        // leave the node's default untouched.
        if (int.TryParse(A(e, "colSpan"), out int cs) && cs > 0) n.ColSpan = cs;
        n.Access = A(e, "access") ?? "open";
        // Child elements are handled in document order. A repeated margin, border, font or para
        // replaces the earlier one, while events keep accumulating.
        foreach (var c in e.Elements())
        {
            switch (c.Name.LocalName)
            {
                case "margin": n.Margin = ParseMargin(c); break;
                case "border": n.Border = ParseBorder(c); break;
                case "font": n.Font = ParseFont(c); break;
                case "para": n.Para = ParsePara(c); break;
                // A breakBefore with targetType pageArea, contentArea or no targetType sets the
                // flag true. Any other targetType assigns false and can clear a flag set by an
                // earlier element.
                case "breakBefore": n.BreakBefore = A(c, "targetType") is "pageArea" or "contentArea" or null; break;
                case "breakAfter": n.BreakAfter = A(c, "targetType") is "pageArea" or "contentArea" or null; break;
                case "break":
                {
                    // The combined break element can only turn the flags on, never off.
                    string? br = A(c, "before"), af = A(c, "after");
                    if (br == "pageArea" || br == "contentArea") n.BreakBefore = true;
                    if (af == "pageArea" || af == "contentArea") n.BreakAfter = true;
                    break;
                }
                case "event":
                {
                    // A script that is empty or whitespace adds no event. FormCalc is detected by
                    // a case-insensitive "formcalc" in contentType, so a missing contentType
                    // counts as not FormCalc.
                    var script = c.Elements().FirstOrDefault(x => x.Name.LocalName == "script");
                    if (script != null && !string.IsNullOrWhiteSpace(script.Value))
                    {
                        n.Events.Add(new XfaEvent
                        {
                            Activity = A(c, "activity") ?? "click", Ref = A(c, "ref"), Name = A(c, "name"),
                            Script = script.Value,
                            IsFormCalc = (A(script, "contentType") ?? "").Contains("formcalc", StringComparison.OrdinalIgnoreCase),
                        });
                    }
                    // A single event element can produce two XfaEvent entries, one for its script
                    // and one for its submit, both with the same activity, ref and name.
                    var sub = c.Elements().FirstOrDefault(x => x.Name.LocalName == "submit");
                    if (sub != null)
                    {
                        // An empty xdpContent becomes null. EmbedPdf is true when embedPDF is "1"
                        // or "true", or when xdpContent mentions "pdf".
                        string x = A(sub, "xdpContent") ?? "";
                        n.Events.Add(new XfaEvent
                        {
                            Activity = A(c, "activity") ?? "click", Ref = A(c, "ref"), Name = A(c, "name"),
                            Submit = new XfaSubmitInfo
                            {
                                Target = (A(sub, "target") ?? "").Trim(), Format = A(sub, "format") ?? "xdp",
                                XdpContent = x.Length > 0 ? x : null, TextEncoding = A(sub, "textEncoding") ?? "UTF-8",
                                EmbedPdf = A(sub, "embedPDF") is "1" or "true" || x.Contains("pdf", StringComparison.OrdinalIgnoreCase),
                            },
                        });
                    }
                    break;
                }
                case "calculate":
                {
                    var script = c.Elements().FirstOrDefault(x => x.Name.LocalName == "script");
                    if (script != null && !string.IsNullOrWhiteSpace(script.Value))
                    {
                        // Calculate scripts are stored as events with the fixed activity
                        // "calculate" and carry no Ref or Name.
                        n.Events.Add(new XfaEvent
                        {
                            Activity = "calculate", Script = script.Value,
                            IsFormCalc = (A(script, "contentType") ?? "").Contains("formcalc", StringComparison.OrdinalIgnoreCase),
                        });
                    }
                    break;
                }
                case "validate":
                {
                    // The validate info is created on the first validate element and reused by
                    // later ones. A nullTest attribute replaces the stored value only when it is
                    // present.
                    var va = n.Validate ??= new XfaValidateInfo();
                    va.NullTest = A(c, "nullTest") ?? va.NullTest;
                    var script = c.Elements().FirstOrDefault(x => x.Name.LocalName == "script");
                    if (script != null && !string.IsNullOrWhiteSpace(script.Value))
                        n.Events.Add(new XfaEvent
                        {
                            Activity = "validate", Script = script.Value,
                            IsFormCalc = (A(script, "contentType") ?? "").Contains("formcalc", StringComparison.OrdinalIgnoreCase),
                        });
                    // Message texts are routed by their name attribute. Any name other than
                    // nullTest or formatTest, including none, goes to ScriptMessage, and the last
                    // text of each kind wins.
                    var msg = c.Elements().FirstOrDefault(x => x.Name.LocalName == "message");
                    if (msg != null)
                        foreach (var t in msg.Elements().Where(x => x.Name.LocalName == "text"))
                        {
                            string s = t.Value.Trim();
                            switch (A(t, "name"))
                            {
                                case "nullTest": va.NullMessage = s; break;
                                case "formatTest": va.FormatMessage = s; break;
                                default: va.ScriptMessage = s; break;
                            }
                        }
                    break;
                }
                case "assist":
                {
                    // Only the toolTip of assist is kept, trimmed. Other assist content is
                    // ignored.
                    var tt = c.Elements().FirstOrDefault(x => x.Name.LocalName == "toolTip");
                    if (tt != null) n.ToolTip = tt.Value.Trim();
                    break;
                }
            }
        }
    }

    static XfaSubform ParseSubform(XElement e, XfaNode? parent, bool isArea)
    {
        var s = new XfaSubform { IsArea = isArea };
        // ParseCommon runs first, so the Element, Parent and style fields are set before
        // layout-specific data is read.
        ParseCommon(e, s, parent);
        s.Layout = ParseLayout(A(e, "layout"));
        // Widths are separated by spaces, with empty pieces dropped. Each piece becomes points
        // with a fallback of 0, so "1in junk" still gives two entries.
        string? cw = A(e, "columnWidths");
        if (!string.IsNullOrWhiteSpace(cw))
            s.ColumnWidths = cw.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(x => XfaMeasure.ToPt(x, 0)).ToArray();

        // This second pass over the same children picks up structure, while ParseCommon's pass
        // handled styles. Each child node receives this subform as its parent.
        foreach (var c in e.Elements())
        {
            switch (c.Name.LocalName)
            {
                case "subform": case "area": case "draw": case "field": case "exclGroup":
                    var child = ParseNode(c, s);
                    if (child != null) s.Children.Add(child);
                    break;
                case "pageSet":
                    // If more than one pageSet is present, the last one replaces the earlier ones.
                    s.PageSet = ParsePageSet(c, s);
                    break;
                case "occur":
                    // Min and max default to 1. Initial defaults to the larger of 1 and min:
                    // min="3" gives initial 3, and min="0" gives initial 1.
                    s.OccurMin = Int(A(c, "min"), 1);
                    s.OccurMax = Int(A(c, "max"), 1);
                    s.OccurInitial = Int(A(c, "initial"), Math.Max(1, s.OccurMin));
                    break;
                case "variables":
                    foreach (var v in c.Elements())
                    {
                        string? nm = A(v, "name");
                        // Variables without a name are skipped. Kind keeps the element's local
                        // name, Text its full text value, and each ref child is added trimmed.
                        if (string.IsNullOrEmpty(nm)) continue;
                        var vr = new XfaVariable { Name = nm, Kind = v.Name.LocalName, Text = v.Value };
                        foreach (var r in v.Elements().Where(x => x.Name.LocalName == "ref")) vr.Refs.Add(r.Value.Trim());
                        s.Variables.Add(vr);
                    }
                    break;
            }
        }
        return s;
    }

    static XfaExclGroup ParseExclGroup(XElement e, XfaNode? parent)
    {
        var g = new XfaExclGroup();
        ParseCommon(e, g, parent);
        // Only field, draw and subform children are accepted. Fields get a back-reference to the
        // group so they can find their siblings.
        g.Layout = ParseLayout(A(e, "layout"));
        foreach (var c in e.Elements())
        {
            if (c.Name.LocalName is "field" or "draw" or "subform")
            {
                var child = ParseNode(c, g);
                if (child != null)
                {
                    if (child is XfaField f) f.Group = g;
                    g.Children.Add(child);
                }
            }
        }
        return g;
    }

    static XfaField ParseField(XElement e, XfaNode? parent)
    {
        var f = new XfaField();
        ParseCommon(e, f, parent);
        foreach (var c in e.Elements())
        {
            switch (c.Name.LocalName)
            {
                case "ui": f.Ui = ParseUi(c); break;
                case "value": f.Value = ParseValue(c); break;
                case "caption": f.Caption = ParseCaption(c); break;
                case "items":
                    // Each items element becomes its own XfaItems entry in document order. Save is
                    // true only for "1" or "true", and every child's text is trimmed.
                    var items = new XfaItems { Save = A(c, "save") is "1" or "true" };
                    foreach (var it in c.Elements()) items.Values.Add((it.Value ?? "").Trim());
                    f.Items.Add(items); break;
            }
        }
        return f;
    }

    static XfaDraw ParseDraw(XElement e, XfaNode? parent)
    {
        var d = new XfaDraw();
        ParseCommon(e, d, parent);
        // A draw reads only ui and value. Other children, such as a caption, are not read here.
        foreach (var c in e.Elements())
            switch (c.Name.LocalName)
            {
                case "ui": d.Ui = ParseUi(c); break;
                case "value": d.Value = ParseValue(c); break;
            }
        return d;
    }

    static XfaPageSet ParsePageSet(XElement e, XfaSubform owner)
    {
        // Nested page sets are flattened into one list of page areas in document order, and the
        // nested set's name is dropped.
        var ps = new XfaPageSet { Name = A(e, "name") };
        foreach (var c in e.Elements())
        {
            switch (c.Name.LocalName)
            {
                case "pageArea": ps.PageAreas.Add(ParsePageArea(c, owner)); break;
                case "pageSet": ps.PageAreas.AddRange(ParsePageSet(c, owner).PageAreas); break; // 중첩은 평탄화
            }
        }
        return ps;
    }

    static XfaPageArea ParsePageArea(XElement e, XfaSubform owner)
    {
        // The owner subform, not the page area, becomes the parent of decoration nodes parsed
        // inside this page area.
        var pa = new XfaPageArea { Name = A(e, "name"), Id = A(e, "id") };
        foreach (var c in e.Elements())
        {
            switch (c.Name.LocalName)
            {
                case "medium":
                {
                    // A landscape orientation swaps the sides: short 612 and long 792 give a 792
                    // by 612 page. Any other orientation keeps the short side as the width.
                    double sw = XfaMeasure.ToPt(A(c, "short"), 612);
                    double lg = XfaMeasure.ToPt(A(c, "long"), 792);
                    bool land = A(c, "orientation") == "landscape";
                    pa.Width = land ? lg : sw;
                    pa.Height = land ? sw : lg;
                    break;
                }
                case "contentArea":
                    // Missing w and h take the page size as read so far. A medium element that
                    // appears after this contentArea does not affect them.
                    pa.ContentAreas.Add(new XfaContentArea
                    {
                        Name = A(c, "name"), X = XfaMeasure.ToPt(A(c, "x"), 0), Y = XfaMeasure.ToPt(A(c, "y"), 0),
                        W = XfaMeasure.ToPt(A(c, "w"), pa.Width), H = XfaMeasure.ToPt(A(c, "h"), pa.Height),
                    });
                    break;
                case "occur":
                    // Page occurrence reads only min and max, both defaulting to 1.
                    pa.OccurMin = Int(A(c, "min"), 1);
                    pa.OccurMax = Int(A(c, "max"), 1);
                    break;
                case "field": case "subform": case "area": case "draw": case "exclGroup":
                    // Form nodes placed on a page area are kept as decorations rather than added
                    // to the flow content.
                    var dec = ParseNode(c, owner);
                    if (dec != null) pa.Decorations.Add(dec);
                    break;
            }
        }
        // Without a declared content area, one is inset 36 on every side. A 612 by 792 page gives
        // x 36, y 36, w 540, h 720.
        if (pa.ContentAreas.Count == 0)
            pa.ContentAreas.Add(new XfaContentArea { X = 36, Y = 36, W = pa.Width - 72, H = pa.Height - 72 });
        return pa;
    }

    /// <summary>
    /// Missing insets are 0 on that side.
    /// </summary>
    static XfaMargin ParseMargin(XElement c) => new()
    {
        Left = XfaMeasure.ToPt(A(c, "leftInset"), 0),
        Right = XfaMeasure.ToPt(A(c, "rightInset"), 0),
        Top = XfaMeasure.ToPt(A(c, "topInset"), 0),
        Bottom = XfaMeasure.ToPt(A(c, "bottomInset"), 0),
    };

    /// <summary>
    /// Bold, italic and underline are assigned only when their attribute is present, so a font
    /// without them keeps the defaults. Underline values "1" and "2" both mean underlined, and the
    /// color comes from fill/color.
    /// </summary>
    static XfaFont ParseFont(XElement c)
    {
        var f = new XfaFont { Typeface = A(c, "typeface"), Size = XfaMeasure.ToPtOrNull(A(c, "size")) };
        string? weight = A(c, "weight");
        if (weight != null) f.Bold = weight == "bold";
        string? posture = A(c, "posture");
        if (posture != null) f.Italic = posture == "italic";
        string? ul = A(c, "underline");
        if (ul != null) f.Underline = ul is "1" or "2";
        var fill = c.Elements().FirstOrDefault(x => x.Name.LocalName == "fill");
        var color = fill?.Elements().FirstOrDefault(x => x.Name.LocalName == "color");
        if (color != null) f.Color = XfaMeasure.Color(A(color, "value"));
        return f;
    }

    /// <summary>
    /// Every paragraph setting stays null when absent, leaving the choice of value to the consumer.
    /// </summary>
    static XfaPara ParsePara(XElement c) => new()
    {
        HAlign = A(c, "hAlign"),
        VAlign = A(c, "vAlign"),
        SpaceAbove = XfaMeasure.ToPtOrNull(A(c, "spaceAbove")),
        SpaceBelow = XfaMeasure.ToPtOrNull(A(c, "spaceBelow")),
        MarginLeft = XfaMeasure.ToPtOrNull(A(c, "marginLeft")),
        MarginRight = XfaMeasure.ToPtOrNull(A(c, "marginRight")),
        TextIndent = XfaMeasure.ToPtOrNull(A(c, "textIndent")),
        LineHeight = XfaMeasure.ToPtOrNull(A(c, "lineHeight")),
    };

    static XfaEdge ParseEdge(XElement c)
    {
        // Stroke defaults to "solid". Thickness is written only when it parses, otherwise the
        // edge's default stays.
        var ed = new XfaEdge { Presence = ParsePresence(A(c, "presence")), Stroke = A(c, "stroke") ?? "solid" };
        if (XfaMeasure.TryToPt(A(c, "thickness"), out double th)) ed.Thickness = th;
        var color = c.Elements().FirstOrDefault(x => x.Name.LocalName == "color");
        if (color != null) ed.Color = XfaMeasure.Color(A(color, "value"));
        return ed;
    }

    static XfaFill ParseFill(XElement c)
    {
        var fill = new XfaFill { Presence = ParsePresence(A(c, "presence")) };
        var color = c.Elements().FirstOrDefault(x => x.Name.LocalName == "color");
        // A missing color element, or one XfaMeasure.Color cannot read, yields {1,1,1}.
        fill.Color = color == null ? new[] { 1.0, 1, 1 } : XfaMeasure.Color(A(color, "value")) ?? new[] { 1.0, 1, 1 };
        return fill;
    }

    static XfaBorder ParseBorder(XElement c)
    {
        var b = new XfaBorder { Presence = ParsePresence(A(c, "presence")), Hand = A(c, "hand") ?? "even" };
        // Up to four edges are taken in order. With none, a default edge is used. Missing slots
        // repeat a clone of the last edge: two edges give e0, e1, then two clones of e1.
        var edges = c.Elements().Where(x => x.Name.LocalName == "edge").Select(ParseEdge).ToList();
        if (edges.Count == 0) edges.Add(new XfaEdge());
        for (int i = 0; i < 4; i++)
            b.Edges[i] = i < edges.Count ? edges[i] : edges[edges.Count - 1].Clone();
        var fill = c.Elements().FirstOrDefault(x => x.Name.LocalName == "fill");
        // The fill is set only when a fill element exists, so otherwise the border keeps its
        // default fill.
        if (fill != null) b.Fill = ParseFill(fill);
        return b;
    }

    static XfaUi ParseUi(XElement c)
    {
        var ui = new XfaUi();
        // extras/picture 제외한 첫 요소가 위젯
        var widget = c.Elements().FirstOrDefault(x =>
            x.Name.LocalName is not ("extras" or "picture"));
        if (widget == null) return ui;
        ui.Kind = widget.Name.LocalName switch
        {
            "textEdit" => XfaUiKind.TextEdit,
            "numericEdit" => XfaUiKind.NumericEdit,
            "dateTimeEdit" => XfaUiKind.DateTimeEdit,
            "checkButton" => XfaUiKind.CheckButton,
            "choiceList" => XfaUiKind.ChoiceList,
            "button" => XfaUiKind.Button,
            "imageEdit" => XfaUiKind.ImageEdit,
            "signature" => XfaUiKind.Signature,
            "barcode" => XfaUiKind.Barcode,
            "passwordEdit" => XfaUiKind.PasswordEdit,
            _ => XfaUiKind.Default,
        };
        // These attributes are read for every widget kind with fixed defaults, so for example a
        // checkButton also receives ChoiceOpen "userControl".
        ui.MultiLine = A(widget, "multiLine") is "1" or "true";
        ui.CheckMark = A(widget, "mark") ?? "default";
        ui.CheckShape = A(widget, "shape") ?? "square";
        ui.CheckSize = XfaMeasure.ToPtOrNull(A(widget, "size"));
        ui.ChoiceOpen = A(widget, "open") ?? "userControl";
        ui.Password = ui.Kind == XfaUiKind.PasswordEdit;
        // 바코드 종류 + 변수.
        if (ui.Kind == XfaUiKind.Barcode)
        {
            // The barcode type is lower-cased, with "pdf417" as the default. Columns and rows fall
            // back to 0, the error correction level to -1, and module sizes to 0.
            ui.BarcodeType = (A(widget, "type") ?? "pdf417").ToLowerInvariant();
            ui.BarcodeColumns = Int(A(widget, "dataColumnCount"), 0);
            ui.BarcodeRows = Int(A(widget, "dataRowCount"), 0);
            ui.BarcodeEcLevel = Int(A(widget, "errorCorrectionLevel"), -1);
            ui.BarcodeModuleWidth = XfaMeasure.ToPt(A(widget, "moduleWidth"), 0);
            ui.BarcodeModuleHeight = XfaMeasure.ToPt(A(widget, "moduleHeight"), 0);
        }
        // The widget's own border, margin and comb children are stored on the ui, separate from
        // the node-level border and margin.
        foreach (var e in widget.Elements())
        {
            switch (e.Name.LocalName)
            {
                case "border": ui.Border = ParseBorder(e); break;
                case "margin": ui.Margin = ParseMargin(e); break;
                case "comb": ui.CombCells = Int(A(e, "numberOfCells"), 0); break;
            }
        }
        return ui;
    }

    static XfaValue? ParseValue(XElement c)
    {
        // Only the first child element counts. An empty value element yields null, and unlisted
        // kinds still return a value carrying just Kind.
        var v = c.Elements().FirstOrDefault();
        if (v == null) return null;
        var val = new XfaValue { Kind = v.Name.LocalName };
        switch (v.Name.LocalName)
        {
            case "text": case "date": case "time": case "dateTime": case "integer": case "decimal": case "boolean": case "float":
                val.Text = XfaText.FromPlain(v.Value);
                val.MaxChars = Int(A(v, "maxChars"), 0);
                break;
            case "exData":
                // HTML content uses the first body descendant, or the whole exData element when
                // there is none. Note that exData reads maxLength, while the plain kinds read
                // maxChars.
                if ((A(v, "contentType") ?? "").Contains("html", StringComparison.OrdinalIgnoreCase))
                {
                    var body = v.Descendants().FirstOrDefault(x => x.Name.LocalName == "body") ?? v;
                    val.Text = XfaText.FromXhtml(body);
                }
                else val.Text = XfaText.FromPlain(v.Value);
                val.MaxChars = Int(A(v, "maxLength"), 0);
                break;
            case "image":
                val.ImageContentType = A(v, "contentType");
                val.ImageAspect = A(v, "aspect") ?? "fit";
                // Image data is the Base64 of the trimmed text. Content that fails to decode
                // leaves ImageData null instead of failing the parse.
                try { val.ImageData = Convert.FromBase64String(v.Value.Trim()); } catch { val.ImageData = null; }
                break;
            case "line":
                // The slope defaults to a backslash. A line without an edge child gets a default
                // XfaEdge.
                val.LineSlope = A(v, "slope") ?? "\\";
                var le = v.Elements().FirstOrDefault(x => x.Name.LocalName == "edge");
                val.LineEdge = le != null ? ParseEdge(le) : new XfaEdge();
                break;
            case "rectangle": case "arc":
                // Rectangles and arcs are parsed with the border reader, so they get the same
                // four-edge expansion and fill.
                val.Shape = ParseBorder(v);
                break;
        }
        return val;
    }

    static XfaCaption ParseCaption(XElement c)
    {
        // Placement defaults to "left". Reserve stays null when absent, leaving the sizing
        // decision to the consumer.
        var cap = new XfaCaption
        {
            Placement = A(c, "placement") ?? "left",
            Reserve = XfaMeasure.ToPtOrNull(A(c, "reserve")),
            Presence = ParsePresence(A(c, "presence")),
        };
        foreach (var e in c.Elements())
            switch (e.Name.LocalName)
            {
                case "font": cap.Font = ParseFont(e); break;
                case "para": cap.Para = ParsePara(e); break;
                case "margin": cap.Margin = ParseMargin(e); break;
                // Only the text of the caption's value is kept. An image or an empty value leaves
                // the text null.
                case "value": cap.Text = ParseValue(e)?.Text; break;
            }
        return cap;
    }

    /// <summary>
    /// Returns null for an absent attribute, which is what every "?? default" above relies on.
    /// </summary>
    static string? A(XElement e, string name) => e.Attribute(name)?.Value;
    /// <summary>
    /// Parses with the invariant culture. An absent or non-integer string such as "abc" returns the
    /// fallback.
    /// </summary>
    static int Int(string? s, int fallback) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : fallback;
    /// <summary>
    /// A missing or unrecognised presence means Visible.
    /// </summary>
    static XfaPresence ParsePresence(string? s) => s switch
    {
        "hidden" => XfaPresence.Hidden, "invisible" => XfaPresence.Invisible,
        "inactive" => XfaPresence.Inactive, _ => XfaPresence.Visible,
    };
    /// <summary>
    /// A missing or unrecognised layout means Position.
    /// </summary>
    static XfaLayoutKind ParseLayout(string? s) => s switch
    {
        "tb" => XfaLayoutKind.Tb, "lr-tb" => XfaLayoutKind.LrTb, "rl-tb" => XfaLayoutKind.RlTb,
        "table" => XfaLayoutKind.Table, "row" => XfaLayoutKind.Row, _ => XfaLayoutKind.Position,
    };
}
