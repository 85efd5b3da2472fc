/*
 * Reads a /DA string by running it through the content parser, keeping the font name and size from
 * the last Tf and the colour from the last g, rg or k operator. It writes the record back as one
 * "name size Tf components operator" string. An empty or blank input yields Helv at size 0 in gray
 * 0.
 */
using System.Linq;
using Garrobex.Pdf.Content;
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Forms;

/// <summary>
/// Parses and generates the /DA string: font name, size, and colour.
/// DA is itself a content-stream fragment (PDF spec 12.7.3.3), so we reuse the content parser.
/// </summary>
public sealed record DefaultAppearance(string FontName, double FontSize, double[] Color, string ColorOperator)
{
    public static DefaultAppearance Parse(string? da)
    {
        string fontName = "Helv";
        // Size 0 stays when no Tf appears; in PDF a zero font size means the text is auto-sized.
        double size = 0;
        double[] color = [0];
        string op = "g";
        if (string.IsNullOrWhiteSpace(da))
            return new(fontName, size, color, op);

        ContentParser p = new(System.Text.Encoding.Latin1.GetBytes(da));
        // Later operators overwrite earlier ones, so "/Helv 10 Tf 0 g 1 0 0 rg" ends with rg and
        // colour [1, 0, 0]; any other operator is ignored.
        foreach (ContentOperation o in p.Operations())
        {
            switch (o.Operator)
            {
                case "Tf":
                    // If operand 0 is not a name, the font name found so far is kept.
                    fontName = o.Name(0)?.Value ?? fontName;
                    size = o.Number(1);
                    break;
                case "g":
                    color = [o.Number(0)];
                    op = "g";
                    break;
                case "rg":
                    color = [o.Number(0), o.Number(1), o.Number(2)];
                    op = "rg";
                    break;
                case "k":
                    color = [o.Number(0), o.Number(1), o.Number(2), o.Number(3)];
                    op = "k";
                    break;
            }
        }
        return new(fontName, size, color, op);
    }

    /// <summary>
    /// Colour components are joined by spaces ahead of the operator, so an rg colour writes three
    /// numbers before "rg" and a k colour writes four before "k".
    /// </summary>
    public string ToDaString() =>
        $"/{FontName} {PdfNumber.FormatReal(FontSize)} Tf {string.Join(" ", Color.Select(PdfNumber.FormatReal))} {ColorOperator}";
}
