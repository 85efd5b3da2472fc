/*
 * Lets the user lay out AcroForm fields directly on the rendered pages. It outlines existing
 * widgets, and in prepare mode it turns pointer press, move and release into create, move or
 * resize drags. The press handler records the drag kind, start canvas point, the widget's starting
 * rect and the page in shared fields. The move handler rebuilds the widget rect from that start
 * rect plus the whole pointer delta, converted to user space. The release handler ends the drag
 * and either creates a field or finishes the edit. Structural changes call Remember first, and
 * afterwards call AfterFieldEdit and UpdateFormPane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;
using Garrobex.Pdf;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Forms;
using Garrobex.Pdf.Graphics;
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Rendering;
using Canvas = Microsoft.UI.Xaml.Controls.Canvas;

namespace DalraTor.Views;

/// <summary>
/// The visual form designer: drag to create fields on the page, drag to move them, handles to resize.
/// </summary>
public sealed partial class DocumentView
{
    /// <summary>Outline the AcroForm's widget rects, using each page's current scale/rotation. Exact
    /// rects (they're real authored geometry), separate from the auto-detected candidate boxes.</summary>
    private void DrawFormOverlays()
    {
        // Nothing can be outlined without both a form and a document.
        if (_form is null || _doc is null) return;
        // With no pages the range (0, -1) is empty, and the page-count check below skips every
        // widget anyway.
        var (first, last) = _pages.Count > 0 ? VisibleRange() : (0, -1);
        var fill = new SolidColorBrush(Color.FromArgb(56, 20, 115, 230));      // semi-transparent wash
        var stroke = new SolidColorBrush(Color.FromArgb(255, 20, 115, 230));   // vivid border
        var label = new SolidColorBrush(Color.FromArgb(255, 220, 90, 0));      // orange caption
        foreach (var w in _form.TerminalFields.SelectMany(f => f.Widgets))
        {
            // Widgets are drawn on the visible pages plus one page on either side, so visible
            // pages 3..5 draw pages 2..6. Hidden widgets are skipped, and the count check keeps
            // the index inside _pages.
            if (w.PageIndex < first - 1 || w.PageIndex > last + 1 || w.PageIndex >= _pages.Count || w.IsHidden) continue;
            var page = _pages[w.PageIndex];
            // The rect is in page-local DIPs, which is the overlay canvas's coordinate space.
            var r = WidgetRectDips(w);
            if (_prepareMode)  // designer: every field is selectable, with resize handles
            {
                bool sel = w == _selectedWidget;
                // A 2 DIP minimum keeps zero-sized widgets visible and clickable. The selected
                // widget gets the orange, thicker border.
                var box = new Rectangle { Width = Math.Max(2, r.Width), Height = Math.Max(2, r.Height), Stroke = sel ? label : stroke, StrokeThickness = sel ? 2 : 1, Fill = new SolidColorBrush(Color.FromArgb(24, 20, 115, 230)) };
                Canvas.SetLeft(box, r.X); Canvas.SetTop(box, r.Y);
                page.Overlay.Children.Add(box);
                var nameTag = new TextBlock { Text = w.Field.FullName, FontSize = 10, Foreground = new SolidColorBrush(Colors.White), Padding = new Thickness(3, 0, 3, 1) };
                var nameChip = new Border { Background = sel ? label : stroke, Child = nameTag, CornerRadius = new CornerRadius(2) };
                // The name chip sits above the box, offset upward by Margin.
                Canvas.SetLeft(nameChip, r.X); Canvas.SetTop(nameChip, r.Y - Margin);
                page.Overlay.Children.Add(nameChip);
                // Only the selected widget shows resize handles.
                if (sel)
                    foreach (var (hx, hy) in HandlePoints(r))
                    {
                        var h = new Rectangle { Width = 7, Height = 7, Fill = new SolidColorBrush(Colors.White), Stroke = label, StrokeThickness = 1 };
                        // Subtracting half the 7 DIP size centres each handle on its point.
                        Canvas.SetLeft(h, hx - 3.5); Canvas.SetTop(h, hy - 3.5);
                        page.Overlay.Children.Add(h);
                    }
            }
            else if (_highlightFields && w.Field.Type != FieldType.PushButton)
            {
                // A signature field whose V entry is a dictionary holds a signature value, so it
                // gets no highlight wash.
                if (w.Field.Type == FieldType.Signature && w.Field.Dictionary.Get((PdfName)"V") is PdfDictionary) continue;
                var box = new Rectangle { Width = Math.Max(1, r.Width), Height = Math.Max(1, r.Height), Fill = fill };
                // Required fields get a red outline on top of the wash.
                if (w.Field.IsRequired)
                { box.Stroke = new SolidColorBrush(Color.FromArgb(200, 200, 0, 0)); box.StrokeThickness = 1; }
                Canvas.SetLeft(box, r.X); Canvas.SetTop(box, r.Y);
                page.Overlay.Children.Add(box);
            }
        }
    }

    /// <summary>
    /// The yield order (clockwise from top-left, indices 0 to 7) is relied on by the press handler,
    /// the cursor mapping and the resize switch, so reordering breaks all three.
    /// </summary>
    private static IEnumerable<(double, double)> HandlePoints(Windows.Foundation.Rect r)
    {
        double x0 = r.X, x1 = r.X + r.Width, xm = r.X + r.Width / 2;
        double y0 = r.Y, y1 = r.Y + r.Height, ym = r.Y + r.Height / 2;
        yield return (x0, y0); yield return (xm, y0); yield return (x1, y0);  // TL TM TR
        yield return (x1, ym); yield return (x1, y1); yield return (xm, y1);   // RM BR BM
        yield return (x0, y1); yield return (x0, ym);                          // BL LM
    }

    public void SetPrepareMode(bool on)
    {
        // Repeating the current mode does nothing, so no editor commit and no redraw happen.
        if (_prepareMode == on) return;
        if (on) EnterMode(ToolMode.Form, "Form");
        // Any open editor is committed and the selection cleared before the mode flag flips.
        CommitEditor();
        ClearSelection();
        _prepareMode = on;
        _selectedWidget = null;
        // The form pane is 260 DIPs wide when on and collapses to zero width when off.
        FormPaneColumn.Width = new GridLength(on ? 260 : 0);
        FormPane.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // The AcroForm is created on entry so that new fields have a form to join.
        if (on && _form is { Exists: false }) _form.EnsureExists();
        if (on) ProtectedCursor = Microsoft.UI.Input.InputSystemCursor.Create(
            Microsoft.UI.Input.InputSystemCursorShape.Cross);
        else SetTool(_tool);
        UpdateFormPane();
        RedrawOverlays();
        PrepareModeChanged?.Invoke(this, EventArgs.Empty);
    }

    // ---- Designer pointer handling ------------------------------------------------------------

    private bool DesignerPointerPressed(PageHost? page, Windows.Foundation.Point local, Windows.Foundation.Point canvasPoint)
    {
        // Returning false lets the caller handle the press normally. Returning true means the
        // designer consumed it.
        if (!_prepareMode || _form is null) return false;
        // A press off any page is swallowed without starting a drag.
        if (page is null) return true;
        // Hit testing works in PDF user space, while handles are tested in page-local DIPs.
        var (ux, uy) = ToUserSpace(page, local);

        // Resize handles on the selected widget first.
        if (_selectedWidget is { } sel && sel.PageIndex == page.Index)
        {
            var rr = WidgetRectDips(sel);
            int hi = 0;
            foreach (var (hx, hy) in HandlePoints(rr))
            {
                // A handle is hit within 6 DIPs on each axis. Handles are checked before the
                // widget hit test, so a handle overlapping another widget still wins.
                if (Math.Abs(local.X - hx) <= 6 && Math.Abs(local.Y - hy) <= 6)
                { _designerDrag = DesignerDrag.Resize; _designerHandle = hi; _designerStart = canvasPoint; _designerStartRect = sel.Rect; _designerPage = page; return true; }
                hi++;
            }
        }
        // If no handle was hit, a press on any widget selects it and starts a move.
        FormWidget? hit = _form.HitTest(page.Index, ux, uy);
        if (hit is not null)
        {
            _selectedWidget = hit;
            _designerDrag = DesignerDrag.Move;
            _designerStart = canvasPoint;
            // The start rect is stored in user space. Each move recomputes from it plus the total
            // delta, so rounding errors do not build up.
            _designerStartRect = hit.Rect;
            _designerPage = page;
            UpdateFormPane();
            RedrawOverlays();
            return true;
        }
        // Empty space: start a rubber band that will become a new field on release.
        _selectedWidget = null;
        // A press on empty space starts a Create drag. The new field only appears on release.
        _designerDrag = DesignerDrag.Create;
        _designerStart = canvasPoint;
        _designerPage = page;
        UpdateFormPane();
        RedrawOverlays();
        _rubberBand = new Rectangle { Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 20, 115, 230)), StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 3, 2 }, Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(30, 20, 115, 230)) };
        // The rubber band starts at zero size at the press point, in page-local coordinates.
        Canvas.SetLeft(_rubberBand, local.X);
        Canvas.SetTop(_rubberBand, local.Y);
        page.Overlay.Children.Add(_rubberBand);
        return true;
    }

    private void UpdateDesignerCursor(Windows.Foundation.Point canvasPoint)
    {
        var (page, local) = HitPage(canvasPoint);
        // The default cross cursor means empty space, where dragging creates a field.
        var shape = Microsoft.UI.Input.InputSystemCursorShape.Cross;
        if (page is not null && _form is not null)
        {
            // Resize handles on the selected widget get their own cursors.
            if (_selectedWidget is { } sel && sel.PageIndex == page.Index)
            {
                var rr = WidgetRectDips(sel);
                int hi = 0;
                foreach (var (hx, hy) in HandlePoints(rr))
                {
                    // This uses the same 6 DIP tolerance as the press handler, so the cursor
                    // matches what a press would do.
                    if (Math.Abs(local.X - hx) <= 6 && Math.Abs(local.Y - hy) <= 6)
                    {
                        // 0=TL 1=T 2=TR 3=R 4=BR 5=B 6=BL 7=L
                        shape = hi switch
                        {
                            0 or 4 => Microsoft.UI.Input.InputSystemCursorShape.SizeNorthwestSoutheast,
                            2 or 6 => Microsoft.UI.Input.InputSystemCursorShape.SizeNortheastSouthwest,
                            1 or 5 => Microsoft.UI.Input.InputSystemCursorShape.SizeNorthSouth,
                            _ => Microsoft.UI.Input.InputSystemCursorShape.SizeWestEast,
                        };
                        break;
                    }
                    hi++;
                }
            }
            // The move cursor is considered only when no handle matched.
            if (shape == Microsoft.UI.Input.InputSystemCursorShape.Cross)
            {
                var (ux, uy) = ToUserSpace(page, local);
                if (_form.HitTest(page.Index, ux, uy) is not null)
                    shape = Microsoft.UI.Input.InputSystemCursorShape.SizeAll;  // a form widget you can grab
            }
        }
        ProtectedCursor = Microsoft.UI.Input.InputSystemCursor.Create(shape);
    }

    private bool DesignerPointerMoved(Windows.Foundation.Point canvasPoint)
    {
        if (!_prepareMode) return false;
        // In prepare mode, moves without an active drag are still consumed.
        if (_designerDrag is DesignerDrag.None || _designerPage is null) return true;
        PageHost page = _designerPage;
        // The delta is measured from the press point, not from the previous move.
        double dxCanvas = canvasPoint.X - _designerStart.X;
        double dyCanvas = canvasPoint.Y - _designerStart.Y;
        switch (_designerDrag)
        {
            case DesignerDrag.Create:
                if (_rubberBand is not null)
                {
                    // Subtracting the page origin makes both points page-local. With the page at
                    // origin, start (100,50) and pointer (60,80) give left 60, top 50, width 40
                    // and height 30.
                    var p0 = new Windows.Foundation.Point(_designerStart.X - page.X, _designerStart.Y - page.Y);
                    var p1 = new Windows.Foundation.Point(canvasPoint.X - page.X, canvasPoint.Y - page.Y);
                    Canvas.SetLeft(_rubberBand, Math.Min(p0.X, p1.X));
                    Canvas.SetTop(_rubberBand, Math.Min(p0.Y, p1.Y));
                    _rubberBand.Width = Math.Abs(p1.X - p0.X);
                    _rubberBand.Height = Math.Abs(p1.Y - p0.Y);
                }
                break;
            case DesignerDrag.Move:
                if (_selectedWidget is not null)
                {
                    // The converted delta flips sign in y because user space grows upward.
                    var (ddx, ddy) = DeltaToUser(page, dxCanvas, dyCanvas);
                    var s = _designerStartRect;
                    // The rect is translated with its width and height unchanged.
                    _form!.SetWidgetRect(_selectedWidget, new PdfRectangle(s.Left + ddx, s.Bottom + ddy, s.Right + ddx, s.Top + ddy));
                    // The selection is looked up again by matching widget dictionary among the
                    // field's widgets. First throws if no widget matches.
                    _selectedWidget = _selectedWidget.Field.Widgets.First(w => w.Dictionary == _selectedWidget.Dictionary);
                    RedrawOverlays();
                }
                break;
            case DesignerDrag.Resize:
                if (_selectedWidget is not null)
                {
                    var (ddx, ddy) = DeltaToUser(page, dxCanvas, dyCanvas);
                    var s = _designerStartRect;
                    double l = s.Left, b = s.Bottom, r = s.Right, t = s.Top;
                    // 0=TL 1=T 2=TR 3=R 4=BR 5=B 6=BL 7=L (user space: y up, so screen-down = y-)
                    switch (_designerHandle)
                    {
                        case 0: l += ddx; t += ddy; break;
                        case 1: t += ddy; break;
                        case 2: r += ddx; t += ddy; break;
                        case 3: r += ddx; break;
                        case 4: r += ddx; b += ddy; break;
                        case 5: b += ddy; break;
                        case 6: l += ddx; b += ddy; break;
                        case 7: l += ddx; break;
                    }
                    // A minimum of 4 user units is enforced by moving the right or top edge. For
                    // example, dragging the left edge to 110 past a right edge at 100 sets the
                    // right edge to 114.
                    if (r - l < 4) r = l + 4;
                    if (t - b < 4) t = b + 4;
                    _form!.SetWidgetRect(_selectedWidget, PdfRectangle.Normalised(l, b, r, t));
                    _selectedWidget = _selectedWidget.Field.Widgets.First(w => w.Dictionary == _selectedWidget.Dictionary);
                    RedrawOverlays();
                }
                break;
        }
        return true;
    }

    /// <summary>Convert a screen-space delta (DIPs) into a user-space delta at the current zoom.</summary>
    private (double dx, double dy) DeltaToUser(PageHost page, double dx, double dy)
    {
        // The inverse of the page's render matrix maps DIP offsets back to user units.
        // TransformVector applies only the linear part, so the page offset is ignored.
        var m = PageRenderer.BaseMatrix(_doc!.Pages[page.Index], Scale, out _, out _, _rotation).Invert();
        return m.TransformVector(dx, dy);
    }

    private bool DesignerPointerReleased(Windows.Foundation.Point canvasPoint)
    {
        if (!_prepareMode) return false;
        // The drag state is cleared before the early returns, so no stale drag survives a release.
        var drag = _designerDrag;
        _designerDrag = DesignerDrag.None;
        var page = _designerPage;
        _designerPage = null;
        if (page is null || _form is null) return true;

        if (drag == DesignerDrag.Create)
        {
            // The temporary rubber band is removed before the field is created.
            if (_rubberBand is not null) page.Overlay.Children.Remove(_rubberBand);
            _rubberBand = null;
            // Both corners are made page-local and then converted to user space. Normalised orders
            // them whichever way the user dragged.
            var (ux0, uy0) = ToUserSpace(page, new Windows.Foundation.Point(_designerStart.X - page.X, _designerStart.Y - page.Y));
            var (ux1, uy1) = ToUserSpace(page, new Windows.Foundation.Point(canvasPoint.X - page.X, canvasPoint.Y - page.Y));
            var r = PdfRectangle.Normalised(ux0, uy0, ux1, uy1);
            // A drag under 6 units in either direction counts as a click. The click drops a 14x14
            // box for check and radio fields, or 180x22 otherwise, with its top-left corner at the
            // press point.
            if (r.Width < 6 || r.Height < 6)
                r = _newFieldType is FieldType.CheckBox or FieldType.RadioButton
                    ? new PdfRectangle(ux0, uy0 - 14, ux0 + 14, uy0)    // a click drops a default-size box
                    : new PdfRectangle(ux0, uy0 - 22, ux0 + 180, uy0);
            CreateFieldAt(page.Index, r);
        }
        else if (drag is DesignerDrag.Move or DesignerDrag.Resize)
        {
            // Move and resize already changed the rect live, so release only finishes the edit.
            AfterFieldEdit(page.Index);
            UpdateFormPane();
        }
        return true;
    }

    private void CreateFieldAt(int pageIndex, PdfRectangle rect)
    {
        if (_form is null) return;
        // Remember runs before any change, so it happens even when creation later fails and is
        // logged.
        Remember("add a field");
        try
        {
            if (_newFieldType == FieldType.RadioButton)
            {
                // If the remembered group exists as a radio field, a new option is added named
                // after the widget count. Two existing widgets give Choice3.
                var group = _form[_newRadioGroup];
                if (group is { Type: FieldType.RadioButton })
                {
                    var w = _form.AddRadioOption(group, pageIndex, rect, $"Choice{group.Widgets.Count + 1}");
                    _selectedWidget = w;
                }
                else
                {
                    // Otherwise a new group is made under a unique name. Storing its full name
                    // makes the next radio placement join this group.
                    var field = _form.CreateField(FieldType.RadioButton, UniqueName(_newRadioGroup), pageIndex, rect, null, "Choice1");
                    _newRadioGroup = field.FullName;
                    _selectedWidget = field.Widgets[0];
                }
            }
            else
            {
                // The base name follows the field type. Multiline text fields use a different base
                // name.
                var name = UniqueName(_newFieldType switch
                {
                    FieldType.CheckBox => "Check",
                    FieldType.ComboBox => "Dropdown",
                    FieldType.ListBox => "List",
                    FieldType.Signature => "Signature",
                    FieldType.PushButton => "Button",
                    _ => _newFieldMultiline ? "Comments" : "Text",
                });
                // Combo and list boxes start with three placeholder options. Other types get none.
                var opts = _newFieldType is FieldType.ComboBox or FieldType.ListBox ? new[] { "Option 1", "Option 2", "Option 3" } : null;
                var field = _form.CreateField(_newFieldType, name, pageIndex, rect, opts);
                if (_newFieldMultiline && _newFieldType == FieldType.Text)
                {
                    // Ff is set to the Multiline flag value, and appearances are regenerated so
                    // the rendering reflects it.
                    field.Dictionary.Set((PdfName)"Ff", (int)FieldFlags.Multiline);
                    _doc!.MarkDirty(field.Dictionary);
                    _form.RegenerateAppearances(field);
                }
                if (_newFieldType == FieldType.PushButton)  // give the pushbutton a visible caption
                {
                    // The caption is written only if the widget has an MK dictionary.
                    field.Widgets[0].Dictionary.GetDictionary((PdfName)"MK")?.SetText((PdfName)"CA", "Button");
                    _form.RegenerateAppearances(field);
                }
                // Each new non-radio field is selected by its first widget.
                _selectedWidget = field.Widgets[0];
            }
            AfterFieldEdit(pageIndex);
            UpdateFormPane();
        }
        catch (Exception ex) { Services.Log.Error("Create field failed: " + ex); }
    }

    private string UniqueName(string baseName)
    {
        // The base name is used as-is when free. Otherwise numbering starts at 2: if Text and
        // Text2 exist, Text3 is returned.
        if (_form?[baseName] is null) return baseName;
        int n = 2;
        while (_form[$"{baseName}{n}"] is not null) n++;
        return $"{baseName}{n}";
    }

    public void DeleteSelectedField()
    {
        if (_form is null || _selectedWidget is null) return;
        Remember("delete a field");
        var field = _selectedWidget.Field;
        // The page index is read before deletion, since the selected widget is cleared afterward.
        int pageIndex = _selectedWidget.PageIndex;
        _form.DeleteField(field);
        _selectedWidget = null;
        AfterFieldEdit(pageIndex);
        UpdateFormPane();
    }

    /// <summary>Detect candidate input boxes on the current page and add them as fields.</summary>
    public void AutoDetectFields()
    {
        if (_form is null || _doc is null) return;
        Remember("detect fields");
        // The form is created if needed so detected fields have a target.
        _form.EnsureExists();
        int added = 0;
        // Only the current page is scanned.
        foreach (int page in new[] { _currentPage })
        {
            System.Collections.Generic.List<FieldCandidate> found;
            // A detector failure logs an error and skips the page. A failing candidate logs a
            // warning and is skipped, and it is not counted.
            try { found = FormAutoDetector.Detect(_doc.Pages[page], null, _form); }
            catch (Exception ex) { Services.Log.Error("Auto-detect failed: " + ex); continue; }
            foreach (var c in found)
            {
                try
                {
                    _form.CreateField(c.Type, c.SuggestedName, page, c.Rect);
                    added++;
                }
                catch (Exception ex) { Services.Log.Warn("Create detected field failed: " + ex.Message); }
            }
        }
        // The page number in the status message is shown 1-based.
        FormStatus.Text = added > 0
            ? $"Added {added} field{(added == 1 ? "" : "s")} on page {_currentPage + 1}."
            : "No new fields found on this page.";
        // AfterFieldEdit and the pane refresh run even when nothing was added.
        AfterFieldEdit(_currentPage);
        UpdateFormPane();
    }
}
