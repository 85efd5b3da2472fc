/*
 * Holds init-only settings for signing a document. Only Certificate must be set in the object
 * initializer; the other settings may be left out and keep their default of null or zero.
 */
using System.Security.Cryptography.X509Certificates;

namespace Garrobex.Pdf.Signing;

/// <summary>
/// Opcije potpisivanja dokumenta.
/// </summary>
public sealed class SignOptions
{
    public required X509Certificate2 Certificate { get; init; }
    /// <summary>
    /// If null, only the signing certificate is available for the chain.
    /// </summary>
    public IEnumerable<X509Certificate2>? Chain { get; init; }
    public string? Reason { get; init; }
    public string? Location { get; init; }
    public string? ContactInfo { get; init; }
    public string? FieldName { get; init; }
    public int PageIndex { get; init; }
    public PdfRectangle? Rect { get; init; }
    /// <summary>
    /// The default is zero when it is not set.
    /// </summary>
    public int CertifyPermission { get; init; }
    public DateTime? SigningTime { get; init; }
    public string? AppearanceText { get; init; }
    public TimestampOptions? Timestamp { get; init; }

    /// <summary>
    /// Rezervisani prostor za PKCS#7 blob. Podrazumevano 12 KiB.
    /// </summary>
    public int ReserveBytes { get; init; } = 12 * 1024;
}
