/*
 * Turns annotation tools into PDF annotations and keeps the comments pane in step with them. A
 * tool choice sets _annotTool. Pointer press, move and release then share _annotPage, _annotStart
 * and a live preview on the page overlay (_annotBand, or _inkPreview with _inkStroke) before
 * Annotator writes the result in page user space. Text markup tools skip the drag and convert the
 * current selection into per-line quads. Notes, text boxes and stamps first await user input. Each
 * successful add goes through AfterAnnotationAdded, which repaints the page and rebuilds
 * _comments, the list the pane shows and edits or deletes from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Garrobex.Pdf;
using Garrobex.Pdf.Annotations;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Forms;
using Garrobex.Pdf.Text;
using Garrobex.Pdf.Xfa;
using Garrobex.Pdf.Xfa.Runtime;
using DalraTor.Services;

namespace DalraTor.Views;

public sealed partial class DocumentView : IXfaHost
{
    /// <summary>
    /// Selecting the tool already active does nothing. Otherwise any half-finished drag is dropped
    /// so the old tool's preview does not linger. The cursor becomes an I-beam for text markup, a
    /// cross for drawing tools and an arrow for null.
    /// </summary>
    public void SetAnnotationTool(AnnotationKind? kind)
    {
        if (_annotTool == kind) return;
        CommitPendingEdits();
        if (kind is not null) EnterMode(ToolMode.Comment, "Comment");
        _annotTool = kind;
        CancelAnnotationDrag();
        ProtectedCursor = InputSystemCursor.Create(kind is null
            ? InputSystemCursorShape.Arrow
            : IsTextMarkup(kind.Value) ? InputSystemCursorShape.IBeam : InputSystemCursorShape.Cross);
        if (kind is not null) ShowToolHint();
        AnnotationToolChanged?.Invoke(this, EventArgs.Empty);
        // This runs last, after _annotTool is set, because ApplyTextMarkupToSelection reads the
        // tool from that field; an existing selection is marked up at once.
        if (kind is not null && IsTextMarkup(kind.Value) && HasSelection) ApplyTextMarkupToSelection();
    }

    private void ShowToolHint()
    {
        // Any kind without an entry yields an empty string, and then no status is shown.
        var text = _annotTool switch
        {
            AnnotationKind.Highlight => "Highlight: drag across text.",
            AnnotationKind.Underline => "Underline: drag across text.",
            AnnotationKind.StrikeOut => "Strike out: drag across text.",
            AnnotationKind.Squiggly => "Squiggly underline: drag across text.",
            AnnotationKind.Note => "Sticky note: click where the note should go.",
            AnnotationKind.FreeText => "Text box: drag out the box, then type the text.",
            AnnotationKind.Ink => "Pen: drag to draw freehand.",
            AnnotationKind.Square => "Rectangle: drag out the shape.",
            AnnotationKind.Circle => "Ellipse: drag out the shape.",
            AnnotationKind.Line => "Line: drag from one end to the other.",
            AnnotationKind.Arrow => "Arrow: drag from the tail to the head.",
            AnnotationKind.Stamp => "Stamp: drag out the box, then choose the picture.",
            _ => "",
        };
        if (text.Length > 0) ShowStatus(text + " Press Esc when you are done.", 6);
    }

    /// <summary>
    /// Uses the licence subject when it is present and not blank, otherwise the operating-system
    /// user name.
    /// </summary>
    private string CommentAuthor()
    {
        var author = LicenseService.Current.Payload?.Subject;
        return string.IsNullOrWhiteSpace(author) ? Environment.UserName : author;
    }

    /// <summary>Returns true when the press was consumed by an annotation tool.</summary>
    private bool AnnotationPointerPressed(PageHost page, Windows.Foundation.Point local, Windows.Foundation.Point canvasPoint)
    {
        // Returning false lets the caller handle the press normally; text markup tools return
        // false so selection dragging still works.
        if (_annotTool is not { } tool || page is null) return false;
        if (IsTextMarkup(tool)) return false;     // text markup works off text selection, not drags
        _annotPage  = page;
        // _annotStart stays in canvas coordinates; move and release subtract the page offset to
        // get page-local points.
        _annotStart = canvasPoint;
        var color = ToUiColor(_annotColor);

        if (tool == AnnotationKind.Note)
        {
            var (nx, ny) = ToUserSpace(page, local);
            // A note needs no drag, so _annotPage is cleared and later move and release events do
            // nothing; the note dialog runs without being awaited.
            _annotPage = null;
            _ = AddNoteAsync(page.Index, nx, ny);
            return true;
        }
        if (tool == AnnotationKind.Ink)
        {
            // The stroke is kept twice: user-space points for the annotation and page-local points
            // for the on-screen polyline, whose thickness follows Scale to match the zoom.
            _inkStroke  = [ToUserSpace(page, local)];
            _inkPreview = new Polyline { Stroke = new SolidColorBrush(color), StrokeThickness = 2 * Scale,
                StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            _inkPreview.Points.Add(local);
            page.Overlay.Children.Add(_inkPreview);
            return true;
        }

        // Line and Arrow get a Line, Circle gets an Ellipse, and every other tool (Square,
        // FreeText, Stamp) gets a Rectangle; FreeText uses a thin grey dashed outline instead of
        // the tool colour.
        Shape band = tool is AnnotationKind.Line or AnnotationKind.Arrow
            ? new Line { Stroke = new SolidColorBrush(color), StrokeThickness = 2 * Scale, X1 = local.X, Y1 = local.Y, X2 = local.X, Y2 = local.Y }
            : tool is AnnotationKind.Circle
                ? new Ellipse { Stroke = new SolidColorBrush(color), StrokeThickness = 2 * Scale }
                : new Rectangle
                {
                    Stroke = new SolidColorBrush(tool == AnnotationKind.FreeText ? Windows.UI.Color.FromArgb(255, 120, 120, 120) : color),
                    StrokeThickness = tool == AnnotationKind.FreeText ? 1 : 2 * Scale,
                    StrokeDashArray = tool == AnnotationKind.FreeText ? [4, 3] : null,
                };
        // A Line is placed by its X1..Y2 ends; other shapes are placed by Canvas left and top and
        // stay zero-sized until the first move.
        if (band is not Line) { Canvas.SetLeft(band, local.X); Canvas.SetTop(band, local.Y); }
        _annotBand = band;
        page.Overlay.Children.Add(band);
        return true;
    }

    private void AnnotationPointerMoved(Windows.Foundation.Point canvasPoint)
    {
        if (_annotPage is null) return;
        var local = new Windows.Foundation.Point(canvasPoint.X - _annotPage.X, canvasPoint.Y - _annotPage.Y);
        if (_inkPreview is not null && _inkStroke is not null)
        {
            var last = _inkPreview.Points[^1];
            // Moves whose horizontal plus vertical change is under 1.5 are dropped to thin the
            // stroke, e.g. (10,10) to (10.5,10.8) sums to 1.3 and is skipped.
            if (Math.Abs(last.X - local.X) + Math.Abs(last.Y - local.Y) < 1.5) return;
            _inkPreview.Points.Add(local);
            _inkStroke.Add(ToUserSpace(_annotPage, local));
            return;
        }
        if (_annotBand is null) return;
        var start = new Windows.Foundation.Point(_annotStart.X - _annotPage.X, _annotStart.Y - _annotPage.Y);
        if (_annotBand is Line ln) { ln.X1 = start.X; ln.Y1 = start.Y; ln.X2 = local.X; ln.Y2 = local.Y; }
        else
        {
            // Using the minimum corner and absolute size lets the drag go in any direction: start
            // (50,50) and pointer (20,30) give left 20, top 30, width 30, height 20.
            Canvas.SetLeft(_annotBand, Math.Min(start.X, local.X));
            Canvas.SetTop(_annotBand, Math.Min(start.Y, local.Y));
            _annotBand.Width  = Math.Abs(local.X - start.X);
            _annotBand.Height = Math.Abs(local.Y - start.Y);
        }
    }

    private void AnnotationPointerReleased(Windows.Foundation.Point canvasPoint)
    {
        // These are captured before CancelAnnotationDrag clears them; _annotStart is not cleared
        // there, so it can still be read below.
        var page  = _annotPage;
        var tool  = _annotTool;
        var stroke = _inkStroke;
        CancelAnnotationDrag();
        // page is null when no drag started, including after a note press.
        if (page is null || tool is null || _doc is null) return;

        var start = ToUserSpace(page, new Windows.Foundation.Point(_annotStart.X - page.X, _annotStart.Y - page.Y));
        var end   = ToUserSpace(page, new Windows.Foundation.Point(canvasPoint.X - page.X, canvasPoint.Y - page.Y));
        var pdfPage = _doc.Pages[page.Index];

        switch (tool)
        {
            case AnnotationKind.Ink:
                // Too-small input writes nothing and only shows a status: fewer than two ink
                // points, lines under 4 units long, shapes under 4 in either size, text boxes
                // under 20 wide or Margin tall, and stamps under Margin in either size.
                if (stroke is null || stroke.Count < 2) { ShowStatus("Nothing was drawn.", 3); return; }
                Remember("draw");
                Annotator.AddInk(_doc, pdfPage, [stroke], _annotColor, 2, CommentAuthor());
                break;
            case AnnotationKind.Line:
            case AnnotationKind.Arrow:
                if (Distance(start, end) < 4) { ShowStatus("Drag further to draw a line.", 3); return; }
                Remember("draw a line");
                Annotator.AddLine(_doc, pdfPage, start.x, start.y, end.x, end.y, _annotColor, 2, tool == AnnotationKind.Arrow, CommentAuthor());
                break;
            case AnnotationKind.Square:
            case AnnotationKind.Circle:
            {
                // Normalised accepts the two drag corners in any order.
                var rect = PdfRectangle.Normalised(start.x, start.y, end.x, end.y);
                if (rect.Width < 4 || rect.Height < 4) { ShowStatus("Drag out a larger shape.", 3); return; }
                Remember("draw a shape");
                Annotator.AddShape(_doc, pdfPage, tool.Value, rect, _annotColor, null, 2, CommentAuthor());
                break;
            }
            case AnnotationKind.FreeText:
            {
                var rect = PdfRectangle.Normalised(start.x, start.y, end.x, end.y);
                if (rect.Width < 20 || rect.Height < Margin) { ShowStatus("Drag out a larger text box.", 3); return; }
                // FreeText and Stamp return here because their async helpers call
                // AfterAnnotationAdded themselves once the input arrives.
                _ = AddFreeTextAsync(page.Index, rect);
                return;
            }
            case AnnotationKind.Stamp:
            {
                var rect = PdfRectangle.Normalised(start.x, start.y, end.x, end.y);
                if (rect.Width < Margin || rect.Height < Margin) { ShowStatus("Drag out a larger stamp.", 3); return; }
                _ = AddStampAsync(page.Index, rect);
                return;
            }
            default:
                return;
        }
        // Only reached after Ink, Line, Arrow, Square or Circle actually added an annotation.
        AfterAnnotationAdded(page.Index);
    }

    /// <summary>
    /// Every step is guarded, so this also works when no drag is in progress; the preview is
    /// removed from the page it was added to.
    /// </summary>
    private void CancelAnnotationDrag()
    {
        if (_annotBand is not null) { _annotPage?.Overlay.Children.Remove(_annotBand); _annotBand = null; }
        if (_inkPreview is not null) { _annotPage?.Overlay.Children.Remove(_inkPreview); _inkPreview = null; }
        _inkStroke = null;
        _annotPage = null;
    }

    private static double Distance((double X, double Y) a, (double X, double Y) b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>Highlight / underline / strike out / squiggly the current text selection, per page.</summary>
    private void ApplyTextMarkupToSelection()
    {
        // Does nothing unless a text markup tool is active, a document is open and something is
        // selected.
        if (_annotTool is not { } kind || !IsTextMarkup(kind) || _doc is null || !HasSelection) return;
        // One entry per selection part that yields at least one quad, so a selection spanning
        // pages becomes one annotation per part.
        var byPage = new List<(int Page, List<TextQuad> Quads)>();
        foreach (var part in _selParts)
        {
            var quads = SelectionQuads(TextSelection.GlyphsOf(part.Text, part.Range));
            if (quads.Count > 0) byPage.Add((part.Page, quads));
        }
        if (byPage.Count == 0) return;
        Remember("mark up text");
        foreach (var (page, quads) in byPage)
            Annotator.AddTextMarkup(_doc, _doc.Pages[page], kind, quads, _annotColor, CommentAuthor());
        // The selection is cleared so the same text is not marked up again by a later tool switch.
        ClearSelection();
        // All but the last entry are repainted here; the last goes through AfterAnnotationAdded,
        // which repaints it and refreshes the comment list only once.
        foreach (var (page, _) in byPage.Take(byPage.Count - 1)) RepaintPage(page);
        AfterAnnotationAdded(byPage[^1].Page);
    }

    /// <summary>Group a selection's glyphs into one quad per line, so a markup annotation covers exactly the selected text.</summary>
    private static List<TextQuad> SelectionQuads(List<TextGlyph> glyphs)
    {
        // Glyphs are taken in order, and a new line starts when a glyph's bottom differs from the
        // line's first bottom by more than max(1.5, 0.55 × glyph height). With height 10 the
        // tolerance is 5.5, so bottoms 100 and 103 share a quad while 100 and 88 split.
        var quads = new List<TextQuad>();
        var line  = new List<TextGlyph>();
        double baseline = double.NaN;
        foreach (var g in glyphs)
        {
            var glyphBaseline = g.Box.Bottom;
            if (!double.IsNaN(baseline) && Math.Abs(glyphBaseline - baseline) > Math.Max(1.5, g.Box.Height * 0.55))
            {
                if (line.Count > 0) quads.Add(QuadOf(line));
                line.Clear();
                baseline = glyphBaseline;
            }
            // The first glyph fixes the baseline; it is not averaged over the line.
            if (double.IsNaN(baseline)) baseline = glyphBaseline;
            line.Add(g);
        }
        if (line.Count > 0) quads.Add(QuadOf(line));
        return quads;
    }

    private static TextQuad QuadOf(List<TextGlyph> line)
    {
        // Taking min and max over both edges copes with boxes whose left/right or bottom/top are
        // stored reversed.
        var left   = line.Min(g => Math.Min(g.Box.Left, g.Box.Right));
        var right  = line.Max(g => Math.Max(g.Box.Left, g.Box.Right));
        var bottom = line.Min(g => Math.Min(g.Box.Bottom, g.Box.Top));
        var top    = line.Max(g => Math.Max(g.Box.Bottom, g.Box.Top));
        // Padding is 12% of line height, at least 0.5, below the line, and 40% of that above.
        // Bottom 100 and top 110 give pad 1.2 and a quad from 98.8 to 110.48.
        var pad    = Math.Max(0.5, (top - bottom) * 0.12);
        return TextQuad.FromRect(left, bottom - pad, right, top + pad * 0.4);
    }

    // ---- comments -----------------------------------------------------

    private async Task AddNoteAsync(int pageIndex, double x, double y)
    {
        var comment = await AskForCommentAsync("Sticky note", "", "Type the comment for this note.");
        // Null means the dialog was cancelled; an empty note text is still accepted, unlike text
        // boxes.
        if (comment is null || _doc is null) return;
        Remember("add a sticky note");
        Annotator.AddNote(_doc, _doc.Pages[pageIndex], x, y, _annotColor, comment, CommentAuthor());
        AfterAnnotationAdded(pageIndex);
    }

    private async Task AddFreeTextAsync(int pageIndex, PdfRectangle rect)
    {
        var text = await AskForCommentAsync("Text box", "", "Type the text to draw on the page.");
        if (text is null || _doc is null || text.Length == 0) return;
        // Font size is a quarter of the box height, clamped to 8–18: a 40-high box gives 10 and a
        // 100-high box gives 18.
        var size = Math.Clamp(rect.Height / 4, 8, 18);
        Remember("add a text box");
        Annotator.AddFreeText(_doc, _doc.Pages[pageIndex], rect, text, size, AnnotationColor.Black, author: CommentAuthor());
        AfterAnnotationAdded(pageIndex);
    }

    private async Task AddStampAsync(int pageIndex, PdfRectangle rect)
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        // WinUI desktop pickers must be tied to a window handle before they can be shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
        foreach (var type in new[] { ".png", ".jpg", ".jpeg", ".bmp" }) picker.FileTypeFilter.Add(type);
        var file = await picker.PickSingleFileAsync();
        if (file is null || _doc is null) return;
        // Read or annotator errors are reported in a message; Remember comes after the read, so a
        // failed read records nothing.
        try
        {
            var image = await File.ReadAllBytesAsync(file.Path);
            Remember("add a stamp");
            Annotator.AddImageStamp(_doc, _doc.Pages[pageIndex], rect, image, System.IO.Path.GetFileNameWithoutExtension(file.Name), CommentAuthor());
            AfterAnnotationAdded(pageIndex);
        }
        catch (Exception ex) { await Message("Cannot add the stamp", ex.Message); }
    }

    private void AfterAnnotationAdded(int pageIndex)
    {
        RepaintPage(pageIndex);
        RefreshComments();
        ShowStatus("Comment added.", 2);
    }

    /// <summary>
    /// Cancels queued render jobs for the page, resets the worker and zeroes the host's rendered
    /// and requested scale and region so the next RequestRenders treats the page as never drawn.
    /// Every call also raises ModifiedChanged.
    /// </summary>
    private void RepaintPage(int pageIndex)
    {
        if (_worker is null) return;
        _worker.Cancel(j => j.PageIndex == pageIndex);
        _worker.Reset();
        if (pageIndex >= 0 && pageIndex < _pages.Count)
        {
            var host = _pages[pageIndex];
            host.RenderedScale = 0; host.RequestedScale = 0;
            host.RenderedRegion = null; host.RequestedRegion = null;
        }
        RequestRenders();
        ModifiedChanged?.Invoke(this, EventArgs.Empty);
    }

    // ---- comments pane ------------------------------------------------

    private void CommentsToggle_Click(object sender, RoutedEventArgs e)
        => ShowPane(CommentsToggle.IsChecked == true ? "comments" : "");

    public void ShowCommentsPane() => ShowPane("comments");

    public void RefreshComments()
    {
        // The list is rebuilt from every annotation, skipping those that are not markup; each
        // item's Index is its position and is used as the delete button's Tag.
        _comments.Clear();
        if (_doc is not null)
        {
            foreach (var a in Annotator.ListAll(_doc))
            {
                if (!a.IsMarkup) continue;
                var color = a.Color is { } c ? ToUiColor(c) : Windows.UI.Color.FromArgb(255, 150, 150, 150);
                var stamp = (a.Modified ?? a.Created)?.LocalDateTime.ToString("d MMM HH:mm") ?? "";
                // Empty contents fall back to the kind label, and titles longer than 90 characters
                // are cut to 90 plus an ellipsis.
                var text = a.Contents.Length > 0 ? a.Contents.ReplaceLineEndings(" ") : KindLabel(a.Kind);
                _comments.Add(new CommentItem
                {
                    Index = _comments.Count,
                    PageIndex = a.PageIndex,
                    Title = text.Length > 90 ? text[..90] + "…" : text,
                    Details = $"{KindLabel(a.Kind)} · page {a.PageIndex + 1}"
                              + (a.Author.Length > 0 ? $" · {a.Author}" : "")
                              + (stamp.Length > 0 ? $" · {stamp}" : ""),
                    Brush = new SolidColorBrush(color),
                    Dictionary = a.Dictionary,
                    Rect = a.Rect,
                });
            }
        }
        // The same _comments instance is reassigned, so the source is nulled first to make the
        // list read it again.
        CommentList.ItemsSource = null;
        CommentList.ItemsSource = _comments;
        // The empty-pane message is only updated while the comment list is showing.
        if (CommentList.Visibility == Visibility.Visible)
        {
            PaneEmpty.Text = "No comments yet. Use the Comment tool to highlight text or draw on the page.";
            PaneEmpty.Visibility = _comments.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        CommentsChanged?.Invoke(this, EventArgs.Empty);
    }

    public int CommentCount => _comments.Count;
    public event EventHandler? CommentsChanged;

    /// <summary>
    /// Kinds without an entry, such as Arrow and Stamp, are labelled "Markup".
    /// </summary>
    private static string KindLabel(AnnotationKind k) => k switch
    {
        AnnotationKind.Highlight => "Highlight",
        AnnotationKind.Underline => "Underline",
        AnnotationKind.StrikeOut => "Strike out",
        AnnotationKind.Squiggly => "Squiggly",
        AnnotationKind.Note => "Note",
        AnnotationKind.FreeText => "Text box",
        AnnotationKind.Ink => "Drawing",
        AnnotationKind.Square => "Rectangle",
        AnnotationKind.Circle => "Ellipse",
        AnnotationKind.Line => "Line",
        _ => "Markup",
    };

    /// <summary>
    /// Jumps to the page, then opens the edit dialog without awaiting it.
    /// </summary>
    private void CommentList_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not CommentItem item) return;
        GoToPage(item.PageIndex);
        // Open the comment for editing straight away.
        _ = EditCommentAsync(item);
    }

    private async Task EditCommentAsync(CommentItem item)
    {
        if (_doc is null) return;
        // The annotation is matched by reference to its dictionary to prefill the latest contents;
        // if none matches, the dialog starts empty.
        var part = Annotator.List(_doc.Pages[item.PageIndex], item.PageIndex)
                            .FirstOrDefault(a => ReferenceEquals(a.Dictionary, item.Dictionary));
        var comment = await AskForCommentAsync("Comment", part?.Contents ?? "", "Type a comment.");
        if (comment is null) return;
        Annotator.SetContents(_doc, _doc.Pages[item.PageIndex], item.Dictionary, comment, CommentAuthor());
        ModifiedChanged?.Invoke(this, EventArgs.Empty);
        RefreshComments();
    }

    private void CommentDelete_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds the item's Index; a missing tag or an index outside the current list is
        // ignored, and a failed removal leaves the page and list untouched.
        if (sender is not FrameworkElement { Tag: int index } || _doc is null || index < 0 || index >= _comments.Count) return;
        var c = _comments[index];
        if (!Annotator.Remove(_doc, _doc.Pages[c.PageIndex], c.Dictionary)) return;
        RepaintPage(c.PageIndex);
        RefreshComments();
        ShowStatus("Comment deleted.", 2);
    }

    /// <summary>
    /// Removes the last item in list order, which follows Annotator.ListAll rather than creation
    /// time. Returns false when there are no comments or removal fails.
    /// </summary>
    public bool RemoveLastComment()
    {
        if (_doc is null || _comments.Count == 0) return false;
        var c = _comments[^1];
        Remember("delete a comment");
        if (!Annotator.Remove(_doc, _doc.Pages[c.PageIndex], c.Dictionary)) return false;
        RepaintPage(c.PageIndex);
        RefreshComments();
        ShowStatus("Comment removed.", 2);
        return true;
    }

    /// <summary>
    /// Components run from 0 to 1 and are scaled to 0–255, clamped, then truncated: 0.5 gives 127.5
    /// and then 127.
    /// </summary>
    private static Windows.UI.Color ToUiColor(AnnotationColor c) => Windows.UI.Color.FromArgb(255,
        (byte)Math.Clamp(c.R * 255, 0, 255), (byte)Math.Clamp(c.G * 255, 0, 255), (byte)Math.Clamp(c.B * 255, 0, 255));

    public int AttachmentCount => _attachments.Count;
}
