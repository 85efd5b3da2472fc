using System.Net.Http;
using Garrobex.Deployment;
using DalraTor;

namespace DalraTor.Services;

/// <summary>Captures unhandled crashes and sends them later.
/// Each one is written to disk as a small report and sent the next time there is a
/// connection.</summary>
public static class CrashReporter
{
    private static string Folder => Path.Combine(Log.AppDataDir, "crashes");

    /// <summary>Hook the unhandled-exception handlers. Call once, first thing, before WinUI starts.</summary>
    public static void Install()
    {
        // ExceptionObject may not be an Exception; the cast then yields null, and Record ignores
        // null.
        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            Record(e.ExceptionObject as Exception, e.IsTerminating ? "unhandled, terminating" : "unhandled");
        TaskScheduler.UnobservedTaskException += (s, e) =>
        {
            Record(e.Exception, "unobserved task");
            // Marking the exception observed stops the runtime from escalating it once it has been
            // recorded.
            e.SetObserved();
        };
    }

    /// <summary>What the app was doing when something went wrong, such as "print sheet".</summary>
    private static volatile string _context = "";
    /// <summary>
    /// Volatile because any thread may set it and a crash handler on another thread reads it; the
    /// last write wins, and an empty string means no context.
    /// </summary>
    public static void Context(string what) { _context = what; }

    /// <summary>Record an exception we caught ourselves. Never throws: this runs inside handlers.</summary>
    public static void Record(Exception? ex, string how)
    {
        if (ex is null) return;
        try
        {
            // For example, context "print sheet" and how "unhandled" give "print sheet
            // (unhandled)".
            string where = string.IsNullOrEmpty(_context) ? how : $"{_context} ({how})";
            var report = CrashStore.Build(ex, where, SafeDeviceId(), App.Version,
                System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(),
                Settings.Current.UpdateChannel ?? "stable", Environment.OSVersion.VersionString);
            CrashStore.Write(Folder, report);
            Log.Error($"Crash recorded ({how}): {report.kind}: {report.message}");
        }
        catch { }
    }

    /// <summary>
    /// One shared client for every send; each request gives up after 15 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Send whatever is on disk. Quiet and best-effort: a failed send leaves the report
    /// where it is.</summary>
    public static async Task SendPendingAsync()
    {
        try
        {
            int sent = await CrashStore.SendPendingAsync(Folder, Http,
                LicenseKeys.ApiBase, 20);
            if (sent > 0) Log.Info($"{sent} crash report(s) sent.");
        }
        catch (Exception ex) { Log.Warn("Crash reports could not be sent: " + ex.Message); }
    }

    private static string SafeDeviceId()
    {
        // Reading the device id can throw if the licence manager fails to build; the report is
        // still written with an empty id.
        try { return LicenseService.Manager.DeviceId; } catch { return ""; }
    }
}
