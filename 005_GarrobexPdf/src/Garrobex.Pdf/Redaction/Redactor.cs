using System.Text;
using Garrobex.Pdf.Content;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Fonts;
using Garrobex.Pdf.Graphics;
using Garrobex.Pdf.Images;
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Rendering;
using Garrobex.Pdf.Text;

namespace Garrobex.Pdf.Redaction;

/// <summary>
/// Removes the content that lies inside the given rectangles instead of only covering it:
///
///  - text whose glyphs are inside a box is cut out of the content stream;
///  - images under a box can have the pixels there erased;
///  - annotations whose rectangle touches a box can be deleted;
///  - a filled box can be painted over each area.
///
/// Metadata can be stripped separately.
/// </summary>
public static partial class Redactor
{
    /// <param name="options">What to do besides removing the text.</param>
    public static RedactionResult Apply(PdfDocument doc, PdfPage page,
        IReadOnlyList<PdfRectangle> areas, RedactionOptions? options = null)
    {
        options ??= new RedactionOptions();
        // Empty rectangles are ignored. If none remain, the page is left untouched and the result
        // is empty.
        var boxes = areas.Where(a => !a.IsEmpty).ToList();
        var result = new RedactionResult();
        if (boxes.Count == 0)
            return result;

        // Pass 1: let the renderer report every glyph it draws inside a box.
        var ctx = new RenderContext(doc, new RenderOptions
        {
            DrawAnnotations = false,
            RespectOptionalContent = false
        });
        var scan = new GlyphScan(boxes);
        var pageBytes = page.GetContentBytes();
        try
        {
            // This is a 1×1 canvas with painting off. Only the text sink's reports are used.
            var r = new ContentRenderer(ctx,
                new Canvas(new Bitmap(1, 1))) { TextSink = scan, PaintingDisabled = true };
            // Starting from identity puts glyph positions in the same space as the boxes.
            // RewriteStream starts from the same matrix.
            r.RenderPageContent(pageBytes, page.Resources, Matrix.Identity);
        }
        catch (Exception ex)
        {
            throw new PdfException("Could not read the page to redact it: " + ex.Message, ex);
        }

        // Pass 2: rewrite every stream that had a hit.
        var byStream = new Dictionary<PdfStream, List<Hit>>(ReferenceEqualityComparer.Instance);
        foreach (var h in scan.Hits)
        {
            // Hits are grouped by the stream they came from, so each stream is rewritten with only
            // its own source offsets.
            var key = h.Source.ContentStream as PdfStream ?? PageKey;
            if (!byStream.TryGetValue(key, out var list))
                byStream[key] = list = [];
            list.Add(h);
        }

        var seen = new HashSet<PdfStream>(ReferenceEqualityComparer.Instance);
        var newContent = RewriteStream(doc, ctx, result, pageBytes, page.Resources, boxes,
            Matrix.Identity, byStream, PageKey, seen, options, 0);

        // A stream with hits that RewriteStream never marked as seen kept its text.
        foreach (var s in byStream.Keys)
            if (!ReferenceEquals(s, PageKey) && !seen.Contains(s))
                result.Warn("Some text inside a pattern or a glyph procedure could not be " +
                            "rewritten. Check the result before sharing it.");

        if (options.RemoveOverlappingAnnotations)
        {
            var annots = page.Annotations;
            if (annots is not null)
            {
                // Removing from the end keeps the indices not yet visited valid.
                for (var i = annots.Count - 1; i >= 0; i--)
                {
                    var a = annots.Get(i) as PdfDictionary;
                    var rect = PdfRectangle.FromArray(a?.GetArray((PdfName)"Rect"));
                    // An annotation with no readable Rect is kept.
                    if (rect is { } r && boxes.Any(b => !b.Intersect(r).IsEmpty))
                    {
                        annots.RemoveAt(i);
                        result.AnnotationsRemoved++;
                    }
                }
                // If the array itself cannot be marked, the page is marked instead.
                if (result.AnnotationsRemoved > 0 && !doc.MarkDirty(annots))
                    MarkPageDirty(doc, page);
            }
        }

        // The kept content may leave `q` or `BT` open; those are closed, together
        // with the `q` wrapped around the content, before the boxes are painted.
        var (open, inText) = UnclosedState(newContent, doc);

        // The page's content is wrapped in `q`/`Q` and the boxes are painted on top of it.
        using var prelude = new MemoryStream(newContent.Length + 256);
        // The q wrapping the content is only written when a box will be painted after it.
        if (options.DrawBox)
            prelude.Write(Encoding.Latin1.GetBytes("q\n"));
        prelude.Write(newContent);
        if (options.DrawBox)
        {
            // Any open BT is ended first, then one Q for each q the kept content left open and one
            // for the q written above. For example, two open q inside a BT give "ET Q Q Q", so the
            // boxes are painted in the page's initial state.
            prelude.Write(Encoding.Latin1.GetBytes(
                "\n" + (inText ? "ET " : "") + string.Concat(Enumerable.Repeat("Q ", open + 1))));
            // The alpha byte of BoxArgb is ignored. Each channel is scaled to 0..1, so 0xFF000000
            // gives 0 0 0.
            var (r, g, b) = (((options.BoxArgb >> 16) & 0xFF) / 255.0,
                ((options.BoxArgb >> 8) & 0xFF) / 255.0, (options.BoxArgb & 0xFF) / 255.0);
            var op = new StringBuilder("\nq ");
            // Equal channels are written as one gray value with g.
            op.Append(Math.Abs(r - g) < 1e-9 && Math.Abs(g - b) < 1e-9
                ? $"{F(r)} g " : $"{F(r)} {F(g)} {F(b)} rg ");
            // Every box adds its own re, and the single f then fills all of them.
            foreach (var bx in boxes)
                op.Append($"{F(bx.Left)} {F(bx.Bottom)} {F(bx.Width)} {F(bx.Height)} re ");
            op.Append("f Q\n");
            prelude.Write(Encoding.Latin1.GetBytes(op.ToString()));
        }
        // Contents is replaced by one new indirect stream, whatever it held before.
        page.Dictionary.Set(PdfName.Contents,
            doc.AddObject(new PdfStream(prelude.ToArray(), doc)));
        MarkPageDirty(doc, page);

        // The document has to be written out whole so that the old content is gone.
        doc.RequiresFullRewrite = true;

        // The new content is scanned again. Any glyph still inside a box makes this throw, but the
        // page has already been changed by then.
        if (options.Verify)
        {
            var rescan = new GlyphScan(boxes);
            var verifier = new ContentRenderer(
                new RenderContext(doc, new RenderOptions { DrawAnnotations = false, RespectOptionalContent = false }),
                new Canvas(new Bitmap(1, 1)))
            { TextSink = rescan, PaintingDisabled = true };
            verifier.RenderPageContent(page.GetContentBytes(), page.Resources, Matrix.Identity);
            if (rescan.Hits.Count > 0)
                throw new PdfException($"Redaction failed: {rescan.Hits.Count} character(s) are " +
                                       "still inside the area. Do not distribute this file.");
        }
        return result;
    }

    /// <summary>Redacts several pages at once, in page order.</summary>
    public static RedactionResult Apply(PdfDocument doc,
        IReadOnlyDictionary<int, List<PdfRectangle>> areasByPage, RedactionOptions? options = null)
    {
        var total = new RedactionResult();
        foreach (var kv in areasByPage.OrderBy(k => k.Key))
        {
            // Page indices outside the document are skipped silently.
            if (kv.Key < 0 || kv.Key >= doc.PageCount)
                continue;
            total.Add(Apply(doc, doc.Pages[kv.Key], kv.Value, options));
        }
        return total;
    }

    /// <summary>
    /// Removes every field of the document information dictionary except
    /// <c>Producer</c>, which is set afresh, and the <c>Metadata</c> and
    /// <c>PieceInfo</c> entries of the catalog and of every page.
    /// </summary>
    public static void RemoveMetadata(PdfDocument doc)
    {
        var info = doc.Info;
        if (info is not null)
        {
            // The keys are copied before removing so the dictionary is not changed while it is
            // being enumerated.
            foreach (var k in info.Keys.ToList())
                if (k.Value != "Producer")
                    info.Remove(k);
            // Producer is set even when the dictionary had none.
            info.SetText((PdfName)"Producer", "Garrobex PDF Pro");
            doc.MarkDirty(info);
        }

        var cat = doc.Catalog;
        foreach (string name in new[] { "Metadata", "PieceInfo" })
        {
            if (cat.ContainsKey((PdfName)name))
            {
                cat.Remove((PdfName)name);
                doc.MarkDirty(cat);
            }
        }
        foreach (var page in doc.Pages)
        {
            var changed = false;
            foreach (string name in new[] { "Metadata", "PieceInfo" })
                if (page.Dictionary.ContainsKey((PdfName)name))
                {
                    page.Dictionary.Remove((PdfName)name);
                    changed = true;
                }
            if (changed)
                MarkPageDirty(doc, page);
        }
        // The removed objects only leave the file when it is written out whole.
        doc.RequiresFullRewrite = true;
    }

    // ---------------------------------------------------------------- cleanup

    /// <summary>
    /// How many <c>q</c> and <c>BT</c> were opened and not closed by the operators
    /// kept in <paramref name="content"/>. Anything that cannot be parsed counts
    /// as nothing open.
    /// </summary>
    private static (int OpenQ, bool InText) UnclosedState(byte[] content, PdfDocument doc)
    {
        var open = 0;
        var inText = 0;
        try
        {
            var p = new ContentParser(content, doc, doc.Diagnostics);
            foreach (var op in p.Operations())
                switch (op.Operator)
                {
                    case "q": open++; break;
                    // An unmatched Q or ET is ignored, so the counts never go negative. For
                    // example, "q q Q BT" gives (1, true).
                    case "Q" when open > 0: open--; break;
                    case "BT": inText++; break;
                    case "ET" when inText > 0: inText--; break;
                }
        }
        catch
        {
            // Nothing can be trusted here; continue with the state counted so far.
        }
        return (open, inText > 0);
    }

    /// <summary>
    /// Marks the page dictionary as changed, and the page's object number when the
    /// dictionary itself cannot be marked.
    /// </summary>
    private static void MarkPageDirty(PdfDocument doc, PdfPage page)
    {
        // The object number is only used when the page has an indirect reference.
        if (!doc.MarkDirty(page.Dictionary) && page.Reference is { } r)
            doc.MarkDirty(r.Number);
    }

    // ------------------------------------------------------ content rewriting

    /// <summary>A marked token: [start, end) in the content bytes, and what to put there.</summary>
    private sealed record Edit(int Start, int End, string Replacement);

    /// <summary>Formats a number for a content stream, never in scientific notation.</summary>
    private static string F(double v) => PdfNumber.FormatReal(v);

    /// <summary>
    /// This is a sentinel key for hits whose source is not a PdfStream, meaning the page's own
    /// content. It is only compared by reference, so its empty data is never read.
    /// </summary>
    private static readonly PdfStream PageKey = new(Array.Empty<byte>(), null);

    private static byte[] RewriteStream(PdfDocument doc, RenderContext ctx, RedactionResult result,
        byte[] content, PdfDictionary? resources, IReadOnlyList<PdfRectangle> areas, Matrix toUser,
        Dictionary<PdfStream, List<Hit>> textByStream, PdfStream key, HashSet<PdfStream> seen,
        RedactionOptions options, int depth)
    {
        var edits = new List<Edit>();

        // Text operators that carry a hit. The text sink reports the glyphs the
        // renderer decoded from this exact stream, so the source positions it gives
        // back are the right ones to cut out.
        if (textByStream.TryGetValue(key, out var hits))
            edits.AddRange(TextEdits(content, hits, result));

        // Everything else is handled by walking the raw operators of this stream.
        var ops = new List<ContentOperation>();
        try
        {
            var p = new ContentParser(content, doc, doc.Diagnostics);
            foreach (var op in p.Operations())
                ops.Add(op);
        }
        catch (Exception ex)
        {
            result.Warn("Part of a content stream could not be parsed (" + ex.Message +
                        "), so drawings there were left alone.");
        }

        edits.AddRange(GraphicsEdits(doc, ctx, result, ops, resources, areas, toUser, textByStream,
            seen, options, depth));

        return Splice(content, edits);
    }

    /// <summary>
    /// Applies non-overlapping token edits, keeping every byte that is not marked.
    /// The operators and operands before and after each edit are copied verbatim.
    /// </summary>
    private static byte[] Splice(byte[] content, List<Edit> edits)
    {
        if (edits.Count == 0)
            return content;

        // An edit that overlaps an earlier one is skipped, so that no operator
        // goes out malformed.
        edits.Sort((a, b) => a.Start.CompareTo(b.Start));
        using var o = new MemoryStream(content.Length + 64);
        var pos = 0;
        foreach (var e in edits)
        {
            // Edits are sorted by start. One that begins before the previous end, or runs past the
            // content, is dropped. For example, after [10,20) an edit at [15,25) is skipped.
            if (e.Start < pos || e.End > content.Length)
                continue;
            o.Write(content, pos, e.Start - pos);
            if (e.Replacement.Length > 0)
                o.Write(Encoding.Latin1.GetBytes(e.Replacement));
            pos = e.End;
        }
        o.Write(content, pos, content.Length - pos);
        return o.ToArray();
    }

    /// <summary>Builds the rewritten operator for each text operator that carries glyphs to remove.</summary>
    private static List<Edit> TextEdits(byte[] content, List<Hit> hits, RedactionResult result)
    {
        var edits = new List<Edit>();
        // Hits are grouped by operator position, so each operator is rewritten once with all of
        // its hits.
        foreach (var grp in hits.GroupBy(h => (h.Source.OpOffset, h.Source.OpEndOffset, h.Source.Operator)))
        {
            var (start, end, op) = grp.Key;
            if (start < 0 || end <= start || end > content.Length)
                continue;
            var opBytes = new byte[end - start];
            Array.Copy(content, start, opBytes, 0, opBytes.Length);

            ContentOperation? parsed = null;
            // Only the operator's own bytes are parsed. The first operation with the same name is
            // the one that gets rewritten.
            try { parsed = new ContentParser(opBytes).Operations().FirstOrDefault(o => o.Operator == op); }
            catch { }
            var rewritten = parsed is null ? null : RewriteShowText(parsed, grp.ToList());
            if (rewritten is null)
            {
                result.Warn("A text operator could not be rewritten, so the text there was left in place.");
                continue;
            }
            edits.Add(new Edit(start, end, rewritten));
            // Each hit counts as one glyph removed.
            result.GlyphsRemoved += grp.Count();
        }
        return edits;
    }

    /// <summary>
    /// Rewrites one text-showing operator as a <c>TJ</c>, dropping every byte whose
    /// source the renderer reported while <b>keeping the displacement of the bytes
    /// that remain</b>, so the text after a hole stays exactly where it was. The line
    /// break and spacing that <c>'</c> and <c>"</c> set are written out before the
    /// array. Returns <c>null</c> when the operator cannot be rewritten - the caller
    /// then leaves it alone and warns.
    /// </summary>
    private static string? RewriteShowText(ContentOperation op, List<Hit> hits)
    {
        var elements = new List<PdfObject>();
        var stateWords = "";
        bool fullWords;

        switch (op.Operator)
        {
            case "Tj":
                if (op.Operands.Count == 0 || op.Operands[^1] is not PdfString) return null;
                elements.Add(op.Operands[^1]);
                break;
            case "'":
                if (op.Operands.Count == 0 || op.Operands[^1] is not PdfString) return null;
                stateWords = "T* ";
                elements.Add(op.Operands[^1]);
                break;
            case "\"":
                if (op.Operands.Count < 3 || op.Operands[2] is not PdfString) return null;
                // `aw ac string "` is the same as `aw Tw ac Tc string '`, so the spacing it sets
                // is kept even if every byte of the string goes.
                stateWords = F(op.Number(0)) + " Tw " + F(op.Number(1)) + " Tc T* ";
                elements.Add(op.Operands[2]);
                break;
            case "TJ":
                if (op.Operands.Count == 0 || op.Operands[^1] is not PdfArray arr) return null;
                for (var i = 0; i < arr.Count; i++)
                    elements.Add(arr.Get(i) ?? PdfNull.Instance);
                break;
            default:
                return null;
        }

        // Single-string operators report their hits with element -1. For TJ, hits are matched by
        // the index of the string in the array.
        fullWords = op.Operator != "TJ";
        var sb = new StringBuilder(stateWords);
        sb.Append('[');
        // Displacement of everything removed so far that has not been written out
        // yet, in thousandths of a text space unit. It is emitted as one adjustment
        // before the next run of kept bytes.
        var pending = 0.0;
        void Flush()
        {
            // Values too small to matter are not written, and the rest are rounded to four
            // decimals.
            if (Math.Abs(pending) >= 1e-6)
                sb.Append(F(Math.Round(pending, 4))).Append(' ');
            pending = 0;
        }
        for (var e = 0; e < elements.Count; e++)
        {
            switch (elements[e])
            {
                case PdfNumber n:
                    // Existing TJ adjustments are merged with the removed widths instead of being
                    // written on their own, so each gap gets a single number.
                    pending += n.Value;
                    break;
                case PdfString s:
                {
                    var element = fullWords ? -1 : e;
                    var elHits = hits.Where(h => h.Source.Element == element)
                        .OrderBy(h => h.Source.ByteIndex).ToList();
                    var bytes = s.Bytes;
                    var pos = 0;
                    foreach (var h in elHits)
                    {
                        // The hit's byte range is clamped to the string, so a bad ByteIndex or
                        // NumBytes can never read past it.
                        var s0 = Math.Clamp(h.Source.ByteIndex, 0, bytes.Length);
                        var s1 = Math.Clamp(s0 + h.Source.NumBytes, s0, bytes.Length);
                        if (s0 > pos)
                        {
                            Flush();
                            AppendString(sb, bytes, pos, s0 - pos);
                        }
                        // Word spacing only belongs to a hit when it was a single-byte code 32,
                        // which is how IsWordSpace is set in the scan; character spacing applies
                        // to every glyph.
                        var gap = h.Source.CharSpacing + (h.IsWordSpace ? h.Source.WordSpacing : 0);
                        // For example, a glyph with advance 0.5 at size 10 with Tc 1 adds -(500 +
                        // 100) = -600, which moves the following text right by the width that was
                        // cut, so it keeps its place.
                        pending += h.FontSize > 1e-9
                            ? -(h.Advance * 1000 + gap * 1000 / h.FontSize)
                            : -(h.Advance * 1000);
                        // Max keeps the position from moving back when two hits cover the same
                        // bytes.
                        pos = Math.Max(pos, s1);
                    }
                    if (pos < bytes.Length)
                    {
                        Flush();
                        AppendString(sb, bytes, pos, bytes.Length - pos);
                    }
                    break;
                }
            }
        }
        // A trailing adjustment is still written, so that text drawn by later operators in the
        // same text object stays where it was.
        Flush();
        sb.Append("] TJ");
        return sb.ToString();
    }

    private static void AppendString(StringBuilder sb, byte[] bytes, int offset, int count)
    {
        sb.Append('<');
        // Hex strings carry any byte value without escaping.
        for (var i = 0; i < count; i++)
            sb.Append(bytes[offset + i].ToString("X2"));
        sb.Append("> ");
    }

    // ------------------------------------------------------- image / drawing

    /// <summary>The device rectangle the unit square occupies under the CTM.</summary>
    private static PdfRectangle? ImageBox(in Matrix ctm)
    {
        var (ax, ay) = ctm.Transform(0, 0);
        var (bx, by) = ctm.Transform(1, 0);
        var (cx, cy) = ctm.Transform(1, 1);
        var (dx, dy) = ctm.Transform(0, 1);
        var r = new PdfRectangle(
            Math.Min(Math.Min(ax, bx), Math.Min(cx, dx)),
            Math.Min(Math.Min(ay, by), Math.Min(cy, dy)),
            Math.Max(Math.Max(ax, bx), Math.Max(cx, dx)),
            Math.Max(Math.Max(ay, by), Math.Max(cy, dy)));
        // A degenerate transform gives no box.
        return r.IsEmpty ? null : r;
    }

    private static List<PdfRectangle> MapAreas(IReadOnlyList<PdfRectangle> areas, in Matrix toUser)
    {
        // Boxes are returned unchanged when the matrix cannot be inverted.
        if (!toUser.IsInvertible)
            return [..areas];
        // Each box is mapped back through the inverse, and the bounding box of its four corners is
        // taken, so a rotated box grows.
        var inv = toUser.Invert();
        var result = new List<PdfRectangle>(areas.Count);
        foreach (var a in areas)
        {
            var (ax, ay) = inv.Transform(a.Left, a.Bottom);
            var (bx, by) = inv.Transform(a.Right, a.Bottom);
            var (cx, cy) = inv.Transform(a.Right, a.Top);
            var (dx, dy) = inv.Transform(a.Left, a.Top);
            result.Add(new PdfRectangle(
                Math.Min(Math.Min(ax, bx), Math.Min(cx, dx)),
                Math.Min(Math.Min(ay, by), Math.Min(cy, dy)),
                Math.Max(Math.Max(ax, bx), Math.Max(cx, dx)),
                Math.Max(Math.Max(ay, by), Math.Max(cy, dy))));
        }
        return result;
    }

    /// <summary>
    /// Replaces every pixel of <paramref name="image"/> that falls under a box with
    /// transparent black and rewrites the stream in place: a stencil mask stays a
    /// stencil mask, any other image becomes 8-bit RGB samples with a soft mask when
    /// some pixel is not opaque. The keys the image had before are all replaced.
    /// </summary>
    /// <returns>False when nothing was erased or the image could not be decoded.</returns>
    private static bool ClearImageRegion(PdfDocument doc, RenderContext ctx,
        PdfStream image, in Matrix ctm, IReadOnlyList<PdfRectangle> areas, RedactionResult result)
    {
        DecodedImage? img;
        try { img = ImageDecoder.Decode(image, null, doc, doc.Diagnostics); }
        catch { img = null; }
        if (img is null)
        {
            result.Warn("An image under a redaction box could not be decoded, so the whole " +
                        "image was removed instead of erased in part.");
            return false;
        }

        Bitmap bm = img.Bitmap.Clone();
        int w = bm.Width, h = bm.Height;
        // An empty bitmap or a singular matrix erases nothing.
        if (w <= 0 || h <= 0 || !ctm.IsInvertible)
            return false;

        var erased = 0;
        for (var y = 0; y < h; y++)
        {
            // Row 0 is the top of the image, while y in the unit square grows upward. Sampling
            // happens at pixel centres, so with h = 4, row 0 samples at uy = 0.875.
            var uy = 1 - (y + 0.5) / h;
            for (var x = 0; x < w; x++)
            {
                var (dx, dy) = ctm.Transform((x + 0.5) / w, uy);
                var hit = false;
                foreach (var a in areas)
                    if (a.Contains(dx, dy)) { hit = true; break; }
                if (!hit)
                    continue;
                // Transparent black.
                bm.Pixels[y * w + x] = 0;
                erased++;
            }
        }
        if (erased == 0)
            return false;

        // The new dictionary describes the erased samples completely; it replaces
        // the old one's keys below.
        var d = new PdfDictionary(doc);
        d.Set(PdfName.Type, PdfName.Get("XObject"));
        d.Set(PdfName.Subtype, PdfName.Get("Image"));
        d.Set((PdfName)"Width", new PdfNumber(w));
        d.Set((PdfName)"Height", new PdfNumber(h));
        byte[] data;
        if (img.IsStencil)
        {
            d.Set((PdfName)"ImageMask", PdfBoolean.True);
            d.Set((PdfName)"Decode", new PdfArray(0.0, 1.0));
            // Rows are padded to whole bytes, so w = 10 uses 2 bytes per row.
            var stride = (w + 7) / 8;
            data = new byte[stride * h];
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                    if ((bm.Pixels[y * w + x] >> 24) < 128)
                        data[y * stride + (x >> 3)] |= (byte)(0x80 >> (x & 7));
        }
        else
        {
            d.Set((PdfName)"ColorSpace", PdfName.Get("DeviceRGB"));
            d.Set((PdfName)"BitsPerComponent", new PdfNumber(8));
            data = new byte[w * h * 3];
            var smask = new byte[w * h];
            var anyAlpha = false;
            for (var i = 0; i < w * h; i++)
            {
                var s = bm.Pixels[i];
                var rgb = ColorUtil.Unpremultiply(s);
                data[i * 3] = (byte)((rgb >> 16) & 0xFF);
                data[i * 3 + 1] = (byte)((rgb >> 8) & 0xFF);
                data[i * 3 + 2] = (byte)(rgb & 0xFF);
                // The alpha goes to the soft mask, and the colour is written unpremultiplied
                // beside it.
                smask[i] = (byte)((s >> 24) & 0xFF);
                if (smask[i] != 255)
                    anyAlpha = true;
            }
            // A soft mask is only written when some pixel is not fully opaque.
            if (anyAlpha)
            {
                var m = new PdfDictionary(doc);
                m.Set(PdfName.Type, PdfName.Get("XObject"));
                m.Set(PdfName.Subtype, PdfName.Get("Image"));
                m.Set((PdfName)"Width", new PdfNumber(w));
                m.Set((PdfName)"Height", new PdfNumber(h));
                m.Set((PdfName)"ColorSpace", PdfName.Get("DeviceGray"));
                m.Set((PdfName)"BitsPerComponent", new PdfNumber(8));
                d.Set((PdfName)"SMask", doc.AddObject(new PdfStream(m, smask)));
            }
        }

        // Mutate the existing stream object in place, so every reference to it
        // now draws the erased image.
        foreach (var k in image.Dictionary.Keys.ToList())
            image.Dictionary.Remove(k);
        foreach (var k in d.Keys)
            image.Dictionary.Set(k, d.GetRaw(k));
        image.SetData(data, false);
        // This drops any cached decoding of the old samples.
        image.InvalidateDecoded();
        doc.MarkDirty(image);
        // The samples are stored raw here. For example, 1200×1200 RGB is 4,320,000 bytes, which
        // warns.
        if (data.Length > 4_000_000)
            result.Warn("A large image had to be stored without its original compression after " +
                        "part of it was erased, so the file grew.");
        return true;
    }

    // ------------------------------------------------------------- glyph scan

    // Text found inside a box, with the information the text handling needs and
    // nothing else the sink is told.
    private readonly record struct Hit(GlyphSource Source, double Advance, double FontSize, bool IsWordSpace);

    /// <summary>The part of the graphics state that the drawing walk tracks.</summary>
    private sealed class GState
    {
        public Matrix Ctm;
        public GState Clone() => new() { Ctm = Ctm };
    }

    private sealed class GlyphScan : ITextSink
    {
        private readonly IReadOnlyList<PdfRectangle> _areas;
        public readonly List<Hit> Hits = [];
        public GlyphScan(IReadOnlyList<PdfRectangle> areas) => _areas = areas;

        public void OnGlyph(string text, in Matrix m, double advance,
            double ascent, double descent, PdfFont font, double fontSize, int renderMode,
            in GlyphSource source)
        {
            // The glyph box runs from descent to ascent across the advance, and its bounding box
            // is taken in device space.
            var (x0, y0) = m.Transform(0, descent);
            var (x1, y1) = m.Transform(advance, descent);
            var (x2, y2) = m.Transform(advance, ascent);
            var (x3, y3) = m.Transform(0, ascent);
            var box = new PdfRectangle(
                Math.Min(Math.Min(x0, x1), Math.Min(x2, x3)),
                Math.Min(Math.Min(y0, y1), Math.Min(y2, y3)),
                Math.Max(Math.Max(x0, x1), Math.Max(x2, x3)),
                Math.Max(Math.Max(y0, y1), Math.Max(y2, y3)));
            // A zero advance (combining mark, control character) still counts as a hit.
            if (box.Width <= 0) box = box with { Right = box.Left + 0.01 };
            // A zero height is widened the same way as a zero width, so the glyph can still meet
            // an area.
            if (box.Height <= 0) box = box with { Top = box.Bottom + 0.01 };

            foreach (var area in _areas)
            {
                var inter = area.Intersect(box);
                // A glyph that only shares an edge with the area, give or take rounding, is beside it.
                if (inter.Width > 1e-6 && inter.Height > 1e-6)
                {
                    // Only the first area hit is recorded, so a glyph inside several boxes is
                    // removed once.
                    Hits.Add(new Hit(source, advance, fontSize,
                        source.NumBytes == 1 && source.Code == 32));
                    return;
                }
            }
        }
    }
}
