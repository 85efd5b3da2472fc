using Jint;
using Jint.Native;
using Jint.Native.Object;
using Jint.Runtime.Descriptors;

namespace Garrobex.Pdf.Xfa.Runtime;

/// <summary>
/// Variable-resolution object for a script: an unscoped name reads what the session resolves
/// that name to from the script's node, and assigning to a name that resolves to a node sets
/// that node's <c>rawValue</c>.
/// </summary>
internal sealed class ScopeObject : ObjectInstance
{
    private readonly XfaJs _js;
    private readonly XfaNode _node;

    public ScopeObject(Engine e, XfaJs js, XfaNode node) : base(e)
    {
        _js = js;
        _node = node;
    }

    private object? Lookup(string name)
    {
        // Empty names and "this" never reach the session, so they never resolve here.
        if (name.Length == 0 || name == "this") return null;
        // Resolved afresh on every access, so results follow current session state.
        return _js.Session.LookupScopeName(_node, name);
    }

    public override bool HasProperty(JsValue property) =>
        !property.IsSymbol() && Lookup(property.ToString()) != null;

    public override JsValue Get(JsValue property, JsValue receiver)
    {
        if (property.IsSymbol()) return JsValue.Undefined;
        var v = Lookup(property.ToString());
        return v != null ? _js.WrapAny(v, _node) : JsValue.Undefined;
    }

    public override bool Set(JsValue property, JsValue value, JsValue receiver)
    {
        // The base object is never written: names that don't resolve to a node, including non-node
        // values, are refused.
        if (property.IsSymbol()) return false;
        if (Lookup(property.ToString()) is XfaNode n)
        {
            // Going through the wrapper's rawValue gives the same handling as assigning
            // node.rawValue in script.
            _js.Wrap(n).Set("rawValue", value, receiver);
            return true;
        }
        return false;
    }

    public override PropertyDescriptor GetOwnProperty(JsValue property)
    {
        // Only session lookups count; the base object's own properties are never reported.
        if (property.IsSymbol()) return PropertyDescriptor.Undefined;
        var v = Lookup(property.ToString());
        return v != null
            ? new PropertyDescriptor(_js.WrapAny(v, _node),
                PropertyFlag.Enumerable | PropertyFlag.Writable | PropertyFlag.Configurable)
            : PropertyDescriptor.Undefined;
    }
}
