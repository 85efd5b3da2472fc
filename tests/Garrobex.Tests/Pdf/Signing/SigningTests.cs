/*
 * Tests that sign one-page PDFs with certificates issued over HTTP by the stub fixture's CA, then
 * reload and verify them. They also cover the timestamp authority, the document security store,
 * the byte range and the OCSP responder. Every document starts from Blank and is usually saved and
 * reloaded before it is checked. Trusted changes the current user's root store for the length of a
 * test. Relay sits between the code and the stub so tests can hide its CRL or rewrite timestamp
 * queries.
 */
using System.Security.Cryptography.X509Certificates;
using Garrobex.Pdf;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Forms;
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Rendering;
using Garrobex.Pdf.Signing;
using Garrobex.Pdf.Writing;
using Garrobex.Stubs;
using Garrobex.Tests.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;

namespace Garrobex.Tests.Pdf.Signing;

/// <summary>Signing, verifying, timestamping and long-term validation against the stand-in CA, TSA and OCSP responder.</summary>
[Collection("stubs")]
public sealed class SigningTests(StubFixture stub)
{
    /// <summary>
    /// PDF user-space rectangle used as every signature field's position and compared back against
    /// the verified Rect. The pixel check below flips its y values with a page height of 792.
    /// </summary>
    private static readonly PdfRectangle Box = new(72, 600, 288, 672);

    /// <summary>
    /// Two cases: a new field at Box under a trusted CA, and a named field created beforehand under
    /// an untrusted CA.
    /// </summary>
    [Theory]
    [InlineData(false, true)]    // a new field at a dragged rectangle, by a certificate the machine trusts
    [InlineData(true, false)]    // an existing empty signature field, by one it does not
    public async Task SignedFileReopensVerifiedWithItsAppearance(bool existingField, bool trusted)
    {
        var doc = Blank();
        if (existingField)
        {
            AcroForm.Load(doc).CreateField(FieldType.Signature, "Approval", 0, Box);
            // Saving and reloading makes the signer find the field in a parsed file, not in the
            // in-memory form.
            doc = PdfDocument.Load(PdfWriter.ToBytes(doc));
        }
        // A null trust is allowed by using and leaves the root store unchanged.
        using var trust = trusted ? Trust(await CaCertificate()) : null;

        // A null field name makes the signer create its own field, which the check below expects
        // to be called Signature1.
        var signed = PdfDocument.Load(PdfSigner.Sign(doc, Options(await Issue("Ana Signer"), existingField ? "Approval" : null)));

        var info = Assert.Single(SignatureVerifier.Verify(signed));
        Assert.Equal(trusted ? SignatureStatus.Valid : SignatureStatus.ValidUntrusted, info.Status);
        Assert.Equal(existingField ? "Approval" : "Signature1", info.FieldName);
        Assert.True(info.CoversWholeDocument);
        Assert.Equal("Ana Signer", info.SignerName);
        Assert.Equal(Box, info.Rect);

        // The appearance draws inside the box: dark text on white.
        var page = PageRenderer.Render(signed.Pages[0], 1.0);
        int dark = 0;
        // Image rows run top-down, so PDF y 672..600 becomes rows 120 to 191 and columns 72 to
        // 287. Only the lowest byte of each packed pixel is tested, and values under 96 count as
        // dark.
        for (int y = 792 - 672; y < 792 - 600; y++)
            for (int x = 72; x < 288; x++)
                if ((page.Pixels[y * page.Width + x] & 0xFF) < 96) dark++;
        Assert.True(dark > 100, $"{dark} dark pixels in the signature box");
    }

    [Fact]
    public async Task ChangedSignedByteIsInvalidAndUnsignedFileHasNone()
    {
        byte[] file = PdfSigner.Sign(Blank(), Options(await Issue("Ana Signer")));
        // Finds the Reason text, which lies inside the signed ranges.
        int at = file.AsSpan().IndexOf("Approved"u8);
        // Index 7 is the final 'd' of "Approved". Replacing it keeps the file length, so the byte
        // range still parses and only the digest fails.
        file[at + 7] = (byte)'x';

        var info = Assert.Single(SignatureVerifier.Verify(PdfDocument.Load(file)));
        Assert.Equal(SignatureStatus.Invalid, info.Status);
        Assert.False(info.DigestMatches);
        Assert.Empty(SignatureVerifier.Verify(Blank()));
    }

    [Fact]
    public async Task IncrementalUpdateAfterSigningIsReported()
    {
        var signed = PdfDocument.Load(PdfSigner.Sign(Blank(), Options(await Issue("Ana Signer"))));
        // A page change after signing, written as a later revision, so the signature no longer
        // covers the whole file.
        signed.Pages[0].Dictionary.Set("Rotate", 90);
        signed.MarkDirty(signed.Pages[0].Dictionary);

        var info = Assert.Single(SignatureVerifier.Verify(PdfDocument.Load(PdfWriter.ToBytes(signed))));
        Assert.False(info.CoversWholeDocument);
        Assert.False(info.LaterRevisionIsValidationDataOnly);
        Assert.Contains("document changed after signing", info.Summary);
    }

    [Fact]
    public async Task TimestampFromTheAuthorityIsEmbeddedAndVerified()
    {
        using var trust = Trust(await CaCertificate());
        var options = Options(await Issue("Ana Signer"), timestampUrl: stub.BaseUrl + "/tsa");

        // Valid rather than ValidUntrusted requires the CA added to the root store above.
        var info = Assert.Single(SignatureVerifier.Verify(PdfDocument.Load(PdfSigner.Sign(Blank(), options))));
        Assert.Equal(SignatureStatus.Valid, info.Status);
        Assert.True(info.HasTimestamp);
        Assert.True(info.TimestampValid);
        Assert.Equal("Garrobex Stand-in Timestamp Authority", info.TimestampAuthority);
        // The authority's time is compared with the local clock, with five minutes' slack before
        // and one after.
        Assert.InRange(info.TimestampTime!.Value, DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(1));
    }

    [Fact]
    public async Task ValidationDataIsAddedAndReopened()
    {
        // The signer's CRL is out of reach through the relay, so its status comes from OCSP;
        // the timestamp authority's comes from the stand-in's CRL.
        await using var relay = await Relay.Start(stub.BaseUrl);
        // The relay's URL is given to the CA, so this signer's revocation lookups go through the
        // relay.
        var pfx = new TestCa(Path.Combine(stub.Storage, "ca")).IssuePfx("Ana Signer", "pw", relay.Url);
        // EphemeralKeySet keeps the private key in memory only; Exportable lets the key be used as
        // the PFX was issued.
        var signer = X509CertificateLoader.LoadPkcs12(pfx, "pw", X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
        var signed = PdfDocument.Load(PdfSigner.Sign(Blank(), Options(signer, timestampUrl: stub.BaseUrl + "/tsa")));

        var result = DocumentSecurityStore.Add(signed);
        Assert.True(result.Complete, string.Join(" ", result.Warnings));
        // One CRL and one OCSP answer, matching the split described above.
        Assert.Equal((3, 1, 1), (result.CertificatesAdded, result.RevocationListsAdded, result.OcspAnswersAdded));

        var reopened = PdfDocument.Load(PdfWriter.ToBytes(signed));
        var dss = reopened.Catalog.GetDictionary("DSS")!;
        Assert.Equal(3, dss.GetArray("Certs")!.Count);
        Assert.NotNull(new X509CrlParser().ReadCrl(dss.GetArray("CRLs")!.GetStream(0)!.GetDecodedData()));
        var ocsp = new BasicOcspResp(BasicOcspResponse.GetInstance(dss.GetArray("OCSPs")!.GetStream(0)!.GetDecodedData()));
        Assert.Null(ocsp.Responses.Single().GetCertStatus());   // good
        var info = Assert.Single(SignatureVerifier.Verify(reopened));
        // The DSS revision added by Add is recognised as holding only validation data.
        Assert.True(info.LaterRevisionIsValidationDataOnly);
    }

    [Fact]
    public async Task ValidationDataAddedAgainKeepsWhatWasEmbeddedBefore()
    {
        var signed = PdfDocument.Load(PdfSigner.Sign(Blank(), Options(await Issue("Ana Signer"))));
        var ca = await CaCertificate();
        // Builds a DSS by hand that holds only the CA certificate, as if an earlier run had added
        // it.
        var earlier = new PdfDictionary(signed);
        earlier.Set("Certs", new PdfArray(signed) { signed.AddObject(new PdfStream(ca.RawData, signed)) });
        signed.Catalog.Set("DSS", signed.AddObject(earlier));

        // FetchRevocation off limits this run to certificates, so the test checks only how
        // existing entries are kept.
        DocumentSecurityStore.Add(signed, new LtvOptions { FetchRevocation = false });

        var certs = PdfDocument.Load(PdfWriter.ToBytes(signed)).Catalog.GetDictionary("DSS")!.GetArray("Certs")!;
        // The earlier certificate is still the first entry, and the count above one shows new
        // certificates were appended.
        Assert.Equal(ca.RawData, certs.GetStream(0)!.GetDecodedData());
        Assert.True(certs.Count > 1);
    }

    [Fact]
    public async Task ByteRangeLeavesOutExactlyTheContentsPlaceholder()
    {
        var options = Options(await Issue("Ana Signer"));
        byte[] file = PdfSigner.Sign(Blank(), options);

        // ByteRange is offset and length of the part before Contents, then offset and length of
        // the part after it.
        var br = ByteRange(file);
        Assert.Equal(0, br[0]);
        Assert.Equal((byte)'<', file[br[1]]);
        // Each reserved byte takes two hex digits, plus the two angle brackets. With 12288 bytes
        // the gap is 24578.
        Assert.Equal(br[1] + 2 * options.ReserveBytes + 2, br[2]);
        Assert.Equal((byte)'>', file[br[2] - 1]);
        // The second range must run to the end of the file.
        Assert.Equal(file.Length, br[2] + br[3]);

        // 256 bytes cannot hold the signature, so Sign must refuse rather than overflow the
        // placeholder.
        var tooSmall = Options(options.Certificate, reserveBytes: 256);
        Assert.Contains("exceeds the reserved space", Assert.Throws<PdfException>(() => PdfSigner.Sign(Blank(), tooSmall)).Message);
    }

    [Fact]
    public async Task SignatureEndingInAZeroByteIsIntact()
    {
        // Re-sign the same bytes at other signing times until the DER ends in 0x00, as one in 256 does.
        var signer = await Issue("Ana Signer");
        byte[] file = PdfSigner.Sign(Blank(), Options(signer));
        var br = ByteRange(file);
        // Rebuilds exactly the bytes the signature covers by joining the two ranges.
        byte[] signed = [.. file.AsSpan(br[0], br[1]), .. file.AsSpan(br[2], br[3])];
        byte[] cms;
        var when = DateTime.UtcNow;
        // Each earlier signing time changes the signed attributes and thus the DER, so the loop
        // eventually hits a trailing zero byte.
        do cms = CmsSignature.SignDetached(signed, signer, signingTime: when = when.AddSeconds(-1));
        while (cms[^1] != 0);
        // Writes the new hex just after '<', padded with '0' to the placeholder's width. The DER's
        // final 00 then runs into the padding, so trimming trailing zeros would cut the signature.
        System.Text.Encoding.ASCII.GetBytes(Convert.ToHexString(cms).PadRight(br[2] - br[1] - 2, '0')).CopyTo(file, br[1] + 1);

        var info = Assert.Single(SignatureVerifier.Verify(PdfDocument.Load(file)));
        Assert.Equal(SignatureStatus.ValidUntrusted, info.Status);
    }

    [Fact]
    public async Task FailedSigningLeavesTheDocumentForAGoodOne()
    {
        var doc = Blank();
        // Binding to port 0 gets a free port; stopping the listener leaves it refusing
        // connections.
        var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        string unreachable = $"http://127.0.0.1:{((System.Net.IPEndPoint)closed.LocalEndpoint).Port}/tsa";
        closed.Stop();
        var signer = await Issue("Ana Signer");
        Assert.Throws<PdfException>(() => PdfSigner.Sign(doc, Options(signer, timestampUrl: unreachable)));

        // The same document object is signed again after the failure and still gets Signature1, so
        // the failed attempt left no field behind.
        var info = Assert.Single(SignatureVerifier.Verify(PdfDocument.Load(PdfSigner.Sign(doc, Options(signer)))));
        Assert.Equal((SignatureStatus.ValidUntrusted, "Signature1"), (info.Status, info.FieldName));
    }

    [Fact]
    public async Task OcspReportsARevokedCertificate()
    {
        var signer = await Issue("Ana Signer");
        var ca = await CaCertificate();
        Assert.Equal(OcspStatus.Good, OcspClient.Check(signer, ca)!.Status);

        // Asks the stub CA to revoke the signer by serial number; the response is not checked.
        await stub.Http.PostAsync($"{stub.BaseUrl}/ca/revoke/{signer.SerialNumber}", null);
        var answer = OcspClient.Check(signer, ca)!;
        Assert.Equal(OcspStatus.Revoked, answer.Status);
        Assert.NotNull(answer.RevokedAt);
    }

    [Theory]
    [InlineData("nonce", "the nonce differs")]
    [InlineData("hash", "stamped the wrong data")]
    public async Task TokenForAnotherNonceOrHashIsRefused(string altered, string refusal)
    {
        // The relay hands the authority a query with another nonce or imprint than the one sent.
        await using var relay = await Relay.Start(stub.BaseUrl, query =>
        {
            // Rebuilds the query from its parts so exactly one of them can be changed.
            var request = new TimeStampRequest(query);
            var generator = new TimeStampRequestGenerator();
            generator.SetCertReq(true);
            byte[] imprint = request.GetMessageImprintDigest();
            // Flipping the lowest bit of the first imprint byte makes the token stamp a different
            // hash.
            if (altered == "hash") imprint[0] ^= 1;
            // Adding one to the nonce makes the token answer a nonce the client never sent.
            var nonce = altered == "nonce" ? request.Nonce.Add(Org.BouncyCastle.Math.BigInteger.One) : request.Nonce;
            return generator.Generate(request.MessageImprintAlgOid, imprint, nonce).GetEncoded();
        });

        var options = new TimestampOptions { Url = relay.Url + "/tsa" };
        // The client must reject each token and give the matching reason in its message.
        Assert.Contains(refusal, Assert.Throws<PdfException>(() => TimestampClient.RequestToken(options, "signature value"u8)).Message);
    }

    // ----- helpers -------------------------------------------------------------------

    /// <summary>A one-page document, saved and re-opened as the app opens a file.</summary>
    private static PdfDocument Blank()
    {
        // Saving and reloading gives the document the same parsed state as a file opened from
        // disk.
        var doc = PdfDocument.CreateNew();
        PageOperations.InsertBlankPage(doc, 0);
        return PdfDocument.Load(PdfWriter.ToBytes(doc));
    }

    /// <summary>The /ByteRange of the file's one signature.</summary>
    private static int[] ByteRange(byte[] file)
    {
        var v = AcroForm.Load(PdfDocument.Load(file))["Signature1"]!.Dictionary.GetDictionary("V")!;
        // Missing entries read as -1.
        return Enumerable.Range(0, 4).Select(i => (int)v.GetArray("ByteRange")!.GetNumber(i, -1)).ToArray();
    }

    /// <summary>What the app's Sign dialog passes (DocumentView.OpenSigningCertificateAsync).</summary>
    private static SignOptions Options(X509Certificate2 certificate, string? fieldName = null, string? timestampUrl = null,
                                       int reserveBytes = 0) => new()
    {
        Certificate = certificate,
        Reason = "Approved",
        PageIndex = 0,
        Rect = Box,
        FieldName = fieldName,
        Timestamp = timestampUrl == null ? null : new TimestampOptions { Url = timestampUrl },
        ReserveBytes = reserveBytes > 0 ? reserveBytes : timestampUrl == null ? 12288 : 32768,
    };

    /// <summary>A signing certificate from the stand-in CA, loaded from its PFX as the app's "certificate file" path does.</summary>
    private async Task<X509Certificate2> Issue(string name)
    {
        // The same password "pw" given here opens the returned PFX below.
        using var response = await stub.Http.PostAsync($"{stub.BaseUrl}/ca/issue?name={Uri.EscapeDataString(name)}&password=pw", null);
        return X509CertificateLoader.LoadPkcs12(await response.Content.ReadAsByteArrayAsync(), "pw",
            X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
    }

    private async Task<X509Certificate2> CaCertificate()
        => X509CertificateLoader.LoadCertificate(await stub.Http.GetByteArrayAsync(stub.BaseUrl + "/ca.cer"));

    /// <summary>Trusts the stand-in CA (the user's root store) until disposed.</summary>
    private static Trusted Trust(X509Certificate2 ca) => new(ca);

    /// <summary>
    /// Adds the CA to the current user's Root store when created and removes the same certificate
    /// on Dispose, so a test's trust is undone by its using scope.
    /// </summary>
    private sealed class Trusted : IDisposable
    {
        private readonly X509Certificate2 _ca;

        public Trusted(X509Certificate2 ca)
        {
            _ca = ca;
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(ca);
        }

        public void Dispose()
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(_ca);
        }
    }

    /// <summary>A loopback relay to the stand-in that serves no CRL and may rewrite timestamp queries.</summary>
    private sealed class Relay : IAsyncDisposable
    {
        private readonly WebApplication _app;
        private Relay(WebApplication app) => _app = app;

        /// <summary>
        /// Only one URL is configured. After StartAsync it holds the port actually bound in place
        /// of 0.
        /// </summary>
        public string Url => _app.Urls.Single();

        public static async Task<Relay> Start(string target, Func<byte[], byte[]>? rewriteQuery = null)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            var app = builder.Build();
            var http = new HttpClient();
            // Forwards any single-segment path to the same path on the target with the same
            // method. The CA's CRL is answered with 404.
            app.Map("/{name}", async (string name, HttpRequest request) =>
            {
                if (name == "ca.crl") return Results.NotFound();
                using var body = new MemoryStream();
                await request.Body.CopyToAsync(body);
                using var forward = new HttpRequestMessage(new HttpMethod(request.Method), target + "/" + name);
                // A body is forwarded only when the request declared a content type. Only tsa
                // queries are passed through rewriteQuery.
                if (request.ContentType != null)
                {
                    byte[] bytes = name == "tsa" && rewriteQuery != null ? rewriteQuery(body.ToArray()) : body.ToArray();
                    forward.Content = new ByteArrayContent(bytes);
                    forward.Content.Headers.ContentType = new(request.ContentType);
                }
                using var reply = await http.SendAsync(forward);
                // The target's body and content type are returned unchanged, whatever its status
                // code.
                return Results.Bytes(await reply.Content.ReadAsByteArrayAsync(), reply.Content.Headers.ContentType?.ToString());
            });
            // Starting binds the loopback port before the relay is handed out.
            await app.StartAsync();
            return new Relay(app);
        }

        public ValueTask DisposeAsync() => _app.DisposeAsync();
    }
}
