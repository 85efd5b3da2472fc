using System.Text;
using Garrobex.Pdf.Content;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Fonts;
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Text;

namespace Garrobex.Pdf.Editing;

public sealed partial class TextEditor
{
    // Font descriptor flags.
    private const int FlagSerif = 1 << 1, FlagItalic = 1 << 6, FlagForceBold = 1 << 18;

    private readonly PdfDocument _doc;
    private readonly Dictionary<string, EmbeddedFont> _embedded = new();
    private readonly Stack<(PdfPage Page, PdfObject? PrevContents)> _undo = new();

    public TextEditor(PdfDocument doc) => _doc = doc;

    public List<TextBlock> GetBlocks(PdfPage page, PageText? text = null)
    {
        text ??= TextExtractor.Extract(page);
        foreach (TextGlyph g in text.Glyphs)
            g.Font.RegisterObservedCode(g.Text, g.Source.Code, g.Source.NumBytes);
        return TextBlockDetector.Detect(text);
    }

    /// <summary>
    /// The block with the smallest area wins, and blocks of equal area keep their listed order.
    /// Returns null when no block contains the point.
    /// </summary>
    public static TextBlock? BlockAt(IEnumerable<TextBlock> blocks, double x, double y)
        // Smallest containing block - a click inside a table cell edits the cell, not the whole table.
        => blocks.Where(b => b.Contains(x, y)).OrderBy(b => b.Box.Width * b.Box.Height).FirstOrDefault();

    // ── Undo ────────────────────────────────────────────────────────────

    public bool CanUndo => _undo.Count > 0;

    /// <summary>Reverts the last replacement's page content. Returns the affected page, or
    /// null if the stack is empty. The replacement stream itself stays in the document.</summary>
    public PdfPage? Undo()
    {
        if (_undo.Count == 0) return null;
        var (page, prev) = _undo.Pop();
        if (prev is null) page.Dictionary.Remove(PdfName.Contents);
        else page.Dictionary.Set(PdfName.Contents, prev);
        MarkPageDirty(page);
        return page;
    }

    // ── Replace ─────────────────────────────────────────────────────────

    /// <summary>
    /// Replaces the text of <paramref name="block"/> with <paramref name="newText"/>. The page content is
    /// rewritten into one new stream with the block's text-showing operators removed and the new text drawn
    /// after it, in the block's fonts where they have the glyphs. Lines are re-wrapped to the block's width
    /// with the block's metrics; each line of <paramref name="newText"/> starts a new paragraph.
    /// </summary>
    public TextEditResult ReplaceText(PdfPage page, TextBlock block, string newText, TextEditOptions? options = null)
    {
        if (!block.IsEditable) throw new PdfException(block.NotEditableReason ?? "Block is not editable");
        // Line endings are normalised so that CRLF counts as one paragraph break, not two.
        newText = newText.Replace("\r\n", "\n").Replace('\r', '\n');

        // The block's coordinates refer to the content we parsed. Concatenating more streams shifts
        // every offset - only trust them if the bytes still match.
        byte[] original = page.GetContentBytes();
        // Each recorded span, with trailing whitespace trimmed, must still end with its operator
        // name in the current bytes. Any span that falls outside the content or no longer matches
        // means the offsets are stale, so the edit stops before anything is written.
        foreach ((int start, int end, string op) in block.Operations)
        {
            if (end > original.Length || start < 0 ||
                !Encoding.Latin1.GetString(original, start, end - start).TrimEnd().EndsWith(op, StringComparison.Ordinal))
                throw new PdfException("Page content changed since the text was analysed; select the text again.");
        }

        // Remove every text-showing operator we know about, even ones we cannot reproduce - otherwise
        // the old glyphs would sit on top of the new text. ' and " keep their line spacing.
        var cs = new MemoryStream(original.Length + 256);
        int cut = 0;
        foreach ((int start, int end, string op) in block.Operations.OrderBy(o => o.Start))
        {
            // Spans are taken in start order. One that starts before the end of the last removed
            // span lies inside it and is already gone.
            if (start < cut) continue;   // nested in an already-removed span
            cs.Write(original, cut, start - cut);
            // Every removed operator leaves at least a space, so the tokens on either side cannot
            // run together into one token.
            byte[] r = Encoding.Latin1.GetBytes(Replacement(original, (start, end, op)));
            cs.Write(r, 0, r.Length);
            cut = end;
        }
        cs.Write(original, cut, original.Length - cut);
        byte[] stripped = cs.ToArray();

        // Wrap the original content in a balanced q/Q so its graphics state does not leak into ours -
        // but only if it is not already there, or re-editing a block would nest an extra level every time.
        byte[] prefix = Encoding.Latin1.GetBytes("q " + PageEdits.Marker + '\n');
        // The wrapper is detected by comparing raw bytes with the exact prefix this method writes.
        // The closing Q is added only when the opening q was, so q and Q stay balanced across
        // repeated edits.
        bool alreadyOwned = stripped.Length >= prefix.Length && stripped.AsSpan(0, prefix.Length).SequenceEqual(prefix);
        var content = new MemoryStream(stripped.Length + 1024);
        if (!alreadyOwned) content.Write(prefix);
        content.Write(stripped);
        if (!alreadyOwned) content.Write(Encoding.Latin1.GetBytes("\nQ " + PageEdits.Marker + '\n'));

        // Styles, padded/truncated to the new length by best-effort LCS against the old text.
        var styles = StylesForNewText(block, newText);

        // Invisible (OCR) text is redrawn visibly in the block's default style, keeping each character's font.
        if (block.IsInvisible)
        {
            CharStyle visible = block.DefaultStyle with { Rise = 0 };
            // Each character keeps its font and resource, so the encoders chosen for it do not
            // change.
            for (int i = 0; i < styles.Length; i++) styles[i] = visible with { Font = styles[i].Font, FontResource = styles[i].FontResource };
        }

        // Scale first - it changes line width and therefore wrapping, and the box must describe the
        // block at its new size.
        double k = options?.FontSize is { } fs && block.FontSize > 0 ? fs / block.FontSize : 1;
        // When FillArgb is given, it overrides every character's colour.
        if (k != 1 || options?.FillArgb is not null)
            for (int i = 0; i < styles.Length; i++)
                styles[i] = styles[i] with { Size = styles[i].Size * k, Rise = styles[i].Rise * k, Argb = options?.FillArgb ?? styles[i].Argb };

        // What can show a character, given the block's font:
        //  primary  - the block's own font, used whenever it can encode the character;
        //  fallback - a system font embedded by us, used for characters the primary lacks, cached per
        //             block font. Characters the primary could not encode are reported as missing.
        var primaries = new Dictionary<PdfFont, Encoder?>(ReferenceEqualityComparer.Instance);
        var fallbacks = new Dictionary<PdfFont, Encoder?>(ReferenceEqualityComparer.Instance);
        var missingSet = new SortedSet<char>();
        Encoder GetEncoder(CharStyle st, string ch)
        {
            // The primary encoder is resolved once per font and may be null. In that case every
            // character goes to the fallback and none is reported as missing.
            if (!primaries.TryGetValue(st.Font, out Encoder? enc)) primaries[st.Font] = enc = GetPrimary(page, st.Font, st.FontResource, options);
            if (enc is not null && enc.CanEncode(ch)) return enc;
            // The fallback is created only when first needed. GetFallback throws if no installed
            // font matches.
            if (!fallbacks.TryGetValue(st.Font, out Encoder fb)) fallbacks[st.Font] = fb = GetFallback(page, st.Font, options);
            if (enc is not null)
                foreach (char c in ch)
                    missingSet.Add(c);
            return fb;
        }

        // Per-character encoder, resolved once per character. ' ' / '\n' take the style's own encoder.
        var charEnc = new Encoder?[newText.Length];
        // Spaces and newlines get no per-character encoder. Newlines split paragraphs, and gaps
        // are drawn through the previous word's space style.
        for (int i = 0; i < newText.Length; i++)
            if (newText[i] != '\n' && newText[i] != ' ') charEnc[i] = GetEncoder(styles[i], newText[i].ToString());
        var encoders = new Dictionary<PdfFont, Encoder>(ReferenceEqualityComparer.Instance);
        // Each font used by a style gets one encoder for word gaps. Resolving it for " " can
        // itself pull in a fallback and record ' ' as missing.
        foreach (CharStyle st in styles.Distinct()) if (!encoders.ContainsKey(st.Font)) encoders[st.Font] = GetEncoder(st, " ");

        double tc = block.CharSpacing, tz = block.HorizontalScale;

        // The word-gap glyphs for a style and their width, cached per font and size.
        var spaceCache = new Dictionary<(PdfFont Font, double Size), (List<EncodedGlyph> Glyphs, double Width)>();
        (List<EncodedGlyph> Glyphs, double Width) SpaceGlyphs(CharStyle st)
        {
            // The size is rounded to 3 decimals so sizes differing only by floating-point noise
            // share one cache entry.
            var key = (st.Font, Math.Round(st.Size, 3));
            if (!spaceCache.TryGetValue(key, out var g))
            {
                var gl = new List<EncodedGlyph>();
                encoders[st.Font].Encode(" ", gl);
                spaceCache[key] = g = (gl, GlyphsWidth(gl, st.Size));
            }
            return g;
        }

        // Width of a glyph run, with character spacing and horizontal scaling applied.
        double GlyphsWidth(List<EncodedGlyph> gl, double size)
        {
            double s = 0;
            // Each glyph adds its width scaled by size, plus Tc, and the total is scaled by Tz as
            // a fraction. For example, width 0.5 at 10 pt with Tc 1 and Tz 1 gives 6 per glyph.
            foreach (EncodedGlyph g in gl) s += g.Width * size + tc;
            return s * tz;
        }

        // A word from newText[from..to), split into runs that share a style and an encoder.
        Word MakeWord(int from, int to)
        {
            var word = new Word();
            for (int runStart = from, runEnd; runStart < to; runStart = runEnd)
            {
                runEnd = runStart + 1;
                while (runEnd < to && styles[runEnd].SameAs(styles[runStart]) && ReferenceEquals(charEnc[runEnd], charEnc[runStart])) runEnd++;
                Encoder enc = charEnc[runStart] ?? encoders[styles[runStart].Font];
                var glyphs = new List<EncodedGlyph>();
                enc.Encode(newText.Substring(runStart, runEnd - runStart), glyphs);
                // Runs that encode to no glyphs are dropped. A word left with no segments is
                // skipped by the caller.
                if (glyphs.Count > 0)
                {
                    var run = new Segment { Style = styles[runStart], Encoder = enc, Glyphs = glyphs, Width = GlyphsWidth(glyphs, styles[runStart].Size) };
                    word.Segments.Add(run);
                    word.Width += run.Width;
                }
            }
            // Callers always pass to > from, so to - 1 is a character of the word.
            word.SpaceStyle = styles[to - 1];
            return word;
        }

        TextAlignment align = options?.Alignment ?? block.Alignment;

        // Wrapping width defaults to the block's own width, but a single-line block may grow out to the
        // printable area on the side its alignment fills, so a short caption or title does not wrap to a
        // second line; multi-line text keeps its measure.
        double frameWidth = block.Right - block.Left, maxWidth = frameWidth + block.FontSize * 0.5;
        PdfRectangle cropBox = page.CropBox;
        if (block.Lines.Count == 1)
        {
            const double printableMargin = 36;   // half an inch
            // Centred text may widen to twice the smaller distance from its centre to a margin, so
            // it stays centred. For example, a crop box of 0..612 with the centre at 306 gives
            // 2·min(270, 270) = 540.
            maxWidth = align switch
            {
                TextAlignment.Center => Math.Max(maxWidth, 2 * Math.Min((block.Left + block.Right) / 2 - (cropBox.Left + printableMargin), cropBox.Right - printableMargin - (block.Left + block.Right) / 2)),
                TextAlignment.Right => Math.Max(maxWidth, block.Right - (cropBox.Left + printableMargin)),
                _ => Math.Max(maxWidth, cropBox.Right - printableMargin - block.Left),
            };
        }

        // Never narrower than one em, or every glyph of a character above that size overflows its own line.
        if (maxWidth < block.FontSize) maxWidth = Math.Max(block.FontSize * 4, frameWidth);

        // Greedy wrap, recording each line's left edge. A word wider than the line is emitted on its own
        // (it overflows); nothing is ever dropped.
        var lines = new List<(List<Word> Words, bool IsLast, double Left)>();
        // The loop runs while p <= Length. A trailing '\n' therefore yields a final blank line,
        // and empty text yields exactly one blank line.
        for (int paraIndex = 0, p = 0; p <= newText.Length;)
        {
            int nl = newText.IndexOf('\n', p);
            if (nl < 0) nl = newText.Length;
            // Extra paragraphs reuse the block's last paragraph geometry. This requires the block
            // to have at least one paragraph.
            TextParagraph par = block.Paragraphs[Math.Min(paraIndex, block.Paragraphs.Count - 1)];
            // Paragraph indents apply only to left and justified text. Centred and right-aligned
            // lines measure from block.Left.
            double lineLeft = align is TextAlignment.Left or TextAlignment.Justify ? par.FirstLeft : block.Left;
            double bodyLeft = align is TextAlignment.Left or TextAlignment.Justify ? par.BodyLeft : block.Left;
            var words = new List<Word>();
            for (int i = p; i < nl;)
            {
                while (i < nl && newText[i] == ' ') i++;
                if (i >= nl) break;
                int e = i;
                while (e < nl && newText[e] != ' ') e++;
                Word w = MakeWord(i, e);
                if (w.Segments.Count > 0) words.Add(w);   // all-gap runs make nothing
                i = e;
            }
            if (words.Count == 0)
            {
                lines.Add((new List<Word>(), true, lineLeft));   // keep a blank line
            }
            else
            {
                var line = new List<Word>();
                double w = 0;
                int nLine = 0;
                foreach (Word word in words)
                {
                    // The gap before a word is measured in the previous word's space style, which
                    // is the same style it is drawn in.
                    double gapW = line.Count > 0 ? SpaceGlyphs(line[^1].SpaceStyle).Width : 0;
                    // The limit shrinks by how far the line's indent sits right of block.Left. For
                    // example, maxWidth 300 with a first line indented 20 gives 280.
                    double limit = maxWidth - ((nLine == 0 ? lineLeft : bodyLeft) - block.Left);
                    // An empty line always accepts the next word, so a word wider than the limit
                    // gets a line of its own instead of looping.
                    if (line.Count > 0 && w + gapW + word.Width > limit)
                    {
                        lines.Add((line, false, nLine == 0 ? lineLeft : bodyLeft));
                        nLine++; line = new List<Word>(); w = 0; gapW = 0;
                    }
                    line.Add(word);
                    w += gapW + word.Width;
                }
                lines.Add((line, true, nLine == 0 ? lineLeft : bodyLeft));
            }
            paraIndex++;
            p = nl + 1;
        }

        // justify left-justifies a paragraph's last line, as Word does.
        var sb = new StringBuilder();
        // 0 Tr forces fill mode, so text that was invisible (OCR) is drawn visibly. The enclosing
        // q...Q keeps this state from leaking.
        sb.Append("q BT 0 Tr");
        // Tc and Tz are set once for the whole block, and only when they differ from the defaults.
        if (Math.Abs(tc) > 1e-6) sb.Append(' ').Append(F(tc)).Append(" Tc");
        if (Math.Abs(tz - 1) > 1e-6) sb.Append(' ').Append(F(tz * 100)).Append(" Tz");
        sb.Append('\n');
        // curSize -1 and a null colour force the first segment to emit Tf and a colour. curRise
        // starts at the default 0, so unraised text emits no Ts.
        string? curRes = null; double curSize = -1, curRise = 0; uint? curArgb = null; bool arrayOpen = false;

        void EnterSegment(Segment seg)
        {
            CharStyle st = seg.Style;
            bool fontChange = seg.Encoder.ResourceName != curRes || Math.Abs(st.Size - curSize) > 1e-6;
            bool riseChange = Math.Abs(st.Rise - curRise) > 1e-6;
            bool colorChange = curArgb != st.Argb;
            if (!fontChange && !riseChange && !colorChange) return;
            // Tf, Ts and colour operators cannot appear inside a TJ array, so close it first.
            if (arrayOpen) { sb.Append("] TJ\n"); arrayOpen = false; }
            if (fontChange) { sb.Append('/').Append(seg.Encoder.ResourceName).Append(' ').Append(F(st.Size)).Append(" Tf "); curRes = seg.Encoder.ResourceName; curSize = st.Size; }
            if (riseChange) { sb.Append(F(st.Rise)).Append(" Ts "); curRise = st.Rise; }
            if (colorChange) { sb.Append(ColourOp(st.Argb)).Append(' '); curArgb = st.Argb; }
        }
        void StartArray()
        {
            if (!arrayOpen) { sb.Append('['); arrayOpen = true; }
        }

        double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
        double top = block.FirstBaseline;
        var (asc, desc) = block.Font.AscentDescent;
        int li = 0;
        foreach ((List<Word> LineWidths, bool isLast, double left) in lines)
        {
            // A blank line still advances the baseline, because li is incremented before the skip.
            double baseline = top - li++ * block.LinePitch;
            if (LineWidths.Count == 0) continue;

            double natural = 0;
            for (int w = 0; w < LineWidths.Count; w++) natural += LineWidths[w].Width + (w > 0 ? SpaceGlyphs(LineWidths[w - 1].SpaceStyle).Width : 0);
            // Only non-last lines with at least two words are stretched, so a paragraph's last
            // line stays left-justified.
            bool justify = align == TextAlignment.Justify && !isLast && LineWidths.Count > 1;
            double lx = align switch
            {
                TextAlignment.Center => (block.Left + block.Right) / 2 - natural / 2,
                TextAlignment.Right => block.Right - natural,
                _ => left,
            };
            // This is the width from the line's left edge to block.Right, which a justified line
            // fills.
            double rightEdge = block.Right - left;
            // The shortfall is split evenly over the gaps. For example, a width of 300, a natural
            // width of 270 and 4 words give 10 per gap.
            double extra = justify ? (rightEdge - natural) / (LineWidths.Count - 1) : 0;

            // Tm cannot appear inside a TJ array, so any open array is closed before each line is
            // positioned.
            if (arrayOpen) { sb.Append("] TJ\n"); arrayOpen = false; }
            sb.Append("1 0 0 1 ").Append(F(lx)).Append(' ').Append(F(baseline)).Append(" Tm\n");
            for (int w = 0; w < LineWidths.Count; w++)
            {
                if (w > 0)
                {
                    // The space draws the style of the word before it, so a space after bold text is bold.
                    CharStyle sp = LineWidths[w - 1].SpaceStyle;
                    var gap = new Segment { Style = sp, Encoder = encoders[sp.Font], Glyphs = SpaceGlyphs(sp).Glyphs };
                    EnterSegment(gap);
                    StartArray();
                    sb.Append('<');
                    foreach (EncodedGlyph g in gap.Glyphs) AppendHex(sb, g.Bytes);
                    sb.Append('>');
                    // TJ adjustments are in thousandths of text space and negative values move
                    // right. For example, an extra of 10 at 10 pt with Tz 1 gives -1000.
                    if (justify) sb.Append(' ').Append(F(-extra / (sp.Size * tz) * 1000)).Append(' ');
                }
                foreach (Segment seg in LineWidths[w].Segments)
                {
                    EnterSegment(seg);
                    StartArray();
                    sb.Append('<');
                    foreach (EncodedGlyph g in seg.Glyphs) AppendHex(sb, g.Bytes);
                    sb.Append('>');
                }
            }

            double lineW = justify ? rightEdge : natural;
            minX = Math.Min(minX, lx); maxX = Math.Max(maxX, lx + lineW);
            // Line height comes from the largest size on the line, scaled by the block font's
            // ascent and descent.
            double fontSize = LineWidths.SelectMany(w => w.Segments).Max(s => s.Style.Size);
            minY = Math.Min(minY, baseline + desc * fontSize); maxY = Math.Max(maxY, baseline + asc * fontSize);
        }
        if (arrayOpen) sb.Append("] TJ\n");
        sb.Append("ET Q\n");

        // On a scanned page the image the hidden text was read from would show through around the
        // redrawn glyphs, so blank the block's box, grown to the new text's extent plus a small slack,
        // before drawing.
        if (block.IsInvisible && minX != double.MaxValue)
        {
            PdfRectangle box = block.Box;
            box = box.Union(new PdfRectangle(minX, minY, maxX, maxY));
            // The slack is 15% of the font size, but at least 1. For example, 12 pt gives 1.8 and
            // 4 pt gives 1.
            double slack = Math.Max(1, block.FontSize * 0.15);
            string blank = "q 1 g " + F(box.Left - slack) + ' ' + F(box.Bottom - slack) + ' ' +
                F(box.Width + 2 * slack) + ' ' + F(box.Height + 2 * slack) + " re f Q\n";
            content.Write(Encoding.Latin1.GetBytes(blank));
        }
        content.Write(Encoding.Latin1.GetBytes(sb.ToString()));
        // Fallback fonts are flushed only after every run has been encoded.
        foreach (Encoder f in fallbacks.Values) f.Embedded?.Flush();

        // This is recorded before Contents is replaced. A null means the page had no Contents
        // entry, and Undo then removes the entry.
        _undo.Push((page, page.Dictionary.GetRaw(PdfName.Contents)));
        // Enumerating a stack yields the newest entries first. Take(50) keeps the 50 most recent,
        // and Reverse pushes them back oldest first so Undo still pops newest first.
        if (_undo.Count > 50) { var kept = _undo.Take(50).Reverse().ToList(); _undo.Clear(); foreach (var entry in kept) _undo.Push(entry); }   // bounded

        var stream = new PdfStream(content.ToArray(), _doc);   // unfiltered: content streams are best left readable
        var rsrc = _doc.AddObject(stream);
        page.Dictionary.Set(PdfName.Contents, rsrc);
        MarkPageDirty(page);

        // If no line drew anything, the returned box is one font size tall, starting at the first
        // baseline.
        if (minX == double.MaxValue) { minX = block.Left; maxX = block.Right; minY = top; maxY = top + block.FontSize; }
        var used = charEnc.Where(e => e is not null).Select(e => e!).Distinct().ToList();

        // The label is what the caller shows: when a fallback was needed, it names only the fallback fonts.
        bool anyFallback = used.Any(static e => e.Fallback);
        string fontUsed = string.Join(", ", used.Where(e => !e.Fallback || used.Count == 1 || missingSet.Count > 0).Select(e => e.Fallback ? e.Label : e.Label).Distinct());
        // When any fallback was used, the label lists only the fallback fonts.
        if (anyFallback) fontUsed = string.Join(", ", used.Where(e => e.Fallback).Select(e => e.Label).Distinct());
        string missing = string.Concat(missingSet);
        // LineCount includes blank lines.
        return new TextEditResult { UsedFallbackFont = anyFallback, FontUsed = fontUsed, NewBox = new PdfRectangle(minX, minY, maxX, maxY), LineCount = li, MissingChars = missing };
    }

    /// <summary>The replacement text's style array - one style per character - derived from
    /// <paramref name="block"/> by matching the old text's characters in order. Unmatched new
    /// characters, and old characters without a style, fall back to the block's own style, so
    /// inserted or deleted glyphs inherit what is around them.</summary>
    private static CharStyle[] StylesForNewText(TextBlock block, string newText)
    {
        string old = block.ParagraphText;
        IReadOnlyList<CharStyle?> src = block.TextStyles;
        CharStyle fallback = block.DefaultStyle;
        var styles = new CharStyle[old.Length];
        // A style may be null where the letter's declared font could not be resolved - carry the last
        // known one forward rather than sticking a null in the array.
        CharStyle last = fallback;
        for (int i = 0; i < old.Length; i++)
        {
            CharStyle? s = src[i];
            if (s is not null) last = s;
            styles[i] = last;
        }
        // Leading characters with no style take the first style found later in the block. Only if
        // there is none do they take the block default.
        for (int i = 0; i < old.Length && src[i] is null; i++)
            styles[i] = src.Skip(i).FirstOrDefault(static s => s is not null) ?? fallback;

        // The DP table is (n+1)·(m+1)·2 bytes. Past the cap, anchor at the common prefix
        // and suffix instead: inserted and deleted glyphs still inherit what is around them.
        var mapped = new CharStyle[newText.Length];
        int n = old.Length, m = newText.Length;
        if (n > 0 && m > 0)
        {
          // With n·m capped at 6,000,000, min(n, m) is at most 2,449. The LCS length therefore
          // always fits in a ushort, and the table stays near 12 MB.
          if ((long)n * m <= 6_000_000)
          {
            // Longest common subsequence between old and new character sequences (classic O(n*m) DP).
            var dp = new ushort[(n + 1) * (m + 1)];
            // dp[i·(m+1)+j] is the LCS length of old[i..] and newText[j..]. It is filled from the
            // end, so the row and column past the end stay 0.
            for (int i = n - 1; i >= 0; i--)
                for (int j = m - 1; j >= 0; j--)
                    dp[i * (m + 1) + j] = old[i] == newText[j]
                        ? (ushort)(dp[(i + 1) * (m + 1) + j + 1] + 1)
                        : Math.Max(dp[(i + 1) * (m + 1) + j], dp[i * (m + 1) + j + 1]);

            int x = 0, y = 0;
            while (x < n && y < m)
            {
                // On a tie the walk skips an old character rather than a new one.
                if (old[x] == newText[y]) { mapped[y] = styles[x]; x++; y++; }
                else if (dp[(x + 1) * (m + 1) + y] >= dp[x * (m + 1) + y + 1]) x++;
                else y++;
            }
          }
          else
          {
            // Common prefix + common suffix; everything inserted between them inherits its neighbours' style.
            int p = 0;
            while (p < n && p < m && old[p] == newText[p]) { mapped[p] = styles[p]; p++; }
            // The suffix scan is bounded by what the prefix left, so it never maps a character
            // twice.
            for (int s = 0; s < n - p && s < m - p && old[n - 1 - s] == newText[m - 1 - s]; s++)
                mapped[m - 1 - s] = styles[n - 1 - s];
          }
        }

        // Fill gaps from neighbours: the last mapped style before, else the first one after.
        var result = new CharStyle[m];
        CharStyle? carry = null;
        for (int i = 0; i < m; i++)
        {
            CharStyle? st = mapped[i];
            if (st is not null) carry = st;
            // A gap takes the last mapped style before it, then the first one after it. If neither
            // exists it takes the old text's first style, or the block default when the old text
            // is empty.
            result[i] = carry ?? mapped.Skip(i).FirstOrDefault(static s => s is not null) ?? (styles.Length > 0 ? styles[0] : fallback);
        }
        return result;
    }

    // ── Operator replacement fragments ──────────────────────────────────

    private static string Replacement(byte[] content, (int Start, int End, string Op) op)
    {
        string name = op.Op;
        switch (name)
        {
            // ' moves to the next line and shows text. Only the T* part is kept, so the following
            // lines keep their position.
            case "'": return " T* ";
            case "\"":
            {
                // " takes aw and ac as its first two operands. If parsing fails, both stay 0.
                double aw = 0, ac = 0;
                try
                {
                    var p = new ContentParser(content.AsSpan(op.Start, op.End - op.Start).ToArray());
                    if (p.TryNext(out ContentOperation? o) && o is not null) { aw = o.Number(0); ac = o.Number(1); }
                }
                catch { }
                return $" {F(aw)} Tw {F(ac)} Tc T* ";
            }
            // All other text-showing operators are replaced by a single space.
            default: return " ";
        }
    }

    // ── Fonts and fallback ──────────────────────────────────────────────

    /// <summary>Decomposes characters a PDF font rarely names: presentation ligatures and U+00A0.</summary>
    internal static string Decompose(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (char ch in text)
        {
            switch (ch)
            {
                case '\uFB00': sb.Append("ff"); continue;
                case '\uFB01': sb.Append("fi"); continue;
                case '\uFB02': sb.Append("fl"); continue;
                case '\uFB03': sb.Append("ffi"); continue;
                case '\uFB04': sb.Append("ffl"); continue;
                case '\uFB05': sb.Append("ft"); continue;
                case '\uFB06': sb.Append("st"); continue;
                case '\u00A0': sb.Append(' '); continue;
            }
            sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>An installed font close to <paramref name="font"/>'s family, weight and slant (or the
    /// caller's choice), embedded once per document and registered in the page's font resources.</summary>
    private Encoder GetFallback(PdfPage page, PdfFont font, TextEditOptions? options)
    {
        int flags = font.Flags;
        string family = options?.FontFamily ?? StandardFonts.StripSubsetPrefix(font.BaseFont);
        // Bold comes from the caller, the family name, or the ForceBold flag. With a caller-chosen
        // family, it also comes from the old font's name.
        bool bold = options?.Bold ?? (family.Contains("Bold", StringComparison.OrdinalIgnoreCase) || (flags & FlagForceBold) != 0 ||
                                      options?.FontFamily is not null && font.BaseFont.Contains("Bold", StringComparison.OrdinalIgnoreCase));
        bool italic = options?.Italic ?? (family.Contains("Italic", StringComparison.OrdinalIgnoreCase) ||
                                          family.Contains("Oblique", StringComparison.OrdinalIgnoreCase) || (flags & FlagItalic) != 0);
        if (options?.FontFamily is not null)
            family = family + (bold ? "-Bold" : "") + (italic ? "Italic" : "");
        // Other descriptor bits carry over, and only the bold and italic bits are replaced.
        int wanted = (flags & ~(FlagForceBold | FlagItalic)) | (bold ? FlagForceBold : 0) | (italic ? FlagItalic : 0);

        SystemFonts.Entry entry = SystemFonts.Find(family, wanted, (flags & FlagSerif) != 0, null)
            ?? throw new PdfException("No installed font is available to set the new text.");
        // The key includes the collection index, so faces from one collection file are embedded
        // separately.
        string key = entry.Path + "#" + entry.TtcIndex.ToString();
        if (!_embedded.TryGetValue(key, out EmbeddedFont? emb))
        {
            emb = EmbeddedFont.Create(_doc, entry) ?? throw new PdfException("Font " + entry.FullName + " cannot be embedded.");
            _embedded[key] = emb;
        }

        EnsureOwnResources(page);
        PdfDictionary? fonts = page.Resources.GetDictionary((PdfName)"Font");
        if (fonts is null)
        {
            fonts = new PdfDictionary(_doc);
            page.Resources.Set((PdfName)"Font", fonts);
        }

        string? resourceName = null;
        foreach (PdfName name in fonts.Keys)
        {
            // If the page already names this embedded font, that name is reused instead of adding
            // another entry.
            if (ReferenceEquals(fonts.Get(name), emb.Dictionary)) { resourceName = name.Value; break; }
        }
        if (resourceName is null)
        {
            int n = 1;
            while (fonts.Get(PdfName.Get($"GarrobexTT{n}")) is not PdfNull) n++;
            resourceName = $"GarrobexTT{n}";
            fonts.Set((PdfName)resourceName, _doc.EnsureIndirect(emb.Dictionary));
            MarkResourcesDirty(page);
        }

        return new Encoder
        {
            ResourceName = resourceName,
            Encode = (s, l) => emb.TryEncode(s, l, out _),
            Fallback = true,
            Label = entry.FullName,
            Embedded = emb,
        };
    }

    /// <summary>Makes sure the resources we are about to modify belong to the page or to one of its ancestors.</summary>
    private void EnsureOwnResources(PdfPage page)
    {
        PdfDictionary resources = page.Resources;
        // Resources found on the page or inherited from an ancestor are modified in place.
        // Otherwise they are set on the page itself.
        if (ReferenceEquals(page.Dictionary.Get(PdfName.Resources), resources)) return;
        for (PdfDictionary? parent = page.Dictionary.GetDictionary((PdfName)"Parent"); parent is not null; parent = parent.GetDictionary((PdfName)"Parent"))
        {
            if (ReferenceEquals(parent.Get(PdfName.Resources), resources)) return;
        }
        page.Dictionary.Set(PdfName.Resources, resources);
        MarkPageDirty(page);
    }

    private void MarkResourcesDirty(PdfPage page)
    {
        PdfDictionary resources = page.Resources;
        if (resources.GetDictionary((PdfName)"Font") is { } fonts) _doc.MarkDirty(fonts);
        PageEdits.MarkResourcesDirty(_doc, page, resources);
    }

    private void MarkPageDirty(PdfPage page)
    {
        // If the dictionary cannot be marked directly, the page's object number is marked instead,
        // when it has one.
        if (!_doc.MarkDirty(page.Dictionary))
        {
            PdfReference? reference = page.Reference;
            if (reference is not null) _doc.MarkDirty(reference.Number);
        }
    }

    private static string ColourOp(uint argb)
    {
        double r = ((argb >> 16) & 0xFF) / 255.0;
        double g = ((argb >> 8) & 0xFF) / 255.0;
        double b = (argb & 0xFF) / 255.0;
        // Equal channels are written as a grey value with g. The alpha byte is never used.
        if (Math.Abs(r - g) < 1e-6 && Math.Abs(g - b) < 1e-6) return F(r) + " g";
        return $"{F(r)} {F(g)} {F(b)} rg";
    }

    private static string F(double v) => PdfNumber.FormatReal(v);

    private static void AppendHex(StringBuilder sb, byte[] bytes)
    {
        foreach (byte b in bytes) sb.Append(b.ToString("X2"));
    }

    // ── Method-local state ──────────────────────────────────────────────

    private sealed class Encoder
    {
        public required string ResourceName;
        public required Action<string, List<EncodedGlyph>> Encode;
        /// <summary>True for an installed font embedded to supply characters the block's own font lacks.</summary>
        public required bool Fallback;
        public required string Label;
        /// <summary>The embedded font behind a fallback encoder; flushed once the new text is set.</summary>
        public EmbeddedFont? Embedded;
        /// <summary>Characters this encoder cannot render.</summary>
        public string Missing = "";
        /// <summary>Whether <see cref="Encode"/> can render the given string.</summary>
        public Func<string, bool> CanEncode = _ => true;
    }

    /// <summary>One run of a word that shares a resource, and therefore a coding.</summary>
    private sealed class Segment
    {
        public required CharStyle Style;
        public required Encoder Encoder;
        public required List<EncodedGlyph> Glyphs;
        public double Width;
    }

    private sealed class Word
    {
        public List<Segment> Segments = new();
        public double Width;
        /// <summary>The word's last character's style - its trailing gap draws in this, so a space
        /// after bold text carries the bold font rather than the block's.</summary>
        public CharStyle SpaceStyle = null!;
    }
}
