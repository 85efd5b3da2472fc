/*
 * Records a path as a list of verbs plus one flat list of coordinates, and tracks the start and
 * current point of the open subpath. MoveTo opens a subpath, LineTo and CurveTo open one at the
 * current point when none is open, and Close returns the current point to the subpath start.
 * IsRectangle and Flatten walk the verbs while advancing a coordinate index by each verb's size,
 * and Transform relies on every coordinate belonging to an x, y pair. Flatten turns the path into
 * Polylines, sampling each cubic with FlattenCubic.
 */
namespace Garrobex.Pdf.Graphics;

/// <summary>Device-space geometry (verb + coord soup), built by the interpreter in target-bitmap pixel coords.</summary>
public sealed class VectorPath
{
    /// <summary>
    /// The two lists must stay in step: readers find a verb's coordinates by counting from the
    /// start, so a verb added without its pairs shifts every later point.
    /// </summary>
    private readonly List<PathVerb> _verbs = [];
    private readonly List<double> _coords = [];// Layout per verb: MoveTo = X Y, LineTo = X Y, CurveTo = X1 Y1 X2 Y2 X3 Y3, Close = none.

    /// <summary>
    /// _startX/_startY is the point of the latest MoveTo, restored by Close; _curX/_curY is the end
    /// of the last segment.
    /// </summary>
    private double _startX, _startY, _curX, _curY;
    /// <summary>
    /// _open is true from a MoveTo until the following Close; Append and Transform copy it.
    /// </summary>
    private bool _open;

    public int VerbCount => _verbs.Count;

    public bool IsEmpty => _verbs.Count == 0;

    public IReadOnlyList<PathVerb> Verbs => _verbs;

    public IReadOnlyList<double> Coordinates => _coords;

    public (double X, double Y) CurrentPoint => (_curX, _curY);

    /// <summary>
    /// A closed path still has a current point (its subpath start) because verbs remain; only a
    /// fresh path has none.
    /// </summary>
    public bool HasCurrentPoint => _open || _verbs.Count > 0;

    public void MoveTo(double x, double y)
    {
        _verbs.Add(PathVerb.MoveTo);
        _coords.Add(x);
        _coords.Add(y);
        _startX = _curX = x;
        _startY = _curY = y;
        _open = true;
    }

    public void LineTo(double x, double y)
    {
        // With no open subpath, the segment starts at the current point through an implicit
        // MoveTo: (0, 0) on a fresh path, or the previous subpath's start after Close. After
        // Rectangle(1, 2, 3, 4), LineTo(5, 5) records MoveTo(1, 2) then LineTo(5, 5).
        if (!_open)
            MoveTo(_curX, _curY);
        _verbs.Add(PathVerb.LineTo);
        _coords.Add(x);
        _coords.Add(y);
        _curX = x;
        _curY = y;
    }

    public void CurveTo(double x1, double y1, double x2, double y2, double x3, double y3)
    {
        if (!_open)
            MoveTo(_curX, _curY);
        _verbs.Add(PathVerb.CurveTo);
        _coords.Add(x1);
        _coords.Add(y1);
        _coords.Add(x2);
        _coords.Add(y2);
        _coords.Add(x3);
        _coords.Add(y3);
        _curX = x3;
        _curY = y3;
    }

    /// <summary>Quadratic segment; stored as a cubic since the soup has no quad verb.</summary>
    public void QuadTo(double cx, double cy, double x, double y)
    {
        // Degree elevation: each inner control point lies two thirds of the way from an endpoint
        // towards the quadratic control point. From (0, 0) with control (3, 3) to (6, 0), it gives
        // (2, 2) and (4, 2).
        double c1x = _curX + 2.0 / 3 * (cx - _curX), c1y = _curY + 2.0 / 3 * (cy - _curY);
        double c2x = x + 2.0 / 3 * (cx - x), c2y = y + 2.0 / 3 * (cy - y);
        CurveTo(c1x, c1y, c2x, c2y, x, y);
    }

    public void Close()
    {
        // Close without an open subpath adds nothing, so repeated Close calls record one Close
        // verb.
        if (!_open)
            return;
        _verbs.Add(PathVerb.Close);
        _curX = _startX;
        _curY = _startY;
        _open = false;
    }

    public void Rectangle(double x, double y, double w, double h)
    {
        // Four points and a Close make five verbs with no explicit closing LineTo, a shape
        // IsRectangle accepts.
        MoveTo(x, y);
        LineTo(x + w, y);
        LineTo(x + w, y + h);
        LineTo(x, y + h);
        Close();
    }

    public void Append(VectorPath other)
    {
        // Verbs and coordinates are appended as they stand, and the start, current point and open
        // flag are taken from other, so drawing continues where other ended. Appending an empty
        // path resets the current point to (0, 0) and marks no subpath open.
        _verbs.AddRange(other._verbs);
        _coords.AddRange(other._coords);
        _curX = other._curX;
        _curY = other._curY;
        _startX = other._startX;
        _startY = other._startY;
        _open = other._open;
    }

    /// <summary>Transformed copy; never mutates the input.</summary>
    public VectorPath Transform(in Matrix m)
    {
        var result = new VectorPath();
        result._verbs.AddRange(_verbs);
        result._coords.Capacity = _coords.Count;
        // Coordinates are mapped pairwise without reading the verbs, which works because every
        // verb stores whole x, y pairs; curve control points are mapped like endpoints.
        for (int i = 0; i < _coords.Count; i += 2)
        {
            var (x, y) = m.Transform(_coords[i], _coords[i + 1]);
            result._coords.Add(x);
            result._coords.Add(y);
        }

        (result._startX, result._startY) = m.Transform(_startX, _startY);
        (result._curX, result._curY) = m.Transform(_curX, _curY);
        result._open = _open;
        return result;
    }

    public PdfRectangle Bounds()
    {
        // An empty path yields the default rectangle. Curve control points count too, so for
        // curves the box can be larger than the drawn curve, never smaller.
        if (_coords.Count == 0) return default;
        double xmin = double.MaxValue, ymin = double.MaxValue, xmax = double.MinValue, ymax = double.MinValue;
        for (int i = 0; i < _coords.Count; i += 2)
        {
            double x = _coords[i], y = _coords[i + 1];
            if (x < xmin) xmin = x;
            if (x > xmax) xmax = x;
            if (y < ymin) ymin = y;
            if (y > ymax) ymax = y;
        }

        return new PdfRectangle(xmin, ymin, xmax, ymax);
    }

    /// <summary>True for axis-aligned four-corner straight-edge paths, with or without an explicit closing segment. Returns the bounding rect.</summary>
    public bool IsRectangle(out PdfRectangle rect)
    {
        rect = default;
        // Four to six verbs allows MoveTo plus three LineTo, an optional closing LineTo and an
        // optional Close; any CurveTo fails in the switch below.
        if (_verbs.Count < 4 || _verbs.Count > 6 || _verbs[0] != PathVerb.MoveTo)
            return false;
        bool Eq(double a, double b) => Math.Abs(a - b) < 1e-7;
        var pts = new List<(double X, double Y)>();
        int c = 0;
        for (int v = 0; v < _verbs.Count; v++)
        {
            switch (_verbs[v])
            {
                case PathVerb.MoveTo:
                case PathVerb.LineTo:
                    pts.Add((_coords[c], _coords[c + 1]));
                    c += 2;
                    break;
                case PathVerb.Close:
                    break; // z is an implicit closing segment; an explicit one may be present too, so accept both.
                default:
                    return false;
            }
        }

        // A fifth point must repeat the first within 1e-9, tighter than the 1e-7 used for the side
        // checks.
        if (pts.Count == 5)
        {
            if (Math.Abs(pts[4].X - pts[0].X) > 1e-9 || Math.Abs(pts[4].Y - pts[0].Y) > 1e-9)
                return false;
            pts.RemoveAt(4);
        }

        if (pts.Count != 4)
            return false;
        // yx accepts a path whose first side is horizontal, and xy one whose first side is
        // vertical. For (0, 0), (10, 0), (10, 5), (0, 5), yx holds and the rect is built from the
        // opposite corners pts[0] and pts[2].
        bool yx = Eq(pts[0].Y, pts[1].Y) && Eq(pts[1].X, pts[2].X) && Eq(pts[2].Y, pts[3].Y) && Eq(pts[3].X, pts[0].X);
        bool xy = Eq(pts[0].X, pts[1].X) && Eq(pts[1].Y, pts[2].Y) && Eq(pts[2].X, pts[3].X) && Eq(pts[3].Y, pts[0].Y);
        if (!yx && !xy)
            return false;
        rect = PdfRectangle.Normalised(pts[0].X, pts[0].Y, pts[2].X, pts[2].Y);
        return true;
    }

    /// <summary>Polygon flattening for analysis/rasterization; curves degrade to line approximation.</summary>
    public List<Polyline> Flatten(double tolerance = 0.25)
    {
        // cx, cy track the current point and c the coordinate index. Each MoveTo emits the
        // previous non-empty polyline as open and starts a new one, so a MoveTo followed directly
        // by another MoveTo yields a one-point polyline.
        var result = new List<Polyline>();
        Polyline? current = null;
        double cx = 0, cy = 0;
        int c = 0;
        for (int v = 0; v < _verbs.Count; v++)
        {
            switch (_verbs[v])
            {
                case PathVerb.MoveTo:
                    if (current is { Points.Count: > 0 }) result.Add(current);
                    current = new Polyline();
                    cx = _coords[c];
                    cy = _coords[c + 1];
                    c += 2;
                    current.Add(cx, cy);
                    break;
                case PathVerb.LineTo:
                    if (current is null) current = new Polyline();
                    if (current.Points.Count == 0)
                        current.Add(cx, cy); // LineTo without a preceding MoveTo: seed the point so the segment isn't dropped.
                    cx = _coords[c];
                    cy = _coords[c + 1];
                    c += 2;
                    current.Add(cx, cy);
                    break;
                case PathVerb.CurveTo:
                    if (current is null) current = new Polyline();
                    if (current.Points.Count == 0)
                        current.Add(cx, cy);
                    // FlattenCubic appends only points after t = 0, because the start point is
                    // already in current.
                    FlattenCubic(current, cx, cy, _coords[c], _coords[c + 1], _coords[c + 2], _coords[c + 3], _coords[c + 4], _coords[c + 5], tolerance);
                    cx = _coords[c + 4];
                    cy = _coords[c + 5];
                    c += 6;
                    break;
                case PathVerb.Close:
                    if (current is { Points.Count: > 0 })
                    {
                        current.Closed = true;
                        result.Add(current);
                        // After Close the current point returns to the subpath start, matching
                        // VectorPath.Close, so a following LineTo is seeded from there.
                        var (sx, sy) = current.Points[0];
                        cx = sx;
                        cy = sy;
                        current = null;
                    }

                    break;
            }
        }

        // A subpath that never saw Close is emitted open.
        if (current is { Points.Count: > 0 }) result.Add(current);
        return result;
    }

    private static void FlattenCubic(Polyline poly, double x0, double y0, double x1, double y1, double x2, double y2, double x3, double y3, double tolerance)
    {
        // Adaptive step count from the control polygon's second differences.
        double chord = Math.Abs(x0 - 2 * x1 + x2) + Math.Abs(y0 - 2 * y1 + y2) + Math.Abs(x1 - 2 * x2 + x3) + Math.Abs(y1 - 2 * y2 + y3);
        // For (0, 0), (0, 10), (10, 10), (10, 0), each of the four second differences is 10 in
        // magnitude, summing to 40. With tolerance 0.25 that gives sqrt(40 / 0.25 · 0.75) ≈ 10.95,
        // so 11 steps.
        int steps = (int)Math.Ceiling(Math.Sqrt(chord / tolerance * 0.75));
        // A straight cubic still gets one step, and extreme curvature or a tiny tolerance is
        // capped at 120.
        steps = Math.Clamp(steps, 1, 120);
        // Samples are evenly spaced in t from 1/steps to 1, so the last point is exactly the curve
        // end.
        for (int s = 1; s <= steps; s++)
        {
            double t = (double)s / steps, mt = 1 - t;
            double x = mt * mt * mt * x0 + 3 * mt * mt * t * x1 + 3 * mt * t * t * x2 + t * t * t * x3;
            double y = mt * mt * mt * y0 + 3 * mt * mt * t * y1 + 3 * mt * t * t * y2 + t * t * t * y3;
            poly.Add(x, y);
        }
    }
}
