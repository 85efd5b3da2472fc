using System;
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Graphics;

/// <summary>
/// Affine transformation in the form [a b c d e f], PDF's "six numbers" (ISO 32000-2:2020 §8.3.2): the point
/// <c>(x, y)</c> is mapped to <c>(a·x + c·y + e, b·x + d·y + f)</c>. The same type is used for the
/// CTM (§8.3.4) and for the pattern matrices (§8.7.2).
/// </summary>
public readonly struct Matrix : IEquatable<Matrix>
{
    public static readonly Matrix Identity = new(1, 0, 0, 1, 0, 0);

    public readonly double A;
    public readonly double B;
    public readonly double C;
    public readonly double D;
    public readonly double E;
    public readonly double F;

    public Matrix(double a, double b, double c, double d, double e, double f)
    {
        A = a;
        B = b;
        C = c;
        D = d;
        E = e;
        F = f;
    }

    #region Construction

    /// <summary>Displacement by (<paramref name="tx"/>, <paramref name="ty"/>).</summary>
    public static Matrix Translation(double tx, double ty) => new(1, 0, 0, 1, tx, ty);

    /// <summary>Scaling by <paramref name="sx"/>, <paramref name="sy"/> (negative values mirror).</summary>
    public static Matrix Scaling(double sx, double sy) => new(sx, 0, 0, sy, 0, 0);

    /// <summary>Rotation by <paramref name="radians"/>.</summary>
    public static Matrix Rotation(double radians)
    {
        double c = Math.Cos(radians), s = Math.Sin(radians);
        // With positive radians, the x axis turns toward the y axis.
        return new(c, s, -s, c, 0, 0);
    }
    #endregion

    /// <summary>
    /// The product <c>this x m</c>: the resulting matrix applies this transformation first and then <paramref name="m"/>.
    /// </summary>
    public Matrix Multiply(in Matrix m) => new(
        A * m.A + B * m.C,      A * m.B + B * m.D,
        C * m.A + D * m.C,      C * m.B + D * m.D,
        E * m.A + F * m.C + m.E, E * m.B + F * m.D + m.F);

    /// <summary>
    /// Order matters: the left operand is applied first. Translation(1, 0) * Scaling(2, 2) maps (0,
    /// 0) to (2, 0), while the reverse order maps it to (1, 0).
    /// </summary>
    public static Matrix operator *(in Matrix left, in Matrix right) => left.Multiply(in right);

    #region Reverse, areas

    /// <summary>Determinant A·D - B·C: the scale of the area, the sign — the orientation.</summary>
    public double Determinant => A * D - B * C;

    /// <summary>Reverse transformation. A degenerate matrix has no reverse—returns zeros.</summary>
    public Matrix Invert()
    {
        double det = Determinant;
        // For a determinant this small, 1/det could overflow to infinity. A zero matrix is
        // returned instead of infinities or NaN.
        if (Math.Abs(det) < 1e-300) return new Matrix(0, 0, 0, 0, 0, 0);
        double inv = 1 / det;
        // The linear part is the adjugate divided by det. The translation is −(e, f) carried
        // through that inverse, so Transform followed by the inverse gives back the original
        // point.
        return new Matrix(D * inv, -B * inv, -C * inv, A * inv,
            (C * F - D * E) * inv, (B * E - A * F) * inv);
    }

    /// <summary>Applying to a point <c>m · (x, y)</c>.</summary>
    public (double x, double y) Transform(double x, double y) => (A * x + C * y + E, B * x + D * y + F);

    /// <summary>Applying to a vector: like <see cref="Transform"/>, without the translation.</summary>
    public (double x, double y) TransformVector(double x, double y) => (A * x + C * y, B * x + D * y);

    /// <summary>The mean linear scale factor, sqrt(|det|).</summary>
    public double ExpansionFactor => Math.Sqrt(Math.Abs(Determinant));
    #endregion

    /// <summary>The length of the transformed x unit vector.</summary>
    public double ScaleX => Math.Sqrt(A * A + B * B);

    /// <summary>The length of the transformed y unit vector.</summary>
    public double ScaleY => Math.Sqrt(C * C + D * D);

    /// <summary>Does the transformation keep rectangles axis-aligned (no rotation other than by multiples of 90°)?</summary>
    public bool IsAxisAligned =>
        (Math.Abs(B) < 1e-9 && Math.Abs(C) < 1e-9) || (Math.Abs(A) < 1e-9 && Math.Abs(D) < 1e-9);

    /// <summary>The bounding box of the transformed rectangle.</summary>
    public PdfRectangle TransformBounds(PdfRectangle r)
    {
        // All four corners are transformed because a rotation or skew can move any corner to an
        // extreme of the box.
        var p0 = Transform(r.Left, r.Bottom);
        var p1 = Transform(r.Right, r.Bottom);
        var p2 = Transform(r.Right, r.Top);
        var p3 = Transform(r.Left, r.Top);
        double minX = Math.Min(Math.Min(p0.x, p1.x), Math.Min(p2.x, p3.x));
        double maxX = Math.Max(Math.Max(p0.x, p1.x), Math.Max(p2.x, p3.x));
        double minY = Math.Min(Math.Min(p0.y, p1.y), Math.Min(p2.y, p3.y));
        double maxY = Math.Max(Math.Max(p0.y, p1.y), Math.Max(p2.y, p3.y));
        return new PdfRectangle(minX, minY, maxX, maxY);
    }

    /// <summary>Reads a matrix from a PDF array of six finite numbers; null if the array is missing or malformed.</summary>
    public static Matrix? FromArray(PdfArray array)
    {
        // Elements after the sixth are ignored.
        if (array == null || array.Count < 6) return null;
        double[] v = new double[6];
        for (int i = 0; i < 6; i++)
        {
            // A single non-number entry rejects the whole matrix rather than defaulting that slot.
            var n = array.Get(i) as PdfNumber;
            // NaN and infinities are rejected so they cannot spread through later products.
            if (n == null || !double.IsFinite(n.Value)) return null;
            v[i] = n.Value;
        }
        return new Matrix(v[0], v[1], v[2], v[3], v[4], v[5]);
    }

    /// <summary>The matrix as a PDF array of six numbers.</summary>
    public PdfArray ToArray() => new PdfArray(new double[] { A, B, C, D, E, F });

    /// <summary>Is there a reverse transformation (non-zero determinant)?</summary>
    public bool IsInvertible => Math.Abs(Determinant) > 1e-12;

    /// <summary>
    /// Components are compared exactly, with no tolerance, so matrices that differ only by rounding
    /// are unequal.
    /// </summary>
    public bool Equals(Matrix o) => A == o.A && B == o.B && C == o.C && D == o.D && E == o.E && F == o.F;

    public override bool Equals(object? obj) => obj is Matrix m && Equals(m);

    public override int GetHashCode() => HashCode.Combine(A, B, C, D, E, F);

    public static bool operator ==(Matrix l, Matrix r) => l.Equals(r);

    public static bool operator !=(Matrix l, Matrix r) => !l.Equals(r);

    /// <summary>
    /// Shows at most four decimals, in the current culture's number format.
    /// </summary>
    public override string ToString() => $"[{A:0.####} {B:0.####} {C:0.####} {D:0.####} {E:0.####} {F:0.####}]";
}

/// <summary>
/// Coverage mask: a single byte per pixel (0 — nothing, 255 — full coverage) over a rectangle placed by the
/// coordinates of its top-left corner in the backing raster, so that a small mask does not need a page-sized buffer.
/// Used for fills, clips and soft masks.
/// </summary>
public sealed class CoverageMask(int x, int y, int width, int height, byte[]? data = null)
{
    /// <summary>X coordinate of the left edge of the rectangle (in the coordinates of the backing raster).</summary>
    public int X { get; } = x;

    /// <summary>Y coordinate of the top edge of the rectangle (in the coordinates of the backing raster).</summary>
    public int Y { get; } = y;

    /// <summary>The width of the rectangle in pixels.</summary>
    public int Width { get; } = width;

    /// <summary>The height of the rectangle in pixels.</summary>
    public int Height { get; } = height;

    /// <summary>The coverage data (0 — nothing, 255 — full).</summary>
    public byte[] Data { get; } = data ?? new byte[width * height];

    /// <summary>The X coordinate of the right (exclusive) edge.</summary>
    public int Right => X + Width;

    /// <summary>The Y coordinate of the bottom (exclusive) edge.</summary>
    public int Bottom => Y + Height;

    /// <summary>Does the rectangle contain zero pixels.</summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>Coverage at the pixel (<paramref name="px"/>, <paramref name="py"/>) in the coordinates of the base raster; 0 outside the rectangle.</summary>
    public byte At(int px, int py)
    {
        int rx = px - X, ry = py - Y;
        // Casting to uint turns a negative offset into a huge value, so one comparison per axis
        // rejects points on either side of the rectangle. Rows are stored top to bottom, Width
        // bytes each.
        return (uint)rx >= (uint)Width || (uint)ry >= (uint)Height ? (byte)0 : Data[ry * Width + rx];
    }

    /// <summary>The full mask: everything is filled.</summary>
    public static CoverageMask Full(int x, int y, int width, int height)
    {
        var m = new CoverageMask(x, y, width, height);
        Array.Fill(m.Data, (byte)255);
        return m;
    }

    /// <summary>
    /// Multiplicative intersection of coverages (a clip). The result covers the intersection of the rectangles;
    /// empty (0x0, contains nothing) if they do not intersect.
    /// </summary>
    public CoverageMask Intersect(CoverageMask other)
    {
        int x0 = Math.Max(X, other.X), y0 = Math.Max(Y, other.Y);
        int x1 = Math.Min(Right, other.Right), y1 = Math.Min(Bottom, other.Bottom);
        // With no overlap the result is a 0x0 mask at the origin, not at the overlap corner.
        // IsEmpty is the check that tells callers nothing is covered.
        if (x1 <= x0 || y1 <= y0) return new CoverageMask(0, 0, 0, 0);
        var r = new CoverageMask(x0, y0, x1 - x0, y1 - y0);
        for (int y = y0; y < y1; y++)
        {
            // Row starts are taken in each mask's own frame, because the two masks have different
            // origins and widths.
            int a = (y - Y) * Width, b = (y - other.Y) * other.Width, c = (y - y0) * r.Width;
            // Adding 127 before dividing by 255 rounds the product to the nearest byte. Full
            // coverage stays full (255·255+127 → 255), and 255 with 128 gives 128.
            for (int x = x0; x < x1; x++)
                r.Data[c + x - x0] = (byte)((Data[a + x - X] * other.Data[b + x - other.X] + 127) / 255);
        }
        return r;
    }

    /// <summary>
    /// Cuts the coverage down to a rectangle without multiplying. If the rectangle does not intersect
    /// the mask, the result is empty; if it does not narrow the mask, the same instance is returned.
    /// </summary>
    public CoverageMask Intersect(int rx, int ry, int rw, int rh)
    {
        int x0 = Math.Max(X, rx), y0 = Math.Max(Y, ry);
        int x1 = Math.Min(Right, rx + rw), y1 = Math.Min(Bottom, ry + rh);
        if (x1 <= x0 || y1 <= y0) return new CoverageMask(0, 0, 0, 0);
        // The caller gets back the same instance, so its Data is shared: writing to the result
        // also changes this mask.
        if (x0 == X && y0 == Y && x1 == Right && y1 == Bottom) return this;
        var r = new CoverageMask(x0, y0, x1 - x0, y1 - y0);
        for (int y = y0; y < y1; y++)
            Array.Copy(Data, (y - Y) * Width + (x0 - X), r.Data, (y - y0) * r.Width, r.Width);
        return r;
    }
}
