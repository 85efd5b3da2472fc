/*
 * Four path verbs stored as single bytes, with MoveTo at zero.
 */
namespace Garrobex.Pdf.Graphics;

public enum PathVerb : byte
{
    MoveTo = 0,
    LineTo = 1,
    CurveTo = 2,
    Close = 3,
}
