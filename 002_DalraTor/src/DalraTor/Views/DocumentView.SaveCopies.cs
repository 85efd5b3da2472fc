/*
 * Writes output derived from the open document: pages as PNG pictures, a text report of a
 * comparison, XFA form submit data, and embedded attachments. Each flow asks for a destination
 * through a picker tied to the main window and returns quietly when that picker is cancelled. Page
 * pictures render on a background thread using values copied off the UI first. Write failures are
 * logged and shown in a dialog, except in `SaveSubmitDataAsync`, where they reach the caller.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Windows.System;
using Garrobex.Pdf;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Writing;
using Garrobex.Pdf.Xfa.Runtime;
using DalraTor.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Windows.UI.ViewManagement;
using Path = System.IO.Path;

namespace DalraTor.Views;

public sealed partial class DocumentView
{
    /// <summary>
    /// Saves every page of the chosen range as a PNG in a folder the reader
    /// picks. Render and encode run on a background thread.
    /// </summary>
    public async Task SaveAsImagesAsync()
    {
        if (_doc is null) return;

        // The index chosen here becomes a dpi further down; the default, index 1, is 150 dpi.
        ComboBox resolution = new()
        {
            Header = "Detail",
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        foreach (string label in new[] { "96 dpi — for the screen", "150 dpi", "300 dpi — for printing", "600 dpi — large" }) resolution.Items.Add(label);
        resolution.SelectedIndex = 1;

        TextBox pages = RangeBox();

        ContentDialog dialog = new()
        {
            Title = "Save pages as pictures",
            Content = Stack(
                resolution,
                pages,
                new TextBlock
                {
                    FontSize = Gap,
                    Foreground = Grey,
                    TextWrapping = TextWrapping.Wrap,
                    Text = "One PNG per page, named after the document. A picture of a page has no text in it: nothing in it can be searched, selected or read out.",
                }),
            PrimaryButtonText = "Choose a folder…",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };

        if (await AppDialogs.ShowQueuedAsync(dialog) != ContentDialogResult.Primary) return;

        // Parses the typed range against the page count. A range that selects no pages stops here,
        // before any folder is asked for.
        List<int> range = PageRange.Parse(pages.Text, _doc.Pages.Count);
        if (range!.Count == 0) { ShowStatus("That page range picks no pages.", 5); return; }

        // A folder, not a file: a whole document becomes a set of files.
        FolderPicker picker = new();
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow!));
        picker.FileTypeFilter.Add("*");
        Windows.Storage.StorageFolder? folder = await picker.PickSingleFolderAsync();
        if (folder is null) return;

        // Index 0 gives 96 dpi, 2 gives 300 and 3 gives 600. Index 1, or anything else, gives 150.
        int dpi = resolution.SelectedIndex switch { 0 => 96, 2 => 300, 3 => 600, _ => 150 };
        // The document, name and path are copied into locals so the background task reads no UI
        // state.
        PdfDocument doc = _doc;
        string baseName = Path.GetFileNameWithoutExtension(FilePath);
        string target = folder.Path;
        ShowStatus("Writing " + Described(range.Count) + "…", 120);

        try
        {
            // `SavePageImages` returns how many pictures it wrote, and that count, not the
            // requested one, is reported.
            int written = await Task.Run(() => PageImageWriter.SavePageImages(doc, range, dpi, baseName, target));
            ShowStatus(Described(written) + " written to " + folder.Name + ".", 8);

            // The folder, opened so that what was written is on screen.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception x)
        {
            Log.Error("Saving pages as pictures failed: " + x);
            await Message("Cannot save the pictures", x.Message);
        }
    }

    /// <summary>
    /// Saves a comparison as a plain-text list, one difference per block.
    /// </summary>
    private async Task SaveReportAsync(string otherName, Garrobex.Pdf.Compare.Comparison result)
    {
        FileSavePicker picker = new()
        {
            SuggestedFileName = Path.GetFileNameWithoutExtension(FilePath) + " - differences",
        };
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow!));
        picker.FileTypeChoices.Add("Text file", new List<string> { ".txt" });

        Windows.Storage.StorageFile? file = await picker.PickSaveFileAsync();
        if (file is null) return;

        StringBuilder report = new();
        report.AppendLine($"Differences between {otherName} and {Path.GetFileName(FilePath)}");
        // The stamp is the current local time, formatted with day, month name, year and time.
        report.AppendLine($"Compared {DateTime.Now:d MMMM yyyy HH:mm}");
        report.AppendLine($"{result.OldPageCount} pages against {result.NewPageCount}; {result.Changes.Count} difference(s).");
        report.AppendLine("This compares the words on the page, not how they are laid out.");
        report.AppendLine();
        foreach (Garrobex.Pdf.Compare.Change change in result.Changes)
        {
            // Prefers the 1-based page in the new document. A change with no new page (`PageInNew`
            // below 0) cites the old page instead, so `PageInOld` 4 gives "page 5 (old)".
            string where = change.PageInNew >= 0
                ? $"page {change.PageInNew + 1}"
                : $"page {change.PageInOld + 1} (old)";
            report.AppendLine($"[{change.Kind}] {where}");
            // The minus and plus lines appear only when that side of the change has text.
            if (change.Removed.Length > 0) report.AppendLine("  - " + change.Removed);
            if (change.Added.Length > 0) report.AppendLine("  + " + change.Added);
            report.AppendLine();
        }

        try
        {
            await File.WriteAllTextAsync(file.Path, report.ToString());
            ShowStatus("Report saved as " + file.Name + ".", 6);
        }
        catch (Exception x)
        {
            Log.Error("Saving the comparison failed: " + x);
            await Message("Cannot save", x.Message);
        }
    }

    /// <summary>
    /// Asks where to save a form's submitted data and writes it there.
    /// Returns the path written, or null when the reader cancels.
    /// </summary>
    private static async Task<string?> SaveSubmitDataAsync(XfaSubmitRequest data)
    {
        // Uses the extension of the request's own file name for the type choice. For "form.xml",
        // the choice reads "XML form data" with ".xml". There is no try block here, so a failed
        // write throws to the caller.
        FileSavePicker picker = new();
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow!));

        string extension = Path.GetExtension(data.FileName);
        picker.FileTypeChoices.Add(extension.TrimStart('.').ToUpperInvariant() + " form data", new List<string> { extension });
        picker.SuggestedFileName = Path.GetFileNameWithoutExtension(data.FileName);

        Windows.Storage.StorageFile? file = await picker.PickSaveFileAsync();
        if (file is null) return null;

        await File.WriteAllBytesAsync(file.Path, data.Body);
        return file.Path;
    }

    /// <summary>
    /// Writes one embedded file out, named after the entry.
    /// </summary>
    private async Task SaveAttachmentAsync(AttachmentItem item)
    {
        if (_doc is null) return;

        // A null result means the attachment has nothing to write, and the reader is told before
        // any picker opens.
        byte[]? data = Attachments.Read(_doc, item.Source);
        if (data is null)
        {
            await Message("Cannot save", "That attachment has no contents.");
            return;
        }

        FileSavePicker picker = new()
        {
            SuggestedFileName = Path.GetFileNameWithoutExtension(item.Name),
        };
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow!));
        // Takes the extension from the attachment name. "notes.txt" gives the choice "TXT file". A
        // name with no extension, or only a dot, gives "File" with ".dat".
        string ext = Path.GetExtension(item.Name);
        picker.FileTypeChoices.Add(ext.Length > 1 ? ext.TrimStart('.').ToUpperInvariant() + " file" : "File",
            new List<string> { ext.Length > 1 ? ext : ".dat" });

        Windows.Storage.StorageFile? file = await picker.PickSaveFileAsync();
        if (file is null) return;

        try
        {
            await File.WriteAllBytesAsync(file.Path, data);
            ShowStatus($"Saved {file.Name}.", 5);
        }
        catch (Exception x)
        {
            Log.Error("Saving an attachment failed: " + x);
            await Message("Cannot save", x.Message);
        }
    }
}
