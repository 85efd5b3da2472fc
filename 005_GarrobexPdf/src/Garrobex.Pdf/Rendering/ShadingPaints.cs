/*
 * Turns smooth shadings into ARGB pixels for the rasteriser, one scanline run at a time through
 * Shade. The axial and radial paints map each device pixel back into shading space with the
 * inverted matrix and solve for a parameter s in [0,1]. They look that parameter up in a 256-entry
 * colour table built once per paint. Points outside the range take the background colour unless
 * the matching Extend flag clamps them. MeshPaint does its work up front: Create decodes the
 * packed mesh stream, turns types 4–7 into device-space triangles and rasterises them into a
 * bitmap the size of the clip rectangle. Its Shade then only copies pixels out of that bitmap.
 */
using Garrobex.Pdf.Color;
using Garrobex.Pdf.Functions;
using Garrobex.Pdf.Graphics;
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Rendering;

namespace Garrobex.Pdf.Rendering;

/// <summary>
/// Takes s as the projection of the point onto the axis from (x0,y0) to (x1,y1), divided by the
/// axis's squared length. For example, axis (0,0)–(10,0) and point (2.5,3) give s = 25/100 = 0.25,
/// which is table index 64.
/// </summary>
internal sealed class AxialPaint : Paint
{
    /// <summary>
    /// 256 colours sampled across the Domain; index = s*255 rounded, so s = 1 lands exactly on 255.
    /// </summary>
    private readonly uint[] _lut;
    private readonly Matrix _deviceToShading;
    private readonly double _x0;
    private readonly double _y0;
    private readonly double _dx;
    private readonly double _dy;
    /// <summary>
    /// Squared axis length; when both axis points coincide it is zero and Shade treats every pixel
    /// as s = 0.
    /// </summary>
    private readonly double _denom;
    private readonly bool _extend0;
    private readonly bool _extend1;
    /// <summary>
    /// Used for out-of-range pixels without Extend; 0 (fully transparent) when no background is
    /// given.
    /// </summary>
    private readonly uint _background;

    public AxialPaint(PdfDictionary dict, ColorSpace cs, PdfFunction? fn, in Matrix shadingToDevice, uint? background)
    {
        double[]? coords = dict.GetArray(PdfName.Coords)?.ToDoubleArray();
        if (coords == null) throw new PdfException("axial shading without Coords");
        if (coords.Length < 4) throw new PdfException("axial Coords too short");
        // Domain falls back to [0,1] when it is missing or has fewer than two entries; it only
        // sets the function range sampled into the table, while s itself stays in [0,1].
        double[] t = dict.GetArray(PdfName.Domain)?.ToDoubleArray() is { Length: >= 2 } d ? d : [0, 1];

        var ext = dict.GetArray(PdfName.Extend);
        // A missing Extend array, or an entry that is not a boolean, counts as false.
        _extend0 = ext?.Get(0) is PdfBoolean b0 && b0.Value;
        _extend1 = ext?.Get(1) is PdfBoolean b1 && b1.Value;

        _lut = Garrobex.Pdf.Rendering.Shading.BuildLut(cs, fn, t[0], t[1], 256);
        _deviceToShading = shadingToDevice.Invert();
        _x0 = coords[0]; _y0 = coords[1];
        _dx = coords[2] - coords[0]; _dy = coords[3] - coords[1];
        _denom = _dx * _dx + _dy * _dy;
        _background = background ?? 0u;
    }

    public override void Shade(int y, int x0, Span<uint> dest)
    {
        // Samples at pixel centres; because the transform is affine, adding the transformed unit
        // vector once per pixel reaches the same point as transforming each pixel.
        var (wx0, wy0) = _deviceToShading.Transform(x0 + 0.5, y + 0.5);
        var (stepX, stepY) = _deviceToShading.TransformVector(1, 0);
        for (int i = 0; i < dest.Length; i++)
        {
            // With a zero-length axis this makes every pixel s = 0, so only Extend of the start
            // decides between the first colour and the background.
            double s = _denom == 0 ? 0 : ((wx0 - _x0) * _dx + (wy0 - _y0) * _dy) / _denom;
            if (s < 0)
            {
                // Each early exit must still advance the position, or every later pixel in the run
                // would be evaluated one step behind.
                if (!_extend0) { dest[i] = _background; wx0 += stepX; wy0 += stepY; continue; }
                s = 0;
            }
            else if (s > 1)
            {
                if (!_extend1) { dest[i] = _background; wx0 += stepX; wy0 += stepY; continue; }
                s = 1;
            }
            dest[i] = _lut[(int)(s * 255 + 0.5)];
            wx0 += stepX; wy0 += stepY;
        }
    }
}

/// <summary>
/// Solves |p − c(s)| = r(s), with centre c(s) = c0 + s·(c1 − c0) and radius r(s) = r0 + s·dr, which
/// gives a·s² − 2·bqd·s + cq = 0. For concentric circles at the origin with r0 = 0 and r1 = 10, the
/// point (5,0) gives a = −100, bqd = 0, cq = 25 and roots ±0.5; the larger, 0.5, is kept, which is
/// table index 128.
/// </summary>
internal sealed class RadialPaint : Paint
{
    private readonly uint[] _lut;
    private readonly Matrix _deviceToShading;
    private readonly double _x0, _y0, _r0, _x1, _y1, _r1;
    private readonly bool _extend0, _extend1;
    private readonly uint _background;

    public RadialPaint(PdfDictionary dict, ColorSpace cs, PdfFunction? fn, in Matrix shadingToDevice, uint? background)
    {
        double[]? coords = dict.GetArray(PdfName.Coords)?.ToDoubleArray();
        if (coords == null) throw new PdfException("radial shading without Coords");
        if (coords.Length < 6) throw new PdfException("radial Coords too short");
        double[] t = dict.GetArray(PdfName.Domain)?.ToDoubleArray() is { Length: >= 2 } d ? d : [0, 1];

        var ext = dict.GetArray(PdfName.Extend);
        _extend0 = ext?.Get(0) is PdfBoolean b0 && b0.Value;
        _extend1 = ext?.Get(1) is PdfBoolean b1 && b1.Value;

        _lut = Garrobex.Pdf.Rendering.Shading.BuildLut(cs, fn, t[0], t[1], 256);
        _deviceToShading = shadingToDevice.Invert();
        // Negative radii are clamped to zero before any solving.
        _x0 = coords[0]; _y0 = coords[1]; _r0 = Math.Max(0, coords[2]);
        _x1 = coords[3]; _y1 = coords[4]; _r1 = Math.Max(0, coords[5]);
        _background = background ?? 0u;
    }

    public override void Shade(int y, int x0, Span<uint> dest)
    {
        // These terms depend only on the two circles, so they are computed once per run rather
        // than per pixel.
        double dx = _x1 - _x0, dy = _y1 - _y0, dr = _r1 - _r0;
        double a = dx * dx + dy * dy - dr * dr;
        for (int i = 0; i < dest.Length; i++)
        {
            // Unlike the axial paint, each pixel centre is transformed separately.
            var (wx, wy) = _deviceToShading.Transform(x0 + i + 0.5, y + 0.5);
            double cdx = wx - _x0, cdy = wy - _y0;
            double bqd = cdx * dx + cdy * dy + _r0 * dr;
            double cq = cdx * cdx + cdy * cdy - _r0 * _r0;

            double s;
            bool ok = false;
            // When a is near zero the quadratic degenerates to a linear equation; if bqd is also
            // near zero there is no solution and the pixel gets the background.
            if (Math.Abs(a) < 1e-9)
            {
                // Linear equation.
                if (Math.Abs(bqd) < 1e-12) { dest[i] = _background; continue; }
                s = cq / (2 * bqd);
                // A root counts only where the interpolated radius is non-negative; Accept then
                // applies the Extend rules.
                ok = _r0 + s * dr >= 0 && Accept(ref s);
            }
            else
            {
                double disc = bqd * bqd - a * cq;
                if (disc < 0) { dest[i] = _background; continue; }
                double sq = Math.Sqrt(disc);
                double s1 = (bqd + sq) / a, s0 = (bqd - sq) / a;
                // A negative a reverses the order of the two quotients, so they are swapped to
                // make s1 the larger one.
                if (s1 < s0) (s0, s1) = (s1, s0);
                // Prefer the larger root (painted last).
                s = s1;
                if (_r0 + s * dr >= 0 && Accept(ref s)) ok = true;
                else
                {
                    // Falls back to the smaller root when the larger one lies on a negative radius
                    // or is rejected by Extend.
                    s = s0;
                    if (_r0 + s * dr >= 0 && Accept(ref s)) ok = true;
                }
            }
            // When ok is set, Accept has already brought s into [0,1]; the clamp only guards the
            // table index.
            dest[i] = ok ? _lut[(int)(Math.Clamp(s, 0, 1) * 255 + 0.5)] : _background;
        }
    }

    /// <summary>
    /// Clamps s to 0 or 1 through the ref when the matching Extend flag is set, and returns false
    /// otherwise.
    /// </summary>
    private bool Accept(ref double s)
    {
        if (s < 0)
        {
            if (!_extend0) return false;
            s = 0;
        }
        else if (s > 1)
        {
            if (!_extend1) return false;
            s = 1;
        }
        return true;
    }
}

/// <summary>
/// Holds a pre-rendered bitmap whose top-left pixel sits at device position (_ox, _oy), the clip
/// origin.
/// </summary>
internal sealed class MeshPaint : Paint
{
    private readonly Bitmap _bitmap;
    private readonly int _ox, _oy;

    private MeshPaint(Bitmap bitmap, int ox, int oy) { _bitmap = bitmap; _ox = ox; _oy = oy; }

    public override void Shade(int y, int x0, Span<uint> dest)
    {
        int py = y - _oy;
        for (int i = 0; i < dest.Length; i++)
        {
            int px = x0 + i - _ox;
            // The unsigned comparison rejects negative and too-large coordinates in one test, and
            // such pixels become 0. Stored pixels are premultiplied by RasterizeTriangle, so they
            // are unpremultiplied on the way out.
            dest[i] = (uint)((uint)px < (uint)_bitmap.Width && (uint)py < (uint)_bitmap.Height
                ? ColorUtil.Unpremultiply(_bitmap.Pixels[py * _bitmap.Width + px])
                : 0);
        }
    }

    /// <summary>
    /// Returns null for an empty clip or when no triangle was decoded, and throws when Decode is
    /// missing or too short.
    /// </summary>
    public static MeshPaint? Create(int type, PdfDictionary dict, PdfStream stream, ColorSpace cs, PdfFunction? fn,
        Matrix toDevice, (int X, int Y, int W, int H) clip, PdfDiagnostics diagnostics)
    {
        if (clip.W <= 0 || clip.H <= 0) return null;
        byte[] data = stream.GetDecodedData(diagnostics);
        // The bit widths default to 16, 16 and 8 when the dictionary leaves them out.
        int bpc = dict.GetInt(PdfName.BitsPerCoordinate, 16);
        int bpcomp = dict.GetInt(PdfName.BitsPerComponent, 16);
        int bpf = dict.GetInt(PdfName.BitsPerFlag, 8);
        double[]? decode = dict.GetArray(PdfName.Decode)?.ToDoubleArray();
        if (decode == null) throw new PdfException("mesh shading without Decode");
        // With a function, each vertex carries one parameter value; otherwise it carries one value
        // per colour component. Decode needs x and y ranges plus one pair per component, so RGB
        // without a function needs 10 entries.
        int ncomp = fn != null ? 1 : cs.Components;
        if (decode.Length < 4 + 2 * ncomp) throw new PdfException("mesh Decode too short");

        var reader = new MeshReader(data, bpc, bpcomp, bpf, decode, ncomp);
        var tris = new List<(Vertex A, Vertex B, Vertex C)>();

        // Colour conversion.
        uint Color(double[] comps)
        {
            var c = fn != null ? cs.ToArgb(fn.Evaluate(new[] { comps[0] })) : cs.ToArgb(comps);
            return c;
        }

        Vertex ReadVertex()
        {
            var (px, py) = reader.ReadCoord();
            var comps = reader.ReadColor();
            // Vertices are moved to device space as they are read, so the triangles rasterise
            // directly in device pixels.
            var (dx, dy) = toDevice.Transform(px, py);
            return new Vertex(dx, dy, Color(comps));
        }

        switch (type)
        {
            case 4: // free-form triangles
            {
                Vertex? b = null, c = null;
                int accumulated = 0;
                // Each type 4 record is flag, coordinates and colour, followed by byte alignment.
                while (reader.HasMore(bpf + 2 * bpc + ncomp * bpcomp))
                {
                    int flag = reader.ReadFlag();
                    var v = ReadVertex();
                    reader.Align();
                    // Flag 0 starts a fresh triangle; the flags of its next two vertices are read
                    // but ignored.
                    if (flag == 0)
                    {
                        if (!reader.HasMore(2 * (bpf + 2 * bpc + ncomp * bpcomp))) break;
                        reader.ReadFlag();
                        var v2 = ReadVertex();
                        reader.Align();
                        reader.ReadFlag();
                        var v3 = ReadVertex();
                        reader.Align();
                        tris.Add((v, v2, v3));
                        b = v2; c = v3; accumulated = 3;
                    }
                    else if (b != null && c != null && accumulated >= 3)
                    {
                        var last = tris[^1];
                        var t = flag == 1 ? (last.B, last.C, v) : (last.A, last.C, v);
                        tris.Add(t);
                    }
                    // The caps on triangles, rows and patches keep memory and time bounded on very
                    // large streams.
                    if (tris.Count > 500000) break;
                }
                break;
            }
            // Type 5 rows hold VerticesPerRow vertices with no flags, and each cell between two
            // rows becomes two triangles; 2 rows of 3 vertices give 4 triangles.
            case 5: // lattice of triangles
            {
                int vpr = dict.GetInt(PdfName.VerticesPerRow, 2);
                if (vpr < 2) throw new PdfException("VerticesPerRow < 2");
                var rows = new List<Vertex[]>();
                while (reader.HasMore(vpr * (2 * bpc + ncomp * bpcomp)))
                {
                    var row = new Vertex[vpr];
                    for (int i = 0; i < vpr; i++) { row[i] = ReadVertex(); reader.Align(); }
                    rows.Add(row);
                    if (rows.Count > 4096) break;
                }
                for (int r = 1; r < rows.Count; r++)
                    for (int i = 1; i < vpr; i++)
                    {
                        tris.Add((rows[r - 1][i - 1], rows[r - 1][i], rows[r][i - 1]));
                        tris.Add((rows[r - 1][i], rows[r][i], rows[r][i - 1]));
                    }
                break;
            }
            case 6:
            case 7: // Coons / tensor-product patches
            {
                // A nonzero flag means the first edge (4 points) and 2 colours come from the
                // previous patch, so fewer are read.
                int points = type == 6 ? 12 : 16;
                (double X, double Y)[]? prevP = null;
                uint[]? prevC = null;
                int patches = 0;
                while (reader.HasMore(bpf))
                {
                    int flag = reader.ReadFlag();
                    int npts = flag == 0 ? points : points - 4;
                    int ncol = flag == 0 ? 4 : 2;
                    // Stops when the stream cannot hold the whole patch.
                    if (!reader.HasMore(npts * 2 * bpc + ncol * ncomp * bpcomp)) break;
                    var col = new uint[4];

                    // Edges are padded / derived so a complete 12-point patch always exists.
                    var raw = new (double X, double Y)[npts];
                    // For type 7 all points are read to advance the stream, but only the first 12
                    // go into p12, so the patch is drawn from its boundary alone.
                    for (int i = 0; i < npts; i++) raw[i] = reader.ReadCoord();
                    var colRaw = new uint[ncol];
                    for (int i = 0; i < ncol; i++) colRaw[i] = Color(reader.ReadColor());
                    reader.Align();

                    var p12 = new (double X, double Y)[12];
                    if (flag == 0 || prevP == null || prevC == null)
                    {
                        // A continuation flag with no previous patch ends decoding.
                        if (flag != 0) break; // continuation without a previous patch
                        Array.Copy(raw, p12, 12);
                        col = colRaw;                        }
                    else
                    {
                        (double X, double Y)[] start = flag switch
                        {
                            1 => [prevP[3], prevP[4], prevP[5], prevP[6]],
                            2 => [prevP[6], prevP[7], prevP[8], prevP[9]],
                            _ => [prevP[9], prevP[10], prevP[11], prevP[0]],
                        };
                        (uint, uint) prevCols = flag switch
                        {
                            1 => (prevC[1], prevC[2]),
                            2 => (prevC[2], prevC[3]),
                            _ => (prevC[3], prevC[0]),
                        };
                        // The inherited edge becomes points 0–3, and the 8 newly read points fill
                        // 4–11.
                        Array.Copy(start, 0, p12, 0, 4);
                        Array.Copy(raw, 0, p12, 4, 8);
                        col = [prevCols.Item1, prevCols.Item2, colRaw[0], colRaw[1]];
                    }
                    prevP = p12;
                    prevC = col;

                    // Each patch adds 72 triangles (a 6×6 grid, two per cell).
                    AddCoonsPatch(tris, p12, col, toDevice);
                    if (++patches > 20000) break;
                }
                break;
            }
        }

        if (tris.Count == 0) return null;
        // Triangles are drawn in list order, so later ones overwrite earlier ones where they
        // overlap.
        var bmp = new Bitmap(clip.W, clip.H);
        foreach (var (a, b, c) in tris)
        {
            RasterizeTriangle(bmp, clip.X, clip.Y, a, b, c);
        }
        return new MeshPaint(bmp, clip.X, clip.Y);
    }

    private readonly record struct Vertex(double X, double Y, uint Argb);

    /// <summary>
    /// Evaluates the Coons surface as the two ruled surfaces minus the bilinear blend of the
    /// corners on a 7×7 grid. u runs along p0→p3 and v along p0→p9. The colours are cols[0] at p0,
    /// cols[1] at p3, cols[2] at p6 and cols[3] at p9.
    /// </summary>
    private static void AddCoonsPatch(List<(Vertex, Vertex, Vertex)> tris, (double X, double Y)[] p, uint[] cols, Matrix toDevice)
    {
        // Bezier grid 0..6 in both directions.
        var grid = new Vertex[7, 7];
        for (int i = 0; i <= 6; i++)
        {
            double u = i / 6.0;
            for (int j = 0; j <= 6; j++)
            {
                double v = j / 6.0;
                var cu0 = Bez(p[0], p[1], p[2], p[3], u);
                // The opposite edge is taken from p9 to p6 so that it runs in the same u direction
                // as the first edge.
                var cu1 = Bez(p[9], p[8], p[7], p[6], u);
                var cv0 = Bez(p[0], p[11], p[10], p[9], v);
                var cv1 = Bez(p[3], p[4], p[5], p[6], v);
                double x = (1 - v) * cu0.Item1 + v * cu1.Item1 + (1 - u) * cv0.Item1 + u * cv1.Item1
                    - ((1 - u) * (1 - v) * p[0].X + u * (1 - v) * p[3].X + (1 - u) * v * p[9].X + u * v * p[6].X);
                double y = (1 - v) * cu0.Item2 + v * cu1.Item2 + (1 - u) * cv0.Item2 + u * cv1.Item2
                    - ((1 - u) * (1 - v) * p[0].Y + u * (1 - v) * p[3].Y + (1 - u) * v * p[9].Y + u * v * p[6].Y);
                var (dx, dy) = toDevice.Transform(x, y);
                uint col = Bilerp(cols[0], cols[1], cols[2], cols[3], u, v);
                grid[i, j] = new Vertex(dx, dy, col);
            }
        }
        for (int i = 0; i < 6; i++)
            for (int j = 0; j < 6; j++)
            {
                tris.Add((grid[i, j], grid[i + 1, j], grid[i, j + 1]));
                tris.Add((grid[i + 1, j], grid[i + 1, j + 1], grid[i, j + 1]));
            }
    }

    /// <summary>
    /// Cubic Bernstein form; at t = 0.5 the weights are 1/8, 3/8, 3/8, 1/8.
    /// </summary>
    private static (double, double) Bez((double X, double Y) p0, (double X, double Y) p1, (double X, double Y) p2, (double X, double Y) p3, double t)
    {
        double u = 1 - t;
        double b0 = u * u * u, b1 = 3 * u * u * t, b2 = 3 * u * t * t, b3 = t * t * t;
        return (b0 * p0.X + b1 * p1.X + b2 * p2.X + b3 * p3.X, b0 * p0.Y + b1 * p1.Y + b2 * p2.Y + b3 * p3.Y);
    }

    /// <summary>
    /// Blends each 8-bit channel, alpha included, separately; at u = v = 0.5 a channel with values
    /// 0, 255, 255, 0 gives 127.5, which rounds to 128.
    /// </summary>
    private static uint Bilerp(uint c0, uint c1, uint c2, uint c3, double u, double v)
    {
        uint Mix(int shift)
        {
            double a = (c0 >> shift) & 0xFF, b = (c1 >> shift) & 0xFF, c = (c2 >> shift) & 0xFF, d = (c3 >> shift) & 0xFF;
            double val = (1 - u) * (1 - v) * a + u * (1 - v) * b + u * v * c + (1 - u) * v * d;
            return (uint)Math.Clamp((int)(val + 0.5), 0, 255) << shift;
        }
        return Mix(0) | Mix(8) | Mix(16) | Mix(24);
    }

    /// <summary>
    /// Scans the triangle's bounding box, clipped to the bitmap, and uses barycentric weights at
    /// pixel centres. Dividing by the signed area makes the weights positive for either winding.
    /// </summary>
    private static void RasterizeTriangle(Bitmap bmp, int ox, int oy, Vertex a, Vertex b, Vertex c)
    {
        double minX = Math.Min(a.X, Math.Min(b.X, c.X)) - ox;
        double maxX = Math.Max(a.X, Math.Max(b.X, c.X)) - ox;
        double minY = Math.Min(a.Y, Math.Min(b.Y, c.Y)) - oy;
        double maxY = Math.Max(a.Y, Math.Max(b.Y, c.Y)) - oy;
        int x0 = Math.Max(0, (int)Math.Floor(minX));
        int x1 = Math.Min(bmp.Width - 1, (int)Math.Ceiling(maxX));
        int y0 = Math.Max(0, (int)Math.Floor(minY));
        int y1 = Math.Min(bmp.Height - 1, (int)Math.Ceiling(maxY));
        if (x1 < x0 || y1 < y0) return;

        // Shift vertices into clipped pixel space.
        double ax = a.X - ox, ay = a.Y - oy, bx = b.X - ox, by = b.Y - oy, cx = c.X - ox, cy = c.Y - oy;
        double area = (bx - ax) * (cy - ay) - (cx - ax) * (by - ay);
        // Zero-area triangles are skipped to avoid dividing by zero.
        if (Math.Abs(area) < 1e-12) return;
        double invArea = 1 / area;

        for (int py = y0; py <= y1; py++)
        {
            double qy = py + 0.5;
            for (int px = x0; px <= x1; px++)
            {
                double qx = px + 0.5;
                double w0 = ((bx - qx) * (cy - qy) - (cx - qx) * (by - qy)) * invArea;
                double w1 = ((cx - qx) * (ay - qy) - (ax - qx) * (cy - qy)) * invArea;
                double w2 = 1 - w0 - w1;
                // The small negative tolerance also fills pixels just outside an edge, so
                // neighbouring triangles leave no gaps between them.
                const double eps = -0.002;
                if (w0 < eps || w1 < eps || w2 < eps) continue;
                w0 = Math.Clamp(w0, 0, 1); w1 = Math.Clamp(w1, 0, 1); w2 = Math.Clamp(w2, 0, 1);
                uint col = 0;
                for (int shift = 0; shift <= 24; shift += 8)
                {
                    double val = w0 * ((a.Argb >> shift) & 0xFF) + w1 * ((b.Argb >> shift) & 0xFF) + w2 * ((c.Argb >> shift) & 0xFF);
                    col |= (uint)Math.Clamp((int)(val + 0.5), 0, 255) << shift;
                }
                // Alpha is forced opaque before premultiplying.
                bmp.Pixels[py * bmp.Width + px] = ColorUtil.Premultiply(col | 0xFF000000);
            }
        }
    }

    /// <summary>
    /// Reads big-endian bit fields, most significant bit first, from the decoded stream; the
    /// position is counted in bits.
    /// </summary>
    private sealed class MeshReader
    {
        private readonly byte[] _d;
        private long _bit;
        private readonly int _bpc, _bpcomp, _bpf, _ncomp;
        private readonly double[] _decode;

        public MeshReader(byte[] d, int bpc, int bpcomp, int bpf, double[] decode, int ncomp)
        {
            _d = d; _bpc = bpc; _bpcomp = bpcomp; _bpf = bpf; _decode = decode; _ncomp = ncomp;
        }

        public bool HasMore(int bits) => _bit + bits <= _d.Length * 8L;
        /// <summary>
        /// Rounds the position up to the next byte, so bit 13 becomes 16 while 16 stays 16.
        /// </summary>
        public void Align() => _bit = (_bit + 7) & ~7L;

        private ulong ReadBits(int n)
        {
            ulong v = 0;
            for (int i = 0; i < n; i++)
            {
                long byteIndex = _bit >> 3;
                // Bits past the end of the data read as 0.
                int bit = byteIndex < _d.Length ? (_d[byteIndex] >> (7 - (int)(_bit & 7))) & 1 : 0;
                v = (v << 1) | (uint)bit;
                _bit++;
            }
            return v;
        }

        private double Decode(ulong raw, int bits, double dmin, double dmax)
        {
            // Maps raw values from 0..2^bits−1 linearly onto [dmin, dmax]; with 8 bits, raw 255
            // gives dmax.
            double max = bits >= 64 ? ulong.MaxValue : Math.Pow(2, bits) - 1;
            return dmin + raw * (dmax - dmin) / max;
        }

        public int ReadFlag() => (int)ReadBits(_bpf);

        public (double, double) ReadCoord()
        {
            double x = Decode(ReadBits(_bpc), _bpc, _decode[0], _decode[1]);
            double y = Decode(ReadBits(_bpc), _bpc, _decode[2], _decode[3]);
            return (x, y);
        }

        public double[] ReadColor()
        {
            var c = new double[_ncomp];
            for (int i = 0; i < _ncomp; i++)
                c[i] = Decode(ReadBits(_bpcomp), _bpcomp, _decode[4 + 2 * i], _decode[5 + 2 * i]);
            return c;
        }
    }
}
