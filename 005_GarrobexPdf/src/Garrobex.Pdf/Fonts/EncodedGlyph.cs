namespace Garrobex.Pdf.Fonts;

/// <summary>
/// One encoded glyph as decoded from a PDF Tj-family operator. <see cref="Bytes"/>
/// preserves the raw byte sequence — 1 byte for Simple fonts, 1-4 bytes for
/// Type 0 composite fonts. <see cref="Width"/> is the glyph's advance width and
/// <see cref="Text"/> its Unicode text, or null when none could be resolved.
/// </summary>
public readonly record struct EncodedGlyph(
    byte[] Bytes,
    double Width,
    string? Text);
