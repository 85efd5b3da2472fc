/*
 * Inserts pages from other PDF files into the open document and writes a PDF/A copy of it. It also
 * holds two small dialog helpers used across the view's partial files. Page insertion edits `_doc`
 * in place, one chosen file after another, and refreshes the view once at the end without saving.
 * The PDF/A path serializes and reloads the document on a background thread, converts and saves
 * that copy, and leaves the open document untouched. Afterwards it reports whether the copy
 * conforms, and what was fixed and what still blocks conformance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DalraTor.Services;
using global::Windows.Storage.Pickers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Garrobex.Pdf;
using Garrobex.Pdf.Accessibility;
using Garrobex.Pdf.Document;
using WinRT.Interop;

namespace DalraTor.Views;

/// <summary>
/// One open document.
/// </summary>
public sealed partial class DocumentView : UserControl, Garrobex.Pdf.Xfa.Runtime.IXfaHost
{
        /// <summary>
        /// Inserts pages from other PDF files after the given page. This saves nothing.
        /// </summary>
        public async Task ImportPagesIntoAsync(int afterIndex)
        {
                // Without an open document the method returns. A cancelled picker returns an empty
                // list, which also ends it before anything is changed.
                if (_doc == null) return;

                var picker = new FileOpenPicker();
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow));
                picker.FileTypeFilter.Add(".pdf");
                var files = await picker.PickMultipleFilesAsync();
                if (files.Count == 0) return;

                // Called once for the whole batch, before any page is inserted, with a singular or
                // plural label depending on how many files were picked.
                Remember(files.Count == 1 ? "insert pages from a file" : "insert pages from files");

                // `after` is the insertion index for the first file, and `inserted` grows with
                // each file so the next file lands after the previous file's pages. With
                // `afterIndex` 2 and a first file of 3 pages, those pages go to indices 3–5 and
                // the second file starts at 6.
                int after = afterIndex + 1, inserted = 0;
                // Each file has its own try block, so one failing file is reported and skipped
                // while the others are still inserted.
                foreach (var file in files)
                        try
                        {
                                // Blocking read, on the thread that can afford it.
                                var other = await Task.Run(() => PdfDocument.Load(file.Path));
                                // `ImportPages` returns how many pages it inserted, and that count
                                // moves the insertion point for the next file.
                                inserted += PageOperations.ImportPages(_doc, other, Enumerable.Range(0, other.PageCount), after + inserted);
                        }
                        catch (PdfPasswordException)
                        {
                                // Protected documents are skipped.
                                await Message("Protected file", $"{file.Name} needs a password and was skipped.");
                        }
                        catch (Exception ex)
                        {
                                Log.Error("Insert from file failed: " + ex);
                                await Message("Cannot insert", $"{file.Name}: {ex.Message}");
                        }

                // Runs even if every file failed, and moves to the first inserted page's position.
                RefreshAfterEdit(goToPage: after);
        }

        /// <summary>
        /// Shows a one-button dialog and waits until it is closed.
        /// </summary>
        private async Task Message(string title, string text)
        {
                await new ContentDialog
                {
                        Title = title, Content = text,
                        CloseButtonText = "OK", XamlRoot = XamlRoot,
                }.ShowAsync();
        }

        /// <summary>
        /// Suggests the open file's name with the given type and extension. It returns null when
        /// the picker is cancelled.
        /// </summary>
        private async Task<string> PickSavePathAsync(string kind, string extension)
        {
                var picker = new FileSavePicker { SuggestedFileName = Path.GetFileNameWithoutExtension(FilePath) };
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow));
                picker.FileTypeChoices.Add(kind, new List<string> { extension });
                return (await picker.PickSaveFileAsync())?.Path;
        }

        /// <summary>
        /// PDF/A-2b by default. The picker suggests the open file's name with " (PDF-A)" added,
        /// so saving a second copy does not overwrite the original.
        /// </summary>
        public async Task SaveAsPdfAAsync()
        {
                if (_doc == null) return;

                // Index 1 becomes A2a. Every other index, including no selection, becomes A2b.
                var flavours = new ComboBox { Header = "Flavour", HorizontalAlignment = HorizontalAlignment.Stretch };
                flavours.Items.Add("PDF/A-2b — looks the same forever");
                flavours.Items.Add("PDF/A-2a — that, and readable by a screen reader");
                flavours.SelectedIndex = 0;
                // Starts from the document's stored title and falls back to the file name without
                // its extension.
                var title = new TextBox { Header = "Title", Text = DocumentInfo.Title(_doc) ?? Path.GetFileNameWithoutExtension(FilePath) };
                var language = new ComboBox { Header = "Language", HorizontalAlignment = HorizontalAlignment.Stretch };
                foreach (var (name, _) in Languages) language.Items.Add(name);
                // Prefers the document's own language and falls back to the UI culture. If that
                // culture is not in `Languages`, `FindIndex` gives -1 and `Math.Max` selects the
                // first entry instead.
                string current = DocumentInfo.Language(_doc) ?? System.Globalization.CultureInfo.CurrentUICulture.Name;
                language.SelectedIndex = Math.Max(0, Array.FindIndex(Languages, l => l.Culture == current));

                var panel = new StackPanel { Spacing = 10, MinWidth = 460 };
                panel.Children.Add(flavours);
                panel.Children.Add(title);
                panel.Children.Add(language);
                panel.Children.Add(new TextBlock
                {
                        TextWrapping = TextWrapping.Wrap, FontSize = Gap, Foreground = Grey,
                        Text = "PDF/A is the archival flavour: everything needed to draw the page has to be inside the file. "
                             + "If something in this document cannot be, the copy is still written — without the claim of "
                             + "conformance, because a file that says it is PDF/A and is not gets rejected by whoever checks it.",
                });

                if (await AppDialogs.ShowQueuedAsync(new ContentDialog
                        {
                                Title = "Save as PDF/A", Content = panel,
                                PrimaryButtonText = "Choose where…", CloseButtonText = "Cancel",
                                DefaultButton = ContentDialogButton.Primary, XamlRoot = XamlRoot,
                        }) != ContentDialogResult.Primary) return;

                // The suffix keeps the default suggestion from overwriting the file that is open.
                var picker = new FileSavePicker { SuggestedFileName = Path.GetFileNameWithoutExtension(FilePath) + " (PDF-A)" };
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow));
                picker.FileTypeChoices.Add("PDF document", new List<string> { ".pdf" });
                var destination = await picker.PickSaveFileAsync();
                if (destination == null) return;

                var flavour = flavours.SelectedIndex == 1 ? PdfAFlavour.A2a : PdfAFlavour.A2b;
                // `Math.Max` guards against a -1 selection in the same way as above. Both values
                // are read here, on the UI thread, before the background task starts.
                string chosenLanguage = Languages[Math.Max(0, language.SelectedIndex)].Culture, wantedTitle = title.Text;
                var source = _doc;

                ShowStatus("Writing the archival copy…", seconds: 120);
                try
                {
                        // The document is written to bytes and loaded again with its password, so
                        // the conversion changes an independent copy. The converted copy is saved
                        // to the destination and the conversion result is returned for the report.
                        var result = await Task.Run(() =>
                        {
                                // The copy is converted and written; the open document stays as it was.
                                var copy = PdfDocument.Load(Garrobex.Pdf.Writing.PdfWriter.ToBytes(source), source.Password);
                                var converted = PdfAConverter.Convert(copy, flavour, wantedTitle, chosenLanguage);
                                Garrobex.Pdf.Writing.PdfWriter.Save(copy, destination.Path);
                                return converted;
                        });
                        // The status line names the flavour only when the result claims
                        // conformance.
                        ShowStatus(result.Conforming ? $"Saved as {destination.Name}, conforming to PDF/A-{(flavour == PdfAFlavour.A2a ? "2a" : "2b")}."
                                                     : $"Saved as {destination.Name}, but it does not claim conformance.", seconds: 10);
                        // For a non-conforming copy, the dialog lists what the converter fixed
                        // (`Done`) and what still blocks conformance (`Remaining`).
                        if (!result.Conforming)
                                await Message("Saved, but not as PDF/A",
                                        "The copy was written and everything that could be fixed was:\n\n• " + string.Join("\n• ", result.Done) +
                                        "\n\nThese are still in the way:\n\n• " + string.Join("\n• ", result.Remaining));
                }
                catch (Exception ex)
                {
                        Log.Error("PDF/A save failed: " + ex);
                        await Message("Cannot save", ex.Message);
                }
        }
}
