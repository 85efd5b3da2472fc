/*
 * Four cipher choices, with None at zero followed by RC4 and two AES versions.
 */
namespace Garrobex.Pdf.Security;

public enum CryptMethod
{
    None = 0,
    Rc4 = 1,
    AesV2 = 2,
    AesV3 = 3,
}
