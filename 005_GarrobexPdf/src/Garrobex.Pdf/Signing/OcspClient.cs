/*
 * Queries a certificate's OCSP responders for its revocation status, building the request and
 * parsing the response by hand with AsnReader and AsnWriter. Check builds one DER request, then
 * takes responder URLs from the certificate's extension and posts the request to each in turn. The
 * first body that Parse can turn into an answer is returned. Post, Parse and Check report network
 * errors, non-success HTTP codes, unsupported response types and malformed DER as null rather than
 * throwing. A non-successful responder status is the exception: it becomes a NoAnswer result.
 */
using System.Formats.Asn1;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garrobex.Pdf.Signing;

/// <summary>
/// Client opoziva preko OCSP-a (RFC 6960). Zahtev i odgovor su eksplicitna ASN.1 kodiranja,
/// a svaki gubitak infrastrukture (mreža, neispravan odgovor) pada u null.
/// </summary>
public static class OcspClient
{
    /// <summary>
    /// One HttpClient is shared by every call. Each request's time limit comes from its own
    /// cancellation token, not from a client-wide timeout.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// The numeric values match the OCSP responseStatus ENUMERATED codes, so ReadEnumeratedValue
    /// can map them directly.
    /// </summary>
    private enum OcspResponseStatus
    {
        Successful = 0,
        MalformedRequest = 1,
        InternalError = 2,
        TryLater = 3,
        SigRequired = 5,
        Unauthorized = 6,
    }

    private const string OcspAccessMethod = "1.3.6.1.5.5.7.48.1";
    private const string BasicResponseType = "1.3.6.1.5.5.7.48.1.1";
    private const string Sha1 = "1.3.14.3.2.26";

    public static List<string> ResponderUrls(X509Certificate2 cert)
    {
        List<string> urls = new List<string>();
        // Each entry is read as a sequence of an access-method OID and a location. Only IA5
        // strings under context tag [6] are used as URLs.
        System.Security.Cryptography.X509Certificates.X509Extension? ext =
            cert.Extensions["1.3.6.1.5.5.7.1.1"];
        if (ext == null) return urls;
        try
        {
            AsnReader creader = new AsnReader(ext.RawData, AsnEncodingRules.DER);
            AsnReader seq = creader.ReadSequence();
            while (seq.HasData)
            {
                AsnReader ad = seq.ReadSequence();
                string method = ad.ReadObjectIdentifier();
                // An entry with no location is skipped. A location in any other form is consumed
                // with ReadEncodedValue so the loop stays aligned on the next entry.
                if (!ad.HasData) continue;
                Asn1Tag location = ad.PeekTag();
                if (location.TagClass != TagClass.ContextSpecific ||
                    location.TagValue != 6) { ad.ReadEncodedValue(); continue; }
                string url = ad.ReadCharacterString(UniversalTagNumber.IA5String,
                    new Asn1Tag(TagClass.ContextSpecific, 6));
                if (method == OcspAccessMethod &&
                    url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    urls.Add(url);
            }
        }
        catch (AsnContentException) { }
        return urls;
    }

    public static OcspAnswer? Check(X509Certificate2 certificate, X509Certificate2 issuer,
        int timeoutSeconds = 15)
    {
        byte[] request;
        // Any failure while hashing or encoding the request means no responder is contacted.
        try { request = BuildRequest(certificate, issuer); }
        catch { return null; }
        foreach (string url in ResponderUrls(certificate))
        {
            byte[]? response = Post(url, request, timeoutSeconds);
            if (response == null) continue;
            OcspAnswer? answer = Parse(response);
            // The first parsable answer ends the loop. A NoAnswer result is non-null, so it also
            // stops later URLs from being tried.
            if (answer != null) return answer;
        }
        return null;
    }

    internal static byte[] BuildRequest(X509Certificate2 certificate, X509Certificate2 issuer)
    {
        byte[] issuerNameHash = SHA1.HashData(certificate.IssuerName.RawData);
        byte[] issuerKeyHash = SHA1.HashData(issuer.PublicKey.EncodedKeyValue.RawData);
        byte[] serial = certificate.SerialNumberBytes.ToArray();
        AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);
        // The five nested sequences are, from outside in: OCSPRequest, TBSRequest, requestList,
        // Request and CertID. The CertID holds the SHA-1 algorithm, the hash of the issuer name as
        // it appears in this certificate, the hash of the issuer's public key bits, and the serial
        // number.
        using (writer.PushSequence())
        using (writer.PushSequence())
        using (writer.PushSequence())
        using (writer.PushSequence())
        using (writer.PushSequence())
        {
            using (writer.PushSequence())
            {
                writer.WriteObjectIdentifier(Sha1);
                writer.WriteNull();
            }
            writer.WriteOctetString(issuerNameHash);
            writer.WriteOctetString(issuerKeyHash);
            writer.WriteIntegerUnsigned(Trim(serial));
        }
        return writer.Encode();
    }

    /// <summary>
    /// Leading zero bytes are stripped, but at least one byte is kept. For example, {00,00,8A}
    /// becomes {8A}, and WriteIntegerUnsigned then writes it as 00 8A so it stays positive. {00}
    /// stays {00}.
    /// </summary>
    private static byte[] Trim(byte[] serial)
    {
        int skip = 0;
        while (skip < serial.Length - 1 && serial[skip] == 0) skip++;
        return serial[skip..];
    }

    private static byte[]? Post(string url, byte[] request, int timeoutSeconds)
    {
        try
        {
            using CancellationTokenSource cts =
                new CancellationTokenSource(TimeSpan.FromSeconds(
                    Math.Clamp(timeoutSeconds, 1, 120)));
            using ByteArrayContent content = new ByteArrayContent(request);
            content.Headers.ContentType =
                new MediaTypeHeaderValue("application/ocsp-request");
            using HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, url)
            { Content = content };
            message.Headers.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/ocsp-response"));
            using HttpResponseMessage response = Http.Send(message,
                HttpCompletionOption.ResponseContentRead, cts.Token);
            if (!response.IsSuccessStatusCode) return null;
            using Stream stream = response.Content.ReadAsStream(cts.Token);
            using MemoryStream memory = new MemoryStream();
            stream.CopyTo(memory);
            byte[] bytes = memory.ToArray();
            // The body is accepted only if it is longer than two bytes and starts with 0x30, the
            // DER SEQUENCE tag.
            return bytes.Length > 2 && bytes[0] == 0x30 ? bytes : null;
        }
        catch
        {
            return null;
        }
    }

    internal static OcspAnswer? Parse(byte[] der)
    {
        try
        {
            AsnReader responseReader = new AsnReader(der, AsnEncodingRules.DER).ReadSequence();
            OcspResponseStatus status =
                responseReader.ReadEnumeratedValue<OcspResponseStatus>();
            // A non-successful status, or a response with no responseBytes, yields NoAnswer with
            // empty bytes instead of null.
            if (status != OcspResponseStatus.Successful || !responseReader.HasData)
                return new OcspAnswer(OcspStatus.NoAnswer, Array.Empty<byte>(),
                    null, null, null);

            AsnReader bytesWrapper = responseReader
                .ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true))
                .ReadSequence();
            string type = bytesWrapper.ReadObjectIdentifier();
            byte[] basic = bytesWrapper.ReadOctetString();
            // Any response type other than basic returns null, so Check moves on to the next URL.
            if (type != BasicResponseType) return null;

            (OcspStatus status, DateTime? producedAt, DateTime? nextUpdate, DateTime? revocationTime)
                parsed = ReadBasic(basic);
            // The raw BasicOCSPResponse bytes are kept in the answer alongside the parsed fields.
            return new OcspAnswer(parsed.status, basic, parsed.producedAt, parsed.nextUpdate,
                parsed.revocationTime);
        }
        catch (AsnContentException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    private static (OcspStatus, DateTime?, DateTime?, DateTime?) ReadBasic(byte[] basic)
    {
        // Only tbsResponseData is read, and the signature and certificates that follow it are left
        // untouched. Exceptions thrown here are caught in Parse.
        AsnReader basicReader = new AsnReader(basic, AsnEncodingRules.DER).ReadSequence();
        AsnReader response = basicReader.ReadSequence();
        if (response.PeekTag().HasSameClassAndValue(
                new Asn1Tag(TagClass.ContextSpecific, 0, true)))
            response.ReadEncodedValue(); // version (explicit)
        response.ReadEncodedValue();     // responderID
        DateTimeOffset producedAtValue = response.ReadGeneralizedTime();
        DateTime? producedAt = producedAtValue.UtcDateTime;
        AsnReader responses = response.ReadSequence();
        if (!responses.HasData)
            return (OcspStatus.Unknown, producedAt, null, null);
        // Only the first SingleResponse is examined. An empty list reports Unknown.
        AsnReader single = responses.ReadSequence();
        single.ReadEncodedValue(); // certID
        Asn1Tag status = single.PeekTag();
        // The status is chosen by the CHOICE tag number: [0] means good, [1] means revoked, and
        // anything else means unknown.
        OcspStatus certStatus = status.TagValue switch
        {
            0 => OcspStatus.Good,
            1 => OcspStatus.Revoked,
            _ => OcspStatus.Unknown,
        };
        DateTime? revocationTime = null;
        if (certStatus == OcspStatus.Revoked)
        {
            try
            {
                AsnReader revoked = single.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 1, true));
                DateTimeOffset revokedAt = revoked.ReadGeneralizedTime();
                revocationTime = revokedAt.UtcDateTime;
            }
            catch { single.ReadEncodedValue(); }
        }
        else
        {
            single.ReadEncodedValue();
        }
        single.ReadGeneralizedTime(); // thisUpdate
        DateTime? nextUpdate = null;
        if (single.HasData)
        {
            Asn1Tag tag = single.PeekTag();
            // nextUpdate is the optional explicit [0] field. If it cannot be read, it stays null
            // and the rest of the result is kept.
            if (tag.HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
            {
                try
                {
                    AsnReader explicitTag = single.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true));
                    DateTimeOffset continuesUntil = explicitTag.ReadGeneralizedTime();
                    nextUpdate = continuesUntil.UtcDateTime;
                }
                catch { }
            }
        }
        return (certStatus, producedAt, nextUpdate, revocationTime);
    }
}
