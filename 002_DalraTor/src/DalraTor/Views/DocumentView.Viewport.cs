/*
 * Runs the scrolling viewport of the document view: it tracks which page is current, decides which
 * pages need rasterizing, and handles zoom, rotation, navigation keys and the side panes. Scroll
 * and resize events update the current page and restart `_renderTimer` through ScheduleRenders.
 * RequestRenders then enqueues RenderJobs on `_worker` for pages near the visible range. Each
 * job's completion is marshalled back to the UI thread through DispatcherQueue into
 * OnPageRendered. Each PageHost carries the shared render state: RequestedScale/RequestedRegion
 * record what is pending and RenderedScale/RenderedRegion what is shown, and every path that
 * invalidates a page resets both pairs so it is requested again.
 */
#pragma warning disable CS8632, CS8602, CS8602, CS8602
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Composition;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Garrobex.Pdf;
using Garrobex.Pdf.Annotations;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Forms;
using Garrobex.Pdf.Graphics;
using Garrobex.Pdf.Text;
using DalraTor.Services;
using System.Collections.ObjectModel;

namespace DalraTor.Views;

public sealed partial class DocumentView
{
    /// <summary>
    /// When only a tile was rendered, k converts bitmap pixels to layout units by dividing the
    /// laid-out width by the full page width in pixels. For example, a 600 pt page at scale 4 is
    /// 2400 px; with p.W = 1200, k is 0.5, so a tile at X = 1000 px gets a left margin of 500.
    /// Math.Max(1, …) keeps the divisor non-zero.
    /// </summary>
    private void PositionImage(PageHost p)
    {
        if (!p.HasBitmap) return;
        if (p.RenderedRegion is { } r)
        {
            double k = p.W / Math.Max(1, p.WidthPt * p.RenderedScale);
            p.Image.Margin = new Thickness(r.X * k, r.Y * k, 0, 0);
            p.Image.Width = r.W * k;
            p.Image.Height = r.H * k;
        }
        else
        {
            p.Image.Margin = new Thickness(0);
            p.Image.Width = p.W;
            p.Image.Height = p.H;
        }
    }

    /// <summary>
    /// The scroll position is kept as a fraction of the canvas height across the relayout. For
    /// example, offset 3000 of 12000 gives 0.25, and if the height becomes 8000 the offset becomes
    /// 2000. It is only restored under a fit mode; with FitMode.None the scroller keeps its own
    /// offset. frac is 0 for an empty canvas to avoid dividing by zero.
    /// </summary>
    private void Scroller_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_doc is null) return;
        double frac = PagesCanvas.Height > 0 ? Scroller.VerticalOffset / PagesCanvas.Height : 0;
        DoLayout();
        if (_fit != FitMode.None)
            Scroller.ChangeView(null, frac * PagesCanvas.Height, null, true);
        ScheduleRenders();
    }

    private void Scroller_ViewChanged(object? sender, ScrollViewerViewChangedEventArgs e)
    {
        UpdateCurrentPage();
        ScheduleRenders();
        // Renders are scheduled on every change, including intermediate ones, but the large
        // selection is redrawn only once the view settles.
        if (!e.IsIntermediate) RedrawLargeSelection();
    }

    private void ScheduleRenders()
    {
        // Stopping before starting restarts the interval, so a burst of calls pushes the tick back
        // instead of queuing several.
        _renderTimer.Stop();
        _renderTimer.Start();
    }

    private (int First, int Last) VisibleRange()
    {
        double top = Scroller.VerticalOffset;
        double bottom = top + Scroller.ViewportHeight;
        int first = -1, last = -1;
        foreach (PageHost p in LaidOutPages)
        {
            // A page counts as visible if it touches [top, bottom] inclusively. Once a match has
            // been found, the first page that doesn't match ends the scan, which relies on
            // LaidOutPages being ordered by Y.
            if (p.Y + p.H >= top && p.Y <= bottom)
            {
                if (first < 0) first = p.Index;
                last = p.Index;
            }
            else if (first >= 0) break;
        }
        // If no page intersects the viewport, both ends fall back to the current page clamped into
        // range, or to 0 when there are no pages.
        if (first < 0) first = last = Math.Clamp(_currentPage, 0, Math.Max(0, _pages.Count - 1));
        return (first, last);
    }

    private void UpdateCurrentPage()
    {
        if (_pages.Count == 0 || _layout == LayoutMode.SinglePage) return;
        // The reading line sits 40% down the viewport height capped at 400, so it is at most 160
        // below the top. A 1000-high viewport gives offset + 160; a 300-high one gives offset +
        // 120.
        double cross = Scroller.VerticalOffset + Math.Min(Scroller.ViewportHeight, 400.0) * 0.4;
        double crossX = Scroller.HorizontalOffset + Scroller.ViewportWidth / 2.0;
        int idx = _currentPage;
        foreach (PageHost p in _pages)
        {
            // The first page whose band, widened by Gap above and below, contains the reading line
            // wins. In TwoUp, if the horizontal centre lies more than 6 past this page's right
            // edge and the next page sits at the same Y (within 1), the right-hand page is chosen
            // instead.
            if (cross >= p.Y - Gap && cross < p.Y + p.H + Gap)
            {
                idx = p.Index;
                if (_layout == LayoutMode.TwoUp && crossX > p.X + p.W + 6 && p.Index + 1 < _pages.Count
                    && Math.Abs(_pages[p.Index + 1].Y - p.Y) < 1) idx = p.Index + 1;
                break;
            }
            // If the line falls before this page starts, the previous page is taken. If the loop
            // ends without a break, idx is the last page passed, so scrolling past the end selects
            // the last page.
            if (p.Y > cross) { idx = Math.Max(0, p.Index - 1); break; }
            idx = p.Index;
        }
        // CurrentPageChanged and the thumbnail sync happen only when the index actually changes.
        if (idx != _currentPage)
        {
            _currentPage = idx;
            CurrentPageChanged?.Invoke(this, EventArgs.Empty);
            SyncThumbSelection();
        }
    }

    private void SyncThumbSelection()
    {
        // Does nothing unless the thumbnail list is visible and has an item at the current index.
        if (ThumbList.Visibility != Visibility.Visible || ThumbList.Items.Count <= _currentPage) return;
        // `_suppressThumbNav` is true only while the selection is set and scrolled into view here.
        _suppressThumbNav = true;
        ThumbList.SelectedIndex = _currentPage;
        ThumbList.ScrollIntoView(ThumbList.Items[_currentPage]);
        _suppressThumbNav = false;
    }

    // ------------------------------------------------------------------
    // Renderizado en segundo plano
    // ------------------------------------------------------------------

    private void RequestRenders()
    {
        if (_worker is null || _pages.Count == 0) return;
        var (first, last) = VisibleRange();
        // scale is the raster scale in pixels per point, while rs converts layout units to bitmap
        // pixels.
        double scale = Scale * RasterScale;
        double rs = RasterScale;
        // Cancela lo que ya no se ve
        _worker.Cancel(j => j.Kind == RenderKind.Page
            && (Math.Abs(j.Scale - scale) > 1e-9 || j.ExtraRotation != _rotation
                || j.PageIndex < first - 2 || j.PageIndex > last + 2));
        // Pending page jobs survive only if they match the current scale and rotation and lie
        // within two pages of the visible range. New requests are made only within one page of it,
        // so a small scroll doesn't cancel work just queued.
        int mid = (first + last) / 2;
        var wanted = new HashSet<int>();
        foreach (PageHost p in LaidOutPages)
        {
            if (p.Index < first - 1 || p.Index > last + 1) continue;
            // Pages are marked wanted before any skip below, so a page in the one-page margin
            // keeps its bitmap even when nothing new is requested for it.
            wanted.Add(p.Index);
            // Páginas grandes a gran zoom: no pedimos la página entera (serían
            // cientos de MB para cada una), pedimos sólo la parte visible
            long fullPx = (long)Math.Ceiling(p.WidthPt * scale) * (long)Math.Ceiling(p.HeightPt * scale);
            (int X, int Y, int W, int H)? region = null;
            if (fullPx > TilePixelThreshold)
            {
                // This is the visible part of the page in layout units, clipped to the page. If it
                // is empty (a margin page off-screen), nothing is requested.
                double x0 = Math.Max(0, Scroller.HorizontalOffset - p.X),
                       y0 = Math.Max(0, Scroller.VerticalOffset - p.Y);
                double x1 = Math.Min(p.W, Scroller.HorizontalOffset + Scroller.ViewportWidth - p.X),
                       y1 = Math.Min(p.H, Scroller.VerticalOffset + Scroller.ViewportHeight - p.Y);
                if (x1 <= x0 || y1 <= y0) continue;
                const int margin = 256;
                // The visible rectangle is converted to bitmap pixels, padded by 256 px on each
                // side, and clamped to the page's pixel size. For example, x0 = 500 with rs = 2
                // gives tx = 744.
                int tx = Math.Max(0, (int)(x0 * rs) - margin), ty = Math.Max(0, (int)(y0 * rs) - margin);
                int tx1 = Math.Min((int)Math.Ceiling(p.WidthPt * scale), (int)(x1 * rs) + margin),
                    ty1 = Math.Min((int)Math.Ceiling(p.HeightPt * scale), (int)(y1 * rs) + margin);
                region = (tx, ty, tx1 - tx, ty1 - ty);
                // view is the unpadded visible rectangle. If either an existing tile or a pending
                // tile request at this scale and rotation covers it, the page is skipped, so
                // scrolling within the padding triggers no new request.
                var view = ((int)(x0 * rs), (int)(y0 * rs), (int)((x1 - x0) * rs), (int)((y1 - y0) * rs));
                if (p.HasBitmap && Math.Abs(p.RenderedScale - scale) < 1e-9 && p.Rotation == _rotation
                    && p.RenderedRegion is { } rr && Covers(rr, view)) continue;
                if (Math.Abs(p.RequestedScale - scale) < 1e-9 && p.Rotation == _rotation
                    && p.RequestedRegion is { } rq && Covers(rq, view)) continue;
            }
            else
            {
                // For whole-page renders, a full bitmap or a pending full request at this scale
                // and rotation is enough to skip.
                if (p.HasBitmap && Math.Abs(p.RenderedScale - scale) < 1e-9 && p.Rotation == _rotation
                    && p.RenderedRegion is null) continue;
                if (Math.Abs(p.RequestedScale - scale) < 1e-9 && p.Rotation == _rotation
                    && p.RequestedRegion is null) continue;
            }
            // The request is recorded before enqueuing, so later passes see it as pending and
            // OnPageRendered can reject results from older scales.
            p.RequestedScale = scale;
            p.RequestedRegion = region;
            // Copying these values into locals lets the completion callback carry the parameters
            // of this request rather than later state.
            int idx = p.Index, rot = _rotation;
            (int X, int Y, int W, int H)? reg = region;
            _worker.Enqueue(new RenderJob
            {
                PageIndex = idx,
                Scale = scale,
                Kind = RenderKind.Page,
                Priority = Math.Abs(idx - mid),
                ExtraRotation = rot,
                Region = reg,
                Completed = (bmp, _) => DispatcherQueue.TryEnqueue(
                    () => OnPageRendered(idx, scale, rot, reg, bmp)),
            });
        }
        // Libera bitmaps alejados
        foreach (PageHost p in _pages)
        {
            // Unwanted pages lose their bitmaps only when more than three pages from the visible
            // range, or always in SinglePage layout. Resetting the scales and regions makes the
            // next pass request them again.
            if (wanted.Contains(p.Index)) continue;
            if (p.Index < first - 3 || p.Index > last + 3 || _layout == LayoutMode.SinglePage)
            {
                if (p.HasBitmap)
                {
                    p.Image.Source = null; p.HasBitmap = false;
                    p.RenderedScale = 0; p.RequestedScale = 0;
                    p.RenderedRegion = null; p.RequestedRegion = null;
                }
            }
        }
    }

    /// <summary>
    /// Containment is inclusive on all edges, so identical rectangles cover each other.
    /// </summary>
    private static bool Covers((int X, int Y, int W, int H) outer, (int X, int Y, int W, int H) inner) =>
        inner.X >= outer.X && inner.Y >= outer.Y
        && inner.X + inner.W <= outer.X + outer.W && inner.Y + inner.H <= outer.Y + outer.H;

    /// <summary>
    /// Runs on the UI thread. A result is dropped if the bitmap is null, the page index no longer
    /// exists, a newer request changed the scale, or the view rotation has changed since the job
    /// was queued.
    /// </summary>
    private void OnPageRendered(int index, double scale, int rotation, (int X, int Y, int W, int H)? region, Bitmap? bmp)
    {
        if (bmp is null || index >= _pages.Count) return;
        PageHost p = _pages[index];
        if (Math.Abs(p.RequestedScale - scale) > 1e-9 || rotation != _rotation) return;
        p.Image.Source = ToWriteableBitmap(bmp);
        p.HasBitmap = true;
        p.RenderedScale = scale;
        p.Rotation = rotation;
        p.RenderedRegion = region;
        PositionImage(p);
    }

    /// <summary>
    /// The pixel bytes are copied verbatim with no conversion, so Pixels must already match the
    /// WriteableBitmap's buffer layout and size. Invalidate makes the new contents display.
    /// </summary>
    private static WriteableBitmap ToWriteableBitmap(Bitmap bmp)
    {
        var wb = new WriteableBitmap(bmp.Width, bmp.Height);
        using (Stream s = wb.PixelBuffer.AsStream())
            s.Write(MemoryMarshal.AsBytes(bmp.Pixels.AsSpan()));
        wb.Invalidate();
        return wb;
    }

    // ------------------------------------------------------------------
    // Navegación
    // ------------------------------------------------------------------

    public void GoToPage(int index, double? topOffsetPt = null)
    {
        if (_pages.Count == 0) return;
        // Out-of-range indexes are clamped to the first or last page rather than rejected.
        index = Math.Clamp(index, 0, _pages.Count - 1);
        bool changed = index != _currentPage;
        _currentPage = index;
        // In SinglePage layout a page change re-runs DoLayout and resets the scroller to the top.
        if (_layout == LayoutMode.SinglePage & changed)
        {
            DoLayout();
            Scroller.ChangeView(null, 0.0, null, true);
        }
        PageHost p = _pages[index];
        // The target leaves 7 units above the page's top edge.
        double y = p.Y - 7;
        if (topOffsetPt is double dest)
        {
            PdfPage pg = _doc!.Pages[index];
            // topOffsetPt is a PDF y coordinate, turned into a distance below the crop box top and
            // clamped to the page height. For example, Top 792, dest 692 and Scale 1.5 gives 150.
            // It is used only when neither the view nor the page is rotated.
            if (_rotation == 0 && pg.Rotate == 0)
                y = p.Y + Math.Clamp((pg.CropBox.Top - dest) * Scale, 0, p.H) - 7;
        }
        if (_layout != LayoutMode.SinglePage)
            Scroller.ChangeView(null, Math.Max(0, y), null, false);
        // CurrentPageChanged fires even when the index didn't change.
        CurrentPageChanged?.Invoke(this, EventArgs.Empty);
        SyncThumbSelection();
        if (_layout == LayoutMode.SinglePage) RequestRenders();
    }

    public void SetZoom(double zoom, Point? anchor = null)
    {
        // The zoom is clamped to 0.1–32, and an explicit zoom drops any fit mode.
        zoom = Math.Clamp(zoom, 0.1, 32);
        _fit = FitMode.None;
        ApplyZoom(zoom, anchor);
    }

    public void ZoomStep(int direction)
    {
        double[] steps = { 0.1, 0.125, 0.25, 0.33, 0.5, 0.67, 0.75, 1, 1.25, 1.5, 2, 3, 4, 6, 8, 12, 16, 24, 32 };
        double cur = _zoom;
        // Picks the nearest preset strictly above or below the current zoom, with a 1e-6 tolerance
        // so a value on a preset moves off it. For example, 1.1 steps up to 1.25 and down to 1. At
        // either end it falls back to 32 or 0.1.
        double next = direction > 0
            ? steps.FirstOrDefault(s => s > cur + 1e-6, 32)
            : steps.LastOrDefault(s => s < cur - 1e-6, 0.1);
        SetZoom(next);
    }

    public void SetFitMode(FitMode mode)
    {
        _fit = mode;
        // The current page is saved before DoLayout and passed to GoToPage so the view returns to
        // it after the relayout.
        int cur = _currentPage;
        DoLayout();
        GoToPage(cur);
        RequestRenders();
    }

    public void SetLayout(LayoutMode mode)
    {
        if (_layout == mode) return;
        _layout = mode;
        int cur = _currentPage;
        DoLayout();
        GoToPage(cur);
        RequestRenders();
    }

    private void ApplyZoom(double zoom, Point? anchor)
    {
        // The anchor is in viewport coordinates and defaults to its centre; x and y are the
        // content point under it.
        double ax = anchor?.X ?? Scroller.ViewportWidth / 2;
        double ay = anchor?.Y ?? Scroller.ViewportHeight / 2;
        double x = Scroller.HorizontalOffset + ax, y = Scroller.VerticalOffset + ay;
        double oldScale = Scale, oldWidth = PagesCanvas.Width;
        _zoom = zoom;
        DoLayout();
        double factor = Scale / oldScale;
        // Horizontally the content point is scaled about the canvas centre, and vertically about
        // Margin; subtracting the anchor keeps that point under it. For example, with Scale going
        // 1→2, offset 900, anchor y 100 and Margin 20, y = 1000 and ny = 980·2 + 20 − 100 = 1880.
        double nx = (x - oldWidth / 2) * factor + PagesCanvas.Width / 2 - ax;
        double ny = (y - Margin) * factor + Margin - ay;
        Scroller.ChangeView(Math.Max(0, nx), Math.Max(0, ny), null, true);
        RequestRenders();
    }

    public void Rotate(int delta)
    {
        // Normalizes to 0–359 even for negative deltas: from 0 with −90, (−90 % 360 + 360) % 360 =
        // 270.
        _rotation = ((_rotation + delta) % 360 + 360) % 360;
        foreach (PageHost p in _pages)
        {
            PdfPage pg = _doc!.Pages[p.Index];
            PdfRectangle c = pg.CropBox;
            // Width and height are swapped when the page's own /Rotate plus the view rotation is
            // an odd multiple of 90.
            bool swap = (pg.Rotate + _rotation) % 180 != 0;
            p.WidthPt = swap ? c.Height : c.Width;
            p.HeightPt = swap ? c.Width : c.Height;
            // Clearing every scale and region makes all pages re-render. BuildThumbItems then
            // refreshes thumbnail aspect ratios.
            p.RenderedScale = 0; p.RequestedScale = 0;
            p.RenderedRegion = null; p.RequestedRegion = null;
        }
        int cur = _currentPage;
        DoLayout();
        GoToPage(cur);
        RequestRenders();
        BuildThumbItems();
    }

    /// <summary>
    /// El tema de ayuda correspondiente a lo que hay en pantalla ahora mismo.
    /// El orden de las comprobaciones es la jerarquía de modos: gana el primero
    /// que esté activo.
    /// </summary>
    public string HelpTopicId
    {
        get
        {
            if (_annotTool is not null) return "comments";
            if (_redactMode) return "redact";
            if (_prepareMode) return "makeform";
            if (_signMode) return "sign";
            if (_tool == ViewTool.EditText) return "edit";
            if (_doc?.XfaMaterialized == true || IsDynamicXfa) return "xfa";
            if (HasForm) return "fill";
            return "start";
        }
    }

    public void SetTool(ViewTool tool)
    {
        EnterMode(tool == ViewTool.EditText ? ToolMode.EditText : ToolMode.Read, tool switch
        {
            ViewTool.Hand => "the hand",
            ViewTool.EditText => "Edit Text",
            _ => "the arrow",
        });
        // Leaving Edit Text commits the open editor and clears the hover block before `_tool`
        // changes.
        if (_tool == ViewTool.EditText && tool != ViewTool.EditText)
        {
            CommitTextEditor();
            _hoverBlock = null;
        }
        _tool = tool;
        ProtectedCursor = InputSystemCursor.Create(
            tool == ViewTool.Hand ? InputSystemCursorShape.Hand : InputSystemCursorShape.Arrow);
        if (tool == ViewTool.EditText)
            ShowStatus("Edit Text: click a paragraph to edit it. Ctrl+Enter or click elsewhere to apply, Esc to cancel.", 5);
        RedrawOverlays();
    }

    private void Scroller_PointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        // Wheel events without Ctrl fall through to normal scrolling.
        if ((e.KeyModifiers & Windows.System.VirtualKeyModifiers.Control)
            != Windows.System.VirtualKeyModifiers.Control) return;
        PointerPoint pt = e.GetCurrentPoint(Scroller);
        // Only the sign of the delta matters: each event multiplies or divides the zoom by 1.1
        // (1.0 → 1.1 → 1.21), anchored at the pointer.
        double factor = pt.Properties.MouseWheelDelta > 0 ? 1.1 : 1 / 1.1;
        _fit = FitMode.None;
        ApplyZoom(Math.Clamp(_zoom * factor, 0.1, 32), pt.Position);
        e.Handled = true;
    }

    // ------------------------------------------------------------------
    // Teclado
    // ------------------------------------------------------------------

    private void DocumentView_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Keys are ignored while any editor is open or has focus.
        if (_activeEditor is not null || _textEditBox is not null || IsInsideEditor(e.OriginalSource)) return;
        // Escape leaves one mode at a time, in this order: redaction, annotation tool, signing,
        // fill-and-sign.
        if (_redactMode && e.Key == VirtualKey.Escape) { SetRedactionMode(false); e.Handled = true; return; }
        if (_annotTool is not null && e.Key == VirtualKey.Escape) { SetAnnotationTool(null); e.Handled = true; return; }
        if (_signMode && e.Key == VirtualKey.Escape) { SetSignMode(false); e.Handled = true; return; }
        if (FillSignActive && e.Key == VirtualKey.Escape) { SetFillSignTool(FillSignTool.None); ShowStatus("Signing stopped."); e.Handled = true; return; }
        if (_prepareMode && e.Key == VirtualKey.Delete && _selectedWidget is not null)
        { DeleteSelectedField(); e.Handled = true; return; }
        if (_prepareMode && e.Key == VirtualKey.Escape && _selectedWidget is not null)
        { _selectedWidget = null; UpdateFormPane(); RedrawOverlays(); e.Handled = true; return; }
        bool ctrl = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        switch (e.Key)
        {
            case VirtualKey.PageDown:
                GoToPage(_currentPage + 1); e.Handled = true; break;
            case VirtualKey.PageUp:
                GoToPage(_currentPage - 1); e.Handled = true; break;
            // In SinglePage layout the Left and Right arrows turn pages; otherwise the cases below
            // scroll by 60.
            case VirtualKey.Right when _layout == LayoutMode.SinglePage:
                GoToPage(_currentPage + 1); e.Handled = true; break;
            case VirtualKey.Left when _layout == LayoutMode.SinglePage:
                GoToPage(_currentPage - 1); e.Handled = true; break;
            case VirtualKey.Right:
                Scroller.ChangeView(Scroller.HorizontalOffset + 60, null, null); e.Handled = true; break;
            case VirtualKey.Left:
                Scroller.ChangeView(Scroller.HorizontalOffset - 60, null, null); e.Handled = true; break;
            case VirtualKey.Down:
                Scroller.ChangeView(null, Scroller.VerticalOffset + 60, null); e.Handled = true; break;
            case VirtualKey.Up:
                Scroller.ChangeView(null, Scroller.VerticalOffset - 60, null); e.Handled = true; break;
            case VirtualKey.Space:
                Scroller.ChangeView(null, Scroller.VerticalOffset + Scroller.ViewportHeight * 0.9, null);
                e.Handled = true; break;
            case VirtualKey.Home:
                // Home and End navigate to the first or last page, then also scroll to the canvas
                // extremes.
                GoToPage(0); Scroller.ChangeView(null, 0, null); e.Handled = true; break;
            case VirtualKey.End:
                GoToPage(_pages.Count - 1);
                Scroller.ChangeView(null, PagesCanvas.Height, null); e.Handled = true; break;
            case VirtualKey.Z when ctrl:
                Undo(); e.Handled = true; break;
            // Escape here clears the selection but leaves the event unhandled.
            case VirtualKey.Escape:
                ClearSelection();
                break;
        }
    }

    private void ShowPane(string which)
    {
        // An empty name closes the pane by collapsing its column to 0; any other name gives it
        // 250.
        PaneColumn.Width = new GridLength(which == "" ? 0 : 250);
        ThumbsToggle.IsChecked = which == "thumbs";
        BookmarksToggle.IsChecked = which == "bookmarks";
        SearchToggle.IsChecked = which == "search";
        SignaturesToggle.IsChecked = which == "signatures";
        CommentsToggle.IsChecked = which == "comments";
        AttachmentsToggle.IsChecked = which == "attachments";
        AttachmentPane.Visibility = which == "attachments" ? Visibility.Visible : Visibility.Collapsed;
        AttachButton.Visibility = AttachmentPane.Visibility;
        SignatureList.Visibility = which == "signatures" ? Visibility.Visible : Visibility.Collapsed;
        CommentList.Visibility = which == "comments" ? Visibility.Visible : Visibility.Collapsed;
        ThumbList.Visibility = which == "thumbs" ? Visibility.Visible : Visibility.Collapsed;
        ThumbTools.Visibility = ThumbList.Visibility;
        BookmarkTree.Visibility = which == "bookmarks" ? Visibility.Visible : Visibility.Collapsed;
        SearchList.Visibility = which == "search" ? Visibility.Visible : Visibility.Collapsed;
        // The empty-state text is hidden first and shown again below only when the chosen pane has
        // nothing to list.
        PaneEmpty.Visibility = Visibility.Collapsed;
        PaneTitle.Text = which switch
        {
            "thumbs" => "Pages",
            "bookmarks" => "Bookmarks",
            "search" => "Search results",
            "signatures" => "Signatures",
            "comments" => "Comments",
            "attachments" => "Attached files",
            _ => "",
        };
        if (which == "comments")
        {
            RefreshComments();
            if (_comments.Count == 0)
            {
                PaneEmpty.Text = "No comments yet. Use the Comment tool to highlight text or draw on the page.";
                PaneEmpty.Visibility = Visibility.Visible;
            }
        }
        if (which == "signatures" && _signatures.Count == 0)
        {
            PaneEmpty.Text = "This document has no digital signatures. Use the Sign tool to add one.";
            PaneEmpty.Visibility = Visibility.Visible;
        }
        if (which == "attachments")
        {
            RefreshAttachments();
            if (_attachments.Count == 0)
            {
                // With no attachments, the attachment pane is collapsed again so only the empty
                // message shows.
                AttachmentPane.Visibility = Visibility.Collapsed;
                PaneEmpty.Text = "Nothing is attached to this document. Anything you attach travels inside the PDF, so everyone who receives the file receives it too.";
                PaneEmpty.Visibility = Visibility.Visible;
            }
        }
        // The bookmark check applies only when ItemsSource is an
        // ObservableCollection<BookmarkNode>.
        if (which == "bookmarks"
            && BookmarkTree.ItemsSource is ObservableCollection<BookmarkNode> bm && bm.Count == 0)
        {
            PaneEmpty.Text = "This document has no bookmarks.";
            PaneEmpty.Visibility = Visibility.Visible;
        }
        if (which == "search" && SearchList.Items.Count == 0)
        {
            PaneEmpty.Text = _findTerm.Length == 0
                ? "Type in the Find box to search this document."
                : "No matches.";
            PaneEmpty.Visibility = Visibility.Visible;
        }
        if (which == "thumbs")
        {
            SyncThumbSelection();
        }
        // The pane's width changes the space left for pages, so layout is redone and renders
        // rescheduled.
        DoLayout();
        ScheduleRenders();
    }

    /// <summary>
    /// Unchecking the toggle passes an empty name, which closes the pane.
    /// </summary>
    private void ThumbsToggle_Click(object sender, RoutedEventArgs e) =>
        ShowPane(ThumbsToggle.IsChecked == true ? "thumbs" : "");

    /// <summary>Opens the Pages panel.</summary>
    public void ShowPagesPanel() => ShowPane("thumbs");

    private void BookmarksToggle_Click(object sender, RoutedEventArgs e) =>
        ShowPane(BookmarksToggle.IsChecked == true ? "bookmarks" : "");

    private void SearchToggle_Click(object sender, RoutedEventArgs e) =>
        ShowPane(SearchToggle.IsChecked == true ? "search" : "");

    private void ClosePane_Click(object sender, RoutedEventArgs e) => ShowPane("");

    private void BuildThumbItems()
    {
        var items = new ObservableCollection<ThumbItem>();
        foreach (PageHost p in _pages)
            items.Add(new ThumbItem
            {
                Index = p.Index,
                Width = 150,
                Height = Math.Round(150.0 * p.HeightPt / Math.Max(1, p.WidthPt)),
            });
        ThumbList.ItemsSource = items;
    }
}
