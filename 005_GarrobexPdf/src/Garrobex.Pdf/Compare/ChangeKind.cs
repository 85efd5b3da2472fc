/*
 * Three change kinds, Added, Removed and Replaced, numbered 0 to 2.
 */
namespace Garrobex.Pdf.Compare;

public enum ChangeKind
{
    Added = 0,
    Removed = 1,
    Replaced = 2,
}
