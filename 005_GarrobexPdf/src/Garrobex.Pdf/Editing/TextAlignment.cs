/*
 * Four alignments from Left to Justify, with Left as the zero default.
 */
namespace Garrobex.Pdf.Editing;

public enum TextAlignment
{
    Left = 0,
    Center = 1,
    Right = 2,
    Justify = 3,
}
