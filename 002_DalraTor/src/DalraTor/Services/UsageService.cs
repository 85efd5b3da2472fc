using System.Net.Http.Json;

namespace DalraTor.Services;

/// <summary>
/// Installed/active counter: a device id, app version, channel, architecture and OS version once
/// a day. Never document contents, file names or paths.
/// </summary>
/// <remarks>
/// Sending is governed by <see cref="Settings.SendUsageData"/>. Failure and unreachability are
/// only logged and never block anything.
/// </remarks>
public static class UsageService
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Ping once per day while the app is used; once more on an intentional uninstall.</summary>
    public static async Task ReportAsync(bool uninstalling = false)
    {
        var settings = Settings.Current;
        // The opt-out is checked first, so nothing is sent when it is off.
        if (!settings.SendUsageData) return;
        // With a 20-hour gap, a launch at 9:00 and another at 8:00 the next day both send.
        if (!uninstalling && DateTime.UtcNow - settings.LastUsagePingUtc < TimeSpan.FromHours(20)) return;

        try
        {
            var licenseInfo = LicenseService.Current;
            var body = new
            {
                device = Garrobex.Licensing.DeviceId.Current,
                version = App.Version,
                arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(),
                channel = UpdateService.Channel,
                os = Environment.OSVersion.Version.ToString(),
                licensed = licenseInfo.Status is Garrobex.Licensing.LicenseStatus.Licensed or Garrobex.Licensing.LicenseStatus.Grace,
                license = licenseInfo.Payload?.LicenseId ?? "",
                uninstalled = uninstalling,
            };
            // Only device id, version, architecture, channel, OS version and licence state and id
            // are sent.
            using var response = await Http.PostAsJsonAsync($"{LicenseKeys.ApiBase}/ping", body);
            // Only a successful daily ping advances the timestamp, so a failed ping is retried on
            // the next call. The uninstall ping leaves it alone.
            if (response.IsSuccessStatusCode && !uninstalling)
            {
                settings.LastUsagePingUtc = DateTime.UtcNow;
                Settings.Save();
            }
        }
        catch (Exception ex) { Log.Warn($"Usage report failed: {ex.Message}"); }
    }
}
