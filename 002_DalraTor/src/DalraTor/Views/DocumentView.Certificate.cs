/*
 * Lets the reader sign the open document and split it into several files, each through a dialog
 * built in code. Signing gathers a certificate from the personal store or from a PFX/P12 file,
 * along with an optional reason, location, certification level and timestamp. It then asks for a
 * save path, commits pending edits, signs the in-memory `_doc` and writes the result. It reloads
 * the view from that new file. Splitting previews how many files the chosen mode would produce and
 * runs the split on a background thread. Both flows read `_doc` and `FilePath` and end by
 * reporting through `ShowStatus` or a message dialog.
 */
using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using DalraTor.Services;
using Garrobex.Pdf;
using Garrobex.Pdf.Content;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Fonts;
using Windows.Storage.Pickers;
using Garrobex.Pdf.Xfa;
using Garrobex.Pdf.Xfa.Runtime;

namespace DalraTor.Views;

public sealed partial class DocumentView : UserControl, IXfaHost
{
    /// <summary>
    /// Builds and shows the signing dialog, then signs into a new file. Without an open document or
    /// worker it returns silently. Encrypted documents are refused with a status message before any
    /// UI is built.
    /// </summary>
    private async Task OpenSigningCertificateAsync(int pageIndex, PdfRectangle rect, string? fieldName)
    {
        if (_doc is null || _worker is null)
        {
            return;
        }

        if (_doc.SecurityHandler is not null)
        {
            ShowStatus("Signing encrypted documents is not supported yet.", 6);
            return;
        }

        // The combo lists the store certificates first, in the order returned, and the PFX choice
        // last. So index `Count - 1` means "file", and any lower index maps straight into `certs`.
        // With two certificates, indices 0 and 1 pick `certs[0]` and `certs[1]`, and index 2 picks
        // the PFX panel.
        List<CertificateStore.Entry> certs = CertificateStore.PersonalCertificates();
        var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Header = "Certificate" };
        foreach (CertificateStore.Entry entry in certs)
        {
            combo.Items.Add(entry.Display);
        }
        combo.Items.Add("Choose a PFX / P12 file…");
        combo.SelectedIndex = 0;

        CertificateStore.Entry? loadedPfx = null;
        var pfxPanel = new StackPanel { Spacing = 6, Visibility = Visibility.Collapsed };
        var pfxPath = new TextBlock { FontSize = Gap, Foreground = new SolidColorBrush(Microsoft.UI.Colors.Gray), Text = "No file chosen" };
        var pfxPassword = new PasswordBox { Header = "PFX password", PlaceholderText = "leave empty if none" };
        var browse = new Button { Content = "Browse…" };
        // Stays null until the browse handler gets a file back from the picker. It is checked only
        // after the dialog closes, so cancelling the picker leaves it unset.
        string? chosenPath = null;
        browse.Click += async (_, _) =>
        {
            var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.ComputerFolder };
            picker.FileTypeFilter.Add(".pfx");
            picker.FileTypeFilter.Add(".p12");
            picker.FileTypeFilter.Add("*");
            // Desktop WinUI pickers need the owning window handle before they can be shown.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
            Windows.Storage.StorageFile? file = await picker.PickSingleFileAsync();
            if (file is not null)
            {
                chosenPath = file.Path;
                pfxPath.Text = file.Name;
            }
        };
        pfxPanel.Children.Add(browse);
        pfxPanel.Children.Add(pfxPath);
        pfxPanel.Children.Add(pfxPassword);
        // Shows the PFX panel only while the last item is selected. The handler is attached after
        // `SelectedIndex = 0`, so it does not run for that initial choice.
        combo.SelectionChanged += (_, _) => pfxPanel.Visibility = combo.SelectedIndex == combo.Items.Count - 1
            ? Visibility.Visible
            : Visibility.Collapsed;
        // With no store certificates, index 0 is already the PFX item. The SelectionChanged
        // handler never fired for it, so the panel is opened by hand.
        if (certs.Count == 0)
        {
            pfxPanel.Visibility = Visibility.Visible;
        }

        var reason = new TextBox { Header = "Reason (optional)", PlaceholderText = "e.g. I approve this document" };
        var location = new TextBox { Header = "Location (optional)" };
        // The selected index is passed unchanged as `CertifyPermission`: 0 is an approval
        // signature and 1–3 are the certify levels. Reordering these items changes what is
        // requested.
        var certifyType = new ComboBox { Header = "Type", HorizontalAlignment = HorizontalAlignment.Stretch };
        certifyType.Items.Add("Approval signature");
        certifyType.Items.Add("Certify: no changes allowed afterwards");
        certifyType.Items.Add("Certify: allow form filling and signing");
        certifyType.Items.Add("Certify: allow form filling, signing and annotations");
        certifyType.SelectedIndex = 0;
        // Once the document carries a signature, the type is locked at index 0, so only approval
        // signatures can be added.
        if (_signatures.Count > 0)
        {
            certifyType.IsEnabled = false;
        }
        // Both defaults come from the saved settings. The URL box is editable only while the box
        // is ticked, and the Click handler keeps that in step.
        var timestamp = new CheckBox { Content = "Add a trusted timestamp", IsChecked = Settings.Current.TimestampSignatures };
        var stampUrl = new TextBox
        {
            Header = "Time-stamping authority",
            Text = Settings.Current.TimestampUrl,
            PlaceholderText = "http://timestamp.digicert.com",
            IsEnabled = timestamp.IsChecked ?? false,
        };
        timestamp.Click += (_, _) => stampUrl.IsEnabled = timestamp.IsChecked ?? false;
        ToolTipService.SetToolTip(timestamp, "Asks the authority to certify when this signature was made, so it stays verifiable after the certificate expires. Needs the internet.");

        var content = new StackPanel { Spacing = 8, MinWidth = 420 };
        content.Children.Add(combo);
        content.Children.Add(pfxPanel);
        content.Children.Add(reason);
        content.Children.Add(location);
        content.Children.Add(certifyType);
        content.Children.Add(timestamp);
        content.Children.Add(stampUrl);
        content.Children.Add(new TextBlock
        {
            Text = "The signed copy is saved as a new file; unsaved changes are included in it.",
            FontSize = Gap,
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.Gray),
            TextWrapping = TextWrapping.Wrap,
        });
        // The ScrollViewer caps the form at 520 pixels high so the buttons stay reachable on small
        // windows.
        var dlg = new ContentDialog
        {
            Title = "Sign document",
            Content = new ScrollViewer { Content = content, MaxHeight = 520 },
            PrimaryButtonText = "Sign and save as…",
            CloseButtonText = "Cancel",
            XamlRoot = XamlRoot,
            DefaultButton = ContentDialogButton.Primary,
        };
        // Any result other than the primary button abandons signing with nothing changed.
        if (await dlg.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        CertificateStore.Entry entryChosen;
        try
        {
            // An empty password box is passed as null rather than as an empty string. Exceptions
            // from loading the file are reported in the status bar for 8 seconds and end the
            // operation.
            if (combo.SelectedIndex == combo.Items.Count - 1)
            {
                if (chosenPath is null)
                {
                    ShowStatus("No certificate file was chosen.", 5);
                    return;
                }
                entryChosen = CertificateStore.LoadPfx(chosenPath, pfxPassword.Password.Length == 0 ? null : pfxPassword.Password);
                loadedPfx = entryChosen;
            }
            else
            {
                entryChosen = certs[combo.SelectedIndex];
            }
        }
        catch (Exception ex)
        {
            ShowStatus($"Could not load the certificate: {ex.Message}", 8);
            return;
        }

        // Suggests the open file's name with "-signed" appended, so "report.pdf" becomes
        // "report-signed". The signed copy never replaces the current file.
        var savePicker = new FileSavePicker
        {
            SuggestedFileName = Path.GetFileNameWithoutExtension(FilePath) + "-signed",
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
        };
        WinRT.Interop.InitializeWithWindow.Initialize(savePicker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
        savePicker.FileTypeChoices.Add("PDF document", new List<string> { ".pdf" });
        Windows.Storage.StorageFile? signedFile = await savePicker.PickSaveFileAsync();
        if (signedFile is null)
        {
            return;
        }

        try
        {
            // Pending edits are committed first so they are part of the bytes that get signed.
            CommitPendingEdits();
            _worker.Reset();
            // A timestamp is used only when the box is ticked and the trimmed URL is not blank.
            // The same test picks the status text, the `Timestamp` options and the reserved size
            // (32768 bytes instead of 12288). Ticked with a blank URL therefore signs without a
            // timestamp and reserves 12288.
            if (timestamp.IsChecked == true && stampUrl.Text.Trim().Length > 0)
            {
                ShowStatus("Asking the time-stamping authority…", 30);
            }
            var options = new Garrobex.Pdf.Signing.SignOptions
            {
                Certificate = entryChosen.Certificate,
                Reason = reason.Text.Trim().Length > 0 ? reason.Text.Trim() : null,
                Location = location.Text.Trim().Length > 0 ? location.Text.Trim() : null,
                PageIndex = pageIndex,
                Rect = rect,
                FieldName = fieldName,
                CertifyPermission = certifyType.SelectedIndex,
                Timestamp = timestamp.IsChecked == true && stampUrl.Text.Trim().Length > 0
                    ? new Garrobex.Pdf.Signing.TimestampOptions { Url = stampUrl.Text.Trim() }
                    : null,
                ReserveBytes = timestamp.IsChecked == true && stampUrl.Text.Trim().Length > 0 ? 32768 : 12288,
            };
            // Preferences are saved before signing, so they persist even if signing throws. A
            // blank URL does not overwrite the stored one.
            Settings.Current.TimestampSignatures = timestamp.IsChecked == true;
            if (stampUrl.Text.Trim().Length > 0)
            {
                Settings.Current.TimestampUrl = stampUrl.Text.Trim();
            }
            Settings.Save();
            var sw = Stopwatch.StartNew();
            // `Sign` returns the complete signed file, which is written to the chosen path in one
            // call. The document is then reloaded from disk so the view shows exactly what was
            // saved.
            byte[] signed = Garrobex.Pdf.Signing.PdfSigner.Sign(_doc, options);
            File.WriteAllBytes(signedFile.Path, signed);
            Log.Info($"Signed {FilePath} -> {signedFile.Path} with {entryChosen.Certificate.Subject} in {sw.ElapsedMilliseconds} ms");
            PdfDocument reloaded = PdfDocument.Load(signedFile.Path, null);
            // Sign mode is left before the reload. The two events let the host refresh its
            // modified state and page display for the new file, and the signatures pane is opened
            // to show the result.
            SetSignMode(false);
            Load(reloaded, signedFile.Path);
            ModifiedChanged?.Invoke(this, EventArgs.Empty);
            CurrentPageChanged?.Invoke(this, EventArgs.Empty);
            ShowStatus($"Signed and saved as {Path.GetFileName(signedFile.Path)}.", 6);
            ShowPane("signatures");
        }
        catch (Exception ex)
        {
            // The log names the certificate subject and its source so a failure can be traced to
            // the certificate used.
            Log.Error($"Signing failed with certificate '{entryChosen.Certificate.Subject}' ({entryChosen.Source}): {ex}");
            ShowStatus($"Signing failed: {ex.Message}", 10);
        }
    }

    /// <summary>Splits the document into separate files in a folder the reader picks.</summary>
    public async Task SplitDocumentAsync()
    {
        // No document means nothing to do. A single-page document gets a message instead of the
        // dialog.
        if (_doc is null)
        {
            return;
        }
        if (_doc.Pages.Count < 2)
        {
            await Message("Nothing to split", "This document has only one page.");
            return;
        }

        // Item order must match the `Mode` mapping below. The default, index 1, splits every N
        // pages.
        var how = new ComboBox { Header = "Split", HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (string m in new[]
        {
            "Into single pages",
            "Every so many pages",
            "At each top-level bookmark",
            "At pages I choose",
        })
        {
            how.Items.Add(m);
        }
        how.SelectedIndex = 1;
        // A cleared NumberBox yields NaN, which is read as 10 both here and when the split runs.
        var every = new NumberBox { Header = "Pages in each file", Value = 10, Minimum = 1, Maximum = 10000, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        var at = new TextBox { Header = "Start a new file at pages", PlaceholderText = "e.g. 5, 12, 30", Visibility = Visibility.Collapsed };
        var summary = new TextBlock { FontSize = Gap, Foreground = Grey, TextWrapping = TextWrapping.Wrap };
        // Shows the page-count box only for mode 1 and the page-list box only for mode 3. It then
        // reruns `PageSplitter.Plan` so the summary shows how many files the current settings
        // would produce.
        void Refresh()
        {
            every.Visibility = how.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            at.Visibility = how.SelectedIndex == 3 ? Visibility.Visible : Visibility.Collapsed;
            var starts = PageSplitter.Plan(_doc, Mode(how.SelectedIndex),
                (int)(double.IsNaN(every.Value) ? 10 : every.Value), Chosen(at.Text));
            summary.Text = $"That would create {starts.Count} file(s).";
        }
        // Run once before the handlers are attached so the first view matches the default mode.
        Refresh();
        how.SelectionChanged += (_, _) => Refresh();
        every.ValueChanged += (_, _) => Refresh();
        at.TextChanged += (_, _) => Refresh();

        var content = Stack(how, every, at, summary);
        var dialog = new ContentDialog
        {
            Title = "Split into separate files",
            Content = content,
            PrimaryButtonText = "Choose a folder…",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        if (await AppDialogs.ShowQueuedAsync(dialog) != ContentDialogResult.Primary)
        {
            return;
        }

        var picker = new Windows.Storage.Pickers.FolderPicker();
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
        picker.FileTypeFilter.Add("*");
        Windows.Storage.StorageFolder? folder = await picker.PickSingleFolderAsync();
        if (folder is null)
        {
            return;
        }

        // Every setting is copied out of the controls here. The background task must not touch UI
        // controls, which belong to the UI thread.
        PdfDocument source = _doc;
        SplitMode mode = Mode(how.SelectedIndex);
        int size = (int)(double.IsNaN(every.Value) ? 10 : every.Value);
        List<int> chosen = Chosen(at.Text);
        string baseName = Path.GetFileNameWithoutExtension(FilePath);
        ShowStatus("Splitting…", 120);
        try
        {
            // The split runs off the UI thread and returns one piece per file written.
            List<PageSplitter.Piece> pieces = await Task.Run(() =>
                PageSplitter.Split(source, folder.Path, baseName, mode, size, chosen));
            ShowStatus($"{pieces.Count} file(s) written to {folder.Name}.", 10);
            // The folder is opened in the shell only when at least one file was written.
            if (pieces.Count > 0)
            {
                Process.Start(new ProcessStartInfo(folder.Path) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            Log.Error($"Split failed: {ex}");
            await Message("Cannot split", ex.Message);
        }
    }

    /// <summary>
    /// Maps the combo index to a split mode. Any index other than 0–2, including -1 for no
    /// selection, falls through to AtPages.
    /// </summary>
    private static SplitMode Mode(int index) => index switch
    {
        0 => SplitMode.EveryPage,
        1 => SplitMode.EveryNPages,
        2 => SplitMode.AtBookmarks,
        _ => SplitMode.AtPages,
    };

    /// <summary>Turns the page numbers "5, 12, 30" into the page indices [4, 11, 29]; ignores anything that is not a number.</summary>
    private static List<int> Chosen(string? text)
    {
        // An empty or whitespace input gives an empty list. Otherwise the text is split on commas,
        // semicolons, spaces and tabs, and empty or non-numeric parts are dropped. Order and
        // duplicates are kept and values are not range-checked. For example, "5, 12; x 30" gives
        // parts "5", "", "12", "", "x", "30", which become [4, 11, 29], while "0" would give -1.
        var ints = new List<int>();
        if (string.IsNullOrWhiteSpace(text))
        {
            return ints;
        }
        foreach (string part in text.Split(',', ';', ' ', '\t'))
        {
            string trimmed = part.Trim();
            if (trimmed.Length > 0 && int.TryParse(trimmed, out int number))
            {
                ints.Add(number - 1);
            }
        }
        return ints;
    }
}
