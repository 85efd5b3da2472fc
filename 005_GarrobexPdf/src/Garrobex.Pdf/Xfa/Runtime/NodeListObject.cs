/*
 * Wraps a list of script values as the node list seen by XFA scripts. HasProperty and Get handle
 * "length", "item", "namedItem" and non-negative integer names themselves and pass every other
 * name to the base object. GetOwnProperty reports only "length" itself. The list comes from the
 * caller, and this class never changes it.
 */
using Jint;
using Jint.Native;
using Jint.Native.Object;
using Jint.Runtime.Descriptors;
using Jint.Runtime.Interop;

namespace Garrobex.Pdf.Xfa.Runtime;

/// <summary>The NodeList returned by resolveNodes: index access, length, item() and namedItem().</summary>
internal sealed class NodeListObject : ObjectInstance
{
    private readonly List<JsValue> _items;

    public NodeListObject(Engine e, List<JsValue> items) : base(e) => _items = items;

    public int Count => _items.Count;

    /// <summary>
    /// Out-of-range indexes give JS null rather than undefined. For example, Item(-1) and
    /// Item(Count) both return null.
    /// </summary>
    public JsValue Item(int i) => i >= 0 && i < _items.Count ? _items[i] : JsValue.Null;

    public override bool HasProperty(JsValue property)
    {
        if (property.IsSymbol()) return base.HasProperty(property);
        var n = property.ToString();
        // int.TryParse accepts forms such as "01", so that name counts as index 1, just as "1"
        // does.
        if (n == "length" || n == "item" || n == "namedItem" || (int.TryParse(n, out var i) && i >= 0 && i < _items.Count))
            return true;
        return base.HasProperty(property);
    }

    public override JsValue Get(JsValue property, JsValue receiver)
    {
        if (property.IsSymbol()) return base.Get(property, receiver);
        var n = property.ToString();
        switch (n)
        {
            case "length": return JsValue.FromObject(Engine, _items.Count);
            case "item":
                // Each read of "item" builds a new function object, so two reads of list.item are
                // not the same object.
                return new ClrFunction(Engine, "item", (t, a) =>
                {
                    // The int cast truncates the argument, so item(1.7) returns entry 1. A string
                    // such as "1" fails IsNumber and returns null.
                    if (a.Length > 0 && a[0].IsNumber() && (int)a[0].AsNumber() is var i && i >= 0 && i < _items.Count)
                        return _items[i];
                    return JsValue.Null;
                });
            case "namedItem":
                return new ClrFunction(Engine, "namedItem", (t, a) =>
                {
                    // If the argument comes back null, the name is empty. The first matching node
                    // wins, and entries that are not NodeObject are skipped.
                    var name = XfaJs.Arg(a, 0) ?? "";
                    foreach (var it in _items)
                        if (it is NodeObject o && o.Node.Name == name) return it;
                    return JsValue.Null;
                });
        }
        if (int.TryParse(n, out var idx) && idx >= 0 && idx < _items.Count) return _items[idx];
        return base.Get(property, receiver);
    }

    public override PropertyDescriptor GetOwnProperty(JsValue property)
    {
        if (!property.IsSymbol() && property.ToString() == "length")
            return new PropertyDescriptor(JsValue.FromObject(Engine, _items.Count), PropertyFlag.None);
        return base.GetOwnProperty(property);
    }
}
