/*
 * Copies values between an XFA form node tree and the data section of a datasets element. Read
 * finds the data child, picks the element named after the root (or else the first one), and walks
 * the tree. Each named, data-bound node claims unused data elements of the same name. Unnamed
 * subforms and exclusion groups pass their children through to the same data level. Repeating
 * subforms gain or lose instances to fit the data count within their occur limits. Write rebuilds
 * the root data element from the tree and keeps old children whose names the tree did not produce.
 */
using System.Xml.Linq;

namespace Garrobex.Pdf.Xfa.Runtime;

/// <summary>Бинд XFA-шаблона с datasets: data/fieldName элементы читаются в raw-значения узлов и записываются обратно.</summary>
internal static class XfaDataBinder
{
    private static readonly XNamespace XfaData = "http://www.xfa.org/schema/xfa-data/1.0/";

    /// <summary>
    /// A node binds unless its first bind child has match="none"; a missing bind element or
    /// attribute counts as binding.
    /// </summary>
    private static bool BindsData(XfaNode n) => (string?)n.Element.Elements().FirstOrDefault(e => e.Name.LocalName == "bind")?.Attribute("match") != "none";

    public static void Read(XfaSession s, XElement datasets)
    {
        var data = datasets.Elements().FirstOrDefault(e => e.Name.LocalName == "data");
        if (data == null) return;
        var de = data.Elements().FirstOrDefault(e => e.Name.LocalName == s.Root.Name) ?? data.Elements().FirstOrDefault();
        if (de == null) return;
        BindContainer(s, s.Root, de);
    }

    private static void BindContainer(XfaSession s, XfaNode container, XElement dataParent)
    {
        // Data elements already claimed at this level, compared by reference, so same-named
        // siblings take successive elements instead of the same one.
        var used = new HashSet<XElement>(ReferenceEqualityComparer.Instance);
        // Iterates a snapshot because adding or removing instances below changes the parent's
        // child list.
        foreach (var child in container.ChildNodes.ToList())
        {
            if (child is XfaDraw) continue;
            if (string.IsNullOrEmpty(child.Name))
            {
                if (child is XfaSubform or XfaExclGroup) BindContainer(s, child, dataParent);
                continue;
            }
            // Later instances are skipped because the first instance of a repeating subform binds
            // all its siblings in the branch below.
            if (!BindsData(child) || child.InstanceIndex > 0) continue;
            var matches = dataParent.Elements().Where(e => e.Name.LocalName == child.Name && !used.Contains(e)).ToList();
            if (child is XfaSubform sf && sf.Parent is XfaSubform parentSf && (sf.IsRepeatable || matches.Count > 1))
            {
                var template = sf.TemplateSource as XfaSubform ?? sf;
                var instances = parentSf.Children.OfType<XfaSubform>().Where(x => x.TemplateSource == template || x == template).ToList();
                if (matches.Count > 0)
                {
                    int need = matches.Count;
                    // Example: 5 matches with OccurMax 3 gives need 3, OccurMax 0 is treated as 1,
                    // and a negative OccurMax leaves no cap.
                    if (template.OccurMax >= 0) need = Math.Min(need, Math.Max(template.OccurMax, 1));
                    while (instances.Count < need)
                    {
                        parentSf.AddInstanceOf(template);
                        instances = parentSf.Children.OfType<XfaSubform>().Where(x => x.TemplateSource == template || x == template).ToList();
                    }
                    // Removal stops at OccurMin, so with 1 match and OccurMin 2 both instances
                    // stay and the second gets no data.
                    while (instances.Count > need && instances.Count > Math.Max(template.OccurMin, 0))
                    {
                        parentSf.RemoveInstance(instances[^1]); instances.RemoveAt(instances.Count - 1);
                    }
                }
                for (int i = 0; i < instances.Count; i++)
                {
                    // Instances beyond the matched data are left as they are and are not cleared.
                    if (i >= matches.Count) break;
                    used.Add(matches[i]);
                    BindContainer(s, instances[i], matches[i]);
                }
                continue;
            }
            if (matches.Count == 0) continue;
            var de = matches[0]; used.Add(de);
            if (child is XfaField f)
            {
                // A data element that has child elements, or that is empty, yields null.
                f.RawValue = de.Elements().Any() ? null : (de.Value.Length > 0 ? de.Value : null);
                // Any non-null value other than OnValue becomes OffValue, for example "yes"
                // against an on value of "1".
                if (f.Ui.Kind == XfaUiKind.CheckButton && f.RawValue != null && f.RawValue != f.OnValue) f.RawValue = f.OffValue;
            }
            else if (child is XfaExclGroup eg) eg.RawValue = de.Value.Length > 0 ? de.Value : null;
            else if (child is XfaSubform) BindContainer(s, child, de);
        }
    }

    public static void Write(XfaSession s, XElement datasets)
    {
        var data = datasets.Elements().FirstOrDefault(e => e.Name.LocalName == "data");
        if (data == null) { data = new XElement(XfaData + "data"); datasets.Add(data); }
        string rootName = string.IsNullOrEmpty(s.Root.Name) ? "form" : s.Root.Name;
        var existing = data.Elements().FirstOrDefault(e => e.Name.LocalName == rootName);
        var fresh = new XElement(rootName);
        WriteContainer(s.Root, fresh);
        if (existing != null)
        {
            // Old children whose local name appears nowhere among the rebuilt children are
            // deep-copied in, so data the tree does not bind survives a round trip.
            foreach (var extra in existing.Elements().Where(e => !fresh.Elements().Any(f => f.Name.LocalName == e.Name.LocalName)).ToList())
                fresh.Add(new XElement(extra));
            existing.ReplaceWith(fresh);
        }
        else data.Add(fresh);
    }

    private static void WriteContainer(XfaNode container, XElement into)
    {
        foreach (var child in container.ChildNodes)
        {
            if (child is XfaDraw) continue;
            if (string.IsNullOrEmpty(child.Name))
            {
                if (child is XfaSubform or XfaExclGroup) WriteContainer(child, into);
                continue;
            }
            if (!BindsData(child)) continue;
            switch (child)
            {
                case XfaField f:
                    // Buttons and barcodes with no value are left out, while other null fields and
                    // groups are written as empty elements.
                    if (f.Ui.Kind is XfaUiKind.Button or XfaUiKind.Barcode && f.RawValue == null) break;
                    into.Add(new XElement(child.Name, f.RawValue ?? ""));
                    break;
                case XfaExclGroup e:
                    into.Add(new XElement(child.Name, e.RawValue ?? ""));
                    break;
                case XfaSubform:
                    var se = new XElement(child.Name);
                    WriteContainer(child, se);
                    into.Add(se);
                    break;
            }
        }
    }
}
