/*
 * Five colour kinds, with Unknown at zero as the default.
 */
namespace Garrobex.Pdf.Images;

public enum JpxColorKind
{
    Unknown = 0,
    Gray = 1,
    Rgb = 2,
    Ycc = 3,
    Cmyk = 4,
}
