/*
 * None is the zero default, and Static and Dynamic are the two other kinds.
 */
namespace Garrobex.Pdf.Document;

public enum XfaKind
{
    None = 0,
    Static = 1,
    Dynamic = 2,
}
