using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Garrobex.Pdf;
using Garrobex.Pdf.Redaction;
using Garrobex.Pdf.Security;
using Garrobex.Pdf.Signing;
using Garrobex.Pdf.Text;
using DalraTor.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;

namespace DalraTor.Views;

/// <summary>The page view: protection, redaction, text selection and signatures.</summary>
public sealed partial class DocumentView
{
    // ============================================================== Protection

    /// <summary>A one-line description of how the open document is protected and what it allows.</summary>
    public string ProtectionSummary
    {
        get
        {
            if (_doc == null) return "";
            if (!_doc.IsEncrypted) return "This document is not protected.";
            var permissions = PdfPermissions.FromFlags(_doc.Permissions);
            // With no security handler, the default arm gives "unencrypted streams".
            var method = _doc.SecurityHandler?.StreamMethod switch
            {
                CryptMethod.AesV3 => "AES-256",
                CryptMethod.AesV2 => "AES-128",
                CryptMethod.Rc4 => "RC4 (legacy)",
                _ => "unencrypted streams",
            };
            // The note about restrictions is added only when the owner password was not used.
            return $"Protected with {method}. Allowed: {permissions}."
                + (_doc.IsOwnerAuthenticated ? "" : " You opened it with the user password, so the restrictions apply to you.");
        }
    }

    public bool IsProtected => _doc?.IsEncrypted ?? false;

    /// <summary>True when the document is encrypted and was opened without the owner password.</summary>
    public bool NeedsOwnerPassword => _doc != null && _doc.IsEncrypted && !_doc.IsOwnerAuthenticated;

    public bool TryUnlockOwner(string password) => _doc?.TryAuthenticateOwner(password) ?? false;

    /// <summary>Encrypts the document with the given passwords and permissions; it takes effect when the file is saved.</summary>
    public void ApplyProtection(string userPassword, string ownerPassword, PdfPermissions permissions, PdfEncryptionLevel level)
    {
        if (_doc == null) return;
        // Pending edits go into the document first, so they are part of what gets protected.
        CommitPendingEdits();
        PdfProtection.Protect(_doc, userPassword, ownerPassword, permissions, level, true);
        ModifiedChanged?.Invoke(this, EventArgs.Empty);
        // An empty user password means the file still opens without one, and only the permissions
        // change.
        ShowStatus(userPassword.Length > 0
            ? "Protection applied. Save the file for it to take effect; you will need the password to open it again."
            : "Permissions applied. Save the file for them to take effect.", 8);
    }

    public bool RemoveProtection()
    {
        if (_doc == null || !PdfProtection.Remove(_doc)) return false;
        ModifiedChanged?.Invoke(this, EventArgs.Empty);
        ShowStatus("Protection removed. Save the file for it to take effect.", 6);
        return true;
    }

    /// <summary>
    /// An unencrypted document reports a default permission set instead of reading its flags.
    /// </summary>
    public PdfPermissions CurrentPermissions =>
        _doc != null && _doc.IsEncrypted ? PdfPermissions.FromFlags(_doc.Permissions) : new PdfPermissions();

    /// <summary>AES-128 when the document's streams use it, otherwise AES-256.</summary>
    public PdfEncryptionLevel CurrentLevel =>
        _doc?.SecurityHandler?.StreamMethod == CryptMethod.AesV2 ? PdfEncryptionLevel.Aes128 : PdfEncryptionLevel.Aes256;

    // ============================================================== Redaction

    /// <summary>Whether a drag marks an area for redaction instead of making the pointing tool's thing.</summary>
    public bool RedactionMode => _redactMode;

    public int RedactionMarkCount => _redactMarks.Count;
    public event EventHandler? RedactionMarksChanged;

    /// <summary>Enters or leaves redaction mode. Leaving it discards the marks not yet applied, unless <paramref name="keepMarks"/> is set.</summary>
    public void SetRedactionMode(bool on, bool keepMarks = false)
    {
        // Asking for the current state does nothing, so no status message or event is repeated.
        if (_redactMode == on) return;
        _redactMode = on;
        if (on)
        {
            EnterMode(ToolMode.Redact, "Redact");
            ShowStatus("Drag over anything that has to go, or select text and choose Mark selected text. Nothing is removed until you apply.", 8);
        }
        else if (!keepMarks && _redactMarks.Count > 0)
        {
            _redactMarks.Clear(); ShowStatus("Redaction marks discarded.", 3);
        }
        RedrawOverlays();
        RedactionMarksChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Empties every pending mark; nothing had been applied, so nothing in the document changes.</summary>
    public void ClearRedactionMarks()
    {
        if (_redactMarks.Count == 0) return;
        _redactMarks.Clear();
        RedrawOverlays();
        RedactionMarksChanged?.Invoke(this, EventArgs.Empty);
        ShowStatus("All redaction marks removed.", 3);
    }

    /// <summary>Removes the most recently marked area; false when there is nothing to take back.</summary>
    public bool RemoveLastRedactionMark()
    {
        if (_redactMarks.Count == 0) return false;
        _redactMarks.RemoveAt(_redactMarks.Count - 1);
        RedrawOverlays();
        RedactionMarksChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>Marks the selected words for redaction — what <see cref="ApplyRedactions"/> will delete, not anywhere near them.</summary>
    public bool MarkSelectionForRedaction()
    {
        if (Document == null || !HasSelection) return false;
        var added = 0;
        foreach (var part in _selParts)
            foreach (var quad in SelectionQuads(TextSelection.GlyphsOf(part.Text, part.Range)))
            {
                // The quad's corners can come in either vertical order, so the smaller and larger
                // values are used. The area is padded one unit above and below. With Y values of
                // 90 and 100 it spans 89 to 101.
                var area = new PdfRectangle(Math.Min(quad.X1, quad.X3), Math.Min(quad.Y3, quad.Y1) - 1,
                    Math.Max(quad.X2, quad.X4), Math.Max(quad.Y1, quad.Y3) + 1);
                // Degenerate quads are dropped instead of becoming marks.
                if (!area.IsEmpty) { _redactMarks.Add(new RedactionMark(part.Page, area)); added++; }
            }
        // When nothing was marked, the selection is left as it was.
        if (added == 0) return false;
        ClearSelection(); RedrawOverlays();
        RedactionMarksChanged?.Invoke(this, EventArgs.Empty);
        ShowStatus($"{added} area{(added == 1 ? "" : "s")} marked. Choose Apply redactions when you have marked everything.", 6);
        return true;
    }

    /// <summary>Marks every occurrence of a phrase on every page and returns how many were marked.</summary>
    public int MarkAllOccurrences(string phrase, bool matchCase)
    {
        // An empty phrase marks nothing and leaves the overlays alone.
        if (Document == null || string.IsNullOrEmpty(phrase)) return 0;
        var added = 0;
        for (var p = 0; p < Document.PageCount; p++)
            foreach (var hit in TextExtractor.Extract(Document.Pages[p]).Find(phrase, !matchCase))
            {
                var box = hit[0].Box;
                // One mark covers the union of every glyph in the match, padded like selection
                // marks.
                foreach (var glyph in hit) box = box.Union(glyph.Box);
                _redactMarks.Add(new RedactionMark(p, new PdfRectangle(box.Left, box.Bottom - 1, box.Right, box.Top + 1)));
                added++;
            }
        if (added > 0) { RedrawOverlays(); RedactionMarksChanged?.Invoke(this, EventArgs.Empty); }
        return added;
    }

    /// <summary>Applies the marks — destructive, and returns what went and why.</summary>
    public RedactionResult ApplyRedactions(bool removeMetadata)
    {
        // With nothing to apply, nothing is recorded and the document is untouched.
        if (Document == null || _redactMarks.Count == 0) return new RedactionResult();
        CommitPendingEdits();
        Remember("apply redactions");
        // Marks are grouped by page so each page gets all of its areas in one call.
        var byPage = new Dictionary<int, List<PdfRectangle>>();
        foreach (var mark in _redactMarks)
        {
            if (!byPage.TryGetValue(mark.PageIndex, out var list)) byPage[mark.PageIndex] = list = new();
            list.Add(mark.Rect);
        }
        var result = Garrobex.Pdf.Redaction.Redactor.Apply(Document, byPage);
        if (removeMetadata) Garrobex.Pdf.Redaction.Redactor.RemoveMetadata(Document);
        // Only pages that had marks are repainted.
        var touched = new List<int>(byPage.Keys);
        _redactMarks.Clear(); _redactMode = false; ClearSelection();
        foreach (var i in touched) RepaintPage(i);
        RefreshComments();
        RedrawOverlays();
        RedactionMarksChanged?.Invoke(this, EventArgs.Empty);
        ModifiedChanged?.Invoke(this, EventArgs.Empty);
        ShowStatus($"Redaction applied: {result}. Save the file to keep it.", 8);
        return result;
    }

    /// <summary>A drag in redaction mode: a red band that will be filled solid at apply time.</summary>
    private bool RedactionPointerPressed(PageHost? page, Point local, Point canvasPoint)
    {
        if (!_redactMode || page == null) return false;
        _redactPage = page; _redactStart = canvasPoint;
        _redactBand = new Rectangle
        {
            Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 200, 0, 0)),
            StrokeThickness = 1.5,
            Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(70, 200, 0, 0)),
        };
        Canvas.SetLeft(_redactBand, local.X); Canvas.SetTop(_redactBand, local.Y);
        page.Overlay.Children.Add(_redactBand);
        return true;
    }

    private void RedactionPointerMoved(Point canvasPoint)
    {
        if (_redactPage == null || _redactBand == null) return;
        // Canvas points become page-local by subtracting the page's origin.
        var a = new Point(_redactStart.X - _redactPage.X, _redactStart.Y - _redactPage.Y);
        var b = new Point(canvasPoint.X - _redactPage.X, canvasPoint.Y - _redactPage.Y);
        // Min and Abs let a drag go up or left as well as down and right.
        Canvas.SetLeft(_redactBand, Math.Min(a.X, b.X)); Canvas.SetTop(_redactBand, Math.Min(a.Y, b.Y));
        _redactBand.Width = Math.Abs(b.X - a.X); _redactBand.Height = Math.Abs(b.Y - a.Y);
    }

    private void RedactionPointerReleased(Point canvasPoint)
    {
        var page = _redactPage;
        if (_redactBand != null)
        {
            // The band is removed from the page where the drag started, whatever page the pointer
            // ended over.
            if (page != null) page.Overlay.Children.Remove(_redactBand);
            _redactBand = null;
        }
        _redactPage = null;
        if (page == null || Document == null) return;
        var from = ToUserSpace(page, new Point(_redactStart.X - page.X, _redactStart.Y - page.Y));
        var to = ToUserSpace(page, new Point(canvasPoint.X - page.X, canvasPoint.Y - page.Y));
        // Normalised orders the corners, so the drag direction does not matter.
        var rect = PdfRectangle.Normalised(from.x, from.y, to.x, to.y);
        // Under two units in either direction counts as a click, not an area.
        if (rect.Width < 2 || rect.Height < 2) { ShowStatus("Drag out a larger area to redact.", 3); return; }
        _redactMarks.Add(new RedactionMark(page.Index, rect));
        RedrawOverlays();
        RedactionMarksChanged?.Invoke(this, EventArgs.Empty);
        ShowStatus($"{_redactMarks.Count} area{(_redactMarks.Count == 1 ? "" : "s")} marked. Nothing is removed until you apply.", 5);
    }

    private void DrawRedactionMarks()
    {
        // Outside redaction mode with no pending marks, there is nothing to draw.
        if (!_redactMode && _redactMarks.Count == 0) return;
        var fill = new SolidColorBrush(Windows.UI.Color.FromArgb(70, 200, 0, 0));
        var line = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 200, 0, 0));
        foreach (var mark in _redactMarks)
        {
            // Marks for page indexes outside the current page list are skipped.
            if (mark.PageIndex < 0 || mark.PageIndex >= _pages.Count) continue;
            var r = GlyphRectDips(mark.PageIndex, mark.Rect);
            // At least one DIP each way keeps a very thin mark visible.
            var band = new Rectangle { Width = Math.Max(1, r.Width), Height = Math.Max(1, r.Height), Fill = fill, Stroke = line, StrokeThickness = 1.5 };
            Canvas.SetLeft(band, r.X); Canvas.SetTop(band, r.Y);
            _pages[mark.PageIndex].Overlay.Children.Add(band);
        }
    }

    // ============================================================ Selection

    /// <summary>True while something is selected (what Ctrl+C acts on).</summary>
    public bool HasSelection => _selParts.Count > 0;

    /// <summary>The selected text — pages separated by a blank line, exactly where the selection crosses pages.</summary>
    public string SelectedText => TextSelection.TextOf(_selParts.Select(p => (p.Text, p.Range)));

    /// <summary>The page whose area holds the point, or the nearest one when the point lies in a gap between pages.</summary>
    private PageHost? PageNearest(Point canvasPoint)
    {
        PageHost? best = null;
        var bestDistance = double.MaxValue;
        foreach (var candidate in LaidOutPages)
        {
            // dx and dy are zero when the point is inside the page on that axis.
            var dx = canvasPoint.X < candidate.X ? candidate.X - canvasPoint.X
                : canvasPoint.X > candidate.X + candidate.W ? canvasPoint.X - (candidate.X + candidate.W) : 0;
            var dy = canvasPoint.Y < candidate.Y ? candidate.Y - canvasPoint.Y
                : canvasPoint.Y > candidate.Y + candidate.H ? canvasPoint.Y - (candidate.Y + candidate.H) : 0;
            // The squared distance orders candidates the same as the real distance and needs no
            // root. A point 30 left of a page and 40 below it scores 2500.
            var distance = dx * dx + dy * dy;
            // The strict comparison keeps the first page on a tie. With no laid-out pages the
            // result is null.
            if (distance < bestDistance) { bestDistance = distance; best = candidate; }
        }
        return best;
    }

    private (double x, double y) PointOn(PageHost page, Point canvasPoint) =>
        ToUserSpace(page, new Point(canvasPoint.X - page.X, canvasPoint.Y - page.Y));

    /// <summary>Starts a new selection at a press; a click with no drag just moves the caret.</summary>
    private void BeginSelection(Point canvasPoint, Point inScroller)
    {
        ClearSelection();
        if (_worker == null) return;
        var page = PageNearest(canvasPoint);
        if (page == null) return;
        _selAnchorPage = _selCaretPage = page.Index;
        _selAnchor = _selCaret = PointOn(page, canvasPoint);
        _pointerInScroller = inScroller;
        RecomputeSelection();
        StartAutoScroll();
    }

    private void MoveSelection(Point canvasPoint, Point inScroller)
    {
        _pointerInScroller = inScroller;
        if (_selAnchorPage < 0) return;
        var page = PageNearest(canvasPoint);
        if (page == null) return;
        _selCaretPage = page.Index; _selCaret = PointOn(page, canvasPoint);
        RecomputeSelection();
    }

    /// <summary>Mouse/pen release. A drag that selected nothing on a page without a text layer says why.</summary>
    private void EndSelectionDrag(bool wasClick)
    {
        StopAutoScroll();
        if (wasClick || HasSelection || _selAnchorPage < 0 || _worker == null) return;
        // The hint appears only when the page's text is already cached and has no glyphs. Text not
        // yet fetched says nothing.
        if (_worker.TryGetCachedText(_selAnchorPage, out var text) && text is { Glyphs.Count: 0 })
            ShowStatus(NoTextHint, 10);
    }

    /// <summary>Text for a page the selection crosses — from the worker once it is there, requested then and there once it is not.</summary>
    private PageText? SelectionText(int page)
    {
        if (_worker == null || page < 0 || page >= _pages.Count) return null;
        if (_worker.TryGetCachedText(page, out var cached) && cached != null) return cached;
        // The set holds one outstanding request per page, so repeated moves do not queue
        // duplicates.
        if (_selTextRequested.Add(page))
            _worker.Enqueue(new RenderJob
            {
                PageIndex = page, Scale = 1.0, Kind = RenderKind.Text, Priority = -1,
                Completed = (_, _) => DispatcherQueue.TryEnqueue(() =>
                {
                    // After ClearSelection empties the set, a late completion finds nothing to
                    // remove and is ignored.
                    if (!_selTextRequested.Remove(page)) return;
                    RecomputeSelection();
                    // The whole-document selection is finished when the last outstanding page
                    // arrives.
                    if (_selWholeDocument && _selTextRequested.Count == 0) WholeDocumentReady();
                }),
            });
        return null;
    }

    /// <summary>Rebuilds the part list from the current anchor/caret and redraws the highlight rectangles.</summary>
    private void RecomputeSelection()
    {
        _selParts.Clear();
        if (Document != null && _worker != null)
        {
            // SelectionText is handed over as the text source. Pages it cannot supply yet return
            // null and get requested.
            var reach = _selWholeDocument
                ? TextSelection.All(SelectionText, _pages.Count)
                : TextSelection.Between(SelectionText, _selAnchorPage, _selAnchor, _selCaretPage, _selCaret);
            foreach (var part in reach)
            {
                var text = SelectionText(part.Page);
                // Pages without text yet are left out. They are added by the recompute that their
                // completion triggers.
                if (text != null) _selParts.Add(new SelectionPart(part, text));
            }
        }
        DrawSelection();
    }

    /// <summary>Fills the selection rectangles again — a selection of many parts is recomputed on every move, so the old ones must go.</summary>
    private void DrawSelection()
    {
        foreach (var page in _pages)
            foreach (var stale in page.Overlay.Children.OfType<Microsoft.UI.Xaml.Shapes.Rectangle>().Where(r => r.Tag as string == "sel").ToList())
                page.Overlay.Children.Remove(stale);
        if (_selParts.Count == 0) return;

        var from = 0;
        var to = int.MaxValue;
        // Past the threshold, only the visible pages plus two on each side get rectangles.
        if (_selParts.Count > DrawAllSelectedPagesUpTo)
        {
            (from, to) = VisiblePageRange(2);
        }

        // Blue at about 30% opacity.
        var brush = new SolidColorBrush(Windows.UI.Color.FromArgb(80, 20, 115, 230));
        foreach (var part in _selParts)
        {
            // Parts outside the window, or past the current page count, are skipped.
            if (part.Page < from || part.Page > to || part.Page >= _pages.Count) continue;
            var overlay = _pages[part.Page].Overlay;
            foreach (var area in LineRects(part.Page, TextSelection.GlyphsOf(part.Text, part.Range)))
            {
                var rect = MakeRect(area, brush);
                rect.Tag = "sel";
                overlay.Children.Add(rect);
            }
        }
    }

    private (int from, int to) VisiblePageRange(int margin)
    {
        var top = Scroller.VerticalOffset;
        var bottom = top + Scroller.ViewportHeight;
        var from = int.MaxValue; var to = -1;
        foreach (var page in LaidOutPages)
        {
            if (page.Y + page.H < top || page.Y > bottom) continue;
            from = Math.Min(from, page.Index); to = Math.Max(to, page.Index);
        }
        // When no page is visible, (0, -1) lets no part through.
        return to >= 0 ? (Math.Max(0, from - margin), to + margin) : (0, -1);
    }

    /// <summary>The windowed selection redraws as it scrolls — cheap because only a few pages are ever drawn.</summary>
    private void RedrawLargeSelection()
    {
        if (_selParts.Count > DrawAllSelectedPagesUpTo) DrawSelection();
    }

    /// <summary>Goes back to "nothing selected".</summary>
    private void ClearSelection()
    {
        _selAnchorPage = _selCaretPage = -1;
        _selWholeDocument = false;
        _copyWhenComplete = false;
        _selParts.Clear();
        _selTextRequested.Clear();
        DrawSelection();
    }

    // =================================================== Selecting and copying text

    /// <summary>Selects every page. The extracted text is requested from the worker page by page; Ctrl+C waits for it when it is not all here yet.</summary>
    public void SelectAll()
    {
        if (Document == null || _worker == null) return;
        ClearSelection();
        _selWholeDocument = true;
        RecomputeSelection();
        // When every page's text was already cached, the selection is complete at once.
        if (_selTextRequested.Count == 0) WholeDocumentReady();
        else ShowStatus($"Selecting all {_pages.Count} pages…", 60);
    }

    private void WholeDocumentReady()
    {
        // A copy asked for while pages were still loading happens here instead of the status note.
        if (_copyWhenComplete) { _copyWhenComplete = false; PutOnClipboard(); return; }
        var note = !HasSelection
            ? "There is no text to select in this document: its pages are pictures. ⋯ → Recognize text (OCR)… makes it selectable."
            : $"All {_pages.Count} page{(_pages.Count == 1 ? "" : "s")} selected. Ctrl+C copies the text.";
        ShowStatus(note, 6);
    }

    /// <summary>Puts the selected text on the clipboard — for a multi-page selection, one piece per page with a blank line between them.</summary>
    public void CopySelection()
    {
        // With pages still outstanding, the copy is deferred until WholeDocumentReady.
        if (_selWholeDocument && _selTextRequested.Count > 0)
        { _copyWhenComplete = true; ShowStatus($"Still reading pages ({_selTextRequested.Count} to go); the text is copied as soon as they are in.", 60); return; }
        PutOnClipboard();
    }

    private void PutOnClipboard()
    {
        var text = SelectedText;
        // Empty text leaves the clipboard as it was.
        if (text.Length == 0) return;
        var package = new DataPackage();
        package.SetText(text);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        var pages = _selParts.Select(p => p.Page).Distinct().Count();
        ShowStatus(pages > 1 ? $"Copied the text of {pages} pages." : "Copied.", 3);
    }

    // ========================================================== Auto-scroll

    /// <summary>Keeps the view moving while the drag is near the viewport edge — without this, selecting past the window stops at the window.</summary>
    private void StartAutoScroll()
    {
        // The timer is created once and reused for every drag.
        if (_autoScrollTimer == null)
        {
            _autoScrollTimer = DispatcherQueue.CreateTimer();
            _autoScrollTimer.Interval = TimeSpan.FromMilliseconds(30);
            _autoScrollTimer.IsRepeating = true;
            _autoScrollTimer.Tick += (_, _) => AutoScrollTick();
        }
        _autoScrollTimer.Start();
    }

    private void StopAutoScroll()
    {
        _autoScrollTimer?.Stop();
    }

    /// <summary>Scrolls towards the edge the pointer is near, faster the further past it, and extends the selection to match.</summary>
    private void AutoScrollTick()
    {
        // The timer stops itself once the drag ends, the tool changes, or the selection has been
        // cleared.
        if (!_dragging || _tool != ViewTool.Select || _selAnchorPage < 0) { StopAutoScroll(); return; }
        var pointer = _pointerInScroller;
        var width = Scroller.ViewportWidth;
        var height = Scroller.ViewportHeight;
        // The edge zone is 28 DIPs. The speed is half the distance into or past it, capped at 70
        // per 30 ms tick. A pointer 10 DIPs from the top gives dy of -18, so the view scrolls up
        // 9.
        var dy = pointer.Y < 28 ? pointer.Y - 28 : pointer.Y > height - 28 ? pointer.Y - (height - 28) : 0;
        var dx = pointer.X < 28 ? pointer.X - 28 : pointer.X > width - 28 ? pointer.X - (width - 28) : 0;
        if (dy == 0 && dx == 0) return;
        var y = Math.Clamp(Scroller.VerticalOffset + Math.Clamp(dy * 0.5, -70, 70), 0, Scroller.ScrollableHeight);
        var x = Math.Clamp(Scroller.HorizontalOffset + Math.Clamp(dx * 0.5, -70, 70), 0, Scroller.ScrollableWidth);
        // At a scroll limit the clamped offset does not move, so the selection is not recomputed.
        if (Math.Abs(y - Scroller.VerticalOffset) < 0.5 && Math.Abs(x - Scroller.HorizontalOffset) < 0.5) return;
        Scroller.ChangeView(x, y, null, true);
        // The pointer's viewport position plus the new offsets gives the canvas point now under
        // it.
        MoveSelection(new Point(x + pointer.X, y + pointer.Y), pointer);
    }

    // ============================================================ Signatures

    public bool HasSignatures => _signatures.Count > 0;
    public IReadOnlyList<SignatureInfo> Signatures => _signatures;
    public bool SignMode => _signMode;

    public event EventHandler? SignModeChanged;

    /// <summary>Verifies in the background and updates the signature display unless another document was opened meanwhile.</summary>
    private async Task VerifySignaturesAsync()
    {
        var doc = _doc;
        if (doc == null) return;
        List<SignatureInfo> result;
        try { result = await Task.Run(() => SignatureVerifier.Verify(doc)); }
        catch (Exception ex) { Log.Warn("Signature verification failed: " + ex.Message); result = []; }
        if (!ReferenceEquals(doc, _doc)) return;                      // the user opened something else meanwhile
        _signatures = result;
        UpdateSignatureUi();
    }
}
