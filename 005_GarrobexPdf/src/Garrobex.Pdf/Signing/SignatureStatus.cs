/*
 * Four signature outcomes, with ValidUntrusted between Valid and Invalid in value order.
 */
namespace Garrobex.Pdf.Signing;

public enum SignatureStatus
{
    Valid = 0,
    ValidUntrusted = 1,
    Invalid = 2,
    Unsupported = 3,
}
