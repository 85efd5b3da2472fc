using Garrobex.Pdf.Document;
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Xfa;

/// <summary>
/// Orchestrates the XFA path — the XFAF analogue of <see cref="AcroformMaterializer"/>:
/// load the package, parse the template, lay it out, and render the flattened result.
/// </summary>
public static class XfaMaterializer
{
    /// <summary>
    /// Visual regression dump of the last layout: one tab-separated line per node,
    /// "page y x w h type name text".
    /// </summary>
    public static IReadOnlyList<string> LastLayoutDump { get; private set; } = Array.Empty<string>();

    private static List<string> Dump(XfaLayoutResult layout)
    {
        var lines = new List<string>();
        for (var p = 0; p < layout.Pages.Count; p++)
            foreach (var item in layout.Pages[p].Items)
                DumpItem(item, p, lines);
        return lines;
    }

    private static void DumpItem(XfaLayoutItem item, int page, List<string> lines)
    {
        var text = item.Node switch { XfaDraw d => d.Value?.Text?.PlainText ?? "", XfaField f => f.Caption?.Text?.PlainText ?? "", _ => "" };
        // Line breaks are flattened so that each node stays on exactly one dump line.
        text = text.Replace('\n', ' ').Replace('\r', ' ');
        if (text.Length > 40) text = text[..40];
        // Stripping the first three characters turns "XfaDraw" into "Draw", so every node type
        // name is assumed to carry the "Xfa" prefix. Page numbers in the dump are 1-based.
        lines.Add($"{page + 1}\t{item.Y:F1}\t{item.X:F1}\t{item.W:F1}\t{item.H:F1}\t{item.Node.GetType().Name[3..]}\t{item.Node.Name}\t{text}");
        foreach (var ch in item.Children) DumpItem(ch, page, lines);
    }

    internal static void RecordLayout(XfaLayoutResult layout) => LastLayoutDump = Dump(layout);

    public static bool TryMaterialize(PdfDocument doc, PdfDiagnostics? diagnostics = null)
    {
        var package = XfaPackage.Load(doc);
        // Without a package or a template packet, nothing is parsed and the document is left
        // untouched.
        if (package?.Template is null) return false;
        var template = XfaTemplateParser.Parse(package.Template);

        var fonts = new XfaFonts();
        var layout = new XfaLayoutEngine(template, fonts).Run();
        // An empty layout returns before RecordLayout, so LastLayoutDump keeps the dump from the
        // previous successful run.
        if (layout.Pages.Count == 0) return false;

        RecordLayout(layout);
        new XfaPdfBuilder(doc, template, layout, fonts).Build();
        diagnostics?.Info($"XFA form laid out: {layout.Pages.Count} page(s) from template '{template.Root.Name}'.");
        return true;
    }
}
