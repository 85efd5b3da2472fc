using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Forms;
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Signing;

/// <summary>The result of checking one signature.</summary>
public sealed class SignatureInfo
{
    public required string FieldName { get; init; }
    public string? SignerName { get; init; }
    public string? SubjectName { get; init; }
    public string? IssuerName { get; init; }
    public DateTime? SigningTime { get; init; }
    public string? Reason { get; init; }
    public string? Location { get; init; }
    public string? SubFilter { get; init; }

    public required SignatureStatus Status { get; init; }
    /// <summary>
    /// These three checks are reported separately; Status combines them.
    /// </summary>
    public bool DigestMatches { get; init; }
    public bool SignatureValid { get; init; }
    public bool ChainTrusted { get; init; }
    public string? ChainStatus { get; init; }
    /// <summary>The ByteRange covers the whole file up to the signature.</summary>
    public bool CoversWholeDocument { get; init; }
    /// <summary>DocMDP permission: 1–3, 0 if unknown.</summary>
    public int CertifyPermission { get; init; }
    public string? Error { get; init; }

    /// <summary>
    /// A non-null value marks a timestamp token as present; HasTimestamp depends on it.
    /// </summary>
    public DateTime? TimestampTime { get; init; }
    public string? TimestampAuthority { get; init; }
    public bool TimestampValid { get; init; }
    /// <summary>The signature carries a timestamp token, whether or not it could be checked (see <see cref="TimestampValid"/>).</summary>
    public bool HasTimestamp => TimestampTime != null;

    /// <summary>Where the widget sits, in page space.</summary>
    public PdfRectangle? Rect { get; init; }
    /// <summary>Zero-based page the widget is on; -1 if unknown.</summary>
    public int PageIndex { get; init; } = -1;
    public X509Certificate2? Certificate { get; init; }
    /// <summary>
    /// Everything after the signature added only validation material.
    /// Such bytes are not document changes.
    /// </summary>
    public bool LaterRevisionIsValidationDataOnly { get; init; }

    /// <summary>
    /// Empty when no document change follows the signature.
    /// </summary>
    private string Changed => CoversWholeDocument || LaterRevisionIsValidationDataOnly
        ? "" : "document changed after signing";

    /// <summary>
    /// Valid and ValidUntrusted append a note on later changes. Invalid tells a digest mismatch
    /// apart from a signature that fails to verify. Any other status reads as unsupported.
    /// </summary>
    public string Summary => Status switch
    {
        SignatureStatus.Valid          => "Valid" + (Changed.Length == 0 ? (LaterRevisionIsValidationDataOnly ? " (validation data added afterwards)" : "") : " (" + Changed + ")"),
        SignatureStatus.ValidUntrusted => "Signature intact, certificate not trusted" + (Changed.Length == 0 ? (LaterRevisionIsValidationDataOnly ? "; validation data added afterwards" : "") : "; " + Changed),
        SignatureStatus.Invalid        => "INVALID: " + (DigestMatches ? "signature does not verify" : "document was modified after signing"),
        _                              => "Unsupported signature type" + (Error == null ? "" : ": " + Error),
    };
}
