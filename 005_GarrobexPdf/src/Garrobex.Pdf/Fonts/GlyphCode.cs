namespace Garrobex.Pdf.Fonts;

/// <summary>
/// One glyph's resolved identity for editing + rendering. The <see cref="Code"/>
/// field is the code that lands in the PDF Tj/TJ operand, so writing it back
/// unchanged keeps the saved file's text intact.
/// </summary>
public readonly struct GlyphCode
{
    /// <summary>
    /// Raw character code. Simple font: single byte (0-255). Composite font:
    /// the multi-byte code as defined by the font's CMap.
    /// </summary>
    public uint Code { get; init; }

    /// <summary>
    /// CID rendering identity. Simple font: byte value. Type 0: CID resolved through
    /// the active CMap.
    /// </summary>
    public int Cid { get; init; }

    /// <summary>Glyph advance width per /W or /Widths in 1000-unit glyph space.</summary>
    public double Width { get; init; }

    /// <summary>
    /// True when the code triggers Tw extra advance per PDF §9.3.3: single-byte codes
    /// with value 0x20 (space) only.
    /// </summary>
    public bool IsWordSpace { get; init; }

    /// <summary>Bytes consumed by this glyph (1 Simple, 1-4 Type 0). Lets writeback find the exact byte range to replace / hide.</summary>
    public int NumBytes { get; init; }
}
