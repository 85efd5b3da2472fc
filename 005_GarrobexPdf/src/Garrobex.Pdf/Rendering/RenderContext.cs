using Garrobex.Pdf.Document;
using Garrobex.Pdf.Fonts;
using Garrobex.Pdf.Images;
using Garrobex.Pdf.Graphics;
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Rendering;

/// <summary>
/// Each cache has its own lock, and every lookup and insertion takes it.
/// </summary>
public sealed class RenderContext
{
    private readonly Dictionary<PdfDictionary, PdfFont> _fonts = new(ReferenceEqualityComparer.Instance);
    // Decoded images keyed by stream reference. When the total decoded size would exceed the limit,
    // the whole cache is cleared and images are decoded again on demand.
    private readonly Dictionary<PdfStream, DecodedImage?> _images = new(ReferenceEqualityComparer.Instance);
    private long _imageBytes;
    private const long MaxImageCacheBytes = 256L * 1024 * 1024;
    private readonly Dictionary<GlyphKey, CoverageMask> _glyphs = new();
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();

    public RenderContext(PdfDocument document, RenderOptions? options = null)
    {
        Document = document;
        Options = options ?? new RenderOptions();
        OptionalContent = new OptionalContent(document);
    }

    /// <summary>Visibility of optional content in the document.</summary>
    public OptionalContent OptionalContent { get; }

    public PdfDocument Document { get; }
    public PdfDiagnostics Diagnostics => Document.Diagnostics;
    public RenderOptions Options { get; }
    /// <summary>Clears the font and glyph caches so that fonts are loaded again after the document has been changed.</summary>
    public void InvalidateFonts()
    {
        lock (_fonts) _fonts.Clear();
        lock (_glyphs) _glyphs.Clear();
    }
    public PdfFont GetFont(PdfDictionary dict)
    {
        lock (_fonts)
        {
            // Loading runs inside the lock, so each font dictionary is loaded once per context.
            // Other font requests wait meanwhile.
            if (!_fonts.TryGetValue(dict, out var f))
            {
                f = PdfFont.Load(dict, Document, Diagnostics);
                _fonts[dict] = f;
            }
            return f;
        }
    }

    public DecodedImage? GetImage(PdfStream stream, PdfDictionary? resources)
    {
        lock (_images)
            if (_images.TryGetValue(stream, out var hit)) return hit;
        // Decode outside the lock (it can decompress the whole image). Duplicate concurrent decodes
        // of one stream are harmless and rare.
        var img = ImageDecoder.Decode(stream, resources, Document, Diagnostics);
        lock (_images)
        {
            // Cost counts 4 bytes per pixel, so 4000 x 3000 costs 48,000,000 bytes. A failed
            // decode is cached as null with no cost and is not retried.
            long cost = img is null ? 0 : (long)img.Width * img.Height * 4;
            // The cache is cleared before the insert, so an image larger than the limit is still
            // cached on its own.
            if (_imageBytes + cost > MaxImageCacheBytes) { _images.Clear(); _imageBytes = 0; }
            _images[stream] = img;
            _imageBytes += cost;
        }
        return img;
    }

    public CoverageMask GetGlyphMask(GlyphKey key, Func<CoverageMask> create)
    {
        lock (_glyphs)
            if (_glyphs.TryGetValue(key, out var hit)) return hit;
        var mask = create();
        lock (_glyphs)
        {
            // Past 20,000 entries the whole glyph cache is dropped rather than trimmed.
            if (_glyphs.Count > 20000) _glyphs.Clear();
            _glyphs[key] = mask;
        }
        return mask;
    }

    public readonly record struct GlyphKey(PdfFont Font, int Glyph, int A, int B, int C, int D, int FracX, int FracY);

    public void StartClock() => _clock.Restart();
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a budget of 0 disables only the time check and
    /// cancellation still applies. The clock runs from construction unless StartClock restarts it.
    /// </summary>
    public bool OutOfTime => Options.TimeBudgetMs > 0 && _clock.ElapsedMilliseconds > Options.TimeBudgetMs
        || Options.Cancellation.IsCancellationRequested;
}
