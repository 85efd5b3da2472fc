using Microsoft.UI.Xaml;

namespace DalraTor;

public partial class App : Application
{
    public static MainWindow? MainWindow { get; private set; }

    // Build version from the assembly (v3.10.10.0 -> "3.10.10").
    public static string Version => typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    // True on a machine set up to build + release this product: either the
    // environment variable is set, or a marker file sits beside the exe.
    // Cached after the first check.
    private static bool? _isDev;

    public static bool IsDeveloperMachine => _isDev ??= ComputeIsDeveloper();

    private static bool ComputeIsDeveloper()
    {
        // Any failure reading the environment or file system counts as not a developer machine.
        try
        {
            if (Environment.GetEnvironmentVariable("GARROBEX_PDF_DEV") == "1") return true;
            var exe = Environment.ProcessPath;
            var dir = exe is null ? null : Path.GetDirectoryName(exe);
            return dir is not null && File.Exists(Path.Combine(dir, "developer.marker"));
        }
        catch { return false; }
    }

    public App()
    {
        InitializeComponent();
        UnhandledException += (_, e) =>
        {
            Services.Log.Error("Unhandled: " + e.Exception);
            Services.CrashReporter.Record(e.Exception, "unhandled on the UI thread");
            // Marking it handled keeps the app running after a UI-thread exception instead of
            // letting it terminate.
            e.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Services.Log.Error($"Unhandled (AppDomain, terminating={e.IsTerminating}): {e.ExceptionObject}");
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Services.Log.Error("Unobserved task exception: " + e.Exception);
            e.SetObserved();
        };
        Services.CrashReporter.Install();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // File paths passed on the command line (file association launch, or re-launch).
        var paths = Environment.GetCommandLineArgs().Skip(1)
            .Where(a => !a.StartsWith('-') && File.Exists(a))
            .Select(Path.GetFullPath)
            .ToList();

        // `--new-window`: always this process's own window, never a hand-off
        // target, so it skips the single-instance dance entirely.
        bool newWindow = Environment.GetCommandLineArgs().Contains("--new-window");

        // Single instance: a second launch forwards its files to the running
        // window and exits; only the winner shows UI and listens.
        bool first = newWindow || Services.SingleInstance.TryBecomeFirst();
        // A second instance whose hand-off fails does not exit: it falls through and opens its own
        // window, but never listens for hand-offs.
        if (!first && Services.SingleInstance.HandOff(paths))
        {
            Exit();
            return;
        }

        MainWindow = new MainWindow();
        MainWindow.Activate();
        // Only the first instance listens, and never a --new-window one. TryEnqueue runs
        // OpenHandedFiles on the window's UI thread.
        if (first && !newWindow)
            Services.SingleInstance.Listen(handed => MainWindow.DispatcherQueue.TryEnqueue(
                () => MainWindow.OpenHandedFiles(handed)));

        // Opens are started without awaiting. A faulted open that is never observed reaches the
        // UnobservedTaskException handler.
        foreach (var p in paths) _ = MainWindow.OpenFileAsync(p);
    }
}
