/*
 * Commands for the main window that collect input through pickers or dialogs and then hand the
 * work to the active document or to the PDF library. Merging loads each picked file, joins them in
 * pick order, writes the result off the UI thread and then opens it. OCR and find-all redaction
 * both act on the document in Active and then call UpdateChrome. Opening several files awaits each
 * one in turn. The default-app offer stores in Settings that it was asked, so it only appears
 * again when forced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using Garrobex.Pdf;
using DalraTor.Services;
using WinRT.Interop;

namespace DalraTor;

public sealed partial class MainWindow : Window
{
    /// <summary>Merge several picked PDFs into one new file, in pick order, then open the result.</summary>
    private async Task MergeAsync()
    {
        // A desktop WinUI picker needs the window handle before it can be shown, so it is
        // initialized right after it is created.
        var pick = new FileOpenPicker(); InitializeWithWindow.Initialize(pick, WindowNative.GetWindowHandle(this));
        pick.FileTypeFilter.Add(".pdf");
        var files = await pick.PickMultipleFilesAsync();
        // Cancelling returns an empty list, so the method ends before the save picker is shown.
        if (files.Count == 0) return;                       // cancelled
        var save = new FileSavePicker { SuggestedFileName = "Merged" };
        InitializeWithWindow.Initialize(save, WindowNative.GetWindowHandle(this));
        save.FileTypeChoices.Add("PDF document", new List<string> { ".pdf" });
        var target = await save.PickSaveFileAsync();
        if (target == null) return;                         // cancelled
        try
        {
            // The paths are copied into a list first, so the background work uses plain strings
            // instead of the picked file objects.
            var paths = files.Select(f => f.Path).ToList();
            // Every file is loaded in pick order, the documents are merged and the result is saved
            // on the thread pool. This keeps the window responsive during large merges.
            await Task.Run(() => Garrobex.Pdf.Writing.PdfWriter.Save(
                Garrobex.Pdf.Document.PageOperations.Merge(paths.Select(p => Garrobex.Pdf.Document.PdfDocument.Load(p)).ToList()), target.Path));
            await OpenFileAsync(target.Path, null);
        }
        catch (PdfPasswordException)
        {
            // This specific catch must come before the general one, because C# rejects a more
            // specific catch placed after a general one.
            await ShowMessageAsync("Protected file", "One of the files needs a password. Open it first and save an unprotected copy, then merge.");
        }
        catch (Exception ex)
        {
            Log.Error("Merge failed: " + ex);
            await ShowMessageAsync("Cannot merge", ex.Message);
        }
    }

    /// <summary>Recognize the text of scanned pages with Windows OCR, on all pages or just the current one.</summary>
    private async Task RecognizeTextAsync()
    {
        var doc = Active;
        if (doc == null) return;
        // Both radio buttons share one GroupName, so checking one clears the other, and All pages
        // starts checked.
        var allPages = new RadioButton { Content = $"All pages ({doc.PageCount})", IsChecked = true, GroupName = "OcrScope" };
        // CurrentPage is zero-based, so 0 is shown as "page 1".
        var thisPage = new RadioButton { Content = $"This page only (page {doc.CurrentPage + 1})", GroupName = "OcrScope" };
        var skipText = new CheckBox { Content = "Skip pages that already contain text", IsChecked = true, Margin = new Thickness(0, 8, 0, 0) };
        string languages = OcrService.LanguagesDescription;
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock { Text = "Recognizes the text in scanned pages with Windows OCR and adds an invisible text layer, so the pages become searchable, selectable and editable.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        panel.Children.Add(allPages);
        panel.Children.Add(thisPage);
        panel.Children.Add(skipText);
        panel.Children.Add(new TextBlock
        {
            Text = languages.Length > 0 ? "Languages: " + languages : "No OCR language is installed (Windows Settings > Time & language > Language & region).",
            FontSize = 12,
            Foreground = new SolidColorBrush(Colors.Gray),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        });
        var dialog = new ContentDialog { Title = "Recognize text (OCR)", Content = panel, PrimaryButtonText = "Recognize", CloseButtonText = "Cancel", XamlRoot = Root.XamlRoot, DefaultButton = ContentDialogButton.Primary };
        // Cancel, Escape and any other non-primary result all leave the document untouched.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // The current-page option is never read directly: a false all-pages flag means the
        // page-only button was chosen.
        await doc.RecognizeTextAsync(allPages.IsChecked == true, skipText.IsChecked == true);
        UpdateChrome();
    }

    /// <summary>Offer once (or always when <paramref name="force"/> is set) to open the Windows Default apps page.</summary>
    private async Task OfferDefaultHandlerAsync(bool force)
    {
        // The flag is set and saved before the dialog is shown, so declining or closing the dialog
        // still counts as asked.
        if (!force && Settings.Current.AskedDefaultHandler) return;
        Settings.Current.AskedDefaultHandler = true;
        Settings.Save();
        var dialog = new ContentDialog
        {
            Title = "Default PDF app",
            Content = "Windows lets you choose the default app for .pdf files in Settings. Open the Default apps page now and pick DalraTor for .pdf?",
            PrimaryButtonText = "Open Settings",
            CloseButtonText = "Not now",
            XamlRoot = Root.XamlRoot,
            DefaultButton = ContentDialogButton.Primary
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Any exception from launching Settings is ignored, so the command ends without a message.
        try { await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:defaultapps?registeredAppUser=DalraTor")); } catch { }
    }

    private async Task OpenFilesAsync()
    {
        var pick = new FileOpenPicker(); InitializeWithWindow.Initialize(pick, WindowNative.GetWindowHandle(this));
        pick.FileTypeFilter.Add(".pdf");
        pick.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
        var files = await pick.PickMultipleFilesAsync();
        // Files open one at a time, each awaited before the next. A cancelled picker gives an
        // empty list and opens nothing.
        foreach (var f in files) await OpenFileAsync(f.Path, null);
    }

    /// <summary>Mark every occurrence of a text for redaction; the marks are applied later with Apply redactions.</summary>
    private async void RedactFindAll_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is shown unless RedactionReady allows it.
        if (!RedactionReady()) return;
        var doc = Active;
        var find = new TextBox { Header = "Text to remove everywhere in this document", Width = 340 };
        var matchCase = new CheckBox { Content = "Match case", Margin = new Thickness(0, 8, 0, 0) };
        var panel = new StackPanel { Width = 360 };
        panel.Children.Add(find);
        panel.Children.Add(matchCase);
        var dialog = new ContentDialog { Title = "Find and mark every occurrence", Content = panel, PrimaryButtonText = "Mark", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary, XamlRoot = Root.XamlRoot };
        // An empty search text ends the command even when Mark was pressed.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || find.Text.Length == 0) return;
        // The returned count drives the message. For example, 1 gives "1 occurrence" and 3 gives
        // "3 occurrences".
        int count = doc.MarkAllOccurrences(find.Text, matchCase.IsChecked == true);
        UpdateChrome();
        if (count == 0) await ShowMessageAsync("Not found", $"“{find.Text}” does not appear in this document.");
        else await ShowMessageAsync("Marked", $"{count} occurrence{(count == 1 ? "" : "s")} marked. Check them on the page, then choose Apply redactions.");
    }
}
