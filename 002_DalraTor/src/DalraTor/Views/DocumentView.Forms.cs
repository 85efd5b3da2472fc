/*
 * Lets the user fill in the PDF's AcroForm fields in place on the document view. A click is
 * hit-tested against form widgets. Checkboxes and radio buttons are set at once, and push buttons
 * run their action. Text, combo and list fields get a XAML editor placed over the widget on that
 * page's Editors canvas. The open editor is tracked through _activeEditor and _editingWidget, so
 * CommitEditor and CancelEditor know which one to write back or discard and remove. Value changes
 * call Remember before the field is set. They are followed by AfterFieldEdit, which re-renders
 * pages and raises ModifiedChanged.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using DalraTor.Services;
using Garrobex.Pdf.Content;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Forms;
using Garrobex.Pdf.Objects;

namespace DalraTor.Views;

public sealed partial class DocumentView
{
    /// <summary>
    /// False when no form is loaded, when the document has no AcroForm, or when the form has no
    /// terminal fields.
    /// </summary>
    public bool HasForm => _form?.Exists == true && _form.TerminalFields.Any();
    public bool PrepareMode => _prepareMode;
    public event EventHandler? PrepareModeChanged;

    private void LoadForm()
    {
        try
        {
            // A null document gives a null form; a failed load is caught below and also leaves
            // _form null.
            _form = _doc == null ? null : AcroForm.Load(_doc);
            // When the form asks for appearances to be regenerated, this happens once at load, and
            // the view reports itself modified because the document content changed.
            if (_form is { Exists: true } && _form.NeedAppearances)
            {
                _form.RegenerateAllAppearances();
                ModifiedChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Form load failed: " + ex.Message);
            _form = null;
        }
        // A loaded form object with no fields still shows "0 fields"; only a null form blanks the
        // label.
        FormFieldCount.Text = _form == null ? "" : $"{_form.TerminalFields.Count()} fields";
    }

    // ---------------- Filling ----------------

    private bool TryActivateWidgetAt(PageHost page, Point local)
    {
        // In prepare mode, or with no form, false is returned so the caller can handle the click
        // some other way.
        if (_form == null || _prepareMode) return false;
        // HitTest works in PDF user-space coordinates, so the view-local point is converted first.
        var (px, py) = ToUserSpace(page, local);
        var widget = _form.HitTest(page.Index, px, py);
        if (widget == null) return false;
        // The click counts as handled from here on, even if activation throws; a failed activation
        // cancels any half-placed editor.
        ClearSelection();
        try { ActivateWidget(widget, page); }
        catch (Exception ex) { Log.Error($"Activate field '{widget.Field.FullName}' failed: {ex}"); CancelEditor(); }
        return true;
    }

    private void ActivateWidget(FormWidget widget, PageHost page)
    {
        // Committing first saves any open editor's value before another widget toggles or opens,
        // which FocusNextField relies on when tabbing.
        CommitEditor();
        var field = widget.Field;
        // Read-only fields ignore activation entirely, with no undo step recorded.
        if (field.IsReadOnly) return;
        // Toggling a checkbox or radio IS filling in the form, so remember it.
        if (field.Type is FieldType.CheckBox or FieldType.RadioButton) Remember("tick a box");
        switch (field.Type)
        {
            case FieldType.CheckBox:
                // Turns the box on (the widget's own on state, or "Yes") when it is unchecked or
                // when NoToggleToOff is set; otherwise turns it "Off". For example, a checked box
                // with NoToggleToOff stays on.
                field.SetValue(!field.IsChecked || field.Flags.HasFlag(FieldFlags.NoToggleToOff)
                    ? widget.OnState ?? "Yes" : "Off");
                AfterFieldEdit(page.Index);
                XfaAfterEdit(widget, field.Value);
                break;
            case FieldType.RadioButton:
                // Always selects this widget's on state, so clicking an already selected radio
                // never clears the group.
                field.SetValue(widget.OnState ?? "Yes");
                AfterFieldEdit(page.Index);
                XfaAfterEdit(widget, widget.OnState ?? "Yes");
                break;
            case FieldType.Text:
                ShowTextEditor(widget, page);
                break;
            case FieldType.ComboBox:
                ShowComboEditor(widget, page);
                break;
            case FieldType.ListBox:
                ShowListEditor(widget, page);
                break;
            case FieldType.PushButton:
                RunButtonAction(widget);
                break;
        }
    }

    /// <summary>
    /// Maps the widget rectangle to view DIPs with the same page mapping used for glyph rectangles.
    /// </summary>
    private Rect WidgetRectDips(FormWidget w) => GlyphRectDips(w.PageIndex, w.Rect);

    private void PlaceEditor(FrameworkElement editor, FormWidget widget, PageHost page)
    {
        var r = WidgetRectDips(widget);
        Canvas.SetLeft(editor, r.X);
        Canvas.SetTop(editor, r.Y);
        // The 20-wide and 16-high minimums keep editors usable over very small widgets.
        editor.Width = Math.Max(20, r.Width);
        editor.MinHeight = Math.Max(16, r.Height);
        // ListView height is left alone here because ShowListEditor sets it before calling this.
        if (editor is not ListView) editor.Height = Math.Max(16, r.Height);
        page.Editors.Children.Add(editor);
        // Recording the editor and widget makes this the editor that CommitEditor, CancelEditor
        // and the focus handlers act on.
        _activeEditor = editor;
        _editingWidget = widget;
    }

    private double EditorFontSize(FormWidget widget)
    {
        var da = widget.Field.DA;
        // A positive DA size is used as is; auto size (0) is derived from the widget height. For
        // example, a height of 22 gives (22 - 4) / 1.18 ≈ 15.3, which is then clamped to the range
        // 6..24.
        var size = da.FontSize > 0 ? da.FontSize
            : Math.Clamp((widget.Rect.Height - 4) / 1.18, 6, 24);
        // Auto-sized multiline fields use 12 instead, since their height spans several lines.
        if (widget.Field.Flags.HasFlag(FieldFlags.Multiline) && da.FontSize <= 0) size = 12;
        // Scaled by the current zoom and never below 8.
        return Math.Max(8, size * Scale);
    }

    private void ShowTextEditor(FormWidget widget, PageHost page)
    {
        var field = widget.Field;
        // A password box takes one line whatever the flags say.
        var multiline = field.Flags.HasFlag(FieldFlags.Multiline) && !field.Flags.HasFlag(FieldFlags.Password);
        // A MaxLength of 0 means no length limit on the TextBox.
        var box = new TextBox
        {
            Text = field.Value,
            FontSize = EditorFontSize(widget), Padding = new Thickness(2, 1, 2, 1), MinHeight = 0,
            AcceptsReturn = multiline,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            MaxLength = field.MaxLength > 0 ? field.MaxLength : 0,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(0),
            // Acrobat text fields quadding = justification.
            TextAlignment = field.Quadding switch
            { 1 => TextAlignment.Center, 2 => TextAlignment.Right, _ => TextAlignment.Left },
            IsSpellCheckEnabled = false,
        };
        // For password fields a PasswordBox copies the TextBox's size settings and replaces it;
        // the TextBox is then not placed.
        var pwd = field.Flags.HasFlag(FieldFlags.Password)
            ? new PasswordBox
            {
                Password = field.Value ?? "",
                FontSize = box.FontSize, Padding = box.Padding, MinHeight = 0,
                MaxLength = box.MaxLength,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(0),
            }
            : null;
        Control editor = pwd is null ? box : pwd;
        editor.KeyDown += (s, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                // Single-line editors commit on Enter; multiline ones let plain Enter insert a
                // newline and commit only on Ctrl+Enter.
                if (!multiline || Microsoft.UI.Input.InputKeyboardSource
                    .GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control)
                    .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down))
                { CommitEditor(); e.Handled = true; }
            }
            else if (e.Key == Windows.System.VirtualKey.Escape) { CancelEditor(); e.Handled = true; }
            else if (e.Key == Windows.System.VirtualKey.Tab)
            {
                CommitEditor();
                // Shift+Tab moves backward unless the menu (Alt) key is also down; any other Tab
                // moves forward.
                FocusNextField(widget, !e.KeyStatus.IsMenuKeyDown && Microsoft.UI.Input.InputKeyboardSource
                    .GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift)
                    .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down) ? -1 : 1);
                e.Handled = true;
            }
        };
        // The _activeEditor check stops a second commit when a commit or cancel has already
        // cleared the active editor before focus left.
        editor.LostFocus += (s, e) => { if (_activeEditor == editor) CommitEditor(); };
        PlaceEditor(editor, widget, page);
        editor.Focus(FocusState.Programmatic);
        // Selecting all lets typing replace the existing value.
        if (pwd is null) box.SelectAll(); else pwd.SelectAll();
    }

    private void ShowComboEditor(FormWidget widget, PageHost page)
    {
        var field = widget.Field;
        var combo = new ComboBox
        {
            FontSize = EditorFontSize(widget),
            IsEditable = field.Flags.HasFlag(FieldFlags.Edit),
            MinHeight = 0,
            Padding = new Thickness(4, 0, 0, 0),
        };
        // The display text is shown and the export value is kept in Tag for the commit.
        foreach (var (value, display) in field.Options)
        {
            combo.Items.Add(new ComboBoxItem { Content = display, Tag = value });
        }
        var current = field.Value;
        // The current value may be either an export value or a display text, so both are compared.
        var match = combo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => (string?)i.Tag == current || (string?)i.Content == current);
        // If nothing matches, an editable combo shows the raw value and a fixed one starts with no
        // selection.
        if (match != null) combo.SelectedItem = match; else if (combo.IsEditable) combo.Text = current;
        // Closing the drop-down finishes the edit, so picking an item commits it.
        combo.DropDownClosed += (s, e) => { if (_activeEditor == combo) CommitEditor(); };
        combo.KeyDown += (s, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Escape) { CancelEditor(); e.Handled = true; }
            else if (e.Key == Windows.System.VirtualKey.Enter && combo.IsEditable) { CommitEditor(); e.Handled = true; }
        };
        PlaceEditor(combo, widget, page);
        // Focusing and opening the drop-down wait for Loaded, once the combo is in the visual
        // tree.
        combo.Loaded += (s, e) => { combo.Focus(FocusState.Programmatic); combo.IsDropDownOpen = true; };
    }

    private void ShowListEditor(FormWidget widget, PageHost page)
    {
        var field = widget.Field;
        var list = new ListView
        {
            FontSize = EditorFontSize(widget),
            SelectionMode = field.Flags.HasFlag(FieldFlags.MultiSelect)
                ? ListViewSelectionMode.Multiple : ListViewSelectionMode.Single,
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.Gray),
            BorderThickness = new Thickness(1),
        };
        // Stored values are matched against both export values and display texts below.
        var current = new HashSet<string>(field.Values);
        var selected = new List<ListViewItem>();
        foreach (var (value, display) in field.Options)
        {
            var item = new ListViewItem { Content = display, Tag = value, MinHeight = 0,
                Padding = new Thickness(6, 2, 6, 2), FontSize = list.FontSize };
            list.Items.Add(item);
            if (current.Contains(value) || current.Contains(display)) selected.Add(item);
        }
        // Single selection takes the first match; these selections happen before PlaceEditor, so
        // the SelectionChanged handler cannot commit them.
        if (list.SelectionMode == ListViewSelectionMode.Single)
            list.SelectedItem = selected.FirstOrDefault();
        else foreach (var item in selected) list.SelectedItems.Add(item);
        // Single-select lists commit on each pick; multi-select lists wait for Enter or Escape.
        list.SelectionChanged += (s, e) =>
        {
            if (_activeEditor == list && list.SelectionMode == ListViewSelectionMode.Single) CommitEditor();
        };
        list.KeyDown += (s, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Escape) { CancelEditor(); e.Handled = true; }
            else if (e.Key == Windows.System.VirtualKey.Enter) { CommitEditor(); e.Handled = true; }
        };
        var r = WidgetRectDips(widget);
        list.Height = Math.Max(24, r.Height);
        PlaceEditor(list, widget, page);
        list.Focus(FocusState.Programmatic);
    }

    // ---------------- Editors ----------------

    private void CommitEditor()
    {
        // Both tracking fields are cleared before any work, so the LostFocus or DropDownClosed
        // handlers fired during this commit find no active editor and return.
        var editor = _activeEditor; var widget = _editingWidget;
        if (editor == null || widget == null) return;
        _activeEditor = null; _editingWidget = null;
        bool changed = false;
        try
        {
            var field = widget.Field;
            switch (editor)
            {
                // Remember runs only when the value differs, so a commit with no change records no
                // undo step.
                case TextBox t when t.Text != field.Value:
                    Remember("fill in a field");
                    field.SetValue(t.Text); changed = true; break;
                case PasswordBox p when p.Password != field.Value:
                    Remember("fill in a field");
                    field.SetValue(p.Password); changed = true; break;
                case ComboBox c:
                    // A selected item yields its export value; otherwise the typed text is used.
                    var v = c.SelectedItem is ComboBoxItem i ? (string?)i.Tag : c.Text;
                    if (v != field.Value) { Remember("fill in a field"); field.SetValue(v); changed = true; }
                    break;
                case ListView l:
                    var values = l.SelectedItems.OfType<ListViewItem>().Select(i => (string)i.Tag!).ToList();
                    // The comparison is order-sensitive, so the same values in a different order
                    // count as a change.
                    if (!values.SequenceEqual(field.Values))
                    { Remember("fill in a field"); field.SetValues(values); changed = true; }
                    break;
            }
        }
        catch (Exception ex) { Log.Error("Field commit failed: " + ex); }
        // Focus returns to the view before the editor leaves the tree; the editor is removed even
        // if the write above failed.
        Focus(FocusState.Programmatic);
        RemoveEditor(editor);
        if (changed)
        {
            // Re-rendering and XFA updates happen only when the field value actually changed.
            AfterFieldEdit(widget.PageIndex);
            XfaAfterEdit(widget, widget.Field.Value);
        }
    }

    private void CancelEditor()
    {
        // The field keeps its previous value; nothing typed is written.
        var editor = _activeEditor;
        _activeEditor = null; _editingWidget = null;
        Focus(FocusState.Programmatic);
        if (editor != null) RemoveEditor(editor);
    }

    private void RemoveEditor(FrameworkElement editor)
    {
        // Every page's canvas is searched because the editor may sit on a page other than the
        // current one.
        foreach (var page in _pages)
            if (page.Editors.Children.Contains(editor))
            { page.Editors.Children.Remove(editor); return; }
    }

    /// <summary>Widget appearance changed (e.g. checkbox toggle): re-render,
    /// update overlays, and notify.</summary>
    private void AfterFieldEdit(int pageIndex)
    {
        // With no render worker nothing happens, not even the modified notification.
        if (_worker == null) return;
        // Pending renders of the edited page are dropped so a bitmap made before the edit is not
        // shown.
        _worker.Cancel(j => j.Kind == RenderKind.Page && j.PageIndex == pageIndex);
        foreach (var p in _pages)
        {
            // Render state is reset on all pages, so RequestRenders redraws each one with the new
            // appearances.
            p.RenderedScale = 0; p.RequestedScale = 0;
            p.RenderedRegion = null; p.RequestedRegion = null;
        }
        RequestRenders();
        RedrawOverlays();
        ModifiedChanged?.Invoke(this, EventArgs.Empty);
    }

    private void FocusNextField(FormWidget from, int direction)
    {
        if (_form == null) return;
        // Tab order covers visible widgets of fillable fields, sorted by page, then top
        // (descending, since PDF y grows upward) in 3-unit bands, then left. For example, tops 699
        // and 700 both round to band 233 and are ordered by left edge.
        var ordered = _form.TerminalFields
            .Where(f => f.Type is not (FieldType.PushButton or FieldType.Signature) && !f.IsReadOnly)
            .SelectMany(f => f.Widgets)
            .Where(w => !w.IsHidden)
            .OrderBy(w => w.PageIndex)
            .ThenByDescending(w => Math.Round(w.Rect.Top / 3))   // roughly reading order on a line
            .ThenBy(w => w.Rect.Left)
            .ToList();
        var index = ordered.IndexOf(from);
        // A starting widget that is not in the list, such as a hidden one, stops tabbing.
        if (index < 0 || ordered.Count == 0) return;
        // Wraps in both directions. With index 0, direction -1 and 5 widgets: -1 % 5 = -1, then
        // (-1 + 5) % 5 = 4, the last widget.
        var next = ordered[((index + direction) % ordered.Count + ordered.Count) % ordered.Count];
        // The page is changed when the target is elsewhere or its page has no bitmap yet.
        if (next.PageIndex != _currentPage || !_pages[next.PageIndex].HasBitmap)
            GoToPage(next.PageIndex);
        var page = _pages[next.PageIndex];
        var r = WidgetRectDips(next);
        var screenTop = page.Y + r.Y;
        var screenBottom = screenTop + r.Height;
        // A target outside the viewport is scrolled to about a third of the way down.
        if (screenTop < Scroller.VerticalOffset || screenBottom > Scroller.VerticalOffset + Scroller.ViewportHeight)
            Scroller.ChangeView(null, Math.Max(0, screenTop - Scroller.ViewportHeight / 3), null, true);
        ActivateWidget(next, page);
    }

    // ---------------- Buttons / JavaScript ----------------

    private void RunButtonAction(FormWidget widget)
    {
        // The XFA handler gets the click first; if it handles it, the AcroForm action is skipped.
        if (XfaClick(widget)) return;
        // The widget's own action dictionary takes precedence over the field's.
        var action = widget.Dictionary.GetDictionary((PdfName)"A")
                     ?? widget.Field.Dictionary.GetDictionary((PdfName)"A");
        var s = action?.GetNameValue((PdfName)"S");
        // Clears every fillable field on the form: checkboxes and radios to "Off", all others to
        // an empty string.
        if (s == "ResetForm" && _form != null)
        {
            Remember("clear the form");
            foreach (var f in _form.TerminalFields)
                if (f.Type is not (FieldType.PushButton or FieldType.Signature) && !f.IsReadOnly)
                    f.SetValue(f.Type is FieldType.CheckBox or FieldType.RadioButton ? "Off" : "");
            AfterFieldEdit(widget.PageIndex);
            return;
        }
        // The destination is resolved and passed to NavigateTo; any resolution error is swallowed,
        // so the click then does nothing.
        if (action != null && s is "URI" or "GoTo")
        {
            try { NavigateTo(PdfOutline.ResolveDestination(_doc!, action.Get((PdfName)"D"), action)); }
            catch { }
        }
    }

    public void ClearForm()
    {
        if (_form == null) return;
        Remember("clear the form");
        foreach (var f in _form.TerminalFields)
            if (f.Type is not (FieldType.PushButton or FieldType.Signature) && !f.IsReadOnly)
                f.SetValue(f.Type is FieldType.CheckBox or FieldType.RadioButton ? "Off" : "");
        // The current page index is passed, but AfterFieldEdit resets render state on every page
        // anyway.
        AfterFieldEdit(_currentPage);
    }

    /// <summary>Bake field appearances into page content (Flatten Forms),
    /// then reload the form.</summary>
    public void FlattenForm()
    {
        if (_form == null || !_form.Exists) return;
        // The open editor is committed first so its typed value is baked in.
        CommitEditor();
        Remember("flatten the form");
        _form.Flatten();
        // Reloading makes _form and the field count reflect the document after flattening.
        LoadForm();
        SetPrepareMode(false);
        RefreshAfterEdit();
    }

    /// <summary>Toggle the "Highlight Fields" overlay.</summary>
    public void ToggleFieldHighlight()
    {
        // Only the overlays are redrawn; page bitmaps are not re-rendered.
        _highlightFields = !_highlightFields;
        RedrawOverlays();
    }
}
