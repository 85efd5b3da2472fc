using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;

namespace Garrobex.Stubs;

/// <summary>
/// Stands in for the test CA's OCSP responder (RFC 6960), the URL the CA writes into each certificate's AIA
/// and the engine's OcspClient posts an application/ocsp-request to. For each certificate asked about it
/// answers good, revoked (with the time) or unknown (not issued by this CA), signed by the CA itself.
/// </summary>
public static class OcspResponder
{
    /// <summary>Maps <c>POST /ocsp</c>.</summary>
    public static void MapOcspResponder(this WebApplication app, TestCa ca)
    {
        app.MapPost("/ocsp", async (HttpRequest request) =>
        {
            byte[] body = await TestCaServer.ReadBody(request);
            var answers = new OCSPRespGenerator();
            OcspReq query;
            try { query = new OcspReq(body); }
            catch (Exception)
            {
                return Reply(answers.Generate(OCSPRespGenerator.MalformedRequest, null));
            }

            var issuer = DotNetUtilities.FromX509Certificate(ca.Certificate);
            var now = DateTime.UtcNow;
            now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
            var basic = new BasicOcspRespGenerator(new RespID(issuer.SubjectDN));
            foreach (Req one in query.GetRequestList())
            {
                CertificateID id = one.GetCertID();
                string serial = id.SerialNumber.ToString(16);
                CertificateStatus? status = !id.MatchesIssuer(issuer) || !ca.Issued(serial) ? new UnknownStatus()
                    : ca.RevokedAt(serial) is { } revoked ? new RevokedStatus(revoked.UtcDateTime, Org.BouncyCastle.Asn1.X509.CrlReason.Unspecified)
                    : CertificateStatus.Good;
                basic.AddResponse(id, status, now, now.AddDays(1), null);
            }
            var signed = basic.Generate(new Asn1SignatureFactory("SHA256WITHRSA",
                DotNetUtilities.GetKeyPair(ca.Certificate.GetRSAPrivateKey()).Private), [issuer], now);
            return Reply(answers.Generate(OCSPRespGenerator.Successful, signed));
        });
    }

    private static IResult Reply(OcspResp response) => Results.Bytes(response.GetEncoded(), "application/ocsp-response");
}
