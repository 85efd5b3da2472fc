/*
 * Decrypts strings directly and supplies a decryptor function for streams, both keyed by object
 * number and generation.
 */
namespace Garrobex.Pdf.Parsing;

public interface IObjectCrypt
{
    byte[] DecryptString(byte[] data, int objectNumber, int generation);

    Func<ReadOnlyMemory<byte>, byte[]> GetStreamDecryptor(Objects.PdfDictionary streamDictionary, int objectNumber, int generation);
}
