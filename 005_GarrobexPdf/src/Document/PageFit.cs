namespace Garrobex.Pdf.Document;

public enum PageFit
{
    ToPicture = 0,
    Letter = 1,
    A4 = 2,
    FirstPicture = 3,
}
