/*
 * Two AES levels, with Aes128 as the zero default value.
 */
namespace Garrobex.Pdf.Security;

public enum PdfEncryptionLevel
{
    Aes128 = 0,
    Aes256 = 1,
}
