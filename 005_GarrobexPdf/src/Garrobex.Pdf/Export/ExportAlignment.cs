/*
 * Four alignments in the same order and with the same values as TextAlignment.
 */
namespace Garrobex.Pdf.Export;

public enum ExportAlignment
{
    Left = 0,
    Center = 1,
    Right = 2,
    Justify = 3,
}
