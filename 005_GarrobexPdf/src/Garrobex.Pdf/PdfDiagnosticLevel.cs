/*
 * Three diagnostic levels ordered by value: Info 0, Warning 1, Error 2.
 */
namespace Garrobex.Pdf;

public enum PdfDiagnosticLevel
{
    Info = 0,
    Warning = 1,
    Error = 2,
}
