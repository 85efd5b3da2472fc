/*
 * Implements the form host callbacks and carries the view's page-tool dialogs through to the
 * library calls that do the work. For a form, it asks the reader a question, lets them pick an
 * external data file, or asks for replacement text, each through a dialog owned by this view. The
 * nested state classes each hold the controls and values one dialog collects, plus a method that
 * runs the matching library operation on the open document or on a copy. Their fields are plain
 * public slots, so each one a method uses must be assigned before that method is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Garrobex.Pdf;
using Garrobex.Pdf.Accessibility;
using Garrobex.Pdf.Compare;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Editing;
using Garrobex.Pdf.Graphics;
using Garrobex.Pdf.Rendering;
using Garrobex.Pdf.Writing;
using WinRT.Interop;
using Windows.Storage;
using Windows.Storage.Pickers;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;

namespace DalraTor.Views;

public sealed partial class DocumentView : UserControl, Garrobex.Pdf.Xfa.Runtime.IXfaHost
{
    /// <summary>Asks the reader a question on behalf of a form.</summary>
    public async System.Threading.Tasks.Task<string?> AskAsync(
        string question, bool password = false, string defaultValue = "", string title = "")
    {
        // Both the success path and the catch settle this source with TrySetResult, so the awaited
        // task always completes with either the answer or null.
        var tcs = new System.Threading.Tasks.TaskCompletionSource<string?>();
        try
        {
            // The kind of control is chosen once here and tested again when the dialog closes, to
            // read the answer from Password or from Text.
            Microsoft.UI.Xaml.Controls.Control box = password
                ? new PasswordBox { Password = defaultValue }
                : new TextBox { Text = defaultValue };

            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(new TextBlock { Text = question, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(box);

            // A null, empty or whitespace title falls back to "Form question"; XamlRoot places the
            // dialog in this view's window.
            var dialog = new ContentDialog
            {
                Title = string.IsNullOrWhiteSpace(title) ? "Form question" : title,
                Content = panel,
                PrimaryButtonText = "OK",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot,
            };
            // Only the primary result yields the typed text, which may be empty; Cancel or
            // dismissing gives null.
            var result = await AppDialogs.ShowQueuedAsync(dialog);
            tcs.TrySetResult(result == ContentDialogResult.Primary
                ? (box is PasswordBox pb ? pb.Password : ((TextBox)box).Text)
                : null);
        }
        catch (System.Exception ex)
        {
            // A failure while building or showing the dialog is logged and reported as null, so
            // the form cannot tell it apart from a cancelled question.
            Services.Log.Warn("Form question failed: " + ex.Message);
            tcs.TrySetResult(null);
        }
        return await tcs.Task;
    }

    /// <summary>Show or hide the raw XFA preview.</summary>
    private void ToggleXfaPreview(object sender, RoutedEventArgs e)
    {
        // Visibility has only these two values, so each call reverses the previous state.
        xfaPreview.Visibility = xfaPreview.Visibility == Microsoft.UI.Xaml.Visibility.Visible
            ? Microsoft.UI.Xaml.Visibility.Collapsed
            : Microsoft.UI.Xaml.Visibility.Visible;
    }

    /// <summary>Ask the reader for an XDP or XML file.</summary>
    public async System.Threading.Tasks.Task<byte[]?> LoadExternalAsync()
    {
        var tcs = new System.Threading.Tasks.TaskCompletionSource<byte[]?>();
        try
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker();
            // A desktop WinUI picker needs its owner window handle before it is shown; here that
            // is the main window.
            WinRT.Interop.InitializeWithWindow.Initialize(
                picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
            // Besides .xdp and .xml, .xfd files are offered too.
            foreach (var type in new[] { ".xdp", ".xml", ".xfd" })
            {
                picker.FileTypeFilter.Add(type);
            }

            var file = await picker.PickSingleFileAsync();
            // A cancelled pick gives null; otherwise the whole file is read into memory.
            tcs.TrySetResult(file is null ? null : await System.IO.File.ReadAllBytesAsync(file.Path));
        }
        catch (System.Exception ex)
        {
            // Picker or read failures are logged and returned as null, the same value a cancelled
            // pick gives.
            Services.Log.Warn("Import failed: " + ex.Message);
            tcs.TrySetResult(null);
        }
        return await tcs.Task;
    }
    /// <summary>Asks for a replacement text in a dialog; null when cancelled.</summary>
    public async System.Threading.Tasks.Task<string?> AskReplacementAsync(
        string initial, string placeholder, string title)
    {
        var box = new TextBox
        {
            Text = initial,
            PlaceholderText = placeholder,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 120,
            Width = 380,
        };

        var dialog = new ContentDialog
        {
            Title = title,
            Content = box,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };

        // Open with the caret where the reader can start typing straight away.
        box.Loaded += (_, __) => box.Focus(FocusState.Programmatic);

        // Unlike AskAsync, this shows the dialog directly rather than through AppDialogs and has
        // no catch, so any exception from ShowAsync reaches the caller.
        var result = await dialog.ShowAsync();
        // Save returns the text even when it is empty; only Cancel or dismissal gives null.
        return result == ContentDialogResult.Primary ? box.Text : null;
    }

    /// <summary>Picks a picture to stamp and shows its name in place of the text.</summary>
    private sealed partial class ImagePick
    {
        /// <summary>
        /// Stays null until a file is read successfully; picture, text and clearPicture must be set
        /// before PickImage runs, since it writes to all three.
        /// </summary>
        public byte[]? image;
        public TextBlock picture;
        public TextBox text;
        public Button clearPicture;

        /// <summary>
        /// Being async void, it returns to its caller at the first await, and the result is left in
        /// image rather than returned.
        /// </summary>
        internal async void PickImage()
        {
            var picker = new FileOpenPicker();
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow));
            foreach (var type in new[] { ".png", ".jpg", ".jpeg" })
            {
                picker.FileTypeFilter.Add(type);
            }

            var file = await picker.PickSingleFileAsync();
            // Cancelling the picker leaves any earlier image and the controls unchanged.
            if (file is null)
            {
                return;
            }

            try
            {
                image = await File.ReadAllBytesAsync(file.Path);
                picture.Text = file.Name;
                // Disabling the text box lets the picture take the text's place, and revealing
                // clearPicture offers a way back.
                text.IsEnabled = false;
                clearPicture.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            }
            catch (Exception ex)
            {
                // On a read failure image keeps whatever it held before, and the message takes the
                // place of the file name.
                picture.Text = "Could not read that file: " + ex.Message;
            }
        }
    }

    /// <summary>Bates numbering choices and the preview of the first stamp.</summary>
    private sealed class BatesState
    {
        public TextBlock preview;
        public TextBox prefix;
        public TextBox suffix;
        public NumberBox start;
        public NumberBox digits;
        public int next;
        public DocumentView view;
        public BatesNumbering bates;
        public List<int> pages;

        internal void UpdatePreview()
        {
            // An empty NumberBox reports NaN, so start falls back to 1 and digits to 6; casting
            // truncates, so a start of 2.9 becomes 2.
            int first = double.IsNaN(start.Value) ? 1 : (int)start.Value;
            var sample = new BatesNumbering
            {
                Prefix = prefix.Text,
                Suffix = suffix.Text,
                Start = first,
                Digits = double.IsNaN(digits.Value) ? 6 : (int)digits.Value,
            };
            // Only the first number is previewed, built from a throwaway sample rather than from
            // bates.
            preview.Text = "Each page will be stamped " + sample.Format(first) + ", and the next page one higher.";
        }

        internal void OnPrefixChanged(object s, TextChangedEventArgs e) => UpdatePreview();

        internal void OnSuffixChanged(object s, TextChangedEventArgs e) => UpdatePreview();

        internal void OnStartChanged(NumberBox s, NumberBoxValueChangedEventArgs e) => UpdatePreview();

        internal void OnDigitsChanged(NumberBox s, NumberBoxValueChangedEventArgs e) => UpdatePreview();

        internal int Apply()
        {
            // Stamper.Apply's return value is kept in next for Describe, while Apply itself
            // reports the number of chosen pages, not a count from the stamper.
            next = Stamper.Apply(view._doc, bates, pages);
            return pages.Count;
        }

        /// <summary>
        /// Formats next with bates, so bates must be the numbering that Apply actually stamped, not
        /// the preview sample.
        /// </summary>
        internal string Describe(int count) =>
            view.Described(count) + " numbered. The next document should start at " + bates.Format(next) + ".";
    }

    /// <summary>Converts a copy of the document to PDF/A and saves it.</summary>
    private sealed class PdfAState
    {
        public string current;
        public PdfDocument source;
        public PdfAFlavour chosenFlavour;
        public string wantedTitle;
        public string chosenLanguage;
        public StorageFile file;

        /// <summary>
        /// Cultures match ordinally ignoring case, so "en-us" matches "EN-US".
        /// </summary>
        internal bool MatchesCurrent((string Label, string Culture) language) =>
            string.Equals(language.Culture, current, StringComparison.OrdinalIgnoreCase);

        internal PdfAConverter.Result Convert()
        {
            // Writing the source to bytes and loading them again gives a separate document, so the
            // conversion never alters the open one.
            var copy = PdfDocument.Load(PdfWriter.ToBytes(source, null), null);
            var result = PdfAConverter.Convert(copy, chosenFlavour, wantedTitle, chosenLanguage);
            // The converted copy is written to the chosen file before the converter's result is
            // returned for reporting.
            PdfWriter.Save(copy, file.Path, null);
            return result;
        }
    }

    /// <summary>Crops pages to their content or to given margins.</summary>
    private sealed class CropState
    {
        public DocumentView view;
        public List<int> pages;
        public double factor;
        public NumberBox left;
        public NumberBox bottom;
        public NumberBox right;
        public NumberBox top;

        /// <summary>
        /// Works on view._doc, the open document itself, not a copy.
        /// </summary>
        internal int CropToContent() => PageCropper.CropToContent(view._doc, pages, 9d);

        internal string DescribeContentCrop(int count) =>
            view.Described(count) + " cropped to what is drawn on them.";

        /// <summary>
        /// An empty box counts as a zero margin; otherwise the value is scaled by factor, so 0.5
        /// with a factor of 72 gives 36.
        /// </summary>
        internal double Points(NumberBox box) => (double.IsNaN(box.Value) ? 0d : box.Value) * factor;

        internal int Crop() =>
            PageCropper.Crop(view._doc, pages, Points(left), Points(bottom), Points(right), Points(top));

        /// <summary>
        /// A count of zero is reported as margins that would leave no page.
        /// </summary>
        internal string DescribeCrop(int count) =>
            count == 0
                ? "Nothing was cropped: those margins would leave no page."
                : view.Described(count) + " cropped.";
    }

    /// <summary>Saves the chosen pages as PNG files.</summary>
    private sealed class ImageExportState
    {
        public List<int> pages;
        public PdfDocument doc;
        public double resolution;
        public string baseName;
        public string target;

        internal int Export()
        {
            int written = 0;
            foreach (int page in pages)
            {
                // PDF user space has 72 units per inch, so the scale is resolution / 72; at 150 it
                // is about 2.08.
                var bitmap = PageRenderer.Render(doc.Pages[page], resolution / 72d);
                // A single page is saved as baseName.png; otherwise page index 2 becomes "baseName
                // - page 3.png", one-based.
                string name = pages.Count == 1 ? baseName + ".png" : $"{baseName} - page {page + 1}.png";
                bitmap.SavePng(Path.Combine(target, name));
                written++;
            }
            return written;
        }
    }

    /// <summary>Split choices, their summary and the split itself.</summary>
    private sealed class SplitState
    {
        public NumberBox every;
        public ComboBox how;
        public TextBox at;
        public DocumentView view;
        public TextBlock summary;
        public PdfDocument doc;
        public StorageFolder folder;
        public string baseName;
        public SplitMode mode;
        public int size;
        public List<int> chosen;

        internal void UpdateSummary()
        {
            // Index 1 reveals the "every" box and index 3 the "at" box; other modes hide both.
            every.Visibility = how.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            at.Visibility = how.SelectedIndex == 3 ? Visibility.Visible : Visibility.Collapsed;
            try
            {
                // The preview plans from view._doc and the live controls, whereas Split uses the
                // doc, mode, size and chosen fields, so those must be filled before Split runs; an
                // empty "every" falls back to 10.
                var plan = PageSplitter.Plan(
                    view._doc,
                    Mode(how.SelectedIndex),
                    (int)(double.IsNaN(every.Value) ? 10d : every.Value),
                    Chosen(at.Text));
                // At most four pieces are listed, one-based: FirstPage 0 with PageCount 3 reads
                // "pages 1-3", and more than four adds an ellipsis.
                summary.Text = plan.Count == 0
                    ? "That would produce no files."
                    : $"{plan.Count} file(s): "
                      + string.Join(", ", plan.Take(4).Select(p =>
                          p.PageCount == 1 ? $"page {p.FirstPage + 1}" : $"pages {p.FirstPage + 1}-{p.FirstPage + p.PageCount}"))
                      + (plan.Count > 4 ? ", …" : "");
            }
            catch
            {
                // Any exception while planning just clears the summary rather than showing an
                // error.
                summary.Text = "";
            }
        }

        internal void OnModeChanged(object s, SelectionChangedEventArgs e) => UpdateSummary();

        internal void OnEveryChanged(NumberBox s, NumberBoxValueChangedEventArgs e) => UpdateSummary();

        internal void OnAtChanged(object s, TextChangedEventArgs e) => UpdateSummary();

        /// <summary>
        /// Pieces are written into the chosen folder, named from baseName.
        /// </summary>
        internal List<PageSplitter.Piece> Split() =>
            PageSplitter.Split(doc, folder.Path, baseName, mode, size, chosen);
    }

    /// <summary>Loads another document and compares it with this one.</summary>
    private sealed class CompareState
    {
        public StorageFile file;
        public PdfDocument other;
        public PdfDocument mine;

        internal PdfDocument LoadOther() => PdfDocument.Load(file.Path, null);

        /// <summary>
        /// The loaded file is passed first and the open document second.
        /// </summary>
        internal Comparison Compare() => DocumentCompare.Compare(other, mine, 2000);
    }

    /// <summary>
    /// Opens the picked file as a document, without showing it.
    /// </summary>
    private sealed class LoadState
    {
        public StorageFile f;

        internal PdfDocument Load() => PdfDocument.Load(f.Path, null);
    }

    /// <summary>Saves the chosen pages as a new document.</summary>
    private sealed class ExtractState
    {
        public IReadOnlyList<int> indices;
        public StorageFile file;
        public PdfDocument doc;

        /// <summary>
        /// Extract builds a new document from the given indices, and only that document is saved;
        /// the open one is not written.
        /// </summary>
        internal void Save() => PdfWriter.Save(PageOperations.Extract(doc, indices), file.Path, null);
    }
}
