/*
 * Distinguishes Signature from Initials with explicit values 0 and 1.
 */
namespace DalraTor.Services;

public enum SignatureKind
{
    Signature = 0,
    Initials = 1,
}
