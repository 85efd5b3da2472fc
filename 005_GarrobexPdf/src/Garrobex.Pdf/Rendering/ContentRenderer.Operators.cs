using Garrobex.Pdf.Color;
using Garrobex.Pdf.Content;
using Garrobex.Pdf.Fonts;
using Garrobex.Pdf.Graphics;
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Text;

namespace Garrobex.Pdf.Rendering;

public sealed partial class ContentRenderer
{
    /// <summary>Deepest nesting of form XObjects, soft-mask groups and pattern cells that is still drawn.</summary>
    private const int MaxFormDepth = 12;

    /// <summary>Stack depth at which the stream being executed started: its Q never pops the caller's states.</summary>
    private int _stackFloor;

    /// <summary>Whether drawing operators paint: painting is on and no hidden optional content is open.</summary>
    private bool Painting => !PaintingDisabled && _hiddenDepth == 0;

    private void ExecuteOperator(ContentOperation op, PdfDictionary resources)
    {
        switch (op.Operator)
        {
            // ---------------------------------------------------------- graphics state
            case "q":
                _stack.Push(_gs.Clone());
                break;
            case "Q":
                if (_stack.Count > _stackFloor) _gs = _stack.Pop();
                break;
            case "cm":
                _gs.Ctm = OperandMatrix(op) * _gs.Ctm;
                break;
            case "w":
                _gs.Stroke.Width = Math.Abs(op.Number(0));
                break;
            case "J":
                _gs.Stroke.Cap = (LineCap)Math.Clamp((int)op.Number(0), 0, 2);
                break;
            case "j":
                _gs.Stroke.Join = (LineJoin)Math.Clamp((int)op.Number(0), 0, 2);
                break;
            case "M":
                _gs.Stroke.MiterLimit = Math.Max(1.0, op.Number(0));
                break;
            case "d":
                if (op.Operands.Count > 0 && op.Operands[0] is PdfArray dash)
                {
                    double[] pattern = dash.ToDoubleArray().Where(v => v >= 0).ToArray();
                    _gs.Stroke.DashArray = pattern.Length > 0 && !pattern.All(v => v == 0) ? pattern : null;
                    _gs.Stroke.DashPhase = op.Number(1);
                }
                break;
            case "gs":
                ApplyExtGState(op.Name(0), resources);
                break;
            case "ri":
            case "i":
                break;

            // ---------------------------------------------------------- path construction
            case "m":
                MoveTo(op.Number(0), op.Number(1));
                break;
            case "l":
                LineTo(op.Number(0), op.Number(1));
                break;
            case "c":
                CurveTo(op.Number(0), op.Number(1), op.Number(2), op.Number(3), op.Number(4), op.Number(5));
                break;
            case "v":
            {
                // The first control point is the current point.
                var (bx, by) = _gs.Ctm.Transform(op.Number(0), op.Number(1));
                var (cx, cy) = _gs.Ctm.Transform(op.Number(2), op.Number(3));
                if (!_hasCurrentPoint) { MoveTo(op.Number(0), op.Number(1)); }
                _path.CurveTo(_curX, _curY, bx, by, cx, cy);
                _curX = cx; _curY = cy;
                break;
            }
            case "y":
                CurveTo(op.Number(0), op.Number(1), op.Number(2), op.Number(3), op.Number(2), op.Number(3));
                break;
            case "h":
                ClosePath();
                break;
            case "re":
            {
                double x = op.Number(0), y = op.Number(1), w = op.Number(2), h = op.Number(3);
                MoveTo(x, y);
                LineTo(x + w, y);
                LineTo(x + w, y + h);
                LineTo(x, y + h);
                ClosePath();
                break;
            }

            // ---------------------------------------------------------- path painting and clipping
            case "S": PaintPath(fill: null, stroke: true); break;
            case "s": ClosePath(); PaintPath(fill: null, stroke: true); break;
            case "f":
            case "F": PaintPath(FillRule.NonZero, stroke: false); break;
            case "f*": PaintPath(FillRule.EvenOdd, stroke: false); break;
            case "B": PaintPath(FillRule.NonZero, stroke: true); break;
            case "B*": PaintPath(FillRule.EvenOdd, stroke: true); break;
            case "b": ClosePath(); PaintPath(FillRule.NonZero, stroke: true); break;
            case "b*": ClosePath(); PaintPath(FillRule.EvenOdd, stroke: true); break;
            case "n": EndPath(); break;
            case "W": _pendingClip = FillRule.NonZero; break;
            case "W*": _pendingClip = FillRule.EvenOdd; break;

            // ---------------------------------------------------------- colour
            case "CS": SetColorSpace(op.Name(0), resources, stroke: true); break;
            case "cs": SetColorSpace(op.Name(0), resources, stroke: false); break;
            case "SC":
            case "SCN": SetColor(op, resources, stroke: true); break;
            case "sc":
            case "scn": SetColor(op, resources, stroke: false); break;
            case "G": SetDevice(ColorSpace.DeviceGray, op, stroke: true); break;
            case "g": SetDevice(ColorSpace.DeviceGray, op, stroke: false); break;
            case "RG": SetDevice(ColorSpace.DeviceRGB, op, stroke: true); break;
            case "rg": SetDevice(ColorSpace.DeviceRGB, op, stroke: false); break;
            case "K": SetDevice(ColorSpace.DeviceCMYK, op, stroke: true); break;
            case "k": SetDevice(ColorSpace.DeviceCMYK, op, stroke: false); break;

            // ---------------------------------------------------------- external objects, shadings, inline images
            case "Do":
                if (_hiddenDepth == 0) DoXObject(op.Name(0), resources);
                break;
            case "sh":
                if (Painting) DoShading(op.Name(0), resources);
                break;
            case "BI":
                if (_hiddenDepth == 0 && op.InlineImage is { } inline) DrawInlineImage(inline, resources);
                break;

            // ---------------------------------------------------------- text objects and text state
            case "BT":
                _tm = _tlm = Matrix.Identity;
                break;
            case "ET":
                EndText();
                break;
            case "Tc": _gs.CharSpacing = op.Number(0); break;
            case "Tw": _gs.WordSpacing = op.Number(0); break;
            case "Tz": _gs.HorizontalScale = op.Number(0, 100) / 100; break;
            case "TL": _gs.Leading = op.Number(0); break;
            case "Tf": SelectFont(op.Name(0), op.Number(1), resources); break;
            case "Tr": _gs.RenderMode = Math.Clamp((int)op.Number(0), 0, 7); break;
            case "Ts": _gs.Rise = op.Number(0); break;
            case "Td":
                MoveText(op.Number(0), op.Number(1));
                break;
            case "TD":
                _gs.Leading = -op.Number(1);
                MoveText(op.Number(0), op.Number(1));
                break;
            case "Tm":
                _tm = _tlm = OperandMatrix(op);
                break;
            case "T*":
                MoveText(0, -_gs.Leading);
                break;

            // ---------------------------------------------------------- text showing
            case "Tj":
                if (op.Operands.Count > 0 && op.Operands[^1] is PdfString tj) ShowText(tj.Bytes, op, -1, resources);
                break;
            case "'":
                MoveText(0, -_gs.Leading);
                if (op.Operands.Count > 0 && op.Operands[^1] is PdfString q1) ShowText(q1.Bytes, op, -1, resources);
                break;
            case "\"":
                _gs.WordSpacing = op.Number(0);
                _gs.CharSpacing = op.Number(1);
                MoveText(0, -_gs.Leading);
                if (op.Operands.Count > 2 && op.Operands[2] is PdfString q2) ShowText(q2.Bytes, op, -1, resources);
                break;
            case "TJ":
                if (op.Operands.Count > 0 && op.Operands[^1] is PdfArray parts)
                {
                    for (int e = 0; e < parts.Count; e++)
                    {
                        switch (parts.Get(e))
                        {
                            case PdfString s: ShowText(s.Bytes, op, e, resources); break;
                            case PdfNumber n: AdjustText(n.Value); break;
                        }
                    }
                }
                break;

            // ---------------------------------------------------------- Type 3 glyph metrics
            case "d0":
                break;
            case "d1":
                // A d1 glyph is a shape only: it is painted in the colour current where the glyph is shown.
                if (_type3Depth > 0) _forcedColor ??= _gs.FillArgb;
                break;

            // ---------------------------------------------------------- marked content
            case "BMC":
                _markedContent.Push(true);
                break;
            case "BDC":
                BeginMarkedContent(op, resources);
                break;
            case "EMC":
                if (_markedContent.Count > 0 && !_markedContent.Pop()) _hiddenDepth--;
                break;
            case "MP":
            case "DP":
            case "BX":
            case "EX":
                break;
        }
    }

    private static Matrix OperandMatrix(ContentOperation op) =>
        new(op.Number(0, 1), op.Number(1), op.Number(2), op.Number(3, 1), op.Number(4), op.Number(5));

    private void ClosePath()
    {
        if (!_hasCurrentPoint) return;
        _path.Close();
        _curX = _startX; _curY = _startY;
    }

    /// <summary>Fills and/or strokes the current path, then ends it (which applies a pending clip).</summary>
    private void PaintPath(FillRule? fill, bool stroke)
    {
        if (_hiddenDepth == 0) ReportShape(fill != null, stroke);
        if (Painting)
        {
            if (fill is { } rule) FillPath(rule);
            if (stroke) StrokePath();
        }
        EndPath();
    }

    // ------------------------------------------------------------------
    // Marked content and optional content.
    // ------------------------------------------------------------------

    private void BeginMarkedContent(ContentOperation op, PdfDictionary resources)
    {
        bool visible = true;
        if (op.Name(0)?.Value == "OC" && _ctx.Options.RespectOptionalContent && op.Operands.Count > 1)
        {
            // The property list is inline or named in the /Properties resource.
            var props = op.Operands[1] is PdfName pn
                ? resources.GetDictionary("Properties")?.GetRaw(pn)
                : op.Operands[1];
            visible = _ctx.OptionalContent.IsVisible(props);
        }
        _markedContent.Push(visible);
        if (!visible) _hiddenDepth++;
    }

    // ------------------------------------------------------------------
    // Text.
    // ------------------------------------------------------------------

    private void MoveText(double tx, double ty)
    {
        _tlm = Matrix.Translation(tx, ty) * _tlm;
        _tm = _tlm;
    }

    /// <summary>A TJ number: moves the text position back by thousandths of the font size.</summary>
    private void AdjustText(double amount)
    {
        double d = -amount / 1000 * _gs.FontSize;
        if (_gs.Font?.IsVertical == true) _tm = Matrix.Translation(0, d) * _tm;
        else _tm = Matrix.Translation(d * _gs.HorizontalScale, 0) * _tm;
    }

    /// <summary>
    /// Shows one string: every glyph is painted (or added to the text clip) by the render mode, reported to the
    /// text sink with its source position, and the text matrix advances by its width and spacing (§9.4.4).
    /// </summary>
    private void ShowText(byte[] bytes, ContentOperation op, int element, PdfDictionary resources)
    {
        var font = _gs.Font ??= FallbackFont();
        double fs = _gs.FontSize, th = _gs.HorizontalScale;
        int mode = _gs.RenderMode;
        bool fill = mode is 0 or 2 or 4 or 6, stroke = mode is 1 or 2 or 5 or 6, clip = mode >= 4;
        if (clip && !PaintingDisabled) _textClipActive = true;
        var (ascent, descent) = font.AscentDescent;
        int byteIndex = 0;
        foreach (var g in font.Decode(bytes))
        {
            double w0 = font.IsType3 ? font.WidthOfCode(g.Code, g.NumBytes) : g.Width;
            var textMatrix = new Matrix(fs * th, 0, 0, fs, 0, _gs.Rise) * _tm;
            var trm = textMatrix * _gs.Ctm;
            // Vertical writing: the glyph's origin sits at half its width and 0.88 em above the position.
            var glyphMatrix = font.IsVertical ? Matrix.Translation(-w0 / 2, -0.88) * trm : trm;

            if (TextSink != null && _hiddenDepth == 0)
            {
                var source = new GlyphSource(op.Offset, op.EndOffset, op.Operator, element, byteIndex, g.NumBytes,
                    _formDepth, _gs.FontName?.Value ?? "", _forcedColor ?? _gs.FillArgb, _gs.CharSpacing,
                    _gs.WordSpacing, th, _gs.Rise, _gs.Ctm, textMatrix, g.Code, _contentStream);
                TextSink.OnGlyph(font.ToUnicode(g) ?? "", in glyphMatrix, w0, ascent, descent, font, fs, mode, in source);
            }

            if (font.IsType3)
            {
                if (Painting && mode != 3 && mode != 7) DrawType3Glyph(font, g, glyphMatrix, resources);
            }
            else if (!PaintingDisabled && (clip || (_hiddenDepth == 0 && (fill || stroke))) &&
                     font.GetGlyphPath(g) is { IsEmpty: false } path)
            {
                CoverageMask? mask = fill && _hiddenDepth == 0 || clip ? GlyphMask(font, g, path, in glyphMatrix) : null;
                if (fill && _hiddenDepth == 0 && mask != null) PaintMask(mask, stroke: false);
                if (stroke && _hiddenDepth == 0 && StrokeMask(path.Transform(in glyphMatrix), _gs) is { } sm)
                    PaintMask(sm, stroke: true);
                if (clip && mask != null) (_textClipMasks ??= new()).Add(mask);
            }

            // Advance (§9.4.4): word spacing applies to the single-byte code 32 only.
            double spacing = _gs.CharSpacing + (g.IsWordSpace ? _gs.WordSpacing : 0);
            if (font.IsVertical) _tm = Matrix.Translation(0, -fs + spacing) * _tm;
            else _tm = Matrix.Translation((w0 * fs + spacing) * th, 0) * _tm;
            byteIndex += g.NumBytes;
        }
    }

    /// <summary>Runs a Type 3 glyph procedure with the glyph space (FontMatrix) mapped through the text rendering matrix.</summary>
    private void DrawType3Glyph(PdfFont font, in GlyphCode g, in Matrix trm, PdfDictionary resources)
    {
        if (_type3Depth >= 4) return;
        var proc = font.Type3CharProc((int)g.Code);
        if (proc == null) return;
        var ctm = font.Type3Matrix * trm;
        RunNested(proc, font.Type3Resources ?? resources, () =>
        {
            _gs.Ctm = ctm;
            _patternBase = ctm;
            _type3Depth++;
        }, () => _type3Depth--);
    }

    /// <summary>
    /// Executes a content stream of its own (glyph procedure, form) on a copy of the graphics state, saving and
    /// restoring the interpreter state around it. <paramref name="enter"/> adjusts the copy before execution.
    /// </summary>
    private void RunNested(PdfStream stream, PdfDictionary? resources, Action enter, Action leave)
    {
        var savedGs = _gs;
        int savedFloor = _stackFloor, savedMarked = _markedContent.Count;
        var savedPath = _path;
        bool savedHasPt = _hasCurrentPoint;
        var savedPending = _pendingClip;
        var savedTm = _tm; var savedTlm = _tlm;
        var savedForced = _forcedColor;
        var savedBase = _patternBase;
        var savedStream = _contentStream;
        bool savedTextClip = _textClipActive;
        var savedTextMasks = _textClipMasks;
        try
        {
            _gs = _gs.Clone();
            _stackFloor = _stack.Count;
            _path = new VectorPath();
            _hasCurrentPoint = false;
            _pendingClip = null;
            _textClipActive = false;
            _textClipMasks = null;
            _contentStream = stream;
            enter();
            Execute(stream.GetDecodedData(_diag), resources);
        }
        finally
        {
            leave();
            while (_markedContent.Count > savedMarked)
                if (!_markedContent.Pop()) _hiddenDepth--;
            _gs = savedGs;
            _stackFloor = savedFloor;
            _path = savedPath;
            _hasCurrentPoint = savedHasPt;
            _pendingClip = savedPending;
            _tm = savedTm; _tlm = savedTlm;
            _forcedColor = savedForced;
            _patternBase = savedBase;
            _contentStream = savedStream;
            _textClipActive = savedTextClip;
            _textClipMasks = savedTextMasks;
        }
    }

    // ------------------------------------------------------------------
    // Form XObjects and transparency groups.
    // ------------------------------------------------------------------

    /// <summary>
    /// Runs a form XObject (§8.10): its /Matrix on top of the CTM, its /BBox as a clip, its /Resources (else the
    /// parent's). A transparency group (§11.6.6) that has to be composited as a whole (group alpha, blend mode,
    /// soft mask, or /I true) is drawn into an offscreen layer that is then composited onto the canvas.
    /// <paramref name="isolated"/> says the caller already gives the group a target of its own.
    /// </summary>
    private void DrawForm(PdfStream form, PdfDictionary? parentResources, bool isolated)
    {
        if (_formDepth >= MaxFormDepth) { _diag.Warn("Form XObjects nested too deeply"); return; }
        var dict = form.Dictionary;
        var group = dict.GetDictionary("Group");
        if (!isolated && !PaintingDisabled && group?.GetNameValue(PdfName.S) == "Transparency" &&
            (_gs.FillAlpha < 1 || _gs.Blend != BlendMode.Normal || _gs.SoftMask != null || group.GetBool("I")))
        {
            DrawGroupLayer(form, parentResources);
            return;
        }

        var resources = dict.GetDictionary(PdfName.Resources) ?? parentResources;
        var ctm = (Matrix.FromArray(dict.GetArray("Matrix")) ?? Matrix.Identity) * _gs.Ctm;
        RunNested(form, resources, () =>
        {
            _gs.Ctm = ctm;
            _patternBase = ctm;
            _formDepth++;
            if (!PaintingDisabled && PdfRectangle.FromArray(dict.GetArray("BBox")) is { } bb)
            {
                var box = new VectorPath();
                box.Rectangle(bb.Left, bb.Bottom, bb.Width, bb.Height);
                _gs.IntersectClip(_canvas.Rasterize(box.Transform(in ctm), FillRule.NonZero, _gs.Clip, 0.2));
            }
        }, () => _formDepth--);
    }

    /// <summary>Draws a transparency group into a transparent layer and composites the layer with the current
    /// alpha, blend mode and soft mask; inside the group these start from their initial values.</summary>
    private void DrawGroupLayer(PdfStream form, PdfDictionary? parentResources)
    {
        var layer = new Bitmap(_canvas.Width, _canvas.Height);
        var inner = _gs.Clone();
        inner.FillAlpha = inner.StrokeAlpha = 1;
        inner.Blend = BlendMode.Normal;
        inner.SoftMask = null;
        var r = new ContentRenderer(_ctx, new Canvas(layer))
        {
            TextSink = TextSink, ImageSink = ImageSink, ShapeSink = ShapeSink,
            _gs = inner, _patternBase = _patternBase, _formDepth = _formDepth, _type3Depth = _type3Depth,
            _patternDepth = _patternDepth, _opCount = _opCount, _forcedColor = _forcedColor,
            _contentStream = _contentStream,
        };
        r.DrawForm(form, parentResources, isolated: true);
        _opCount = r._opCount;
        // The layer is already cut to the clip.
        _canvas.DrawLayer(layer, new CompositeParams
        {
            Alpha = _gs.FillAlpha, Mode = _gs.Blend, Clip = null, SoftMask = _gs.SoftMask
        });
    }

    // ------------------------------------------------------------------
    // Patterns.
    // ------------------------------------------------------------------

    /// <summary>
    /// Paints the area of <paramref name="mask"/> with a pattern (§8.7): a shading pattern through its shading's
    /// paint, a tiling pattern by rendering one cell into a tile that <see cref="TilingPaint"/> repeats.
    /// The pattern matrix maps pattern space onto the space of the content stream that uses it.
    /// </summary>
    private void PaintPattern(PdfObject pattern, CoverageMask mask, in CompositeParams cp)
    {
        var dict = pattern as PdfDictionary ?? (pattern as PdfStream)?.Dictionary;
        if (dict == null || _patternDepth >= 4) return;
        var patternToDevice = (Matrix.FromArray(dict.GetArray("Matrix")) ?? Matrix.Identity) * _patternBase;
        if (!patternToDevice.IsInvertible) return;

        if (dict.GetInt("PatternType", 1) == 2)
        {
            var sh = dict.Get("Shading");
            var shDict = sh as PdfDictionary ?? (sh as PdfStream)?.Dictionary;
            if (shDict == null) { _diag.Warn("Shading pattern without a shading"); return; }
            var bounds = ClipBounds(mask);
            if (bounds.W <= 0 || bounds.H <= 0) return;
            var paint = Shading.CreatePaint(shDict, sh as PdfStream, in patternToDevice, null, _ctx.Document, _diag, bounds);
            if (paint != null) _canvas.FillMask(mask, paint, in cp);
            return;
        }

        if (pattern is not PdfStream cell) return;
        if (PdfRectangle.FromArray(dict.GetArray("BBox")) is not { } bb || bb.IsEmpty) return;
        double xs = Math.Abs(dict.GetNumber("XStep", bb.Width)), ys = Math.Abs(dict.GetNumber("YStep", bb.Height));
        if (xs < 1e-9) xs = bb.Width;
        if (ys < 1e-9) ys = bb.Height;

        // One step of the pattern as device pixels, at the resolution the pattern is shown with.
        var (ax, ay) = patternToDevice.TransformVector(xs, 0);
        var (bx, by) = patternToDevice.TransformVector(0, ys);
        int tw = Math.Clamp((int)Math.Ceiling(Math.Sqrt(ax * ax + ay * ay)), 1, 2048);
        int tileH = Math.Clamp((int)Math.Ceiling(Math.Sqrt(bx * bx + by * by)), 1, 2048);

        // Pattern space → tile pixels, rows counted upwards from the cell's origin as TilingPaint samples them.
        var toTile = Matrix.Translation(-bb.Left, -bb.Bottom) * Matrix.Scaling(tw / xs, tileH / ys);
        var tile = new Bitmap(tw, tileH);
        var r = new ContentRenderer(_ctx, new Canvas(tile))
        {
            _formDepth = _formDepth, _type3Depth = _type3Depth, _patternDepth = _patternDepth + 1, _opCount = _opCount,
        };
        uint? forced = dict.GetInt("PaintType", 1) == 2
            ? (ReferenceEquals(pattern, _gs.StrokePattern) ? _gs.StrokeArgb : _gs.FillArgb)
            : null;
        var content = cell.GetDecodedData(_diag);
        var resources = cell.Dictionary.GetDictionary(PdfName.Resources);
        var full = CoverageMask.Full(0, 0, tw, tileH);
        // A cell larger than one step spills into the next tiles; copies moved back by whole steps fill that in.
        int nx = Math.Min(2, (int)Math.Ceiling(bb.Width / xs - 1e-9) - 1), ny = Math.Min(2, (int)Math.Ceiling(bb.Height / ys - 1e-9) - 1);
        for (int j = -Math.Max(0, ny); j <= 0; j++)
            for (int i = -Math.Max(0, nx); i <= 0; i++)
            {
                var cellCtm = Matrix.Translation(i * xs, j * ys) * toTile;
                r._stackFloor = r._stack.Count;
                r._contentStream = cell;
                r.RunPatternCell(content, resources, cellCtm, bb, full, CompositeParams.Opaque, forced);
            }
        _opCount = r._opCount;

        var paintTile = new TilingPaint(tile, patternToDevice.Invert(), bb.Left, bb.Bottom, xs, ys);
        _canvas.FillMask(mask, paintTile, in cp);
    }
}
