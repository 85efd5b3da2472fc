/*
 * Builds a script object whose named properties run C# callbacks on every access, so reads show
 * current state and are never cached. Reads go to the getter map first, then to the optional
 * primitive callback for toString and valueOf, then to the base object. Writes go to the setter
 * map if it has the name and otherwise become ordinary stored properties.
 */
using Jint;
using Jint.Native;
using Jint.Native.Object;
using Jint.Runtime.Interop;

namespace Garrobex.Pdf.Xfa.Runtime;

/// <summary>A JS object whose named properties delegate to getter/setter callbacks, so nested
/// accesses such as <c>xfa.datasets.data</c> reach real engine state on demand.</summary>
internal sealed class PropObject : ObjectInstance
{
    private readonly Dictionary<string, Func<JsValue>> _get;
    private readonly Dictionary<string, Action<JsValue>>? _set;
    /// <summary>
    /// This callback lets the object turn into a string when a script concatenates or compares it.
    /// </summary>
    private readonly Func<string?>? _primitive;

    public PropObject(Engine e, Dictionary<string, Func<JsValue>> get,
        Dictionary<string, Action<JsValue>>? set = null, Func<string?>? primitive = null) : base(e)
    {
        _get = get; _set = set; _primitive = primitive;
    }

    /// <summary>
    /// Symbols always give false, even ones the base object defines. A name that exists only in the
    /// setter map still counts as present.
    /// </summary>
    public override bool HasProperty(JsValue property) =>
        !property.IsSymbol() && (_get.ContainsKey(property.ToString()) || _set?.ContainsKey(property.ToString()) == true
                                                                       || base.HasProperty(property));

    public override JsValue Get(JsValue property, JsValue receiver)
    {
        if (!property.IsSymbol() && _get.TryGetValue(property.ToString(), out var f))
            return f();
        if (_primitive != null && !property.IsSymbol() && property.ToString() is "toString" or "valueOf")
            return new ClrFunction(Engine, property.ToString(), (t, a) => JsString.Create(_primitive() ?? ""));
        return base.Get(property, receiver);
    }

    public override bool Set(JsValue property, JsValue value, JsValue receiver)
    {
        // A name that has a getter but no setter drops to base.Set. The value gets stored, but Get
        // still returns the getter's result.
        if (!property.IsSymbol() && _set != null && _set.TryGetValue(property.ToString(), out var f))
        {
            f(value);
            return true;
        }
        return base.Set(property, value, receiver);
    }

    public override Jint.Runtime.Descriptors.PropertyDescriptor GetOwnProperty(JsValue property)
    {
        // The getter runs now, so the descriptor holds a snapshot of the value at this moment.
        if (!property.IsSymbol() && _get.TryGetValue(property.ToString(), out var f))
            return new Jint.Runtime.Descriptors.PropertyDescriptor(f(),
                Jint.Runtime.Descriptors.PropertyFlag.Enumerable | Jint.Runtime.Descriptors.PropertyFlag.Writable
                | Jint.Runtime.Descriptors.PropertyFlag.Configurable);
        return base.GetOwnProperty(property);
    }
}
