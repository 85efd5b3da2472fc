/*
 * Exposes the XFA form and data DOM to Jint scripts as JavaScript objects that read and write live
 * state instead of copies. FormObject answers the script-control names itself and passes every
 * other read, write and descriptor lookup to the form root, which it looks up through the session
 * on each use. DataObject wraps an XElement, or one attribute of it, and reads and writes the XML
 * directly, so script edits show in the tree at once. Property reads return newly built wrappers,
 * so the state lives in the XML and not in the JavaScript object. IXfaHost is the interface for
 * host callbacks; submit, export and import have default bodies that decline.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Jint;
using Jint.Native;
using Jint.Native.Object;
using Jint.Runtime.Descriptors;

namespace Garrobex.Pdf.Xfa.Runtime;

/// <summary>The xfa form object: script-control methods (recalculate, execValidate,
/// execCalculate, execInitialize, createNode, getDeltas) on top of the form root's
/// properties.</summary>
internal sealed class FormObject : ObjectInstance
{
    private readonly XfaJs _js;

    public FormObject(Engine e, XfaJs js) : base(e) { _js = js; }

    /// <summary>
    /// Resolved through the session every time rather than stored, so it follows whatever form root
    /// the session holds at the moment of the call.
    /// </summary>
    private NodeObject Root => _js.Wrap(_js.Session.FormRoot);

    /// <summary>
    /// Symbols count as absent. The listed names count as present whatever the root holds, and any
    /// other name defers to the root node.
    /// </summary>
    public override bool HasProperty(JsValue property) =>
        !property.IsSymbol() &&
        (property.ToString() is "recalculate" or "remerge" or "execValidate" or "execCalculate" or "execInitialize" or "checksumS"
         || Root.HasProperty(property));

    public override JsValue Get(JsValue property, JsValue receiver)
    {
        // Symbols go to the base object so that they are never forwarded to the root.
        if (property.IsSymbol()) return base.Get(property, receiver);
        var s = _js.Session;
        switch (property.ToString())
        {
            // recalculate and execCalculate both run the session calculations and return
            // undefined; remerge does nothing.
            case "recalculate":   return _js.Fn("recalculate", (t, a) => { s.RunCalculations(); return Undefined; });
            case "remerge":       return _js.Fn("remerge", (t, a) => Undefined);
            case "execValidate":  return _js.Fn("execValidate", (t, a) => s.ValidateAll());
            case "execCalculate": return _js.Fn("execCalculate", (t, a) => { s.RunCalculations(); return Undefined; });
            // Runs the session's "initialize" scripts with null as the second argument.
            case "execInitialize":return _js.Fn("execInitialize", (t, a) => { s.RunAll("initialize", null); return Undefined; });
            case "createNode":
                // Returns a plain property bag, not a form node. Its value is empty, its className
                // is the first argument (default "text") and its name is the second (default
                // empty).
                return _js.Fn("createNode", (t, a) => new PropObject(Engine, new Dictionary<string, System.Func<JsValue>>
                {
                    ["value"] = () => JsString.Create(""), ["className"] = () => JsString.Create(XfaJs.Arg(a, 0) ?? "text"),
                    ["name"] = () => JsString.Create(XfaJs.Arg(a, 1) ?? ""),
                }));
            // Builds the returned list from no items.
            case "getDeltas":     return _js.Fn("getDeltas", (t, a) => _js.List());
            case "className":     return JsString.Create("form");
            case "name":          return JsString.Create("form");
        }
        // Any name not handled above is read from the root, with the root as receiver.
        return Root.Get(property, Root);
    }

    public override bool Set(JsValue property, JsValue value, JsValue receiver) => Root.Set(property, value, Root);

    public override PropertyDescriptor GetOwnProperty(JsValue property) => Root.GetOwnProperty(property);
}

/// <summary>A node of the data DOM. Wraps an element or one of its attributes, with
/// the xfa data-node property and method set.</summary>
internal sealed class DataObject : ObjectInstance
{
    private readonly XfaJs _js;
    public readonly XElement Element;
    /// <summary>
    /// When set, this object stands for the attribute, and Element is the element that owns it.
    /// </summary>
    private readonly XAttribute? _attribute;

    public DataObject(Engine e, XfaJs js, XElement element) : base(e) { _js = js; Element = element; }
    private DataObject(Engine e, XfaJs js, XElement element, XAttribute attribute) : this(e, js, element) { _attribute = attribute; }

    /// <summary>
    /// Leaf elements give their text, and elements with child elements give "". So
    /// &lt;b&gt;1&lt;/b&gt; reads "1" while &lt;a&gt;&lt;b&gt;1&lt;/b&gt;&lt;/a&gt; reads "".
    /// </summary>
    private string Text => _attribute?.Value ?? (Element.Elements().Any() ? "" : Element.Value);

    public override bool HasProperty(JsValue property) =>
        !property.IsSymbol() &&
        (property.ToString() is "value" or "nodes" or "name" or "parent" or "isNull" or "className"
            or "resolveNode" or "resolveNodes" or "getAttribute" or "setAttribute" or "loadXML" or "saveXML" or "createNode"
         || Child(property.ToString()) is not null
         || base.HasProperty(property));

    private object? Child(string name)
    {
        // An attribute has no children, so name lookups on it find nothing.
        if (_attribute != null) return null;
        // elements win over attributes of the same name
        var el = Element.Elements().FirstOrDefault(x => x.Name.LocalName == name);
        if (el != null) return el;
        // Namespace declarations such as xmlns are skipped, so they never appear as children.
        var a = Element.Attributes().FirstOrDefault(x => x.Name.LocalName == name && !x.IsNamespaceDeclaration);
        return a;
    }

    public override JsValue Get(JsValue property, JsValue receiver)
    {
        if (property.IsSymbol()) return base.Get(property, receiver);
        var name = property.ToString();
        switch (name)
        {
            case "value":     return JsString.Create(Text);
            case "isNull":    return string.IsNullOrEmpty(Text);
            case "name":      return JsString.Create(_attribute?.Name.LocalName ?? Element.Name.LocalName);
            // Only an element with child elements is a dataGroup; attributes and leaf elements are
            // dataValue.
            case "className": return JsString.Create(_attribute == null && Element.Elements().Any() ? "dataGroup" : "dataValue");
            case "parent":
                // An attribute's parent is the element that owns it, wrapped again as an element
                // node.
                if (_attribute != null) return new DataObject(Engine, _js, Element);
                var up = Element.Parent;
                return up == null ? Null : new DataObject(Engine, _js, up);
            case "nodes":
                return new PropObject(Engine, new Dictionary<string, System.Func<JsValue>>
                {
                    ["length"] = () => (JsValue)Element.Elements().Count(),
                    ["item"] = () => _js.Fn("item", (t, a) =>
                    {
                        // Skip with a negative count skips nothing, so item(-1) returns the first
                        // child; item(5) with three children returns null.
                        var n = XfaJs.Int(a, 0);
                        var child = Element.Elements().Skip(n).FirstOrDefault();
                        return child != null ? new DataObject(Engine, _js, child) : Null;
                    }),
                    ["append"] = () => _js.Fn("append", (t, a) =>
                    {
                        // Only a detached element, such as one from createNode, is appended; an
                        // argument that already has a parent is ignored. XElement.Add would copy
                        // an attached element rather than move it.
                        if (a.Length > 0 && a[0] is DataObject d && d.Element.Parent == null)
                            Element.Add(d.Element);
                        return Undefined;
                    }),
                    ["remove"] = () => _js.Fn("remove", (t, a) =>
                    {
                        // Detaches the given element from whatever parent it has, not only from
                        // this node.
                        if (a.Length > 0 && a[0] is DataObject d) d.Element.Remove();
                        return Undefined;
                    }),
                    ["namedItem"] = () => _js.Fn("namedItem", (t, a) =>
                    {
                        var n = XfaJs.Arg(a, 0) ?? "";
                        var child = Element.Elements().FirstOrDefault(x => x.Name.LocalName == n);
                        return child != null ? new DataObject(Engine, _js, child) : Null;
                    }),
                });
            case "resolveNode":
                // First match of the path walk, or null when the walk finds nothing.
                return _js.Fn("resolveNode", (t, a) => { var w = Walk(XfaJs.Arg(a, 0) ?? ""); return w.Count > 0 ? w[0] : Null; });
            case "resolveNodes":
                return _js.Fn("resolveNodes", (t, a) => _js.List(Walk(XfaJs.Arg(a, 0) ?? "")));
            case "createNode":
                // The first argument is ignored. The second becomes the element name after
                // SafeName (default "node"), and the new element is detached so append will accept
                // it.
                return _js.Fn("createNode", (t, a) => new DataObject(Engine, _js, new XElement(XName.Get(SafeName(XfaJs.Arg(a, 1) ?? "node")))));
            case "loadXML":
                return _js.Fn("loadXML", (t, a) =>
                {
                    // The optional flags go through Truthy, so "0" and "false" count as false.
                    LoadXml(XfaJs.Arg(a, 0) ?? "", a.Length > 1 && Truthy(a[1]), a.Length > 2 && Truthy(a[2]));
                    return Undefined;
                });
            // Serializes the whole element without indentation; an attribute wrapper serializes
            // its owning element.
            case "saveXML":   return _js.Fn("saveXML", (t, a) => JsString.Create(Element.ToString(SaveOptions.DisableFormatting)));
            case "getAttribute": return _js.Fn("getAttribute", (t, a) => JsString.Create(Element.Attribute(XfaJs.Arg(a, 0) ?? "")?.Value ?? ""));
            // The value comes first and the name second; with no name the attribute "a" is set.
            case "setAttribute": return _js.Fn("setAttribute", (t, a) => { Element.SetAttributeValue(XfaJs.Arg(a, 1) ?? "a", XfaJs.Arg(a, 0) ?? ""); return Undefined; });
        }
        // child element or attribute by name
        var c = Child(name);
        if (c is XElement el) return new DataObject(Engine, _js, el);
        // A matching attribute becomes an attribute wrapper on this element.
        if (c is XAttribute at) return new DataObject(Engine, _js, Element, at);
        // Other names fall back to ordinary JavaScript properties on this object.
        return base.Get(property, receiver);
    }

    /// <summary>
    /// Booleans are kept as they are, numbers are true when nonzero, and strings are true unless
    /// "", "0" or "false"; objects, null and undefined are false.
    /// </summary>
    private static bool Truthy(JsValue v) => v.IsBoolean() ? v.AsBoolean() : v.IsNumber() ? v.AsNumber() != 0 : v.IsString() && v.AsString() is not ("" or "0" or "false");

    private static string SafeName(string n)
    {
        // Keeps letters, digits, '_', '-' and '.', then prefixes "n" when the result is empty or
        // starts with a digit: "1 a" becomes "1a" and then "n1a".
        var s = new string(n.Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.').ToArray());
        return s.Length > 0 && !char.IsDigit(s[0]) ? s : "n" + s;
    }

    /// <summary>loadXML(xml, ignoreRoot?, overwrite?). Malformed input leaves the node
    /// unchanged rather than throwing.</summary>
    private void LoadXml(string xml, bool ignoreRoot, bool overwrite)
    {
        XElement doc;
        // Any parse failure returns before overwrite runs, so existing content survives.
        try { doc = XElement.Parse(xml); }
        catch { return; }
        // Removes all child nodes, text included, but keeps the element's attributes.
        if (overwrite) Element.RemoveNodes();
        // With ignoreRoot, only the parsed root's child elements are added, and its attributes and
        // text are dropped. They still have the parsed root as parent, so Add copies them.
        if (ignoreRoot)
            foreach (var c in doc.Elements().ToList()) Element.Add(c);
        else
            Element.Add(doc);
    }

    public override bool Set(JsValue property, JsValue value, JsValue receiver)
    {
        if (!property.IsSymbol() && property.ToString() == "value")
        {
            // Assigning Element.Value replaces all child nodes with one text node, so writing a
            // group's value deletes its children. A null text result is written as "".
            if (_attribute != null) _attribute.Value = XfaJs.ToText(value) ?? "";
            else Element.Value = XfaJs.ToText(value) ?? "";
            return true;
        }
        // Any other assignment sets a plain JavaScript property and never reaches the XML.
        return base.Set(property, value, receiver);
    }

    /// <summary>Path walk over child elements: a.b[2] / [*] segments.</summary>
    private List<JsValue> Walk(string path)
    {
        var cur = new List<XElement> { Element };
        // Empty segments are dropped, so "a..b" walks like "a.b" and an empty path returns this
        // node itself.
        foreach (var raw in path.Split('.', System.StringSplitOptions.RemoveEmptyEntries))
        {
            var name = raw;
            int index = 0; bool star = false;
            var b = raw.IndexOf('[');
            if (b >= 0)
            {
                name = raw[..b];
                // "b[2]" gives name "b" and index 2, and "[*]" selects all. An index that does not
                // parse stays 0.
                var idx = raw[(b + 1)..].TrimEnd(']').Trim();
                if (idx == "*") star = true;
                else if (int.TryParse(idx, out var n)) index = n;
            }
            var next = new List<XElement>();
            foreach (var el in cur)
            {
                // The index applies within each current element, so "a[*].b[1]" yields the second
                // b under every a.
                var kids = el.Elements().Where(x => x.Name.LocalName == name).ToList();
                if (star) next.AddRange(kids);
                else if (index >= 0 && index < kids.Count) next.Add(kids[index]);
            }
            cur = next;
            // Stops early once no element matches, since later segments cannot match anything.
            if (cur.Count == 0) break;
        }
        return cur.Select(x => (JsValue)new DataObject(Engine, _js, x)).ToList();
    }
}

/// <summary>Host interface behind the xfa.host functions. Submit, export and import
/// default to declining.</summary>
public interface IXfaHost
{
    /// <summary>xfa.host.messageBox(message, title, icon, buttons). Returns the
    /// button pressed.</summary>
    int MessageBox(string message, string title, int icon = 0, int buttons = 0);
    /// <summary>xfa.host.response(question, title, default, password). Returns the
    /// entered text, or null if cancelled.</summary>
    string? Response(string question, string title, string defaultValue, bool password);
    /// <summary>xfa.host.setFocus(somExpression).</summary>
    void SetFocus(string somExpression);
    /// <summary>xfa.host.gotoURL(url).</summary>
    void LaunchUrl(string url);
    void Log(string message);

    /// <summary>
    /// The default returns Declined, so a host that does not override it declines every submission.
    /// </summary>
    XfaSubmitResult Submit(XfaSubmitRequest request) => XfaSubmitResult.Declined;

    /// <summary>xfa.host.exportData(): the exported text, or null to decline.</summary>
    string? ExportData(XfaSubmitRequest data) => null;

    /// <summary>xfa.host.importData(): return bytes to import, or null to decline.</summary>
    byte[]? ImportData() => null;
}
