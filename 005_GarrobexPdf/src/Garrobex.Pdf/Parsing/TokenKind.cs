/*
 * Eleven token kinds, from end of input through numbers, strings, names, delimiters and keywords.
 */
namespace Garrobex.Pdf.Parsing;

public enum TokenKind
{
    EndOfInput = 0,
    Number = 1,
    String = 2,
    Name = 3,
    ArrayOpen = 4,
    ArrayClose = 5,
    DictOpen = 6,
    DictClose = 7,
    BraceOpen = 8,
    BraceClose = 9,
    Keyword = 10,
}
