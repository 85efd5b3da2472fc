/*
 * Handles the Fill & Sign tools on the document view. SetFillSignTool switches the view into the
 * mode, sets the cursor and status text, and raises SignModeChanged. A press, any moves and a
 * release on a page then draw a dashed rubber band on that page's overlay. On release the chosen
 * tool gets the page-local points, and each placing method records an undo label with Remember,
 * adds an annotation through Annotator, and calls AfterFillSign. Typed text goes through a TextBox
 * on the page that is committed later. Drag state (_fsPage, _fsStart, _fsBand) and text state
 * (_fsTextBox, _fsTextAt) are shared across these handlers, and each handler clears them in a set
 * order.
 */
using DalraTor.Services;
using Garrobex.Pdf;
using Garrobex.Pdf.Annotations;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Rectangle = Microsoft.UI.Xaml.Shapes.Rectangle;

namespace DalraTor.Views;

/// <summary>
/// Fill &amp; Sign: the saved signature or initials, typed text, a tick, a cross or today's date,
/// put on the page where the reader clicks or drags. Each is an annotation, so it can be taken
/// back with Ctrl+Z and removed from the Comments panel.
/// </summary>
public sealed partial class DocumentView
{
    /// <summary>
    /// Sizes in PDF user-space units. Where they are drawn on screen (the mark box, the text box)
    /// they are multiplied by Scale.
    /// </summary>
    private const double FillTextSize = 11;
    /// <summary>
    /// Heights used when a click places the item; a drag sets the size instead. MarkSide is the
    /// side of the small box a tick or cross fills on a click.
    /// </summary>
    private const double SignatureHeight = 36, InitialsHeight = 24, MarkSide = 12;

    /// <summary>
    /// Kept apart from _fillSign so the last tool is remembered while the tool is put away;
    /// FillSign reports None whenever this is false.
    /// </summary>
    private bool _fillSignActive;
    /// <summary>
    /// The page and page-local point where the open text box was placed; CommitFillSignText reads
    /// it, and it only matters while _fsTextBox is set.
    /// </summary>
    private (PageHost Page, Point At) _fsTextAt;

    /// <summary>The Fill &amp; Sign tool in use, or <see cref="FillSignTool.None"/> when it is put away.</summary>
    public FillSignTool FillSign => _fillSignActive ? _fillSign : FillSignTool.None;

    /// <summary>True while a Fill &amp; Sign tool takes the clicks on the page.</summary>
    public bool FillSignActive => _fillSignActive;

    /// <summary>Picks up a Fill &amp; Sign tool, or puts it away with <see cref="FillSignTool.None"/>.</summary>
    public void SetFillSignTool(FillSignTool tool)
    {
        // Any typed text and any drag are finished first, so a tool change never leaves a text box
        // or rubber band behind on the page.
        CommitFillSignText();
        CancelFillSignDrag();
        if (tool == FillSignTool.None)
        {
            // Putting away a tool that is already away returns early, so the cursor is not reset
            // and SignModeChanged is not raised again.
            if (!_fillSignActive) return;
            _fillSignActive = false;
            // The cursor goes back to the one for the view's current tool: the hand, or else the
            // arrow.
            ProtectedCursor = InputSystemCursor.Create(_tool == ViewTool.Hand ? InputSystemCursorShape.Hand : InputSystemCursorShape.Arrow);
            SignModeChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Other pending edits are committed before the view changes mode.
        CommitPendingEdits();
        EnterMode(ToolMode.FillSign, "Fill & Sign");
        _fillSign = tool;
        _fillSignActive = true;
        ProtectedCursor = InputSystemCursor.Create(tool == FillSignTool.Text ? InputSystemCursorShape.IBeam : InputSystemCursorShape.Cross);
        ShowStatus(tool switch
        {
            FillSignTool.Signature => "Your signature: click where it goes, or drag out how big it should be.",
            FillSignTool.Initials => "Your initials: click where they go, or drag out how big they should be.",
            FillSignTool.Text => "Type on the page: click where the text starts.",
            FillSignTool.Tick => "Tick: click the box to tick, or drag out its size.",
            FillSignTool.Cross => "Cross: click the box to cross, or drag out its size.",
            _ => "Today's date: click where it goes.",
        } + " Press Esc when you are done.", 6);
        SignModeChanged?.Invoke(this, EventArgs.Empty);

        // With no saved signature or initials of this kind, the dialog to make one opens without
        // being awaited, so this method returns at once.
        if (tool is FillSignTool.Signature or FillSignTool.Initials && ChosenSignature(KindOf(tool)) is null)
            _ = MakeSignatureAsync(KindOf(tool));
    }

    /// <summary>Forgets the signature picked for this document, so the next one placed is the newest saved.</summary>
    public void ForgetChosenSignature(SignatureKind kind)
    {
        if (kind == SignatureKind.Initials) _chosenInitials = null;
        else _chosenSignature = null;
    }

    private static SignatureKind KindOf(FillSignTool tool)
        => tool == FillSignTool.Initials ? SignatureKind.Initials : SignatureKind.Signature;

    /// <summary>
    /// The ??= stores the newest saved item on first use, so later placements reuse it until
    /// ForgetChosenSignature clears it. If the library has none, the field stays null and the next
    /// call looks again.
    /// </summary>
    private SavedSignature? ChosenSignature(SignatureKind kind) => kind == SignatureKind.Initials
        ? _chosenInitials ??= SignatureLibrary.Newest(SignatureKind.Initials)
        : _chosenSignature ??= SignatureLibrary.Newest(SignatureKind.Signature);

    /// <summary>The first time, there is no signature to place: the reader makes one.</summary>
    private async Task MakeSignatureAsync(SignatureKind kind)
    {
        var made = await SignatureDialog.CreateAsync(XamlRoot, kind);
        if (made is null)
        {
            // The dialog is awaited, so the reader may have changed tools in the meantime; the
            // tool is put away only if the same kind is still in use.
            if (_fillSignActive && KindOf(_fillSign) == kind && _fillSign is FillSignTool.Signature or FillSignTool.Initials)
            {
                SetFillSignTool(FillSignTool.None);
                ShowStatus(kind == SignatureKind.Initials ? "No initials were made, so there are none to place." : "No signature was made, so there is none to place.", 5);
            }
            return;
        }
        if (kind == SignatureKind.Initials) _chosenInitials = made;
        else _chosenSignature = made;
        ShowStatus("Click where it goes, or drag out how big it should be.", 6);
    }

    // ------------------------------------------------------------------ pointer

    /// <summary>A press on a page with a Fill &amp; Sign tool; true when the tool takes it.</summary>
    private bool FillSignPointerPressed(PageHost? page, Point local, Point canvasPoint)
    {
        // A press commits any open text box first, even when the tool then declines the press.
        CommitFillSignText();
        if (!_fillSignActive || page is null || _doc is null) return false;
        _fsPage = page;
        _fsStart = canvasPoint;
        // Only tools that can be sized by dragging get a rubber band; Text and Date act at the
        // press point.
        if (_fillSign is FillSignTool.Signature or FillSignTool.Initials or FillSignTool.Tick or FillSignTool.Cross)
        {
            _fsBand = new Rectangle
            {
                Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 20, 115, 230)),
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(24, 20, 115, 230)),
            };
            // The band starts with no size at the press point; FillSignPointerMoved grows it.
            Canvas.SetLeft(_fsBand, local.X);
            Canvas.SetTop(_fsBand, local.Y);
            page.Overlay.Children.Add(_fsBand);
        }
        return true;
    }

    private void FillSignPointerMoved(Point canvasPoint)
    {
        if (_fsPage is null || _fsBand is null) return;
        // The stored start and the current point are canvas coordinates; subtracting the page's X
        // and Y makes them page-local. Min and Abs let the drag go any way: from (100,80) to
        // (60,120) gives left 60, top 80, and a 40 by 40 box.
        var a = new Point(_fsStart.X - _fsPage.X, _fsStart.Y - _fsPage.Y);
        var b = new Point(canvasPoint.X - _fsPage.X, canvasPoint.Y - _fsPage.Y);
        Canvas.SetLeft(_fsBand, Math.Min(a.X, b.X));
        Canvas.SetTop(_fsBand, Math.Min(a.Y, b.Y));
        _fsBand.Width = Math.Abs(b.X - a.X);
        _fsBand.Height = Math.Abs(b.Y - a.Y);
    }

    private void FillSignPointerReleased(Point canvasPoint)
    {
        // Read before CancelFillSignDrag sets _fsPage to null.
        var page = _fsPage;
        CancelFillSignDrag();
        if (page is null || _doc is null || !_fillSignActive) return;

        var start = new Point(_fsStart.X - page.X, _fsStart.Y - page.Y);
        var end = new Point(canvasPoint.X - page.X, canvasPoint.Y - page.Y);
        // It counts as a drag only if it moves at least 6 units on both axes. A thin drag, such as
        // 50 by 3, is treated as a click.
        bool dragged = Math.Abs(end.X - start.X) >= 6 && Math.Abs(end.Y - start.Y) >= 6;
        // A failure while placing is logged and shown in the status bar, so it does not escape the
        // pointer handler.
        try
        {
            switch (_fillSign)
            {
                case FillSignTool.Text:
                    OpenFillSignText(page, start);
                    break;
                case FillSignTool.Date:
                    PlaceText(page, start, DateTime.Today.ToString("d"), "write the date");
                    break;
                case FillSignTool.Tick:
                case FillSignTool.Cross:
                    PlaceMark(page, start, end, dragged);
                    break;
                case FillSignTool.Signature:
                case FillSignTool.Initials:
                    PlaceSignature(page, start, end, dragged);
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Error("Fill & Sign failed: " + ex);
            ShowStatus("That could not be put on the page: " + ex.Message, 8);
        }
    }

    private void CancelFillSignDrag()
    {
        if (_fsBand is not null) { _fsPage?.Overlay.Children.Remove(_fsBand); _fsBand = null; }
        _fsPage = null;
    }

    // ------------------------------------------------------------------ placing

    private void PlaceSignature(PageHost page, Point start, Point end, bool dragged)
    {
        var kind = KindOf(_fillSign);
        var chosen = ChosenSignature(kind);
        // With nothing chosen, this click only opens the dialog to make a signature; nothing is
        // placed.
        if (chosen is null) { _ = MakeSignatureAsync(kind); return; }
        byte[] png;
        try { png = chosen.Png; }
        catch (Exception ex)
        {
            // A saved item whose image cannot be read is forgotten, and the reader is asked to
            // make a new one.
            Log.Warn("A saved signature could not be read: " + ex.Message);
            ForgetChosenSignature(kind);
            _ = MakeSignatureAsync(kind);
            return;
        }

        var a = ToUserSpace(page, start);
        PdfRectangle rect;
        if (dragged)
        {
            // As large as fits in the box dragged out, the shape kept, in the middle of it.
            var b = ToUserSpace(page, end);
            var box = PdfRectangle.Normalised(a.x, a.y, b.x, b.y);
            // The width is first worked out from the box height. If that is too wide, the height
            // is scaled down to fit the width. Example: a 100 by 40 box and an image three times
            // as wide as high gives 120 > 100, so h is about 33.3, w is 100, and the image sits
            // about 3.3 above the box bottom.
            double w = SignatureImage.WidthFor(png, box.Height), h = box.Height;
            if (w > box.Width) { h = h * box.Width / w; w = box.Width; }
            double left = box.Left + (box.Width - w) / 2, bottom = box.Bottom + (box.Height - h) / 2;
            rect = new PdfRectangle(left, bottom, left + w, bottom + h);
        }
        else
        {
            double h = kind == SignatureKind.Initials ? InitialsHeight : SignatureHeight;
            double w = SignatureImage.WidthFor(png, h);
            // On a click, the fixed height is centred on the click point, both across and up and
            // down.
            rect = new PdfRectangle(a.x - w / 2, a.y - h / 2, a.x + w / 2, a.y + h / 2);
        }

        bool initials = kind == SignatureKind.Initials;
        // The undo label is recorded before the annotation is added.
        Remember(initials ? "place your initials" : "place your signature");
        Annotator.AddImageStamp(_doc!, _doc!.Pages[page.Index], rect, png, initials ? "Initials" : "Signature", CommentAuthor());
        AfterFillSign(page.Index, initials ? "Initials placed." : "Signature placed.");
    }

    /// <summary>A tick or a cross, drawn in the box dragged out or a small one centred on the click.</summary>
    private void PlaceMark(PageHost page, Point start, Point end, bool dragged)
    {
        // The side of the click box is in screen units. The strokes are laid out in that screen
        // rectangle and then mapped to user space point by point.
        double side = MarkSide * Scale;
        var r = dragged
            ? new Rect(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y), Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y))
            : new Rect(start.X - side / 2, start.Y - side / 2, side, side);
        // Drawn as seen on screen, so it stands upright on a turned page too.
        List<(double X, double Y)> Stroke(params (double X, double Y)[] at)
            => at.Select(p => ToUserSpace(page, new Point(r.X + p.X * r.Width, r.Y + p.Y * r.Height))).ToList();
        // Stroke points are fractions of the box: three points for the tick, and the two diagonals
        // for the cross.
        var strokes = _fillSign == FillSignTool.Tick
            ? new List<IReadOnlyList<(double X, double Y)>> { Stroke((0.1, 0.55), (0.4, 0.85), (0.9, 0.15)) }
            : new List<IReadOnlyList<(double X, double Y)>> { Stroke((0.15, 0.15), (0.85, 0.85)), Stroke((0.85, 0.15), (0.15, 0.85)) };
        // Line width in user space is an eighth of the box's smaller side, taken back out of
        // screen scale, and at least 1. Example: a 24-unit click box at Scale 2 gives 24 / 2 / 8 =
        // 1.5.
        double width = Math.Max(1, Math.Min(r.Width, r.Height) / Scale / 8);

        bool tick = _fillSign == FillSignTool.Tick;
        Remember(tick ? "tick" : "cross");
        Annotator.AddInk(_doc!, _doc!.Pages[page.Index], strokes, AnnotationColor.Black, width, CommentAuthor());
        AfterFillSign(page.Index, tick ? "Ticked." : "Crossed.");
    }

    /// <summary>One line of text starting at the point, centred on it from top to bottom.</summary>
    private void PlaceText(PageHost page, Point at, string text, string label)
    {
        var (x, y) = ToUserSpace(page, at);
        // Wide enough that the line is never wrapped: the annotation wraps at half an em a character.
        double w = 6 + text.Length * FillTextSize * 0.6, h = FillTextSize * 1.4 + 2;
        var rect = new PdfRectangle(x, y - h / 2, x + w, y + h / 2);
        Remember(label);
        Annotator.AddFreeText(_doc!, _doc!.Pages[page.Index], rect, text, FillTextSize, AnnotationColor.Black, null, CommentAuthor());
        AfterFillSign(page.Index, "Text placed.");
    }

    /// <summary>A box to type in where the reader clicked; Enter or a click elsewhere puts the text on the page.</summary>
    private void OpenFillSignText(PageHost page, Point at)
    {
        // The screen height is the 1.4-em line scaled, plus 8 for padding and border. The box is
        // centred on the click from top to bottom, as PlaceText centres the text.
        double height = FillTextSize * 1.4 * Scale + 8;
        var box = new TextBox
        {
            FontSize = Math.Max(8, FillTextSize * Scale),
            MinWidth = 160,
            MinHeight = 0,
            Height = height,
            Padding = new Thickness(3, 1, 3, 1),
            PlaceholderText = "Type here",
            IsSpellCheckEnabled = false,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(0),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(235, 255, 255, 255)),
        };
        Canvas.SetLeft(box, at.X);
        Canvas.SetTop(box, at.Y - height / 2);
        // Enter commits and Esc discards; both give focus back to the view and mark the key
        // handled.
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Enter) { CommitFillSignText(); Focus(FocusState.Programmatic); e.Handled = true; }
            else if (e.Key == Windows.System.VirtualKey.Escape) { CancelFillSignText(); Focus(FocusState.Programmatic); e.Handled = true; }
        };
        // The check makes a LostFocus from a box that was already committed, cancelled or replaced
        // do nothing.
        box.LostFocus += (_, _) => { if (ReferenceEquals(_fsTextBox, box)) CommitFillSignText(); };
        page.Editors.Children.Add(box);
        _fsTextBox = box;
        _fsTextAt = (page, at);
        box.Focus(FocusState.Programmatic);
    }

    private void CommitFillSignText()
    {
        var box = _fsTextBox;
        if (box is null) return;
        // The field is cleared before placing, so a LostFocus raised while the box is removed
        // finds no box and cannot commit the text twice.
        CancelFillSignText();
        var text = box.Text.Trim();
        // Empty or all-whitespace text places nothing.
        if (text.Length == 0 || _doc is null) return;
        try { PlaceText(_fsTextAt.Page, _fsTextAt.At, text, "type on the page"); }
        catch (Exception ex)
        {
            Log.Error("Placing text failed: " + ex);
            ShowStatus("The text could not be put on the page: " + ex.Message, 8);
        }
    }

    private void CancelFillSignText()
    {
        var box = _fsTextBox;
        _fsTextBox = null;
        if (box is not null) RemoveEditor(box);
    }

    private void AfterFillSign(int pageIndex, string message)
    {
        // The new annotation has to show both on the page and in the Comments panel.
        RepaintPage(pageIndex);
        RefreshComments();
        ShowStatus(message + " Ctrl+Z takes it back; Esc puts the tool away.", 5);
    }
}
