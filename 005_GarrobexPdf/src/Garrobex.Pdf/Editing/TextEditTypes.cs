namespace Garrobex.Pdf.Editing;

/// <summary>
/// Text styling + reflow options for text edits. Null fields fall back to the
/// source block's dominant style (font + size + alignment + color), which is the
/// usual "in-place edit that keeps the document's look" case.
///
/// <para>Set <c>FontFamily</c> (e.g. "Times New Roman", "Arial", "Courier New")
/// and/or <c>Bold</c>/<c>Italic</c> to change the typeface.</para>
/// </summary>
public sealed class TextEditOptions
{
    /// <summary>Font size (pt). Default: derive from the source block's dominant size.</summary>
    public double? FontSize { get; init; }

    /// <summary>Fill color (RGB 24-bit; high byte ignored). Default: use the source's
    /// recorded fill color.</summary>
    public uint? FillArgb { get; init; }

    /// <summary>Horizontal alignment inside the block's box.</summary>
    public TextAlignment? Alignment { get; init; }

    /// <summary>Requested font family, e.g. "Times New Roman", "Arial", "Courier New".
    /// Null = keep the source block's family.</summary>
    public string? FontFamily { get; init; }

    /// <summary>Force boldness. Null = keep the resolved font's flag bit.</summary>
    public bool? Bold { get; init; }

    /// <summary>Force italic / oblique. Null = keep the resolved font's flag bit.</summary>
    public bool? Italic { get; init; }
}

/// <summary>
/// What the editor actually applied — lets integrations show a notice like
/// "Font substituted: Arial → Helvetica".
/// </summary>
public sealed class TextEditResult
{
    /// <summary>True when the requested family could not be used, so a
    /// substitute font was drawn instead. Callers typically show a
    /// "font substituted" notice when this is true.</summary>
    public required bool UsedFallbackFont { get; init; }

    /// <summary>Name of the font actually drawn.</summary>
    public required string FontUsed { get; init; }

    /// <summary>New bounding box of the block after the edit's reflow — the
    /// rectangle the replacement text actually occupies. Useful when the
    /// caller needs to know whether the text still fits inside the intended
    /// cell or grew into a neighbour.</summary>
    public required PdfRectangle NewBox { get; init; }

    /// <summary>Line count produced by reflow.</summary>
    public required int LineCount { get; init; }

    /// <summary>Characters requested by the caller that the drawn font
    /// didn't have a glyph for. Empty when none were missing.</summary>
    public required string MissingChars { get; init; }
}
