using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;

namespace Garrobex.Stubs;

/// <summary>
/// Stands in for an RFC 3161 timestamp authority (Settings.TimestampUrl; the engine's TimestampClient posts
/// an application/timestamp-query to TimestampOptions.Url). It answers a timestamp-reply whose token is
/// signed by a timestamping certificate of the test CA, and carries the certificates when asked.
/// </summary>
public static class TimestampAuthority
{
    // The policy the stand-in stamps under: an arbitrary arc, there being no real policy to name.
    private const string Policy = "1.3.6.1.4.1.99999.3161.1";

    /// <summary>Maps <c>POST /tsa</c>.</summary>
    public static void MapTimestampAuthority(this WebApplication app, TestCa ca)
    {
        app.MapPost("/tsa", async (HttpRequest request) =>
        {
            byte[] body = await TestCaServer.ReadBody(request);
            var signer = ca.TimestampCertificate(TestCaServer.BaseUrl(request));
            var certificate = DotNetUtilities.FromX509Certificate(signer);
            var tokens = new TimeStampTokenGenerator(DotNetUtilities.GetKeyPair(signer.GetRSAPrivateKey()).Private,
                certificate, TspAlgorithms.Sha256, Policy);
            tokens.SetCertificates(CollectionUtilities.CreateStore(new[] { certificate, DotNetUtilities.FromX509Certificate(ca.Certificate) }));
            var responses = new TimeStampResponseGenerator(tokens, TspAlgorithms.Allowed);

            TimeStampResponse response;
            try
            {
                var query = new TimeStampRequest(body);
                var now = DateTime.UtcNow;
                response = responses.Generate(query, new BigInteger(1, System.Security.Cryptography.RandomNumberGenerator.GetBytes(8)),
                    now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond)));
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or TspException)
            {
                response = responses.GenerateFailResponse(PkiStatus.Rejection, PkiFailureInfo.BadDataFormat,
                    "The request is not a timestamp query.");
            }
            return Results.Bytes(response.GetEncoded(), "application/timestamp-reply");
        });
    }
}
