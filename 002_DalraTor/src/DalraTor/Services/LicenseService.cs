/*
 * Builds one LicenseManager on first access to Manager, giving it the app data folder, public key,
 * API base and a bypass check that is true only on a developer machine with DevLicenseBypass set.
 * Its change events are logged and passed on through the static Changed event. Current and
 * AllowsEditing read through Manager, so touching either creates it. RefreshInBackgroundAsync asks
 * for a refresh, forced when the token names no subject, and StatusText turns a LicenseInfo into a
 * line of UI text.
 */
using Garrobex.Licensing;

namespace DalraTor.Services;

/// <summary>Thin wrapper over <see cref="LicenseManager"/> with the app's own storage, endpoint and
/// developer bypass.</summary>
public static class LicenseService
{
    /// <summary>Raised whenever the licence state changes.</summary>
    public static event Action<LicenseInfo>? Changed;

    private static LicenseManager? _manager;
    public static LicenseManager Manager
    {
        get
        {
            if (_manager is not null) return _manager;
            _manager = new LicenseManager(
                Log.AppDataDir,
                LicenseKeys.PublicKeyBase64,
                () => App.IsDeveloperMachine && Settings.Current.DevLicenseBypass,
                LicenseKeys.ApiBase,
                null, null, null);
            // The handler is attached once, when the manager is created, so every later change is
            // logged before Changed subscribers see it.
            _manager.Changed += info =>
            {
                Log.Info($"License state: {info.Status} {info.Message}");
                Changed?.Invoke(info);
            };
            Log.Info($"License state at start: {_manager.Current.Status} (device {_manager.DeviceId})");
            return _manager;
        }
    }

    /// <summary>Every caller asks or is told via <see cref="Changed"/>.</summary>
    public static LicenseInfo Current => Manager.Current;
    public static bool AllowsEditing => Current.AllowsEditing;

    /// <summary>Refresh on launch and from background tasks.</summary>
    public static async Task RefreshInBackgroundAsync()
    {
        // Any failure, including building the manager, is only logged, so a launch or background
        // task never fails here.
        try
        {
            // A token whose payload names nobody is refreshed now rather than when it is due.
            bool legacy = Manager.Token is not null
                && string.IsNullOrWhiteSpace(Current.Payload?.Subject);
            if (legacy) Log.Info("License token names nobody; refreshing it now");

            // For example, a token whose Subject is blank or whitespace gives legacy = true; with
            // no token at all, legacy stays false.
            await Manager.RefreshIfDueAsync(App.Version, legacy);
        }
        catch (Exception ex) { Log.Warn("License refresh failed: " + ex.Message); }
    }

    /// <summary>
    /// For example, Licensed with a blank Subject, Plan "Pro" and no end date reads "Signed in
    /// (Pro).".
    /// </summary>
    public static string StatusText(LicenseInfo info) => info.Status switch
    {
        LicenseStatus.Bypassed => "Development build: licensing is not enforced.",
        LicenseStatus.Licensed => $"{(string.IsNullOrWhiteSpace(info.Payload?.Subject) ? "Signed in" : "Signed in as " + info.Payload!.Subject)} ({info.Payload?.Plan}){(info.Payload?.SubscriptionEndUtc is { } e ? $", subscription until {e.ToLocalTime():yyyy-MM-dd}" : "")}.",
        LicenseStatus.Grace => info.Message ?? "Licence renewal pending.",
        LicenseStatus.Expired => info.Message ?? "Licence expired.",
        LicenseStatus.Unlicensed => "Not signed in: this copy can view, search and print. Editing, comments, forms, OCR, redaction and signing need a licence.",
        LicenseStatus.DeviceMismatch => info.Message ?? "This licence was issued for another device. Sign in again here.",
        _ => info.Message ?? "Licence invalid.",
    };

}
