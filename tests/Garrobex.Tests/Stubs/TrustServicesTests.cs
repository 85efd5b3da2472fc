using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;

namespace Garrobex.Tests.Stubs;

/// <summary>The stand-in timestamp authority, and the test CA's OCSP responder and CRL.</summary>
[Collection("stubs")]
public sealed class TrustServicesTests(StubFixture stub)
{
    private async Task<byte[]> Post(string url, byte[] body, string type)
    {
        using var content = new ByteArrayContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue(type);
        using var response = await stub.Http.PostAsync(url, content);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync();
    }

    [Fact]
    public async Task TimestampTokenCoversTheQueriedImprint()
    {
        byte[] digest = SHA256.HashData("signature bytes"u8);
        var generator = new TimeStampRequestGenerator();
        generator.SetCertReq(true);
        var query = generator.Generate(TspAlgorithms.Sha256, digest, Org.BouncyCastle.Math.BigInteger.ValueOf(7));

        var reply = new TimeStampResponse(await Post(stub.BaseUrl + "/tsa", query.GetEncoded(), "application/timestamp-query"));

        reply.Validate(query);   // granted, same nonce and imprint
        var token = reply.TimeStampToken;
        Assert.Equal(digest, token.TimeStampInfo.GetMessageImprintDigest());
        token.Validate(token.GetCertificates().EnumerateMatches(token.SignerID).Single());
    }

    [Fact]
    public async Task OcspAndCrlReportRevocation()
    {
        byte[] pfx = await Post(stub.BaseUrl + "/ca/issue?name=Ana%20Signer&password=pw", [], "text/plain");
        var certificates = X509CertificateLoader.LoadPkcs12Collection(pfx, "pw");
        var signer = certificates.Single(c => c.HasPrivateKey);
        var ca = DotNetUtilities.FromX509Certificate(certificates.Single(c => !c.HasPrivateKey));
        var serial = DotNetUtilities.FromX509Certificate(signer).SerialNumber;
        string responder = signer.Extensions.OfType<X509AuthorityInformationAccessExtension>().Single().EnumerateOcspUris().Single();

        async Task<object?> Ask()
        {
            var request = new OcspReqGenerator();
            request.AddRequest(new CertificateID(CertificateID.DigestSha1, ca, serial));
            var answer = (BasicOcspResp)new OcspResp(await Post(responder, request.Generate().GetEncoded(), "application/ocsp-request")).GetResponseObject();
            Assert.True(answer.Verify(ca.GetPublicKey()));
            return answer.Responses.Single().GetCertStatus();
        }

        Assert.Null(await Ask());   // CertificateStatus.Good
        Assert.Equal(System.Net.HttpStatusCode.NoContent,
            (await stub.Http.PostAsync($"{stub.BaseUrl}/ca/revoke/{signer.SerialNumber}", null)).StatusCode);
        Assert.IsType<RevokedStatus>(await Ask());

        var crl = new X509CrlParser().ReadCrl(await stub.Http.GetByteArrayAsync(stub.BaseUrl + "/ca.crl"));
        crl.Verify(ca.GetPublicKey());
        Assert.NotNull(crl.GetRevokedCertificate(serial));
    }
}
