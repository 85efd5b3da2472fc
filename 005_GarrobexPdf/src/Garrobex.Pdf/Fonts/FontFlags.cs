namespace Garrobex.Pdf.Fonts;

/// <summary>The /Flags bits of a PDF font descriptor (ISO 32000 §9.8.2).</summary>
[Flags]
public enum FontFlags
{
    /// <summary>All glyphs have the same width.</summary>
    FixedPitch = 1,

    /// <summary>Glyphs have serifs.</summary>
    Serif = 1 << 1,

    /// <summary>The font uses characters outside the standard Latin set.</summary>
    Symbolic = 1 << 2,

    /// <summary>Glyphs resemble cursive handwriting.</summary>
    Script = 1 << 3,

    /// <summary>The font uses the standard Latin character set.</summary>
    Nonsymbolic = 1 << 5,

    /// <summary>Glyphs are slanted.</summary>
    Italic = 1 << 6,

    /// <summary>No lowercase letters; all are capitals.</summary>
    AllCap = 1 << 16,

    /// <summary>Lowercase letters are drawn as small capitals.</summary>
    SmallCap = 1 << 17,

    /// <summary>Bold glyphs are drawn with extra thickness even at small sizes.</summary>
    ForceBold = 1 << 18,
}
