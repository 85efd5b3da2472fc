/*
 * Builds a modal dialog that makes a signature image in one of three ways and, on Save, adds that
 * image to the signature library. The ways are freehand strokes on a canvas, typed text in a
 * handwriting font, or a processed photo. Every input change and every tab switch calls one local
 * Refresh routine. Refresh renders the visible method into PNG bytes and hands them to Show, which
 * stores them in the captured current variable and enables Save only while they exist. Cancel, an
 * empty result or a failed library add all return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Garrobex.Pdf.Annotations;
using DalraTor.Services;
using Windows.Foundation;
using Color = Windows.UI.Color;

namespace DalraTor.Views;

/// <summary>Make a signature by drawing it, typing it, or choosing a picture of one,
/// and keep it in the signature library for the next time.</summary>
public static class SignatureDialog
{
    /// <summary>
    /// Returns the new library entry, or null. The kind argument only changes wording here and is
    /// passed on to the library. suggestedName pre-fills the typed-name box.
    /// </summary>
    public static async Task<SavedSignature?> CreateAsync(XamlRoot root, SignatureKind kind, string? suggestedName = null)
    {
        bool initials = kind == SignatureKind.Initials;

        // The three ways of making one, each with its own panel.
        var drawTab = new ToggleButton { Content = "Draw it", IsChecked = true };
        // Only drawTab starts checked, which matches drawPanel being the only panel that is not
        // collapsed. ShowMethod keeps exactly one tab checked after any click.
        var typeTab = new ToggleButton { Content = "Type it" };
        var pictureTab = new ToggleButton { Content = "From a picture" };
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
            Children = { drawTab, typeTab, pictureTab } };

        // ---- draw ------------------------------------------------------------
        var pad = new Canvas { Background = new SolidColorBrush(Colors.White), Width = 520, Height = 150 };
        // A line to sign on, the way a signature pad has.
        var rule = new Line { X1 = 24, Y1 = 116, X2 = 496, Y2 = 116, Stroke = new SolidColorBrush(Color.FromArgb(255, 204, 204, 204)), StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 4, 4 } };
        // The dashed rule is added before any stroke, so later polylines are drawn on top of it.
        pad.Children.Add(rule);
        var padHint = new TextBlock
        {
            Text = initials ? "Draw your initials here" : "Draw your signature here",
            Foreground = new SolidColorBrush(Color.FromArgb(255, 153, 153, 153)),
            FontSize = 13,
        };
        // The hint sits at y 124, just under the rule at y 116. The first press hides it, and
        // Start again shows it again.
        Canvas.SetLeft(padHint, 24);
        Canvas.SetTop(padHint, 124);
        pad.Children.Add(padHint);

        var drawPanel = new StackPanel { Spacing = 8 };
        drawPanel.Children.Add(new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromArgb(255, 214, 214, 214)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Child = pad,
        });
        var clear = new Button { Content = "Start again" };
        drawPanel.Children.Add(clear);

        // Holds finished strokes only. stroke and line are the stroke in progress, null between
        // presses. The polyline is its on-screen copy and the list is the data copy, and both get
        // each point that passes the movement filter.
        var strokes = new List<List<(double X, double Y)>>();
        List<(double X, double Y)>? stroke = null;
        Polyline? line = null;

        // ---- type ------------------------------------------------------------
        var typed = new TextBox
        {
            Header = initials ? "Initials" : "Name",
            Text = suggestedName ?? "",
            PlaceholderText = initials ? "e.g. VS" : "Your name, as you sign it",
        };
        // Handwriting fonts, when the machine has any.
        var faces = SignatureImage.AvailableHandwritingFonts();
        var face = new ComboBox { Header = "Handwriting", HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (string f in faces) face.Items.Add(f);
        // The font box is added to the panel only when fonts exist. With none, SelectedItem stays
        // null and FromText receives a null font.
        if (faces.Count > 0) face.SelectedIndex = 0;
        var typePanel = new StackPanel { Spacing = 10, Visibility = Visibility.Collapsed };
        typePanel.Children.Add(typed);
        if (faces.Count > 0) typePanel.Children.Add(face);

        // ---- picture ---------------------------------------------------------
        byte[]? picture = null;
        // picture holds the bytes returned by FromPhoto, not the raw file, and Refresh shows them
        // as they are.
        var chooseFile = new Button { Content = "Choose a picture…" };
        var pictureName = new TextBlock { FontSize = 12, Foreground = Grey,
            Text = "A photograph or a scan of a signature on paper." };
        var picturePanel = new StackPanel { Spacing = 8, Visibility = Visibility.Collapsed };
        picturePanel.Children.Add(chooseFile);
        picturePanel.Children.Add(pictureName);
        picturePanel.Children.Add(new TextBlock
        {
            FontSize = 12, Foreground = Grey, TextWrapping = TextWrapping.Wrap,
            Text = "The paper is taken away and the ink kept, so it lands on the page as ink rather than as a white box.",
        });

        // ---- preview and buttons --------------------------------------------
        var preview = new Microsoft.UI.Xaml.Controls.Image { Height = 64, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
        var previewNote = new TextBlock { FontSize = 12, Foreground = Grey, Text = "Nothing yet." };
        var previewBox = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(255, 250, 250, 250)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(255, 230, 230, 230)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12), MinHeight = 88,
            Child = new StackPanel { Spacing = 6, Children = { preview, previewNote } },
        };

        // Save starts disabled. Show is what turns it on once there is an image.
        var dialog = new ContentDialog
        {
            Title = initials ? "Create your initials" : "Create your signature",
            PrimaryButtonText = "Save", CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false,
            XamlRoot = root,
        };

        // current is the only value that gets saved, and it is written only through Show.
        byte[]? current = null;
        void Show(byte[]? png, string note)
        {
            current = png;
            preview.Source = png == null ? null : BitmapInterop.PreviewOf(png);
            preview.Visibility = png == null ? Visibility.Collapsed : Visibility.Visible;
            previewNote.Text = note;
            dialog.IsPrimaryButtonEnabled = png != null;
        }
        // The first call hides the empty Image control and sets the note.
        Show(null, "Nothing yet.");

        void Refresh()
        {
            // Any exception from the image builders becomes the preview note and clears current,
            // so Save is disabled instead of the dialog failing.
            try
            {
                if (drawTab.IsChecked == true)
                {
                    // Only strokes of two or more points are rendered. If none remain, the preview
                    // is cleared.
                    var usable = strokes.Where(s => s.Count > 1).ToList();
                    if (usable.Count == 0) { Show(null, "Draw something first."); return; }
                    // The ARGB value is the same navy as the Ink field. The rendered stroke width
                    // is 3.2, against 2.6 on screen.
                    Show(SignatureImage.FromStrokes(usable.Cast<IReadOnlyList<(double, double)>>().ToList(), 0xFF10233Fu, 3.2),
                        "This is how it will look on the page.");
                }
                else if (typeTab.IsChecked == true)
                {
                    // A name of only spaces counts as empty, but the untrimmed text is what gets
                    // rendered.
                    if (typed.Text.Trim().Length == 0)
                    { Show(null, initials ? "Type your initials." : "Type your name."); return; }
                    Show(SignatureImage.FromText(typed.Text, face.SelectedItem as string, 0xFF10233Fu),
                        "This is how it will look on the page.");
                }
                else
                {
                    // This branch runs whenever neither the draw tab nor the type tab is checked.
                    if (picture == null) { Show(null, "Choose a picture."); return; }
                    Show(picture, "The paper has been taken away; only the ink is left.");
                }
            }
            catch (Exception ex) { Show(null, ex.Message); }
        }

        // ---- wire-up ---------------------------------------------------------
        pad.PointerPressed += (s, e) =>
        {
            var p = e.GetCurrentPoint(pad).Position;
            padHint.Visibility = Visibility.Collapsed;
            stroke = new List<(double, double)> { (p.X, p.Y) };
            line = new Polyline
            {
                Stroke = new SolidColorBrush(Ink), StrokeThickness = 2.6,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            };
            line.Points.Add(p);
            pad.Children.Add(line);
            // Capturing the pointer keeps moves and the release reaching the pad even when the pen
            // leaves its edge.
            pad.CapturePointer(e.Pointer);
        };
        pad.PointerMoved += (s, e) =>
        {
            if (stroke == null || line == null) return;
            var p = e.GetCurrentPoint(pad).Position;
            // Movements too small to see are not kept.
            var last = line.Points[^1];
            // The Manhattan distance is measured from the last kept point. For example, from
            // (10,10) to (10.5,10.5) is 1.0 and is dropped, while to (11,10.5) is 1.5 and is kept.
            // Slow movement still adds up over several events.
            if (Math.Abs(last.X - p.X) + Math.Abs(last.Y - p.Y) < 1.2) return;
            line.Points.Add(p);
            stroke.Add((p.X, p.Y));
        };
        void End(PointerRoutedEventArgs e)
        {
            // A press without movement leaves a single point. Its polyline is removed from the
            // canvas and the stroke is not kept.
            if (stroke != null && stroke.Count > 1) strokes.Add(stroke);
            else if (line != null) pad.Children.Remove(line);
            stroke = null; line = null;
            pad.ReleasePointerCapture(e.Pointer);
            // The preview is rebuilt after every finished stroke.
            Refresh();
        }
        pad.PointerReleased += (s, e) => End(e);
        // Losing capture mid-stroke finishes the stroke as a release would. After a normal release
        // stroke is already null, so End does not run twice.
        pad.PointerCaptureLost += (s, e) => { if (stroke != null) End(e); };

        clear.Click += (s, e) =>
        {
            strokes.Clear();
            // The children are copied before removal so the collection is not changed while being
            // enumerated. Only polylines go, which leaves the rule and the hint.
            foreach (var p in pad.Children.OfType<Polyline>().ToList()) pad.Children.Remove(p);
            padHint.Visibility = Visibility.Visible;
            Refresh();
        };
        typed.TextChanged += (s, e) => Refresh();
        face.SelectionChanged += (s, e) => Refresh();

        chooseFile.Click += async (s, e) =>
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker();
            // A desktop WinUI picker needs an owner window handle before it can be shown.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
            foreach (var f in new[] { ".png", ".jpg", ".jpeg" }) picker.FileTypeFilter.Add(f);
            var file = await picker.PickSingleFileAsync();
            // Cancelling the picker keeps any earlier picture.
            if (file == null) return;
            try
            {
                byte[] raw = await System.IO.File.ReadAllBytesAsync(file.Path);
                // If reading or processing fails, picture is cleared and the error text takes the
                // place of the file name.
                picture = SignatureImage.FromPhoto(raw, 186);
                pictureName.Text = file.Name;
            }
            catch (Exception ex) { picture = null; pictureName.Text = ex.Message; }
            // Refresh runs in both cases, so the preview and Save state match the outcome.
            Refresh();
        };

        // Clicking a ToggleButton flips its own check state, so clicking the active tab would
        // uncheck it. Setting every tab explicitly keeps the chosen one checked.
        void ShowMethod(ToggleButton chosen)
        {
            foreach (var tab in new[] { drawTab, typeTab, pictureTab })
                tab.IsChecked = ReferenceEquals(tab, chosen);
            drawPanel.Visibility = drawTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            typePanel.Visibility = typeTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            picturePanel.Visibility = pictureTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            // Switching methods rebuilds the preview from that method's own data. Strokes, text
            // and picture are all kept across switches.
            Refresh();
        }
        drawTab.Click += (s, e) => ShowMethod(drawTab);
        typeTab.Click += (s, e) => ShowMethod(typeTab);
        pictureTab.Click += (s, e) => ShowMethod(pictureTab);

        var body = new StackPanel { Spacing = 12, MinWidth = 540 };
        body.Children.Add(tabs);
        body.Children.Add(drawPanel);
        body.Children.Add(typePanel);
        body.Children.Add(picturePanel);
        body.Children.Add(previewBox);
        body.Children.Add(new TextBlock
        {
            FontSize = 12, Foreground = Grey, TextWrapping = TextWrapping.Wrap,
            Text = "This is a picture of a signature, which is what most forms ask for. " +
                   "It is not a digital signature and proves nothing about who placed it — " +
                   "for that, use Sign with a certificate.",
        });
        // The scroll viewer caps the dialog height at 620 so the tall body still fits on small
        // windows.
        dialog.Content = new Microsoft.UI.Xaml.Controls.ScrollViewer { Content = body, MaxHeight = 620 };

        // Any result other than Save, or Save with no image, returns null without touching the
        // library.
        if (await AppDialogs.ShowQueuedAsync(dialog) != ContentDialogResult.Primary || current == null)
            return null;
        // A failure while adding to the library is logged and reported as null, the same as a
        // cancel.
        try { return SignatureLibrary.Add(current, kind); }
        catch (Exception ex) { Log.Error("Saving a signature failed: " + ex); return null; }
    }

    // Ink is navy rather than black.
    private static readonly Color Ink = Color.FromArgb(255, 16, 35, 63);
    /// <summary>
    /// Each read creates a new brush, so every text block that uses Grey gets its own instance.
    /// </summary>
    private static SolidColorBrush Grey => new(Color.FromArgb(255, 102, 102, 102));
}
