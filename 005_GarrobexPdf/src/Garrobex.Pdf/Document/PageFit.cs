/*
 * Four page-fit choices, with AutoScreen as the zero default value.
 */
namespace Garrobex.Pdf.Document;

public enum PageFit
{
    AutoScreen = 0,
    Letter = 1,
    A4 = 2,
    FirstPicture = 3,
}
