/*
 * Four OCSP outcomes, in which NoAnswer is a separate value from Unknown.
 */
namespace Garrobex.Pdf.Signing;

public enum OcspStatus
{
    Good = 0,
    Revoked = 1,
    Unknown = 2,
    NoAnswer = 3,
}
