using Garrobex.Pdf.Document;
using Garrobex.Pdf.Rendering;

namespace Garrobex.Pdf.Writing;

/// <summary>Saves pages as pictures: one PNG file per page.</summary>
public static class PageImageWriter
{
    /// <summary>
    /// Renders each of <paramref name="pages"/> (0-based) at <paramref name="dpi"/> and writes it to
    /// <paramref name="folder"/> as <c>baseName.png</c> when there is one page, otherwise as
    /// <c>baseName - page N.png</c>.
    /// </summary>
    /// <returns>How many files were written.</returns>
    public static int SavePageImages(PdfDocument doc, IReadOnlyList<int> pages, double dpi, string baseName, string folder)
    {
        var written = 0;
        foreach (var page in pages)
        {
            // PDF user space has 72 units per inch, so the scale factor is dpi / 72; for example,
            // 144 dpi renders at 2.0.
            var bitmap = PageRenderer.Render(doc.Pages[page], dpi / 72d);
            // A single page keeps the bare base name. Otherwise the name carries the 1-based page
            // number, so index 0 becomes "page 1".
            var name = pages.Count == 1 ? baseName + ".png" : $"{baseName} - page {page + 1}.png";
            File.WriteAllBytes(Path.Combine(folder, name), bitmap.ToPng());
            written++;
        }
        return written;
    }
}
