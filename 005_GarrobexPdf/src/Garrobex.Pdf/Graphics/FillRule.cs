/*
 * Two fill rules, with NonZero as the zero default value.
 */
namespace Garrobex.Pdf.Graphics;

public enum FillRule
{
    NonZero = 0,
    EvenOdd = 1,
}
