using System.Diagnostics;
using DalraTor.Services;
using Garrobex.Pdf.Export;

namespace DalraTor.Views;

public sealed partial class DocumentView
{
    /// <summary>Saves the document under another name, compressed when asked; it is then the open file.</summary>
    public Task<bool> SaveAsAsync(string path, bool compress = false, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (DispatcherQueue.HasThreadAccess) return SaveAsync(path, fullRewrite: false, compress: compress);

        // Asked from a worker (a progress dialog runs its work there): saving reloads the view, on its own thread.
        var saved = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        bool queued = DispatcherQueue.TryEnqueue(async () =>
        {
            try { saved.TrySetResult(await SaveAsync(path, fullRewrite: false, compress: compress)); }
            catch (Exception ex) { saved.TrySetException(ex); }
        });
        return queued ? saved.Task : Task.FromResult(false);
    }

    /// <summary>Writes the document's text, tables and pictures to a Word file and opens it.</summary>
    public async Task ExportToWordAsync()
    {
        if (_doc == null) return;
        var path = await PickSavePathAsync("Word document", ".docx");
        if (path == null) return;
        var doc = _doc;
        ShowStatus("Writing the Word document…", 120);
        try
        {
            await Task.Run(() => WordExporter.Write(PageAnalyzer.Analyze(doc), path));
            Exported(path);
        }
        catch (Exception ex)
        {
            Log.Error("Export to Word failed: " + ex);
            await Message("Cannot export", ex.Message);
        }
    }

    /// <summary>Writes the document's tables to an Excel workbook, one sheet each, and opens it.</summary>
    public async Task ExportToExcelAsync()
    {
        if (_doc == null) return;
        var doc = _doc;
        ShowStatus("Looking for tables…", 120);
        ExportDocument model;
        try { model = await Task.Run(() => PageAnalyzer.Analyze(doc)); }
        catch (Exception ex)
        {
            Log.Error("Reading the pages for Excel failed: " + ex);
            await Message("Cannot export", ex.Message);
            return;
        }
        // Said before anything is written: a workbook with nothing in it helps nobody.
        if (!model.Pages.Any(p => p.Blocks.OfType<ExportTable>().Any()))
        {
            ShowStatus("No tables found.", 4);
            await Message("No tables", "This document has no tables to put in a spreadsheet. Export to Word takes its text.");
            return;
        }
        var path = await PickSavePathAsync("Excel workbook", ".xlsx");
        if (path == null) return;
        ShowStatus("Writing the workbook…", 120);
        try
        {
            await Task.Run(() => ExcelExporter.Write(model, path));
            Exported(path);
        }
        catch (Exception ex)
        {
            Log.Error("Export to Excel failed: " + ex);
            await Message("Cannot export", ex.Message);
        }
    }

    private void Exported(string path)
    {
        ShowStatus("Exported as " + Path.GetFileName(path) + ".", 6);
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Warn("Opening the export failed: " + ex.Message); }
    }
}
