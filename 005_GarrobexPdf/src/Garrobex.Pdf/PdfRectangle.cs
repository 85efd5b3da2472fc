/*
 * Holds a PDF rectangle as four doubles and converts it to and from a four-number PdfArray.
 * Normalised and FromArray put the corners in order, but the positional constructor stores values
 * as given. Intersect, Union and Contains work on the stored edges.
 */
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf
{
    /// <summary>A rectangle in PDF user space - two corners, normalised so that
    /// Left &lt;= Right and Bottom &lt;= Top.</summary>
    public readonly record struct PdfRectangle(double Left, double Bottom, double Right, double Top)
    {
        public double Width => Right - Left;
        public double Height => Top - Bottom;
        public bool IsEmpty => Width <= 0 || Height <= 0;

        public static PdfRectangle Normalised(double x1, double y1, double x2, double y2)
            => new(System.Math.Min(x1, x2), System.Math.Min(y1, y2),
                   System.Math.Max(x1, x2), System.Math.Max(y1, y2));

        /// <summary>[llx lly urx ury].</summary>
        public static PdfRectangle? FromArray(PdfArray? array)
        {
            if (array == null || array.Count < 4)
                return null;
            var v = new double[4];
            for (int i = 0; i < 4; i++)
            {
                // Only the first four entries are read. Any entry that is not a number, or is NaN
                // or infinite, makes the whole result null. The corners are then reordered, so
                // [100 200 0 0] yields [0 0 100 200].
                if (array.Get(i) is not PdfNumber n || double.IsNaN(n.Value) || double.IsInfinity(n.Value))
                    return null;
                v[i] = n.Value;
            }
            return Normalised(v[0], v[1], v[2], v[3]);
        }

        public PdfArray ToArray() => new(new double[] { Left, Bottom, Right, Top });

        /// <summary>Intersection, or empty rectangle (IsEmpty) if they don't overlap.</summary>
        public PdfRectangle Intersect(PdfRectangle other)
        {
            var r = new PdfRectangle(
                System.Math.Max(Left, other.Left), System.Math.Max(Bottom, other.Bottom),
                System.Math.Min(Right, other.Right), System.Math.Min(Top, other.Top));
            // For example, [0 0 10 10] with [5 5 20 20] gives [5 5 10 10]. Rectangles that only
            // touch give a zero width or height, so they also return default, the all-zero
            // rectangle.
            return r.IsEmpty ? default : r;
        }

        /// <summary>
        /// There is no empty check, so a default rectangle still stretches the union out to the
        /// origin.
        /// </summary>
        public PdfRectangle Union(PdfRectangle other) => new(
            System.Math.Min(Left, other.Left), System.Math.Min(Bottom, other.Bottom),
            System.Math.Max(Right, other.Right), System.Math.Max(Top, other.Top));

        /// <summary>US Letter, 612x792 points.</summary>
        public static readonly PdfRectangle Letter = new(0, 0, 612, 792);

        /// <summary>ISO A4, 595.276x841.89 points.</summary>
        public static readonly PdfRectangle A4 = new(0, 0, 595.276, 841.890);

        /// <summary>
        /// Edges are inclusive, so a point on the border counts as inside.
        /// </summary>
        public bool Contains(double x, double y) => x >= Left && x <= Right && y >= Bottom && y <= Top;

        public override string ToString() => $"[{PdfNumber.FormatReal(Left)} {PdfNumber.FormatReal(Bottom)} {PdfNumber.FormatReal(Right)} {PdfNumber.FormatReal(Top)}]";
    }
}
