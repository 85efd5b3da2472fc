using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garrobex.Pdf.Signing;

/// <summary>Settings for requesting a timestamp from an RFC 3161 Time-Stamp Authority.</summary>
public sealed class TimestampOptions
{
    public required string Url { get; init; }
    public string? Username { get; init; }
    public string? Password { get; init; }
    public HashAlgorithmName HashAlgorithm { get; init; } = HashAlgorithmName.SHA256;
    public bool RequestCertificates { get; init; } = true;
    public int TimeoutSeconds { get; init; } = 30;
}

/// <summary>A timestamp, read — never to be taken on faith.</summary>
public sealed class TimestampInfo
{
    /// <summary>
    /// Whether <paramref name="data"/> is what this timestamp was applied to.
    /// This is the whole test, and it is not "the signature is valid".
    /// </summary>
    public bool Covers(ReadOnlySpan<byte> data)
    {
        // Any unrecognised or empty algorithm OID is hashed with SHA-256.
        var actual = ImprintAlgorithm switch
        {
            "1.3.14.3.2.26"        => SHA1.HashData(data),
            "2.16.840.1.101.3.4.2.2" => SHA384.HashData(data),
            "2.16.840.1.101.3.4.2.3" => SHA512.HashData(data),
            _                        => SHA256.HashData(data),
        };
        // An empty imprint never matches, since every hash here is non-empty.
        return ((ReadOnlySpan<byte>)actual).SequenceEqual(MessageImprint);
    }

    public DateTime GenTime { get; init; }
    public byte[] MessageImprint { get; init; } = Array.Empty<byte>();
    public string ImprintAlgorithm { get; init; } = "";
    public X509Certificate2? Authority { get; init; }

    /// <summary>The content the token's own signature covers.</summary>
    public byte[] SignedContent { get; init; } = Array.Empty<byte>();

    /// <summary>
    /// When there is no authority certificate, a fixed placeholder name is shown instead.
    /// </summary>
    public string AuthorityName => Authority?.GetNameInfo(X509NameType.SimpleName, false) ?? "unknown authority";
}
