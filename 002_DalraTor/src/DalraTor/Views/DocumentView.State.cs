/*
 * Holds the view's working state for markup, fill and sign, the form designer, history limits,
 * OCR, redaction, text selection, signing, text editing and the viewer, and adds the accessibility
 * check and tagging flow. AccessibilityCheckAsync runs the checker on a background task and lists
 * each finding as a coloured card in a dialog. When a finding can be fixed and the user picks the
 * primary button, it hands on to MakeAccessibleAsync. That method asks for a title and language,
 * calls Remember before changing the document, and then either sets only the metadata or runs
 * AutoTagger on a background task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using DalraTor.Services;
using Garrobex.Pdf;
using Garrobex.Pdf.Accessibility;
using Garrobex.Pdf.Annotations;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Forms;
using Garrobex.Pdf.Xfa.Runtime;
using Rectangle = Microsoft.UI.Xaml.Shapes.Rectangle;
using Shape = Microsoft.UI.Xaml.Shapes.Shape;
using Polyline = Microsoft.UI.Xaml.Shapes.Polyline;

namespace DalraTor.Views;

/// <summary>
/// Renders a PDF view beside what the reader actually needs: a thumbnail strip and
/// the bookmarks, driven by <see cref="RenderWorker"/>.
/// </summary>
public sealed partial class DocumentView : UserControl, IXfaHost
{
    // ----------------------------------------------------------------- markup ---

    private AnnotationKind? _annotTool;
    private PageHost? _annotPage;
    private Windows.Foundation.Point _annotStart;
    private Shape? _annotBand;
    /// <summary>
    /// The stroke is kept twice: as plain (X, Y) double pairs in _inkStroke, and as a XAML Polyline
    /// in _inkPreview.
    /// </summary>
    private List<(double X, double Y)>? _inkStroke;
    private Polyline? _inkPreview;

    // ------------------------------------------------------------- fill & sign ---

    private FillSignTool _fillSign = FillSignTool.Text;
    /// <summary>
    /// One declaration creates two SavedSignature references, one named for a signature and one for
    /// initials; both start as null.
    /// </summary>
    private SavedSignature? _chosenSignature, _chosenInitials;

    private PageHost? _fsPage;
    private Windows.Foundation.Point _fsStart;
    private Rectangle? _fsBand;
    private TextBox? _fsTextBox;

    // ------------------------------------------------------------------ forms ---

    private AcroForm? _form;
    private bool _prepareMode;
    private FormWidget? _selectedWidget;
    private FrameworkElement? _activeEditor;
    private FormWidget? _editingWidget;
    private bool _newFieldMultiline;

    private DesignerDrag _designerDrag;
    private Windows.Foundation.Point _designerStart;
    private PdfRectangle _designerStartRect;
    private int _designerHandle;
    private Rectangle? _rubberBand;
    private PageHost? _designerPage;

    private bool _updatingPane;

    // ---------------------------------------------------------------- history ---

    private const int MaxSteps = 40;
    /// <summary>
    /// The L suffix makes this long arithmetic, so 512 * 1024 * 1024 = 536,870,912 is a long
    /// constant; HugeDocument below works the same way, with 120 * 1024 * 1024 = 125,829,120.
    /// </summary>
    private const long MaxBytes = 512L * 1024 * 1024;
    private const long HugeDocument = 120L * 1024 * 1024;

    // -------------------------------------------------------------------- ocr ---

    private Garrobex.Pdf.Editing.OcrLayerWriter? _ocrWriter;

    // ---------------------------------------------------------------- redaction ---

    private bool _redactMode;
    private PageHost? _redactPage;
    private Windows.Foundation.Point _redactStart;
    private Rectangle? _redactBand;

    // -------------------------------------------------------------------- copy ---

    private (double, double) _selAnchor;
    private (double, double) _selCaret;
    private bool _selWholeDocument;
    private bool _copyWhenComplete;

    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _autoScrollTimer;

    private Windows.Foundation.Point _pointerInScroller;

    private const int DrawAllSelectedPagesUpTo = 12;

    /// <summary>
    /// What is said where there are no words to select.
    /// </summary>
    private const string NoTextHint =
        "This page is a picture of text, so there is nothing to select. ⋯ → Recognize text (OCR)… makes it selectable.";

    // ----------------------------------------------------------- signing (editing) ---

    private bool _signMode;
    private bool _signCapturing;
    private Windows.Foundation.Point _signStart;
    private PageHost? _signPage;
    private Rectangle? _signBand;

    // ----------------------------------------------------------- edit text ---

    private Garrobex.Pdf.Editing.TextEditor? _textEditor;
    private Garrobex.Pdf.Editing.TextBlock? _hoverBlock;
    private Garrobex.Pdf.Editing.TextBlock? _editBlock;
    private TextBox? _textEditBox;
    private DispatcherQueueTimer? _statusTimer;
    private Windows.Foundation.Point? _lastEditPointer;

    private const double Margin = 14;
    private const double Gap = 12;

    /// <summary>PDF points to device-independent pixels, for sizing an editor over a block.</summary>
    private const double PointsToDips = 96.0 / 72.0;

    /// <summary>
    /// The underscores only separate digits: 24,000,000 pixels is, for example, a 6000 × 4000
    /// bitmap.
    /// </summary>
    private const long TilePixelThreshold = 24_000_000;

    // ----------------------------------------------------------------- viewer ---

    private PdfDocument? _doc;
    private RenderWorker? _worker;
    private LayoutMode _layout = LayoutMode.Continuous;
    private int _rotation;
    private int _currentPage;
    private ViewTool _tool = ViewTool.Hand;

    private bool _fillSignCapturing;
    private bool _annotCapturing;
    private bool _redactCapturing;

    /// <summary>
    /// Being readonly, this timer can only be assigned in a field initializer or a constructor.
    /// </summary>
    private readonly DispatcherQueueTimer _renderTimer;
    private bool _suppressThumbNav;
    private bool _switchingModes;
    private CancellationTokenSource? _findCts;

    private bool _dragging;
    private int _dragMoves;
    private Windows.Foundation.Point _dragStart;
    private double _dragScrollX, _dragScrollY;

    private bool _designerCapturing;

    private bool _xfaBusy;
    private string? _xfaFocusRequest;

    // ----------------------------------------------------------- accessibility ---

    /// <summary>
    /// Runs the PDF through every checker we have, lists what is wrong or missing,
    /// and can tag the document itself so a screen reader has something to read.
    /// </summary>
    public async Task AccessibilityCheckAsync()
    {
        // With no document open the method returns quietly, so callers need not check first.
        if (_doc == null) return;
        ShowStatus("Checking…", 60);

        IReadOnlyList<Finding> findings;
        try
        {
            // Copying the field into a local means the background lambda keeps the document it
            // started with, even if _doc changes while the task runs.
            var doc = _doc;
            // Task.Run keeps the check off the UI thread, and the await brings execution back to
            // the caller's context before any XAML is built.
            findings = await Task.Run(() => AccessibilityCheck.Run(doc));
        }
        catch (Exception ex)
        { Log.Error("Accessibility check failed: " + ex); await Message("Cannot check", ex.Message); return; }

        var stack = new StackPanel { Spacing = 10, MinWidth = 520 };
        stack.Children.Add(new TextBlock
        {
            FontSize = 13, Foreground = Grey, TextWrapping = TextWrapping.Wrap,
            Text = findings.Count == 1 && findings[0].Title == "Nothing found"
                ? "Everything we can check for is in order."
                : $"{findings.Count} thing(s) to look at, worst first.",
        });
        // OrderBy sorts by the underlying value of Severity, from low to high, and is stable, so
        // findings with the same severity keep the order the checker gave them.
        foreach (var f in findings.OrderBy(f => f.Severity)) stack.Children.Add(Card(f));

        // With no fixable finding, PrimaryButtonText is empty and ContentDialog shows no primary
        // button, so Close becomes the only choice and the default.
        bool fixable = findings.Any(f => f.CanFixAutomatically);
        var dlg = new ContentDialog
        {
            Title = "Accessibility check",
            Content = new ScrollViewer { Content = stack, MaxHeight = 560 },
            PrimaryButtonText = fixable ? "Fix what can be fixed…" : "",
            CloseButtonText = "Close",
            DefaultButton = fixable ? ContentDialogButton.Primary : ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };
        // MakeAccessibleAsync opens its own dialog, and it only starts after this one has returned
        // Primary.
        if (await AppDialogs.ShowQueuedAsync(dlg) == ContentDialogResult.Primary)
            await MakeAccessibleAsync();
    }

    /// <summary>
    /// Asks for a title and language, and then takes one of two paths: a document that already has
    /// a structure only gets its metadata updated, while an untagged one is run through AutoTagger.
    /// </summary>
    public async Task MakeAccessibleAsync()
    {
        if (_doc == null) return;

        var title = new TextBox
        {
            Header = "Title",
            Text = DocumentInfo.Title(_doc) ?? Path.GetFileNameWithoutExtension(FilePath),
            PlaceholderText = "What this document is, in a few words",
        };
        var language = new ComboBox { Header = "Language", HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var (name, _) in Languages) language.Items.Add(name);
        // If the document states no language, the UI culture name is tried (for example "en-US");
        // when it isn't in Languages, FindIndex returns -1 and Math.Max turns that into the first
        // entry.
        string current = DocumentInfo.Language(_doc) ?? System.Globalization.CultureInfo.CurrentUICulture.Name;
        language.SelectedIndex = Math.Max(0, Array.FindIndex(Languages,
            l => string.Equals(l.Culture, current, StringComparison.OrdinalIgnoreCase)));

        // This one flag sets the note text, the dialog title, the button text and which path is
        // taken after confirming.
        bool alreadyTagged = StructureTree.IsTagged(_doc);
        var note = new TextBlock
        {
            FontSize = 12, Foreground = Grey, TextWrapping = TextWrapping.Wrap,
            Text = alreadyTagged
                ? "This document already has a structure, so only the title and language will be set. " +
                  "A structure somebody made by hand is worth more than one we would guess."
                : "The document will be given a reading order: each paragraph a paragraph, each larger line a heading, " +
                  "each picture a figure. It is worked out from the page, so read it through afterwards — and pictures " +
                  "still need someone to describe them.",
        };

        var stack = new StackPanel { Spacing = 10, MinWidth = 460 };
        stack.Children.Add(title);
        stack.Children.Add(language);
        stack.Children.Add(note);

        var dlg = new ContentDialog
        {
            Title = alreadyTagged ? "Document details" : "Make accessible",
            Content = stack,
            PrimaryButtonText = alreadyTagged ? "Set them" : "Tag the document",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        // Cancelling here returns before Remember is called, so the document is left unchanged.
        if (await AppDialogs.ShowQueuedAsync(dlg) != ContentDialogResult.Primary) return;

        // The ComboBox reports -1 when nothing is selected, and the clamp turns that into the
        // first language.
        string chosenLanguage = Languages[Math.Max(0, language.SelectedIndex)].Culture;
        try
        {
            if (alreadyTagged)
            {
                Remember("set the title and language");
                // A blank title box leaves the stored title alone, while the language is always
                // written.
                if (!string.IsNullOrWhiteSpace(title.Text)) DocumentInfo.SetTitle(_doc, title.Text);
                DocumentInfo.SetLanguage(_doc, chosenLanguage);
                // A saved title does nothing unless the viewer chooses to show it,
                // and this viewer defaults to the filename — which would make the
                // title box above appear to have done nothing.
                DocumentInfo.ShowTitleInsteadOfFilename(_doc);
                ShowStatus("Title and language set. Save to keep it.", 8);
                return;
            }

            // The title text is read from the TextBox here, on the UI thread, because the
            // background lambda must not touch XAML controls; the document is copied into a local
            // for the same reason as in the check.
            var doc = _doc; string wantedTitle = title.Text;
            // Remember is called before AutoTagger, which changes the document.
            Remember("tag the document");
            var result = await Task.Run(() => AutoTagger.Tag(doc, chosenLanguage, wantedTitle));

            DocumentInfo.ShowTitleInsteadOfFilename(_doc);
            // A screen reader that honours the XMP block wins over the document
            // information dictionary. Write both, or the fix can be silently
            // overruled depending on what is asking.
            XmpMetadata.Write(_doc, wantedTitle, DocumentInfo.Author(_doc), chosenLanguage);

            // Redraws after tagging, using the page currently shown.
            RefreshAfterEdit(CurrentPage);
            string built = $"Tagged: {result.Headings} heading(s), {result.Paragraphs} paragraph(s), " +
                           $"{result.Figures} picture(s). Save to keep it.";
            ShowStatus(built, 10);
            // Leftover notes are shown in one message, separated by blank lines, and only when
            // there is at least one.
            if (result.Notes.Count > 0)
                await Message("Tagged, with a few things left over", string.Join("\n\n", result.Notes));
        }
        catch (Exception ex)
        { Log.Error("Tagging failed: " + ex); await Message("Cannot tag this document", ex.Message); }
    }

    /// <summary>One finding, coloured by how much it gets in a reader's way.</summary>
    private static Border Card(Finding finding)
    {
        // Blocker and Problem each get their own colours and label; any other severity falls to
        // the discard arm and gets the blue-grey "Worth knowing" look.
        var (fill, edge, label) = finding.Severity switch
        {
            Severity.Blocker => (Color.FromArgb(255, 253, 231, 233), Color.FromArgb(255, 232, 176, 181), "Stops a screen reader"),
            Severity.Problem => (Color.FromArgb(255, 255, 247, 224), Color.FromArgb(255, 232, 216, 168), "Gets in the way"),
            _ => (Color.FromArgb(255, 242, 246, 250), Color.FromArgb(255, 207, 221, 234), "Worth knowing"),
        };

        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = Grey });
        stack.Children.Add(new TextBlock
        {
            Text = finding.Title, FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
        });
        stack.Children.Add(new TextBlock { Text = finding.Detail, FontSize = 13, TextWrapping = TextWrapping.Wrap });

        // The severity colours show through the border's background and edge, and the padding
        // keeps the text clear of the rounded corners.
        return new Border
        {
            Background = new SolidColorBrush(fill),
            BorderBrush = new SolidColorBrush(edge),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 10, 12, 10),
            Child = stack,
        };
    }

    // ----------------------------------------------------------- markup tools ---

    /// <summary>Raised when the markup tool changes.</summary>
    public event EventHandler? AnnotationToolChanged;

    /// <summary>The markup tool in use, for the toolbar to highlight.</summary>
    public AnnotationKind? AnnotationTool => _annotTool;

    /// <summary>Colour for what the markup tools draw.</summary>
    public AnnotationColor AnnotationColor
    {
        get => _annotColor;
        set
        {
            _annotColor = value;
            // The hint is refreshed only while a markup tool is active, so it shows the new
            // colour; with no tool selected, only the stored colour changes.
            if (_annotTool != null) ShowToolHint();
        }
    }

    /// <summary>
    /// True only for the four kinds that mark up existing text; every other kind, including those
    /// added later to the enum, returns false.
    /// </summary>
    private static bool IsTextMarkup(AnnotationKind k)
        => k is AnnotationKind.Highlight or AnnotationKind.Underline
            or AnnotationKind.StrikeOut or AnnotationKind.Squiggly;
}
