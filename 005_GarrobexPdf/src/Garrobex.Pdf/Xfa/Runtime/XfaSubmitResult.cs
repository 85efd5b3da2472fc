namespace Garrobex.Pdf.Xfa.Runtime;

/// <summary>
/// The host's verdict on an <see cref="XfaSubmitRequest"/>: <see cref="Sent"/>=false
/// means the submit was declined or failed.
/// </summary>
public sealed record XfaSubmitResult(bool Sent, string? Response = null, string? Error = null)
{
    /// <summary>
    /// Shared instance. Record equality makes any new(false) with null texts equal to it.
    /// </summary>
    public static readonly XfaSubmitResult Declined = new(false, null, null);
}
