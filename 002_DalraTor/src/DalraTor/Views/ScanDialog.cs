/*
 * Gathers pictures either from a scanner or from image files the user picks, asks for options in a
 * dialog, and passes the pictures to BuildAsync. BuildAsync asks where to save, builds and writes
 * the PDF on the thread pool, and reports any pictures it left out. Each entry point returns a
 * ScanResult holding the saved path, the page count and whether text recognition was ticked. It
 * returns null on cancel, on failure, or when there is nothing to build. Option dialogs and
 * messages go through AppDialogs.ShowQueuedAsync, but the scanning progress dialog is shown
 * directly and hidden once the scan ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Writing;
using DalraTor.Services;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;
using WinRT.Interop;

namespace DalraTor.Views;

// Turning pictures — of a page, or several — into a PDF, and scanning them on this machine.
//
// These two are together because they are the same problem twice over: a run of pictures
// becomes one PDF, one picture to a page, in the order they were chosen. A scanner only
// decides where the pictures come from. Everything afterwards is one path, so it is one
// method with two thin starts.

public static class ScanDialog
{
    /// <summary>Scan from a device and make a PDF from what it produced.</summary>
    public static async Task<ScanResult?> ScanAsync(XamlRoot root)
    {
        // Without scanner support the user gets an explanation and the method returns null before
        // any device is looked for.
        if (!Scanner.Available)
        {
            await Say(root, "No scanner support",
                "Windows Image Acquisition is not available on this computer, so nothing can be scanned here.");
            return null;
        }

        // Device enumeration runs on the thread pool, so the UI thread is not held while it
        // completes.
        var devices = await Task.Run(Scanner.Devices);
        if (devices.Count == 0)
        {
            await Say(root, "No scanner found", "Windows cannot see a scanner. Check that it is switched on and connected, and that its driver is installed — a printer with a scanner in it has to be added to Windows as a scanner too.\n\nIf the pages are already on this computer as pictures, use Organize ▸ Create a PDF from pictures instead.");
            return null;
        }

        var source = new ComboBox { Header = "Scanner", HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var d in devices) source.Items.Add(d.Name);
        source.SelectedIndex = 0;

        var from = new ComboBox { Header = "From", HorizontalAlignment = HorizontalAlignment.Stretch };
        from.Items.Add("The glass (one page)");
        from.Items.Add("The feeder (every page in it)");
        from.SelectedIndex = 0;

        // Surfaced before scanning starts, so the person is not waiting for something they
        // were then asked about. A glass bed has no back to offer.
        var duplex = new CheckBox { Content = "Both sides", Visibility = Visibility.Collapsed };
        // The checkbox is visible only when index 1, the feeder, is selected.
        from.SelectionChanged += (s, e) =>
            duplex.Visibility = from.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;

        var colour = new ComboBox { Header = "Colour", HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var c in new[] { "Colour", "Grey", "Black and white" }) colour.Items.Add(c);
        colour.SelectedIndex = 0;

        var dpi = new ComboBox { Header = "Detail", HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var d in new[] { "150 dpi — quick", "200 dpi", "300 dpi — normal", "400 dpi", "600 dpi — slow, large" }) dpi.Items.Add(d);
        // Index 2 is 300 dpi, the same value the dpi switch below falls back to.
        dpi.SelectedIndex = 2;

        var recognise = new CheckBox
        {
            Content = "Recognise the text afterwards, so the scan can be searched",
            IsChecked = true,
        };

        var panel = Stack(
            source,
            from,
            duplex,
            Row(colour, dpi),
            recognise,
            Hint("A scan is a picture of a page. Recognising the text puts the words behind the picture, so it can be searched, selected and copied — it takes a moment per page and is never quite perfect."));

        var dialog = new ContentDialog { Title = "Scan" };
        dialog.Content = new ScrollViewer { Content = panel, MaxHeight = 560 };
        dialog.PrimaryButtonText = "Scan";
        dialog.CloseButtonText = "Cancel";
        dialog.DefaultButton = ContentDialogButton.Primary;
        dialog.XamlRoot = root;
        if (await AppDialogs.ShowQueuedAsync(dialog) != ContentDialogResult.Primary) return null;

        // List positions map to values. For example, detail index 3 gives 400 dpi, and index 2 (or
        // anything unlisted) gives 300. Colour index 0 and the glass fall through to Colour and
        // Flatbed.
        var options = new ScanOptions
        {
            Dpi = dpi.SelectedIndex switch { 0 => 150, 1 => 200, 3 => 400, 4 => 600, _ => 300 },
            Colour = colour.SelectedIndex switch { 1 => ScanColour.Grey, 2 => ScanColour.BlackAndWhite, _ => ScanColour.Colour },
            Source = from.SelectedIndex == 1 ? ScanSource.Feeder : ScanSource.Flatbed,
            Duplex = duplex.IsChecked ?? false,
        };

        // Math.Max turns a missing selection (-1) into the first device instead of an out-of-range
        // index.
        var device = devices[Math.Max(0, source.SelectedIndex)];

        // A scan can take a while, and there is no way of knowing how long: the glass has to
        // warm up, and a feeder with a page bent in it has to be stopped. So there is a
        // number of pages going past, and a way out.
        var cancellation = new CancellationTokenSource();
        var progress = new TextBlock { Text = "Waking the scanner up…", TextWrapping = TextWrapping.Wrap };
        var scanning = new ContentDialog { Title = "Scanning" };
        scanning.Content = new StackPanel { Spacing = 12, Children = { new ProgressBar { IsIndeterminate = true }, progress } };
        scanning.CloseButtonText = "Stop";
        scanning.XamlRoot = root;
        scanning.CloseButtonClick += (s, e) => cancellation.Cancel();

        // The scan starts before the progress dialog is shown. The page callback is marshalled
        // onto the text block's dispatcher queue because the UI may only be touched from its own
        // thread. A count of 1 reads "One page scanned…", and 3 reads "3 pages scanned…".
        var start = Scanner.ScanAsync(device, options,
            page => progress.DispatcherQueue.TryEnqueue(() =>
                progress.Text = page == 1 ? "One page scanned…" : $"{page} pages scanned…"),
            cancellation.Token);

        // If the scan has already finished by the time the dialog opens, the earlier Hide came
        // before the dialog existed on screen, so it is hidden here instead.
        scanning.Opened += (_, _) => { if (start.IsCompleted) scanning.Hide(); };
        // Not awaited: the dialog stays up while the code below waits for the scan itself.
        var shown = scanning.ShowAsync();
        List<byte[]> pictures;
        try
        {
            try
            {
                // Pressing Stop cancels the token. The resulting OperationCanceledException
                // returns null, and the finally block closes the dialog.
                pictures = await start;
            }
            catch (OperationCanceledException) { return null; }
            catch (Exception ex)
            {
                // The progress dialog is hidden before the error message is shown, because WinUI
                // allows only one ContentDialog open at a time.
                scanning.Hide();
                Log.Error("Scanning failed: " + ex);
                await Say(root, "The scan did not finish", ex.Message);
                return null;
            }
        }
        finally
        {
            // This runs on every exit from the try: success, cancel and error.
            scanning.Hide();
        }

        // Scanned pages are labelled "page 1", "page 2", and so on, as their origin. They keep the
        // scan's dpi so page sizes match the paper. The suggested file name carries the local time
        // in yyyy-MM-dd HHmm form.
        return await BuildAsync(root, pictures.Select((p, i) => ($"page {i + 1}", p)).ToList(),
            new ImportOptions { Dpi = options.Dpi, Fit = PageFit.AutoScreen },
            $"Scan {DateTime.Now:yyyy-MM-dd HHmm}", recognise.IsChecked ?? false);
    }

    /// <summary>Chosen pictures, one to a page, into a PDF.</summary>
    public static async Task<ScanResult?> FromPicturesAsync(XamlRoot root)
    {
        var picker = new FileOpenPicker();
        // In a desktop WinUI app, a file picker must be tied to a window handle before it can be
        // shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow!));
        foreach (var ext in new[] { ".png", ".jpg", ".jpeg" }) picker.FileTypeFilter.Add(ext);

        var pictures = await picker.PickMultipleFilesAsync();
        // An empty selection means the picker was dismissed.
        if (pictures.Count == 0) return null;

        var fit = new ComboBox { Header = "Each page", HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var f in new[] { "The size of the picture", "Letter", "A4", "The size of the first picture" })
            fit.Items.Add(f);
        fit.SelectedIndex = 0;

        var dpi = new ComboBox { Header = "The pictures are", HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var d in new[] { "150 dpi", "300 dpi", "600 dpi", "96 dpi (a screenshot)" }) dpi.Items.Add(d);
        // Index 1 is 300 dpi, the same as the dpi switch's fallback.
        dpi.SelectedIndex = 1;

        var recognise = new CheckBox { Content = "Recognise the text afterwards, so it can be searched" };

        // Only the first four names are listed. With six files, four names are followed by ", and
        // 2 more".
        var names = string.Join(", ", pictures.Take(4).Select(f => f.Name));
        if (pictures.Count > 4) names += $", and {pictures.Count - 4} more";

        var panel = Stack(
            new TextBlock { Text = $"{pictures.Count} picture(s): {names}", TextWrapping = TextWrapping.Wrap },
            Row(fit, dpi),
            recognise,
            Hint("They go in one to a page, in the order they were chosen, and the pictures themselves are not re-encoded — a JPEG goes in as it is."));

        var dialog = new ContentDialog { Title = "Create a PDF from pictures" };
        dialog.Content = new ScrollViewer { Content = panel, MaxHeight = 560 };
        dialog.PrimaryButtonText = "Create";
        dialog.CloseButtonText = "Cancel";
        dialog.DefaultButton = ContentDialogButton.Primary;
        dialog.XamlRoot = root;
        if (await AppDialogs.ShowQueuedAsync(dialog) != ContentDialogResult.Primary) return null;

        // A picture that cannot be read is left out rather than failing the whole job.
        var parsed = new List<(string Origin, byte[] Bytes)>();
        foreach (var file in pictures)
        {
            // Files are read in picker order, so the page order follows the selection. A failed
            // read is logged, and that file is dropped.
            try { parsed.Add((file.Name, await File.ReadAllBytesAsync(file.Path))); }
            catch (Exception ex) { Log.Warn($"{file.Name} could not be read: {ex.Message}"); }
        }

        // Fit index 0 ("The size of the picture") and any unlisted index fall through to
        // AutoScreen. Dpi index 3 marks screenshots at 96.
        var options = new ImportOptions
        {
            Fit = fit.SelectedIndex switch { 1 => PageFit.Letter, 2 => PageFit.A4, 3 => PageFit.FirstPicture, _ => PageFit.AutoScreen },
            Dpi = dpi.SelectedIndex switch { 0 => 150, 2 => 600, 3 => 96, _ => 300 },
        };

        // The suggested name comes from the first chosen file, even when that file was one that
        // could not be read.
        return await BuildAsync(root, parsed, options, Path.GetFileNameWithoutExtension(pictures[0].Name),
            recognise.IsChecked ?? false);
    }

    /// <summary>
    /// Shared ending for both entry points. It returns null on an empty list, a cancelled save
    /// dialog, or any failure while building or writing.
    /// </summary>
    private static async Task<ScanResult?> BuildAsync(XamlRoot root,
        List<(string Origin, byte[] Bytes)> pictures, ImportOptions options, string suggestedName, bool recognise)
    {
        // Returns before the save dialog when nothing is left to place, for instance when every
        // chosen file failed to read.
        if (pictures.Count == 0) return null;

        var picker = new FileSavePicker { SuggestedFileName = suggestedName };
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow!));
        picker.FileTypeChoices.Add("PDF document", new List<string> { ".pdf" });
        var file = await picker.PickSaveFileAsync();
        // A null file means the save dialog was cancelled.
        if (file is null) return null;

        try
        {
            // Decoding and compressing dozens of pictures is real work — run it off the
            // screen's thread.
            var skipped = new List<string>();
            // The lambda reassigns skipped through the out parameter, and the captured variable is
            // read only after this await completes.
            await Task.Run(() =>
            {
                var pdf = PdfFromImages.Build(pictures, options, out skipped);
                PdfWriter.Save(pdf, file.Path);
            });

            // Pictures that were read as bytes but rejected while the PDF was built are named to
            // the user here.
            if (skipped.Count > 0)
                await Say(root, "Some pictures were left out",
                    string.Join(", ", skipped) + " could not be read as pictures.");

            // The page count is the pictures given minus those skipped. For example, five given
            // with one skipped gives 4.
            return new ScanResult(file.Path, pictures.Count - skipped.Count, recognise);
        }
        catch (Exception ex)
        {
            // Decoding, building and saving failures all end here. The full exception is logged
            // and only its message is shown.
            Log.Error("Building a PDF from pictures failed: " + ex);
            await Say(root, "Cannot create the PDF", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Shows a plain message with an OK button through the shared dialog queue, and completes once
    /// it is dismissed.
    /// </summary>
    private static async Task Say(XamlRoot root, string title, string message)
    {
        var dialog = new ContentDialog { Title = title, Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap }, CloseButtonText = "OK" };
        dialog.XamlRoot = root;
        await AppDialogs.ShowQueuedAsync(dialog);
    }

    /// <summary>
    /// Small grey text, at 0x66 on each channel, under the options in the scan and picture dialogs.
    /// </summary>
    private static TextBlock Hint(string text) => new()
    {
        Text = text,
        FontSize = 12,
        Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 0x66, 0x66, 0x66)),
        TextWrapping = TextWrapping.Wrap,
    };

    private static StackPanel Stack(params UIElement[] children)
    {
        // MinWidth keeps the dialog from collapsing to the width of its narrowest control.
        var panel = new StackPanel { Spacing = 10, MinWidth = 460 };
        foreach (var c in children) panel.Children.Add(c);
        return panel;
    }

    private static Grid Row(params FrameworkElement[] children)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        // Each child gets an equal star-sized column, so two children split the row in half with 8
        // pixels between them.
        for (var i = 0; i < children.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(children[i], i);
            grid.Children.Add(children[i]);
        }
        return grid;
    }
}
