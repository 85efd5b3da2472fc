/*
 * Thirteen annotation kinds, numbered 0 to 12, with Stamp placed after Other.
 */
namespace Garrobex.Pdf.Annotations;

public enum AnnotationKind
{
    Highlight = 0,
    Underline = 1,
    StrikeOut = 2,
    Squiggly = 3,
    Note = 4,
    FreeText = 5,
    Ink = 6,
    Square = 7,
    Circle = 8,
    Line = 9,
    Arrow = 10,
    Other = 11,
    Stamp = 12,
}
