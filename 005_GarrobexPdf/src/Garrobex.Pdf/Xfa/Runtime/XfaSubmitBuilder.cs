/*
 * Turns a datasets element into submit bodies and maps format names to the enum, content types and
 * file extensions. BuildXdp wraps copies of the requested packets in an xdp root, while BuildXml
 * and BuildUrlEncoded both pick one record: the first child of the first <data> element, else
 * <data>, else datasets itself. ParseFormat falls back to Xdp for null or unknown names, and
 * ContentTypeFor and ExtensionFor default to XDP values, so all three agree on the fallback.
 */
using System.Xml.Linq;

namespace Garrobex.Pdf.Xfa.Runtime;

/// <summary>
/// Builds submit bodies for the <see cref="XfaSubmitFormat"/> values and maps
/// formats to content types and file extensions.
/// </summary>
internal static class XfaSubmitBuilder
{
    static readonly XNamespace Xdp = "http://ns.adobe.com/xdp/";

    /// <summary>
    /// Tokens are lowercased and deduplicated, so "Datasets PDF datasets" becomes {datasets, pdf};
    /// requested config or template packets are skipped when their element is null.
    /// </summary>
    public static string BuildXdp(XElement datasets, string? xdpContent, XElement? template, XElement? config, string? pdfBase64)
    {
        // One child per requested content token (defaults to datasets).
        var tokens = (xdpContent ?? "datasets")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => t.ToLowerInvariant())
            .ToHashSet();
        // A whitespace-only xdpContent splits to nothing, so datasets is restored here.
        if (tokens.Count == 0) tokens.Add("datasets");

        // The packets are added as copies, so the caller's elements keep their own parents.
        var xdp = new XElement(Xdp + "xdp", new XAttribute(XNamespace.Xmlns + "xdp", Xdp.NamespaceName));

        // <config> before <template> before <datasets>.
        if (tokens.Contains("config") && config != null) xdp.Add(new XElement(config));
        if (tokens.Contains("template") && template != null) xdp.Add(new XElement(template));
        if (tokens.Contains("datasets") || tokens.Count == 0) xdp.Add(new XElement(datasets));
        // The pdf packet appears only when both requested and given, carrying the base64 text in a
        // single chunk.
        if (tokens.Contains("pdf") && pdfBase64 != null)
            xdp.Add(new XElement(Xdp + "pdf", new XAttribute("href", ""),
                new XElement(Xdp + "document", new XElement(Xdp + "chunk", pdfBase64))));
        // ToString writes no XML declaration, so one is prepended.
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
            + xdp.ToString(SaveOptions.None);
    }

    public static string BuildXml(XElement datasets)
    {
        // The first record under <data>; falls back to <data> itself, then to datasets.
        var data = datasets.Elements().FirstOrDefault(e => e.Name.LocalName == "data");
        // For datasets > data > (rec1, rec2) this yields rec1 alone; rec2 is not submitted.
        var record = data?.Elements().FirstOrDefault() ?? data ?? datasets;
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
            + record.ToString(SaveOptions.None);
    }

    /// <summary>
    /// <c>name=value</c> pairs joined by <c>&amp;</c>, names dot-joined from the record
    /// root down to each leaf, both percent-encoded.
    /// </summary>
    public static string BuildUrlEncoded(XElement datasets)
    {
        var data = datasets.Elements().FirstOrDefault(e => e.Name.LocalName == "data");
        var record = data?.Elements().FirstOrDefault() ?? data ?? datasets;
        var sb = new System.Text.StringBuilder();

        void Walk(XElement el, string prefix)
        {
            foreach (var child in el.Elements())
            {
                // The record's own name is not part of the path: with record
                // <order><item><qty>2</qty></item></order> the pair is item.qty=2.
                var path = prefix.Length == 0 ? child.Name.LocalName : prefix + "." + child.Name.LocalName;
                if (child.HasElements)
                {
                    Walk(child, path);
                }
                else
                {
                    // Only leaves emit pairs; an empty leaf gives "name=".
                    if (sb.Length > 0) sb.Append('&');
                    // EscapeDataString writes a space as %20, not +.
                    sb.Append(Uri.EscapeDataString(path)).Append('=').Append(Uri.EscapeDataString(child.Value));
                }
            }
        }

        Walk(record, "");
        return sb.ToString();
    }

    public static XfaSubmitFormat ParseFormat(string? s)
    {
        // Matching is case-insensitive, so "XML" gives Xml.
        switch ((s ?? "xdp").ToLowerInvariant())
        {
            case "xml": return XfaSubmitFormat.Xml;
            case "pdf": return XfaSubmitFormat.Pdf;
            case "urlencoded": return XfaSubmitFormat.UrlEncoded;
            case "formdata": return XfaSubmitFormat.FormData;
            case "text": return XfaSubmitFormat.Text;
            default: return XfaSubmitFormat.Xdp;
        }
    }

    public static string ContentTypeFor(XfaSubmitFormat f)
    {
        switch (f)
        {
            case XfaSubmitFormat.Xml: return "text/xml; charset=utf-8";
            case XfaSubmitFormat.Pdf: return "application/pdf";
            case XfaSubmitFormat.UrlEncoded:
            // FormData shares the url-encoded content type.
            case XfaSubmitFormat.FormData: return "application/x-www-form-urlencoded";
            case XfaSubmitFormat.Text: return "text/plain; charset=utf-8";
            default: return "application/vnd.adobe.xdp+xml";
        }
    }

    public static string ExtensionFor(XfaSubmitFormat f)
    {
        switch (f)
        {
            case XfaSubmitFormat.Xml: return ".xml";
            case XfaSubmitFormat.Pdf: return ".pdf";
            case XfaSubmitFormat.UrlEncoded:
            case XfaSubmitFormat.FormData:
            case XfaSubmitFormat.Text: return ".txt";
            default: return ".xdp";
        }
    }
}
