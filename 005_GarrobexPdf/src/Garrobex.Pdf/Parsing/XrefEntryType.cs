/*
 * Three cross-reference entry kinds, Free, Normal and Compressed, numbered 0 to 2.
 */
namespace Garrobex.Pdf.Parsing;

public enum XrefEntryType
{
    Free = 0,
    Normal = 1,
    Compressed = 2,
}
