/*
 * Builds and checks detached CMS SignedData blobs with System.Formats.Asn1, holding the signed
 * bytes apart from the signature. SignDetached hashes the content with SHA-256 and puts the
 * digest, content type, optional signing time and signer-certificate hash into signed attributes.
 * It signs those attributes with the certificate's RSA or ECDSA key, optionally attaches a
 * timestamp token over the signature value, and wraps everything with the certificate list.
 * OpenRsaKey falls back to the Windows key-container path when the normal RSA key lookup throws.
 * Verify walks the same structure in order, recomputes the content digest, picks the signer
 * certificate and checks the signature, folding every parse failure into VerifyResult.Error.
 */
using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography.X509Certificates;

namespace Garrobex.Pdf.Signing;

/// <summary>
/// Builds a detached CMS/PKCS#7 SignedData around a signature value produced by the signer's private key,
/// written with AsnWriter in DER (definite lengths).
/// </summary>
public static class CmsSignature
{
    private const string OidSignedData = "1.2.840.113549.1.7.2";
    private const string OidData = "1.2.840.113549.1.7.1";
    private const string OidContentType = "1.2.840.113549.1.9.3";
    private const string OidMessageDigest = "1.2.840.113549.1.9.4";
    private const string OidSigningTime = "1.2.840.113549.1.9.5";
    private const string OidSigningCertV2 = "1.2.840.113549.1.9.16.2.47";
    private const string OidTimestampToken = "1.2.840.113549.1.9.16.2.14";
    private const string OidSha1 = "1.3.14.3.2.26";
    private const string OidSha256 = "2.16.840.1.101.3.4.2.1";
    private const string OidSha384 = "2.16.840.1.101.3.4.2.2";
    private const string OidSha512 = "2.16.840.1.101.3.4.2.3";
    private const string OidRsa = "1.2.840.113549.1.1.1";
    private const string OidSha1Rsa = "1.2.840.113549.1.1.5";
    private const string OidSha256Rsa = "1.2.840.113549.1.1.11";
    private const string OidSha384Rsa = "1.2.840.113549.1.1.12";
    private const string OidSha512Rsa = "1.2.840.113549.1.1.13";
    private const string OidEcdsaSha256 = "1.2.840.10045.4.3.2";
    private const string OidEcdsaSha384 = "1.2.840.10045.4.3.3";
    private const string OidEcdsaSha512 = "1.2.840.10045.4.3.4";
    private const string OidEcdsaSha1 = "1.2.840.10045.4.1";

    /// <summary>Produces a DER-encoded CMS SignedData over the given content (detached).</summary>
    public static byte[] SignDetached(byte[] content, X509Certificate2 signer,
        IEnumerable<X509Certificate2>? extraCertificates = null, DateTime? signingTime = null,
        bool includeSigningTime = true, TimestampOptions? timestamp = null)
    {
        // Fails early, before any hashing or ASN.1 work, because every later signing step needs
        // the private key.
        if (!signer.HasPrivateKey) throw new PdfException("The signing certificate has no private key.");

        // The content is always hashed with SHA-256 whatever the key type, matching the
        // digestAlgorithms and SignerInfo digest written below as SHA-256.
        byte[] hash = System.Security.Cryptography.SHA256.HashData(content);
        // Must stay SHA-256: the ESSCertIDv2 below leaves out its hash algorithm, so readers
        // assume the SHA-256 default.
        byte[] certHash = System.Security.Cryptography.SHA256.HashData(signer.RawData);

        // Signed attributes. The ESSCertIDv2 carries only the SHA-256 hash of the signing certificate.
        var attrs = new AsnWriter(AsnEncodingRules.DER);
        // Under DER the AsnWriter sorts SET OF contents by their encoding, so the attributes may
        // be encoded in a different order from the order written here.
        using (attrs.PushSetOf())
        {
            WriteAttribute(attrs, OidContentType, w => w.WriteObjectIdentifier(OidData));
            if (includeSigningTime)
                WriteAttribute(attrs, OidSigningTime,
                    w => w.WriteUtcTime((signingTime ?? DateTime.UtcNow).ToUniversalTime()));
            WriteAttribute(attrs, OidMessageDigest, w => w.WriteOctetString(hash));
            WriteAttribute(attrs, OidSigningCertV2, w =>
            {
                using (w.PushSequence())                    // SigningCertificateV2
                using (w.PushSequence())                    // certs SEQUENCE OF ESSCertIDv2
                using (w.PushSequence())                    // ESSCertIDv2 (hashAlg defaults to SHA-256)
                    w.WriteOctetString(certHash);
            });
        }
        // These SET OF bytes, with their universal SET tag, are exactly what gets signed, as CMS
        // requires for signed attributes.
        byte[] attrsDer = attrs.Encode();           // [SET OF]
        // A copy is taken so the retagging below does not change the bytes that were signed.
        byte[] attrsTagged = (byte[])attrsDer.Clone();
        // Only the tag byte changes; the length and contents stay the same, so the same encoding
        // becomes the [0] IMPLICIT field inside SignerInfo.
        attrsTagged[0] = 0xA0;                      // -> [0] IMPLICIT SignedAttributes

        byte[] signature;
        string signatureOid;
        bool nullParams;
        // A non-RSA certificate makes OpenRsaKey return null, and that null selects the ECDSA
        // branch; the using statement accepts null.
        using (var rsa = OpenRsaKey(signer))
        {
            if (rsa is not null)
            {
                // RSA signs the attribute DER with SHA-256 and PKCS#1 v1.5 padding, and
                // rsaEncryption is recorded as the signature algorithm.
                signature = rsa.SignData(attrsDer, System.Security.Cryptography.HashAlgorithmName.SHA256,
                    System.Security.Cryptography.RSASignaturePadding.Pkcs1);
                signatureOid = OidRsa;
                // RSA algorithm identifiers carry an explicit NULL parameter; the ECDSA identifier
                // below has none.
                nullParams = true;
            }
            else
            {
                // Only RSA and ECDSA keys are handled; any other key type ends here with a
                // PdfException.
                using var ecdsa = signer.GetECDsaPrivateKey()
                    ?? throw new PdfException("Unsupported private key type (RSA or ECDSA required).");
                // The DER SEQUENCE signature format is what Verify expects when it checks ECDSA
                // signatures.
                signature = ecdsa.SignData(attrsDer, System.Security.Cryptography.HashAlgorithmName.SHA256,
                    System.Security.Cryptography.DSASignatureFormat.Rfc3279DerSequence);
                signatureOid = OidEcdsaSha256;
                nullParams = false;
            }
        }

        // The token is requested only after signing, because it is taken over the finished
        // signature value.
        byte[]? timestampToken = timestamp is null ? null : TimestampClient.RequestToken(timestamp, signature);
        // The signer is always the first list entry.
        var certs = new List<X509Certificate2> { signer };
        if (extraCertificates is not null)
            foreach (var c in extraCertificates)
                if (!certs.Any(x => x.Thumbprint == c.Thumbprint)) certs.Add(c);

        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())                                   // ContentInfo
        {
            w.WriteObjectIdentifier(OidSignedData);
            // The SignedData is wrapped in the [0] EXPLICIT content field of ContentInfo.
            using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true)))
            using (w.PushSequence())                               // SignedData
            {
                // Version 1 fits a SignerInfo identified by issuer and serial number with plain
                // data content.
                w.WriteInteger(1);
                using (w.PushSetOf())                              // digestAlgorithms
                    WriteAlgorithm(w, OidSha256, nullParams: true);
                // No eContent is written, which marks the signature as detached; Verify accepts
                // its absence.
                using (w.PushSequence())                           // encapContentInfo (detached)
                    w.WriteObjectIdentifier(OidData);
                // Certificates go in as [0] IMPLICIT SET OF; DER sorting means the signer does not
                // have to come first in the encoded output.
                using (w.PushSetOf(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true)))
                    foreach (var c in certs) w.WriteEncodedValue(c.RawData);
                using (w.PushSetOf())                              // signerInfos
                using (w.PushSequence())                           // SignerInfo
                {
                    w.WriteInteger(1);
                    using (w.PushSequence())                       // sid = IssuerAndSerialNumber
                    {
                        w.WriteEncodedValue(signer.IssuerName.RawData);
                        // The serial bytes are written as an unsigned integer, so a leading byte
                        // of 0x80 or higher gets a 0x00 pad: bytes 80 01 encode as INTEGER 00 80
                        // 01.
                        w.WriteIntegerUnsigned(signer.SerialNumberBytes.Span);
                    }
                    WriteAlgorithm(w, OidSha256, nullParams: true);
                    w.WriteEncodedValue(attrsTagged);            // signedAttrs [0]
                    WriteAlgorithm(w, signatureOid, nullParams);
                    w.WriteOctetString(signature);
                    // Unsigned attributes are written only when a timestamp token was obtained;
                    // otherwise the SignerInfo ends after the signature value.
                    if (timestampToken is not null)
                        // [1] unsignedAttrs carrying the RFC 3161 timestamp token.
                        using (w.PushSetOf(new Asn1Tag(TagClass.ContextSpecific, 1, isConstructed: true)))
                            WriteAttribute(w, OidTimestampToken, tw => tw.WriteEncodedValue(timestampToken));
                }
            }
        }
        return w.Encode();
    }

    /// <summary>
    /// Opens an RSA private key for signing. If GetRSAPrivateKey fails, on Windows the provider info is
    /// read via crypt32 and the key container re-opened.
    /// </summary>
    public static System.Security.Cryptography.RSA? OpenRsaKey(X509Certificate2 signer)
    {
        // For a certificate whose key is not RSA this returns null rather than throwing, and the
        // caller then tries ECDSA.
        try { return signer.GetRSAPrivateKey(); }
        catch (System.Security.Cryptography.CryptographicException cngEx)
        {
            // Only a CryptographicException leads to the fallback; any other exception propagates
            // unchanged.
            var fallback = OpenRsaViaKeyContainer(signer);
            if (fallback is not null) return fallback;
            // The original exception message and the exception itself are kept when the fallback
            // also finds no key.
            throw new PdfException("The certificate's private key could not be opened: " + cngEx.Message, cngEx);
        }
    }

    /// <summary>Windows-only: reads the CRYPT_KEY_PROV_INFO property and opens the private key container
    /// with the stored provider/container/key-spec.</summary>
    private static System.Security.Cryptography.RSA? OpenRsaViaKeyContainer(X509Certificate2 cert)
    {
        // Non-Windows platforms get null, so OpenRsaKey rethrows the first error as a
        // PdfException.
        if (!OperatingSystem.IsWindows()) return null;
        const uint CERT_KEY_PROV_INFO_PROP_ID = 2;
        const uint CRYPT_MACHINE_KEYSET = 0x20;
        uint size = 0;
        // The first call passes a null buffer only to learn the property size; a missing property
        // or a size of zero returns null.
        if (!CertGetCertificateContextProperty(cert.Handle, CERT_KEY_PROV_INFO_PROP_ID, 0, ref size) || size == 0)
            return null;
        // The buffer is freed in the finally block; both strings are copied out of it before that
        // happens.
        nint buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)size);
        try
        {
            if (!CertGetCertificateContextProperty(cert.Handle, CERT_KEY_PROV_INFO_PROP_ID, buffer, ref size))
                return null;
            // Reading the struct works only while CryptKeyProvInfo keeps the same field order as
            // the native property layout.
            var info = System.Runtime.InteropServices.Marshal.PtrToStructure<CryptKeyProvInfo>(buffer);
            string container = System.Runtime.InteropServices.Marshal.PtrToStringUni(info.ContainerName) ?? "";
            string provider = System.Runtime.InteropServices.Marshal.PtrToStringUni(info.ProvName) ?? "";
            bool machineKeySet = (info.Flags & CRYPT_MACHINE_KEYSET) != 0;
            // A provider type of zero marks a CNG key, which is opened through CngKey instead of
            // CryptoAPI.
            if (info.ProvType == 0)                         // CNG provider — open via CngKey
            {
                try
                {
                    // The machine-key flag from the stored property decides whether the machine
                    // store or the user store is searched.
                    var opts = machineKeySet ? System.Security.Cryptography.CngKeyOpenOptions.MachineKey
                                             : System.Security.Cryptography.CngKeyOpenOptions.None;
                    return new System.Security.Cryptography.RSACng(
                        System.Security.Cryptography.CngKey.Open(container, new System.Security.Cryptography.CngProvider(provider), opts));
                }
                catch { return null; }
            }
            // The stored provider type is tried first, then the listed fixed types; Distinct drops
            // a repeat when the stored type is already one of them.
            foreach (uint type in new[] { info.ProvType, 24u, 1u, 12u }.Distinct())
            {
                try
                {
                    // UseExistingKey makes construction fail rather than create a new empty key
                    // when the container is missing.
                    var csp = new System.Security.Cryptography.CspParameters((int)type, provider, container)
                    {
                        Flags = System.Security.Cryptography.CspProviderFlags.UseExistingKey
                              | (machineKeySet ? System.Security.Cryptography.CspProviderFlags.UseMachineKeyStore
                                               : System.Security.Cryptography.CspProviderFlags.NoFlags)
                    };
                    // The key number is set only for key spec values 1 or 2; any other value
                    // leaves the CspParameters default.
                    if (info.KeySpec is 1 or 2) csp.KeyNumber = (int)info.KeySpec;
                    var rsa = new System.Security.Cryptography.RSACryptoServiceProvider(csp);
                    // Reading KeySize forces the container to open, so a bad provider type throws
                    // here and the next type is tried.
                    _ = rsa.KeySize;                        // probes that the key actually opens
                    return rsa;
                }
                catch { /* try next provider type */ }
            }
            // Reached when every provider type failed.
            return null;
        }
        finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer); }
    }

    [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CertGetCertificateContextProperty(
        nint pCertContext, uint dwPropId, nint pvData, ref uint pcbData);

    /// <summary>
    /// Fields mirror the native structure in order; reordering or retyping them breaks
    /// PtrToStructure.
    /// </summary>
    private struct CryptKeyProvInfo
    {
        public nint ContainerName;
        public nint ProvName;
        public uint ProvType;
        public uint Flags;
        public uint ProvParamCount;
        public nint ProvParams;
        public uint KeySpec;
    }

    /// <summary>
    /// Writes an Attribute as SEQUENCE of OID and SET OF values; the callback writes the values
    /// inside that SET.
    /// </summary>
    private static void WriteAttribute(AsnWriter w, string oid, Action<AsnWriter> value)
    {
        using (w.PushSequence())
        {
            w.WriteObjectIdentifier(oid);
            using (w.PushSetOf()) value(w);
        }
    }

    /// <summary>
    /// Writes an AlgorithmIdentifier; the NULL parameter is added only when asked, as for digests
    /// and RSA but not for ECDSA.
    /// </summary>
    private static void WriteAlgorithm(AsnWriter w, string oid, bool nullParams)
    {
        using (w.PushSequence())
        {
            w.WriteObjectIdentifier(oid);
            if (nullParams) w.WriteNull();
        }
    }

    /// <summary>A verified CMS signature: what was signed, by whom, and whether it checks out.</summary>
    public sealed class VerifyResult
    {
        public X509Certificate2? SignerCertificate { get; init; }
        public List<X509Certificate2> Certificates { get; init; } = new();
        public DateTime? SigningTime { get; init; }
        /// <summary>
        /// Always false when the message-digest attribute does not match; also true when there are
        /// neither signed attributes nor a digest attribute.
        /// </summary>
        public bool DigestMatches { get; init; }
        /// <summary>
        /// Verify sets this true only when the cryptographic check passes and DigestMatches is also
        /// true.
        /// </summary>
        public bool SignatureValid { get; init; }
        /// <summary>
        /// Set only when parsing failed; the other fields then keep their defaults.
        /// </summary>
        public string? Error { get; init; }
        public string DigestAlgorithm { get; init; } = "";
        /// <summary>DER of the embedded RFC 3161 timestamp token, if present (unverified).</summary>
        public byte[]? TimestampToken { get; init; }
        /// <summary>The raw SignerInfo signature value.</summary>
        public byte[]? SignatureValue { get; init; }
    }

    /// <summary>Parses a detached CMS SignedData and verifies its signature over the given content.</summary>
    public static VerifyResult Verify(byte[] cms, byte[] content)
    {
        try
        {
            // Read as BER so that non-DER encodings from other producers are also accepted.
            var outer = new AsnReader(cms, AsnEncodingRules.BER);
            var contentInfo = outer.ReadSequence();
            if (contentInfo.ReadObjectIdentifier() != OidSignedData)
                return new VerifyResult { Error = "Not a CMS SignedData structure" };
            // Reads through the [0] EXPLICIT wrapper into the SignedData SEQUENCE.
            var signedData = contentInfo.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)).ReadSequence();
            signedData.ReadInteger();                                  // version
            signedData.ReadSetOf();                                    // digestAlgorithms
            var encapContent = signedData.ReadSequence();              // encapContentInfo
            encapContent.ReadObjectIdentifier();                       // eContentType (data)
            // Any embedded content is read and discarded; the caller's content argument is what
            // gets hashed.
            if (encapContent.HasData)                                  // detached signatures omit eContent
                encapContent.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)).ReadOctetString();

            var certs = new List<X509Certificate2>();
            // The certificate set is optional, so its tag is peeked before reading.
            if (signedData.HasData && signedData.PeekTag().HasSameClassAndValue(
                    new Asn1Tag(TagClass.ContextSpecific, 0, true)))
            {
                var certSet = signedData.ReadSetOf(new Asn1Tag(TagClass.ContextSpecific, 0, true));
                while (certSet.HasData)
                {
                    var raw = certSet.ReadEncodedValue();              // the certificate itself, not the [0] wrapper
                    // Entries that fail to load as X.509 certificates are skipped instead of
                    // failing the whole parse.
                    try { certs.Add(X509CertificateLoader.LoadCertificate(raw.Span)); } catch { /* skip non-X.509 cert entries */ }
                }
            }
            if (signedData.HasData && signedData.PeekTag().HasSameClassAndValue(
                    new Asn1Tag(TagClass.ContextSpecific, 1, true)))
                signedData.ReadSetOf(new Asn1Tag(TagClass.ContextSpecific, 1, true));   // crls — not needed for verification

            // Only the first SignerInfo in the set is checked; any further signers are ignored.
            var signerInfo = signedData.ReadSetOf().ReadSequence();
            signerInfo.ReadInteger();                                  // version
            byte[]? issuerRaw = null;
            // The serial stays 0 and issuerRaw null when the signer is identified by a subject key
            // identifier.
            BigInteger serial = 0;
            byte[]? ski = null;
            if (signerInfo.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0, false)))      // [0] SubjectKeyIdentifier sid
                ski = signerInfo.ReadOctetString(new Asn1Tag(TagClass.ContextSpecific, 0, false));
            else
            {
                var sid = signerInfo.ReadSequence();           // IssuerAndSerialNumber
                issuerRaw = sid.ReadEncodedValue().ToArray();
                serial = sid.ReadInteger();
            }
            // The SignerInfo digest algorithm, which selects the content hash below.
            string digestOid = signerInfo.ReadSequence().ReadObjectIdentifier();
            byte[]? signedAttrs = null, messageDigest = null;
            DateTime? signingTime = null;
            if (signerInfo.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0, true)))   // [0] signedAttrs
            {
                var raw = signerInfo.ReadEncodedValue();
                // The [0] tag is put back to the universal SET tag because the signature was made
                // over the SET OF encoding.
                signedAttrs = raw.ToArray(); signedAttrs[0] = 0x31;// re-tag to SET OF for verification
                // The untouched raw bytes, still tagged [0], are parsed for the individual
                // attributes.
                var attrReader = new AsnReader(raw, AsnEncodingRules.BER).ReadSetOf(new Asn1Tag(TagClass.ContextSpecific, 0, true));
                while (attrReader.HasData)
                {
                    var attr = attrReader.ReadSequence();
                    string oid = attr.ReadObjectIdentifier();
                    var valueSet = attr.ReadSetOf();
                    if (oid == OidMessageDigest) messageDigest = valueSet.ReadOctetString();
                    else if (oid == OidSigningTime)
                        signingTime = (valueSet.PeekTag().TagValue == (int)UniversalTagNumber.UtcTime)
                            ? valueSet.ReadUtcTime().UtcDateTime
                            : valueSet.ReadGeneralizedTime().UtcDateTime;
                }
            }
            // This second identifier is the signature algorithm, used below only to pick the
            // verification hash.
            string digestAlgOid = signerInfo.ReadSequence().ReadObjectIdentifier();
            byte[] signatureValue = signerInfo.ReadOctetString();
            byte[]? timestampToken = null;
            if (signerInfo.HasData && signerInfo.PeekTag().HasSameClassAndValue(
                    new Asn1Tag(TagClass.ContextSpecific, 1, true)))    // [1] unsignedAttrs
            {
                var unsignedAttrs = signerInfo.ReadSetOf(new Asn1Tag(TagClass.ContextSpecific, 1, true));
                while (unsignedAttrs.HasData)
                {
                    var attr = unsignedAttrs.ReadSequence();
                    string oid = attr.ReadObjectIdentifier();
                    var valueSet = attr.ReadSetOf();
                    // The token is kept as raw DER and is not itself validated.
                    if (oid == OidTimestampToken && valueSet.HasData)
                        timestampToken = valueSet.ReadEncodedValue().ToArray();
                }
            }

            // Unknown digest OIDs fall back to SHA-256, as do SHA-256 OIDs.
            var digestAlg = digestOid switch
            {
                OidSha1 => System.Security.Cryptography.HashAlgorithmName.SHA1,
                OidSha384 => System.Security.Cryptography.HashAlgorithmName.SHA384,
                OidSha512 => System.Security.Cryptography.HashAlgorithmName.SHA512,
                _ => System.Security.Cryptography.HashAlgorithmName.SHA256,
            };
            byte[] computed = digestAlg.Name switch
            {
                "SHA1" => System.Security.Cryptography.SHA1.HashData(content),
                "SHA384" => System.Security.Cryptography.SHA384.HashData(content),
                "SHA512" => System.Security.Cryptography.SHA512.HashData(content),
                _ => System.Security.Cryptography.SHA256.HashData(content),
            };
            // Without a message-digest attribute the digest counts as matching only when there are
            // no signed attributes at all, since the signature then covers the content directly.
            bool digestMatches = messageDigest is null
                ? signedAttrs is null
                : computed.AsSpan().SequenceEqual(messageDigest);

            X509Certificate2? signer = null;
            foreach (var c in certs)
            {
                // The certificate serial bytes are big-endian and compared as an unsigned number
                // against the serial read from the SignerInfo.
                if (issuerRaw is not null && c.IssuerName.RawData.AsSpan().SequenceEqual(issuerRaw)
                    && new BigInteger(c.SerialNumberBytes.Span, isUnsigned: true, isBigEndian: true) == serial)
                { signer = c; break; }
                if (ski is not null &&
                    c.Extensions.OfType<X509SubjectKeyIdentifierExtension>().Any(e => e.SubjectKeyIdentifierBytes.Span.SequenceEqual(ski)))
                { signer = c; break; }
            }
            // If no certificate matches the identifier, the first parsed certificate is used; with
            // no certificates the signature stays invalid.
            signer ??= certs.FirstOrDefault();

            bool signatureValid = false;
            if (signer is not null)
            {
                // With signed attributes the signature covers their re-tagged encoding, otherwise
                // the content itself.
                byte[] toVerify = signedAttrs ?? content;
                // The signature algorithm OID normally carries its own digest.
                var hashAlg = digestAlgOid switch
                {
                    OidSha1Rsa or OidEcdsaSha1 => System.Security.Cryptography.HashAlgorithmName.SHA1,
                    OidSha384Rsa or OidEcdsaSha384 => System.Security.Cryptography.HashAlgorithmName.SHA384,
                    OidSha512Rsa or OidEcdsaSha512 => System.Security.Cryptography.HashAlgorithmName.SHA512,
                    OidSha256Rsa or OidEcdsaSha256 => System.Security.Cryptography.HashAlgorithmName.SHA256,
                    _ => digestAlg,
                };
                using var rsa = signer.GetRSAPublicKey();
                // RSA is tried first with PKCS#1 v1.5 padding; ECDSA is tried only when the
                // certificate has no RSA public key.
                if (rsa is not null)
                    signatureValid = rsa.VerifyData(toVerify, signatureValue, hashAlg,
                        System.Security.Cryptography.RSASignaturePadding.Pkcs1);
                else
                {
                    using var ec = signer.GetECDsaPublicKey();
                    if (ec is not null)
                        signatureValid = ec.VerifyData(toVerify, signatureValue, hashAlg,
                            System.Security.Cryptography.DSASignatureFormat.Rfc3279DerSequence);
                }
            }
            return new VerifyResult
            {
                SignerCertificate = signer, Certificates = certs, SigningTime = signingTime,
                DigestMatches = digestMatches, SignatureValid = signatureValid && digestMatches,
                DigestAlgorithm = digestAlg.Name ?? "SHA256", TimestampToken = timestampToken,
                SignatureValue = signatureValue,
            };
        }
        catch (Exception ex)
        {
            // Any exception during parsing or verification is turned into an Error result instead
            // of being thrown.
            return new VerifyResult { Error = "Signature could not be parsed: " + ex.Message };
        }
    }
}
