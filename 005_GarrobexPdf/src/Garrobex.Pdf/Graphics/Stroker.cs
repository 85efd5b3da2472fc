/*
 * Turns polylines into a list of small closed polygons that together cover a stroke. Stroke may
 * first cut each input into dashes with ApplyDash and drops repeated points with Dedupe. It then
 * emits one quad per segment, a join shape at each interior vertex through AddJoin, and cap shapes
 * at open ends. Quads and triangles pass through EnsurePositive, and circles are generated in
 * increasing angle, so every emitted piece has positive signed area. The pieces overlap, and their
 * union is the stroke shape.
 */
namespace Garrobex.Pdf.Graphics;

/// <summary>Polyline offsetter: each segment becomes a quad, round caps and joins are circles, other joins get a bevel triangle plus a miter triangle when within the limit. Output quads/triangles are positive-winding convex polygons.</summary>
public static class Stroker
{
    /// <summary>
    /// The half-width hw is half of deviceWidth after the floor: deviceWidth 3 gives hw 1.5, while
    /// anything below 0.8, zero and negative included, gives 0.4.
    /// </summary>
    public static List<Polyline> Stroke(List<Polyline> polylines, StrokeStyle style, double deviceWidth)
    {
        double hw = Math.Max(deviceWidth, 0.8) / 2; // Hairlines get a 0.8px floor so they stay visible at screen scale.
        var output = new List<Polyline>();

        // Dashing runs only when the array holds at least one positive entry; an all-zero or empty
        // array strokes the undashed input.
        var dashed = style.DashArray is { Length: > 0 } da && da.Any(d => d > 0) ? ApplyDash(polylines, style) : polylines;

        foreach (var raw in dashed)
        {
            // Points closer than 1e-9 to the previously kept point are dropped, so a polyline that
            // collapses to one location reaches the single-point branch below.
            var pts = Dedupe(raw.Points);
            if (pts.Count == 0) continue;
            // A single point has no direction, so the square cap is an axis-aligned square of side
            // 2·hw centred on it; butt caps, unless a closed input has round joins, emit nothing.
            if (pts.Count == 1)
            {
                // Degenerate dash: round/square caps render it as a dot/square.
                if (style.Cap == LineCap.Round || (raw.Closed && style.Join == LineJoin.Round))
                    output.Add(Circle(pts[0].X, pts[0].Y, hw));
                else if (style.Cap == LineCap.Square)
                    output.Add(Quad(pts[0].X - hw,
                        pts[0].Y - hw,
                        pts[0].X + hw,
                        pts[0].Y - hw,
                        pts[0].X + hw,
                        pts[0].Y + hw,
                        pts[0].X - hw,
                        pts[0].Y + hw));
                continue;
            }

            // A closed flag on a two-point polyline is ignored: it is stroked as one open segment
            // with caps, not as a doubled-back loop.
            bool closed = raw.Closed && pts.Count > 2;
            if (closed && Dist(pts[0], pts[^1]) < 1e-9) pts.RemoveAt(pts.Count - 1); // Closed outlines may repeat the start; the extra closing segment would render a zero-length phantom quad.
            int n = pts.Count;
            // A closed outline of n points has n segments, the last wrapping from pts[n-1] back to
            // pts[0]; an open one has n-1.
            int segCount = closed ? n : n - 1;
            if (segCount < 1) continue;

            for (int i = 0; i < segCount; i++)
            {
                var a = pts[i];
                var b = pts[(i + 1) % n];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-12) continue;
                // (nx, ny) is the segment direction turned by +90° and scaled to hw; for a=(0,0),
                // b=(10,0), hw=2 it is (0,2), giving the quad (0,2), (10,2), (10,-2), (0,-2).
                double nx = -dy / len * hw, ny = dx / len * hw;
                // Square caps extend only the open-path endpoints.
                double ex = 0, ey = 0;
                if (!closed && style.Cap == LineCap.Square) { ex = dx / len * hw; ey = dy / len * hw; }
                // The square-cap extension is pulled back only from the start of the first segment
                // and pushed only past the end of the last one; in the example above a square cap
                // makes the quad span x from -2 to 12.
                double sxA = !closed && i == 0 ? ex : 0, syA = !closed && i == 0 ? ey : 0;
                double sxB = !closed && i == segCount - 1 ? ex : 0, syB = !closed && i == segCount - 1 ? ey : 0;
                // Corners go a+n, b+n, b-n, a-n; Quad reverses them when that order has negative
                // area.
                output.Add(Quad(a.X + nx - sxA, a.Y + ny - syA, b.X + nx + sxB, b.Y + ny + syB, b.X - nx + sxB, b.Y - ny + syB, a.X - nx - sxA, a.Y - ny - syA));
            }

            // Joins between consecutive segments.
            int jStart = closed ? 0 : 1, jEnd = closed ? n : n - 1;
            // An open path gets joins at its n-2 interior vertices; a closed one gets n joins, and
            // the join at pts[0] uses pts[n-1] as its predecessor.
            for (int i = jStart; i < jEnd; i++)
                AddJoin(output, pts[(i - 1 + n) % n], pts[i], pts[(i + 1) % n], hw, style);

            // Round caps for open paths.
            if (!closed && style.Cap == LineCap.Round)
            {
                // Each cap is a full circle of radius hw; the half lying over the segment overlaps
                // its quad.
                output.Add(Circle(pts[0].X, pts[0].Y, hw));
                output.Add(Circle(pts[^1].X, pts[^1].Y, hw));
            }
        }

        return output;
    }

    /// <summary>
    /// b is the corner, entered from a and left towards c. The directions are normalised, so cross
    /// is the sine and dot the cosine of the turn angle. A zero-length neighbour segment leaves the
    /// corner without a join.
    /// </summary>
    private static void AddJoin(List<Polyline> output, (double X, double Y) a, (double X, double Y) b, (double X, double Y) c, double hw, StrokeStyle style)
    {
        double ax = b.X - a.X, ay = b.Y - a.Y, bx = c.X - b.X, by = c.Y - b.Y;
        double la = Math.Sqrt(ax * ax + ay * ay), lb = Math.Sqrt(bx * bx + by * by);
        if (la < 1e-12 || lb < 1e-12) return;
        ax /= la; ay /= la; bx /= lb; by /= lb;
        double cross = ax * by - ay * bx;
        double dot = ax * bx + ay * by;
        if (Math.Abs(cross) < 1e-9 && dot > 0) return; // Collinear join: no gap on either side.

        // Round joins, and any join when hw is below 0.75 (device width under 1.5), are covered by
        // a circle of radius hw at the corner.
        if (style.Join == LineJoin.Round || hw < 0.75)
        {
            output.Add(Circle(b.X, b.Y, hw));
            return;
        }

        // The outer corner gap is filled with a bevel triangle.
        double side = cross > 0 ? -1 : 1;
        double anx = -ay * hw * side, any = ax * hw * side;
        double cnx = -by * hw * side, cny = bx * hw * side;
        var aOut = (b.X + anx, b.Y + any);
        var cOut = (b.X + cnx, b.Y + cny);
        output.Add(Triangle(b.X, b.Y, aOut.Item1, aOut.Item2, cOut.Item1, cOut.Item2));

        if (style.Join == LineJoin.Miter)
        {
            // alpha is the interior angle at b between the reversed incoming and the outgoing
            // direction, and extension = 1/sin(alpha/2) is the miter length over hw. A right-angle
            // corner gives extension ≈ 1.414; the default limit of 10 rejects corners sharper than
            // about 11.5°, and a full reversal gives alpha 0, which the alpha check rejects.
            double alpha = Math.Acos(Math.Clamp(-dot, -1, 1));
            double extension = 1 / Math.Sin(alpha / 2);
            if (extension <= style.MiterLimit && alpha > 1e-6)
            {
                // The sum of the two outer normals points along the outer bisector; the miter tip
                // lies hw·extension from b along it, e.g. 2·√2 ≈ 2.83 for hw=2 at a right angle,
                // the meeting point of the two offset edges.
                double mx = anx + cnx, my = any + cny;
                double mlen = Math.Sqrt(mx * mx + my * my);
                if (mlen > 1e-12)
                {
                    double s = hw * extension;
                    var miter = (b.X + mx / mlen * s, b.Y + my / mlen * s);
                    // This triangle fills the gap between the bevel edge aOut–cOut and the miter
                    // tip.
                    output.Add(Triangle(aOut.Item1, aOut.Item2, miter.Item1, miter.Item2, cOut.Item1, cOut.Item2));
                }
            }
        }
    }

    /// <summary>Splits polylines according to the dash array (absolute dash lengths, any odd count is doubled).</summary>
    private static List<Polyline> ApplyDash(List<Polyline> polylines, StrokeStyle style)
    {
        // Negative entries are discarded first; if nothing positive remains, the input is returned
        // as is.
        double[] dash = style.DashArray!.Where(d => d >= 0).ToArray();
        if (dash.Length == 0 || dash.Sum() <= 0) return polylines;
        // After the repeat, even indexes are dashes and odd indexes gaps: [2, 1, 3] becomes [2, 1,
        // 3, 2, 1, 3], so the second pass starts with a gap of 2.
        if (dash.Length % 2 == 1) dash = dash.Concat(dash).ToArray();

        double period = dash.Sum();
        var result = new List<Polyline>();
        foreach (var source in polylines)
        {
            var pts = new List<(double X, double Y)>(source.Points);
            if (source.Closed && pts.Count > 1) pts.Add(pts[0]); // Dash along the closing segment too.
            if (pts.Count < 2) continue;

            // The phase is wrapped into [0, period), with negative values counting back from the
            // period, and then consumed entry by entry. With dash [4, 2] and phase 5, the first 4
            // is skipped and 1 unit of the gap is left, so drawing starts 1 unit into the path.
            double phase = style.DashPhase % period;
            if (phase < 0) phase += period;
            int idx = 0;
            bool draw = true;
            double remain = dash[0];
            while (phase > 0)
            {
                if (phase >= remain) { phase -= remain; idx = (idx + 1) % dash.Length; remain = dash[idx]; draw = !draw; }
                else { remain -= phase; phase = 0; }
            }

            // current holds the dash being built and is null while inside a gap; each dash begins
            // at the path start or at a cut point.
            Polyline? current = draw ? new Polyline() : null;
            current?.Add(pts[0].X, pts[0].Y);
            // budget counts cut points for this source polyline; passing 200000 returns at once,
            // without the open dash or any later polylines.
            int budget = 0;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                var a = pts[i];
                var b = pts[i + 1];
                double segLen = Dist(a, b), travelled = 0;
                // While the rest of this segment is longer than what is left of the current entry,
                // the segment is cut at that distance: an on-entry ends its dash there, and an
                // off-entry starts a new dash there.
                while (segLen - travelled > remain)
                {
                    if (++budget > 200000) return result; // Budget guard against degenerate dash specs.
                    travelled += remain;
                    double t = travelled / segLen;
                    var point = (a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
                    if (draw) { current!.Add(point.Item1, point.Item2); result.Add(current); current = null; }
                    else { current = new Polyline(); current.Add(point.Item1, point.Item2); }
                    draw = !draw;
                    idx = (idx + 1) % dash.Length;
                    remain = dash[idx];
                    // A zero-length entry toggles twice at the same point: a zero-length dash
                    // becomes a two-point polyline with identical points, which Dedupe in Stroke
                    // reduces to one, so round caps draw it as a dot.
                    if (remain == 0)
                    { // Skip zero-length runs (consecutive phases with same parity).
                        if (draw) { current!.Add(point.Item1, point.Item2); result.Add(current); current = null; }
                        else { current = new Polyline(); current.Add(point.Item1, point.Item2); }
                        draw = !draw;
                        idx = (idx + 1) % dash.Length;
                        remain = dash[idx];
                    }
                }

                // The leftover length carries into the next segment, so dash lengths are measured
                // along the whole path across its vertices.
                remain -= segLen - travelled;
                // Vertices inside a dash are kept, so the dash bends with the path.
                if (draw) current!.Add(b.X, b.Y);
            }

            // A trailing dash is kept only with at least two points; a dash started exactly at the
            // final vertex is dropped.
            if (draw && current is { } tail && tail.Points.Count > 1) result.Add(tail);
        }

        return result;
    }

    /// <summary>
    /// Each point is compared with the last kept one, not its raw predecessor. The result is a new
    /// list, so Stroke can remove its closing point without touching the caller's polyline.
    /// </summary>
    private static List<(double X, double Y)> Dedupe(List<(double X, double Y)> pts)
    {
        var result = new List<(double X, double Y)>(pts.Count);
        foreach (var p in pts)
            if (result.Count == 0 || Dist(result[^1], p) > 1e-9) result.Add(p);
        return result;
    }

    private static double Dist((double X, double Y) a, (double X, double Y) b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>
    /// Builds a closed four-corner polygon and orients it positively; corners must be given in
    /// order around the shape.
    /// </summary>
    private static Polyline Quad(double x0, double y0, double x1, double y1, double x2, double y2, double x3, double y3)
    {
        var q = new Polyline { Closed = true };
        q.Add(x0, y0);
        q.Add(x1, y1);
        q.Add(x2, y2);
        q.Add(x3, y3);
        EnsurePositive(q);
        return q;
    }

    private static Polyline Triangle(double x0, double y0, double x1, double y1, double x2, double y2)
    {
        var t = new Polyline { Closed = true };
        t.Add(x0, y0);
        t.Add(x1, y1);
        t.Add(x2, y2);
        EnsurePositive(t);
        return t;
    }

    /// <summary>
    /// The vertex count is 2·r truncated and clamped to 8..64: r = 1.5 gives 8, r = 10 gives 20, r
    /// = 40 gives 64. Vertices follow increasing angle, which already gives a positive shoelace
    /// area, so no reorientation is applied.
    /// </summary>
    public static Polyline Circle(double cx, double cy, double r)
    {
        // Segment count scales with radius.
        int segments = Math.Clamp((int)(r * 2), 8, 64);
        var poly = new Polyline { Closed = true };
        for (int i = 0; i < segments; i++)
        {
            double theta = 2 * Math.PI * i / segments;
            poly.Add(cx + r * Math.Cos(theta), cy + r * Math.Sin(theta));
        }

        return poly;
    }

    /// <summary>
    /// sum is twice the signed area; reversing the point list in place flips its sign.
    /// </summary>
    private static void EnsurePositive(Polyline p)
    {
        // Shoelace signed area; reverse negative-area polygons so all emitted quads/triangles wind positively.
        double sum = 0;
        var v = p.Points;
        for (int i = 0; i < v.Count; i++)
        {
            var (ax, ay) = v[i];
            var (bx, by) = v[(i + 1) % v.Count];
            sum += ax * by - bx * ay;
        }

        if (sum < 0) v.Reverse();
    }
}
