using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using DalraTor.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.System;
using Windows.UI;
using WinRT.Interop;
using DalraTor.Views;

namespace DalraTor;

public sealed partial class MainWindow : Window
{
    // ---------------------------------------------------------------- shortcuts

    private void RegisterAccelerators()
    {
        // Skipped while the caret is in a text box, so Ctrl+A and Ctrl+C keep that box's own editing.
        void AddUnlessTyping(VirtualKey key, VirtualKeyModifiers mods, Action action)
        {
            // When the caret is in a text box the handler returns before setting Handled, so the
            // keystroke is not consumed and still reaches the box.
            var acc = new KeyboardAccelerator { Key = key, Modifiers = mods };
            acc.Invoked += (s, e) =>
            {
                if (TextInputHasFocus()) return;
                action();
                e.Handled = true;
            };
            Root.KeyboardAccelerators.Add(acc);
        }

        // The returned task is discarded, so the shortcut does not wait for the picker; failures
        // inside the open path are handled by OpenFileAsync itself.
        Accel(VirtualKey.O, VirtualKeyModifiers.Control, () => _ = PickAndOpenAsync());
        Accel(VirtualKey.W, VirtualKeyModifiers.Control, CloseActiveTab);
        Accel(VirtualKey.P, VirtualKeyModifiers.Control, () => Active?.PrintAsync());
        Accel(VirtualKey.S, VirtualKeyModifiers.Control, () => _ = SaveActiveAsync());
        Accel(VirtualKey.S, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift,
            () => _ = SaveActiveAsAsync(false));
        Accel(VirtualKey.F, VirtualKeyModifiers.Control, () => ShowFind(true));
        Accel(VirtualKey.Add, VirtualKeyModifiers.Control, () => Active?.ZoomStep(1));
        Accel(VirtualKey.Subtract, VirtualKeyModifiers.Control, () => Active?.ZoomStep(-1));
        // Plus and minus on the main key row.
        Accel((VirtualKey)187, VirtualKeyModifiers.Control, () => Active?.ZoomStep(1));
        Accel((VirtualKey)189, VirtualKeyModifiers.Control, () => Active?.ZoomStep(-1));
        Accel(VirtualKey.Number0, VirtualKeyModifiers.Control, () => Active?.SetFitMode(FitMode.Page));
        Accel(VirtualKey.Number1, VirtualKeyModifiers.Control, () => Active?.SetZoom(1.0));
        Accel(VirtualKey.Number2, VirtualKeyModifiers.Control, () => Active?.SetFitMode(FitMode.Width));
        Accel(VirtualKey.F3, VirtualKeyModifiers.None, () => Active?.FindNext(1));
        Accel(VirtualKey.F3, VirtualKeyModifiers.Shift, () => Active?.FindNext(-1));
        Accel(VirtualKey.Add, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, () => Active?.Rotate(90));
        Accel(VirtualKey.Subtract, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, () => Active?.Rotate(-90));
        AddUnlessTyping(VirtualKey.A, VirtualKeyModifiers.Control, () => Active?.SelectAll());
        AddUnlessTyping(VirtualKey.C, VirtualKeyModifiers.Control, () => Active?.CopySelection());
        // Ctrl+Tab moves one tab forward and Ctrl+Shift+Tab one tab back, through CycleTab with a
        // step of 1 or -1.
        Accel(VirtualKey.Tab, VirtualKeyModifiers.Control, () => CycleTab(1));
        Accel(VirtualKey.Tab, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, () => CycleTab(-1));
        Accel(VirtualKey.F1, VirtualKeyModifiers.None, ShowHelp);
        // Undo/Redo are routed to the active tab.
        Accel(VirtualKey.Z, VirtualKeyModifiers.Control, () => { var v = Active; if (v is { IsTextEntryActive: false }) v.Undo(); });
        Accel(VirtualKey.Y, VirtualKeyModifiers.Control, () => { var v = Active; if (v is { IsTextEntryActive: false }) v.Redo(); });
        Accel(VirtualKey.Z, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, () => { var v = Active; if (v is { IsTextEntryActive: false }) v.Redo(); });
    }

    // ---------------------------------------------------------------- opening

    /// <summary>Open a file in a tab; if it is already open, switch to that tab. Handles
    /// passwords and corrupt files without taking the app down.</summary>
    public async Task OpenFileAsync(string path, string? password = null)
    {
        // Paths are compared case-insensitively, so C:\Docs\a.pdf and c:\docs\A.PDF count as the
        // same file and only select the existing tab.
        foreach (var item in Tabs.TabItems.OfType<TabViewItem>())
        {
            if (item.Tag is DocumentView v && string.Equals(v.FilePath, path, StringComparison.OrdinalIgnoreCase))
            {
                Tabs.SelectedItem = item;
                return;
            }
        }

        Garrobex.Pdf.Document.PdfDocument? doc;
        try
        {
            // Parsing runs on the thread pool so a large file does not freeze the UI; the await
            // resumes on the UI thread before any controls are touched.
            doc = await Task.Run(() => Garrobex.Pdf.Document.PdfDocument.Load(path, password));
        }
        catch (Garrobex.Pdf.PdfPasswordException)
        {
            // Cancelling the prompt gives null and ends the open; otherwise the whole open is
            // retried with the typed password, and if Load throws the password exception again the
            // user is asked again, until it succeeds or they cancel.
            var pw = await AskPasswordAsync(Path.GetFileName(path));
            if (pw is null) return;
            await OpenFileAsync(path, pw);                 // try again with what they typed
            return;
        }
        catch (Exception ex)
        {
            // The log gets the full exception text including the stack trace, while the dialog
            // shows only the message.
            Log.Error($"Open failed {path}: {ex}");
            await ShowMessageAsync("Cannot open file",
                $"{Path.GetFileName(path)} could not be opened.\n\n{ex.Message}");
            return;
        }

        var view = new DocumentView();
        // Most handlers check that the sender is the active view, so a background tab's page, zoom
        // or search changes do not overwrite the toolbar state shown for the selected tab.
        view.CurrentPageChanged += (s, _) => { if (ReferenceEquals(s, Active)) UpdateChrome(); };
        view.ZoomChanged += (s, _) => { if (ReferenceEquals(s, Active)) UpdateChrome(); };
        view.FindProgress += (s, msg) => { if (ReferenceEquals(s, Active)) FindStatus.Text = msg; };
        // The modified flag belongs to this tab's own header, so it is updated whether or not the
        // tab is selected; history changes refresh the chrome from any tab.
        view.ModifiedChanged += (s, _) => UpdateTabHeader(s as DocumentView);
        view.HistoryChanged += (s, _) => UpdateChrome();
        view.PrepareModeChanged += (s, _) => { if (ReferenceEquals(s, Active)) UpdateChrome(); };
        view.SignModeChanged += (s, _) => { if (ReferenceEquals(s, Active)) UpdateChrome(); };
        view.RedactionMarksChanged += (s, _) => { if (ReferenceEquals(s, Active)) UpdateChrome(); };
        // The handlers are attached before Load, so any of these events raised while loading
        // already reaches them.
        view.Load(doc, path);

        var tab = new TabViewItem
        {
            Header = Path.GetFileName(path),
            Tag = view,
            IconSource = new SymbolIconSource { Symbol = Symbol.Document }
        };
        // The header shows only the file name, so two files with the same name in different
        // folders are told apart by the full path in the tooltip.
        ToolTipService.SetToolTip(tab, path);
        Tabs.TabItems.Add(tab);
        Tabs.SelectedItem = tab;
        // The recent list is only updated after a successful load, so files that failed or were
        // cancelled are not added.
        Settings.AddRecent(path);
        UpdateChrome();
    }

    private async Task PickAndOpenAsync()
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker { SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary };
        picker.FileTypeFilter.Add(".pdf");
        // Desktop WinUI pickers must be tied to the owning window handle before they are shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        var file = await picker.PickSingleFileAsync();
        // A cancelled picker returns null and nothing is opened.
        if (file is not null) await OpenFileAsync(file.Path);
    }

    private async Task<string?> AskPasswordAsync(string fileName)
    {
        var box = new PasswordBox { PlaceholderText = "Password" };
        // A ContentDialog needs the XamlRoot of the window it is shown in before ShowAsync can
        // display it.
        var dialog = new ContentDialog
        {
            Title = $"{fileName} is password protected",
            Content = box,
            PrimaryButtonText = "Open",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Root.XamlRoot
        };
        // Only the Open button returns the typed password; Cancel, Escape or closing the dialog
        // return null, which OpenFileAsync treats as giving up.
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? box.Password : null;
    }

    public async Task ShowMessageAsync(string title, string message)
    {
        // The message is wrapped at 420 pixels so long exception messages do not stretch the
        // dialog across the window.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 },
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Root.XamlRoot
        };
        await dialog.ShowAsync();
    }
}
