/*
 * Handles movement through a document in the viewer: thumbnails, the bookmark tree, link
 * annotations, text search with highlighted hits, and the pointer pipeline on the pages canvas. A
 * pointer press is offered to the modes in a fixed order (signing, text editing, redaction,
 * fill-and-sign, annotation, form designer, widget activation). The mode that claims the press
 * sets its own capturing flag, which move and release handlers check to send later events to that
 * same mode. Search runs on a thread-pool task that reads page text from the render worker and
 * posts sorted snapshots back to the UI thread, where _hits, _hitIndex and the overlays are
 * updated. Canvas points become page-local dips through HitPage and PDF user space through
 * ToUserSpace.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using DalraTor.Services;
using Garrobex.Pdf;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Forms;
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Rendering;
using Garrobex.Pdf.Text;
using Garrobex.Pdf.Xfa.Runtime;
using Windows.UI;

namespace DalraTor.Views;

public sealed partial class DocumentView
{
    /// <summary>
    /// Thumbnails are rendered lazily as the list realizes containers, and Requested stops a
    /// recycled container from enqueuing the same page twice. The scale maps page width in points
    /// to the item width in physical pixels; for example, a 612 pt page in a 120 dip item at
    /// rasterization scale 1.5 gives 120 / 612 * 1.5 ≈ 0.294.
    /// </summary>
    private void ThumbList_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        if (args.Item is not ThumbItem item || item.Requested || _worker is null)
            return;
        item.Requested = true;
        // Math.Max(1, …) keeps a zero-width page from dividing by zero.
        double scale = item.Width / Math.Max(1, _pages[item.Index].WidthPt) * RasterScale;
        // The priority grows with the page index, so earlier pages carry smaller values than later
        // ones.
        _worker.Enqueue(new RenderJob
        {
            PageIndex = item.Index, Scale = scale, Kind = RenderKind.Thumbnail,
            Priority = 10000 + item.Index, ExtraRotation = _rotation,
            Completed = (bmp, _) =>
            {
                // The bitmap is converted and assigned through the UI dispatcher. A null bitmap
                // leaves the item's current source as it is.
                if (bmp is not null)
                    DispatcherQueue.TryEnqueue(() => item.Source = ToWriteableBitmap(bmp));
            }
        });
    }

    private void ThumbList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a single selected thumbnail navigates. Multi-selections used for page operations
        // are ignored, as are changes made while _suppressThumbNav is set.
        if (_suppressThumbNav || ThumbList.SelectedItems.Count != 1 || ThumbList.SelectedItem is not ThumbItem item)
            return;
        if (item.Index != _currentPage)
            GoToPage(item.Index);
    }

    // ------------------------------------------------------------------ bookmarks

    private void BuildBookmarks()
    {
        // A fresh collection is built on each call, so with no document the tree is emptied.
        var root = new ObservableCollection<BookmarkNode>();
        if (_doc is not null)
        {
            // An unreadable outline is logged rather than thrown, and any items added before the
            // failure stay in the tree.
            try
            {
                foreach (var it in PdfOutline.Read(_doc))
                    root.Add(Convert(it));
            }
            catch (Exception ex) { Log.Warn("Bookmarks unreadable: " + ex.Message); }
        }
        BookmarkTree.ItemsSource = root;

        // Recursively copies an outline item and all its children into bookmark nodes, keeping
        // child order and the open state.
        static BookmarkNode Convert(PdfOutlineItem it)
        {
            var n = new BookmarkNode { Title = it.Title, Destination = it.Destination, IsOpen = it.IsOpen };
            foreach (var c in it.Children) n.Children.Add(Convert(c));
            return n;
        }
    }

    private void BookmarkTree_ItemInvoked(TreeView sender, TreeViewItemInvokedEventArgs args)
    {
        // Bookmarks without a destination, such as pure grouping entries, do nothing when invoked.
        if (args.InvokedItem is BookmarkNode { Destination: { } d })
            NavigateTo(d);
    }

    /// <summary>Jump to a destination (bookmark click, link click, URI launch).</summary>
    public void NavigateTo(PdfDestination? dest)
    {
        if (dest is null) return;
        // URI destinations never move the view. They are launched only when they parse as absolute
        // http, https or mailto URIs; any other scheme or a relative string is dropped silently.
        if (dest.Uri is { } uri)
        {
            if (Uri.TryCreate(uri, UriKind.Absolute, out var u) &&
                (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeMailto))
                _ = Windows.System.Launcher.LaunchUriAsync(u);
            return;
        }
        // A negative page index marks a destination that did not resolve to a page.
        if (dest.PageIndex < 0) return;
        // Only XYZ, FitH and FitBH destinations carry a vertical position, so Top is passed just
        // for those. The other kinds jump to the page with no offset.
        GoToPage(dest.PageIndex, dest.Kind is "XYZ" or "FitH" or "FitBH" ? dest.Top : null);
    }

    // ------------------------------------------------------------------ links

    // Link annotation hit regions are cached per page; clicking a Link follows its destination or URI.
    private List<LinkArea> LinksOn(PageHost p)
    {
        // The cache lives on the page host. BuildPageHosts creates new hosts, so link caches reset
        // after every rebuild.
        if (p.Links is not null) return p.Links;
        var list = new List<LinkArea>();
        // Up to 2000 annotations per page are scanned, keeping only Link subtypes whose Rect
        // parses. On an exception, the list built so far is still cached, so the failed page is
        // not retried.
        try
        {
            var annots = _doc!.Pages[p.Index].Annotations;
            if (annots is not null)
                for (int i = 0; i < annots.Count && i < 2000; i++)
                {
                    var a = annots.GetDictionary(i);
                    if (a is null || a.GetNameValue(PdfName.Subtype) != "Link") continue;
                    if (PdfRectangle.FromArray(a.GetArray((PdfName)"Rect")) is { } r)
                        list.Add(new LinkArea { Rect = r, Annotation = a });
                }
        }
        catch (Exception ex) { Log.Warn($"Links on page {p.Index + 1}: {ex.Message}"); }
        p.Links = list;
        return list;
    }

    /// <summary>
    /// Returns the first link whose rectangle contains the point. The point must already be in PDF
    /// user space from ToUserSpace, not in dips.
    /// </summary>
    private LinkArea? LinkAt(PageHost p, (double x, double y) user)
        => LinksOn(p).FirstOrDefault(l => l.Rect.Contains(user.x, user.y));

    private void FollowLink(LinkArea link)
    {
        try
        {
            // The destination comes from the annotation's Dest entry or its A action dictionary,
            // with resolution starting at depth zero. NavigateTo ignores a null result.
            var dest = PdfOutline.ResolveDestination(_doc!,
                link.Annotation.Get((PdfName)"Dest"),
                link.Annotation.GetDictionary((PdfName)"A"),
                depth: 0);
            NavigateTo(dest);
        }
        catch (Exception ex) { Log.Warn("Link failed: " + ex.Message); }
    }

    // ------------------------------------------------------------------ find

    /// <summary>
    /// Search the whole document off-thread, starting at the current page and wrapping.
    /// Results stream back in batches so long documents show progress; new queries cancel
    /// in-flight work via a CTS.
    /// </summary>
    public void StartFind(string term)
    {
        // The term is trimmed before comparison, so repeating the same query, even with extra
        // spaces, keeps the current results and returns early.
        term = term.Trim();
        if (term == _findTerm) return;
        _findTerm = term;
        // Cancelling the previous search also makes its already-queued UI updates drop themselves,
        // because each one checks its own token.
        _findCts?.Cancel();
        _hits.Clear();
        _hitIndex = -1;
        SearchList.ItemsSource = null;
        RedrawOverlays();
        // An empty term or a missing worker only clears the progress text after the reset above.
        if (term.Length == 0 || _worker is null)
        {
            FindProgress?.Invoke(this, "");
            return;
        }

        // The worker, page count and start page are copied into locals so the background task does
        // not read UI fields that may change while it runs.
        var cts = _findCts = new CancellationTokenSource();
        var worker = _worker;
        int pageCount = _pages.Count;
        int startPage = _currentPage;
        var found = new List<SearchHit>();

        _ = Task.Run(() =>
        {
            for (int k = 0; k < pageCount; k++)
            {
                // The scan wraps from the current page; for example, starting at page 8 of 10
                // visits 8, 9, 0, 1 … 7.
                int pageIndex = (startPage + k) % pageCount;
                if (cts.IsCancellationRequested)
                    return;
                PageText? text;
                // A page whose text cannot be extracted is skipped rather than aborting the
                // search.
                try { text = worker.GetText(pageIndex); }
                catch { text = null; }
                if (text is not null)
                    foreach (var glyphs in text.Find(term, ignoreCase: false))
                    {
                        // The match's first glyph is found by reference in PlainMap to get its
                        // character offset in Plain. If it is not found, anchor stays -1 and the
                        // snippet is empty.
                        int anchor = -1;
                        for (int i = 0; i < text.PlainMap.Count; i++)
                            if (ReferenceEquals(text.PlainMap[i], glyphs[0])) { anchor = i; break; }
                        // The context window takes 30 characters before the match and the term
                        // length plus MaxSteps after it, clamped to the text. An anchor of 10
                        // gives s = 0, so no leading ellipsis is added.
                        int s = Math.Max(0, anchor - 30), e = Math.Min(text.Plain.Length, anchor + term.Length + MaxSteps);
                        // Newlines become spaces so the snippet shows on one line in the results
                        // list.
                        string snippet = (anchor < 0 ? "" : text.Plain[s..e].Replace('\n', ' '));
                        found.Add(new SearchHit
                        {
                            PageIndex = pageIndex, Glyphs = glyphs,
                            Snippet = (s > 0 ? "…" : "") + snippet.Trim() + (e < text.Plain.Length ? "…" : "")
                        });
                    }
                // Stream a progress snapshot every 5 pages (and on the last one).
                if (k % 5 == 4 || k == pageCount - 1)
                {
                    // A copy is posted because found keeps growing on the background thread while
                    // the UI reads the snapshot.
                    var snapshot = found.ToList();
                    int done = k + 1;
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        // Snapshots from a cancelled search are discarded on arrival.
                        if (cts.IsCancellationRequested) return;
                        _hits.Clear();
                        // Hits are replaced wholesale and sorted by page, because the wrapped scan
                        // found them starting mid-document. OrderBy is stable, so hits keep their
                        // order within a page.
                        _hits.AddRange(snapshot.OrderBy(h => h.PageIndex));
                        FindProgress?.Invoke(this, done < pageCount
                            ? $"{_hits.Count} found…"
                            : _hits.Count == 0 ? "No matches" : $"{_hits.Count} matches");
                        // The results pane is filled only once the final batch arrives.
                        if (done == pageCount)
                        {
                            SearchList.ItemsSource = _hits.ToList();
                            if (SearchToggle.IsChecked == true) ShowPane("search");
                        }
                        RedrawOverlays();
                        // The first batch that contains hits jumps to a match automatically. Later
                        // batches leave the chosen hit alone because _hitIndex is then set.
                        if (_hitIndex < 0 && _hits.Count > 0)
                            FindNext(1);
                    });
                }
            }
        }, cts.Token);
    }

    /// <summary>Jump to next (+1) / previous (-1) match, wrapping around.</summary>
    public void FindNext(int direction)
    {
        // With no hits, nothing moves.
        if (_hits.Count == 0) return;
        // Later steps use ((i + d) % n + n) % n, so stepping back from 0 with 5 hits lands on 4
        // instead of going negative.
        if (_hitIndex < 0)
        {
            // First step goes to the first match at/after the current page.
            _hitIndex = Math.Max(0, _hits.FindIndex(h => h.PageIndex >= _currentPage));
            // A backward first step takes the hit just before that one, wrapping to the last if
            // needed.
            if (direction < 0) _hitIndex = (_hitIndex - 1 + _hits.Count) % _hits.Count;
        }
        else _hitIndex = ((_hitIndex + direction) % _hits.Count + _hits.Count) % _hits.Count;

        var hit = _hits[_hitIndex];
        // The progress text reports a 1-based position, such as "3 of 12".
        FindProgress?.Invoke(this, $"{_hitIndex + 1} of {_hits.Count}");
        ScrollToGlyphs(hit.PageIndex, hit.Glyphs);
        RedrawOverlays();
    }

    private void SearchList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SearchList.SelectedItem is SearchHit hit)
        {
            // _hitIndex is synced so that FindNext continues from the clicked entry, and the
            // current-hit highlight follows it.
            _hitIndex = _hits.IndexOf(hit);
            ScrollToGlyphs(hit.PageIndex, hit.Glyphs);
            RedrawOverlays();
        }
    }

    /// <summary>
    /// The view is scrolled so the first glyph of the hit sits a third of the way down the
    /// viewport.
    /// </summary>
    private void ScrollToGlyphs(int pageIndex, IReadOnlyList<TextGlyph> glyphs)
    {
        // Switch page first in single-page mode; in continuous we can go straight there.
        if (_layout == LayoutMode.SinglePage && pageIndex != _currentPage)
            GoToPage(pageIndex);
        var page = _pages[pageIndex];
        var r = GlyphRectDips(pageIndex, glyphs[0].Box);
        // For example, page.Y 2000, glyph top 300 and viewport height 900 give y = 2300 − 300 =
        // 2000.
        double y = page.Y + r.Y - Scroller.ViewportHeight / 3;
        // If the hit's x already lies in the visible span, hx stays null and the horizontal offset
        // is kept. Otherwise the hit is centred.
        double x = page.X + r.X;
        // Keep horizontal position if the hit is already in view; otherwise centre it.
        double? hx = x >= Scroller.HorizontalOffset && x <= Scroller.HorizontalOffset + Scroller.ViewportWidth
            ? null : Math.Max(0, x - Scroller.ViewportWidth / 2);
        // Offsets are clamped to zero so hits near the top or left edge do not request negative
        // scroll positions.
        Scroller.ChangeView(hx, Math.Max(0, y), null, disableAnimation: false);
    }

    /// <summary>A glyph run's PDF-space box → dips rect inside the page host (host is at 100% zoom).</summary>
    private Windows.Foundation.Rect GlyphRectDips(int pageIndex, PdfRectangle box)
    {
        // This is the same base matrix used for rendering at the current Scale and viewer
        // rotation, so highlights line up with the bitmap. TransformBounds yields an axis-aligned
        // box even for rotated pages.
        var bm = PageRenderer.BaseMatrix(_doc!.Pages[pageIndex], Scale, out _, out _, _rotation);
        var bounds = bm.TransformBounds(box);
        return new Windows.Foundation.Rect(bounds.Left, bounds.Bottom, bounds.Width, bounds.Height);
    }

    /// <summary>
    /// Every page overlay is cleared and all layers are redrawn in a fixed order: search hits, form
    /// overlays, text-edit overlays, the selection, then redaction marks. Later layers are added on
    /// top of earlier ones.
    /// </summary>
    private void RedrawOverlays()
    {
        foreach (var p in _pages)
            p.Overlay.Children.Clear();
        // Without a document, the overlays are just left empty.
        if (_doc is null) return;
        // Two translucent fills are used; the current hit gets the more opaque one.
        var brush = new SolidColorBrush(Color.FromArgb(0x5A, 0xFF, 0xC8, 0x00));
        var current = new SolidColorBrush(Color.FromArgb(0x8C, 0xFF, 0x8C, 0x00));
        for (int i = 0; i < _hits.Count; i++)
        {
            var hit = _hits[i];
            // Hits can point past the page list after pages change, so they are skipped.
            if (hit.PageIndex >= _pages.Count) continue;
            var overlay = _pages[hit.PageIndex].Overlay;
            // One rect per line the hit spans.
            foreach (var line in LineRects(hit.PageIndex, hit.Glyphs))
                overlay.Children.Add(MakeRect(line, i == _hitIndex ? current : brush));
        }
        DrawFormOverlays();
        DrawTextEditOverlays();
        DrawSelection();
        DrawRedactionMarks();
    }

    private IEnumerable<Windows.Foundation.Rect> LineRects(int pageIndex, IReadOnlyList<TextGlyph> glyphs)
    {
        // Glyphs whose baseline Y rounds to the same whole number count as one line. Each line's
        // boxes are unioned into one rectangle, so a match wrapping across two lines gives two
        // highlights.
        foreach (var line in glyphs.GroupBy(g => Math.Round(g.BaselineStart.Y)))
        {
            PdfRectangle? u = null;
            foreach (var g in line) u = u is null ? g.Box : u.Value.Union(g.Box);
            if (u is not null) yield return GlyphRectDips(pageIndex, u.Value);
        }
    }

    private static Rectangle MakeRect(Windows.Foundation.Rect r, Brush fill)
    {
        // Width and height are at least 1 dip, so a zero-size glyph box still shows.
        var s = new Rectangle
        {
            Width = Math.Max(1, r.Width), Height = Math.Max(1, r.Height), Fill = fill,
            RadiusX = 1, RadiusY = 1,
        };
        Canvas.SetLeft(s, r.X); Canvas.SetTop(s, r.Y);
        return s;
    }

    // ------------------------------------------------------------------ pointer: pan / select / link-follow

    private (PageHost? page, Windows.Foundation.Point local) HitPage(Windows.Foundation.Point canvasPoint)
    {
        // Only laid-out pages are tested, which means just the current page in single-page mode.
        // Edges are inclusive, the first match wins, and the returned point is relative to the
        // page's top-left corner.
        foreach (var p in LaidOutPages)
            if (canvasPoint.X >= p.X && canvasPoint.X <= p.X + p.W &&
                canvasPoint.Y >= p.Y && canvasPoint.Y <= p.Y + p.H)
                return (p, new Windows.Foundation.Point(canvasPoint.X - p.X, canvasPoint.Y - p.Y));
        return (null, default);
    }

    /// <summary>Device-space (Y-down, includes rotation) → PDF user space (Y-up).</summary>
    private (double x, double y) ToUserSpace(PageHost p, Windows.Foundation.Point local)
    {
        // This inverts the matrix GlyphRectDips uses, so a point converted here matches link and
        // widget rectangles as long as Scale and _rotation have not changed in between.
        var bm = PageRenderer.BaseMatrix(_doc!.Pages[p.Index], Scale, out _, out _, _rotation);
        return bm.Invert().Transform(local.X, local.Y);
    }

    private void Pages_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Presses inside a page's editor canvas skip all routing below.
        if (IsInsideEditor(e.OriginalSource))
            return;   // let the editor control (textbox/checkbox) receive the click normally
        Focus(FocusState.Pointer);
        var point = e.GetCurrentPoint(PagesCanvas);
        // A click outside the open editor commits it and falls through.
        if (_activeEditor is not null) CommitEditor();
        // Non-left buttons still commit an open editor, but go no further.
        if (!point.Properties.IsLeftButtonPressed) return;

        // Sign mode captures the press even off any page, so SignPointerPressed can receive a null
        // page.
        if (_signMode)
        {
            var (hitPage, hitLocal) = HitPage(point.Position);
            PagesCanvas.CapturePointer(e.Pointer);
            _signCapturing = true;
            SignPointerPressed(hitPage, hitLocal, point.Position);
            e.Handled = true;
            return;
        }
        if (_tool == ViewTool.EditText)
        {
            var (pg, local) = HitPage(point.Position);
            TextEditPointerPressed(pg, local);
            e.Handled = true;
            return;
        }

        // Redactions take precedence over any other pointer behaviour.
        if (_redactMode)
        {
            var (rp, rl) = HitPage(point.Position);
            // The redaction handler returns true when it claims the press. Otherwise the press
            // falls through to the lower-priority modes.
            if (RedactionPointerPressed(rp, rl, point.Position))
            {
                PagesCanvas.CapturePointer(e.Pointer);
                _redactCapturing = true;
                e.Handled = true;
                return;
            }
        }
        if (FillSignActive)
        {
            var (fp, fl) = HitPage(point.Position);
            if (FillSignPointerPressed(fp, fl, point.Position))
            {
                PagesCanvas.CapturePointer(e.Pointer);
                _fillSignCapturing = true;
                e.Handled = true;
                return;
            }
        }
        if (_annotTool is not null)
        {
            var (ap, al) = HitPage(point.Position);
            if (AnnotationPointerPressed(ap, al, point.Position))
            {
                PagesCanvas.CapturePointer(e.Pointer);
                _annotCapturing = true;
                e.Handled = true;
                return;
            }
        }

        // The form designer captures every press in prepare mode but does not mark the event
        // handled.
        if (_prepareMode)
        {
            var (pg, local) = HitPage(point.Position);
            PagesCanvas.CapturePointer(e.Pointer);
            _designerCapturing = true;
            DesignerPointerPressed(pg, local, point.Position);
            return;
        }

        // With the Select tool, clicking a form widget opens it for editing instead of
        // starting a text selection.
        if (_tool == ViewTool.Select)
        {
            var (pg, local) = HitPage(point.Position);
            if (pg is not null && TryActivateWidgetAt(pg, local))
            {
                e.Handled = true;
                return;
            }
        }

        // The start point in scroller coordinates and the scroll offsets at the start are
        // recorded. Moves then compute deltas from the start instead of accumulating, so panning
        // does not drift.
        _dragging = true;
        _dragMoves = 0;
        _dragStart = e.GetCurrentPoint(Scroller).Position;
        _dragScrollX = Scroller.HorizontalOffset;
        _dragScrollY = Scroller.VerticalOffset;
        PagesCanvas.CapturePointer(e.Pointer);

        // The Select tool starts a text selection. Any other tool pans, shown with a size-all
        // cursor.
        if (_tool == ViewTool.Select)
            BeginSelection(point.Position, e.GetCurrentPoint(Scroller).Position);
        else
            ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeAll);
    }

    private void Pages_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // Prepare mode is checked first even without capture, so the designer can update its hover
        // cursor.
        var point = e.GetCurrentPoint(PagesCanvas);
        if (_prepareMode)
        {
            if (_designerCapturing) DesignerPointerMoved(point.Position);
            else UpdateDesignerCursor(point.Position);
            return;
        }
        if (_redactCapturing)
        {
            RedactionPointerMoved(point.Position);
            return;
        }
        if (_fillSignCapturing)
        {
            FillSignPointerMoved(point.Position);
            return;
        }
        if (_annotCapturing)
        {
            AnnotationPointerMoved(point.Position);
            return;
        }
        if (_signMode)
        {
            if (_signCapturing) SignPointerMoved(point.Position);
            return;
        }
        // When not dragging, the text-edit tool only gets hover updates.
        if (_tool == ViewTool.EditText && !_dragging)
        {
            TextEditPointerMoved(point.Position);
            return;
        }
        if (!_dragging)
        {
            // Hint at widgets/links under the cursor with the link/finger cursor.
            if (_tool != ViewTool.Select) return;
            // The hover cursor shows IBeam over editable text or list-box fields, Hand over other
            // editable widgets and over links, and IBeam over glyphs. The glyph check reads only
            // already-cached page text, so hovering never starts text extraction; otherwise the
            // cursor is an Arrow.
            var (pg, local) = HitPage(point.Position);
            var shape = InputSystemCursorShape.Arrow;
            if (pg is not null && _worker is not null)
            {
                var u = ToUserSpace(pg, local);
                // Form fields are hit-tested against the form model.
                var w = _form?.HitTest(pg.Index, u.x, u.y);
                if (w is { Field: { IsReadOnly: false } f})
                    shape = f.Type is FieldType.Text or FieldType.ListBox
                        ? InputSystemCursorShape.IBeam : InputSystemCursorShape.Hand;
                else if (LinkAt(pg, u) is not null)
                    shape = InputSystemCursorShape.Hand;
                else if (_worker.TryGetCachedText(pg.Index, out var pt) && pt is not null &&
                         pt.Glyphs.Any(g => g.Box.Contains(u.x, u.y)))
                    shape = InputSystemCursorShape.IBeam;
            }
            ProtectedCursor = InputSystemCursor.Create(shape);
            return;
        }

        // The move count lets the release handler tell a click from a drag.
        _dragMoves++;
        if (_tool == ViewTool.Hand)
        {
            // The pan offset is the start offset minus the pointer delta; dragging 50 dips down
            // from vertical offset 300 scrolls to 250. Animation is off so the page tracks the
            // pointer.
            var at = e.GetCurrentPoint(Scroller).Position;
            double dx = at.X - _dragStart.X;
            double dy = at.Y - _dragStart.Y;
            Scroller.ChangeView(_dragScrollX - dx, _dragScrollY - dy, null, disableAnimation: true);
        }
        else if (_tool == ViewTool.Select)
        {
            MoveSelection(point.Position, e.GetCurrentPoint(Scroller).Position);
        }
    }

    private void Pages_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        // Each capturing mode clears its flag and releases capture before its release handler
        // runs, so a mode never receives a second release.
        var point = e.GetCurrentPoint(PagesCanvas);
        if (_designerCapturing)
        {
            _designerCapturing = false;
            PagesCanvas.ReleasePointerCapture(e.Pointer);
            DesignerPointerReleased(point.Position);
            return;
        }
        if (_redactCapturing)
        {
            _redactCapturing = false;
            PagesCanvas.ReleasePointerCapture(e.Pointer);
            RedactionPointerReleased(point.Position);
            return;
        }
        if (_fillSignCapturing)
        {
            _fillSignCapturing = false;
            PagesCanvas.ReleasePointerCapture(e.Pointer);
            FillSignPointerReleased(point.Position);
            return;
        }
        if (_annotCapturing)
        {
            _annotCapturing = false;
            PagesCanvas.ReleasePointerCapture(e.Pointer);
            AnnotationPointerReleased(point.Position);
            return;
        }
        if (_signCapturing)
        {
            _signCapturing = false;
            PagesCanvas.ReleasePointerCapture(e.Pointer);
            SignPointerReleased(point.Position);
            return;
        }
        var end = e.GetCurrentPoint(Scroller).Position;
        // A click is a drag with fewer than 3 moves that ends within 4 dips on both axes. For
        // example, 2 moves ending 3 dips away count as a click; ending 5 dips away does not.
        bool wasClick = _dragging && _dragMoves < 3 &&
                        Math.Abs(end.X - _dragStart.X) < 4 &&
                        Math.Abs(end.Y - _dragStart.Y) < 4;
        EndDrag(e.Pointer);

        // With an annotation tool active, the selection drag is not ended here. A real drag
        // instead turns the current selection into text markup.
        if (_tool == ViewTool.Select && _annotTool is null) EndSelectionDrag(wasClick);
        if (_annotTool is not null && !wasClick)
        {
            ApplyTextMarkupToSelection();
            return;
        }
        // A click with the Select tool follows the link under the pointer after clearing any
        // selection.
        if (wasClick && _tool == ViewTool.Select)
        {
            // A click with the select tool follows a link.
            var (page, local) = HitPage(point.Position);
            if (page is not null)
            {
                if (LinkAt(page, ToUserSpace(page, local)) is { } link)
                {
                    ClearSelection();
                    FollowLink(link);
                }
            }
        }
    }

    private void Pages_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        // If capture is lost mid-design, the gesture is closed at its start point. EndDrag gets
        // null because capture is already gone.
        if (_designerCapturing) { _designerCapturing = false; DesignerPointerReleased(_designerStart); }
        EndDrag(null);
    }

    /// <summary>Is this element (or an ancestor) one of the pages' editor canvases?</summary>
    private bool IsInsideEditor(object source)
    {
        // Walks up the visual tree and returns true on reaching one of the pages' Editors
        // canvases. Reaching a Popup or the pages canvas first means the source is not in an
        // editor.
        for (DependencyObject? d = source as DependencyObject; d is not null; d = VisualTreeHelper.GetParent(d))
        {
            if (d is Canvas c && _pages.Any(p => p.Editors == c))
                return true;
            if (d is Popup || d == PagesCanvas) return false;
        }
        return false;
    }

    private void EndDrag(Microsoft.UI.Xaml.Input.Pointer? pointer)
    {
        // Returns early when no drag is active, so a second call changes nothing.
        if (!_dragging) return;
        _dragging = false;
        StopAutoScroll();
        if (pointer is not null)
            PagesCanvas.ReleasePointerCapture(pointer);
        // The Hand tool's cursor is restored after the size-all cursor used while panning.
        if (_tool == ViewTool.Hand)
            ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
    }

    public async Task PrintAsync()
    {
        // A live XFA form's prePrint scripts run first, under the form's gate, and what they change is redrawn.
        await XfaAsync(s => { s.BeforePrint(); return true; }, changed => changed);
        // Printing starts only after the XFA step above has completed.
        await Printing.PrintAsync(this, _doc, FilePath);
    }

    // ------------------------------------------------------------------ XFA

    XfaSession? Xfa => _doc?.XfaForm;

    /// <summary>Commit a changed XFA field value.</summary>
    private void XfaAfterEdit(FormWidget widget, string value)
    {
        // Without an XFA session this is a no-op; otherwise the widget's dictionary and the new
        // value are handed to the session.
        if (Xfa is null) return;
        RunXfaAsync(s => s.FieldEdited(widget.Dictionary, value));
    }
}
