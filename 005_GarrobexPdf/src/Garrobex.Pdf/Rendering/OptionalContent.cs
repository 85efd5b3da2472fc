using Garrobex.Pdf.Document;
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Rendering;

/// <summary>Optional content visibility: groups listed in the default configuration's OFF array are hidden;
/// membership dictionaries are evaluated through /VE or through /OCGs with the /P policy.</summary>
public sealed class OptionalContent
{
    private readonly PdfDocument _doc;

    public OptionalContent(PdfDocument doc)
    {
        _doc = doc;
        try
        {
            var ocp = doc.Catalog.GetDictionary("OCProperties");
            if (ocp is null) return;
            // Set as soon as /OCProperties exists, even when there is no OFF array.
            HasLayers = true;
            var off = ocp.GetDictionary("D")?.GetArray("OFF");
            if (off is not null)
                for (int i = 0; i < off.Count; i++)
                    if (off.Get(i) is PdfDictionary d) _off.Add(d);
        }
        catch { }
    }

    public bool HasLayers { get; }
    /// <summary>
    /// Groups are compared by identity, so a group must resolve to the same dictionary instance
    /// every time.
    /// </summary>
    private readonly HashSet<PdfDictionary> _off = new(ReferenceEqualityComparer.Instance);

    /// <summary>Whether content marked with the given group or membership dictionary is visible. Missing or unresolvable entries are visible.</summary>
    public bool IsVisible(PdfObject? ocObj)
    {
        var d = _doc.Resolve(ocObj) as PdfDictionary;
        if (d is null) return true;
        if (d.GetNameValue(PdfName.Type) == "OCMD")
        {
            // A visibility expression takes precedence over /OCGs and /P.
            var ve = d.GetArray("VE");
            if (ve is not null) return EvaluateVe(ve, 0);
            // /OCGs is a single group or an array of groups, combined by the /P policy.
            var ocgs = d.Get("OCGs");
            // A missing /P means AnyOn.
            string p = d.GetNameValue("P") ?? "AnyOn";
            var list = new List<PdfDictionary>();
            if (ocgs is PdfDictionary one) list.Add(one);
            else if (ocgs is PdfArray arr) for (int i = 0; i < arr.Count; i++)
                    if (arr.Get(i) is PdfDictionary dd) list.Add(dd);
            // A membership dictionary with no usable groups is visible.
            if (list.Count == 0) return true;
            var states = list.Select(g => !_off.Contains(g)).ToList();
            return p switch
            {
                "AllOn" => states.All(s => s),
                "AnyOff" => states.Any(s => !s),
                "AllOff" => states.All(s => !s),
                _ => states.Any(s => s) // AnyOn
            };
        }
        return !_off.Contains(d);
    }

    private bool EvaluateVe(PdfArray ve, int depth)
    {
        // The depth cap stops runaway recursion on deeply nested or self-referencing expressions.
        // Past it, or for an empty array, a subexpression counts as visible.
        if (depth > 16 || ve.Count == 0) return true;
        string? op = ve.GetName(0)?.Value;
        var args = new List<bool>();
        // Operands that are neither arrays nor dictionaries are skipped. Not with no operands is
        // false. Any other operator is treated as And, so it is true with no operands.
        for (int i = 1; i < ve.Count; i++)
        {
            var a = ve.Get(i);
            if (a is PdfArray sub) args.Add(EvaluateVe(sub, depth + 1));
            else if (a is PdfDictionary d) args.Add(!_off.Contains(d));
        }
        return op switch
        {
            "Not" => args.Count > 0 ? !args[0] : false,
            "Or" => args.Any(v => v),
            _ => args.All(v => v) // And
        };
    }
}
