/*
 * Prints a PDF document through the Windows print dialog for the app's main window. PrintAsync
 * attaches pagination, preview and page-adding handlers to a PrintDocument, registers a handler
 * that removes itself once the print task completes, and then shows the print UI. MakePage builds
 * each page as a white Grid holding the rendered page bitmap, fitted inside the printer's
 * imageable area. Previews render at 72 dpi and printed pages at 200 dpi, and both share one
 * bitmap cache keyed by page and dpi. The static _busy flag drops any call made while an earlier
 * one is still awaiting the print UI.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Printing;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Rendering;
using Windows.Foundation;
using Windows.Graphics.Printing;

namespace DalraTor.Services;

public static class Printing
{
    static PrintDocument? _printDoc;
    static IPrintDocumentSource? _source;
    static PrintManager? _manager;
    static bool _busy;

    public static async Task PrintAsync(UIElement owner, PdfDocument? doc, string title)
    {
        if (doc is null || _busy || App.MainWindow is null) return;
        _busy = true;
        try
        {
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow);
            _manager = PrintManagerInterop.GetForWindow(hwnd);
            var ctx = new RenderContext(doc, new RenderOptions { TimeBudgetMs = 20000 });
            var cache = new Dictionary<(int page, int dpi), WriteableBitmap>();
            _printDoc = new PrintDocument();
            _source = _printDoc.DocumentSource;
            // These are fallback sizes used until Paginate reports the printer's page. The event
            // lambdas capture these locals, so Paginate's updates reach every later MakePage call.
            double pageW = 816, pageH = 1056;
            Rect imageable = new(0, 0, pageW, pageH);

            _printDoc.Paginate += (s, e) =>
            {
                // Only the first page description is read, so every page is laid out at one size.
                var desc = e.PrintTaskOptions.GetPageDescription(0);
                pageW = desc.PageSize.Width;
                pageH = desc.PageSize.Height;
                imageable = desc.ImageableRect;
                _printDoc!.SetPreviewPageCount(doc.PageCount, PreviewPageCountType.Final);
            };
            _printDoc.GetPreviewPage += (s, e) =>
                _printDoc!.SetPreviewPage(e.PageNumber, MakePage(doc, ctx, e.PageNumber - 1,
                    pageW, pageH, imageable, 72, cache));
            _printDoc.AddPages += (s, e) =>
            {
                for (int i = 0; i < doc.PageCount; i++)
                    _printDoc!.AddPage(MakePage(doc, ctx, i, pageW, pageH, imageable, 200, cache));
                _printDoc.AddPagesComplete();
            };
            // The handler is declared as null first so that its own lambda can unsubscribe it when
            // the task completes.
            TypedEventHandler<PrintManager, PrintTaskRequestedEventArgs>? handler = null;
            handler = (s, e) =>
            {
                var task = e.Request.CreatePrintTask(
                    Path.GetFileNameWithoutExtension(title),
                    args => args.SetSource(_source!));
                task.Completed += (t, a) => _manager.PrintTaskRequested -= handler!;
            };
            _manager.PrintTaskRequested += handler;
            try
            {
                // If showing the UI throws, the catch logs the error and unsubscribes the handler
                // from the shared PrintManager.
                await PrintManagerInterop.ShowPrintUIForWindowAsync(hwnd);
            }
            catch (Exception ex) { Log.Warn("Print UI failed: " + ex.Message); _manager.PrintTaskRequested -= handler; }
        }
        finally { _busy = false; }
    }

    static UIElement MakePage(PdfDocument doc, RenderContext ctx, int index,
        double pageW, double pageH, Rect imageable, int dpi,
        Dictionary<(int, int), WriteableBitmap> cache)
    {
        var page = new Grid { Width = pageW, Height = pageH, Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White) };
        // An out-of-range index yields a blank white page.
        if (index < 0 || index >= doc.PageCount) return page;
        var p = doc.Pages[index];
        var (pdfW, pdfH) = p.DisplaySize;
        double availW = imageable.Width > 0 ? imageable.Width : pageW;
        double availH = imageable.Height > 0 ? imageable.Height : pageH;
        // Point sizes are converted to DIPs (96/72) and fitted by the tighter axis. For example, a
        // 612×792 pt page is 816×1056 DIPs; with a 768×1008 imageable area the scale is min(0.941,
        // 0.955) = 0.941, giving 768×994.
        double scale = Math.Min(availW / (pdfW * 96.0 / 72.0), availH / (pdfH * 96.0 / 72.0));
        double width = pdfW * 96.0 / 72.0 * scale, height = pdfH * 96.0 / 72.0 * scale;
        if (!cache.TryGetValue((index, dpi), out var bmp))
        {
            // Renders at dpi/72 pixels per point times the fit scale, and the Image then stretches
            // the bitmap to width×height.
            var bm = Garrobex.Pdf.Rendering.PageRenderer.Render(p, dpi / 72.0 * scale, ctx);
            bmp = new WriteableBitmap(bm.Width, bm.Height);
            using (var stream = bmp.PixelBuffer.AsStream())
                stream.Write(System.Runtime.InteropServices.MemoryMarshal.AsBytes(bm.Pixels.AsSpan()));
            bmp.Invalidate();
            // Once the cache holds more than 40 bitmaps, it is emptied before the new bitmap is
            // added.
            if (cache.Count > 40) cache.Clear();
            cache[(index, dpi)] = bmp;
        }
        // The margin offsets the image by the imageable origin plus half of the leftover space,
        // which centres it.
        var image = new Image
        {
            Source = bmp,
            Width = width,
            Height = height,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(imageable.X + (availW - width) / 2, imageable.Y + (availH - height) / 2, 0, 0)
        };
        page.Children.Add(image);
        return page;
    }
}
