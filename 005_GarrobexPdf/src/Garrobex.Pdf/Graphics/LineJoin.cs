/*
 * Three line joins, Miter, Round and Bevel, numbered 0 to 2.
 */
namespace Garrobex.Pdf.Graphics;

public enum LineJoin
{
    Miter = 0,
    Round = 1,
    Bevel = 2,
}
