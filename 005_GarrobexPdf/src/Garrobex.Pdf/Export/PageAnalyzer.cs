/*
 * Turns PDF pages into an export model of styled paragraphs, tables and images. Analyze first
 * extracts text for every requested page so that one median glyph size can serve as the body size
 * for the whole document. It then builds each page from table and paragraph blocks taken from that
 * text, adds images caught by a render pass that paints nothing, and sorts all blocks top to
 * bottom, then left to right. Heading levels come from comparing a block's font size with that
 * median, and bold or italic from font flags and base font names.
 */
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Editing;
using Garrobex.Pdf.Graphics;
using Garrobex.Pdf.Images;
using Garrobex.Pdf.Rendering;
using Garrobex.Pdf.Text;

namespace Garrobex.Pdf.Export;

/// <summary>
/// Структурный анализ страниц для экспорта: превращает страницу в абзацы (со
/// стилем и размером шрифта), таблицы и картинки в обычных единицах.
/// </summary>
public static class PageAnalyzer
{
    /// <summary>
    /// Bit masks tested against PdfFont.Flags by IsItalic and IsBold.
    /// </summary>
    private const int ItalicFlag = 1 << 6;
    private const int ForceBoldFlag = 1 << 18;

    public sealed class Options
    {
        /// <summary>Страницы (0-индексированные). Null — все.</summary>
        public IReadOnlyList<int>? Pages { get; init; }
        public bool IncludeImages { get; init; } = true;
        public bool DetectTables { get; init; } = true;
    }

    public static ExportDocument Analyze(PdfDocument doc, Options? options = null)
    {
        options ??= new Options();
        // A null Pages means every page in document order; a supplied list is used as given, so a
        // repeated index yields a repeated export page.
        var pages = options.Pages ?? Enumerable.Range(0, doc.Pages.Count).ToList();

        // 1) текст всех страниц (нужен для типичного размера шрифта документа)
        var texts = new Dictionary<int, PageText>();
        foreach (var p in pages)
        {
            if (p < 0 || p >= doc.Pages.Count) continue;
            // If extraction throws, the page is left out of texts: it adds nothing to the median
            // and later gets images only.
            try { texts[p] = TextExtractor.Extract(doc.Pages[p]); } catch { }
        }

        // Computed once before the page loop so that every page measures headings against the same
        // body size.
        double bodySize = MedianSize(texts.Values);
        var exportPages = new List<ExportPage>();

        foreach (var p in pages)
        {
            if (p < 0 || p >= doc.Pages.Count) continue;
            var page = doc.Pages[p];
            var box = page.CropBox;
            texts.TryGetValue(p, out var text);

            var blocks = new List<ExportBlock>();
            if (text is not null) blocks.AddRange(TextBlocks(text, bodySize, box, options.DetectTables));
            if (options.IncludeImages) blocks.AddRange(Pictures(page));

            // Top is rounded to 0.1 so blocks whose tops differ only by float noise share a row
            // and are then ordered by Left; descending puts higher PDF y, the top of the page,
            // first.
            blocks = blocks.OrderByDescending(b => Math.Round(b.Box.Top, 1)).ThenBy(b => b.Box.Left).ToList();
            exportPages.Add(new ExportPage { Width = box.Width, Height = box.Height, Blocks = blocks });
        }
        // Title is null when the document has no Info dictionary.
        return new ExportDocument { Pages = exportPages, Title = doc.Info?.GetText((Objects.PdfName)"Title") };
    }

    /// <summary>Блок считается покрытым таблицей, если его центр внутри её
    /// рамки (с допуском) — иначе табличный текст дублирует таблица (поля)
    /// или текст-блок (строки ссылок).</summary>
    private static bool Covers(PdfRectangle table, PdfRectangle block)
    {
        // Only the block's centre is tested; with a table spanning x 100..300, a block centred at
        // x 301.5 is covered and one at x 303 is not.
        var cx = (block.Left + block.Right) / 2;
        var cy = (block.Bottom + block.Top) / 2;
        const double padding = 2;
        return cx >= table.Left - padding && cx <= table.Right + padding
            && cy >= table.Bottom - padding && cy <= table.Top + padding;
    }

    private static IEnumerable<ExportBlock> TextBlocks(PageText text, double bodySize, PdfRectangle page,
        bool detectTables)
    {
        // Blank and glyph-less lines are dropped before table detection and before the leftmost
        // edge is measured.
        var lines = text.Lines.Where(l => l.Glyphs.Count > 0 && l.Text.Trim().Length > 0).ToList();
        var tables = detectTables ? TableFinder.Find(lines) : new List<ExportTable>();
        var result = new List<ExportBlock>(tables);

        // Indents are measured from the leftmost non-blank line rather than the crop box, so text
        // flush with that line gets indent 0; with no lines the page's left edge is used.
        double leftMost = lines.Count > 0 ? lines.Min(l => l.Box.Left) : page.Left;

        foreach (var block in TextBlockDetector.Detect(text))
        {
            if (block.IsInvisible) continue;
            // Text inside a table is skipped here, since the table block already carries it.
            if (tables.Any(t => Covers(t.Box, block.Box))) continue;   // текст ячейки

            foreach (var para in Paragraphs(block, bodySize, leftMost))
                result.Add(para);
        }
        return result;
    }

    private static IEnumerable<ExportParagraph> Paragraphs(TextBlock block, double bodySize, double pageLeft)
    {
        var content = block.ParagraphText;
        int start = 0;
        // Looping to Length inclusive flushes a final segment with no trailing newline: "ab\ncd"
        // gives ranges [0,2) and [3,5), and empty ranges between consecutive newlines are skipped.
        for (int i = 0; i <= content.Length; i++)
        {
            if (i < content.Length && content[i] != '\n') continue;
            int end = (i < content.Length) ? i : content.Length;   // до перевода строки
            if (end > start)
            {
                var runs = Runs(content, block.TextStyles, start, end, block);
                if (runs.Count > 0)
                {
                    // Each paragraph of a block copies the block's box, alignment and indent; only
                    // the all-bold heading test depends on this paragraph's own runs.
                    var paragraph = new ExportParagraph
                    {
                        Box = block.Box,
                        Runs = runs,
                        Alignment = block.Alignment switch
                        {
                            TextAlignment.Center => ExportAlignment.Center,
                            TextAlignment.Right => ExportAlignment.Right,
                            TextAlignment.Justify => ExportAlignment.Justify,
                            _ => ExportAlignment.Left
                        },
                        HeadingLevel = Heading(block.FontSize, bodySize, runs),
                        Indent = Math.Max(0, block.Left - pageLeft)
                    };
                    yield return paragraph;
                }
            }
            start = i + 1;
        }
    }

    /// <summary>Разбиение абзаца на фрагменты по смене стиля символа.</summary>
    private static List<ExportRun> Runs(string text, IReadOnlyList<CharStyle> styles, int from, int to,
        TextBlock block)
    {
        // Builds runs by collecting characters until the style changes.
        var runs = new List<ExportRun>();
        var buffer = new System.Text.StringBuilder();
        CharStyle? current = null;

        void Flush()
        {
            if (buffer.Length == 0) return;
            // A run whose characters had no style entry falls back to the block's default style.
            var style = current ?? block.DefaultStyle;
            runs.Add(new ExportRun
            {
                Text = buffer.ToString(),
                Font = FamilyName(style.Font),
                Size = Math.Round(style.Size, 1),
                Bold = IsBold(style.Font),
                Italic = IsItalic(style.Font),
                Argb = style.Argb
            });
            buffer.Clear();
        }

        for (int i = from; i < to && i < text.Length; i++)
        {
            // styles is indexed like the text; characters past its end or with a null entry
            // inherit the previous style.
            var s = i < styles.Count ? styles[i] : null;
            // A run is split only when both styles are known and SameAs reports a difference.
            if (s is not null && current is not null && !s.SameAs(current)) Flush();
            if (s is not null) current = s;
            buffer.Append(text[i]);
        }
        Flush();
        return runs.Where(r => r.Text.Length > 0).ToList();
    }

    /// <summary>Уровень заголовка по отношению размера шрифта к типичному.</summary>
    private static int Heading(double size, double bodySize, List<ExportRun> runs)
    {
        // Non-positive sizes give 0, meaning body text.
        if (bodySize <= 0 || size <= 0) return 0;
        double ratio = size / bodySize;
        // With body 10: size 18 gives ratio 1.8 and level 1, size 14 gives 1.4 and level 2, and
        // size 12 gives 1.2, which is level 3 only if every run is bold and 0 otherwise.
        if (ratio >= 1.7) return 1;
        if (ratio >= 1.35) return 2;
        if (ratio >= 1.12 && runs.All(r => r.Bold)) return 3;
        return 0;
    }

    private static double MedianSize(IEnumerable<PageText> pages)
    {
        var sizes = new List<double>();
        foreach (var p in pages)
            foreach (var g in p.Glyphs)
                if (g.Text.Trim().Length > 0) sizes.Add(Math.Round(g.FontSize, 1));
        // 11 is used when no page has a visible glyph.
        if (sizes.Count == 0) return 11;
        sizes.Sort();
        // For an even count the upper middle is taken: [9, 10, 11, 12] gives 11.
        return sizes[sizes.Count / 2];
    }

    /// <summary>
    /// Короткое имя семейства из базового имени шрифта — «Arial-BoldMT» →
    /// «Arial», «AAAAAA+TimesNewRomanPS-ItalicMT» → «TimesNewRoman».
    /// </summary>
    public static string FamilyName(Fonts.PdfFont font)
    {
        string name = font.BaseFont;
        // Strips a six-character subset tag followed by '+'.
        if (name.Length > 7 && name[6] == '+') name = name[7..];   // вшитый набор AAAAAA+
        int cut = name.IndexOfAny(['-', ',']);
        // The test cut > 0 keeps a name that begins with '-' or ',' whole.
        if (cut > 0) name = name[..cut];
        // Each suffix is removed at most once, in this order, and only when at least three
        // characters remain: "TimesNewRomanPS" becomes "TimesNewRoman" and "ArialMT" becomes
        // "Arial".
        foreach (var suffix in new[] { "MT", "PS", "Std", "Pro" })
            if (name.Length > suffix.Length + 2 && name.EndsWith(suffix, StringComparison.Ordinal))
                name = name[..^suffix.Length];
        name = name.Trim();
        return name.Length > 0 ? name : "Times New Roman";
    }

    /// <summary>
    /// Bold if the flag is set or the base name contains Bold, Black or Heavy in any letter case.
    /// </summary>
    public static bool IsBold(Fonts.PdfFont font) =>
        (font.Flags & ForceBoldFlag) != 0
        || font.BaseFont.Contains("Bold", StringComparison.OrdinalIgnoreCase)
        || font.BaseFont.Contains("Black", StringComparison.OrdinalIgnoreCase)
        || font.BaseFont.Contains("Heavy", StringComparison.OrdinalIgnoreCase);

    public static bool IsItalic(Fonts.PdfFont font) =>
        (font.Flags & ItalicFlag) != 0
        || font.BaseFont.Contains("Italic", StringComparison.OrdinalIgnoreCase)
        || font.BaseFont.Contains("Oblique", StringComparison.OrdinalIgnoreCase);

    /// <summary>Изображения страницы, собранные проходом рендерера без рисования.</summary>
    private static IEnumerable<ExportImage> Pictures(PdfPage page)
    {
        var collector = new ImageCollector();
        try
        {
            // Annotations are turned off so that only the page content stream is walked.
            var ctx = new RenderContext(page.Document, new RenderOptions { DrawAnnotations = false });
            // A 1x1 bitmap gives the renderer a canvas it never paints on; images reach the
            // collector through ImageSink instead.
            var renderer = new ContentRenderer(ctx, new Canvas(new Bitmap(1, 1)))
            {
                ImageSink = collector,
                PaintingDisabled = true
            };
            renderer.RenderPageContent(page.GetContentBytes(), page.Resources, Matrix.Identity);
        }
        catch { }
        return collector.Images;
    }

    private sealed class ImageCollector : IImageSink
    {
        public readonly List<ExportImage> Images = new();

        public void OnImage(Bitmap bitmap, in Matrix ctm, bool isStencil, uint stencilArgb)
        {
            // единичный квадрат изображения через CTM в пространство страницы
            var corners = new[] { ctm.Transform(0, 0), ctm.Transform(1, 0), ctm.Transform(1, 1), ctm.Transform(0, 1) };
            // The axis-aligned bounding box of the transformed unit square gives a rotated or
            // skewed image the rectangle that encloses it.
            double minX = corners.Min(c => c.x), minY = corners.Min(c => c.y);
            double maxX = corners.Max(c => c.x), maxY = corners.Max(c => c.y);
            var box = new PdfRectangle(minX, minY, maxX, maxY);
            // Images under 6 units on either side are ignored, and at most 200 are kept per page.
            if (box.Width < 6 || box.Height < 6 || Images.Count >= 200) return;
            // An image whose PNG encoding throws is dropped without stopping the pass.
            try { Images.Add(new ExportImage { Box = box, Png = bitmap.ToPng() }); }
            catch { }
        }
    }
}
