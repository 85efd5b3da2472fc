/*
 * Exposes the instance manager of one repeatable XFA subform to Jint scripts as a JavaScript
 * object with a fixed set of properties and methods. Its instances are recomputed on each use from
 * the parent's children that either are the template or were created from it, so their order is
 * the parent's child order. Adding and removing go through the session, and moves edit the child
 * list directly and then mark the session dirty. Occurrence limits come from the template's min,
 * max and initial values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jint;
using Jint.Native;
using Jint.Native.Object;
using Jint.Runtime.Interop;

namespace Garrobex.Pdf.Xfa.Runtime;

/// <summary>xfa.resolveNode(...)._X1 instance-management object; instances are the matching
/// siblings in tree order.</summary>
internal sealed class InstanceManagerObject : ObjectInstance {
    private readonly XfaJs _js;
    private readonly XfaSubform _parent;
    private readonly XfaSubform _template;

    public InstanceManagerObject(Engine e, XfaJs js, XfaSubform parent, XfaSubform template) : base(e) {
        _js = js;
        _parent = parent;
        _template = template;
    }

    /// <summary>
    /// Identity comparison keeps unrelated siblings that share the template's name out of the list.
    /// </summary>
    private List<XfaSubform> Instances() =>
        _parent.Children.OfType<XfaSubform>()
            .Where(s => ReferenceEquals(s.TemplateSource, _template) || ReferenceEquals(s, _template))
            .ToList();

    /// <summary>
    /// Reports the manager names as present even though they are never stored, so script `in`
    /// checks succeed.
    /// </summary>
    public override bool HasProperty(JsValue property) {
        if (!property.IsSymbol()) {
            var name = property.ToString();
            if (name is "count" or "occur" or "min" or "max" or "name" or "addInstance" or "removeInstance" or "insertInstance" or "setInstances" or "moveInstance") {
                return true;
            }
        }
        return base.HasProperty(property);
    }

    public override JsValue Get(JsValue property, JsValue receiver) {
        if (property.IsSymbol()) {
            return base.Get(property, receiver);
        }
        switch (property.ToString()) {
            case "count":
                return Instances().Count;
            case "min":
                return _template.OccurMin;
            case "max":
                // A negative OccurMax means unbounded, which is reported as 1000000 instead of a
                // negative number.
                return _template.OccurMax < 0 ? 1000000 : _template.OccurMax;
            case "name":
                return JsString.Create("_" + _template.Name);
            case "occur":
                // Getters read the template on every access, and this max is raw, so it can be
                // negative.
                return new PropObject(Engine, new Dictionary<string, Func<JsValue>> {
                    ["min"] = () => _template.OccurMin,
                    ["max"] = () => _template.OccurMax,
                    ["initial"] = () => _template.OccurInitial,
                });
            case "addInstance":
                return _js.Fn("addInstance", (_, a) => {
                    // The add is refused with null at the limit; for example, max 3 with 3
                    // instances.
                    if (_template.OccurMax >= 0 && Instances().Count >= _template.OccurMax) {
                        return JsValue.Null;
                    }
                    return _js.Wrap(_js.Session.AddInstance(_parent, _template));
                });
            case "insertInstance":
                return _js.Fn("insertInstance", (_, a) => {
                    if (_template.OccurMax >= 0 && Instances().Count >= _template.OccurMax) {
                        return JsValue.Null;
                    }
                    // The first argument is passed to the session as the insert position.
                    return _js.Wrap(_js.Session.AddInstance(_parent, _template, XfaJs.Int(a, 0)));
                });
            case "removeInstance":
                return _js.Fn("removeInstance", (_, a) => {
                    var list = Instances();
                    var i = XfaJs.Int(a, 0);
                    // Out-of-range indexes and removals that would go to or below min (floored at
                    // 0) are silently ignored.
                    if (i >= 0 && i < list.Count && list.Count > Math.Max(0, _template.OccurMin)) {
                        _js.Session.RemoveInstance(_parent, list[i]);
                    }
                    return JsValue.Undefined;
                });
            case "setInstances":
                return _js.Fn("setInstances", (_, a) => {
                    // Clamping is applied in order: non-negative, then max, then min, so min wins
                    // a conflict. For example, argument 5 with max 3 gives 3.
                    var target = Math.Max(0, XfaJs.Int(a, 0));
                    if (_template.OccurMax >= 0) target = Math.Min(target, _template.OccurMax);
                    target = Math.Max(target, _template.OccurMin);
                    var list = Instances();
                    while (list.Count < target) {
                        _js.Session.AddInstance(_parent, _template);
                        // The list is re-queried after each session change, because the session
                        // edits the parent's children.
                        list = Instances();
                    }
                    while (list.Count > target) {
                        // Surplus instances are removed from the end.
                        _js.Session.RemoveInstance(_parent, list[^1]);
                        list = Instances();
                    }
                    return JsValue.Undefined;
                });
            case "moveInstance":
                return _js.Fn("moveInstance", (_, a) => {
                    var list = Instances();
                    var from = XfaJs.Int(a, 0);
                    var to = XfaJs.Int(a, 1);
                    if (from >= 0 && from < list.Count && to >= 0 && to < list.Count && from != to) {
                        var inst = list[from];
                        // The anchor is looked up after the removal. Moving A from 0 to 2 in A,B,C
                        // inserts after C, giving B,C,A. Moving C from 2 to 0 inserts at A, giving
                        // C,A,B.
                        _parent.Children.Remove(inst);
                        var anchor = _parent.Children.IndexOf(list[to]);
                        _parent.Children.Insert(anchor < 0 ? _parent.Children.Count : anchor + (from < to ? 1 : 0), inst);
                        // The direct list edit bypasses the session, so the change is flagged
                        // explicitly.
                        _js.Session.MarkDirty();
                    }
                    return JsValue.Undefined;
                });
        }
        return base.Get(property, receiver);
    }
}
