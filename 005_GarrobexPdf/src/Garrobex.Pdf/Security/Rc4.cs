/*
 * Encrypts or decrypts with RC4 in one call: the key shuffles a 256-byte state, whose keystream is
 * XORed over the data; PdfProtection chains such calls for its /O and /U cascades.
 */
namespace Garrobex.Pdf.Security;

/// <summary>
/// RC4 stream cipher, used by the legacy Standard security handler (R≤4).
/// </summary>
public static class Rc4 {
    public static byte[] Transform(ReadOnlySpan<byte> key, ReadOnlySpan<byte> data) {
        var result = new byte[data.Length];
        Span<byte> s = stackalloc byte[256];
        for (int i = 0; i < 256; i++) {
            s[i] = (byte)i;
        }

        // An empty key skips the cipher and returns an unchanged copy of the data.
        if (key.Length == 0) {
            data.CopyTo(result);
            return result;
        }

        int j = 0;
        for (int i = 0; i < 256; i++) {
            // Key bytes repeat cyclically; a 5-byte key reuses key[0] at i = 5.
            j = (j + s[i] + key[i % key.Length]) & 0xFF;
            (s[i], s[j]) = (s[j], s[i]);
        }

        int a = 0, b = 0;
        for (int i = 0; i < data.Length; i++) {
            a = (a + 1) & 0xFF;
            b = (b + s[a]) & 0xFF;
            (s[a], s[b]) = (s[b], s[a]);
            result[i] = (byte)(data[i] ^ s[(s[a] + s[b]) & 0xFF]);
        }

        return result;
    }
}
