using System;
using System.Collections.Generic;
using System.Linq;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Forms;
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Parsing;

namespace Garrobex.Pdf.Signing;

/// <summary>
/// Verifies the signatures in a document: the cryptographic integrity of each one,
/// whether its certificate chains to a trusted root, and whether anything written
/// after it is no more than validation data.
/// </summary>
public static class SignatureVerifier
{
    /// <summary>
    /// Checks every signature in a document.
    /// A signature that cannot be checked is reported with a status such as
    /// <see cref="SignatureStatus.Unsupported"/> rather than aborting the whole check.
    /// </summary>
    public static List<SignatureInfo> Verify(PdfDocument doc)
    {
        // Every signature field yields at most one entry here, and fields without a signature
        // value yield none.
        var result = new List<SignatureInfo>();

        AcroForm form;
        try
        {
            form = AcroForm.Load(doc);
        }
        catch
        {
            // A form that cannot be loaded gives an empty list, the same result as a document with
            // no signatures.
            return result;
        }

        var file = doc.FileBytes;

        foreach (var field in form.Fields.Where(f => f.Type == FieldType.Signature))
        {
            // A field with no /V dictionary carries no signature value and is left out of the
            // result entirely.
            if (field.Dictionary.Get("V") is not PdfDictionary v)
                continue;

            // Everything recorded in the signature itself is data, not a claim: the
            // signer types these, and nothing requires them to be accurate.
            // They are shown, not trusted.
            var widget = field.Widgets.FirstOrDefault();
            var sub    = v.GetNameValue("SubFilter") ?? "";
            var reason   = v.GetText("Reason");
            var location = v.GetText("Location");
            var name     = v.GetText("Name");
            var mDate    = ParsePdfDate(v.GetText("M"));

            // The DocMDP permission level declared on this signature (0 if it certifies nothing).
            int perm = 0;
            // If several references declare DocMDP, the last one's P is the one kept.
            var refArray = v.GetArray("Reference");
            if (refArray is not null)
                for (int i = 0; i < refArray.Count; i++)
                    if (refArray.GetDictionary(i) is { } entry && entry.GetNameValue("TransformMethod") == "DocMDP")
                        perm = entry.GetDictionary("TransformParams")?.GetInt("P", 0) ?? 0;

            // Filled in later, once the signature bytes have been read.
            TimestampInfo? stamp = null;
            // These are assigned before the first MakeInfo call because the local function reads
            // them, and C# requires a captured local to be definitely assigned at every call.
            bool stampValid = false;
            bool ltvOnly    = false;

            // Any other SubFilter, or none, is reported as Unsupported rather than guessed at.
            if (sub is not ("adbe.pkcs7.detached" or "ETSI.CAdES.detached"))
            {
                result.Add(MakeInfo(SignatureStatus.Unsupported, null, false, false, null,
                    sub.Length > 0 ? sub : "missing SubFilter"));
                continue;
            }

            var byteRange = v.GetArray("ByteRange");
            if (byteRange is not { Count: >= 4 } || v.Get("Contents") is not PdfString contents)
            {
                result.Add(MakeInfo(SignatureStatus.Invalid, null, false, false, null,
                    "missing ByteRange or Contents"));
                continue;
            }

            // /ByteRange [a b c d]: bytes [a, a+b) and [c, c+d) are what was signed.
            var br = new long[4];
            for (int i = 0; i < 4; i++)
                br[i] = (long)byteRange.GetNumber(i, 0);

            // The ranges must be in order, must not overlap, and must end inside the file. For
            // example, [0 840 960 1200] in a 2160-byte file is accepted, and the gap from 840 to
            // 960 holds /Contents.
            if (br[0] < 0 || br[1] < 0 || br[3] < 0 || br[2] < br[0] + br[1] || br[2] + br[3] > file.Length)
            {
                result.Add(MakeInfo(SignatureStatus.Invalid, null, false, false, null,
                    "ByteRange outside the file"));
                continue;
            }

            var signed = new byte[br[1] + br[3]];
            // The offsets are cast to int, so spans are limited to int range.
            file.Span.Slice((int)br[0], (int)br[1]).CopyTo(signed);
            file.Span.Slice((int)br[2], (int)br[3]).CopyTo(signed.AsSpan((int)br[1]));

            // Up to 4 bytes past the second range still count as the whole file. With the example
            // above, any length up to 2164 passes.
            bool coversWhole = br[0] == 0 && br[2] + br[3] >= file.Length - 4;

            // How far the signed file extends. Bytes after the signed range are allowed:
            // later signatures and validation data are appended there. Knowing where the
            // signed region ends is what lets whatever was added afterwards be examined.
            long signedEnd = br[2] + br[3];
            // When the signature covers the whole file, nothing was appended, and this stays
            // false.
            if (!coversWhole)
                ltvOnly = IsValidationDataOnly(doc, file, signedEnd);

            // /Contents is a zero-padded placeholder, so the trailing padding is removed before
            // the CMS data is parsed.
            var r = CmsSignature.Verify(TrimZeros(contents.Bytes), signed);
            if (r.Error is not null)
            {
                // On a CMS error neither the timestamp nor the chain is examined.
                result.Add(MakeInfo(SignatureStatus.Invalid, r, coversWhole, false, null,
                    r.Error));
                continue;
            }

            // The timestamp must cover this signature's own value, its own signature
            // must hold, and its authority must chain to a trusted root; otherwise it
            // says nothing about this signature.
            if (r.TimestampToken is not null && r.SignatureValue is not null)
            {
                stamp = TimestampClient.Read(r.TimestampToken);
                if (stamp is not null)
                {
                    // This checks the token's own signature over its content; Covers checks that
                    // the token was applied to this signature value.
                    var tsResult = CmsSignature.Verify(r.TimestampToken, stamp.SignedContent);
                    stampValid = stamp.Covers(r.SignatureValue)
                              && tsResult.SignatureValid
                              && IsTimestampAuthorityTrusted(tsResult, stamp.GenTime);
                }
            }

            bool chainTrusted = false;
            string? chainStatus = null;
            if (r.SignerCertificate is not null)
            {
                try
                {
                    using var chain = new System.Security.Cryptography.X509Certificates.X509Chain();
                    // Revocation is not consulted, so trust depends only on whether a chain can be
                    // built at the chosen time.
                    chain.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
                    // Certificates embedded in the signature serve as intermediates; the signer is
                    // left out because it is the leaf passed to Build.
                    foreach (var cert in r.Certificates)
                        if (cert.Thumbprint != r.SignerCertificate.Thumbprint)
                            chain.ChainPolicy.ExtraStore.Add(cert);

                    // A certificate that has expired now may have been valid when the
                    // signature was timestamped.
                    if (stampValid && stamp is not null)
                        chain.ChainPolicy.VerificationTime = stamp.GenTime;
                    else
                        chain.ChainPolicy.VerificationTime = DateTime.Now;

                    chainTrusted = chain.Build(r.SignerCertificate);
                    chainStatus = chainTrusted ? "Trusted"
                        : string.Join("; ", chain.ChainStatus.Select(s => s.StatusInformation.Trim()).Distinct());
                }
                catch (Exception ex)
                {
                    // A chain failure is recorded as status text; the signature itself can still
                    // be reported as ValidUntrusted.
                    chainStatus = ex.Message;
                }
            }

            // Neither the timestamp result nor coverage of the whole document affects this status.
            var status = !r.SignatureValid ? SignatureStatus.Invalid
                : chainTrusted ? SignatureStatus.Valid
                : SignatureStatus.ValidUntrusted;

            result.Add(MakeInfo(status, r, coversWhole, chainTrusted, chainStatus));

            SignatureInfo MakeInfo(SignatureStatus status, CmsSignature.VerifyResult? v = null,
                bool covers = false, bool trusted = false, string? chainStatus = null, string? error = null)

                => new()
                {
                    FieldName    = field.FullName,
                    SignerName   = name ?? v?.SignerCertificate?.GetNameInfo(
                                      System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false),
                    SubjectName  = v?.SignerCertificate?.Subject,
                    IssuerName   = v?.SignerCertificate?.Issuer,
                    SigningTime  = v?.SigningTime?.ToLocalTime() ?? mDate,
                    Reason       = reason,
                    Location     = location,
                    SubFilter    = sub,
                    Status       = status,
                    DigestMatches       = v?.DigestMatches ?? false,
                    SignatureValid      = v?.SignatureValid ?? false,
                    ChainTrusted        = trusted,
                    ChainStatus         = chainStatus,
                    Error               = error ?? v?.Error,
                    CoversWholeDocument = covers,
                    CertifyPermission   = perm,
                    PageIndex    = widget?.PageIndex ?? -1,
                    Rect         = widget?.Rect,
                    Certificate  = v?.SignerCertificate,

                    TimestampTime       = stamp?.GenTime.ToLocalTime(),
                    TimestampAuthority  = stamp?.AuthorityName,
                    TimestampValid      = stampValid,

                    // Not itself a signature anomaly: later validation data is entirely normal.
                    LaterRevisionIsValidationDataOnly = ltvOnly,
                };
        }

        return result;
    }

    /// <summary>
    /// Whether everything written after <paramref name="signedEnd"/> is validation data
    /// (the DSS with its certificates, CRLs and OCSP responses) and leaves the page tree
    /// as it was signed. A later revision with nothing but these is normal: it is what
    /// long-term validation adds to an already signed file.
    /// </summary>
    private static bool IsValidationDataOnly(PdfDocument doc, ReadOnlyMemory<byte> file, long signedEnd)
    {
        try
        {
            // Without a DSS, nothing appended can be validation data.
            var dss = doc.Catalog.GetDictionary("DSS");
            if (dss is null)
                return false;

            var allowed = new HashSet<int>();

            // Only indirect objects have numbers; direct objects are covered by the object that
            // holds them.
            void Allow(PdfObject? raw)
            {
                if (raw is PdfReference reference)
                    allowed.Add(reference.Number);
            }

            Allow(doc.Catalog.GetRaw("DSS"));
            Allow(doc.Catalog.GetRaw("Extensions"));
            foreach (var key in new[] { "Certs", "CRLs", "OCSPs" })
            {
                Allow(dss.GetRaw(key));
                var items = dss.GetArray(key);
                if (items is not null)
                    for (int i = 0; i < items.Count; i++)
                        Allow(items[i]);
            }

            var vri = dss.GetDictionary("VRI");
            if (vri is not null)
            {
                foreach (var key in vri.Keys)
                {
                    Allow(vri.GetRaw(key));
                    var entry = vri.GetDictionary(key.Value);
                    if (entry is null)
                        continue;
                    foreach (var itemKey in new[] { "Cert", "CRL", "OCSP" })
                    {
                        Allow(entry.GetRaw(itemKey));
                        var items = entry.GetArray(itemKey);
                        if (items is not null)
                            for (int i = 0; i < items.Count; i++)
                                Allow(items[i]);
                    }
                }
            }

            // Adding a DSS rewrites the catalog, so the catalog's own object number must be
            // allowed too.
            int root = (doc.Trailer.GetRaw(PdfName.Root) as PdfReference)?.Number ?? -1;
            if (root >= 0)
                allowed.Add(root);

            foreach (var (number, xref) in doc.Xref.Entries)
            {
                // A compressed object has no offset of its own and is judged by where its object
                // stream lies. If that stream has no entry, the object is not checked.
                if (xref.Type == XrefEntryType.Compressed)
                {
                    if (doc.Xref.TryGet(xref.StreamNumber, out var container)
                        && container.Offset >= signedEnd && !allowed.Contains(number))
                        return false;
                    continue;
                }
                // A cross-reference stream of a later update is bookkeeping, not content.
                if (xref.Type == XrefEntryType.Normal && xref.Offset >= signedEnd && !allowed.Contains(number)
                    && !doc.Xref.SectionOffsets.Contains(xref.Offset))
                    return false;
            }

            // The signed prefix is reparsed so that the page tree as signed can be compared with
            // the current one.
            var signedDoc = PdfDocument.Load(file.Span.Slice(0, (int)signedEnd).ToArray(), null);
            var pages = doc.Catalog.GetRaw(PdfName.Pages) as PdfReference;
            var signedPages = signedDoc.Catalog.GetRaw(PdfName.Pages) as PdfReference;
            // Only the page-tree object number and the page count are compared, not the page
            // contents.
            if (pages is null || signedPages is null || pages.Number != signedPages.Number)
                return false;

            return doc.PageCount == signedDoc.PageCount;
        }
        catch
        {
            // Any parse failure counts as not validation data only.
            return false;
        }
    }

    /// <summary>
    /// Whether the certificate that signed a timestamp token chains to a trusted root
    /// and is meant for timestamping, as of the time the token states.
    /// </summary>
    private static bool IsTimestampAuthorityTrusted(CmsSignature.VerifyResult ts, DateTime time)
    {
        if (ts.SignerCertificate is null)
            return false;
        try
        {
            using var chain = new System.Security.Cryptography.X509Certificates.X509Chain();
            chain.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
            // This OID is the timestamping extended key usage, so the TSA certificate must carry
            // it.
            chain.ChainPolicy.ApplicationPolicy.Add(new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.8"));
            foreach (var cert in ts.Certificates)
                if (cert.Thumbprint != ts.SignerCertificate.Thumbprint)
                    chain.ChainPolicy.ExtraStore.Add(cert);
            chain.ChainPolicy.VerificationTime = time;
            return chain.Build(ts.SignerCertificate);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Removes the zero padding an embedding writer adds — a signature is only known
    /// after the file is complete, so the <c>/Contents</c> placeholder is larger than it.
    /// </summary>
    internal static byte[] TrimZeros(byte[] b)
    {
        // This reads a DER header. A second byte of 0x80 marks indefinite length, which is not
        // handled here, so the zero-stripping path is used instead.
        if (b.Length >= 2 && b[1] != 0x80)
        {
            // n is the number of length bytes in long form, and 0 in short form. For example, 30
            // 82 05 A0 gives n = 2 and len = 0x05A0 = 1440, so total = 1444.
            int n = b[1] < 0x80 ? 0 : b[1] & 0x7F;
            long len = n == 0 ? b[1] : 0;
            // More than 4 length bytes, a truncated header or a length past the buffer falls back
            // to stripping trailing zeros.
            if (n <= 4 && b.Length >= 2 + n)
            {
                for (int i = 0; i < n; i++)
                    len = (len << 8) | b[2 + i];
                long total = 2 + n + len;
                if (total <= b.Length)
                    return total == b.Length ? b : b.AsSpan(0, (int)total).ToArray();
            }
        }
        int end = b.Length;
        while (end > 0 && b[end - 1] == 0)
            end--;
        // The same array is returned when nothing is trimmed.
        return end == b.Length ? b : b.AsSpan(0, end).ToArray();
    }

    /// <summary>
    /// Parses a PDF date string (<c>D:YYYYMMDDHHmmSSOHH'mm'</c>) into local time.
    /// Returns null if the string is absent or unrecognised — the digest, not this
    /// field, is what a signature is actually about.
    /// </summary>
    public static DateTime? ParsePdfDate(string? s)
    {
        if (string.IsNullOrEmpty(s))
            return null;
        if (s.StartsWith("D:"))
            s = s[2..];

        try
        {
            // Everything after the year is optional. For example, "2024" alone gives January 1 at
            // midnight.
            int year  = int.Parse(s.Substring(0, 4));
            int month = s.Length >= 6 ? int.Parse(s.Substring(4, 2)) : 1;
            int day   = s.Length >= 8 ? int.Parse(s.Substring(6, 2)) : 1;
            int hour  = s.Length >= 10 ? int.Parse(s.Substring(8, 2)) : 0;
            int min   = s.Length >= 12 ? int.Parse(s.Substring(10, 2)) : 0;
            int sec   = s.Length >= 14 ? int.Parse(s.Substring(12, 2)) : 0;

            var local = new DateTime(year, month, day, hour, min, sec, DateTimeKind.Unspecified);
            if (s.Length >= 15)
            {
                char tz = s[14];
                if (tz == '+' || tz == '-' || tz == 'Z')
                {
                    if (tz == 'Z')
                        return DateTime.SpecifyKind(local, DateTimeKind.Utc).ToLocalTime();
                    int oh = s.Length >= 17 ? int.Parse(s.Substring(15, 2)) : 0;
                    // Offsets have the form +HH'mm', so minutes sit at 18–19 after the apostrophe.
                    // For example, "+05'30" gives 5:30.
                    int om = s.Length >= 20 ? int.Parse(s.Substring(18, 2)) : 0;
                    var offset = new TimeSpan(oh, om, 0);
                    if (tz == '-')
                        offset = -offset;
                    return new DateTimeOffset(local, offset).LocalDateTime;
                }
            }
            // With no zone, the value is returned with Kind Unspecified and is not converted.
            return local;
        }
        catch
        {
            // Any malformed field, including an out-of-range date, gives null.
            return null;
        }
    }
}
