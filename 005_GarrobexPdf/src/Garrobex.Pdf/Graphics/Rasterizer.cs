using System.Buffers;
using System.Runtime.CompilerServices;

namespace Garrobex.Pdf.Graphics;

/// <summary>Scanline coverage rasteriser with prefix-sum sweep over a float accumulator; subpixel-offset coverage is generated at a patch origin -- the consumer places it on the pixel grid.</summary>
public static class Rasterizer
{
    // Coverage of pixel (px + i, py + j); the mask spans exactly the polylines' bounding box (clipped to the clip rect).
    public static CoverageMask? Rasterize(List<Polyline> polygons, FillRule rule, int clipX, int clipY, int clipW, int clipH)
    {
        // Empty input or an empty clip gives null rather than an empty mask.
        if (polygons.Count == 0 || clipW <= 0 || clipH <= 0) return null;

        double bx0 = double.MaxValue, by0 = double.MaxValue, bx1 = double.MinValue, by1 = double.MinValue;
        foreach (var poly in polygons)
        {
            foreach (var (x, y) in poly.Points)
            {
                // Non-finite vertices are left out of the bounding box.
                if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y))
                    continue;
                if (x < bx0) bx0 = x;
                if (x > bx1) bx1 = x;
                if (y < by0) by0 = y;
                if (y > by1) by1 = y;
            }
        }

        if (bx0 > bx1) return null; // Every vertex was non-finite, so no real geometry remains.

        int ox = Math.Max(clipX, (int)Math.Floor(bx0));
        int oy = Math.Max(clipY, (int)Math.Floor(by0));
        // The +1 keeps the column and row holding the ceiling, so bx1 = 9.0 still yields ex = 10.
        int ex = Math.Min(clipX + clipW, (int)Math.Ceiling(bx1) + 1);
        int ey = Math.Min(clipY + clipH, (int)Math.Ceiling(by1) + 1);
        int w = ex - ox, h = ey - oy;
        if (w <= 0 || h <= 0) return null;

        // Edges are drawn into the accumulator after a (-ox, -oy) translation; stride w+2 keeps the right fringe in bounds.
        int stride = w + 2;
        // The rented array may be longer than requested; only the first stride*h+4 floats are
        // cleared and touched.
        var acc = ArrayPool<float>.Shared.Rent(stride * h + 4);
        Array.Clear(acc, 0, stride * h + 4);
        try
        {
            foreach (var poly in polygons)
            {
                var pts = poly.Points;
                int n = pts.Count;
                if (n < 2) continue;
                for (int i = 0; i < n; i++)
                {
                    // Skip edges with a non-finite endpoint.
                    var (x0, y0) = pts[i];
                    var (x1, y1) = pts[(i + 1) % n];
                    if (double.IsNaN(x0) || double.IsInfinity(x0) || double.IsNaN(y0) || double.IsInfinity(y0) ||
                        double.IsNaN(x1) || double.IsInfinity(x1) || double.IsNaN(y1) || double.IsInfinity(y1))
                        continue;
                    // Edges are shifted into mask-local coordinates, so column 0 is pixel ox.
                    AddEdge(acc, stride, w, h, x0 - ox, y0 - oy, x1 - ox, y1 - oy);
                }
            }

            var coverage = new CoverageMask(ox, oy, w, h);
            var bytes = coverage.Data;
            bool any = false;
            for (int y = 0; y < h; y++)
            {
                // Winding restarts on each row because every edge writes only into the rows it
                // spans.
                float winding = 0;
                int row = y * stride;
                int dst = y * w;
                for (int x = 0; x < w; x++)
                {
                    winding += acc[row + x];
                    float wv = winding;
                    float cov;
                    if (rule == FillRule.NonZero)
                    {
                        // NonZero: any winding magnitude of 1 or more is full coverage.
                        cov = Math.Abs(wv);
                        if (cov > 1) cov = 1;
                    }
                    else
                    {
                        // EvenOdd folds the winding into a triangle wave, so 1.5 gives 0.5, 2
                        // gives 0 and 2.7 gives 0.7.
                        cov = Math.Abs(wv);
                        cov %= 2;
                        if (cov > 1) cov = 2 - cov;
                    }

                    // Coverage this small would round to byte 1 at most, so the pixel is left
                    // unwritten.
                    if (cov < 0.002f) continue;
                    var v = (int)(cov * 255 + 0.5f);
                    bytes[dst + x] = (byte)v;
                    any = true;
                }
            }
            // Null when no pixel got visible coverage, so a returned mask always has something to
            // draw.
            return any ? coverage : null;
        }
        finally { ArrayPool<float>.Shared.Return(acc); }
    }

    private static void AddEdge(float[] acc, int stride, int w, int h, double x0, double y0, double x1, double y1, int depth = 0)
    {
        if (Math.Abs(y0 - y1) < 1e-9) return; // Horizontal edges contribute no winding crossings.
        // Extreme coordinates are clamped so subdivision and DrawLine stay numerically safe; the subdivision depth is capped.
        x0 = Math.Clamp(x0, -1e7, 1e7);
        x1 = Math.Clamp(x1, -1e7, 1e7);
        y0 = Math.Clamp(y0, -1e7, 1e7);
        y1 = Math.Clamp(y1, -1e7, 1e7);
        // Depth is capped at 4, which bounds the recursion; deeper pieces are only clamped.
        if (depth < 4)
        {
            // An edge crossing x = 0 is split there so its outside part keeps the right y extent
            // when it is flattened onto column 0.
            if (x0 < 0 && x1 > 0 || x0 > 0 && x1 < 0)
            {
                double t = (0 - x0) / (x1 - x0);
                double yc = y0 + (y1 - y0) * t;
                AddEdge(acc, stride, w, h, x0, y0, 0, yc, depth + 1);
                AddEdge(acc, stride, w, h, 0, yc, x1, y1, depth + 1);
                return;
            }

            // The same split is made at x = w for the right border.
            if (x0 < w && x1 > w || x0 > w && x1 < w)
            {
                double t = (w - x0) / (x1 - x0);
                double yc = y0 + (y1 - y0) * t;
                AddEdge(acc, stride, w, h, x0, y0, w, yc, depth + 1);
                AddEdge(acc, stride, w, h, w, yc, x1, y1, depth + 1);
                return;
            }
        }

        // Parts outside the columns collapse onto the left/right border, where they still carry their winding.
        x0 = Math.Clamp(x0, 0, w);
        x1 = Math.Clamp(x1, 0, w);
        DrawLine(acc, stride, w, h, (float)x0, (float)y0, (float)x1, (float)y1);
    }

    // Accumulates the signed area coverage of one edge, row by row; the prefix sum over each row yields the winding.
    private static void DrawLine(float[] acc, int stride, int w, int h, float p0x, float p0y, float p1x, float p1y)
    {
        float dir;
        // Edges are normalised to run top to bottom; dir keeps their original orientation as the
        // sign of the winding.
        if (p0y < p1y)
        {
            dir = 1f;
        }
        else
        {
            dir = -1f;
            (p0x, p1x) = (p1x, p0x);
            (p0y, p1y) = (p1y, p0y);
        }

        // The edge lies wholly above or below the mask.
        if (p1y <= 0f || p0y >= h) return;

        float dxdy = (p1x - p0x) / (p1y - p0y);
        float x = p0x;
        int yStart = Math.Max(0, (int)p0y);
        // An edge starting above the mask has x advanced to where it meets y = 0.
        if (p0y < 0f) x -= p0y * dxdy;
        int yEnd = Math.Min(h, (int)Math.Ceiling((double)p1y));
        for (int y = yStart; y < yEnd; y++)
        {
            int row = y * stride;
            // dy is the part of this row the edge spans, e.g. p0y = 2.25 gives dy = 0.75 on row 2.
            float dy = Math.Min((float)(y + 1), p1y) - Math.Max((float)y, p0y);
            float xNext = x + dxdy * dy;
            float d = dy * dir;
            float xa, xb;
            if (x < xNext)
            {
                xa = x;
                xb = xNext;
            }
            else
            {
                xa = xNext;
                xb = x;
            }

            // NaN can come from an infinite slope on a near-horizontal edge; that row gets no
            // contribution.
            if (float.IsNaN(xa) || float.IsNaN(xb))
            {
                x = xNext;
                continue;
            }

            if (xa < 0f) xa = 0f;
            if (xb < 0f) xb = 0f;
            if (xa > w) xa = w;
            if (xb > w) xb = w;

            float xaFloor = MathF.Floor(xa);
            int xai = (int)xaFloor;
            float xbCeil = MathF.Ceiling(xb);
            int xbi = (int)xbCeil;
            // If xa = 3.2 and xb = 3.6 then mid = 0.4, so column 3 gets 0.6d and column 4 gets
            // 0.4d.
            if (xbi <= xai + 1)
            {
                // The edge stays within one pixel column on this row.
                float mid = 0.5f * (xa + xb) - xaFloor;
                acc[row + xai] += d - d * mid;
                acc[row + xai + 1] += d * mid;
            }
            else
            {
                // The contributions on a row always add up to d, so the winding to the right of
                // the edge changes by exactly d. For xa = 1.5 and xb = 3.5, columns 1 to 4 get
                // 0.0625d, 0.4375d, 0.4375d and 0.0625d.
                float inv = 1f / (xb - xa);
                float fracA = xa - xaFloor;
                float areaA = 0.5f * inv * (1f - fracA) * (1f - fracA);
                float fracB = xb - xbCeil + 1f;
                float areaB = 0.5f * inv * fracB * fracB;
                acc[row + xai] += d * areaA;
                if (xbi == xai + 2)
                {
                    acc[row + xai + 1] += d * (1f - areaA - areaB);
                }
                else
                {
                    float area1 = inv * (1.5f - fracA);
                    acc[row + xai + 1] += d * (area1 - areaA);
                    for (int xi = xai + 2; xi < xbi - 1; xi++)
                        acc[row + xi] += d * inv;
                    float areaLast = area1 + (xbi - xai - 3) * inv;
                    acc[row + xbi - 1] += d * (1f - areaLast - areaB);
                }

                acc[row + xbi] += d * areaB;
            }

            x = xNext;
        }
    }
}
