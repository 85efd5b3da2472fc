using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garrobex.Stubs;

/// <summary>
/// Stands in for the certificate authority behind a signing certificate: the CA whose OCSP responder
/// (Signing/OcspClient.cs, from the certificate's AIA) and CRL distribution point
/// (Signing/DocumentSecurityStore.cs) the engine asks about a signer, and which also certifies the
/// timestamp authority. The CA is made on first start and kept in its folder (<c>ca.pfx</c>); every
/// certificate it issues is kept in <c>issued/</c>, every revocation in <c>revoked/</c>.
/// </summary>
/// <remarks>
/// For signing tests: <c>POST /ca/issue?name=CN&amp;password=PW</c> answers a PKCS#12 file holding a new
/// RSA signing certificate, its key and the CA certificate; its AIA names <c>{base}/ocsp</c> and
/// <c>{base}/ca.cer</c>, its CRL distribution point <c>{base}/ca.crl</c>, where {base} is the address
/// the request came in on. <c>POST /ca/revoke/{serial}</c> (hex) revokes one. <see cref="IssuePfx"/> and
/// <see cref="Revoke"/> do the same in-process.
/// </remarks>
public sealed class TestCa
{
    private readonly string _folder;
    private readonly Lock _lock = new();
    private X509Certificate2? _timestamping;

    /// <summary>Opens the CA kept in <paramref name="folder"/>, making it when there is none.</summary>
    public TestCa(string folder)
    {
        _folder = folder;
        Directory.CreateDirectory(Path.Combine(folder, "issued"));
        Directory.CreateDirectory(Path.Combine(folder, "revoked"));
        Certificate = LoadOrCreate(Path.Combine(folder, "ca.pfx"), () =>
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=Garrobex Stand-in Test CA, O=Garrobex stand-in", key,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            var now = DateTimeOffset.UtcNow;
            return request.CreateSelfSigned(now.AddDays(-1), now.AddYears(10));
        });
    }

    /// <summary>The CA certificate, with its private key.</summary>
    public X509Certificate2 Certificate { get; }

    /// <summary>Issues a signing certificate for <paramref name="commonName"/> whose revocation is checked at
    /// <paramref name="baseUrl"/>, and returns it with its key and the CA certificate as PKCS#12.</summary>
    public byte[] IssuePfx(string commonName, string password, string baseUrl)
    {
        using var key = RSA.Create(2048);
        using var issued = Issue(commonName, key, baseUrl, timestamping: false);
        var collection = new X509Certificate2Collection { issued, X509CertificateLoader.LoadCertificate(Certificate.RawData) };
        return collection.Export(X509ContentType.Pkcs12, password)!;
    }

    /// <summary>Revokes the certificate with serial number <paramref name="serialHex"/>, as of now.
    /// False when this CA never issued it.</summary>
    public bool Revoke(string serialHex)
    {
        string serial = Normal(serialHex);
        if (!File.Exists(Path.Combine(_folder, "issued", serial + ".cer"))) return false;
        File.WriteAllText(Path.Combine(_folder, "revoked", serial), DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
        return true;
    }

    /// <summary>Whether this CA issued the certificate with serial number <paramref name="serialHex"/>.</summary>
    public bool Issued(string serialHex) => File.Exists(Path.Combine(_folder, "issued", Normal(serialHex) + ".cer"));

    /// <summary>When the certificate with serial number <paramref name="serialHex"/> was revoked; null when it was not.</summary>
    public DateTimeOffset? RevokedAt(string serialHex)
    {
        string path = Path.Combine(_folder, "revoked", Normal(serialHex));
        return File.Exists(path) ? DateTimeOffset.FromUnixTimeSeconds(long.Parse(File.ReadAllText(path))) : null;
    }

    /// <summary>The CA's current CRL (DER), listing every revoked certificate; valid for a day.</summary>
    public byte[] BuildCrl()
    {
        var builder = new CertificateRevocationListBuilder();
        foreach (string path in Directory.GetFiles(Path.Combine(_folder, "revoked")))
        {
            string serial = Path.GetFileName(path);
            builder.AddEntry(Convert.FromHexString(serial.Length % 2 == 1 ? "0" + serial : serial), RevokedAt(serial)!.Value);
        }
        var now = DateTimeOffset.UtcNow;
        return builder.Build(Certificate, new BigInteger(now.ToUnixTimeSeconds()), now.AddDays(1),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1, now);
    }

    /// <summary>The timestamp authority's certificate with its key, issued by this CA the first time it is
    /// asked for (its revocation is checked at <paramref name="baseUrl"/>) and kept as <c>tsa.pfx</c>.</summary>
    public X509Certificate2 TimestampCertificate(string baseUrl)
    {
        lock (_lock)
        {
            return _timestamping ??= LoadOrCreate(Path.Combine(_folder, "tsa.pfx"), () =>
            {
                using var key = RSA.Create(2048);
                using var issued = Issue("Garrobex Stand-in Timestamp Authority", key, baseUrl, timestamping: true);
                return X509CertificateLoader.LoadPkcs12(issued.Export(X509ContentType.Pkcs12), null, X509KeyStorageFlags.Exportable);
            });
        }
    }

    private X509Certificate2 Issue(string commonName, RSA key, string baseUrl, bool timestamping)
    {
        baseUrl = baseUrl.TrimEnd('/');
        var name = new X500DistinguishedNameBuilder();
        name.AddOrganizationName("Garrobex stand-in");
        name.AddCommonName(commonName);
        var request = new CertificateRequest(name.Build(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
        if (timestamping)
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.8")], true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(Certificate, true, false));
        request.CertificateExtensions.Add(new X509AuthorityInformationAccessExtension([baseUrl + "/ocsp"], [baseUrl + "/ca.cer"]));
        request.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension([baseUrl + "/ca.crl"]));

        byte[] serial = RandomNumberGenerator.GetBytes(16);
        serial[0] = (byte)((serial[0] & 0x7F) | 0x01);   // positive, and no leading zero
        var now = DateTimeOffset.UtcNow;
        using var certificate = request.Create(Certificate, now.AddHours(-1), now.AddYears(2), serial);
        File.WriteAllBytes(Path.Combine(_folder, "issued", Normal(certificate.SerialNumber) + ".cer"), certificate.RawData);
        return certificate.CopyWithPrivateKey(key);
    }

    private static X509Certificate2 LoadOrCreate(string path, Func<X509Certificate2> create)
    {
        if (!File.Exists(path))
        {
            using var made = create();
            File.WriteAllBytes(path, made.Export(X509ContentType.Pkcs12));
        }
        return X509CertificateLoader.LoadPkcs12FromFile(path, null, X509KeyStorageFlags.Exportable);
    }

    private static string Normal(string serialHex) => serialHex.Trim().ToUpperInvariant().TrimStart('0');
}

/// <summary>The test CA's own endpoints: its certificate, its CRL, and issuing and revoking for tests.</summary>
public static class TestCaServer
{
    /// <summary>Maps <c>/ca.cer</c>, <c>/ca.crl</c>, <c>/ca/issue</c> and <c>/ca/revoke/{serial}</c>.</summary>
    public static void MapTestCa(this WebApplication app, TestCa ca)
    {
        app.MapGet("/ca.cer", () => Results.Bytes(ca.Certificate.RawData, "application/pkix-cert"));
        app.MapGet("/ca.crl", () => Results.Bytes(ca.BuildCrl(), "application/pkix-crl"));
        app.MapPost("/ca/issue", (HttpRequest request, string? name, string? password)
            => Results.Bytes(ca.IssuePfx(name ?? "Stand-in Signer", password ?? "", BaseUrl(request)), "application/x-pkcs12"));
        app.MapPost("/ca/revoke/{serial}", (string serial) => ca.Revoke(serial) ? Results.NoContent() : Results.NotFound());
    }

    /// <summary>The address a request came in on: the base of the URLs written into certificates.</summary>
    internal static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    /// <summary>The whole request body.</summary>
    internal static async Task<byte[]> ReadBody(HttpRequest request)
    {
        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer);
        return buffer.ToArray();
    }
}
