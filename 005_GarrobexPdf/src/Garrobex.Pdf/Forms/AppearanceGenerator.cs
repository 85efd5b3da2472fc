/*
 * Builds a normal-appearance form XObject for an AcroForm widget and stores it in the widget's /AP
 * dictionary, so the field's current value is painted into the page. Generate reads the widget's
 * rectangle, /MK rotation and colours, /BS border and the /DA default appearance. It then writes a
 * shared background and border prefix and, depending on the field type, adds a check or radio
 * mark, a button caption, a text run, or list rows. Text layout goes through Wrap and Measure,
 * which depend on EncodeText to turn strings into single-byte WinAnsi codes. Escape also uses
 * EncodeText to write the literal strings in the content stream.
 */
using System.Text;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Fonts;
using Garrobex.Pdf.Graphics;
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Forms;

/// <summary>
/// Generates appearance streams (/AP /N) for widgets that lack one. PDF viewers rely on these to
/// render field values, so this is essential for filled-in forms.
/// </summary>
public static class AppearanceGenerator
{
    /// <summary>
    /// Builds the shared background and border first, then fills in the per-type content. Every
    /// stream shares one resources dictionary whose /Font entries each branch adds before creating
    /// its streams. The result replaces /AP, and for buttons also /AS, on the widget dictionary.
    /// </summary>
    public static void Generate(AcroForm form, FormField field, FormWidget widget)
    {
        PdfDocument doc = form.Document;
        PdfRectangle r = widget.Rect;
        // Clamping to 1 keeps a zero-size or inverted rectangle from giving an empty bounding box
        // or a negative layout.
        double w = Math.Max(1, r.Width), h = Math.Max(1, r.Height);
        PdfDictionary? mk = widget.Dictionary.GetDictionary(new PdfName("MK"));
        int rotation = mk?.GetInt(new PdfName("R"), 0) ?? 0;
        // Normalises any integer rotation into 0..359, so -90 becomes ((-90 % 360) + 360) % 360 =
        // 270.
        rotation = ((rotation % 360) + 360) % 360;

        // The appearance is built in the box's natural (unrotated) frame. Shape it to the
        // on-screen rectangle (w x h swapped for 90/270), then let /Matrix map the form to the
        // widget /Rect so the widget reads the right way up.
        double bw = w, bh = h;
        if (rotation is 90 or 270) { (bw, bh) = (h, w); }

        // Default appearance parsed from /DA.
        string? daText = widget.Dictionary.GetText(new PdfName("DA"))
                         ?? (field.Inherited(new PdfName("DA")) as PdfString)?.ToText();
        // The widget's own /DA takes precedence over one inherited from the field hierarchy.
        DefaultAppearance da = DefaultAppearance.Parse(daText);

        PdfDictionary? bs = widget.Dictionary.GetDictionary(new PdfName("BS"));
        // Without a /BS dictionary the border is a solid line with a width of 1.
        double border = bs?.GetNumber(new PdfName("W"), 1) ?? 1;
        string? borderStyle = bs?.GetNameValue(new PdfName("S")) ?? "S";

        StringBuilder bg = new();
        PdfArray? bgColor = mk?.GetArray(new PdfName("BG"));
        // The background fills the whole box before any border is drawn, so the border strokes on
        // top of it.
        if (bgColor is not null && bgColor.Count > 0) bg.Append(ColorOp(bgColor, fill: true)).Append($" 0 0 {F(bw)} {F(bh)} re f\n");

        PdfArray? bc = mk?.GetArray(new PdfName("BC"));
        if (bc is not null && bc.Count > 0 && border > 0)
        {
            // Sets the stroke colour and line width that every border shape below uses.
            bg.Append(ColorOp(bc, fill: false)).Append($" {F(border)} w ");
            // A dashed border uses dashes and gaps that are each 3 units long, starting with no
            // phase offset.
            if (borderStyle == "D") bg.Append("[3] 0 d ");
            // Strokes are centred on their path, so insetting by half the width keeps the whole
            // line inside the box.
            double inset = border / 2;
            // A radio button whose mark is the dot (or that has no /CA) gets a circular border,
            // not a rectangle.
            if (field.Type == FieldType.RadioButton && (mk?.GetText(new PdfName("CA")) ?? "l") == "l")
            {
                bg.Append(Circle(bw / 2, bh / 2, Math.Min(bw, bh) / 2 - inset)).Append(" S\n");
            }
            else if (borderStyle == "U")
            {
                // An underlined border is one horizontal line across the full width, drawn at the
                // inset height.
                bg.Append($"0 {F(inset)} m {F(bw)} {F(inset)} l S\n");
            }
            else
            {
                // For border 1 on a 100x20 box this strokes "0.5 0.5 99 19 re", which fits exactly
                // inside the box.
                bg.Append($"{F(inset)} {F(inset)} {F(bw - border)} {F(bh - border)} re S\n");
            }
            if (borderStyle is "B" or "I")
            {
                // Inset bevel for /S /beveled (raised) and /S /inset (shaded).
                string shade = borderStyle == "B" ? "1 g" : "0.5 g";
                // Fills an L-shaped band along the left and top edges, inside the stroked border,
                // in white for beveled and mid-grey for inset.
                bg.Append($"{shade} {F(border)} {F(border)} m {F(border)} {F(bh - border)} l {F(bw - border)} {F(bh - border)} l " +
                          $"{F(bw - 2 * border)} {F(bh - 2 * border)} l {F(2 * border)} {F(bh - 2 * border)} l {F(2 * border)} {F(2 * border)} l f\n");
            }
        }

        // Resources shared by all appearance states.
        PdfDictionary resources = new(doc);
        // Filled in later by the chosen branch, so each state stream sees only the font its
        // content uses.
        PdfDictionary fontDict = new(doc);
        resources.Set(new PdfName("Font"), fontDict);

        // Maps the unrotated form box onto the widget rectangle.
        Matrix decode = rotation switch
        {
            90 => new Matrix(0, 1, -1, 0, w, 0),
            180 => new Matrix(-1, 0, 0, -1, w, h),
            270 => new Matrix(0, -1, 1, 0, 0, h),
            _ => Matrix.Identity
        };

        // Every state stream uses the rotated box size as its /BBox. /Matrix is added only when
        // rotated, because identity is the default.
        PdfStream makeAppearance(string content)
        {
            PdfDictionary d = new(doc);
            d.Set(PdfName.Type, "XObject");
            d.Set(PdfName.Subtype, "Form");
            d.Set(new PdfName("BBox"), new PdfArray([0, 0, bw, bh]));
            if (rotation != 0) d.Set(new PdfName("Matrix"), decode.ToArray());
            d.Set(PdfName.Resources, resources);
            return new PdfStream(d, Encoding.Latin1.GetBytes(content));
        }

        PdfDictionary ap = new(doc);

        switch (field.Type)
        {
            case FieldType.CheckBox:
            case FieldType.RadioButton:
                {
                    // Falls back to "Yes" when the widget defines no on-state name of its own.
                    string onState = widget.OnState ?? "Yes";
                    // The ZapfDingbats mark chosen in MK /CA; defaults to a check for check boxes
                    // and a dot ("l") for radio buttons.
                    string mark = mk?.GetText(new PdfName("CA"))
                                  ?? (field.Type == FieldType.RadioButton ? "l" : "4");
                    PdfDictionary zaDb = form.ResolveFont("ZaDb");
                    // Registered under the name /ZaDb so that the text fallback's "/ZaDb ... Tf"
                    // resolves against these resources.
                    fontDict.Set(new PdfName("ZaDb"), doc.EnsureIndirect(zaDb));

                    StringBuilder onContent = new(bg.ToString());
                    // The /DA operator is a fill operator, and upper-casing it gives the matching
                    // stroke operator (g→G, rg→RG, k→K). Stroked marks such as the check and cross
                    // then use the same colour.
                    onContent.Append("q ").Append(ColorOpFromDa(da)).Append(' ')
                             .Append(ColorOpFromDa(da).ToUpperInvariant()).Append(' ');
                    if (field.Type == FieldType.RadioButton && mark == "l")
                    {
                        // The dot's radius is a quarter of the shorter side, so a 20x20 box gets a
                        // dot 10 units across.
                        double rx = Math.Min(bw, bh) / 4;
                        onContent.Append(Circle(bw / 2, bh / 2, rx)).Append(" f Q\n");
                    }
                    else
                    {
                        // Known marks are drawn as vector paths fitted to the box.
                        string? draw = VectorMark(mark, bw, bh);
                        if (draw is not null)
                            onContent.Append(draw).Append(" Q\n");
                        else
                        {
                            // Any other /CA character: fall back to ZapfDingbats text.
                            double daSize = da.FontSize > 0 ? da.FontSize : Math.Min(bw, bh) * 0.8;
                            // Approximates the glyph box as 0.76 by 0.7 of the font size for
                            // centring. At size 10 in a 20x20 box this gives dx = 6.2 and dy =
                            // 6.5.
                            double dW = daSize * 0.76, dH = daSize * 0.7;
                            double dx = (bw - dW) / 2, dy = (bh - dH) / 2;
                            onContent.Append($"BT /ZaDb {F(daSize)} Tf {F(dx)} {F(dy)} Td ({Escape(mark)}) Tj ET Q\n");
                        }
                    }
                    PdfDictionary states = new(doc);
                    // Each state becomes its own stream object under its state name, and both
                    // share the background prefix.
                    states.Set(new PdfName(onState), doc.AddObject(makeAppearance(onContent.ToString())));
                    // The Off state is the background and border alone, with no mark.
                    states.Set(new PdfName("Off"), doc.AddObject(makeAppearance(bg.ToString())));
                    ap.Set(new PdfName("N"), states);
                    // Select the appearance state that matches the current value.
                    string startState = field.Value == onState ? onState : "Off";
                    widget.Dictionary.Set(new PdfName("AS"), PdfName.Get(startState));
                    break;
                }
            case FieldType.PushButton:
                {
                    PdfDictionary font = form.ResolveFont(da.FontName);
                    fontDict.Set(new PdfName(da.FontName), doc.EnsureIndirect(font));
                    string caption = mk?.GetText(new PdfName("CA")) ?? "";
                    StringBuilder button = new(bg.ToString());
                    if (caption.Length > 0)
                    {
                        PdfFont pf = PdfFont.Load(font, doc);
                        // Without a /DA size the caption uses 60% of the box height, capped at 12.
                        // A 15-unit-high box gets 9.
                        double size = da.FontSize > 0 ? da.FontSize : Math.Min(12, bh * 0.6);
                        double tw = Measure(pf, caption, size);
                        button.Append($"q BT {ColorOpFromDa(da)} /{da.FontName} {F(size)} Tf " +
                                      $"{F((bw - tw) / 2)} {F((bh - size * 0.7) / 2)} Td ({Escape(caption)}) Tj ET Q\n");
                    }
                    ap.Set(new PdfName("N"), doc.AddObject(makeAppearance(button.ToString())));
                    break;
                }
            case FieldType.Text:
            case FieldType.ComboBox:
            case FieldType.ListBox:
                {
                    PdfDictionary font = form.ResolveFont(da.FontName);
                    fontDict.Set(new PdfName(da.FontName), doc.EnsureIndirect(font));
                    PdfFont pf = PdfFont.Load(font, doc);
                    StringBuilder c = new(bg.ToString());
                    // Clip to the content area (inside the border) inside a /Tx marked-content scope.
                    c.Append("/Tx BMC q ");
                    // Padding keeps text 2 units clear of the border. With a 1-unit border the
                    // text starts 3 units from each edge.
                    double pad = border + 2;
                    // Math.Max stops a border thicker than half the box from producing a negative
                    // clip size.
                    c.Append($"{F(border)} {F(border)} {F(Math.Max(0, bw - 2 * border))} {F(Math.Max(0, bh - 2 * border))} re W n\n");
                    if (field.Type == FieldType.ListBox)
                        AppendListBox(c, field, pf, da, bw, bh, pad);
                    else
                        AppendText(c, field, pf, da, bw, bh, pad, DisplayText(field));
                    c.Append("Q EMC\n");
                    ap.Set(new PdfName("N"), doc.AddObject(makeAppearance(c.ToString())));
                    break;
                }
            default:
                // Signature fields and anything else without a known layout keep their
                // background; if no content has been produced there is nothing to emit.
                if (bg.Length == 0) return;
                ap.Set(new PdfName("N"), doc.AddObject(makeAppearance(bg.ToString())));
                break;
        }

        widget.Dictionary.Set(new PdfName("AP"), ap);
        // Flags the widget dictionary so that the new /AP and /AS are written out.
        doc.MarkDirty(widget.Dictionary);
    }

    private static string DisplayText(FormField field)
    {
        string value = field.Value;
        if (field.Type == FieldType.ComboBox)
        {
            // Show the option label rather than its export value when one matches.
            (string export, string label) = field.Options.FirstOrDefault(o => o.Export == value);
            if (!string.IsNullOrEmpty(label))
                value = label;
        }
        string display = FieldCalculator.FormatForDisplay(field, value);
        // Display-only masking: the stored /V stays cleartext; /Ff /Password fields just paint
        // one '*' per character in their appearance.
        return field.Flags.HasFlag(FieldFlags.Password) ? new string('*', display.Length) : display;
    }

    private static void AppendText(StringBuilder sb, FormField field, PdfFont font, DefaultAppearance da,
        double bw, double bh, double pad, string text)
    {
        // Empty text emits no text object, but the caller has already written the clip and the /Tx
        // scope.
        if (text.Length == 0) return;
        // Multiline and comb layout apply only to text fields. Combo boxes always take the
        // single-line path.
        bool multiline = field.Flags.HasFlag(FieldFlags.Multiline) && field.Type == FieldType.Text;
        bool comb = field.Flags.HasFlag(FieldFlags.Comb) && field.MaxLength > 0 && field.Type == FieldType.Text;
        double fontSize = da.FontSize;

        // The lambda captures fontSize itself, so every later call measures at whatever size has
        // been chosen by then.
        double textWidth(string s) => Measure(font, s, fontSize);
        double maxWidth = Math.Max(1, bw - 2 * pad);
        double maxHeight = Math.Max(1, bh - 2 * pad);

        sb.Append("BT ").Append(ColorOpFromDa(da)).Append(' ');

        if (comb)
        {
            // Comb fields render one glyph per MaxLen cell, centred inside it.
            int len = field.MaxLength;
            double cell = bw / len;
            // With bw = 100 and MaxLen = 10, each cell is 10 wide. A 5-wide glyph then sits at x =
            // i*10 + 2.5, and characters beyond MaxLen are dropped.
            if (fontSize <= 0) fontSize = Math.Min(maxHeight / 1.18, cell * 1.4);
            sb.Append($"/{da.FontName} {F(fontSize)} Tf ");
            double baseline = (bh - fontSize * 0.72) / 2;
            for (int i = 0; i < text.Length && i < len; i++)
            {
                string ch = text[i].ToString();
                double cw = textWidth(ch);
                sb.Append($"1 0 0 1 {F(i * cell + (cell - cw) / 2)} {F(baseline)} Tm ({Escape(ch)}) Tj ");
            }
            sb.Append("ET\n");
            return;
        }

        if (multiline)
        {
            if (fontSize <= 0) fontSize = 12;
            List<string> lines = Wrap(font, text, fontSize, maxWidth);
            // Shrinks in 0.5 steps, rewrapping each time, until lines × size × 1.15 fits the
            // height or the size reaches 6. For three lines in a 30-unit height this stops at 8.5.
            if (da.FontSize <= 0) // auto-size: shrink until everything fits
            {
                while (fontSize > 6 && lines.Count * fontSize * 1.15 > maxHeight)
                {
                    fontSize -= 0.5;
                    lines = Wrap(font, text, fontSize, maxWidth);
                }
            }
            double leading = fontSize * 1.15;
            // The first baseline sits 0.92 of the font size below the top padding, which leaves
            // room for ascenders.
            double y = bh - pad - fontSize * 0.92;
            sb.Append($"/{da.FontName} {F(fontSize)} Tf ");
            foreach (string line in lines)
            {
                double lw = textWidth(line);
                // Quadding 1 centres the line on the full box width, 2 aligns it to the right
                // padding, and any other value aligns it left.
                double x = field.Quadding switch { 1 => (bw - lw) / 2, 2 => bw - pad - lw, _ => pad };
                sb.Append($"1 0 0 1 {F(x)} {F(y)} Tm ({Escape(line)}) Tj ");
                y -= leading;
                // Lines below the box would be clipped anyway, so output stops once the baseline
                // passes one leading under the bottom edge.
                if (y < -leading) break;
            }
            sb.Append("ET\n");
            return;
        }

        if (fontSize <= 0)
        {
            // The auto size follows the content height, clamped to 4..48. For a 14-unit content
            // height that is 14/1.18 ≈ 11.86.
            fontSize = Math.Clamp(maxHeight / 1.18, 4, 48);
            double w = textWidth(text);
            // Scales the size down in proportion to the overflow. If the text is 200 wide and 94
            // is available, 11.86 becomes about 5.58, but never less than 4.
            if (w > maxWidth) fontSize = Math.Max(4, fontSize * maxWidth / w);
        }
        double tw = textWidth(text);
        double tx = field.Quadding switch { 1 => (bw - tw) / 2, 2 => bw - pad - tw, _ => pad };
        double ty = (bh - fontSize * 0.72) / 2;
        sb.Append($"/{da.FontName} {F(fontSize)} Tf {F(tx)} {F(ty)} Td ({Escape(text)}) Tj ET\n");
    }

    private static void AppendListBox(StringBuilder sb, FormField field, PdfFont font, DefaultAppearance da,
        double bw, double bh, double pad)
    {
        double size = da.FontSize > 0 ? da.FontSize : 12;
        double leading = size * 1.15;
        List<(string Export, string Label)> options = field.Options;
        HashSet<string> selected = new(field.Values);
        // /TI gives the first option shown, so the rows scrolled above it are skipped.
        int top = field.Dictionary.GetInt(new PdfName("TI"), 0);
        double y = bh - pad;
        // The y - leading > -leading test is the same as y > 0, so rows keep being emitted until
        // the next top edge is at or below the box bottom.
        for (int i = top; i < options.Count && y - leading > -leading; i++, y -= leading)
        {
            (string export, string label) = options[i];
            // An option counts as selected if either its export value or its label appears in the
            // field's values.
            if (selected.Contains(export) || selected.Contains(label))
                sb.Append($"0.6 0.75 0.85 rg {F(pad / 2)} {F(y - leading)} {F(bw - pad)} {F(leading)} re f\n");
            sb.Append($"BT {ColorOpFromDa(da)} /{da.FontName} {F(size)} Tf {F(pad)} {F(y - size * 0.92)} Td " +
                      $"({Escape(label)}) Tj ET\n");
        }
    }

    private static List<string> Wrap(PdfFont font, string text, double size, double width)
    {
        List<string> lines = new();
        // Normalises CRLF and lone CR to LF, so each hard line break starts a new paragraph. An
        // empty paragraph yields an empty line.
        foreach (string raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            string[] words = raw.Split(' ');
            StringBuilder line = new();
            foreach (string word in words)
            {
                string candidate = line.Length == 0 ? word : line + " " + word;
                // The first word on a line is always accepted, even when it is too wide, so the
                // loop always makes progress.
                if (Measure(font, candidate, size) <= width || line.Length == 0)
                {
                    // A single word wider than the field must still be wrapped mid-word rather
                    // than pushed past the right edge; emit it across lines instead.
                    if (line.Length == 0 && Measure(font, word, size) > width)
                    {
                        StringBuilder piece = new();
                        foreach (char ch in word)
                        {
                            // Breaks before the character that would overflow. A piece keeps at
                            // least one character, even if that character alone is too wide.
                            if (Measure(font, piece + ch.ToString(), size) > width && piece.Length > 0)
                            {
                                lines.Add(piece.ToString());
                                piece.Clear();
                            }
                            piece.Append(ch);
                        }
                        line.Clear();
                        // The last fragment of a long word stays open, so following words can join
                        // it on the same line.
                        line.Append(piece);
                    }
                    else line.Clear().Append(candidate);
                }
                else
                {
                    // The word did not fit, so the current line is flushed and the word starts the
                    // next one.
                    lines.Add(line.ToString());
                    line.Clear().Append(word);
                }
            }
            lines.Add(line.ToString());
        }
        return lines;
    }

    public static double Measure(PdfFont font, string text, double size)
    {
        double width = 0;
        foreach (GlyphCode code in font.Decode(EncodeText(text)))
            width += code.Width;
        // Sums the glyph widths that the font reports for the encoded bytes, then scales the total
        // linearly by the font size.
        return width * size;
    }

    /// <summary>
    /// Encodes a string for a simple PDF font. ASCII passes through; anything else is mapped via
    /// the inverse of the WinAnsi encoding, with characters it lacks written as '?'.
    /// </summary>
    public static byte[] EncodeText(string text)
    {
        // Output is one byte per UTF-16 unit, so a surrogate pair becomes two '?' bytes.
        byte[] bytes = new byte[text.Length];
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c < 128) { bytes[i] = (byte)c; continue; }
            int code = WinAnsiCode(c);
            bytes[i] = code >= 0 ? (byte)code : (byte)'?';
        }
        return bytes;
    }

    /// <summary>
    /// Built once for the type, mapping Unicode characters back to the WinAnsi codes 128..255.
    /// </summary>
    private static readonly Dictionary<char, int> WinAnsiReverse = BuildWinAnsiReverse();

    private static Dictionary<char, int> BuildWinAnsiReverse()
    {
        Dictionary<char, int> d = new Dictionary<char, int>();
        for (int i = 128; i < 256; i++)
        {
            string? name = Encodings.WinAnsi[i];
            if (name is null) continue;
            int cp = GlyphList.ToUnicode(name);
            // Only code points that fit in a single char can be keys. TryAdd keeps the lowest code
            // when two codes share a character.
            if (cp >= 0 && cp < 65536)
                d.TryAdd((char)cp, i);
        }
        return d;
    }

    private static int WinAnsiCode(char c)
    {
        if (WinAnsiReverse.TryGetValue(c, out int code)) return code;
        return -1;
    }

    private static string Escape(string s)
    {
        StringBuilder sb = new();
        foreach (byte b in EncodeText(s))
        {
            switch (b)
            {
                case (byte)'(': sb.Append("\\("); break;
                case (byte)')': sb.Append("\\)"); break;
                case (byte)'\\': sb.Append("\\\\"); break;
                case (byte)'\r': sb.Append("\\r"); break;
                case (byte)'\n': sb.Append("\\n"); break;
                default:
                    // Control/extended characters are emitted as an \ddd escape rather than a raw
                    // byte, keeping the content stream a pure ASCII transport for any input.
                    if (b < 32 || b > 126)
                        sb.Append('\\').Append(Convert.ToString(b, 8).PadLeft(3, '0'));
                    else
                        sb.Append((char)b);
                    break;
            }
        }
        return sb.ToString();
    }

    private static string ColorOp(PdfArray c, bool fill)
    {
        double[] v = c.ToDoubleArray();
        string parts = string.Join(" ", v.Select(F));
        // The component count picks the operator: 1 is grey, 3 is RGB and 4 is CMYK. Any other
        // count falls back to the grey operator, so [1 0 0] as a fill gives "1 0 0 rg".
        string op = v.Length switch { 1 => fill ? "g" : "G", 3 => fill ? "rg" : "RG", 4 => fill ? "k" : "K", _ => fill ? "g" : "G" };
        return parts + " " + op;
    }

    private static string ColorOpFromDa(DefaultAppearance da)
        => string.Join(" ", da.Color.Select(F)) + " " + da.ColorOperator;

    /// <summary>Vector paths for the check box and radio button marks, fitted to the box.</summary>
    private static string? VectorMark(string mark, double bw, double bh)
    {
        double size = Math.Min(bw, bh);
        double cx = bw / 2, cy = bh / 2;
        switch (mark)
        {
            case "4":
            {
                // Checkmark.
                double lw = Math.Max(1, size * 0.12);
                // Round caps and joins, with a width of 12% of the box (at least 1), draw the
                // check as a two-segment polyline around the centre.
                return $"{F(lw)} w 1 J 1 j " +
                       $"{F(cx - size * 0.30)} {F(cy - size * 0.02)} m " +
                       $"{F(cx - size * 0.08)} {F(cy - size * 0.26)} l " +
                       $"{F(cx + size * 0.32)} {F(cy + size * 0.28)} l S";
            }
            case "8":
            {
                double lw = Math.Max(1, size * 0.12);
                double d = size * 0.28;
                // Two crossing diagonals, each reaching 28% of the box size from the centre.
                return $"{F(lw)} w 1 J {F(cx - d)} {F(cy - d)} m {F(cx + d)} {F(cy + d)} l " +
                       $"{F(cx - d)} {F(cy + d)} m {F(cx + d)} {F(cy - d)} l S";
            }
            case "n":
            {
                double d = size * 0.28;
                // A filled square of side 0.56 times the shorter box side, centred in the box.
                return $"{F(cx - d)} {F(cy - d)} {F(2 * d)} {F(2 * d)} re f";
            }
            case "u":
            {
                double d = size * 0.32;
                // A filled diamond whose four points lie 32% of the size from the centre.
                return $"{F(cx)} {F(cy + d)} m {F(cx + d)} {F(cy)} l {F(cx)} {F(cy - d)} l {F(cx - d)} {F(cy)} l h f";
            }
            case "l": // filled radio dot
                return Circle(cx, cy, size * 0.25) + " f";
            case "H": // filled five-point star, fitted to the widget
            {
                StringBuilder star = new();
                // The inner radius is 45% of the outer one. The ten vertices alternate between the
                // two radii and are 36° apart.
                double ro = size * 0.36, ri = ro * 0.45;
                for (int i = 0; i < 10; i++)
                {
                    double a = Math.PI / 2 + i * Math.PI / 5; // counter-clockwise from the top point
                    double r = i % 2 == 0 ? ro : ri;
                    star.Append($"{F(cx + r * Math.Cos(a))} {F(cy + r * Math.Sin(a))} {(i == 0 ? "m" : "l")} ");
                }
                return star.Append("h f").ToString();
            }
        }
        // A null result tells the caller to draw the mark as a ZapfDingbats character instead.
        return null;
    }
    /// <summary>Circle path made of four cubic Bézier segments.</summary>
    private static string Circle(double cx, double cy, double r)
    {
        // Control points sit r·kappa along each tangent, which is the usual four-segment cubic
        // approximation of a circle.
        const double kappa = 0.5523;
        // The path starts at the rightmost point and runs counter-clockwise through the top, left
        // and bottom quarters.
        return $"{F(cx + r)} {F(cy)} m " +
               $"{F(cx + r)} {F(cy + r * kappa)} {F(cx + r * kappa)} {F(cy + r)} {F(cx)} {F(cy + r)} c " +
               $"{F(cx - r * kappa)} {F(cy + r)} {F(cx - r)} {F(cy + r * kappa)} {F(cx - r)} {F(cy)} c " +
               $"{F(cx - r)} {F(cy - r * kappa)} {F(cx - r * kappa)} {F(cy - r)} {F(cx)} {F(cy - r)} c " +
               $"{F(cx + r * kappa)} {F(cy - r)} {F(cx + r)} {F(cy - r * kappa)} {F(cx + r)} {F(cy)} c h";
    }

    // Formats a number for a content stream.
    private static string F(double v) => PdfNumber.FormatReal(v);
}
