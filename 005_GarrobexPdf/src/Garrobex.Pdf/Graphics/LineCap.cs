/*
 * Three line caps, Butt, Round and Square, numbered 0 to 2.
 */
namespace Garrobex.Pdf.Graphics;

public enum LineCap
{
    Butt = 0,
    Round = 1,
    Square = 2,
}
