/*
 * A mutable value type holding two byte fields, Index and Mps.
 */
namespace Garrobex.Pdf.Images;

public struct ContextState
{
    public byte Index;
    public byte Mps;
}
