/*
 * Attaches a picked file to the open document and compares the open document with another picked
 * PDF. Both handlers stop early when no document is open or the picker is cancelled. Failures are
 * logged and shown in a message dialog.
 */
using System.Text.Json;
using Microsoft.UI.Xaml.Controls;
using Garrobex.Pdf;
using Garrobex.Pdf.Annotations;
using Garrobex.Pdf.Accessibility;
using Garrobex.Pdf.Compare;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Forms;
using Garrobex.Pdf.Redaction;
using Garrobex.Pdf.Security;
using Garrobex.Pdf.Text;
using Garrobex.Pdf.Xfa.Runtime;
using DalraTor.Services;

namespace DalraTor.Views;

public sealed partial class DocumentView : UserControl, IXfaHost
{
    private async void AttachFile_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (_doc is null) return;
        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        // A desktop WinUI picker must be tied to a window handle before it is shown, so it is
        // bound to the main window here.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
        picker.FileTypeFilter.Add("*");
        var file = await picker.PickSingleFileAsync();
        if (file is null) return;
        try
        {
            var bytes = await File.ReadAllBytesAsync(file.Path);
            // 64 MB is further than an attachment should ever go.
            if (bytes.Length > 64 * 1024 * 1024)
            {
                await Message("Too large", $"{file.Name} is {bytes.Length / 1024 / 1024} MB. Attachments that size make the document unusable for everybody who receives it.");
                return;
            }
            // This is called before the document is modified, so whatever it records comes before
            // the attachment.
            Remember("attach a file");
            Attachments.Add(_doc, file.Name, bytes, null, null);
            RefreshAttachments();
            ModifiedChanged?.Invoke(this, EventArgs.Empty);
            ShowStatus($"{file.Name} attached. Save to keep it.", 8);
        }
        catch (Exception ex)
        {
            Log.Error($"Attaching a file failed: {ex}");
            await Message("Cannot attach", ex.Message);
        }
    }

    /// <summary>Compares this document with another PDF the reader picks and shows the differences.</summary>
    public async Task CompareAsync()
    {
        if (_doc is null) return;

        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
        picker.FileTypeFilter.Add(".pdf");
        var file = await picker.PickSingleFileAsync();
        if (file is null) return;

        ShowStatus("Comparing…", 120);
        // Capturing the document in a local keeps the background compare on the document open at
        // the start, even if the field changes during the awaits.
        var mine = _doc;
        Comparison cmp;
        try
        {
            // The other file is opened by us, so a document the viewer holds is
            // never touched.
            var other = await Task.Run(() => PdfDocument.Load(file.Path));
            // Loading and comparing both run off the UI thread. The picked file is passed first
            // and the open document second.
            cmp = await Task.Run(() => DocumentCompare.Compare(other, mine, 2000));
        }
        catch (Exception ex)
        {
            Log.Error($"Compare failed: {ex}");
            await Message("Cannot compare", $"{file.Name} could not be read.\n\n{ex.Message}");
            return;
        }

        // The status replaces the long-lived "Comparing…" status before the detailed results
        // dialog opens.
        ShowStatus(cmp.Identical ? "The two documents read the same." : $"{cmp.Changes.Count} difference(s) found.", 8);
        await ShowComparisonAsync(cmp, file.Name);
    }
}
