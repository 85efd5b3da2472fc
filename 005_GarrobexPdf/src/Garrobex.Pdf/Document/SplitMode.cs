/*
 * Four split modes, with EveryPage as the zero default value.
 */
namespace Garrobex.Pdf.Document;

public enum SplitMode
{
    EveryPage = 0,
    EveryNPages = 1,
    AtBookmarks = 2,
    AtPages = 3,
}
