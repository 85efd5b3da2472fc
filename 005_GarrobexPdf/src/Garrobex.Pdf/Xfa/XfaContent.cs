/*
 * Converts a field's content, either a plain value or an XHTML body, into paragraphs of runs that
 * each carry their own bold, italic, underline, size, typeface and colour, plus paragraph
 * alignment, margins and spacing. FromXhtml walks the element tree recursively: it passes down a
 * style run that each element clones and amends, and shares one current paragraph through a ref
 * parameter, so text and breaks from nested elements land in the same paragraph until a p element
 * closes it. Embed references stay as placeholder runs until Resolve swaps in their text, and
 * PlainText flattens the result back to a newline-separated string.
 */
using System.Text;
using System.Xml.Linq;

namespace Garrobex.Pdf.Xfa;

/// <summary>
/// Structured text for a template area: paragraphs of styled runs, parsed from the filler's
/// rich text (spans, paragraph attributes and embed references) or from a plain value.
/// </summary>
internal sealed class XfaText
{
    public List<XfaParagraph> Paragraphs { get; } = new();

    /// <summary>
    /// An unresolved embed run has empty Text, so a paragraph holding only embeds also counts as
    /// empty.
    /// </summary>
    public bool IsEmpty => Paragraphs.Count == 0 || Paragraphs.All(p => p.IsEmpty);

    /// <summary>The text without styling, with paragraphs and line breaks as newlines.</summary>
    public string PlainText
    {
        get
        {
            StringBuilder sb = new();
            for (int k = 0; k < Paragraphs.Count; k++)
            {
                // Paragraphs are joined by one '\n', the same character a line-break run gives, so
                // the two can't be told apart in the result; embed runs add their Text, which is
                // empty until resolved.
                if (k > 0) sb.Append('\n');
                foreach (XfaTextRun run in Paragraphs[k].Runs)
                    sb.Append(run.LineBreak ? "\n" : run.Text);
            }
            return sb.ToString();
        }
    }

    /// <summary>A plain value as unstyled paragraphs: one per paragraph separator, with line
    /// breaks at newlines and line separators.</summary>
    public static XfaText FromPlain(string s)
    {
        XfaText t = new();
        // Null or empty input still yields one empty paragraph, so layout always has at least one
        // paragraph.
        if (string.IsNullOrEmpty(s)) { t.Paragraphs.Add(new()); return t; }
        // CRLF and lone CR become LF first so each counts as one break; e.g. "a\r\n\r\nb" gives
        // one paragraph with runs a, break, break, b, since an empty line adds a break but no text
        // run.
        s = s.Replace("\r\n", "\n").Replace('\r', '\n');
        foreach (string paragraph in s.Split('\u2029'))
        {
            XfaParagraph p = new(); t.Paragraphs.Add(p);
            string[] lines = paragraph.Split('\n', '\u2028');
            for (int k = 0; k < lines.Length; k++)
            {
                if (k > 0) p.Runs.Add(new() { LineBreak = true });
                if (lines[k].Length > 0) p.Runs.Add(new() { Text = lines[k] });
            }
        }
        return t;
    }

    /// <summary>Every embed run given its referenced text; the text itself when there are no
    /// embed runs.</summary>
    public XfaText Resolve(Func<string, string?> resolve)
    {
        // That returned instance is the caller's own, so changing the result changes the source.
        if (!Paragraphs.Any(p => p.Runs.Any(r => r.EmbedId is not null))) return this;

        XfaText t = new();
        foreach (XfaParagraph src in Paragraphs)
        {
            XfaParagraph p = new()
            {
                HAlign = src.HAlign, SpaceAbove = src.SpaceAbove, SpaceBelow = src.SpaceBelow,
                MarginLeft = src.MarginLeft, MarginRight = src.MarginRight
            };
            foreach (XfaTextRun run in src.Runs)
            {
                // Clone is memberwise, so the copy shares its Color array with the original; a
                // resolver returning null leaves an empty run, not the placeholder.
                XfaTextRun next = run.Clone();
                if (run.EmbedId is not null) { next.Text = resolve(run.EmbedId) ?? ""; next.EmbedId = null; }
                p.Runs.Add(next);
            }
            t.Paragraphs.Add(p);
        }
        return t;
    }

    /// <summary>Parse the filler's XHTML into paragraphs and styled runs. A span with a width
    /// given as spacerun or tab count becomes spaces.</summary>
    public static XfaText FromXhtml(XElement body)
    {
        XfaText into = new();
        // The starting style has no size, typeface or colour, so layout takes those from the
        // field's font.
        XfaTextRun style = new();
        XfaParagraph? current = null;
        Walk(body, style, ref current, into);
        // A body with no text, breaks or p elements still produces one empty paragraph.
        if (into.Paragraphs.Count == 0) into.Paragraphs.Add(new());
        return into;
    }

    /// <summary>
    /// current is created lazily on the first text, break or embed and passed by ref, so nested
    /// elements append to it and the caller sees any paragraph they open. style is only read; every
    /// change is made on a clone.
    /// </summary>
    private static void Walk(XElement e, XfaTextRun style, ref XfaParagraph? current, XfaText into)
    {
        foreach (XNode node in e.Nodes())
        {
            if (node is XText text)
            {
                // Real newlines collapse to a space; line and paragraph separators break the line.
                string[] pieces = text.Value.Split('\u2028', '\u2029');
                // Each separator adds a break run to the current paragraph; U+2029 acts like
                // U+2028 here, while FromPlain starts a new paragraph on it.
                for (int k = 0; k < pieces.Length; k++)
                {
                    if (k > 0)
                    {
                        current ??= NewParagraph(into, null);
                        current.Runs.Add(new() { LineBreak = true });
                    }
                    string collapsed = Collapse(pieces[k]);
                    if (collapsed.Length > 0)
                    {
                        current ??= NewParagraph(into, null);
                        // Each text piece becomes its own run even when its neighbours share the
                        // style; merging happens in layout.
                        XfaTextRun run = style.Clone();
                        run.Text = collapsed;
                        run.LineBreak = false;
                        current.Runs.Add(run);
                    }
                }
                continue;
            }
            if (node is not XElement el) continue;

            string name = el.Name.LocalName.ToLowerInvariant();
            switch (name)
            {
                case "p":
                    // A p always opens a new paragraph with its own alignment and margins, even
                    // when nested in another p.
                    current = NewParagraph(into, el);
                    XfaTextRun para = ApplyStyle(style, el);
                    // Walking through the local q keeps the p's paragraph from leaking out:
                    // afterwards current is null, so following text opens a fresh paragraph
                    // without the p's attributes.
                    XfaParagraph? q = current;
                    Walk(el, para, ref q, into);
                    current = null;
                    break;
                case "br":
                    current ??= NewParagraph(into, null);
                    current.Runs.Add(new() { LineBreak = true });
                    break;
                case "span":
                    string spanStyle = (string?)el.Attribute("style") ?? "";
                    XfaTextRun s = ApplyStyle(style, el);
                    // An embed reference is a leaf; its text is filled in by Resolve.
                    string? embed = el.Attributes().FirstOrDefault(a => a.Name.LocalName == "embed")?.Value;
                    // An embed wins over spacerun and tab count, and none of these three span
                    // kinds has its children walked; leading '#' characters are stripped from the
                    // id.
                    if (!string.IsNullOrEmpty(embed))
                    {
                        current ??= NewParagraph(into, null);
                        XfaTextRun img = s.Clone();
                        img.Text = ""; img.LineBreak = false; img.EmbedId = embed.TrimStart('#');
                        current.Runs.Add(img);
                        break;
                    }
                    // The span becomes as many spaces as its text has characters, at least one.
                    // The match is on the exact substring, so a space around the colon is not
                    // recognised.
                    if (spanStyle.Contains("xfa-spacerun:yes", StringComparison.OrdinalIgnoreCase))
                    {
                        current ??= NewParagraph(into, null);
                        int n = Math.Max(1, el.Value.Length);
                        XfaTextRun run = s.Clone();
                        run.Text = new string(' ', n); run.LineBreak = false;
                        current.Runs.Add(run);
                        break;
                    }
                    string? tabs = StyleValue(spanStyle, "xfa-tab-count");
                    // Each tab is four spaces and a count of zero or less still gives one tab:
                    // xfa-tab-count:2 yields eight spaces, xfa-tab-count:0 yields four.
                    if (tabs is not null && int.TryParse(tabs, out int t))
                    {
                        current ??= NewParagraph(into, null);
                        XfaTextRun run = s.Clone();
                        run.Text = new string(' ', Math.Max(1, t) * 4);
                        run.LineBreak = false;
                        current.Runs.Add(run);
                        break;
                    }
                    Walk(el, s, ref current, into);
                    break;
                // These tags set their flag on a clone but ignore any style attribute on the
                // element itself.
                case "strong": case "b":
                    XfaTextRun bold = style.Clone(); bold.Bold = true;
                    Walk(el, bold, ref current, into);
                    break;
                case "em": case "i":
                    XfaTextRun italic = style.Clone(); italic.Italic = true;
                    Walk(el, italic, ref current, into);
                    break;
                case "u":
                    XfaTextRun under = style.Clone(); under.Underline = true;
                    Walk(el, under, ref current, into);
                    break;
                // Listed containers and unknown tags are handled alike: their style is applied and
                // their children walked, so their text is kept.
                case "li": case "ul": case "ol": case "body": case "html": case "font": case "div": case "a":
                    Walk(el, ApplyStyle(style, el), ref current, into);
                    break;
                default:
                    Walk(el, ApplyStyle(style, el), ref current, into);
                    break;
            }
        }
    }

    private static XfaParagraph NewParagraph(XfaText into, XElement? p)
    {
        XfaParagraph para = new();
        if (p is not null)
        {
            string style = (string?)p.Attribute("style") ?? "";
            // Values are compared as written, so "Center" maps to null; null leaves the alignment
            // to the field's paragraph settings at layout.
            para.HAlign = StyleValue(style, "text-align") switch
            {
                "center" => "center", "right" => "right", "justify" => "justify", "left" => "left", _ => null
            };
            para.MarginLeft = XfaMeasure.ToPt(StyleValue(style, "margin-left"), 0);
            para.MarginRight = XfaMeasure.ToPt(StyleValue(style, "margin-right"), 0);
            para.SpaceAbove = XfaMeasure.ToPt(StyleValue(style, "margin-top"), 0);
            para.SpaceBelow = XfaMeasure.ToPt(StyleValue(style, "margin-bottom"), 0);
        }
        into.Paragraphs.Add(para);
        return para;
    }

    private static XfaTextRun ApplyStyle(XfaTextRun style, XElement e)
    {
        string st = (string?)e.Attribute("style") ?? "";
        // Without a style attribute the parent's run itself is returned, so callers must clone
        // before changing it, as Walk does.
        if (st.Length == 0) return style;

        XfaTextRun next = style.Clone();
        string? w = StyleValue(st, "font-weight");
        // bold, bolder or a number of 600 or more set bold; any other value, such as normal or
        // 400, clears an inherited bold. Absent properties keep the inherited value.
        if (w is not null) next.Bold = w is "bold" or "bolder" || (int.TryParse(w, out int wn) && wn >= 600);
        string? fs = StyleValue(st, "font-style");
        if (fs is not null) next.Italic = fs is "italic" or "oblique";
        string? td = StyleValue(st, "text-decoration");
        if (td is not null) next.Underline = td.Contains("underline");
        string? sz = StyleValue(st, "font-size");
        if (sz is not null && XfaMeasure.TryToPt(sz, out double pt)) next.Size = pt;
        string? ff = StyleValue(st, "font-family");
        // Only surrounding quotes and spaces are removed, so a list like "Arial, sans-serif" stays
        // one name.
        if (ff is not null) next.Typeface = ff.Trim('\'', '"', ' ');
        double[]? c = XfaMeasure.CssColor(StyleValue(st, "color"));
        if (c is not null) next.Color = c;
        return next;
    }

    /// <summary>
    /// The first declaration whose name matches case-insensitively wins; the value is cut at the
    /// first colon only, so "a: b:c" gives "b:c".
    /// </summary>
    private static string? StyleValue(string style, string property)
    {
        foreach (string decl in style.Split(';'))
        {
            int i = decl.IndexOf(':');
            if (i > 0 && decl[..i].Trim().Equals(property, StringComparison.OrdinalIgnoreCase))
                return decl[(i + 1)..].Trim();
        }
        return null;
    }

    /// <summary>
    /// Spaces, no-break spaces and U+FFFD each become one space and are never merged; a run of
    /// other whitespace becomes one space, so "a\r\n\tb" gives "a b" while "a  b" keeps both
    /// spaces.
    /// </summary>
    private static string Collapse(string s)
    {
        StringBuilder sb = new(s.Length);
        bool space = false;
        foreach (char c in s)
        {
            if (c is ' ' or '\u00A0' or '\uFFFD') { sb.Append(' '); space = false; continue; }
            if (char.IsWhiteSpace(c)) { if (!space) sb.Append(' '); space = true; }
            else { sb.Append(c); space = false; }
        }
        return sb.ToString();
    }
}

internal sealed class XfaParagraph
{
    public List<XfaTextRun> Runs { get; } = new();
    public string? HAlign;
    public double SpaceAbove;
    public double SpaceBelow;
    public double MarginLeft;
    public double MarginRight;

    /// <summary>
    /// A line-break run makes the paragraph non-empty; only empty text runs don't.
    /// </summary>
    public bool IsEmpty => Runs.All(r => r.LineBreak == false && r.Text.Length == 0);
}

internal sealed class XfaTextRun
{
    public string Text = "";
    public bool Bold, Italic, Underline;
    public double? Size;
    public string? Typeface;
    public double[]? Color;
    public bool LineBreak;

    /// <summary>Set for an embed reference; <see cref="XfaText.Resolve"/> replaces it with the
    /// referenced text.</summary>
    public string? EmbedId;

    /// <summary>
    /// Shallow: the clone shares the Color array with its source, so a colour must be replaced, not
    /// edited in place.
    /// </summary>
    public XfaTextRun Clone() => (XfaTextRun)MemberwiseClone();
}
