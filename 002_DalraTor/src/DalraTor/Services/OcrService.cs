using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using Garrobex.Pdf;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Editing;
using Garrobex.Pdf.Graphics;
using Garrobex.Pdf.Rendering;
using OcrWord = Garrobex.Pdf.Editing.OcrWord;
using Buffer = System.Buffer;

namespace DalraTor.Services;

/// <summary>OCR through Windows.Media.Ocr, the engine that ships with the OS and handles every
/// language pack installed on the machine. A page rendered at up to 300 dpi is the input here.</summary>
public static class OcrService
{
    public static bool IsAvailable
    {
        // Any failure while querying the engine counts as unavailable.
        get { try { return OcrEngine.AvailableRecognizerLanguages.Count > 0; } catch { return false; } }
    }

    public static string LanguagesDescription
    {
        get { try { return string.Join(", ", OcrEngine.AvailableRecognizerLanguages.Select(l => l.DisplayName)); } catch { return ""; } }
    }

    /// <summary>The render scale for OCR: 300 dpi, or less where the engine's size limit demands it.
    /// The engine's ceiling belongs to the larger DIMENSION, not to width plus height.</summary>
    public static double ScaleFor(PdfPage page)
    {
        // 300 dpi over 72 points per inch is about 4.17 pixels per point.
        const double want = 300.0 / 72;
        var (w, h) = page.DisplaySize;                  // the size the page shows AFTER its rotation
        const double headroom = 16;                     // headroom against rounding the render up one pixel past the limit
        // A 792-point-tall page needs 3300 pixels at 300 dpi; the scale drops below 300 dpi only
        // when MaxImageDimension minus 16 is below that. Math.Max keeps the numerator at least 1.
        double limit = Math.Max(1, OcrEngine.MaxImageDimension - headroom) / Math.Max(w, h);
        return Math.Min(want, limit);
    }

    /// <summary>Recognise the text on <paramref name="bitmap"/>, a render of <paramref name="page"/>
    /// at <paramref name="scale"/>, and return one <see cref="OcrWord"/> per recognised word in
    /// page space. A null language means the user's profile languages; if no engine can be
    /// created, English (US) is tried.</summary>
    public static async Task<List<OcrWord>> RecognizeAsync(PdfPage page, Bitmap bitmap, double scale, Language? language = null)
    {
        var engine = language is not null ? OcrEngine.TryCreateFromLanguage(language) : OcrEngine.TryCreateFromUserProfileLanguages();
        // This fallback also applies when a language was passed explicitly but has no engine.
        engine ??= OcrEngine.TryCreateFromLanguage(new Language("en-US"));
        if (engine is null) throw new InvalidOperationException("No OCR language is installed. Add a language pack in Windows Settings > Time & language > Language.");

        // 4 bytes per pixel to match Bgra8. BlockCopy counts in bytes, so bitmap.Pixels must hold
        // at least width × height × 4 bytes.
        var pixels = new byte[bitmap.Width * bitmap.Height * 4];
        Buffer.BlockCopy(bitmap.Pixels, 0, pixels, 0, pixels.Length);
        using var sb = SoftwareBitmap.CreateCopyFromBuffer(pixels.AsBuffer(), Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                                                           bitmap.Width, bitmap.Height, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
        var result = await engine.RecognizeAsync(sb);

        // engine coordinates → bitmap pixels → page points
        int w, h;
        // The inverse of the render matrix maps bitmap pixels back to page points, so scale must
        // be the one the bitmap was rendered at.
        var toPage = PageRenderer.BaseMatrix(page, scale, out w, out h).Invert();

        var words = new List<OcrWord>();
        foreach (var line in result.Lines)
            foreach (var word in line.Words)
            {
                var r = word.BoundingRect;
                var (px, py) = toPage.Transform(r.X, r.Y);
                var (px2, py2) = toPage.Transform(r.X + r.Width, r.Y + r.Height);
                // After rotation or a y-axis flip the two corners can come out in any order, so
                // the rectangle is normalised.
                var rect = PdfRectangle.Normalised(px, py, px2, py2);
                // Words that are only whitespace are dropped.
                if (word.Text.Trim().Length > 0) words.Add(new OcrWord(word.Text, rect));
            }
        return words;
    }
}
