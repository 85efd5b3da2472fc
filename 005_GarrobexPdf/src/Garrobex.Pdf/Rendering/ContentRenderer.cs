/*
 * Runs PDF content streams: a parser yields operators one at a time, and each is dispatched
 * against the current graphics state `_gs`. Path operators build `_path` directly in device space.
 * Paint and clip operators rasterise it into coverage masks, which are painted onto the canvas
 * with a solid colour or a pattern, or intersected into the clip. Text clipping collects glyph
 * masks until the text object ends. Soft masks are drawn by a nested renderer into an offscreen
 * bitmap. Pattern cells reuse this renderer, saving and restoring its fields around the cell. A
 * private timeout exception escapes every per-operator handler and is caught only at the two
 * public entry points.
 */
using Garrobex.Pdf.Color;
using Garrobex.Pdf.Content;
using Garrobex.Pdf.Fonts;
using Garrobex.Pdf.Functions;
using Garrobex.Pdf.Graphics;
using Garrobex.Pdf.Images;
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Text;

namespace Garrobex.Pdf.Rendering;

/// <summary>
/// Executes a page content stream: path construction, clipping, color, text and image operators.
/// </summary>
public sealed partial class ContentRenderer
{
    /// <summary>
    /// Supplies the document, options, optional-content state, the time budget, and font, image and
    /// glyph-mask caches.
    /// </summary>
    private readonly RenderContext _ctx;
    private readonly Canvas _canvas;
    private readonly PdfDiagnostics _diag;

    /// <summary>
    /// Replaced wholesale at each entry point and for each pattern cell; `_stack` holds states
    /// saved below it.
    /// </summary>
    private GraphicsState _gs = new();
    private readonly Stack<GraphicsState> _stack = new();
    /// <summary>
    /// Holds device-space coordinates: every point is put through the CTM when it is added, so a
    /// later CTM change does not move segments already built.
    /// </summary>
    private VectorPath _path = new();
    private bool _hasCurrentPoint;
    private double _startX, _startY;
    private double _curX, _curY;
    /// <summary>
    /// Clip rule waiting for the path to end; `EndPath` intersects the path into the clip with this
    /// rule and then clears it.
    /// </summary>
    private FillRule? _pendingClip;

    /// <summary>Text clipping: glyph masks are collected per text object, unioned at the end of the
    /// text object and intersected with the clip once, so anti-aliasing is applied only once.</summary>
    private bool _textClipActive;
    /// <summary>
    /// Null outside a text object that clips; filled while glyphs are shown and drained by
    /// `EndText`.
    /// </summary>
    private List<CoverageMask>? _textClipMasks;

    /// <summary>Recursion depth through form XObjects, soft masks and pattern cells.</summary>
    private int _formDepth;
    private int _type3Depth;
    private int _patternDepth;
    /// <summary>Content stream being executed.</summary>
    private PdfStream? _contentStream;

    private int _hiddenDepth;

    /// <summary>
    /// When set, colour-space and colour operators are ignored, and every fill, stroke and stencil
    /// uses this ARGB instead of the state colours or patterns.
    /// </summary>
    private uint? _forcedColor;

    /// <summary>
    /// Counts operators across all nested `Execute` calls on this renderer, so the time check keeps
    /// its cadence inside forms and pattern cells.
    /// </summary>
    private int _opCount;

    /// <summary>
    /// Built on first use by `FallbackFont` and reused for the rest of this renderer's life.
    /// </summary>
    private PdfFont? _fallbackFont;

    /// <summary>Destination for extracted text; shared with text-mining callers.</summary>
    public ITextSink? TextSink { get; set; }

    /// <summary>Destination for image draws; receives the current CTM and fill colour.</summary>
    public IImageSink? ImageSink { get; set; }

    /// <summary>When true, all rasterisation is skipped but graphics state and text
    /// advances still evolve.</summary>
    public bool PaintingDisabled { get; set; }

    /// <summary>Destination for recognised vector shapes.</summary>
    public IShapeSink? ShapeSink { get; set; }

    /// <summary>
    /// Reports the current device-space path to `ShapeSink` before it is painted. A rectangle path
    /// is reported as is, with the pen width scaled to device units. A stroked two-verb m/l line
    /// that is exactly horizontal or vertical is widened by half the pen width on each side. For
    /// example, a line (10,20)–(110,20) with width 2 becomes the rectangle (10,19)–(110,21). A
    /// diagonal line, or any other path, is not reported.
    /// </summary>
    private void ReportShape(bool filled, bool stroked)
    {
        if (ShapeSink == null || _path.IsEmpty) return;
        if (_path.IsRectangle(out var rect))
        {
            ShapeSink.OnRectangle(rect, filled, stroked, _gs.Stroke.Width * _gs.Ctm.ExpansionFactor);
            return;
        }
        if (stroked && _path.VerbCount == 2 && _path.Verbs[0] == PathVerb.MoveTo &&
            _path.Verbs[1] == PathVerb.LineTo)
        {
            // Zero-height or zero-width rect written as m/l/S.
            var c = _path.Coordinates;
            // A minimum width of 0.5 keeps hairline rules from becoming zero-height rectangles.
            double w = Math.Max(0.5, _gs.Stroke.Width * _gs.Ctm.ExpansionFactor);
            var r = PdfRectangle.Normalised(c[0], c[1], c[2], c[3]);
            if (r.Height < 1e-6) r = new PdfRectangle(r.Left, r.Bottom - w / 2, r.Right, r.Top + w / 2);
            else if (r.Width < 1e-6) r = new PdfRectangle(r.Left - w / 2, r.Bottom, r.Right + w / 2, r.Top);
            else return;
            ShapeSink.OnRectangle(r, filled: false, stroked: true, w);
        }
    }

    private Matrix _tm = Matrix.Identity;
    private Matrix _tlm = Matrix.Identity;

    // Marked-content visibility stack.
    private readonly Stack<bool> _markedContent = new();

    // Maps pattern-space coordinates onto the device; set per page and per form, used to derive
    // the pattern matrix.
    private Matrix _patternBase = Matrix.Identity;

    public ContentRenderer(RenderContext ctx, Canvas canvas)
    {
        _ctx = ctx;
        _canvas = canvas;
        _diag = ctx.Diagnostics;
    }

    /// <summary>Executes a page content stream with the given initial CTM and resources.</summary>
    public void RenderPageContent(byte[] content, PdfDictionary? resources, in Matrix baseCtm)
    {
        // Each page starts from a fresh state whose CTM is the page transform; patterns are also
        // mapped from that space.
        _gs = new GraphicsState { Ctm = baseCtm };
        _patternBase = baseCtm;
        // Whatever was painted before a timeout or failure stays on the canvas; only a diagnostic
        // is added.
        try { Execute(content, resources); }
        catch (RenderTimeout) { _diag.Warn("Rendering stopped: time budget exceeded"); }
        catch (Exception ex) { _diag.Error("Rendering aborted: " + ex.GetType().Name + ": " + ex.Message); }
    }

    /// <summary>Executes one annotation appearance stream under a per-instance state; exceptions are
    /// contained here so a bad appearance stream does not abort the rest of the page.</summary>
    public void RenderForm(PdfStream form, in Matrix ctm, PdfDictionary? parentResources)
    {
        // Same reset as for a page, but the form's own matrix is the starting CTM and pattern
        // base.
        _gs = new GraphicsState { Ctm = ctm };
        _patternBase = ctm;
        try { DrawForm(form, parentResources, isolated: false); }
        catch (RenderTimeout) { _diag.Warn("Rendering stopped: time budget exceeded"); }
        catch (Exception ex) { _diag.Error("Annotation rendering aborted: " + ex.GetType().Name + ": " + ex.Message); }
    }

    private void Execute(byte[] content, PdfDictionary? resources)
    {
        // An empty dictionary stands in for missing resources, so every lookup below simply finds
        // nothing.
        resources ??= new PdfDictionary(_ctx.Document);
        // The parser needs this callback to know how many data bytes an inline image occupies, and
        // that length can depend on the page resources.
        var parser = new ContentParser(content, _ctx.Document, _diag,
            d => ImageDecoder.InlineImageLength(d, resources, _ctx.Document));
        // Records the saved-state depth at entry, so only states pushed by this stream are popped
        // at the end.
        int stackBase = _stack.Count;
        while (parser.TryNext(out var op))
        {
            // The clock is read only when the low eight bits of the count are zero, i.e. on every
            // 256th operator.
            if ((++_opCount & 0xFF) == 0 && _ctx.OutOfTime) throw new RenderTimeout();
            // A failing operator is reported and skipped; the timeout is rethrown so that every
            // nesting level unwinds to the public entry point.
            try { ExecuteOperator(op, resources); }
            catch (RenderTimeout) { throw; }
            catch (Exception ex)
            {
                // Report the failing operator with the first frame from this library and go on
                // with the next operator.
                string? fr = ex.StackTrace?.Split('\n').FirstOrDefault(l => l.Contains("Garrobex"))?.Trim();
                _diag.Warn($"Operator {op.Operator} failed: {ex.GetType().Name}: {ex.Message} {fr}", op.Offset);
            }
        }
        // Defensive: restore any q/Q imbalance.
        while (_stack.Count > stackBase) _gs = _stack.Pop();
    }

    // ------------------------------------------------------------------
    // Path construction.
    // ------------------------------------------------------------------

    private void MoveTo(double x, double y)
    {
        var (dx, dy) = _gs.Ctm.Transform(x, y);
        _path.MoveTo(dx, dy);
        _hasCurrentPoint = true;
        _startX = _curX = dx;
        _startY = _curY = dy;
    }

    private void LineTo(double x, double y)
    {
        var (dx, dy) = _gs.Ctm.Transform(x, y);
        // A lineto with no current point starts a subpath at its own target instead of drawing a
        // segment.
        if (!_hasCurrentPoint) { _path.MoveTo(dx, dy); _hasCurrentPoint = true; _startX = dx; _startY = dy; }
        else _path.LineTo(dx, dy);
        _curX = dx; _curY = dy;
    }

    private void CurveTo(double x1, double y1, double x2, double y2, double x3, double y3)
    {
        var (ax, ay) = _gs.Ctm.Transform(x1, y1);
        var (bx, by) = _gs.Ctm.Transform(x2, y2);
        var (cx, cy) = _gs.Ctm.Transform(x3, y3);
        // A curveto with no current point begins its subpath at the first control point.
        if (!_hasCurrentPoint)
        {
            _path.MoveTo(ax, ay);
            _hasCurrentPoint = true;
            _startX = ax; _startY = ay;
        }
        _path.CurveTo(ax, ay, bx, by, cx, cy);
        _curX = cx; _curY = cy;
    }

    /// <summary>
    /// Ends the path after painting, or for n. With painting disabled, any pending clip is dropped,
    /// so the clip never changes. An empty path with a pending clip passes null to `IntersectClip`.
    /// Rasterisation is skipped only for a rectangle path that covers the whole canvas while no
    /// clip is set yet, because such a clip would remove nothing.
    /// </summary>
    private void EndPath()
    {
        if (PaintingDisabled) { _pendingClip = null; }
        else if (_pendingClip is { } rule)
        {
            if (_path.IsEmpty) _gs.IntersectClip(null);
            else if (!_path.IsRectangle(out var r) || !IsPixelAligned(r) ||
                     _gs.Clip != null || !CoversCanvas(r))
                _gs.IntersectClip(_canvas.Rasterize(_path, rule, _gs.Clip, 0.2));
            _pendingClip = null;
        }
        // A fresh path after every paint or clip, so the next operator starts with no current
        // point.
        _path = new VectorPath();
        _hasCurrentPoint = false;
    }

    /// <summary>
    /// Compares in device pixels, so the rectangle must reach or pass all four canvas edges.
    /// </summary>
    private bool CoversCanvas(PdfRectangle r) =>
        r.Left <= 0 && r.Bottom <= 0 && r.Right >= _canvas.Width && r.Top >= _canvas.Height;

    private static bool IsPixelAligned(PdfRectangle r) => true;

    private void FillPath(FillRule rule)
    {
        if (_path.IsEmpty) return;
        // A null mask means nothing is painted; the path is still cleared later by `EndPath`.
        var m = _canvas.Rasterize(_path, rule, _gs.Clip, 0.2);
        if (m == null) return;
        PaintMask(m, stroke: false);
    }

    private void StrokePath()
    {
        if (_path.IsEmpty) return;
        var m = StrokeMask(_path, _gs);
        if (m == null) return;
        PaintMask(m, stroke: true);
    }

    /// <summary>Rasterises the stroke of a device-space path using gs's stroke style.</summary>
    private CoverageMask? StrokeMask(VectorPath devicePath, GraphicsState gs)
    {
        var ctm = gs.Ctm;
        double expansion = ctm.ExpansionFactor;
        // Pen width in device pixels. For example, width 3 under a CTM with expansion 0.4 gives
        // 1.2, which takes the device-space branch.
        double lw = gs.Stroke.Width * expansion;

        // Axis-aligned CTMs, thin strokes and singular matrices are stroked in device space with the
        // width scaled by the CTM; otherwise the stroke is built in user space so the pen follows the CTM.
        bool axisAligned = Math.Abs(Math.Abs(ctm.A) - Math.Abs(ctm.D)) < 1e-6 * Math.Max(1.0, Math.Abs(ctm.A)) &&
                           Math.Abs(Math.Abs(ctm.B) - Math.Abs(ctm.C)) < 1e-6 * Math.Max(1.0, Math.Abs(ctm.B));
        if (axisAligned || lw < 1.5 || !ctm.IsInvertible)
        {
            var s = gs.Stroke;
            // Dash lengths are in user units and are scaled to device units on a clone, so the
            // shared state is untouched. For example, [3 2] phase 1 at expansion 2 becomes [6 4]
            // phase 2.
            if (s.DashArray is { } da && expansion != 1.0)
            {
                s = s.Clone();
                s.DashArray = da.Select(d => d * expansion).ToArray();
                s.DashPhase *= expansion;
                // A dash pattern that collapses below a tenth of a pixel is drawn solid.
                if (s.DashArray.Sum() < 0.1)
                    s.DashArray = null;
            }
            return _canvas.RasterizeStroke(devicePath, s, lw, gs.Clip, 0.2);
        }
        // Maps the path back to user space. The flattening tolerance is divided by the expansion
        // so it stays about 0.2 pixel once mapped forward; for example, expansion 4 gives 0.05.
        var inv = ctm.Invert();
        var local = devicePath.Transform(in inv);
        double localTol = 0.2 / Math.Max(expansion, 1e-6);
        var polys = Stroker.Stroke(local.Flatten(localTol), gs.Stroke, gs.Stroke.Width);
        // Stroker output is in user space; each polygon point is put through the CTM in place
        // before rasterising.
        foreach (var p in polys)
        {
            for (int i = 0; i < p.Points.Count; i++)
            {
                var (dx, dy) = ctm.Transform(p.Points[i].X, p.Points[i].Y);
                p.Points[i] = (dx, dy);
            }
        }
        // The raster window is the canvas, narrowed to the clip mask's pixel bounds when a clip
        // exists.
        int x0 = 0, y0 = 0, w = _canvas.Width, h = _canvas.Height;
        if (gs.Clip != null)
        {
            x0 = Math.Max(0, gs.Clip.X); y0 = Math.Max(0, gs.Clip.Y);
            w = Math.Min(_canvas.Width, gs.Clip.Right) - x0;
            h = Math.Min(_canvas.Height, gs.Clip.Bottom) - y0;
        }
        return Rasterizer.Rasterize(polys, FillRule.NonZero, x0, y0, w, h);
    }

    private void PaintMask(CoverageMask mask, bool stroke)
    {
        // Fill and stroke each carry their own colour space, pattern and compositing parameters.
        var cs = stroke ? _gs.StrokeColorSpace : _gs.FillColorSpace;
        var pattern = stroke ? _gs.StrokePattern : _gs.FillPattern;
        var cp = stroke ? _gs.StrokeParams : _gs.FillParams;
        // A pattern colour space with no pattern selected paints nothing; a forced colour bypasses
        // patterns entirely.
        if (_forcedColor == null && cs.IsPattern)
        {
            if (pattern != null) PaintPattern(pattern, mask, in cp);
            return;
        }
        uint argb = _forcedColor ?? (stroke ? _gs.StrokeArgb : _gs.FillArgb);
        _canvas.FillMask(mask, new SolidPaint(argb), in cp);
    }

    // ------------------------------------------------------------------
    // Color spaces and color operators.
    // ------------------------------------------------------------------

    private void SetColorSpace(PdfName? name, PdfDictionary resources, bool stroke)
    {
        // Ignored under a forced colour; a name that cannot be parsed falls back to DeviceGray.
        if (name == null || _forcedColor != null) return;
        var cs = ColorSpace.Parse(name, resources, _ctx.Document, _diag) ?? ColorSpace.DeviceGray;
        if (stroke) _gs.SetStrokeColorSpace(cs); else _gs.SetFillColorSpace(cs);
    }

    /// <summary>
    /// Reads exactly as many operands as the space has components (3 for rg, 4 for k) and sets both
    /// the space and the colour.
    /// </summary>
    private void SetDevice(ColorSpace cs, ContentOperation op, bool stroke)
    {
        if (_forcedColor != null) return;
        var comps = new double[cs.Components];
        for (int i = 0; i < comps.Length; i++) comps[i] = op.Number(i);
        if (stroke) { _gs.SetStrokeColorSpace(cs); _gs.SetStrokeColor(comps); }
        else { _gs.SetFillColorSpace(cs); _gs.SetFillColor(comps); }
    }

    /// <summary>
    /// Handles sc/scn. In a pattern space, a trailing name selects the pattern from the Pattern
    /// resources, and the numbers before it become the colour for the pattern. Without a trailing
    /// name, nothing changes. In other spaces, missing components are zero-padded, so "0.5 sc"
    /// under DeviceRGB gives [0.5, 0, 0]; extra numbers are passed on unchanged.
    /// </summary>
    private void SetColor(ContentOperation op, PdfDictionary resources, bool stroke)
    {
        if (_forcedColor != null) return;
        var cs = stroke ? _gs.StrokeColorSpace : _gs.FillColorSpace;
        if (cs.IsPattern)
        {
            // Optional trailing pattern name, then colour for uncoloured patterns.
            if (op.Operands.Count > 0 && op.Operands[^1] is PdfName pn)
            {
                var pat = resources.GetDictionary((PdfName)"Pattern")?.Get(pn);
                if (pat is PdfDictionary or PdfStream)
                {
                    if (stroke) _gs.StrokePattern = pat; else _gs.FillPattern = pat;
                }
                else _diag.Warn("Pattern /" + pn.Value + " not found");
                // Non-number operands before the name are skipped; with no numbers, the previous
                // colour stays.
                var numbers = op.Operands.Take(op.Operands.Count - 1).OfType<PdfNumber>().Select(n => n.Value).ToArray();
                if (numbers.Length > 0)
                {
                    if (stroke) _gs.SetStrokeColor(numbers); else _gs.SetFillColor(numbers);
                }
            }
            return;
        }
        var values = op.Operands.OfType<PdfNumber>().Select(n => n.Value).ToArray();
        if (values.Length == 0) return;
        if (values.Length < cs.Components)
        {
            var padded = new double[cs.Components];
            Array.Copy(values, padded, values.Length);
            values = padded;
        }
        if (stroke) _gs.SetStrokeColor(values); else _gs.SetFillColor(values);
    }

    // ------------------------------------------------------------------
    // ExtGState, XObjects, shadings, soft masks.
    // ------------------------------------------------------------------

    private void ApplyExtGState(PdfName? name, PdfDictionary resources)
    {
        // Applies a named ExtGState entry by entry. Each value is resolved first, and an entry
        // whose value has the wrong type, or whose key is not listed, is ignored.
        if (name == null) return;
        var egs = resources.GetDictionary((PdfName)"ExtGState")?.GetDictionary(name);
        if (egs == null) { _diag.Warn("ExtGState /" + name.Value + " not found"); return; }
        foreach (var (key, raw) in egs)
        {
            var value = _ctx.Document.Resolve(raw);
            switch (key.Value)
            {
                // Line width is made non-negative; cap and join are clamped to 0–2; the miter
                // limit is at least 1.
                case "LW" when value is PdfNumber lw: _gs.Stroke.Width = Math.Abs(lw.Value); break;
                case "LC" when value is PdfNumber lc: _gs.Stroke.Cap = (LineCap)Math.Clamp(lc.IntValue, 0, 2); break;
                case "LJ" when value is PdfNumber lj: _gs.Stroke.Join = (LineJoin)Math.Clamp(lj.IntValue, 0, 2); break;
                case "ML" when value is PdfNumber ml: _gs.Stroke.MiterLimit = Math.Max(1.0, ml.Value); break;
                // Negative dash entries are dropped, and an empty or all-zero dash means solid.
                // For example, [[3 -1 0] 2] gives dashes [3 0] with phase 2; the phase defaults to
                // 0.
                case "D" when value is PdfArray da && da.Count > 0 && da.Get(0) is PdfArray dashArr:
                    double[] pattern = dashArr.ToDoubleArray().Where(v => v >= 0).ToArray();
                    _gs.Stroke.DashArray = pattern.Length > 0 && !pattern.All(v => v == 0) ? pattern : null;
                    _gs.Stroke.DashPhase = da.GetNumber(1, 0);
                    break;
                case "CA" when value is PdfNumber ca: _gs.StrokeAlpha = (float)Math.Clamp(ca.Value, 0.0, 1.0); break;
                case "ca" when value is PdfNumber ca: _gs.FillAlpha = (float)Math.Clamp(ca.Value, 0.0, 1.0); break;
                case "BM":
                    // Takes the mode as a name, or the first name of an array; anything
                    // unrecognised becomes Normal.
                    string? mode = value is PdfName mn ? mn.Value : (value as PdfArray)?.GetName(0)?.Value;
                    _gs.Blend = ParseBlendMode(mode);
                    break;
                case "SMask":
                    // A dictionary installs a new soft mask; any other value, such as a name,
                    // removes the current one.
                    if (value is PdfDictionary sm) SetSoftMask(sm);
                    else _gs.SoftMask = null;
                    break;
                // The font array holds the font dictionary then the size; a missing size keeps the
                // current one.
                case "Font" when value is PdfArray fontArr &&
                                 fontArr.Get(0) is PdfDictionary fd:
                    _gs.Font = _ctx.GetFont(fd);
                    _gs.FontSize = fontArr.GetNumber(1, _gs.FontSize);
                    break;
            }
        }
    }

    /// <summary>
    /// Null and unknown names map to Normal.
    /// </summary>
    private static BlendMode ParseBlendMode(string? name) => name switch
    {
        "Multiply" => BlendMode.Multiply,
        "Screen" => BlendMode.Screen,
        "Overlay" => BlendMode.Overlay,
        "Darken" => BlendMode.Darken,
        "Lighten" => BlendMode.Lighten,
        "ColorDodge" => BlendMode.ColorDodge,
        "ColorBurn" => BlendMode.ColorBurn,
        "HardLight" => BlendMode.HardLight,
        "SoftLight" => BlendMode.SoftLight,
        "Difference" => BlendMode.Difference,
        "Exclusion" => BlendMode.Exclusion,
        "Hue" => BlendMode.Hue,
        "Saturation" => BlendMode.Saturation,
        "Color" => BlendMode.Color,
        "Luminosity" => BlendMode.Luminosity,
        _ => BlendMode.Normal
    };

    /// <summary>
    /// Renders the soft-mask group into a canvas-sized offscreen bitmap, then turns each pixel into
    /// one byte of a full-canvas mask. With painting disabled, or past depth 10, the existing mask
    /// is left as it is. A missing group removes the mask.
    /// </summary>
    private void SetSoftMask(PdfDictionary sm)
    {
        if (PaintingDisabled) return;
        var group = sm.GetStream((PdfName)"G");
        if (group == null) { _gs.SoftMask = null; return; }
        if (_formDepth > 10) return;
        bool luminosity = sm.GetNameValue((PdfName)"S") == "Luminosity";
        var tr = PdfFunction.Parse(sm.GetRaw((PdfName)"TR"), _ctx.Document, _diag);

        var offscreen = new Bitmap(_canvas.Width, _canvas.Height);
        if (luminosity)
        {
            // The luminosity backdrop defaults to opaque black; BC overrides it only when the
            // group dictionary names a non-pattern colour space to convert it.
            uint bc = 0xFF000000;
            var gd = group.Dictionary.GetDictionary((PdfName)"Group");
            if (sm.GetArray((PdfName)"BC") is { } bca && gd != null)
            {
                var gCs = ColorSpace.Parse(gd.GetRaw((PdfName)"CS"), null, _ctx.Document, _diag);
                if (gCs is { IsPattern: false }) bc = gCs.ToArgb(bca.ToDoubleArray());
            }
            offscreen.Clear(bc);
        }

        // The nested renderer shares the context, is one level deeper, and continues the operator
        // count so the time check keeps its pace.
        var r = new ContentRenderer(_ctx, new Canvas(offscreen)) { _formDepth = _formDepth + 1, _opCount = _opCount };
        // The group is drawn under the current CTM into a canvas of the same size as the target.
        r._gs = new GraphicsState { Ctm = _gs.Ctm };
        r._patternBase = _patternBase;
        // A failed group still yields a mask from whatever was drawn before the failure; only the
        // timeout propagates.
        try { r.DrawForm(group, parentResources: null, isolated: true); }
        catch (RenderTimeout) { throw; }
        catch (Exception ex) { _diag.Warn("Soft mask failed: " + ex.Message); }

        var mask = new CoverageMask(0, 0, offscreen.Width, offscreen.Height, null);
        byte[]? lut = null;
        // The transfer function is sampled once into a 256-entry table, entry i holding TR(i/255)
        // as a byte.
        if (tr != null)
        {
            lut = new byte[256];
            for (int i = 0; i < 256; i++)
                lut[i] = ColorUtil.ToByte(tr.Evaluate(new[] { i / 255.0 })[0]);
        }
        var pixels = offscreen.Pixels;
        for (int i = 0; i < pixels.Length; i++)
        {
            uint px = pixels[i];
            int v;
            if (luminosity)
            {
                // Luminosity is over the straight-alpha value; a premultiplied average would
                // shrink toward black under partial coverage and wrongly mask out the edges.
                uint u = ColorUtil.Unpremultiply(px);
                // For example, opaque mid-grey (128,128,128) gives lum 128 and v 128; the same
                // colour at straight alpha 128 gives 128*128/255 = 64.
                int s = (int)(u >> 24);
                int lum = (int)(0.3 * ((u >> 16) & 0xFF) + 0.59 * ((u >> 8) & 0xFF) + 0.11 * (u & 0xFF));
                v = lum * s / 255;
            }
            else v = (int)(px >> 24);
            if (lut != null) v = lut[v];
            mask.Data[i] = (byte)v;
        }
        _gs.SoftMask = mask;
    }

    /// <summary>
    /// Handles Do. An XObject is skipped when optional content is respected and its OC entry is not
    /// visible. Image subtypes are drawn as images. A Form subtype, or anything with a BBox, is
    /// drawn as a form. PS is ignored silently, and other subtypes only produce a warning.
    /// </summary>
    private void DoXObject(PdfName? name, PdfDictionary resources)
    {
        if (name == null) return;
        var xo = resources.GetDictionary((PdfName)"XObject")?.GetStream(name);
        if (xo == null) { _diag.Warn("XObject /" + name.Value + " not found"); return; }
        if (_ctx.Options.RespectOptionalContent && xo.Dictionary.ContainsKey((PdfName)"OC") &&
            !_ctx.OptionalContent.IsVisible(xo.Dictionary.GetRaw((PdfName)"OC"))) return;
        string? sub = xo.Dictionary.GetNameValue(PdfName.Subtype);
        if (sub == "Image") DrawImage(xo, resources);
        else if (sub == "Form" || xo.Dictionary.ContainsKey((PdfName)"BBox")) DrawForm(xo, resources, isolated: false);
        else if (sub != "PS") _diag.Warn("XObject /" + name.Value + " has unknown subtype /" + sub);
    }

    private void DrawImage(PdfStream stream, PdfDictionary? resources)
    {
        // With painting disabled, the image is still decoded when an image sink wants it.
        if (PaintingDisabled && ImageSink == null) return;
        var img = _ctx.GetImage(stream, resources);
        if (img == null) return;
        DrawDecodedImage(img);
    }

    private void DrawInlineImage(InlineImage inline, PdfDictionary resources)
    {
        if (PaintingDisabled && ImageSink == null) return;
        var img = ImageDecoder.DecodeInline(inline.Dictionary, inline.Data, resources, _ctx.Document, _diag);
        if (img == null) return;
        DrawDecodedImage(img);
    }

    private void DrawDecodedImage(DecodedImage img)
    {
        // The sink sees every decoded image with the current CTM, before the painting check.
        ImageSink?.OnImage(img.Bitmap, in _gs.Ctm, img.IsStencil, _forcedColor ?? _gs.FillArgb);
        if (PaintingDisabled) return;
        var cp = _gs.FillParams;
        if (img.IsStencil)
        {
            // A stencil mask under a pattern fill: the unit square, which the CTM maps onto the
            // image, is rasterised. Each pixel's coverage is scaled by the stencil's alpha,
            // sampled through the inverse CTM, and the pattern is painted through the result. For
            // example, coverage 200 with stencil alpha 128 gives 200*128/255 = 100.
            if (_forcedColor == null && _gs.FillColorSpace.IsPattern && _gs.FillPattern != null)
            {
                // Pattern clipped to the unit square, painted only where the stencil mask is set.
                var unit = new VectorPath();
                unit.Rectangle(0, 0, 1, 1);
                var areaMask = _canvas.Rasterize(unit.Transform(in _gs.Ctm), FillRule.NonZero, _gs.Clip, 0.2);
                if (areaMask == null) return;
                var inv = _gs.Ctm.Invert();
                var src = new ImagePaint(img.Bitmap, in inv, true);
                var buf = new uint[areaMask.Width];
                for (int y = 0; y < areaMask.Height; y++)
                {
                    src.Shade(areaMask.Y + y, areaMask.X, buf);
                    for (int x = 0; x < areaMask.Width; x++)
                        areaMask.Data[y * areaMask.Width + x] = (byte)(areaMask.Data[y * areaMask.Width + x] * (buf[x] >>> 24) / 255);
                }
                PaintPattern(_gs.FillPattern, areaMask, in cp);
                return;
            }
            _canvas.DrawStencil(img.Bitmap, in _gs.Ctm, new SolidPaint(_forcedColor ?? _gs.FillArgb),
                img.Interpolate, in cp);
            return;
        }
        _canvas.DrawImage(img.Bitmap, in _gs.Ctm, img.Interpolate, in cp);
    }

    /// <summary>Integer intersection of the current clip and an optional extra mask (usually the
    /// shading bbox raster), clamped to the canvas.</summary>
    private (int X, int Y, int W, int H) ClipBounds(CoverageMask? extra = null)
    {
        int x0 = 0, y0 = 0, x1 = _canvas.Width, y1 = _canvas.Height;
        foreach (var m in new[] { _gs.Clip, extra })
        {
            if (m == null) continue;
            x0 = Math.Max(x0, m.X); y0 = Math.Max(y0, m.Y);
            x1 = Math.Min(x1, m.Right); y1 = Math.Min(y1, m.Bottom);
        }
        return (x0, y0, Math.Max(0, x1 - x0), Math.Max(0, y1 - y0));
    }

    /// <summary>
    /// Handles sh: paints a named shading over the clip, or over the whole canvas when there is no
    /// clip. The paint is built only for the clip bounds, and nothing is drawn when they are empty.
    /// A shading BBox is mapped through the CTM and replaces the painted area.
    /// </summary>
    private void DoShading(PdfName? name, PdfDictionary resources)
    {
        if (name == null) return;
        var sh = resources.GetDictionary((PdfName)"Shading")?.Get(name);
        var shDict = sh as PdfDictionary ?? (sh as PdfStream)?.Dictionary;
        if (shDict == null) { _diag.Warn("Shading /" + name.Value + " not found"); return; }
        var bounds = ClipBounds();
        if (bounds.W <= 0 || bounds.H <= 0) return;
        var paint = Shading.CreatePaint(shDict, sh as PdfStream, in _gs.Ctm, resources, _ctx.Document, _diag, bounds);
        if (paint == null) return;
        var area = _gs.Clip ?? CoverageMask.Full(0, 0, _canvas.Width, _canvas.Height);
        if (PdfRectangle.FromArray(shDict.GetArray((PdfName)"BBox")) is { } bb)
        {
            var unit = new VectorPath();
            unit.Rectangle(bb.Left, bb.Bottom, bb.Width, bb.Height);
            var bbMask = _canvas.Rasterize(unit.Transform(in _gs.Ctm), FillRule.NonZero, _gs.Clip, 0.2);
            if (bbMask == null) return;
            area = bbMask;
        }
        var cp = _gs.FillParams;
        // When the area is the clip mask itself, the clip is left out of the parameters so it is
        // not applied twice; otherwise the clip goes into the parameters.
        _canvas.FillMask(area, paint, cp with { Clip = ReferenceEquals(area, _gs.Clip) ? null : _gs.Clip });
    }

    // ------------------------------------------------------------------
    // Patterns.
    // ------------------------------------------------------------------

    private void RunPatternCell(byte[] content, PdfDictionary? resources, Matrix cellCtm,
        PdfRectangle bb, CoverageMask clipArea, in CompositeParams cp, uint? forced)
    {
        var saved = _gs;
        int savedStackCount = _stack.Count;
        var savedPath = _path;
        bool savedHasPt = _hasCurrentPoint;
        var savedPending = _pendingClip;
        var savedTm = _tm; var savedTlm = _tlm;
        var savedForced = _forcedColor;
        var savedBase = _patternBase;
        try
        {
            _formDepth++;
            var gs = new GraphicsState
            {
                Ctm = cellCtm, FillAlpha = cp.Alpha, StrokeAlpha = cp.Alpha,
                Blend = cp.Mode, SoftMask = cp.SoftMask
            };
            var clip = new VectorPath();
            clip.Rectangle(bb.Left, bb.Bottom, bb.Width, bb.Height);
            var bbMask = _canvas.Rasterize(clip.Transform(in cellCtm), FillRule.NonZero, clipArea, 0.2);
            if (bbMask == null) return;
            gs.Clip = clipArea.Intersect(bbMask);
            if (gs.Clip.IsEmpty) return;
            if (forced is { } f) { gs.FillArgb = f; gs.StrokeArgb = f; }
            _gs = gs;
            _forcedColor = forced;
            // Coordinates inside the cell are in pattern space.
            _patternBase = cellCtm;
            _path = new VectorPath();
            _hasCurrentPoint = false;
            _pendingClip = null;
            Execute(content, resources);
        }
        finally
        {
            _formDepth--;
            while (_stack.Count > savedStackCount) _stack.Pop();
            _gs = saved;
            _path = savedPath;
            _hasCurrentPoint = savedHasPt;
            _pendingClip = savedPending;
            _tm = savedTm; _tlm = savedTlm;
            _forcedColor = savedForced;
            _patternBase = savedBase;
        }
    }

    /// <summary>
    /// Thrown by `Execute` when the time budget runs out. Operator and soft-mask handlers rethrow
    /// it, so only the public entry points stop it.
    /// </summary>
    private sealed class RenderTimeout : Exception
    {
    }

    /// <summary>
    /// Repeats a rendered tile. Each device pixel centre is mapped into pattern space and wrapped
    /// into [0, step) from the tile origin, then scaled to a tile pixel. For example, with step 10,
    /// a 20-pixel tile and origin 0, px=-3 wraps to 7 and reads tx=14. A zero step leaves the wrap
    /// undefined.
    /// </summary>
    private sealed class TilingPaint : Paint
    {
        private readonly Bitmap _tile;
        private readonly Matrix _deviceToPattern;
        private readonly double _x0, _y0, _xs, _ys;

        public TilingPaint(Bitmap tile, Matrix deviceToPattern, double x0, double y0, double xs, double ys)
        {
            _tile = tile;
            _deviceToPattern = deviceToPattern;
            _x0 = x0; _y0 = y0; _xs = xs; _ys = ys;
        }

        public override void Shade(int y, int x0, Span<uint> dest)
        {
            for (int i = 0; i < dest.Length; i++)
            {
                var (px, py) = _deviceToPattern.Transform(x0 + i + 0.5, y + 0.5);
                double u = (px - _x0) % _xs; if (u < 0) u += _xs;
                double v = (py - _y0) % _ys; if (v < 0) v += _ys;
                int tx = Math.Clamp((int)(u / _xs * _tile.Width), 0, _tile.Width - 1);
                int ty = Math.Clamp((int)(v / _ys * _tile.Height), 0, _tile.Height - 1);
                dest[i] = ColorUtil.Unpremultiply(_tile.Pixels[ty * _tile.Width + tx]);
            }
        }
    }

    /// <summary>
    /// Handles Tf. The size and name are stored even when the font is missing, in which case the
    /// shared Helvetica fallback is used and a warning is issued.
    /// </summary>
    private void SelectFont(PdfName? name, double size, PdfDictionary resources)
    {
        _gs.FontSize = size;
        _gs.FontName = name;
        var fontEntry = name == null ? null : resources.GetDictionary((PdfName)"Font")?.GetDictionary(name);
        if (fontEntry == null)
        {
            _diag.Warn("Font /" + name?.Value + " not found in resources; using Helvetica");
            _gs.Font = FallbackFont();
            return;
        }
        _gs.Font = _ctx.GetFont(fontEntry);
    }

    /// <summary>
    /// Builds a Type1 Helvetica font dictionary once and loads it through the context, like any
    /// page font.
    /// </summary>
    private PdfFont FallbackFont()
    {
        if (_fallbackFont != null) return _fallbackFont;
        var d = new PdfDictionary(_ctx.Document);
        d.Set(PdfName.Type, "Font");
        d.Set(PdfName.Subtype, "Type1");
        d.Set((PdfName)"BaseFont", "Helvetica");
        return _fallbackFont = _ctx.GetFont(d);
    }

    /// <summary>Flushes the accumulated text-clipping masks into the clip: the glyph masks are unioned
    /// and intersected with the clip as a single object, so anti-aliasing is applied once
    /// regardless of overlap count.</summary>
    private void EndText()
    {
        if (_textClipActive)
        {
            if (_textClipMasks is { Count: > 0 } masks)
            {
                // For example, two glyphs each covering a pixel at 128 leave 128 there, not 255.
                var acc = new CoverageMask(0, 0, _canvas.Width, _canvas.Height, null);
                foreach (var m in masks)
                    // Per-pixel maximum: summing would compound anti-aliasing where glyphs overlap.
                    for (int y = Math.Max(0, m.Y); y < Math.Min(_canvas.Height, m.Bottom); y++)
                        for (int x = Math.Max(0, m.X); x < Math.Min(_canvas.Width, m.Right); x++)
                        {
                            byte v = m.Data[(y - m.Y) * m.Width + (x - m.X)];
                            ref byte d = ref acc.Data[y * acc.Width + x];
                            if (v > d) d = v;
                        }
                _gs.IntersectClip(acc);
            }
            else _gs.IntersectClip(null);
        }
        _textClipActive = false;
        _textClipMasks = null;
    }

    /// <summary>Returns a coverage mask for the given glyph path transformed by matrix m.
    /// Large glyphs are rasterised directly. Otherwise the glyph is rasterised once per linear part
    /// and quarter-pixel phase, cached, and translated to its integer-pixel position.
    /// Returns null when the glyph lies outside the clip or the canvas.
    /// </summary>
    private CoverageMask? GlyphMask(PdfFont font, in GlyphCode g, VectorPath path, in Matrix m)
    {
        // Rasterised directly when the matrix scales area by more than 160², e.g. a uniform scale
        // of 200.
        if (Math.Sqrt(Math.Abs(m.Determinant)) > 160)
            return _canvas.Rasterize(path.Transform(in m), FillRule.NonZero, _gs.Clip, 0.2);
        // Splits the translation into whole pixels and a quarter-pixel phase. For example, E=10.6
        // gives fx=10 and lx=2, since 0.6*4=2.4 truncates to 2.
        double fx = Math.Floor(m.E), fy = Math.Floor(m.F);
        int lx = (int)((m.E - fx) * 4), ly = (int)((m.F - fy) * 4);
        // Type0 fonts are keyed by CID, others by code. The linear part is quantised to 1/256, so
        // matrices that differ by less than that share a cached mask.
        var key = new RenderContext.GlyphKey(font, (int)(font.IsType0 ? (uint)g.Cid : g.Code),
            Q(m.A), Q(m.B), Q(m.C), Q(m.D), lx, ly);
        var local = new Matrix(m.A, m.B, m.C, m.D, lx / 4.0, ly / 4.0);
        var src = _ctx.GetGlyphMask(key, () => Rasterizer.Rasterize(
            path.Transform(in local).Flatten(0.15), FillRule.NonZero, -512, -512, 1536, 1536));
        int Q(double v) => (int)Math.Round(v * 256);
        if (src == null) return null;
        var abs = new CoverageMask(src.X + (int)fx, src.Y + (int)fy, src.Width, src.Height, src.Data);
        // Glyphs entirely outside the clip's bounds, or entirely off the canvas, return null;
        // partly visible ones are returned whole.
        if (_gs.Clip != null &&
            (abs.Right <= _gs.Clip.X || abs.X >= _gs.Clip.Right ||
             abs.Bottom <= _gs.Clip.Y || abs.Y >= _gs.Clip.Bottom)) return null;
        return abs.Right <= 0 || abs.X >= _canvas.Width ||
               abs.Bottom <= 0 || abs.Y >= _canvas.Height ? null : abs;
    }
}
