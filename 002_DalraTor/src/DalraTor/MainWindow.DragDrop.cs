/*
 * Opens PDF files dropped onto the window and writes a reserialized copy of the active document to
 * a location the user picks, optionally compressed. Compressing a signed document first asks the
 * user to confirm, because the rewrite breaks its signatures. After a successful save the tab
 * header is refreshed, and a compression run reports the old and new file sizes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.IO;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using WinRT.Interop;

namespace DalraTor
{
    /// <summary>Main window: tabbed document viewer.</summary>
    public sealed partial class MainWindow : Window
    {
        // ---------- Drag & drop ----------

        private async void OnFileDrop(object sender, DragEventArgs e)
        {
            if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
            var items = await e.DataView.GetStorageItemsAsync();
            foreach (var item in items)
            {
                // Matching is case-insensitive on the extension, so other dropped items are
                // skipped silently; PDFs open one after another in drop order.
                if (item.Path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    await OpenFileAsync(item.Path, null);
            }
        }

        // ---------- Maintenance: compress / repair (runs on the active document) ----------

        /// <summary>Asks where to save, then writes a (re)serialized copy of the active document.</summary>
        private async System.Threading.Tasks.Task SaveOptimizedAsync(bool compress)
        {
            var view = Active;
            if (view == null) return;
            // The dialog appears only when compressing a signed document; any result except the
            // primary button, including dismissal, cancels.
            if (compress && view.HasSignatures &&
                await new ContentDialog
                {
                    Title = "Signed document",
                    Content = "Reducing the file size rewrites the whole file, which breaks its digital " +
                              "signatures. Continue anyway?",
                    PrimaryButtonText = "Rewrite anyway",
                    CloseButtonText = "Cancel",
                    XamlRoot = Root.XamlRoot
                }.ShowAsync() != ContentDialogResult.Primary)
                return;

            var picker = new Windows.Storage.Pickers.FileSavePicker
            {
                SuggestedFileName = Path.GetFileNameWithoutExtension(view.FilePath) + (compress ? " (reduced)" : ""),
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary
            };
            // A desktop WinUI picker must be tied to the owning window handle before it can show.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            picker.FileTypeChoices.Add("PDF document", new System.Collections.Generic.List<string> { ".pdf" });
            StorageFile target = await picker.PickSaveFileAsync();
            if (target == null) return;

            // The size is read before saving; a missing source gives 0, which makes the reported
            // reduction 0%.
            long before = File.Exists(view.FilePath) ? new FileInfo(view.FilePath).Length : 0;
            if (await view.SaveAsync(target.Path, fullRewrite: true, compress: compress))
            {
                UpdateTabHeader(view);
                if (compress)
                {
                    long after = new FileInfo(target.Path).Length;
                    // For example, 2,048,000 bytes shrinking to 1,024,000 shows "2,000 KB → 1,000
                    // KB (50% smaller)".
                    await ShowMessageAsync("File size reduced",
                        $"{before / 1024.0:N0} KB → {after / 1024.0:N0} KB " +
                        $"({(before > 0 ? 100.0 * (before - after) / before : 0):N0}% smaller).");
                }
            }
        }
    }
}
