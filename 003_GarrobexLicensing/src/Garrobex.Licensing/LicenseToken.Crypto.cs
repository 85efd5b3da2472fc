using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garrobex.Licensing;

/// <summary>
/// Token = base64url(payload_json) "." base64url(signature). The signature is ECDSA / SHA-256 over the exact
/// payload bytes, in DER (RFC 3279) format.
/// </summary>
public static class LicenseToken
{
    /// <summary>
    /// Null properties are left out when writing, so a payload without a note is signed over JSON
    /// with no "note" key.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public static string Create(LicensePayload payload, ECDsa privateKey)
    {
        // The signature covers these exact bytes; Verify checks the received bytes before parsing,
        // so nothing ever has to reproduce them.
        var json = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);
        var sig = privateKey.SignData(json, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        // DER rather than IEEE P1363: a SEQUENCE of the two integers is self-delimiting and widely accepted by
        // other verifiers.
        return $"{Base64Url(json)}.{Base64Url(sig)}";
    }

    /// <returns>The payload, or null if the signature does not verify. Never throws; a malformed token is simply invalid.</returns>
    public static LicensePayload? Verify(string token, ECDsa publicKey)
    {
        try
        {
            token = token.Trim();
            var dot = token.IndexOf('.');
            // No dot, or a dot at index 0, means no payload part. Only the first dot splits;
            // everything after it is signature.
            if (dot <= 0) return null;

            var json = FromBase64Url(token[..dot]);
            var sig = FromBase64Url(token[(dot + 1)..]);
            if (!publicKey.VerifyData(json, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return null;

            // Parsed only after the signature passes; a signed JSON "null" still yields null and
            // reads as invalid.
            return JsonSerializer.Deserialize<LicensePayload>(json, JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Decodes the payload without verifying. For diagnostics only — never for any decision to run.
    /// </summary>
    public static LicensePayload? PeekUnverified(string token)
    {
        try
        {
            var dot = token.IndexOf('.');
            return dot <= 0 ? null : JsonSerializer.Deserialize<LicensePayload>(FromBase64Url(token[..dot]), JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Imports a base64-encoded SubjectPublicKeyInfo key.</summary>
    public static ECDsa PublicKeyFromBase64(string spkiBase64)
    {
        var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spkiBase64), out _);
        return ecdsa;
    }

    public static ECDsa PrivateKeyFromPem(string pem)
    {
        var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(pem);
        return ecdsa;
    }

    public static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Padding is restored from the length: 2 left over needs "==", 3 needs "=". A remainder of
        // 1 is never valid and FromBase64String throws. "QQ" becomes "QQ==", one byte.
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }

    /// <summary>
    /// A new random licence key: "VPP-XXXX-XXXX-XXXX-XXXX" over an alphabet without 0/O/1/I.
    /// </summary>
    public static string NewLicenseKey()
    {
        Span<byte> b = stackalloc byte[16];
        // Bytes come from RandomNumberGenerator, the platform's cryptographic source, not from
        // Random.
        RandomNumberGenerator.Fill(b);

        var sb = new StringBuilder("VPP");
        for (var i = 0; i < 16; i++)
        {
            // A dash precedes every group, the first included, giving VPP-XXXX-XXXX-XXXX-XXXX, 23
            // characters.
            if (i % 4 == 0) sb.Append('-');
            // The alphabet has 32 characters and 256 is a multiple of 32, so byte % 32 keeps the
            // low five bits and every character is equally likely.
            sb.Append("23456789ABCDEFGHJKLMNPQRSTUVWXYZ"[b[i] % "23456789ABCDEFGHJKLMNPQRSTUVWXYZ".Length]);
        }
        return sb.ToString();
    }
}
