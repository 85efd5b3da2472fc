using System.Formats.Asn1;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Forms;
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Signing;

/// <summary>Options for adding long-term validation data.</summary>
public sealed class LtvOptions
{
    /// <summary>
    /// Whether to download revocation information over the network, from the CRL
    /// distribution points and OCSP responders named in the signing certificates.
    /// Without it the document can only carry the certificates themselves.
    /// </summary>
    public bool FetchRevocation { get; init; } = true;

    /// <summary>
    /// Fail rather than leave a document in which some certificate has no
    /// revocation information.
    /// </summary>
    public bool RequireComplete { get; init; }

    public int TimeoutSeconds { get; init; } = 30;
}

/// <summary>What was added.</summary>
public sealed class LtvResult
{
    public int CertificatesAdded { get; internal set; }
    public int RevocationListsAdded { get; internal set; }
    public int OcspAnswersAdded { get; internal set; }

    public List<string> Revoked { get; } = [];

    /// <summary>
    /// True when every certificate in a signing chain has revocation information —
    /// which is what makes the document verifiable in 20 years, when the responders
    /// are gone.
    /// </summary>
    public bool Complete { get; internal set; } = true;

    public List<string> Warnings { get; } = [];

    internal void Warn(string message)
    {
        if (!Warnings.Contains(message)) Warnings.Add(message);
    }

    public override string ToString()
    {
        if (CertificatesAdded == 0) return "nothing to embed";
        var parts = new List<string> { $"{CertificatesAdded} certificate{(CertificatesAdded == 1 ? "" : "s")}" };
        if (RevocationListsAdded > 0) parts.Add($"{RevocationListsAdded} revocation list{(RevocationListsAdded == 1 ? "" : "s")}");
        if (OcspAnswersAdded > 0) parts.Add($"{OcspAnswersAdded} OCSP answer{(OcspAnswersAdded == 1 ? "" : "s")}");
        return "embedded " + string.Join(" and ", parts) + (Complete ? "" : " (incomplete)");
    }
}

/// <summary>
/// Long-term validation (PAdES-LT): embed in the document everything needed to
/// check its signatures — the signing certificates, the chain up to a root, and
/// the revocation data — so that verification still works after the certificates
/// expire and after the CA and its OCSP responders have gone.
/// </summary>
/// <remarks>
/// Done as an incremental update like signing is: a <c>/DSS</c> dictionary in the
/// catalog, holding the values as streams, and the ADBE extension level declared
/// alongside it.
/// </remarks>
public static class DocumentSecurityStore
{
    private static readonly HttpClient Http = new();

    public static LtvResult Add(PdfDocument doc, LtvOptions? options = null)
    {
        options ??= new LtvOptions();
        var result = new LtvResult();

        // Every certificate in the signing chains
        var certificates = new Dictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);
        var signatures = SignatureVerifier.Verify(doc);
        if (signatures.Count == 0)
        {
            result.Warn("This document has no signatures, so there is nothing to support.");
            return result;
        }
        foreach (var sig in signatures)
        {
            if (sig.Certificate != null) CollectChain(sig.Certificate, sig, certificates, result);
            if (sig.TimestampAuthority != null)
            {
                var tsa = TimestampCertificate(doc, sig);
                if (tsa != null) CollectChain(tsa, sig, certificates, result);
            }
        }

        if (certificates.Count == 0)
        {
            result.Warn("No certificates could be read from the signatures.");
            return result;
        }

        // Revocation data: a CRL or an OCSP answer for every certificate that can say
        var crls = new List<byte[]>();
        var ocspResponses = new List<byte[]>();
        if (options.FetchRevocation)
        {
            foreach (var cert in certificates.Values)
            {
                if (IsSelfSigned(cert)) continue;   // no issuer, nothing can have revoked it

                bool have = false;
                foreach (var url in CrlUrls(cert))
                {
                    var crl = Download(url, options.TimeoutSeconds);
                    if (crl == null) continue;
                    if (!crls.Any(c => c.AsSpan().SequenceEqual(crl))) crls.Add(crl);
                    have = true;
                    break;   // one CRL from one distribution point is enough
                }
                if (have) continue;

                // No CRL — ask the CA's OCSP responder
                var issuer = Issuer(cert, certificates);
                var answer = issuer == null || OcspClient.ResponderUrls(cert).Count == 0
                    ? null : OcspClient.Check(cert, issuer, options.TimeoutSeconds);
                if (answer?.Status == OcspStatus.Revoked)
                {
                    result.Revoked.Add(Name(cert));
                    result.Warn($"{Name(cert)} has been revoked{(answer.RevokedAt is { } t ? $" (on {t:d MMMM yyyy})" : "")}. The signature it made cannot be trusted.");
                }
                if (answer is { BasicResponse.Length: > 0 } && answer.Status != OcspStatus.NoAnswer)
                {
                    if (!ocspResponses.Any(o => o.AsSpan().SequenceEqual(answer.BasicResponse))) ocspResponses.Add(answer.BasicResponse);
                    have = true;
                }
                if (!have)
                {
                    result.Complete = false;
                    result.Warn(CrlUrls(cert).Count == 0 && OcspClient.ResponderUrls(cert).Count == 0
                        ? $"{Name(cert)} says nowhere how its revocation could be checked, so nothing could be embedded for it."
                        : $"Revocation information for {Name(cert)} could not be fetched.");
                }
            }
        }
        else if (certificates.Values.Any(c => !IsSelfSigned(c)))
        {
            result.Complete = false;
            result.Warn("Revocation information was not fetched, so only the certificates were embedded.");
        }

        if (options.RequireComplete && !result.Complete)
            throw new PdfException("Long-term validation data is incomplete: " + string.Join(" ", result.Warnings));

        // ---- Write the DSS, adding to what an earlier run embedded -----------
        var dss = doc.Catalog.GetDictionary(PdfName.Get("DSS")) ?? new PdfDictionary(doc);
        var certArray = dss.GetArray(PdfName.Get("Certs")) ?? new PdfArray(doc);
        foreach (var cert in certificates.Values)
            certArray.Add(doc.AddObject(new PdfStream(cert.RawData, doc)));
        dss.Set(PdfName.Get("Certs"), doc.AddObject(certArray));
        result.CertificatesAdded = certificates.Count;

        if (crls.Count > 0)
        {
            var crlArray = dss.GetArray(PdfName.Get("CRLs")) ?? new PdfArray(doc);
            foreach (var c in crls) crlArray.Add(doc.AddObject(new PdfStream(c, doc)));
            dss.Set(PdfName.Get("CRLs"), doc.AddObject(crlArray));
            result.RevocationListsAdded = crls.Count;
        }
        if (ocspResponses.Count > 0)
        {
            var ocspArray = dss.GetArray(PdfName.Get("OCSPs")) ?? new PdfArray(doc);
            foreach (var o in ocspResponses) ocspArray.Add(doc.AddObject(new PdfStream(o, doc)));
            dss.Set(PdfName.Get("OCSPs"), doc.AddObject(ocspArray));
            result.OcspAnswersAdded = ocspResponses.Count;
        }

        doc.Catalog.Set(PdfName.Get("DSS"), doc.AddObject(dss));

        // Declare the extension level that introduced the DSS
        var extensions = doc.Catalog.GetDictionary(PdfName.Get("Extensions"));
        if (extensions == null)
        {
            extensions = new PdfDictionary(doc);
            doc.Catalog.Set(PdfName.Get("Extensions"), extensions);
        }
        var adbe = extensions.GetDictionary(PdfName.Get("ADBE"));
        if (adbe == null)
        {
            adbe = new PdfDictionary(doc);
            extensions.Set(PdfName.Get("ADBE"), adbe);
        }
        adbe.Set(PdfName.Get("BaseVersion"), PdfName.Get("1.7"));
        adbe.Set(PdfName.Get("ExtensionLevel"), new PdfNumber(5));

        // The catalog changed, so it goes into the update
        doc.MarkDirty(doc.Catalog);
        return result;
    }

    /// <summary>
    /// The certificate plus the chain of its issuers, as far as it can be built.
    /// </summary>
    private static void CollectChain(X509Certificate2 leaf, SignatureInfo sig, Dictionary<string, X509Certificate2> into, LtvResult result)
    {
        try
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;      // we want the certificates, not a second check
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            // Build as of when the signature was made — the certificate may have
            // expired since, and that must not stop us finding its issuers
            if (sig.TimestampValid && sig.TimestampTime is { } t)
                chain.ChainPolicy.VerificationTime = t.ToUniversalTime();
            else if (sig.SigningTime is { } st)
                chain.ChainPolicy.VerificationTime = st.ToUniversalTime();

            chain.Build(leaf);
            foreach (var element in chain.ChainElements)
                into.TryAdd(element.Certificate.Thumbprint, element.Certificate);
        }
        catch (Exception ex)
        {
            result.Warn($"The chain for {Name(leaf)} could not be built ({ex.Message}); only the certificate itself was embedded.");
        }
        into.TryAdd(leaf.Thumbprint, leaf);
    }

    /// <summary>The timestamp authority's certificate, read back out of the token.</summary>
    private static X509Certificate2? TimestampCertificate(PdfDocument doc, SignatureInfo sig)
    {
        try
        {
            var form = AcroForm.Load(doc);
            var field = form.Fields.FirstOrDefault(f => f.FullName == sig.FieldName);
            if (field?.Dictionary.GetDictionary(PdfName.Get("V")) is not { } v) return null;
            if (v.Get(PdfName.Get("Contents")) is not PdfString contents) return null;

            // The token rides in the SignerInfo's unsigned attributes
            var result = CmsSignature.Verify(SignatureVerifier.TrimZeros(contents.Bytes), []);
            if (result.TimestampToken == null) return null;
            return TimestampClient.Read(result.TimestampToken)?.Authority;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The certificate that issued this one, from the ones we have.</summary>
    private static X509Certificate2? Issuer(X509Certificate2 cert, Dictionary<string, X509Certificate2> certificates)
    {
        foreach (var candidate in certificates.Values)
            if (candidate.SubjectName.RawData.AsSpan().SequenceEqual(cert.IssuerName.RawData))
                return candidate;
        return null;
    }

    private static bool IsSelfSigned(X509Certificate2 cert)
        => cert.SubjectName.RawData.AsSpan().SequenceEqual(cert.IssuerName.RawData);

    private static string Name(X509Certificate2 cert)
    {
        var name = cert.GetNameInfo(X509NameType.SimpleName, false);
        return string.IsNullOrEmpty(name) ? cert.Subject : name;
    }

    /// <summary>
    /// The cRLDistributionPoints URLs, read out of the extension's DER — HTTP only,
    /// since LDAP and FTP aren't things we can fetch over <see cref="HttpClient"/>.
    /// </summary>
    internal static List<string> CrlUrls(X509Certificate2 cert)
    {
        const string oid = "2.5.29.31";
        var urls = new List<string>();
        var extension = cert.Extensions[oid];
        if (extension == null) return urls;

        try
        {
            var seq = new AsnReader(extension.RawData, AsnEncodingRules.DER).ReadSequence();
            while (seq.HasData)
            {
                // DistributionPoint ::= SEQUENCE
                var point = seq.ReadSequence();
                if (!point.HasData) continue;
                if (point.PeekTag() is { TagClass: TagClass.ContextSpecific, TagValue: 0 })
                {
                    // distributionPoint [0] : DistributionPointName ::= CHOICE { fullName [0] GeneralNames }
                    var name = point.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true));
                    if (name.HasData && name.PeekTag() is { TagClass: TagClass.ContextSpecific, TagValue: 0 })
                    {
                        var names = name.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true));
                        while (names.HasData)
                        {
                            // GeneralName [6] : uniformResourceIdentifier
                            var tag = names.PeekTag();
                            if (tag.TagClass == TagClass.ContextSpecific && tag.TagValue == 6)
                            {
                                var url = names.ReadCharacterString(UniversalTagNumber.IA5String, new Asn1Tag(TagClass.ContextSpecific, 6));
                                if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) urls.Add(url);
                            }
                            else names.ReadEncodedValue();
                        }
                    }
                }
            }
        }
        catch (AsnContentException) { /* a strange extension; no CRL to be had */ }
        return urls;
    }

    private static byte[]? Download(string url, int timeoutSeconds)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds, 1, 300)));
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            using var response = Http.Send(request, HttpCompletionOption.ResponseContentRead, cts.Token);
            if (!response.IsSuccessStatusCode) return null;
            using var stream = response.Content.ReadAsStream(cts.Token);
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            var bytes = ms.ToArray();
            if (bytes.Length == 0) return null;

            // A .crl is usually DER; some servers hand them over as PEM
            if (bytes[0] == (byte)'-') bytes = DecodePem(bytes) ?? bytes;
            return bytes[0] == 0x30 ? bytes : null;   // must be a DER SEQUENCE
        }
        catch
        {
            return null;
        }
    }

    /// <summary>PEM text into the DER it is base64 of; null if it isn't PEM.</summary>
    private static byte[]? DecodePem(byte[] pem)
    {
        try
        {
            var text = System.Text.Encoding.ASCII.GetString(pem);
            var begin = text.IndexOf("-----BEGIN", StringComparison.Ordinal);
            var bodyStart = text.IndexOf('\n', begin) + 1;
            var end = text.IndexOf("-----END", StringComparison.Ordinal);
            if (begin < 0 || end <= bodyStart) return null;
            return Convert.FromBase64String(text[bodyStart..end].Replace("\r", "").Replace("\n", ""));
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>What an OCSP responder said about a certificate.</summary>
public sealed record OcspAnswer(OcspStatus Status, byte[] BasicResponse, DateTime? ProducedAt, DateTime? NextUpdate, DateTime? RevokedAt);
