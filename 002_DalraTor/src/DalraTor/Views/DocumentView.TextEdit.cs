/*
 * Adds in-place paragraph editing to the document viewer, plus dialogs for cropping pages and for
 * showing a comparison result. In edit-text mode, pointer moves look up the paragraph under the
 * cursor from per-page block lists, which are built from page text the render worker extracts and
 * are cached in _blockCache. A click opens a TextBox over the paragraph; committing passes the new
 * text to the text editor, drops the cached blocks and resets the worker and the page's render
 * state so the page is drawn again. _textEditBox, _editBlock and _editPage hold the one open
 * editor; they are cleared before any focus change so a LostFocus on the box cannot commit it
 * twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using DalraTor.Services;
using Garrobex.Pdf.Compare;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Fonts;
using PdfTextBlock = Garrobex.Pdf.Editing.TextBlock;
using TextEditor = Garrobex.Pdf.Editing.TextEditor;
using VirtualKey = Windows.System.VirtualKey;

namespace DalraTor.Views;

public sealed partial class DocumentView
{
    // ------------------------------------------------------------------ text editing
    #region text editing

    /// <summary>
    /// The paragraphs on a page. Without <paramref name="wait"/>, words not yet extracted are requested on
    /// the render worker and the call returns false; the hover is refreshed once they arrive.
    /// </summary>
    private bool TryBlocksFor(int pageIndex, bool wait, out List<PdfTextBlock> blocks)
    {
        // A cache hit returns at once, even if an earlier failed detection left the list empty.
        if (_blockCache.TryGetValue(pageIndex, out var cached))
        {
            blocks = cached;
            return true;
        }
        // Every false return leaves blocks as an empty list, never null.
        blocks = new List<PdfTextBlock>();
        if (_worker == null || _doc == null || _textEditor == null) return false;

        Garrobex.Pdf.Text.PageText? text;
        if (wait)
        {
            // With wait set, the text is fetched directly rather than queued, so a click can
            // always be resolved.
            text = _worker.GetText(pageIndex);
        }
        else if (!_worker.TryGetCachedText(pageIndex, out text) || text == null)
        {
            // _textRequested stops the same page from being queued again while its text job is
            // pending; Add returns false for a page already waiting.
            if (_textRequested.Add(pageIndex))
            {
                var index = pageIndex;
                // Priority -1 and Kind Text ask the worker for extracted words only, at scale 1.
                _worker.Enqueue(new RenderJob
                {
                    PageIndex = index,
                    Scale = 1,
                    Kind = RenderKind.Text,
                    Priority = -1,
                    Completed = (_, _) => DispatcherQueue.TryEnqueue(() =>
                    {
                        // The page is removed so a later miss can request it again. If the tool is
                        // still EditText, the last pointer position is replayed so the hover
                        // outline appears without the mouse moving.
                        _textRequested.Remove(index);
                        if (_tool == ViewTool.EditText && _lastEditPointer is { } pointer)
                            TextEditPointerMoved(pointer);
                    }),
                });
            }
            return false;
        }

        try
        {
            // On an exception, blocks stays the empty list from above and is still cached, so
            // detection is not retried for that page until the cache is cleared.
            blocks = _textEditor.GetBlocks(_doc.Pages[pageIndex], text);
        }
        catch (Exception ex)
        {
            DalraTor.Services.Log.Warn($"Block detection failed on page {pageIndex + 1}: {ex.Message}");
        }
        _blockCache[pageIndex] = blocks;
        return true;
    }

    public void CommitPendingEdits()
    {
        if (_activeEditor != null) CommitEditor();
        if (_textEditBox != null) CommitTextEditor();
    }

    private void TextEditPointerMoved(Point canvasPoint)
    {
        // Kept so the text-arrival callback in TryBlocksFor can replay the hover.
        _lastEditPointer = canvasPoint;
        var (page, local) = HitPage(canvasPoint);
        PdfTextBlock? hit = null;
        int hitPage = -1;
        // When the blocks are not ready, hit stays null and the cursor shows an arrow until the
        // callback replays this method.
        if (page != null && TryBlocksFor(page.Index, wait: false, out var blocks))
        {
            var (x, y) = ToUserSpace(page, local);
            hit = TextEditor.BlockAt(blocks, x, y);
            hitPage = page.Index;
        }
        // The overlays are redrawn only when the hovered block or page changes, compared by
        // reference, so plain pointer motion inside one paragraph costs nothing.
        if (!ReferenceEquals(hit, _hoverBlock) || hitPage != _hoverPage)
        {
            _hoverBlock = hit;
            _hoverPage = hitPage;
            RedrawOverlays();
        }
        ProtectedCursor = InputSystemCursor.Create(
            hit == null ? InputSystemCursorShape.Arrow
            : hit.IsEditable ? InputSystemCursorShape.IBeam
            : InputSystemCursorShape.UniversalNo);
    }

    private void TextEditPointerPressed(PageHost? page, Point local)
    {
        // An open box is committed first, so a click elsewhere saves the previous paragraph before
        // another one is looked at.
        if (_textEditBox != null) CommitTextEditor();
        if (page == null || _doc == null) return;
        if (!TryBlocksFor(page.Index, wait: true, out var blocks)) return;
        var (x, y) = ToUserSpace(page, local);
        var hit = TextEditor.BlockAt(blocks, x, y);
        if (hit == null)
        {
            ShowStatus("Click on a paragraph to edit it.");
            return;
        }
        if (!hit.IsEditable)
        {
            ShowStatus(hit.NotEditableReason ?? "This text cannot be edited.");
            return;
        }
        OpenTextEditor(page, hit);
    }

    private void OpenTextEditor(PageHost page, PdfTextBlock block)
    {
        // The editor and the hover outline both use the same glyph box, shifted by -4 and -3, so
        // the box sits where the dashed outline was.
        var rectPx = GlyphRectDips(page.Index, block.Box);
        var styleFlags = block.Font.Flags;

        var family = "Segoe UI";
        // The family stays "Segoe UI" if no system font matches or the lookup throws.
        try { family = Garrobex.Pdf.Fonts.SystemFonts.Find(block.Font.BaseFont, styleFlags)?.Family ?? family; } catch { }

        // Font descriptor flags: bit 19 is ForceBold, bit 7 is Italic.
        var bold = block.Font.BaseFont.Contains("Bold", StringComparison.OrdinalIgnoreCase)
                   || (styleFlags & (int)FontFlags.ForceBold) != 0;
        // Italic is taken from the font name or from the descriptor flag, whichever says so.
        var italic = block.Font.BaseFont.Contains("Italic", StringComparison.OrdinalIgnoreCase)
                     || block.Font.BaseFont.Contains("Oblique", StringComparison.OrdinalIgnoreCase)
                     || (styleFlags & (int)FontFlags.Italic) != 0;
        // Fill is packed as 0xRRGGBB in its low 24 bits; the byte casts below take red from bits
        // 16-23, green from 8-15 and blue from 0-7, and alpha is always 255.
        var fill = block.FillArgb;

        // FontSize scales the PDF size by zoom and horizontal scale with a floor of 8: a 10 pt
        // paragraph at Scale 1.5 shows at 15, a 4 pt one at Scale 1 at 8.
        var box = new TextBox
        {
            Text = block.ParagraphText,
            FontSize = Math.Max(8, block.FontSize * Scale * block.HorizontalScale),
            FontFamily = new FontFamily(family),
            FontWeight = bold ? Microsoft.UI.Text.FontWeights.Bold : Microsoft.UI.Text.FontWeights.Normal,
            FontStyle = italic ? Windows.UI.Text.FontStyle.Italic : Windows.UI.Text.FontStyle.Normal,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            IsSpellCheckEnabled = false,
            Padding = new Thickness(3, 2, 3, 2),
            MinHeight = 0,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(0),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(245, 255, 255, 255)),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 220, 90, 0)),
            TextAlignment = block.Alignment switch
            {
                Garrobex.Pdf.Editing.TextAlignment.Center => TextAlignment.Center,
                Garrobex.Pdf.Editing.TextAlignment.Right => TextAlignment.Right,
                _ => TextAlignment.Left,
            },
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, (byte)(fill >> 16), (byte)(fill >> 8), (byte)fill)),
        };

        // A single line gets room to grow towards the right edge of the page.
        var width = Math.Max(60, rectPx.Width + Gap);
        // Example: page.W 800, rectPx.X 500, width 200 gives min(800-500-4, 720) = 296, so the box
        // widens to 296.
        if (block.Lines.Count == 1)
            width = Math.Max(width, Math.Min(page.W - rectPx.X - 4, page.W * 0.9));

        // Clamped at 0 so a paragraph at the page's top or left edge does not push the box off the
        // page's canvas.
        Canvas.SetLeft(box, Math.Max(0, rectPx.X - 4));
        Canvas.SetTop(box, Math.Max(0, rectPx.Y - 3));
        box.Width = width;
        box.MinHeight = Math.Max(20, rectPx.Height + 6);

        // Escape discards the edit, Ctrl+Enter and Tab commit it. A plain Enter is left alone and
        // inserts a line break because AcceptsReturn is set, and Ctrl+Tab passes through.
        box.PreviewKeyDown += (_, e) =>
        {
            var ctrl = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control)
                .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
            if (e.Key == VirtualKey.Escape)
            {
                CancelTextEditor();
                e.Handled = true;
            }
            else if (e.Key == VirtualKey.Enter && ctrl)
            {
                CommitTextEditor();
                e.Handled = true;
            }
            else if (e.Key == VirtualKey.Tab && !ctrl)
            {
                CommitTextEditor();
                e.Handled = true;
            }
        };
        // The check is deferred to the dispatcher and repeated there, so focus that leaves and
        // returns to this same box does not commit. It also commits nothing if the box was already
        // closed or replaced.
        box.LostFocus += (_, _) =>
        {
            if (ReferenceEquals(_textEditBox, box))
                DispatcherQueue.TryEnqueue(() => { if (ReferenceEquals(_textEditBox, box) && box.FocusState == FocusState.Unfocused) CommitTextEditor(); });
        };

        page.Editors.Children.Add(box);
        _textEditBox = box;
        _editBlock = block;
        _editPage = page.Index;
        // Clears the hover so the dashed outline is not drawn under the open box.
        _hoverBlock = null;
        RedrawOverlays();
        box.Focus(FocusState.Programmatic);
        // Puts the caret at the end of the text instead of selecting it all.
        box.SelectionStart = box.Text.Length;
    }

    private void CommitTextEditor()
    {
        var box = _textEditBox;
        var block = _editBlock;
        var pageIndex = _editPage;
        if (box == null || block == null) return;
        _textEditBox = null;
        _editBlock = null;
        _editPage = -1;

        var text = box.Text;
        Focus(FocusState.Programmatic);
        RemoveEditor(box);
        // If the document or its services have gone or the page index is out of range, the box
        // just closes and nothing is written.
        if (_doc == null || _worker == null || _textEditor == null || pageIndex < 0 || pageIndex >= _pages.Count)
        {
            RedrawOverlays();
            return;
        }
        // TextBox line breaks are brought to '\n' before comparing, so "a\r\nb" matches "a\nb";
        // unchanged text closes without touching the page or the undo history.
        if (text.Replace("\r\n", "\n").Replace('\r', '\n') == block.ParagraphText)
        {
            RedrawOverlays();
            return;
        }
        try
        {
            // Queued jobs for this page are cancelled before its content changes.
            _worker.Cancel(j => j.PageIndex == pageIndex);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Called before ReplaceText, so it runs while the page still holds the old text.
            Remember("edit text");
            var result = _textEditor.ReplaceText(_doc.Pages[pageIndex], block, text);

            DalraTor.Services.Log.Info($"Text edit page {pageIndex + 1}: {result.LineCount} lines, font {result.FontUsed}, fallback={result.UsedFallbackFont} in {sw.ElapsedMilliseconds} ms");

            // After an edit the whole block cache and the worker are reset, so every page's
            // paragraphs and text are read again from the changed document.
            _blockCache.Remove(pageIndex);
            _worker.Reset();
            _blockCache.Clear();
            var rendered = _pages[pageIndex];
            // Zeroes the page's rendered and requested scales and regions before RequestRenders,
            // so the page no longer records any render of its old content.
            rendered.RenderedScale = 0;
            rendered.RequestedScale = 0;
            rendered.RenderedRegion = null;
            rendered.RequestedRegion = null;
            RequestRenders();
            ModifiedChanged?.Invoke(this, EventArgs.Empty);

            // MissingChars lists the characters the document's font could not draw; when it is
            // empty the notice only names the font used.
            if (result.UsedFallbackFont)
            {
                ShowStatus(result.MissingChars.Length > 0
                    ? $"The document's font has no glyphs for \"{result.MissingChars}\"; the paragraph was set in {result.FontUsed}."
                    : $"Set in {result.FontUsed}.");
            }
        }
        catch (Exception ex)
        {
            DalraTor.Services.Log.Error("Text edit failed: " + ex);
            ShowStatus("Could not edit this text: " + ex.Message);
        }
        RedrawOverlays();
    }

    private void CancelTextEditor()
    {
        // The fields are cleared even when no box is open, so a stale block or page never survives
        // a cancel.
        var box = _textEditBox;
        _textEditBox = null;
        _editBlock = null;
        _editPage = -1;
        if (box == null) return;
        Focus(FocusState.Programmatic);
        RemoveEditor(box);
        RedrawOverlays();
    }

    /// <summary>
    /// Discards any open text box and takes back the most recent committed text change. Returns whether
    /// a change was undone.
    /// </summary>
    public bool UndoTextEdit()
    {
        if (_textEditor == null || !_textEditor.CanUndo || _worker == null) return false;
        // An open box is discarded, not committed, so its unsaved text is lost rather than
        // becoming a new change.
        CancelTextEditor();
        var page = _textEditor.Undo();
        // A null page means nothing was undone, even though CanUndo said yes.
        if (page == null) return false;

        _worker.Reset();
        _blockCache.Clear();
        // The index is bounds-checked before the page's render state is reset; the worker and
        // block cache are reset either way.
        if (page.Index >= 0 && page.Index < _pages.Count)
        {
            var rendered = _pages[page.Index];
            rendered.RenderedScale = 0;
            rendered.RequestedScale = 0;
            rendered.RenderedRegion = null;
            rendered.RequestedRegion = null;
        }
        RequestRenders();
        ModifiedChanged?.Invoke(this, EventArgs.Empty);
        ShowStatus("Text edit undone.", seconds: 2);
        RedrawOverlays();
        return true;
    }

    /// <summary>
    /// Draws a dashed outline around the paragraph under the pointer, unless it is the one being edited.
    /// </summary>
    private void DrawTextEditOverlays()
    {
        if (_tool != ViewTool.EditText || _doc == null) return;

        // The hover index is checked against _pages because _hoverPage is -1 when nothing is
        // hovered.
        if (_hoverBlock != null && _hoverPage >= 0 && _hoverPage < _pages.Count && !ReferenceEquals(_hoverBlock, _editBlock))
        {
            var rectPx = GlyphRectDips(_hoverPage, _hoverBlock.Box);
            // Editable paragraphs get a coloured outline and non-editable ones a grey one,
            // matching the I-beam and no-entry cursors.
            var color = _hoverBlock.IsEditable ? Windows.UI.Color.FromArgb(255, 20, 115, 230) : Windows.UI.Color.FromArgb(255, 160, 160, 160);
            // The outline is 8 wider and 6 taller than the glyph box and shifted by -4 and -3, so
            // it pads the text evenly on each side.
            var rect = new Rectangle
            {
                Width = Math.Max(2, rectPx.Width + 8),
                Height = Math.Max(2, rectPx.Height + 6),
                Stroke = new SolidColorBrush(color),
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(14, 20, 115, 230)),
            };
            Canvas.SetLeft(rect, rectPx.X - 4);
            Canvas.SetTop(rect, rectPx.Y - 3);
            _pages[_hoverPage].Overlay.Children.Add(rect);
        }
    }

    /// <summary>Shows a small notice over the viewer, dismissed after a few seconds.</summary>
    private void ShowStatus(string message, int seconds = 5)
    {
        EditStatusText.Text = message;
        EditStatus.Visibility = Visibility.Visible;
        // The timer is created once; Stop and Start restart the countdown, so each new message
        // gets its full time.
        _statusTimer ??= DispatcherQueue.CreateTimer();
        _statusTimer.Stop();
        _statusTimer.IsRepeating = false;
        _statusTimer.Interval = TimeSpan.FromSeconds(seconds);
        // Removing before adding keeps exactly one Tick handler however many times this runs.
        _statusTimer.Tick -= StatusTimer_Tick;
        _statusTimer.Tick += StatusTimer_Tick;
        _statusTimer.Start();
    }

    private void StatusTimer_Tick(DispatcherQueueTimer sender, object args) => EditStatus.Visibility = Visibility.Collapsed;

    #endregion

    #region Crop

    public async Task CropAsync()
    {
        if (_doc == null) return;

        var units = new ComboBox { Header = "Measured in", HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var unit in new[] { "Millimetres", "Inches", "Points" })
            units.Items.Add(unit);
        units.SelectedIndex = 0;

        var left = MarginBox("Left");
        var right = MarginBox("Right");
        var top = MarginBox("Top");
        var bottom = MarginBox("Bottom");
        var range = RangeBox();

        // The note describes the current page, clamped into range. Example: a 612 × 792 pt crop
        // box reads 8.5 × 11 inches (216 × 279 mm).
        var page = _doc.Pages[Math.Clamp(_currentPage, 0, _doc.Pages.Count - 1)];
        var note = new TextBlock
        {
            FontSize = 12,
            Foreground = Grey,
            TextWrapping = TextWrapping.Wrap,
            Text = $"This page is {page.CropBox.Width / 72:0.##} × {page.CropBox.Height / 72:0.##} inches " +
                   $"({page.CropBox.Width / 72 * 25.4:0} × {page.CropBox.Height / 72 * 25.4:0} mm). " +
                   "Cropping hides part of the sheet; it does not remove anything, and widening the crop brings it back.",
        };
        var content = Stack(new UIElement[]
        {
            units,
            Row(new FrameworkElement[] { left, right }),
            Row(new FrameworkElement[] { top, bottom }),
            range,
            note,
        });

        var dialog = new ContentDialog
        {
            Title = "Crop pages",
            Content = new ScrollViewer { Content = content, MaxHeight = 560 },
            PrimaryButtonText = "Crop",
            SecondaryButtonText = "Crop to the content",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        var choice = await AppDialogs.ShowQueuedAsync(dialog);
        // None is the Cancel button or a dismissed dialog.
        if (choice == ContentDialogResult.None) return;

        // Parsed after the dialog closes, from the text typed into the range box.
        var pages = PageRange.Parse(range.Text, _doc.Pages.Count);
        if (pages.Count == 0)
        {
            ShowStatus("That page range picks no pages.");
            return;
        }

        if (choice == ContentDialogResult.Secondary)
        {
            // The lambda checks _doc itself because it runs later, inside Run, when the document
            // may have closed.
            Run(() => _doc == null ? 0 : PageCropper.CropToContent(_doc, pages, 9),
                count => count == 0 ? "Nothing to crop: those pages' content already fits their own visible area." : $"Cropped {Described(count)} to their content.",
                "crop to the content");
            return;
        }

        // Factor converts the chosen unit to points: millimetres 72/25.4 ≈ 2.835, so 10 mm is
        // about 28.35 pt; inches 72; points 1.
        var factor = units.SelectedIndex switch
        {
            0 => 72 / 25.4,
            1 => 72.0,
            _ => 1.0,
        };

        // Text that does not parse, and any negative number, counts as zero.
        double Margin(TextBox box) => double.TryParse(box.Text, out var v) ? Math.Max(0, v) : 0;

        if (Margin(left) + Margin(right) + Margin(top) + Margin(bottom) <= 0)
        {
            ShowStatus("Nothing to crop: all four margins are zero.");
            return;
        }
        // PageCropper.Crop takes the margins in left, bottom, right, top order, already converted
        // to points.
        Run(() => _doc == null ? 0 : PageCropper.Crop(_doc, pages, Margin(left) * factor, Margin(bottom) * factor, Margin(right) * factor, Margin(top) * factor),
            count => count == 0 ? "Those pages are empty, so there is nothing to crop." : $"Cropped {Described(count)}.",
            "crop");
    }

    public void ResetCrop()
    {
        if (_doc == null) return;
        // Every page in the document is passed, so all cropping is removed.
        Run(() => PageCropper.Reset(_doc, Enumerable.Range(0, _doc.Pages.Count)),
            count => count == 0 ? "No page in this document is cropped." : $"Cropping removed from {Described(count)}.",
            "remove the cropping");
    }

    #endregion

    #region Compare

    private async Task ShowComparisonAsync(Comparison result, string otherName)
    {
        var report = new StackPanel { Spacing = 10, MinWidth = 560 };
        report.Children.Add(new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Text = result.Identical
                ? $"This document and {otherName} contain the same words, in the same order, on the same pages."
                : $"{result.Changes.Count} difference(s) between {otherName} ({result.OldPageCount} pages) " +
                  $"and this document ({result.NewPageCount} pages).",
        });
        report.Children.Add(new TextBlock
        {
            FontSize = 12,
            Foreground = Grey,
            TextWrapping = TextWrapping.Wrap,
            Text = "This compares the words. Two pages that read the same and look different come out equal here.",
        });
        // At most 120 change cards are built, to keep the dialog small; the count of the rest is
        // shown below them.
        foreach (var change in result.Changes.Take(120))
            report.Children.Add(ChangeCard(change));
        if (result.Changes.Count > 120)
            report.Children.Add(new TextBlock
            {
                FontSize = 12,
                Foreground = Grey,
                Text = $"…and {result.Changes.Count - 120} more. Save the report to read them all.",
            });

        // With no changes the primary text is empty, so ContentDialog shows no save button and
        // only Close.
        var dialog = new ContentDialog
        {
            Title = "Compare documents",
            Content = new ScrollViewer { Content = report, MaxHeight = 560 },
            PrimaryButtonText = result.Changes.Count > 0 ? "Save the report…" : "",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };
        if (await AppDialogs.ShowQueuedAsync(dialog) == ContentDialogResult.Primary)
            await SaveReportAsync(otherName, result);
    }

    #endregion
}
