/*
 * One Resolve method that maps a PDF object to another PDF object.
 */
namespace Garrobex.Pdf.Objects;

public interface IPdfResolver
{
    PdfObject Resolve(PdfObject obj);
}
