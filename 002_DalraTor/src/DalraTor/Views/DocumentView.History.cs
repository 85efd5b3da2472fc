/*
 * Fills the form properties pane from the selected widget's field, and writes the pane's edits
 * back into that field's dictionary before reloading the form and reselecting the same widget.
 * Undo and redo are snapshot based: Remember serializes the whole document to bytes before a
 * change, and Undo or Redo pushes the current bytes onto the opposite stack and reloads the
 * document from the popped snapshot. The _restoring flag stops that reload from recording history
 * of its own. Text recognition renders pages through the background worker, recognizes words and
 * writes them into a text layer, all under one undo step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.AppNotifications;
using DalraTor.Services;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Editing;
using Garrobex.Pdf.Forms;
using Garrobex.Pdf.Graphics;
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Text;
using Garrobex.Pdf.Writing;

namespace DalraTor.Views;

public sealed partial class DocumentView
{
    // ===== Form pane: properties of the selected field =====

    private void UpdateFormPane()
    {
        // The flag stays set while the controls are filled, and the finally block clears it,
        // including on the early return when nothing is selected.
        _updatingPane = true;
        try
        {
            // The count is of terminal fields and is blank when no form is loaded.
            FormFieldCount.Text = _form == null ? "" : $"{_form.TerminalFields.Count()} fields";
            var w = _selectedWidget;
            PropsPanel.Visibility = w == null ? Visibility.Collapsed : Visibility.Visible;
            NoSelectionText.Visibility = w == null ? Visibility.Visible : Visibility.Collapsed;
            // With no selected widget only the empty-state text is shown, and the property
            // controls keep whatever values they last had.
            if (w == null) return;
            var fld = w.Field;
            PropName.Text = fld.FullName;
            // A text field is shown as "Multiline text" when its Multiline flag is set, and any
            // type not listed falls back to the enum name.
            PropType.Text = fld.Type switch
            {
                FieldType.Text => fld.Flags.HasFlag(FieldFlags.Multiline) ? "Multiline text" : "Text field",
                FieldType.CheckBox => "Check box",
                FieldType.RadioButton => "Radio button",
                FieldType.ComboBox => "Dropdown",
                FieldType.ListBox => "List box",
                FieldType.PushButton => "Button",
                FieldType.Signature => "Signature",
                _ => fld.Type.ToString()
            };
            PropTooltip.Text = fld.TooltipText ?? "";
            PropRequired.IsChecked = fld.IsRequired;
            PropReadOnly.IsChecked = fld.IsReadOnly;
            // Only text and combo fields get a default value box; other types get empty text and
            // the box is hidden.
            PropDefault.Text = fld.Type is FieldType.Text or FieldType.ComboBox ? fld.Value : "";
            PropDefault.Visibility = fld.Type is FieldType.Text or FieldType.ComboBox ? Visibility.Visible : Visibility.Collapsed;
            PropOptions.Text = string.Join("\n", fld.Options.Select(o => o.Display));
            PropOptionsPanel.Visibility = fld.Type is FieldType.ComboBox or FieldType.ListBox ? Visibility.Visible : Visibility.Collapsed;
            PropMultiline.IsChecked = fld.Flags.HasFlag(FieldFlags.Multiline);
            PropComb.IsChecked = fld.Flags.HasFlag(FieldFlags.Comb);
            // A zero or negative MaxLength shows as blank, which ApplyProps_Click reads back as
            // removing MaxLen.
            PropMaxLen.Text = fld.MaxLength > 0 ? fld.MaxLength.ToString() : "";
            PropTextPanel.Visibility = fld.Type == FieldType.Text ? Visibility.Visible : Visibility.Collapsed;
            // Quadding is clamped to the three alignment choices, so a stored 5 shows as index 2
            // and a negative value as index 0.
            PropAlign.SelectedIndex = Math.Clamp(fld.Quadding, 0, 2);
            // A font size of 0 shows as "Auto"; when applied, "Auto" fails to parse, gives 0 again
            // and round-trips unchanged.
            PropFontSize.Text = fld.DA.FontSize > 0 ? PdfNumber.FormatReal(fld.DA.FontSize) : "Auto";

            // The calculate script is recognized by its quoted function name, checked in the order
            // SUM, PRD, AVG, MIN, MAX, matching the funcs array in ApplyProps_Click; a missing or
            // unrecognized script gives index 0.
            var calc = FieldCalculator.GetScript(fld, "C") ?? "";
            PropCalc.SelectedIndex = calc.Contains("\"SUM\"") ? 1 : calc.Contains("\"PRD\"") ? 2 :
                calc.Contains("\"AVG\"") ? 3 : calc.Contains("\"MIN\"") ? 4 : calc.Contains("\"MAX\"") ? 5 : 0;
            // Field names come from the first Array(...) in the script, so Array("a", "b") becomes
            // "a, b" after trimming spaces and quotes.
            var m = Regex.Match(calc, @"Array\s*\(([^)]*)\)");
            PropCalcFields.Text = m.Success ? string.Join(", ", m.Groups[1].Value.Split(',').Select(s => s.Trim().Trim('"'))) : "";
            PropCalcPanel.Visibility = fld.Type == FieldType.Text ? Visibility.Visible : Visibility.Collapsed;

            var fmt = FieldCalculator.GetScript(fld, "F") ?? "";
            // Any AFNumber_Format call gives index 1 unless it contains a quoted "$", which gives
            // 2. The AFDate_FormatEx call written by ApplyProps_Click also matches "AFDate_Format"
            // and so gives 4.
            PropFormat.SelectedIndex = fmt.Contains("AFNumber_Format") ? (fmt.Contains("\"$\"") ? 2 : 1) :
                fmt.Contains("AFPercent_Format") ? 3 : fmt.Contains("AFDate_Format") ? 4 : 0;
        }
        finally { _updatingPane = false; }
    }

    private void ApplyProps_Click(object sender, RoutedEventArgs e)
    {
        if (_form == null || _selectedWidget == null || _doc == null) return;
        // Remember runs before any dictionary edit, so the undo step holds the field as it was.
        Remember("change a field");
        var fld = _selectedWidget.Field;
        try
        {
            // Name.
            var newName = PropName.Text.Trim();
            // The name is only rewritten for a field without a parent, and only when the trimmed
            // text is non-empty and differs from the partial name.
            if (newName.Length > 0 && newName != fld.PartialName && fld.Parent == null)
                fld.Dictionary.SetText((PdfName)"T", newName);
            // An empty tooltip removes TU rather than storing an empty string.
            if (PropTooltip.Text.Trim().Length > 0) fld.Dictionary.SetText((PdfName)"TU", PropTooltip.Text.Trim());
            else fld.Dictionary.Remove((PdfName)"TU");

            // Flags.
            var flags = fld.Flags;
            // The local helper sets or clears one bit in the local copy, and the result is written
            // once as Ff below.
            void SetFlag(FieldFlags bit, bool on) { if (on) flags |= bit; else flags &= ~bit; }
            SetFlag(FieldFlags.Required, PropRequired.IsChecked == true);
            SetFlag(FieldFlags.ReadOnly, PropReadOnly.IsChecked == true);
            // Multiline, Comb and MaxLen are only touched for text fields; for other types those
            // existing bits are kept.
            if (fld.Type == FieldType.Text)
            {
                SetFlag(FieldFlags.Multiline, PropMultiline.IsChecked == true);
                SetFlag(FieldFlags.Comb, PropComb.IsChecked == true);
                // Non-numeric, zero or negative input removes MaxLen.
                if (int.TryParse(PropMaxLen.Text.Trim(), out int ml) && ml > 0) fld.Dictionary.Set((PdfName)"MaxLen", ml);
                else fld.Dictionary.Remove((PdfName)"MaxLen");
            }
            fld.Dictionary.Set((PdfName)"Ff", (int)flags);
            fld.Dictionary.Set((PdfName)"Q", PropAlign.SelectedIndex);

            // Default appearance and default value.
            var da = fld.DA;
            // Unparsable text such as "Auto" leaves fs at 0. The font name, colour and colour
            // operator are kept from the current DA.
            double.TryParse(PropFontSize.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double fs);
            fld.Dictionary.SetText((PdfName)"DA", new DefaultAppearance(da.FontName, fs, da.Color, da.ColorOperator).ToDaString());
            if (fld.Type is FieldType.ComboBox or FieldType.ListBox)
            {
                // The option list is rebuilt from scratch with one string per non-blank line, and
                // carriage returns are stripped so CRLF input splits cleanly.
                var opts = new PdfArray(_doc);
                foreach (var line in PropOptions.Text.Replace("\r", "").Split('\n'))
                    if (line.Trim().Length > 0) opts.Add(new PdfString(line.Trim()));
                fld.Dictionary.Set((PdfName)"Opt", opts);
            }

            // Calculation and formatting scripts.
            if (fld.Type == FieldType.Text)
            {
                string[] funcs = { "", "SUM", "PRD", "AVG", "MIN", "MAX" };
                // The clamp maps an unselected combo (-1) to "", which removes the calculate
                // action.
                string f = funcs[Math.Clamp(PropCalc.SelectedIndex, 0, funcs.Length - 1)];
                // Reusing the existing AA keeps its other entries, and a new dictionary is only
                // stored if it ends up non-empty.
                var aa = fld.Dictionary.GetDictionary((PdfName)"AA") ?? new PdfDictionary(_doc);
                if (f.Length > 0)
                {
                    var names = PropCalcFields.Text.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0);
                    var js = new PdfDictionary(_doc); js.Set((PdfName)"S", "JavaScript");
                    // For example, SUM with fields "a, b" produces AFSimple_Calculate("SUM", new
                    // Array("a", "b")); which UpdateFormPane parses back into the same choices.
                    js.SetText((PdfName)"JS", $"AFSimple_Calculate(\"{f}\", new Array({string.Join(", ", names.Select(n => '"' + n + '"'))}));");
                    aa.Set((PdfName)"C", js);
                    var co = _form.Dictionary.GetArray((PdfName)"CO");
                    if (co == null) { co = new PdfArray(_doc); _form.Dictionary.Set((PdfName)"CO", co); }
                    // The field is added to the form's CO array at most once, compared after
                    // resolving references, and the array is created when absent.
                    if (!co.Any(x => _doc.Resolve(x) == fld.Dictionary)) co.Add(_doc.EnsureIndirect(fld.Dictionary));
                    if (!_doc.MarkDirty(_form.Dictionary)) _doc.MarkCatalogDirty();
                }
                else aa.Remove((PdfName)"C");

                // These indexes mirror the ones UpdateFormPane recognizes, and index 0 or an
                // unselected combo removes F.
                string format = PropFormat.SelectedIndex switch
                {
                    1 => @"AFNumber_Format(2, 0, 0, 0, """", true);",
                    2 => @"AFNumber_Format(2, 0, 0, 0, ""$"", true);",
                    3 => @"AFPercent_Format(1, 0);",
                    4 => @"AFDate_FormatEx(""yyyy-mm-dd"");",
                    _ => null
                };
                if (format != null)
                {
                    var js = new PdfDictionary(_doc); js.Set((PdfName)"S", "JavaScript"); js.SetText((PdfName)"JS", format);
                    aa.Set((PdfName)"F", js);
                }
                else aa.Remove((PdfName)"F");

                // An emptied AA is removed rather than left as an empty dictionary.
                if (aa.Count > 0) fld.Dictionary.Set((PdfName)"AA", aa);
                else fld.Dictionary.Remove((PdfName)"AA");
            }
            // SetValue runs only when the text differs, so an unchanged value is not rewritten.
            if ((fld.Type == FieldType.Text || fld.Type == FieldType.ComboBox) && PropDefault.Text != fld.Value)
                fld.SetValue(PropDefault.Text);
            _doc.MarkDirty(fld.Dictionary);
            _form.RegenerateAppearances(fld);

            LoadForm();
            // LoadForm rebuilds the field objects, so the widget is found again by its dictionary;
            // this is null if none matches.
            _selectedWidget = _form.TerminalFields.SelectMany(x => x.Widgets).FirstOrDefault(w => w.Dictionary == _selectedWidget.Dictionary);
            FormStatus.Text = "Properties applied.";
            AfterFieldEdit(_currentPage);
            // Refreshing from the reloaded field shows what was actually stored.
            UpdateFormPane();
        }
        catch (Exception ex) { Log.Error("Apply properties failed: " + ex); FormStatus.Text = "Could not apply: " + ex.Message; }
    }

    private void FieldType_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement el || el.Tag is not string kind) return;
        // "Multiline" is the only tag that sets the multiline option, and unknown tags fall back
        // to a text field.
        _newFieldMultiline = kind == "Multiline";
        _newFieldType = kind switch
        {
            "Multiline" => FieldType.Text,
            "Check" => FieldType.CheckBox,
            "Radio" => FieldType.RadioButton,
            "Combo" => FieldType.ComboBox,
            "List" => FieldType.ListBox,
            "Signature" => FieldType.Signature,
            "Button" => FieldType.PushButton,
            _ => FieldType.Text
        };
        // A new group name is generated each time the radio tool is picked.
        if (_newFieldType == FieldType.RadioButton) _newRadioGroup = UniqueName("Choice");
        // The toggle buttons behave like a radio group, so only the clicked one stays checked.
        foreach (var b in FieldTypePanel.Children.OfType<Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>())
            b.IsChecked = ReferenceEquals(b, sender);
        FormStatus.Text = $"Click or drag on the page to place a {kind.ToLowerInvariant()} field.";
    }

    private void AutoDetect_Click(object sender, RoutedEventArgs e) => AutoDetectFields();
    private void DeleteField_Click(object sender, RoutedEventArgs e) => DeleteSelectedField();
    private void ClosePrepare_Click(object sender, RoutedEventArgs e) => SetPrepareMode(false);

    // ===== Undo and redo =====

    private readonly List<Snapshot> _undo = new(), _redo = new();
    /// <summary>
    /// This flag is set during Restore, so the document reload it performs cannot record steps
    /// through Remember.
    /// </summary>
    private bool _restoring;
    /// <summary>
    /// This is set once Restore has replaced the document and reset by ClearHistory.
    /// </summary>
    private bool _historyRewrote;

    /// <summary>True while a text box holds uncommitted typing.</summary>
    public bool IsTextEntryActive =>
        _activeEditor != null || _textEditBox != null;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string? UndoLabel => _undo.Count > 0 ? _undo[^1].Label : null;
    public string? RedoLabel => _redo.Count > 0 ? _redo[^1].Label : null;
    public event EventHandler? HistoryChanged;

    /// <summary>Remembers the document as it is now, under the name of the change
    /// about to be made. Call BEFORE changing anything.</summary>
    public void Remember(string label)
    {
        // No step is recorded when there is no document or while a restore is running.
        if (_doc == null || _restoring) return;
        try
        {
            byte[] bytes = SnapshotBytes();
            _undo.Add(new Snapshot(label, bytes, _currentPage, _zoom));
            // A new change makes any redo chain invalid.
            _redo.Clear();
            TrimHistory();
            HistoryChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) { Log.Warn($"No undo step for “{label}”: " + ex.Message); }
    }

    /// <summary>The document as it is now, with a live form's current data, for the history.</summary>
    private byte[] SnapshotBytes()
    {
        // Live form data is stored into the document first, so the snapshot includes values typed
        // into it.
        Xfa?.StoreData();
        return PdfWriter.ToBytes(_doc!);
    }

    private void TrimHistory()
    {
        // Size is summed over both stacks, but only undo steps are dropped, oldest first.
        long total = _undo.Sum(s => (long)s.Bytes.Length) + _redo.Sum(s => (long)s.Bytes.Length);
        // When the newest snapshot exceeds HugeDocument, only one undo step is kept. The byte cap
        // never removes the last remaining step; for example, with three steps over MaxBytes,
        // index 0 is dropped until the total fits or one step is left.
        bool huge = _undo.Count > 0 && _undo[^1].Bytes.Length > HugeDocument;
        int maxSteps = huge ? 1 : MaxSteps;
        while (_undo.Count > maxSteps || (total > MaxBytes && _undo.Count > 1))
        {
            total -= _undo[0].Bytes.Length;
            _undo.RemoveAt(0);
        }
    }

    public void ClearHistory()
    {
        _undo.Clear(); _redo.Clear(); _historyRewrote = false;
        HistoryChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Undo()
    {
        if (_undo.Count == 0 || _doc == null) { ShowStatus("There is nothing to undo.", 3); return; }
        var step = _undo[^1]; _undo.RemoveAt(_undo.Count - 1);
        // The current state goes to redo before restoring; if serializing fails, the undo still
        // happens but cannot be redone.
        try { _redo.Add(new Snapshot(step.Label, SnapshotBytes(), _currentPage, _zoom)); } catch (Exception ex) { Log.Warn("Nothing to redo after this undo: " + ex.Message); }
        Restore(step, "Undone: " + step.Label + ".");
    }

    public void Redo()
    {
        if (_redo.Count == 0 || _doc == null) { ShowStatus("There is nothing to redo.", 3); return; }
        var step = _redo[^1]; _redo.RemoveAt(_redo.Count - 1);
        // This mirrors Undo: the current state goes to the undo stack before the redo snapshot is
        // loaded.
        try { _undo.Add(new Snapshot(step.Label, SnapshotBytes(), _currentPage, _zoom)); } catch (Exception ex) { Log.Warn("This will not be undoable again: " + ex.Message); }
        Restore(step, "Redone: " + step.Label + ".");
    }

    private void Restore(Snapshot step, string message)
    {
        try
        {
            _restoring = true;
            // The snapshot is reloaded with the current document's password, and FilePath is kept
            // so the view still refers to the same file.
            var document = PdfDocument.Load(step.Bytes, _doc?.Password);
            Load(document, FilePath);
            _historyRewrote = true;
            // The saved page is clamped to the restored page count, so page 9 in a 5-page document
            // becomes 4, and an empty document gives 0.
            _currentPage = Math.Clamp(step.Page, 0, Math.Max(0, _pages.Count - 1));
            SetZoom(step.Zoom);
            GoToPage(_currentPage);
            ModifiedChanged?.Invoke(this, EventArgs.Empty);
            HistoryChanged?.Invoke(this, EventArgs.Empty);
            ShowStatus(message, 4);
        }
        catch (Exception ex)
        {
            Log.Error("Undo failed: " + ex);
            ShowStatus("That step could not be undone: " + ex.Message, 8);
        }
        finally { _restoring = false; }
    }

    private bool _ocrRunning;

    /// <summary><c>true</c> while <c>RecognizeTextAsync</c> is in progress.</summary>
    public bool IsOcrRunning => _ocrRunning;

    /// <summary>Renders one page at OCR scale for text recognition.</summary>
    private Task<Bitmap?> RenderForOcrAsync(int pageIndex, double scale)
    {
        // Running continuations asynchronously keeps awaiting code from running inline inside the
        // worker's completion callback.
        var tcs = new TaskCompletionSource<Bitmap?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Without a worker the task completes at once with null, which RecognizeTextAsync treats
        // as a page to pass over.
        if (_worker == null) { tcs.SetResult(null); return tcs.Task; }
        _worker.Enqueue(new RenderJob
        {
            PageIndex   = pageIndex,
            Scale       = scale,
            Kind        = RenderKind.Page,
            Priority    = -2,
            ExtraRotation = 0,
            KeepAlive   = true,
            Completed   = (bmp, _) => tcs.TrySetResult(bmp),
        });
        return tcs.Task;
    }

    public async Task RecognizeTextAsync(bool allPages, bool skipPagesWithText)
    {
        // The method returns silently if another recognition is already running, since _ocrRunning
        // guards against reentry.
        if (_doc == null || _worker == null || _ocrRunning) return;
        // Pending edits are committed first, so they are part of the undo snapshot.
        CommitPendingEdits();
        if (!OcrService.IsAvailable)
        {
            ShowStatus("No OCR language is installed. Add a language in Windows Settings > Time & language > Language & region.", 8);
            return;
        }
        // One undo step covers the whole run across all pages.
        Remember("recognise text");
        _ocrRunning = true;
        int wordsTotal = 0, pagesDone = 0, pagesSkipped = 0;
        try
        {
            var indexes = allPages ? Enumerable.Range(0, _pages.Count).ToList() : new List<int> { _currentPage };
            // The writer is created once and reused across later runs.
            _ocrWriter ??= new OcrLayerWriter(_doc);
            foreach (int pi in indexes)
            {
                var page = _doc.Pages[pi];
                if (skipPagesWithText)
                {
                    // GetText runs on the thread pool. A page counts as having text if any glyph
                    // that is not invisible has non-blank text.
                    var txt = await Task.Run(() => _worker.GetText(pi));
                    if (txt.Glyphs.Any(g => !g.IsInvisible && g.Text.Trim().Length > 0)) { pagesSkipped++; continue; }
                }
                ShowStatus($"Recognizing text on page {pi + 1} of {_pages.Count}…", 120);
                double scale = OcrService.ScaleFor(page);
                var bmp = await RenderForOcrAsync(pi, scale);
                // A page that failed to render is counted neither as done nor as skipped.
                if (bmp == null) continue;
                var words = await OcrService.RecognizeAsync(page, bmp, scale);
                // Apply returns the number of words written, which is added to the total.
                if (words.Count > 0) wordsTotal += _ocrWriter!.Apply(page, words);
                pagesDone++;
            }
            // After all pages the layer is flushed and the worker and block cache are reset, so
            // RequestRenders draws pages that include the new text.
            _ocrWriter?.Flush();
            _worker.Reset();
            _blockCache.Clear();
            RequestRenders();
            // The document is reported as modified only when some words were written.
            if (wordsTotal > 0) ModifiedChanged?.Invoke(this, EventArgs.Empty);
            string skipped = pagesSkipped > 0 ? $" {pagesSkipped} page(s) already had text and were skipped." : "";
            ShowStatus(wordsTotal > 0
                ? $"Recognized {wordsTotal} words on {pagesDone} page(s). The text is now searchable and editable.{skipped}"
                : $"No text was recognized." + skipped, 8);
            Log.Info($"OCR: {wordsTotal} words, {pagesDone} pages, {pagesSkipped} skipped");
        }
        catch (Exception ex) { Log.Error("OCR failed: " + ex); ShowStatus("Text recognition failed: " + ex.Message, 8); }
        finally
        {
            // The flag is cleared even after a failure, so a later run can start.
            _ocrRunning = false;
        }
    }
}
