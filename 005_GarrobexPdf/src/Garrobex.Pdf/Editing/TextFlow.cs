using Garrobex.Pdf.Content;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Fonts;
using Garrobex.Pdf.Text;

namespace Garrobex.Pdf.Editing;

/// <summary>
/// A block of text as it is on the page — its lines, its paragraphs, and the margins its text may
/// not run out past.
/// </summary>
public sealed class TextBlock
{
    /// <summary>The lines of the block.</summary>
    public required IReadOnlyList<TextLine> Lines { get; init; }

    /// <summary>
    /// The paragraphs of the block: the lines each one spans and where its first and other lines begin.
    /// </summary>
    public required IReadOnlyList<TextParagraph> Paragraphs { get; init; }

    /// <summary>The region's box, in page space — the rectangle the text is said to belong to.</summary>
    public required PdfRectangle Box { get; init; }

    /// <summary>The left margin, in page space.</summary>
    public required double Left { get; init; }

    /// <summary>The right margin, in page space.</summary>
    public required double Right { get; init; }

    /// <summary>The font the text is drawn in, as a PDF object.</summary>
    public required PdfFont Font { get; init; }

    /// <summary>The name the page's resources give the font under — what the stream selects it by.</summary>
    public required string FontResource { get; init; }

    /// <summary>The size the text is drawn at, in points.</summary>
    public required double FontSize { get; init; }

    /// <summary>
    /// Fill colour packed into one uint, as in CharStyle.Argb.
    /// </summary>
    public required uint FillArgb { get; init; }
    public required TextAlignment Alignment { get; init; }

    /// <summary>The distance between baselines, in points.</summary>
    public required double LinePitch { get; init; }

    /// <summary>The character spacing, the <c>Tc</c> of the block.</summary>
    public required double CharSpacing { get; init; }

    /// <summary>The horizontal scale, the <c>Tz</c> of the block.</summary>
    public required double HorizontalScale { get; init; }

    /// <summary>The text of the whole block as one string.</summary>
    public required string ParagraphText { get; init; }

    /// <summary>
    /// The style of each character of <see cref="ParagraphText"/>, parallel to its characters.
    /// </summary>
    public required IReadOnlyList<CharStyle> TextStyles { get; init; }

    /// <summary>
    /// Where each piece of text of the block lies — a <c>[start, end)</c> range — and the text drawn there.
    /// </summary>
    public required IReadOnlyList<(int Start, int End, string TextPiece)> Operations { get; init; }

    /// <summary>False when the block cannot be edited; <see cref="NotEditableReason"/> then says why.</summary>
    public required bool IsEditable { get; init; }

    /// <summary>
    /// Not required, so it stays null unless given.
    /// </summary>
    public string? NotEditableReason { get; init; }

    /// <summary>
    /// False unless set at init.
    /// </summary>
    public bool IsInvisible { get; init; }

    /// <summary>
    /// Computed anew on every access, in line order.
    /// </summary>
    public IEnumerable<TextGlyph> Glyphs => Lines.SelectMany(l => l.Glyphs);

    /// <summary>The baseline of the first line.</summary>
    public double FirstBaseline => TextBlockDetector.Baseline(Lines[0]);

    /// <summary>
    /// The block's own font, size and colour as a character style, without rise.
    /// </summary>
    public CharStyle DefaultStyle => new(Font, FontResource, FontSize, FillArgb, 0);

    /// <summary>True when the point lies within <see cref="Box"/>.</summary>
    public bool Contains(double x, double y) => Box.Contains(x, y);
}

/// <summary>
/// A paragraph of a block: its first line, how many lines it spans, and where its first line and the
/// rest of its lines begin.
/// </summary>
public sealed record TextParagraph(int FirstLine, int LineCount, double FirstLeft, double BodyLeft);

/// <summary>
/// Record equality compares all five members exactly; SameAs is the looser comparison.
/// </summary>
public sealed record CharStyle(PdfFont Font, string FontResource, double Size, uint Argb, double Rise)
{
    /// <summary>
    /// FontResource is ignored, so one font under two resource names counts as one style. Size and
    /// rise match within 0.05: 10 and 10.04 match, 10 and 10.05 do not.
    /// </summary>
    public bool SameAs(CharStyle o) =>
        Font == o.Font && Math.Abs(Size - o.Size) < 0.05 && Argb == o.Argb && Math.Abs(Rise - o.Rise) < 0.05;
}
