using System.Formats.Asn1;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garrobex.Pdf.Signing;

/// <summary>
/// Talks to an RFC 3161 time-stamping authority to get a signed timestamp token for some
/// bytes.
/// </summary>
public static class TimestampClient
{
  private const string OidSignedData = "1.2.840.113549.1.7.2";
  private const string OidTstInfo = "1.2.840.113549.1.9.16.1.4";

  private static readonly HttpClient Http = new();

  /// <summary>
  /// Sends <paramref name="data"/> to the time-stamping authority and returns the DER encoding
  /// of the token it sent back — a CMS SignedData whose encapsulated content is the token's
  /// TSTInfo.
  /// </summary>
  /// <exception cref="PdfException">
  /// The authority was unreachable, refused the request, or replied with something that is
  /// not a usable token — or one that does not cover <paramref name="data"/>.
  /// </exception>
  public static byte[] RequestToken(TimestampOptions options, ReadOnlySpan<byte> data)
  {
    var digestOid = OidFor(options.HashAlgorithm);
    byte[] digest = options.HashAlgorithm.Name switch
    {
      nameof(HashAlgorithmName.SHA1) => SHA1.HashData(data),
      nameof(HashAlgorithmName.SHA384) => SHA384.HashData(data),
      nameof(HashAlgorithmName.SHA512) => SHA512.HashData(data),
      _ => SHA256.HashData(data),
    };

    // 16 random bytes, the high bit of the first clear so the value stays positive as a
    // DER INTEGER.
    var nonce = new byte[16];
    RandomNumberGenerator.Fill(nonce);
    // The echoed nonce's content bytes are compared byte for byte with this array. The array must
    // therefore be its own minimal DER INTEGER encoding. A set high bit would gain a leading 0x00,
    // and a leading zero could be dropped.
    nonce[0] &= 0x7F;
    if (nonce[0] == 0)
      nonce[0] = 0x01;

    var request = new AsnWriter(AsnEncodingRules.DER);
    using (request.PushSequence())
    {
      request.WriteInteger(1);                              // version
      using (request.PushSequence())                        // messageImprint
      {
        using (request.PushSequence())                      // hashAlgorithm
        {
          request.WriteObjectIdentifier(digestOid);
          request.WriteNull();
        }
        request.WriteOctetString(digest);
      }
      request.WriteIntegerUnsigned(nonce);                  // nonce
      // Without certReq the token may carry no certificate. Read then reports a null Authority,
      // and no timestamp-authority chain can be collected.
      if (options.RequestCertificates)
        request.WriteBoolean(true);                         // certReq
    }

    var response = Post(options, request.Encode());
    var token = ReadResponse(response, options.Url);

    // A token that does not cover the data was not produced for it.
    var info = Read(token)
      ?? throw new PdfException($"The time-stamp server at {options.Url} sent a token that could not be read.");
    if (!info.Covers(data))
      throw new PdfException($"The time-stamp server at {options.Url} stamped the wrong data.");
    // Nor was one that answers another request's nonce.
    if (!NonceOf(info.SignedContent).AsSpan().SequenceEqual(nonce))
      throw new PdfException($"The time-stamp server at {options.Url} answered another request (the nonce differs).");

    return token;
  }

  private static byte[] ReadResponse(byte[] response, string url)
  {
    try
    {
      // Be lenient about the outer framing: servers in the wild send an indefinite-length
      // encoding.
      var reader = new AsnReader(response, AsnEncodingRules.BER).ReadSequence();

      // PKIStatusInfo
      var status = reader.ReadSequence();
      var statusValue = (int)status.ReadInteger();
      string? statusText = null;
      // Only the first PKIFreeText string is kept for the message.
      if (status.HasData && status.PeekTag().TagValue == (int)UniversalTagNumber.Sequence)
      {
        var statusStrings = status.ReadSequence();         // PKIFreeText
        if (statusStrings.HasData)
          statusText = statusStrings.ReadCharacterString(UniversalTagNumber.UTF8String);
      }
      if (statusValue is not 0 and not 1)                  // 0/1 = granted / granted-with-mods
        throw new PdfException(
          $"The time-stamping authority at {url} refused the request (status {statusValue}{(statusText is null ? "" : ": " + statusText)}).");

      if (!reader.HasData)
        throw new PdfException($"The time-stamping authority at {url} accepted the request but sent no token.");

      // Keep the whole token — the outer SignedData — exactly as the server sent it.
      return reader.ReadEncodedValue().ToArray();
    }
    catch (AsnContentException ex)
    {
      // Only ASN.1 parse errors are wrapped here. The refusal and missing-token PdfExceptions pass
      // through unchanged.
      throw new PdfException($"The reply from {url} is not a time-stamp response: {ex.Message}", ex);
    }
  }

  /// <summary>
  /// Reads a timestamp token — the DER encoding of a CMS SignedData whose encapsulated
  /// content is a TSTInfo — well enough to report when it was made, who signed it and which
  /// message imprint it covers. <c>null</c> when the bytes are not a timestamp token.
  /// </summary>
  public static TimestampInfo? Read(byte[] tokenDer)
  {
    try
    {
      var outer = new AsnReader(tokenDer, AsnEncodingRules.BER).ReadSequence();
      // Anything that is not SignedData with TSTInfo content gives null rather than an exception.
      if (outer.ReadObjectIdentifier() != OidSignedData)
        return null;
      var signedData = outer.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)).ReadSequence();

      // Skip version, digestAlgorithms and encapContentInfo.
      signedData.ReadInteger();
      signedData.ReadSetOf();
      var encap = signedData.ReadSequence();
      if (encap.ReadObjectIdentifier() != OidTstInfo || !encap.HasData)
        return null;
      // The raw TSTInfo bytes are kept so that NonceOf can walk them again later.
      var eContent = encap.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)).ReadOctetString();

      // The certificates are optional in practice — a TSA that is not asked for them omits
      // them.
      X509Certificate2? authority = null;
      if (signedData.HasData &&
          signedData.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
      {
        var certificates = signedData.ReadSetOf(new Asn1Tag(TagClass.ContextSpecific, 0, true));
        while (certificates.HasData)
        {
          var encoded = certificates.ReadEncodedValue();
          X509Certificate2 certificate;
          // A certificate entry that cannot be loaded is skipped, not fatal.
          try { certificate = X509CertificateLoader.LoadCertificate(encoded.Span); }
          catch { continue; }
          // A certificate with the timestamping EKU is preferred. Otherwise the first loadable
          // certificate is used.
          if (certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>()
                .Any(extension => extension.EnhancedKeyUsages.Cast<Oid>()
                  .Any(oid => oid.Value == "1.3.6.1.5.5.7.3.8")))   // id-kp-timeStamping
          {
            authority = certificate;
            break;
          }
          authority ??= certificate;
        }
      }

      var tst = new AsnReader(eContent, AsnEncodingRules.BER).ReadSequence();
      tst.ReadInteger();                                             // version
      tst.ReadObjectIdentifier();                                    // policy
      var imprint = tst.ReadSequence();
      var imprintAlgorithm = imprint.ReadSequence().ReadObjectIdentifier();
      var imprintHash = imprint.ReadOctetString();
      tst.ReadInteger();                                             // serialNumber
      // Fields after genTime are not read here; NonceOf reads on to the nonce.
      var generated = tst.ReadGeneralizedTime();

      return new TimestampInfo
      {
        GenTime = generated.UtcDateTime,
        Authority = authority,
        MessageImprint = imprintHash,
        ImprintAlgorithm = imprintAlgorithm,
        SignedContent = eContent,
      };
    }
    catch (Exception ex) when (ex is AsnContentException or CryptographicException or InvalidOperationException)
    {
      return null;
    }
  }

  /// <summary>The nonce a TSTInfo echoes back (its content bytes); empty when it has none.</summary>
  private static byte[] NonceOf(byte[] tstInfo)
  {
    try
    {
      var tst = new AsnReader(tstInfo, AsnEncodingRules.BER).ReadSequence();
      tst.ReadInteger();                                             // version
      tst.ReadObjectIdentifier();                                    // policy
      tst.ReadSequence();                                            // messageImprint
      tst.ReadInteger();                                             // serialNumber
      tst.ReadGeneralizedTime();                                     // genTime
      // accuracy and ordering are optional and come in this order. The nonce, if present, is the
      // next INTEGER.
      if (tst.HasData && tst.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence))
        tst.ReadSequence();                                          // accuracy
      if (tst.HasData && tst.PeekTag().HasSameClassAndValue(Asn1Tag.Boolean))
        tst.ReadBoolean();                                           // ordering
      return tst.HasData && tst.PeekTag().HasSameClassAndValue(Asn1Tag.Integer)
        ? tst.ReadIntegerBytes().ToArray() : Array.Empty<byte>();
    }
    catch (AsnContentException)
    {
      return Array.Empty<byte>();
    }
  }

  /// <summary>The dotted OID for a hash algorithm — SHA-256 by default, SHA-1 and the other SHA-2 sizes accepted.</summary>
  private static string OidFor(HashAlgorithmName name) => name.Name switch
  {
    nameof(HashAlgorithmName.SHA1) => "1.3.14.3.2.26",
    nameof(HashAlgorithmName.SHA384) => "2.16.840.1.101.3.4.2.2",
    nameof(HashAlgorithmName.SHA512) => "2.16.840.1.101.3.4.2.3",
    _ => "2.16.840.1.101.3.4.2.1" // SHA-256
  };

  private static byte[] Post(TimestampOptions options, byte[] body)
  {
    // Only absolute http and https addresses are accepted.
    if (!Uri.TryCreate(options.Url, UriKind.Absolute, out var uri) ||
        uri.Scheme is not ("http" or "https"))
      throw new PdfException($"\"{options.Url}\" is not a usable time-stamp server address.");

    using var message = new HttpRequestMessage(HttpMethod.Post, uri);
    message.Content = new ByteArrayContent(body);
    message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/timestamp-query");
    message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/timestamp-reply"));
    // Basic credentials are sent only when a username is set. A null password becomes an empty
    // string in the interpolation.
    if (!string.IsNullOrEmpty(options.Username))
    {
      var credentials = Convert.ToBase64String(
        System.Text.Encoding.UTF8.GetBytes($"{options.Username}:{options.Password}"));
      message.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);
    }

    using var cancellation = new CancellationTokenSource(
      TimeSpan.FromSeconds(Math.Clamp(options.TimeoutSeconds, 1, 300)));
    HttpResponseMessage sent;
    try
    {
      // A timeout surfaces as a cancellation exception, and it becomes the same "could not reach"
      // PdfException.
      sent = Http.Send(message, HttpCompletionOption.ResponseContentRead,
        cancellation.Token);
    }
    catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
    {
      throw new PdfException($"Could not reach the time-stamp server at {options.Url}: {ex.Message}", ex);
    }

    using var response = sent;
    if (!response.IsSuccessStatusCode)
      throw new PdfException($"The time-stamp server at {options.Url} answered {(int)response.StatusCode} {response.ReasonPhrase}.");

    // The body is read under the same token, so the one clamped timeout covers the whole exchange.
    using var stream = response.Content.ReadAsStream(cancellation.Token);
    using var buffer = new MemoryStream();
    stream.CopyTo(buffer);
    if (buffer.Length == 0)
      throw new PdfException($"The time-stamp server at {options.Url} sent an empty reply.");
    return buffer.ToArray();
  }
}
