using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Garrobex.Licensing;
using DalraTor.Services;
using DalraTor.Views;

namespace DalraTor;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Startup order matters: licence state is applied before anything else, the default-app offer
    /// waits for the window content, and the network steps run after a delay.
    /// </summary>
    private async Task StartupChecksAsync()
    {
        ApplyLicenseState();
        // Plan/limit state can change at runtime, e.g. by the background
        // re-verify below, while this window is already open.
        LicenseService.Changed += _ =>
            DispatcherQueue.TryEnqueue(ApplyLicenseState);

        // First run: ask about being the default PDF app.
        if (Environment.GetCommandLineArgs().Contains("--first-run"))
        {
            // The dialog needs Root.XamlRoot, which is there once the window's content has loaded.
            var loaded = new TaskCompletionSource();
            // TrySetResult rather than SetResult, so a second Loaded event does not throw.
            Root.Loaded += (_, _) => loaded.TrySetResult();
            await loaded.Task;
            await OfferDefaultHandlerAsync(force: false);
        }

        // Crash upload, licence refresh, usage report and update check all wait until eight
        // seconds after startup, then run one after another.
        await Task.Delay(TimeSpan.FromSeconds(8)); // keep cold start snappy
        await CrashReporter.SendPendingAsync();
        await LicenseService.RefreshInBackgroundAsync();
        await UsageService.ReportAsync();

        var update = await UpdateService.CheckAsync();
        if (update is not null)
            await AppDialogs.OfferUpdateAsync(Root.XamlRoot, update);
    }

    /// <summary>Toggles the in-document find bar (Ctrl+F).</summary>
    private void ShowFind(bool show)
    {
        FindPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        FindToggleButton.IsChecked = show;
        if (show)
        {
            FindBox.Focus(FocusState.Programmatic);
            FindBox.SelectAll();
        }
        else
        {
            FindBox.Text = "";
            // Passing the emptied text brings the document's search in line with the cleared box
            // before focus returns to the page.
            Active?.StartFind("");
            Active?.Focus(FocusState.Programmatic);
        }
    }

    /// <summary>
    /// The argument is the direction: 1 steps forward, -1 steps back.
    /// </summary>
    private void FindNext_Click(object sender, RoutedEventArgs e) => Active?.FindNext(1);
    private void FindPrev_Click(object sender, RoutedEventArgs e) => Active?.FindNext(-1);

    private void Root_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops get Copy; for any other data AcceptedOperation keeps its default and the
        // drop is refused.
        if (e.DataView.Contains(StandardDataFormats.StorageItems))
            e.AcceptedOperation = DataPackageOperation.Copy;
    }
}
