/*
 * Builds the watermark and Bates numbering dialogs of the document view. Each method checks that a
 * document is open, lays out its controls, and calls Ask, which returns the chosen pages or null
 * when cancelled. It then reads the controls into a Watermark or BatesNumbering, puts it and the
 * pages on a small state object, and passes that object's Apply and message methods to Run. The
 * state objects also hold the controls their event handlers need while the dialog is open.
 */
using DalraTor.Services;
using Garrobex.Pdf;
using Garrobex.Pdf.Editing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;

namespace DalraTor.Views;

public sealed partial class DocumentView
{
    /// <summary>Stamps a word or a picture across the chosen pages.</summary>
    public async Task WatermarkAsync()
    {
        // With no document open, no dialog is shown.
        if (_doc == null) return;

        var text = new TextBox { Header = "Text", Text = "DRAFT", PlaceholderText = "DRAFT, CONFIDENTIAL, a client's name" };
        var picture = new TextBlock { Text = "No picture chosen", FontSize = 12, Foreground = Grey, VerticalAlignment = VerticalAlignment.Center };
        var choosePicture = new Button { Content = "Use a picture…" };
        var clearPicture = new Button { Content = "Use the text", Visibility = Visibility.Collapsed };
        // WatermarkChoice holds what the picture handlers share: the chosen bytes, and later the
        // finished Watermark and pages.
        var choice = new WatermarkChoice { Picture = picture, Text = text, ClearPicture = clearPicture, View = this };
        clearPicture.Click += choice.ClearPictureClicked;
        choosePicture.Click += async (_, _) =>
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker();
            // A desktop WinUI picker has to be tied to a window handle before it can be shown.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
            foreach (var type in new[] { ".png", ".jpg", ".jpeg" }) picker.FileTypeFilter.Add(type);
            var file = await picker.PickSingleFileAsync();
            // A cancelled picker leaves any earlier choice as it was.
            if (file is null) return;
            try
            {
                // The whole file is read into memory; on success the text box is disabled, because
                // a picture replaces the text.
                choice.Image = await File.ReadAllBytesAsync(file.Path);
                picture.Text = file.Name;
                text.IsEnabled = false;
                clearPicture.Visibility = Visibility.Visible;
            }
            catch (Exception ex) { picture.Text = "Could not read that file: " + ex.Message; }
        };
        var pictureRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        pictureRow.Children.Add(choosePicture);
        pictureRow.Children.Add(clearPicture);
        pictureRow.Children.Add(picture);

        // Colour starts on the first ink, position on the Center entry of Positions.
        var ink = Combo("Colour", Inks.Select(i => i.Label), 0);
        var position = Combo("Where", Positions.Select(p => p.Label), Array.FindIndex(Positions, p => p.Pos == StampPosition.Center));
        var angle = new NumberBox { Header = "Angle (degrees)", Value = 45, Minimum = -180, Maximum = 180, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        // Size is a percentage of the page width, so 60 on a 600-point-wide page is 360 points.
        var size = new NumberBox { Header = "Size (% of page width)", Value = 60, Minimum = 5, Maximum = 200, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        var opacity = new NumberBox { Header = "Opacity (%)", Value = 30, Minimum = 5, Maximum = 100, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        var behind = new CheckBox { Content = "Behind the page content" };
        ToolTipService.SetToolTip(behind, "Most pages paint a white background, which hides anything behind it. Turning the opacity down is usually what is wanted.");

        var panel = Stack(text, pictureRow, Row(ink, position), Row(angle, size, opacity), behind, RangeBox());
        // Null means the dialog was cancelled; an empty list means the typed range matched no
        // page.
        var pages = await Ask("Watermark", panel, "Add");
        if (pages == null) return;
        if (pages.Count == 0) { ShowStatus("That page range picks no pages.", 5); return; }
        // A watermark needs a picture or some non-blank text.
        if (choice.Image == null && string.IsNullOrWhiteSpace(text.Text))
        {
            ShowStatus("Type a word or choose a picture for the watermark.", 5);
            return;
        }

        // A cleared NumberBox holds NaN, so each value falls back to the box's starting value.
        static double Value(NumberBox box, double fallback) => double.IsNaN(box.Value) ? fallback : box.Value;
        // Math.Max(0, …) maps a SelectedIndex of -1 to the first entry; opacity goes from percent
        // to a fraction, so 30 becomes 0.3.
        choice.Mark = new Watermark
        {
            // A picture watermark has no text.
            Text = choice.Image == null ? text.Text.Trim() : "",
            Image = choice.Image,
            Argb = Inks[Math.Max(0, ink.SelectedIndex)].Argb,
            Position = Positions[Math.Max(0, position.SelectedIndex)].Pos,
            RotationDegrees = Value(angle, 45),
            ScalePercent = Value(size, 60),
            Opacity = Value(opacity, 30) / 100,
            BehindContent = behind.IsChecked == true,
        };
        choice.Pages = pages;
        Run(choice.Apply, choice.AddedMessage, "add a watermark");
    }

    /// <summary>Stamps one running number, with a prefix and a suffix, on each chosen page.</summary>
    public async Task BatesAsync()
    {
        if (_doc == null) return;

        var prefix = LabelledBox("Before the number", "");
        var suffix = LabelledBox("After the number", "");
        var start = new NumberBox { Header = "First number", Value = 1, Minimum = 0, Maximum = 999_999_999, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        var digits = new NumberBox { Header = "Digits", Value = 6, Minimum = 1, Maximum = 12, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        var position = Combo("Where", Positions.Select(p => p.Label), Array.FindIndex(Positions, p => p.Pos == StampPosition.BottomRight));
        var preview = new TextBlock { FontSize = Gap, Foreground = Grey, TextWrapping = TextWrapping.Wrap };

        // BatesState keeps the controls so that its handlers can rebuild the preview on every
        // change.
        var state = new BatesState { preview = preview, prefix = prefix, suffix = suffix, start = start, digits = digits, view = this };
        prefix.TextChanged += state.OnPrefixChanged;
        suffix.TextChanged += state.OnSuffixChanged;
        start.ValueChanged += state.OnStartChanged;
        digits.ValueChanged += state.OnDigitsChanged;
        // Run once here so that the preview is filled before anything is typed.
        state.UpdatePreview();

        var panel = Stack(Row(prefix, suffix), Row(start, digits, position), preview, RangeBox());
        var pages = await Ask("Bates numbering", panel, "Number the pages");
        if (pages == null) return;
        if (pages.Count == 0) { ShowStatus("That page range picks no pages.", 5); return; }

        // Prefix and suffix are taken as typed, spaces included; the casts to int truncate, so 6.7
        // digits becomes 6, and a cleared box falls back to 1 or 6.
        state.bates = new BatesNumbering
        {
            Prefix = prefix.Text,
            Suffix = suffix.Text,
            Start = double.IsNaN(start.Value) ? 1 : (int)start.Value,
            Digits = double.IsNaN(digits.Value) ? 6 : (int)digits.Value,
            Position = Positions[Math.Max(0, position.SelectedIndex)].Pos,
        };
        state.pages = pages;
        Run(state.Apply, state.Describe, "number the pages");
    }

    /// <summary>A text box with its label, for one slot of a header or footer.</summary>
    private static TextBox LabelledBox(string header, string text) => new() { Header = header, Text = text };

    /// <summary>A margin entry for the crop dialog, starting at nothing.</summary>
    private static TextBox MarginBox(string header) => new() { Header = header, Text = "0", PlaceholderText = "0" };
}
