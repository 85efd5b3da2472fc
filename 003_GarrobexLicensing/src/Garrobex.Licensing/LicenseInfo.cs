namespace Garrobex.Licensing;

/// <summary>
/// The verdict the application acts on. <c>Grace</c> is not a denial: the token has expired, but it is
/// still inside its offline grace window, so the software keeps working and asks for a connection.
/// </summary>
public enum LicenseStatus
{
    Bypassed,
    Licensed,
    Grace,
    Expired,
    Unlicensed,
    DeviceMismatch,
    Invalid,
}

/// <summary>
/// The result of evaluating a licence token against this device and the present moment.
/// A snapshot, not a live view: the manager publishes a new one whenever the held token is re-evaluated.
/// </summary>
public sealed class LicenseInfo
{
    /// <summary>
    /// Payload can be set under non-passing statuses too (Invalid carries an unverified peek), so
    /// check Status before trusting Payload.
    /// </summary>
    public required LicenseStatus Status { get; init; }
    public LicensePayload? Payload { get; init; }
    public string? Message { get; init; }

    /// <summary>
    /// True for the statuses under which paid work may run: bypassed, licensed and in grace.
    /// </summary>
    public bool AllowsEditing => Status is LicenseStatus.Bypassed or LicenseStatus.Licensed or LicenseStatus.Grace;

    /// <summary>
    /// Bypassed grants every name, and Licensed and Grace grant only names in the signed payload.
    /// Every other status grants nothing, even with a payload attached, as for DeviceMismatch.
    /// Names match exactly and case-sensitively.
    /// </summary>
    public bool HasFeature(string feature) => Status switch
    {
        LicenseStatus.Bypassed => true,
        LicenseStatus.Licensed or LicenseStatus.Grace => Payload?.Features.Contains(feature) ?? false,
        _ => false,
    };
}
