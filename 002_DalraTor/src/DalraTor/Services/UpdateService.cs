using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Garrobex.Deployment;

namespace DalraTor.Services;

/// <summary>
/// Checks for a newer version and installs it as an elevated MSI.
/// </summary>
/// <remarks>
/// Offline-safe throughout: a failed check is only logged, never shown as an error. The download
/// is Authenticode-checked before msiexec is ever involved, because the file runs elevated.
/// </remarks>
public static class UpdateService
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Honours <see cref="Settings.DevLicenseBypass"/> in debug builds only.</summary>
    static bool AllowUnsignedUpdates =>
#if DEBUG
        Settings.Current.DevLicenseBypass;
#else
        false;
#endif

    public sealed record AvailableUpdate(string Version, string Notes, UpdatePackage Package);
    public static AvailableUpdate? Available { get; private set; }
    public static event Action<AvailableUpdate>? UpdateFound;

    public static string Channel => !string.IsNullOrWhiteSpace(Settings.Current.UpdateChannel) ? Settings.Current.UpdateChannel : "stable";

    /// <summary>At most once per interval (20 hours unless given), and never blocking the UI thread.</summary>
    public static async Task<AvailableUpdate?> CheckAsync(bool force = false, TimeSpan? minInterval = null)
    {
        var settings = Settings.Current;
        if (!force && DateTime.UtcNow - settings.LastUpdateCheckUtc < (minInterval ?? TimeSpan.FromHours(20))) return Available;
        settings.LastUpdateCheckUtc = DateTime.UtcNow;
        Settings.Save();

        try
        {
            Http.DefaultRequestHeaders.UserAgent.Clear();
            Http.DefaultRequestHeaders.UserAgent.ParseAdd($"DalraTor/{App.Version}");
            var manifest = await UpdateChecker.FetchAsync(Http, $"{LicenseKeys.UpdateManifestBase}/{Channel}.json");
            if (manifest is null)
            {
                Log.Info($"Update check: manifest for {Channel} unavailable");
                return null;
            }
            var pkg = manifest.ForCurrentArchitecture();
            if (pkg is null || !UpdateChecker.IsNewer(manifest.Version, App.Version))
            {
                Log.Info($"Update check: up to date ({App.Version}, manifest {manifest.Version})");
                Available = null;
                return null;
            }
            Available = new AvailableUpdate(manifest.Version, manifest.Notes, pkg);
            Log.Info($"Update available: {manifest.Version}");
            UpdateFound?.Invoke(Available);
            return Available;
        }
        catch (Exception ex) { Log.Warn($"Update check failed: {ex.Message}"); return null; }
    }

    /// <summary>
    /// Told to the user when an install does not happen now: the background updater will try
    /// again on its own.
    /// </summary>
    public const string FinishesInBackground =
        "Nothing more is needed from you: DalraTor keeps trying in the background " +
        "and installs the update by itself the next time it is closed.";

    /// <summary>
    /// Downloads, verifies, and starts the elevated MSI install. Returns null on a started install,
    /// otherwise a reason to show the user.
    /// </summary>
    public static async Task<string?> InstallAsync(AvailableUpdate update, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default)
    {
        var dir = Path.Combine(Log.AppDataDir, "updates");
        var file = Path.Combine(dir, $"DalraTor-{update.Version}.msi");
        try
        {
            if (!File.Exists(file) || !UpdateChecker.Sha256File(file).Equals(update.Package.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // A resumable download with a client of its own: the shared one has a 30-second
                // ceiling that a large transfer would outlive.
                using var download = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
                download.DefaultRequestHeaders.UserAgent.ParseAdd($"DalraTor/{App.Version}");
                await ResumableDownload.RunAsync(download, update.Package, file, progress, ct);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Not surfaced as an error: the background updater tries again on its own cadence.
            Log.Warn($"Update download did not finish: {ex.Message}");
            return "The download could not finish over this connection. " + FinishesInBackground;
        }

        try
        {
            var signedBy = Authenticode.Verify(file, LicenseKeys.Publisher);
            if (signedBy is not null && !AllowUnsignedUpdates)
                return $"The downloaded update is not correctly signed and was not installed. {signedBy}";
            if (signedBy is not null) Log.Warn($"Dev build: installing an update that failed the signature check: {signedBy}");

            var channel = (Settings.Current.UpdateChannel ?? "").Replace("\"", "");
            var psi = new ProcessStartInfo("msiexec.exe", $"/i \"{file}\" /qb /norestart UPDATECHANNEL=\"{channel}\"")
            { UseShellExecute = true, Verb = "runas" };
            Process.Start(psi);
            return null; // the installer owns the rest
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) // ERROR_CANCELLED: the elevation prompt was declined
        {
            Log.Info("Update: the administrator prompt was declined; leaving it to the background updater.");
            return "Installing now needs an administrator's approval. " + FinishesInBackground;
        }
        catch (Exception ex) { Log.Error($"Update install failed: {ex}"); return ex.Message; }
    }
}
