/*
 * Measures and wraps styled text: XfaFontFace turns code points into advances from a resolved
 * TrueType font, and XfaTextLayouter turns the paragraphs of an XfaText into lines of positioned
 * segments. WrapParagraph splits each run into tokens of a word plus its trailing spaces, places
 * them greedily and merges neighbours of the same look into one segment; Justify then sets each
 * segment's X. Advances and metrics are fractions of the em multiplied by the font size, and the
 * laid height sums space above, line heights and space below.
 */
using Garrobex.Pdf.Fonts;

namespace Garrobex.Pdf.Xfa;

internal sealed class XfaFontFace
{
    public required SystemFonts.Entry Entry { get; init; }
    public required TrueTypeFont Ttf { get; init; }
    public bool Bold, Italic;

    /// <summary>
    /// Metrics come from the hhea table; Descent is treated as negative, so it is negated wherever
    /// a depth is needed.
    /// </summary>
    public double Ascent => Ttf.HheaMetrics.ascent / (double)Ttf.UnitsPerEm;
    public double Descent => Ttf.HheaMetrics.descent / (double)Ttf.UnitsPerEm;

    public double Advance(int cp)
    {
        Dictionary<int, int>? map = Ttf.UnicodeMap;
        if (map is null) return 0.5;
        // A glyph id of 0 counts as unmapped. No-break space falls back to the space glyph,
        // anything else (or a no-break space without one) to '?', and with neither mapped the
        // advance is half an em.
        if (!map.TryGetValue(cp, out int gid) || gid <= 0)
        {
            // An unmapped no-break space measures as a space; anything else as '?'.
            if (cp != 0xA0 || !map.TryGetValue(' ', out gid) || gid <= 0)
                if (!map.TryGetValue('?', out gid) || gid <= 0) return 0.5;
        }
        return Ttf.GetAdvance(gid) / (double)Ttf.UnitsPerEm;
    }

    public double Width(string s, double size)
    {
        double w = 0;
        for (int k = 0; k < s.Length; k++)
        {
            // ConvertToUtf32 joins a surrogate pair into one code point, so the low half is
            // skipped; e.g. advances 0.5 and 0.25 at size 10 give 7.5.
            int cp = char.ConvertToUtf32(s, k);
            if (cp > 0xFFFF) k++;
            w += Advance(cp);
        }
        return w * size;
    }
}

internal sealed class XfaLaidText
{
    public List<XfaLine> Lines { get; } = new();
    public double Height;
    public double MaxWidth;
}

internal sealed class XfaLine
{
    public List<XfaSegment> Segments { get; } = new();
    /// <summary>
    /// Width sums the segment widths only; the margins are kept apart and added into each segment's
    /// X.
    /// </summary>
    public double Width;
    public double Height;
    public double Ascent;
    public string HAlign = "left";
    public double MarginLeft, MarginRight;
}

internal sealed class XfaSegment
{
    public XfaFontFace Face = null!;
    public string Text = "";
    public double Size;
    public double[] Color = new double[3];
    public bool Underline;
    /// <summary>
    /// X is the sum of the margins, the alignment offset and the widths of earlier segments.
    /// </summary>
    public double X, Width;
}

/// <summary>
/// Paragraph layout at the field's width: greedy word wrap within the content area, lines
/// as tall as their tallest font (or the paragraph's line height), and horizontal alignment
/// per line. With <c>wrap</c> off every paragraph line is laid out unbroken.
/// </summary>
internal static class XfaTextLayouter
{
    public static XfaLaidText Layout(XfaText text, XfaFont baseFont, XfaPara para, double width, XfaFonts fonts, bool wrap = true)
    {
        XfaLaidText laid = new();
        double marginLeft = para.MarginLeft ?? 0, marginRight = para.MarginRight ?? 0;
        // Width minus the field's margins, never below 1; e.g. 200 with margins 10 and 10 leaves
        // 180, and a paragraph margin-left of 20 then leaves 160.
        double avail = Math.Max(1, width - marginLeft - marginRight);
        string halign = para.HAlign ?? "left";

        double y = 0;
        foreach (XfaParagraph p in text.Paragraphs)
        {
            double pAvail = Math.Max(1, avail - p.MarginLeft - p.MarginRight);
            string pAlign = p.HAlign ?? halign;
            // The paragraph's spacing adds to the field's, and both apply to every paragraph, the
            // first included.
            y += p.SpaceAbove + (para.SpaceAbove ?? 0);

            foreach (XfaLine line in WrapParagraph(p, baseFont, para, pAvail, fonts, wrap))
            {
                line.HAlign = pAlign;
                line.MarginLeft = marginLeft + p.MarginLeft;
                line.MarginRight = marginRight + p.MarginRight;
                // Continuing the example, a 100-wide centred line gets offset 30, so its first
                // segment X is 10 + 20 + 30 = 60.
                Justify(line, pAvail);
                laid.Lines.Add(line);
                y += line.Height;
                laid.MaxWidth = Math.Max(laid.MaxWidth, line.Width + line.MarginLeft + line.MarginRight);
            }
            y += p.SpaceBelow + (para.SpaceBelow ?? 0);
        }
        laid.Height = y;
        return laid;
    }

    private static void Justify(XfaLine line, double avail)
    {
        // Only center and right move a line; justify and other values stay left. The offset is
        // clamped at 0, so an overlong line still starts at the margin.
        double x = line.HAlign switch { "center" => Math.Max(0, (avail - line.Width) / 2), "right" => Math.Max(0, avail - line.Width), _ => 0 };
        double total = line.MarginLeft + x;
        foreach (XfaSegment s in line.Segments) { s.X = total; total += s.Width; }
    }

    private static List<XfaLine> WrapParagraph(XfaParagraph p, XfaFont baseFont, XfaPara para, double avail, XfaFonts fonts, bool wrap)
    {
        List<XfaLine> lines = new();
        XfaLine line = new();
        double lineAscent = 0, lineDescent = 0;
        XfaSegment? cur = null;

        XfaFontFace baseFace = fonts.Resolve(baseFont);
        double baseSize = baseFont.SizeOrDefault;

        void EndLine(bool forced)
        {
            // A line with no segments, such as an empty paragraph or two breaks in a row, takes
            // its height from the base font.
            if (line.Segments.Count == 0) { lineAscent = baseFace.Ascent * baseSize; lineDescent = -baseFace.Descent * baseSize; }
            // Trailing spaces of the last segment are trimmed.
            if (line.Segments.Count > 0)
            {
                XfaSegment last = line.Segments[^1];
                string trimmed = last.Text.TrimEnd(' ');
                if (trimmed.Length != last.Text.Length)
                {
                    last.Width = last.Face.Width(trimmed, last.Size);
                    last.Text = trimmed;
                }
                // Only this last segment is trimmed, and it is dropped if nothing is left.
                if (last.Text.Length == 0) line.Segments.RemoveAt(line.Segments.Count - 1);
            }
            line.Width = line.Segments.Sum(s => s.Width);
            line.Ascent = lineAscent;
            double natural = lineAscent + lineDescent;
            // A positive LineHeight fixes every line; otherwise ascent plus descent with 0.9 ×
            // base size as a floor, e.g. a 10 pt font with ascent 0.9 and descent -0.2 gives 11.
            line.Height = para.LineHeight is > 0 ? para.LineHeight.Value : Math.Max(natural, baseSize * 0.9);
            lines.Add(line);
            line = new();
            lineAscent = lineDescent = 0;
            cur = null;
        }

        foreach (XfaTextRun run in p.Runs)
        {
            // A trailing break yields an extra empty line; empty runs, unresolved embeds included,
            // add nothing.
            if (run.LineBreak) { EndLine(true); continue; }
            if (run.Text.Length == 0) continue;

            XfaFontFace face = fonts.Resolve(baseFont, run.Bold ? true : null, run.Italic ? true : null, run.Typeface);
            // A bold base font keeps every run bold.
            if (!run.Bold && baseFont.Bold == true)
                face = fonts.Resolve(baseFont, boldOverride: true, italicOverride: run.Italic ? true : null, typefaceOverride: run.Typeface);

            // Unset attributes come from the base font: size, then colour with black as last
            // resort, and underline if either sets it.
            double size = run.Size ?? baseSize;
            double[] color = run.Color ?? baseFont.Color ?? new double[3];
            bool underline = run.Underline || baseFont.Underline == true;

            foreach (string token in Tokenise(run.Text))
                Place(token, face, size, color, underline);
        }
        // Every paragraph thus yields at least one line.
        EndLine(true);

        void Place(string token, XfaFontFace face, double size, double[] color, bool underline)
        {
            double w = face.Width(token, size);
            // Space-only tokens never cause a break. A word's width includes its trailing spaces,
            // so it must fit with them.
            bool isSpace = token.Trim().Length == 0;

            // A token that won't fit ends the line. A token longer than the whole line is
            // broken at character advances so nothing overhangs the content area.
            if (wrap && !isSpace && line.Width + w > avail + 0.01 && line.Segments.Count > 0) EndLine(false);
            // Splitting starts on an empty line, and each line takes at least one character; ten
            // 12-wide characters in a 50-wide line give 4, 4 and 2.
            if (wrap && !isSpace && w > avail + 0.01)
            {
                System.Text.StringBuilder fit = new();
                // A surrogate pair is stepped as one character, so it is never split across lines.
                for (int k = 0; k < token.Length; k += char.IsSurrogatePair(token, k) ? 2 : 1)
                {
                    string ch = char.IsSurrogatePair(token, k) ? token.Substring(k, 2) : token[k].ToString();
                    double cw = face.Width(ch, size);
                    if (fit.Length > 0 && line.Width + face.Width(fit.ToString(), size) + cw > avail + 0.01)
                    {
                        EmitSegment(fit.ToString(), face, size, color, underline);
                        EndLine(false);
                        fit.Clear();
                    }
                    fit.Append(ch);
                }
                if (fit.Length > 0) EmitSegment(fit.ToString(), face, size, color, underline);
            }
            else EmitSegment(token, face, size, color, underline);
        }

        void EmitSegment(string token, XfaFontFace face, double size, double[] color, bool underline)
        {
            double w = face.Width(token, size);
            // Merging needs the same cached face, size, underline and colour values; a mismatch
            // starts a new segment.
            if (cur is { } c && ReferenceEquals(c.Face, face) && c.Size == size
                && c.Underline == underline && c.Color.SequenceEqual(color))
            {
                c.Text += token; c.Width += w;
            }
            else
            {
                cur = new() { Text = token, Face = face, Size = size, Color = color, Underline = underline, Width = w };
                line.Segments.Add(cur);
            }
            line.Width += w;
            // The tallest and deepest segment set the line's ascent and descent.
            lineAscent = Math.Max(lineAscent, face.Ascent * size);
            lineDescent = Math.Max(lineDescent, -face.Descent * size);
        }

        return lines;
    }

    /// <summary>
    /// "  ab cd" gives "  ", "ab " and "cd": leading spaces form a token of their own.
    /// </summary>
    private static IEnumerable<string> Tokenise(string s)
    {
        // Words keep their trailing spaces.
        for (int i = 0; i < s.Length;)
        {
            int start = i;
            while (i < s.Length && s[i] != ' ') i++;
            while (i < s.Length && s[i] == ' ') i++;
            yield return s[start..i];
        }
    }
}
