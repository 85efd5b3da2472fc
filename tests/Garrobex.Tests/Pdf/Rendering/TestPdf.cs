using System.Text;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Graphics;

namespace Garrobex.Tests.Pdf.Rendering;

/// <summary>Writes small PDF files for the rendering tests: objects 1 (catalog) and 2 (pages) are made here,
/// the caller's objects are numbered from 3 and its pages are the objects it names.</summary>
internal static class TestPdf
{
    /// <summary>A stream object with its /Length.</summary>
    public static string Stream(string content, string dict = "") =>
        $"<< {dict} /Length {Encoding.Latin1.GetByteCount(content)} >>\nstream\n{content}\nendstream";

    /// <summary>A one-page document: a page of <paramref name="w"/> x <paramref name="h"/> points with the given
    /// content and resources; <paramref name="more"/> are objects 5, 6, ...</summary>
    public static byte[] Page(string content, string resources = "<< >>", double w = 200, double h = 100,
        string pageExtra = "", params string[] more) =>
        Build([3], [$"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {w} {h}] /Resources {resources} /Contents 4 0 R {pageExtra} >>",
            Stream(content), .. more]);

    /// <summary>A document whose pages are the objects numbered in <paramref name="pages"/> among <paramref name="objects"/> (3, 4, ...).</summary>
    public static byte[] Build(int[] pages, string[] objects)
    {
        // Catalog and page tree come first so the caller's objects number from 3, matching the
        // references inside them.
        var all = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Count {pages.Length} /Kids [{string.Join(" ", pages.Select(p => p + " 0 R"))}] >>",
        };
        all.AddRange(objects);
        var sb = new StringBuilder("%PDF-1.7\n");
        var offsets = new List<int>();
        for (int i = 0; i < all.Count; i++)
        {
            // Each offset is taken before its object is appended. Latin1 gives one byte per char,
            // so the count is the byte offset the xref needs.
            offsets.Add(Encoding.Latin1.GetByteCount(sb.ToString()));
            sb.Append($"{i + 1} 0 obj\n{all[i]}\nendobj\n");
        }
        int xref = Encoding.Latin1.GetByteCount(sb.ToString());
        // Each xref entry is exactly 20 bytes, hence the space before the newline. Entry 0 heads
        // the free list with generation 65535.
        sb.Append($"xref\n0 {all.Count + 1}\n0000000000 65535 f \n");
        foreach (int o in offsets) sb.Append($"{o:D10} 00000 n \n");
        // /Size counts object 0 as well.
        sb.Append($"trailer\n<< /Size {all.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(sb.ToString());
    }

    public static PdfDocument Load(byte[] pdf) => PdfDocument.Load(pdf);

    /// <summary>The pixel at (x, y) as opaque RGB (0xRRGGBB), the alpha dropped.</summary>
    public static int Rgb(this Bitmap b, int x, int y) => (int)(ColorUtil.Unpremultiply(b.Pixels[y * b.Width + x]) & 0xFFFFFF);

    /// <summary>Whether two colours differ by at most <paramref name="tolerance"/> in every channel.</summary>
    public static bool Near(int a, int b, int tolerance = 8) =>
        Math.Abs((a >> 16 & 0xFF) - (b >> 16 & 0xFF)) <= tolerance &&
        Math.Abs((a >> 8 & 0xFF) - (b >> 8 & 0xFF)) <= tolerance &&
        Math.Abs((a & 0xFF) - (b & 0xFF)) <= tolerance;
}
