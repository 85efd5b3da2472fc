using DalraTor.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DalraTor.Views;

/// <summary>
/// A modal "working…" dialog with a Cancel button, open while a piece of work runs.
/// </summary>
public static class TaskProgressDialog
{
    /// <summary>
    /// Shows the dialog, runs <paramref name="work"/> off the UI thread once the dialog is on screen, and
    /// closes it when the work ends. Cancel asks the work to stop through its token; what the work returns,
    /// or throws, is passed on.
    /// </summary>
    public static async Task<T> RunWithResultAsync<T>(XamlRoot root, string title,
        Func<CancellationToken, Task<T>> work)
    {
        using var cts = new CancellationTokenSource();
        var finished = false;
        var opened = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var dialog = new ContentDialog
        {
            Title = title + "…",
            Content = new ProgressBar { IsIndeterminate = true, Width = 300 },
            CloseButtonText = "Cancel",
            XamlRoot = root,
        };
        dialog.Opened += (_, _) => opened.TrySetResult();
        // Closed by anything but the end of the work means the reader gave up on it.
        dialog.Closing += (_, _) => { if (!finished) cts.Cancel(); };

        var shown = AppDialogs.ShowQueuedAsync(dialog);
        // The work starts once the dialog shows, so a long step cannot keep it from appearing.
        await Task.WhenAny(opened.Task, shown);
        try
        {
            // Off the UI thread, so the dialog stays alive and Cancel can be pressed while the work runs.
            return await Task.Run(() => work(cts.Token));
        }
        catch (OperationCanceledException)
        {
            Log.Info(title + " cancelled.");
            throw;
        }
        catch (Exception ex)
        {
            Log.Error(title + " failed: " + ex);
            throw;
        }
        finally
        {
            finished = true;
            dialog.Hide();
            await shown;
        }
    }
}
