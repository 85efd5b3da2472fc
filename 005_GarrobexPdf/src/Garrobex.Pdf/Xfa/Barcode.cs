using ZXing;
using ZXing.PDF417;
using ZXing.PDF417.Internal;

namespace Garrobex.Pdf.Xfa;

/// <summary>Barcode symbols for XFA barcode fields.</summary>
internal static class Barcode
{
    /// <summary>PDF417, the stacked 2-D symbology of XFA's default barcode type.</summary>
    public static class Pdf417
    {
        /// <summary>An encoded symbol: one module per cell, row by row from the top.</summary>
        public sealed class Symbol
        {
            /// <summary>Modules across, start and stop patterns included.</summary>
            public int Width { get; init; }

            /// <summary>Symbol rows.</summary>
            public int Rows { get; init; }

            /// <summary>True for a dark module, indexed [row, column].</summary>
            public required bool[,] Modules { get; init; }
        }

        /// <summary>The start pattern every row opens with.</summary>
        private const string StartPattern = "11111111010101000";

        /// <summary>
        /// Encodes the value into a PDF417 symbol. Columns and rows are the data column and row
        /// counts (0 leaves them to the encoder); the error correction level is 0-8, or -1 to
        /// choose it from the amount of data. Throws when the value does not fit.
        /// </summary>
        public static Symbol Encode(string value, int columns, int rows, int ecLevel)
        {
            var hints = new Dictionary<EncodeHintType, object>
            {
                [EncodeHintType.MARGIN] = 0,
                // One pixel per module and per row: the caller sizes the modules itself.
                [EncodeHintType.PDF417_ASPECT_RATIO] = PDF417AspectRatio.A1,
                [EncodeHintType.ERROR_CORRECTION] = ecLevel is >= 0 and <= 8
                    ? (PDF417ErrorCorrectionLevel)ecLevel
                    : PDF417ErrorCorrectionLevel.AUTO,
                [EncodeHintType.PDF417_DIMENSIONS] = new Dimensions(
                    columns > 0 ? columns : 1, columns > 0 ? columns : 30,
                    rows > 0 ? rows : 3, rows > 0 ? rows : 90),
            };
            var bits = new PDF417Writer().encode(value, BarcodeFormat.PDF_417, 0, 0, hints);

            // The writer turns a symbol that is taller than wide on its side; that is undone so
            // that row 0 is the first row, read left to right from its start pattern.
            bool upright = true;
            for (int x = 0; x < StartPattern.Length && upright; x++)
                upright = x < bits.Width && bits[x, 0] == (StartPattern[x] == '1');
            int width = upright ? bits.Width : bits.Height;
            int count = upright ? bits.Height : bits.Width;
            var modules = new bool[count, width];
            for (int r = 0; r < count; r++)
                for (int c = 0; c < width; c++)
                    modules[r, c] = upright ? bits[c, r] : bits[r, width - 1 - c];
            return new Symbol { Width = width, Rows = count, Modules = modules };
        }
    }
}
