/*
 * Converts a laid-out XFA form into ordinary PDF pages and AcroForm fields. Build replaces the
 * page tree's Kids with one new page per layout page. For each page a PageWriter collects
 * content-stream operators and adds fonts and images to that page's resources while Emit walks the
 * layout items recursively. Static parts are drawn straight into the content, while each
 * interactive field is queued with its rectangle already in PDF coordinates. Only after all pages
 * are in the tree does CreateFields turn the queue into AcroForm fields, and the shared embedded
 * fonts are flushed last. Layout y grows downward from the page top, so every write flips it
 * against the page height.
 */
using System.Text;

using Garrobex.Pdf.Document;
using Garrobex.Pdf.Fonts;
using Garrobex.Pdf.Forms;
using Garrobex.Pdf.Objects;

using System.IO;
using System.IO.Compression;
using Garrobex.Pdf.Images;
using Garrobex.Pdf.Xfa.Runtime;

namespace Garrobex.Pdf.Xfa;

/// <summary>
/// Turns a laid-out XFA template into PDF objects the rest of the engine already
/// knows: one Page per laid-out page whose content stream draws the static parts
/// (rules, borders, text, images, barcodes) itself, plus a widget annotation and field
/// dictionary for every interactive field, so the form stays fillable.
///
/// An exclGroup becomes one radio field, a checkButton a check box, a choiceList
/// either a combo (Ff combo bit) or a list box, a button a push button, a signature
/// a signature field, anything else a text field.
/// </summary>
internal sealed class XfaPdfBuilder
{
    private readonly PdfDocument _doc;
    private readonly XfaTemplate _template;
    private readonly XfaLayoutResult _layout;
    private readonly XfaFonts _fonts;
    /// <summary>
    /// One EmbeddedFont per face, shared by all pages; each is flushed once at the end of Build,
    /// after every page and field has been written.
    /// </summary>
    private readonly Dictionary<XfaFontFace, EmbeddedFont> _embedded = new();
    /// <summary>
    /// Fields found while drawing; they become AcroForm fields only in CreateFields, after the new
    /// page tree is complete.
    /// </summary>
    private readonly List<PendingField> _pending = new();
    /// <summary>
    /// How many times each sanitised base name has been handed out, so UniqueName can add a numeric
    /// suffix to repeats.
    /// </summary>
    private readonly Dictionary<string, int> _names = new(StringComparer.Ordinal);
    /// <summary>
    /// Parent radio field of each exclGroup, so later options of the same group attach to it
    /// instead of creating another field.
    /// </summary>
    private readonly Dictionary<XfaExclGroup, FormField> _radios = new();
    /// <summary>
    /// Keyed by array identity, not content: the same array drawn twice shares one XObject, but two
    /// equal copies give two.
    /// </summary>
    private readonly Dictionary<byte[], PdfReference> _images = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Pixel size of each stored image, needed to scale the picture when a later draw hits the
    /// cache.
    /// </summary>
    private readonly Dictionary<PdfReference, (int W, int H)> _imageSizes = new();

    /// <summary>
    /// Links each field or widget dictionary created here to the XFA field it came from, compared
    /// by reference.
    /// </summary>
    public Dictionary<PdfDictionary, object> WidgetMap { get; } = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Picture byte arrays already reported as unsupported; the setter lets a caller pass one set
    /// to several builders so each picture is reported only once.
    /// </summary>
    public HashSet<byte[]> WarnedPictures { get; set; } = new(ReferenceEqualityComparer.Instance);

    public XfaPdfBuilder(PdfDocument doc, XfaTemplate template, XfaLayoutResult layout, XfaFonts fonts)
    {
        _doc = doc; _template = template; _layout = layout; _fonts = fonts;
    }

    /// <summary>
    /// Resolves a node that text refers to by id. A node whose name or script is about
    /// the page count or the current page yields that number, read off the finished
    /// layout; any other field or draw yields its plain value.
    /// </summary>
    private string? ResolveEmbed(string id, int pageIndex)
    {
        // An unknown id yields null.
        if (!_template.ById.TryGetValue(id, out var n))
            return null;
        string what = n.Name ?? "";
        // Joins the text of every script element anywhere below the node, so a script in a nested
        // child also counts.
        string body = string.Concat(n.Element.Descendants().Where(e => e.Name.LocalName == "script").Select(e => e.Value));
        // The name test ignores case, the script test does not, and page count is tested first.
        // For example, a node named "CurrentPageCount" contains "PageCount" and yields the total,
        // not the current page.
        if (what.Contains("PageCount", StringComparison.OrdinalIgnoreCase) ||
            body.Contains("pageCount", StringComparison.Ordinal))
            return _layout.Pages.Count.ToString();
        if (what.Contains("CurrentPage", StringComparison.OrdinalIgnoreCase) ||
            what.Contains("PageNumber", StringComparison.OrdinalIgnoreCase) ||
            body.Contains("layout.page(", StringComparison.Ordinal) ||
            body.Contains("xfa.layout.page", StringComparison.Ordinal))
            return (pageIndex + 1).ToString();
        return n switch
        {
            XfaField f => f.Value?.Text?.PlainText,
            XfaDraw d => d.Value?.Text?.PlainText,
            _ => null,
        };
    }

    public void Build()
    {
        var catalog = _doc.Catalog;
        // Throws before anything is changed when the catalog has no Pages entry.
        var pages = catalog.GetDictionary((PdfName)"Pages") ?? throw new PdfException("The document has no page tree.");
        // Pages may be a direct object; new pages need an indirect reference for their Parent
        // entry.
        PdfReference pagesRef = catalog.GetReference((PdfName)"Pages") ?? _doc.EnsureIndirect(pages);

        // AcroForm: reuse the existing dictionary, clear what the conversion makes
        // wrong. NeedAppearances in particular would tell a viewer to ignore the
        // appearance streams this code just wrote for every field.
        var acro = catalog.GetDictionary((PdfName)"AcroForm");
        if (acro is null)
        {
            acro = new PdfDictionary(_doc);
            catalog.Set((PdfName)"AcroForm", _doc.AddObject(acro));
        }

        acro.Remove(PdfName.Get("NeedAppearances"));
        // Old fields are dropped by giving Fields an empty array, which CreateFields then fills
        // with the converted fields.
        acro.Set((PdfName)"Fields", new PdfArray(_doc));
        // When MarkDirty returns false the catalog is marked dirty instead, so the change is still
        // written.
        if (!_doc.MarkDirty(acro))
            _doc.MarkCatalogDirty();

        // A fresh Kids array, so the previous page dictionaries are no longer reachable from the
        // tree.
        var kids = new PdfArray(_doc);
        for (int p = 0; p < _layout.Pages.Count; p++)
        {
            var lp = _layout.Pages[p];
            var page = new PdfDictionary(_doc);
            page.Set(PdfName.Type, "Page");
            page.Set((PdfName)"Parent", pagesRef);
            // The page height set here is the one every y coordinate below is flipped against.
            page.Set((PdfName)"MediaBox", new PdfArray(new double[] { 0, 0, lp.Width, lp.Height }));

            var resources = new PdfDictionary(_doc);
            var fontRes = new PdfDictionary(_doc);
            var xobjRes = new PdfDictionary(_doc);
            resources.Set((PdfName)"Font", fontRes);
            resources.Set((PdfName)"XObject", xobjRes);
            resources.Set((PdfName)"ProcSet", new PdfArray(_doc)
            {
                PdfName.Get("PDF"), PdfName.Get("Text"), PdfName.Get("ImageC"),
            });
            page.Set(PdfName.Resources, resources);

            // One writer per page, so resource names such as XF1 and XI1 start again on each page.
            var draw = new PageWriter(this, fontRes, xobjRes, lp.Height, p);
            foreach (var item in lp.Items)
                Emit(item, draw);

            // Latin1 turns each char into exactly one byte for the stream.
            var content = new PdfStream(Encoding.Latin1.GetBytes(draw.Content.ToString()), _doc);
            page.Set(PdfName.Contents, _doc.AddObject(content));
            kids.Add(_doc.AddObject(page));
        }

        pages.Set((PdfName)"Kids", kids);
        // The tree is flat, so Count is the number of kids.
        pages.Set((PdfName)"Count", kids.Count);

        // The inheritable frame of the old tree comes off once every page carries its
        // own.
        pages.Remove(PdfName.Get("Resources"));
        pages.Remove(PdfName.Get("MediaBox"));
        if (!_doc.MarkDirty(pages))
            _doc.MarkCatalogDirty();
        // The page list changes here, before CreateFields places fields by page index.
        _doc.InvalidatePages();
        CreateFields();
        foreach (var f in _embedded.Values)
            f.Flush();
        _doc.RequiresFullRewrite = true;
        _doc.MarkCatalogDirty();
    }

    // ---------------------------------------------------------------------
    // fonts
    // ---------------------------------------------------------------------

    private EmbeddedFont Embedded(XfaFontFace face)
    {
        if (_embedded.TryGetValue(face, out var f))
            return f;
        // A face that cannot be embedded throws, which stops the whole Build.
        f = EmbeddedFont.Create(_doc, face.Entry)
            ?? throw new PdfException($"Font {face.Entry.FullName} cannot be embedded.");
        _embedded[face] = f;
        return f;
    }

    /// <summary>
    /// All numbers in content and arrays are formatted through XfaMeasure, so they share one
    /// format.
    /// </summary>
    private static string F(double v) => XfaMeasure.F(v);

    // ---------------------------------------------------------------------
    // layout items -> content
    // ---------------------------------------------------------------------

    private void Emit(XfaLayoutItem item, PageWriter pw)
    {
        // An invisible item is skipped together with all of its children.
        if (item.Invisible)
            return;
        switch (item.Node)
        {
            // Containers draw their border, then their children on top. ContinuesAbove or
            // ContinuesBelow marks a container split over pages, whose top or bottom edge is then
            // left open.
            case XfaSubform or XfaExclGroup:
                EmitBorder(pw, item.Node.Border, item.X, item.Y, item.W, item.H, item.ContinuesAbove, item.ContinuesBelow);
                foreach (var c in item.Children)
                    Emit(c, pw);
                break;
            case XfaDraw d:
                // Draws and fields are not split, so all four edges are drawn.
                EmitBorder(pw, d.Border, item.X, item.Y, item.W, item.H, false, false);
                EmitDraw(d, item, pw);
                break;
            case XfaField f:
                EmitBorder(pw, f.Border, item.X, item.Y, item.W, item.H, false, false);
                EmitField(f, item, pw);
                break;
        }
    }

    private void EmitBorder(PageWriter pw, XfaBorder? b, double x, double y, double w, double h,
                            bool openTop, bool openBottom)
    {
        // Nothing is drawn when the border is missing or not visible, or when the box has no area.
        if (b is null || b.Presence != XfaPresence.Visible || w <= 0 || h <= 0)
            return;
        double ph = pw.PageHeight;
        var sb = pw.Content;
        // The fill comes first so the edges paint over it. The box bottom in PDF space is ph - y -
        // h: with ph 792, y 100 and h 50 it is 642.
        if (b.Fill is { Presence: XfaPresence.Visible } fill && fill.Color is { } fc)
            sb.Append($"q {F(fc[0])} {F(fc[1])} {F(fc[2])} rg {F(x)} {F(ph - y - h)} {F(w)} {F(h)} re f Q\n");
        // Edges are indexed 0 top, 1 right, 2 bottom, 3 left, which the switch below depends on.
        for (int e = 0; e < 4; e++)
        {
            var edge = b.Edges[e];
            if (edge is null || edge.Presence != XfaPresence.Visible || edge.Stroke == "none")
                continue;
            if (e == 0 && openTop || e == 2 && openBottom)
                continue;
            // A zero or negative thickness still strokes at 0.1pt.
            double t = Math.Max(0.1, edge.Thickness);
            var col = edge.Color ?? new[] { 0d, 0d, 0d };
            if (edge.Stroke is "lowered" or "raised" or "etched" or "embossed")
            {
                // 3D strokes draw as a plain grey stroke of at least 0.75pt.
                col = new double[] { 0.5, 0.5, 0.5 };
                t = Math.Max(t, 0.75);
            }

            // Each edge runs half its thickness inside the box, so the stroke stays within it:
            // with t = 2 the top line sits at y + 1.
            double x1, y1, x2, y2;
            switch (e)
            {
                case 0: x1 = x; x2 = x + w; y1 = y2 = y + t / 2; break;             // top
                case 1: x1 = x2 = x + w - t / 2; y1 = y; y2 = y + h; break;         // right
                case 2: x1 = x; x2 = x + w; y1 = y2 = y + h - t / 2; break;         // bottom
                default: x1 = x2 = x + t / 2; y1 = y; y2 = y + h; break;            // left
            }
            string dash = edge.Stroke switch
            {
                "dashed" => "[3 2] 0 d ",
                "dotted" => "[1 1] 0 d ",
                "dashDot" => "[3 1 1 1] 0 d ",
                _ => "",
            };
            // q and Q keep the colour, width and dash of this edge from leaking into later
            // drawing.
            sb.Append($"q {F(col[0])} {F(col[1])} {F(col[2])} RG {F(t)} w {dash}{F(x1)} {F(ph - y1)} m {F(x2)} {F(ph - y2)} l S Q\n");
        }
    }

    private void EmitDraw(XfaDraw d, XfaLayoutItem item, PageWriter pw)
    {
        var v = d.Value;
        if (v is null)
            return;
        // The margin is taken off the box; width stays at least 1, while height may reach 0.
        var m = d.Margin;
        double x = item.X + m.Left, y = item.Y + m.Top;
        double w = Math.Max(1, item.W - m.Horizontal), h = Math.Max(0, item.H - m.Vertical);

        switch (v.Kind)
        {
            case "image":
                EmitImage(v, x, y, w, h, d.EffectivePara(), pw);
                break;
            case "line":
                var ledge = v.LineEdge ?? new XfaEdge();
                if (ledge.Presence != XfaPresence.Visible)
                    break;
                var lc = ledge.Color ?? new[] { 0d, 0d, 0d };
                double ph = pw.PageHeight;
                double ax = x, bx = x + w, y1, y2;
                // A box under 1.5pt high draws a horizontal line through its middle, and one under
                // 1.5pt wide draws a vertical line. Otherwise it draws a diagonal: slope "/"
                // starts at y + h, the bottom in layout terms, and rises to the top right.
                if (h < 1.5) { y1 = y2 = y + h / 2; }
                else if (w < 1.5) { ax = bx = x + w / 2; y1 = y; y2 = y + h; }
                else if (v.LineSlope == "/") { y1 = y + h; y2 = y; }
                else { y1 = y; y2 = y + h; }
                pw.Content.Append($"q {F(lc[0])} {F(lc[1])} {F(lc[2])} RG {F(Math.Max(0.1, ledge.Thickness))} w {F(ax)} {F(ph - y1)} m {F(bx)} {F(ph - y2)} l S Q\n");
                break;
            case "rectangle" or "arc":
                // Both rectangle and arc are drawn as the shape's straight border edges around the
                // box.
                if (v.Shape is not null)
                    EmitBorder(pw, v.Shape, x, y, w, h, false, false);
                break;
            default:
                if (v.Text is { IsEmpty: false } t)
                    EmitText(pw, t, d.EffectiveFont(), d.EffectivePara(), x, y, w, h);
                break;
        }
    }

    /// <summary>
    /// Lays the text out and writes one BT..ET per segment (a line can mix fonts).
    /// y is the box top; baselines are placed about the page's bottom edge.
    /// </summary>
    private void EmitText(PageWriter pw, XfaText text, XfaFont font, XfaPara para,
                          double x, double y, double w, double h)
    {
        // Embedded references are resolved per page, so a page-number reference shows each page's
        // own number.
        text = text.Resolve(id => ResolveEmbed(id, pw.PageIndex));
        var laid = XfaTextLayouter.Layout(text, font, para, w, _fonts);
        // The offset is clamped at 0, so text taller than the box starts at its top. For example,
        // h = 40 with laid height 10 and "middle" gives 15.
        double startY = (para.VAlign ?? "top") switch
        {
            "middle" => Math.Max(0, (h - laid.Height) / 2),
            "bottom" => Math.Max(0, h - laid.Height),
            _ => 0,
        };
        double ph = pw.PageHeight;
        double lineTop = y + startY;
        var sb = pw.Content;
        foreach (var line in laid.Lines)
        {
            // The baseline sits one ascent below the line's top; it is flipped to PDF space only
            // when written.
            double baseline = lineTop + line.Ascent;
            foreach (var s in line.Segments)
            {
                if (s.Text.Length == 0)
                    continue;
                var emb = Embedded(s.Face);
                var glyphs = new List<EncodedGlyph>();
                // Characters the font cannot encode are dropped; a segment with nothing encodable
                // is skipped entirely.
                emb.TryEncode(s.Text, glyphs, out _);
                if (glyphs.Count == 0)
                    continue;
                string fontName = pw.Font(s.Face);
                sb.Append($"BT /{fontName} {F(s.Size)} Tf {F(s.Color[0])} {F(s.Color[1])} {F(s.Color[2])} rg ");
                // Each segment gets an absolute text matrix at its own x offset, so segments of
                // one line need no shared state.
                sb.Append($"1 0 0 1 {F(x + s.X)} {F(ph - baseline)} Tm <");
                // The encoded glyph bytes are written as one hex string.
                foreach (var g in glyphs)
                    foreach (var b2 in g.Bytes)
                        sb.Append(b2.ToString("X2"));
                sb.Append("> Tj ET\n");
                if (s.Underline)
                {
                    // The underline sits 0.12 of the size below the baseline, with width at least
                    // 0.4pt. At size 10 it is 1.2 below and 0.6 wide.
                    double uy = baseline + s.Size * 0.12;
                    sb.Append($"q {F(s.Color[0])} {F(s.Color[1])} {F(s.Color[2])} RG {F(Math.Max(0.4, s.Size * 0.06))} w {F(x + s.X)} {F(ph - uy)} m {F(x + s.X + s.Width)} {F(ph - uy)} l S Q\n");
                }
            }
            lineTop += line.Height;
        }
    }

    private void EmitImage(XfaValue v, double x, double y, double w, double h, XfaPara para, PageWriter pw)
    {
        if (v.ImageData is null || w <= 0 || h <= 0)
            return;
        // Each distinct byte array is turned into an XObject once; later draws only look it up.
        if (!_images.TryGetValue(v.ImageData, out var reference))
        {
            // A JPEG passes through as DCT; a GIF is decoded to RGB and deflated.
            // Anything else is reported once and left out.
            int width, height;
            PdfStream image;
            var dict = new PdfDictionary(_doc);
            dict.Set(PdfName.Type, "XObject");
            dict.Set(PdfName.Subtype, "Image");
            dict.Set(PdfName.Get("BitsPerComponent"), 8);
            // JPEG is recognised by its FF D8 start marker; any other data goes to the GIF
            // decoder.
            var info = v.ImageData.Length > 3 && v.ImageData[0] == 0xFF && v.ImageData[1] == 0xD8
                ? JpegDecoder.ReadInfo(v.ImageData)
                : null;
            if (info is { } jpeg)
            {
                var (jw, jh, colors, adobe) = jpeg;
                if (jw <= 0 || jh <= 0)
                    return;
                width = jw;
                height = jh;
                // The component count picks the colour space: 1 is gray, 4 is CMYK, and anything
                // else is treated as RGB.
                dict.Set(PdfName.Get("ColorSpace"), colors switch { 1 => "DeviceGray", 4 => "DeviceCMYK", _ => "DeviceRGB" });
                dict.Set(PdfName.Filter, "DCTDecode");
                if (colors == 4 && adobe >= 0)
                    // Adobe's YCCK/CMYK output inverts the stored samples.
                    dict.Set(PdfName.Get("Decode"), new PdfArray(new double[] { 1, 0, 1, 0, 1, 0, 1, 0 }));
                image = new PdfStream(dict, v.ImageData);
            }
            else
            {
                var gif = GifDecoder.Decode(v.ImageData);
                if (gif is null)
                {
                    // HashSet.Add is true only the first time, so each array is reported once per
                    // shared set.
                    if (WarnedPictures.Add(v.ImageData))
                        _doc.Diagnostics.Warn(
                            $"XFA picture ({v.ImageContentType}, {v.ImageData.Length} bytes) not carried over: {GifDecoder.LastError ?? "unsupported format"}");
                    return;
                }
                width = gif.Width;
                height = gif.Height;
                dict.Set(PdfName.Get("ColorSpace"), "DeviceRGB");
                dict.Set(PdfName.Filter, "FlateDecode");
                // ZLibStream writes zlib-wrapped data, as FlateDecode expects. leaveOpen keeps
                // packed readable after z is disposed at the end of the block.
                using var packed = new MemoryStream();
                using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true))
                    z.Write(gif.Rgb);
                image = new PdfStream(dict, packed.ToArray());
            }
            // Width and Height are set the same way for both kinds of image.
            dict.Set(PdfName.Get("Width"), width);
            dict.Set(PdfName.Get("Height"), height);

            reference = _doc.AddObject(image);
            _images[v.ImageData] = reference;
            _imageSizes[reference] = (width, height);
        }

        // Read from the size table so cache hits, which skip the decode, still know the pixel
        // size.
        var size = _imageSizes[reference];

        // The box is where the picture draws unless its aspect rule says otherwise;
        // either way the specified position anchors the picture inside that box.
        double dw = w, dh = h;
        switch (v.ImageAspect)
        {
            case "fit":
            case "none":
            case "width":
            case "height":
                // The smaller ratio keeps the aspect and fits the box; "width" and "height" scale
                // to one axis only and may overflow the other. For a 200x200 image in a 100x50
                // box, fit gives s = 0.25, so 50x50, while width gives s = 0.5, so 100x100. Any
                // other aspect value stretches to the box.
                double s = Math.Min(w / size.W, h / size.H);
                if (v.ImageAspect == "width") s = w / size.W;
                if (v.ImageAspect == "height") s = h / size.H;
                dw = size.W * s;
                dh = size.H * s;
                break;
            case "actual":
                // pixels at 96dpi
                dw = size.W * 0.75;
                dh = size.H * 0.75;
                break;
        }

        // Alignment places the picture inside the box; a picture larger than the box gets a
        // negative offset and overhangs it on both sides when centred.
        double dx = (para.HAlign ?? "left") switch { "center" => x + (w - dw) / 2, "right" => x + w - dw, _ => x };
        double dy = (para.VAlign ?? "top") switch { "middle" => y + (h - dh) / 2, "bottom" => y + h - dh, _ => y };
        string name = pw.Image(reference);
        // The cm matrix scales the image's unit square to dw by dh and moves it to the flipped
        // bottom-left corner.
        pw.Content.Append($"q {F(dw)} 0 0 {F(dh)} {F(dx)} {F(pw.PageHeight - dy - dh)} cm /{name} Do Q\n");
    }

    /// <summary>
    /// Draws a barcode symbol's dark modules as filled rectangles, one run per row
    /// segment, scaled down to fit the box. Only PDF417 is drawn; other symbologies
    /// are reported.
    /// </summary>
    private void EmitBarcode(XfaField f, double x, double y, double w, double h, PageWriter pw)
    {
        string? value = f.RawValue;
        // An empty value or an empty box draws nothing.
        if (string.IsNullOrWhiteSpace(value) || w <= 0 || h <= 0)
            return;
        if (f.Ui.BarcodeType != "pdf417")
        {
            _doc.Diagnostics.Warn(
                $"XFA barcode type '{f.Ui.BarcodeType}' on {f.Name} is not drawn yet.");
            return;
        }
        Barcode.Pdf417.Symbol symbol;
        // Encoding errors are reported and the barcode is skipped, so one bad value does not stop
        // the page.
        try { symbol = Barcode.Pdf417.Encode(value!, f.Ui.BarcodeColumns, f.Ui.BarcodeRows, f.Ui.BarcodeEcLevel); }
        catch (Exception ex) { _doc.Diagnostics.Warn($"XFA barcode on {f.Name} not drawn: {ex.Message}"); return; }
        // Module width defaults to 1 and height to three times the width.
        double mw = f.Ui.BarcodeModuleWidth > 0 ? f.Ui.BarcodeModuleWidth : 1;
        double mh = f.Ui.BarcodeModuleHeight > 0 ? f.Ui.BarcodeModuleHeight : mw * 3;
        // Scale is capped at 1, so the symbol only shrinks. A symbol 100 modules wide with mw 1 in
        // a 50pt box gets scale 0.5.
        double scale = Math.Min(1, Math.Min(w / (symbol.Width * mw), h / (symbol.Rows * mh)));
        mw *= scale;
        mh *= scale;
        double ph = pw.PageHeight;
        var sb = pw.Content;
        // Black fill for every module of the symbol.
        sb.Append("q 0 g\n");
        for (int r = 0; r < symbol.Rows; r++)
        {
            double by = y + r * mh;
            int c = 0;
            // Adjacent dark modules in a row merge into one rectangle. All rectangles form a
            // single path filled once by the final "f".
            while (c < symbol.Width)
            {
                if (!symbol.Modules[r, c]) { c++; continue; }
                int start = c;
                while (c < symbol.Width && symbol.Modules[r, c]) c++;
                sb.Append($"{F(x + start * mw)} {F(ph - by - mh)} {F((c - start) * mw)} {F(mh)} re\n");
            }
        }
        sb.Append("f Q\n");
    }

    private void EmitField(XfaField f, XfaLayoutItem item, PageWriter pw)
    {
        // The field's box is the item minus its margin; a visible caption takes its
        // share of that box first and the widget gets the rest.
        var bm = f.Margin;
        double bx = item.X + bm.Left, by = item.Y + bm.Top;
        double bw = Math.Max(1, item.W - bm.Horizontal), bh = Math.Max(1, item.H - bm.Vertical);

        double x = bx, y = by, w = bw, h = bh;
        var font = f.EffectiveFont();
        var para = f.EffectivePara();
        var cap = f.Caption;
        if (cap is { IsVisible: true })
        {
            var capFont = (cap.Font ?? new XfaFont()).Over(font);
            var capPara = (cap.Para ?? new XfaPara()).Over(para);
            var capMargin = cap.Margin ?? XfaMargin.Zero;
            double wx, wy, ww, wh, t;
            switch (cap.Placement)
            {
                case "right":
                    // The caption uses its explicit reserve if set; otherwise its unwrapped width
                    // plus margin plus 1, capped at half the box. For bw 200, text 60 wide and
                    // margin 4 that gives 65.
                    t = cap.Reserve ?? Math.Min(bw / 2, XfaTextLayouter.Layout(cap.Text, capFont, capPara, 10000, _fonts, wrap: false).MaxWidth + capMargin.Horizontal + 1);
                    wx = bx + bw - t; wy = by; ww = t; wh = bh;
                    w = Math.Max(1, bw - t);
                    break;
                case "top":
                    // A top caption is measured wrapped to the box width minus its margin.
                    t = cap.Reserve ?? XfaTextLayouter.Layout(cap.Text, capFont, capPara, bw - capMargin.Horizontal, _fonts).Height + capMargin.Vertical;
                    wx = bx; wy = by; ww = bw; wh = t;
                    y = by + t; h = Math.Max(1, bh - t);
                    break;
                case "bottom":
                    t = cap.Reserve ?? XfaTextLayouter.Layout(cap.Text, capFont, capPara, bw - capMargin.Horizontal, _fonts).Height + capMargin.Vertical;
                    // A bottom caption leaves the widget's top where it is and only shortens it.
                    wx = bx; wy = by + bh - t; ww = bw; wh = t;
                    h = Math.Max(1, bh - t);
                    break;
                case "inline":
                    // An inline caption draws nothing here and leaves the widget the whole box.
                    wx = bx; wy = by; ww = 0; wh = 0;
                    break;
                default: // left
                    t = cap.Reserve ?? Math.Min(bw / 2, XfaTextLayouter.Layout(cap.Text, capFont, capPara, 10000, _fonts, wrap: false).MaxWidth + capMargin.Horizontal + 1);
                    wx = bx; wy = by; ww = t; wh = bh;
                    x = bx + t; w = Math.Max(1, bw - t);
                    break;
            }
            if (ww > 0 && wh > 0)
                EmitText(pw, cap.Text, capFont, capPara,
                    wx + capMargin.Left, wy + capMargin.Top,
                    Math.Max(1, ww - capMargin.Horizontal),
                    Math.Max(0, wh - capMargin.Vertical));
        }

        var fm = f.Ui.Margin;
        if (f.Ui.Kind == XfaUiKind.CheckButton)
        {
            // A fixed-size box centred vertically, placed by the paragraph's
            // horizontal alignment.
            double cb = f.Ui.CheckSize ?? Math.Min(10, h);
            double cx = x, cy = y + (h - cb) / 2;
            if (fm != null) cx += fm.Left;
            // Center and right alignment set cx from x alone.
            if ((para.HAlign ?? "left") == "center") cx = x + (w - cb) / 2;
            else if ((para.HAlign ?? "left") == "right") cx = x + w - cb;
            EmitBorder(pw, f.Ui.Border, cx, cy, cb, cb, false, false);
            // The widget covers only the check box, not the caption area.
            QueueField(f, pw, cx, cy, cb, cb);
            return;
        }

        if (fm != null)
        {
            x += fm.Left; y += fm.Top;
            w = Math.Max(1, w - fm.Horizontal);
            h = Math.Max(1, h - fm.Vertical);
        }
        EmitBorder(pw, f.Ui.Border, x, y, w, h, false, false);

        if (f.Ui.Kind == XfaUiKind.Button)
        {
            // A button's widget covers the whole field box.
            QueueField(f, pw, bx, by, bw, bh);
            return;
        }

        if (f.Ui.Kind == XfaUiKind.Barcode)
        {
            EmitBarcode(f, x, y, w, h, pw);
            return; // the symbol is the field, there is no text widget to stack on it
        }

        if (f.Ui.Kind == XfaUiKind.ImageEdit)
            return;

        if (f.Access == "nonInteractive")
        {
            var t = f.Value?.Text;
            if (t is { IsEmpty: false })
                EmitText(pw, t, font, para, x + 1, y, w - 2, h);
            return;
        }

        QueueField(f, pw, x, y, w, h);
    }

    private void QueueField(XfaField f, PageWriter pw, double x, double y, double w, double h)
    {
        double ph = pw.PageHeight;
        // Converts the layout box to PDF space. With ph 792, y 100 and h 20, the rectangle runs
        // from 672 to 692.
        PdfRectangle rect = PdfRectangle.Normalised(x, ph - y - h, x + w, ph - y);
        _pending.Add(new PendingField(f, pw.PageIndex, rect, ph));
    }

    // ---------------------------------------------------------------------
    // fields
    // ---------------------------------------------------------------------

    private sealed record PendingField(XfaField Node, int Page, PdfRectangle Rect, double PageHeight);

    private string UniqueName(XfaNode f)
    {
        // Indexes in the path read as part of a compound name; the repeated parents
        // are what repeats. Uniquifying with a counter keeps every name distinct
        // without inventing structure that is not there.
        string baseName = string.IsNullOrWhiteSpace(f.Path) ? "field" : XfaSom.InstancePath(f).Replace('.', '_').Replace("[", "_").Replace("]", "");
        var sb = new StringBuilder();
        // Any remaining character that is not a letter, digit, underscore or hyphen becomes an
        // underscore.
        foreach (char c in baseName)
            sb.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');
        baseName = sb.ToString();
        // The first use keeps the bare name; the second becomes name_2, the third name_3.
        if (_names.TryGetValue(baseName, out int n))
        {
            _names[baseName] = n + 1;
            return $"{baseName}_{n + 1}";
        }
        _names[baseName] = 1;
        return baseName;
    }

    private void CreateFields()
    {
        // With nothing queued, the AcroForm is never loaded.
        if (_pending.Count == 0)
            return;
        var form = AcroForm.Load(_doc);
        foreach (var pending in _pending)
        {
            // A failing field is reported and skipped; the remaining fields are still created.
            try { CreateOne(form, pending); }
            catch (Exception ex) { _doc.Diagnostics.Warn($"XFA field {pending.Node.Path} skipped: {ex.Message}"); }
        }
    }

    private void CreateOne(AcroForm form, PendingField p)
    {
        XfaField f = p.Node;
        var font = f.EffectiveFont();
        var para = f.EffectivePara();
        double size = font.SizeOrDefault;
        // Q quadding: 0 left, 1 centred, 2 right.
        int align = (para.HAlign ?? "left") switch { "center" => 1, "right" => 2, _ => 0 };

        FormField field;
        switch (f.Ui.Kind)
        {
            case XfaUiKind.CheckButton when f.Group is not null:
            {
                // Options of one exclGroup share a parent radio field; the export
                // value is this item's own.
                string onValue = f.OnValue;
                if (_radios.TryGetValue(f.Group, out var parent))
                {
                    // Later options are added to the existing parent, on their own page and
                    // rectangle.
                    var option = form.AddRadioOption(parent, p.Page, p.Rect, onValue);
                    // The second option turns the first's widget into the parent field: map the first's new widget.
                    if (WidgetMap.Remove(parent.Dictionary, out var first))
                        WidgetMap[parent.Widgets[0].Dictionary] = first;
                    Style(option.Dictionary, true, f);
                    WidgetMap[option.Dictionary] = f;
                    // The group's raw value selects whichever option carries the same export
                    // value.
                    if (f.Group.RawValue == onValue)
                        parent.SetValue(onValue);
                    // Appearances are regenerated after each option, so every widget reflects the
                    // current selection.
                    form.RegenerateAppearances(parent);
                }
                else
                {
                    // The first option creates the field named after the group, not the option.
                    var group = form.CreateField(FieldType.RadioButton, UniqueName(f.Group), p.Page, p.Rect,
                        options: null, onStateName: onValue);
                    _radios[f.Group] = group;
                    Style(group.Dictionary, true, f);
                    WidgetMap[group.Dictionary] = f;
                    if (f.Group.RawValue == onValue)
                        group.SetValue(onValue);
                    form.RegenerateAppearances(group);
                }
                return;
            }
            case XfaUiKind.CheckButton:
            {
                // The check box's on state is the field's own on value and is set only when
                // IsChecked.
                var cb = form.CreateField(FieldType.CheckBox, UniqueName(f), p.Page, p.Rect, null, f.OnValue);
                Style(cb.Dictionary, true, f);
                WidgetMap[cb.Dictionary] = f;
                if (f.IsChecked)
                    cb.SetValue(f.OnValue);
                form.RegenerateAppearances(cb);
                return;
            }
            case XfaUiKind.Button:
            {
                var button = form.CreateField(FieldType.PushButton, UniqueName(f), p.Page, p.Rect, null, null);
                // The MK entries are set only when CreateField made an MK dictionary. The label is
                // the trimmed caption, else the name. The background is the UI fill, else the
                // field fill, else light grey. Style is not called here, so these colours stay.
                var mk = button.Dictionary.GetDictionary(PdfName.Get("MK"));
                if (mk is not null)
                {
                    mk.SetText(PdfName.Get("CA"), f.Caption?.Text?.PlainText.Trim() ?? f.Name ?? "");
                    var g = f.Ui.Border?.Fill?.Color ?? f.Border?.Fill?.Color;
                    if (g is not null) mk.Set(PdfName.Get("BG"), new PdfArray(new double[] { g[0], g[1], g[2] }));
                    else mk.Set(PdfName.Get("BG"), new PdfArray(new double[] { 0.93, 0.93, 0.93 }));
                    mk.Set(PdfName.Get("BC"), new PdfArray(new double[] { 0.4, 0.4, 0.4 }));
                }
                button.Dictionary.SetText((PdfName)"DA", "/Helv " + F(font.SizeOrDefault) + " Tf 0 g");
                WidgetMap[button.Dictionary] = f;
                form.RegenerateAppearances(button);
                return;
            }
            case XfaUiKind.ChoiceList:
            {
                var (items, _) = f.Choices();
                // Combo unless the open mode is "always" or "multiSelect"; the Combo flag below
                // uses the same test.
                bool combo = f.Ui.ChoiceOpen is not ("always" or "multiSelect");
                field = form.CreateField(combo ? FieldType.ComboBox : FieldType.ListBox, UniqueName(f),
                    p.Page, p.Rect, items, null);
                break;
            }
            case XfaUiKind.Signature:
            {
                // A signature field gets styling but no value and no WidgetMap entry.
                var sig = form.CreateField(FieldType.Signature, UniqueName(f), p.Page, p.Rect, null, null);
                Style(sig.Dictionary, false, f);
                return;
            }
            default:
            {
                field = form.CreateField(FieldType.Text, UniqueName(f), p.Page, p.Rect, null, null);
                break;
            }
        }

        var dict = field.Dictionary;
        // Choice and text fields use Helvetica at the field's font size in black.
        dict.SetText((PdfName)"DA", "/Helv " + F(size) + " Tf 0 g");
        dict.Set(PdfName.Get("Q"), align);
        int flags = 0;
        if (f.IsReadOnly) flags |= (int)FieldFlags.ReadOnly;
        if (f.Ui.Kind == XfaUiKind.TextEdit && f.Ui.MultiLine) flags |= (int)FieldFlags.Multiline;
        if (f.Ui.Password) flags |= (int)FieldFlags.Password;
        if (f.Ui.Kind == XfaUiKind.ChoiceList && f.Ui.ChoiceOpen is not ("always" or "multiSelect"))
            flags |= (int)FieldFlags.Combo;
        if (flags != 0) dict.Set(PdfName.Get("Ff"), flags);
        // maxChars gives MaxLen; a comb count below overrides it.
        if ((f.Value?.MaxChars ?? 0) > 0)
            dict.Set(PdfName.Get("MaxLen"), f.Value!.MaxChars);
        if (f.Ui.CombCells > 0)
        {
            // one comb cell per character
            dict.Set(PdfName.Get("MaxLen"), f.Ui.CombCells);
            // The Comb flag is added to the flags already built, then written again.
            dict.Set(PdfName.Get("Ff"), flags | (int)FieldFlags.Comb);
        }
        // A non-empty caption becomes the field's tooltip.
        if (f.Caption?.Text is { IsEmpty: false } ct) dict.SetText(PdfName.Get("TU"), ct.PlainText.Trim());
        // Style runs after Ff is set, so its read-only bit is ORed into those flags.
        Style(dict, false, f);
        // The raw value wins, then the trimmed plain text, then an empty string.
        string value = f.RawValue ?? f.Value?.Text?.PlainText.Trim() ?? "";
        if (f.Ui.Kind == XfaUiKind.DateTimeEdit && value.Length > 0 && value.StartsWith("$"))
            value = ""; // a "$..." placeholder is not a date
        // The mapping is recorded before SetValue, so it holds even if setting the value throws.
        WidgetMap[dict] = f;
        field.SetValue(value);
    }

    /// <summary>
    /// Clears the widget's border and background colours, sets the check glyph for
    /// check widgets and the read-only flag for read-only fields.
    /// </summary>
    private static void Style(PdfDictionary widget, bool check, XfaField f)
    {
        // A widget without MK gets a new one, so the colour removal and caption below always have
        // a target.
        var mk = widget.GetDictionary(PdfName.Get("MK"));
        if (mk is null)
        {
            mk = new PdfDictionary(widget.Resolver);
            widget.Set(PdfName.Get("MK"), mk);
        }
        mk.Remove(PdfName.Get("BC"));
        mk.Remove(PdfName.Get("BG"));
        if (check)
        {
            // Each mark name maps to one CA character; unknown or absent names fall back to "4".
            string ca = f.Ui.CheckMark switch
            {
                "circle" => "l",
                "cross" => "8",
                "diamond" => "u",
                "square" => "n",
                "star" => "H",
                _ => "4",
            };
            mk.SetText(PdfName.Get("CA"), ca);
        }
        if (f.IsReadOnly)
        {
            // The read-only bit is ORed into any flags already present.
            int ff = widget.GetInt(PdfName.Get("Ff"), 0);
            widget.Set(PdfName.Get("Ff"), ff | (int)FieldFlags.ReadOnly);
        }
    }

    /// <summary>Writes content and tracks which fonts and images a page drew with.</summary>
    private sealed class PageWriter
    {
        private readonly XfaPdfBuilder _b;
        private readonly PdfDictionary _fonts;
        private readonly PdfDictionary _xobjects;
        /// <summary>
        /// Resource names per face and per image, local to this page.
        /// </summary>
        private readonly Dictionary<XfaFontFace, string> _fontNames = new();
        private readonly Dictionary<PdfReference, string> _imageNames = new();
        /// <summary>
        /// Height used to flip layout y to PDF y on this page.
        /// </summary>
        public readonly double PageHeight;
        public readonly int PageIndex;
        public readonly StringBuilder Content = new();

        public PageWriter(XfaPdfBuilder b, PdfDictionary fonts, PdfDictionary xobjects, double pageHeight, int pageIndex)
        { _b = b; _fonts = fonts; _xobjects = xobjects; PageHeight = pageHeight; PageIndex = pageIndex; }

        /// <summary>
        /// The first use of a face on a page adds a resource entry; later uses return the same
        /// name.
        /// </summary>
        public string Font(XfaFontFace face)
        {
            if (_fontNames.TryGetValue(face, out string? name))
                return name;
            var ef = _b.Embedded(face);
            // Names count up from XF1 in order of first use on the page.
            name = "XF" + (_fontNames.Count + 1);
            // The font dictionary is made indirect, so every page refers to the same font object.
            _fonts.Set(PdfName.Get(name), _b._doc.EnsureIndirect(ef.Dictionary));
            _fontNames[face] = name;
            return name;
        }

        public string Image(PdfReference xobj)
        {
            if (_imageNames.TryGetValue(xobj, out string? name))
                return name;
            // Image names count up from XI1 in order of first use on the page.
            name = "XI" + (_imageNames.Count + 1);
            _xobjects.Set(PdfName.Get(name), xobj);
            _imageNames[xobj] = name;
            return name;
        }
    }
}
