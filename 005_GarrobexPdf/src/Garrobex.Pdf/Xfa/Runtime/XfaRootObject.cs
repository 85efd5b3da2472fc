/*
 * Exposes the `xfa` root object to Jint scripts. The constructor builds three property objects,
 * `host`, `layout` and `event`, once, from dictionaries of getter lambdas plus a few setter
 * lambdas. `Get` answers the other root names from the session on each read. Event getters read
 * `js.CurrentEvent` when they run, so one shared `event` object reflects whichever event is
 * current. `HasProperty` reports the same names that `Get` handles.
 */
using System.Linq;
using Jint;
using Jint.Native;
using Jint.Native.Object;

namespace Garrobex.Pdf.Xfa.Runtime;

/// <summary>The XFA script's root bindings: <c>xfa</c>, <c>xfa.form</c>, <c>xfa.host</c>,
/// <c>xfa.layout</c> and the event object.</summary>
internal sealed class XfaRootObject : ObjectInstance
{
    /******************************************************************/
    /* fields                                                         */
    /******************************************************************/

    private readonly XfaJs _js;
    /// <summary>
    /// Host getters mostly return fixed values or no-op functions. Writes to currentPage, title,
    /// validationsEnabled and calculationsEnabled are accepted and discarded.
    /// </summary>
    public readonly JsValue Host;
    public readonly JsValue Layout;
    public readonly JsValue Event;

    /******************************************************************/
    /* constructors                                                   */
    /******************************************************************/

    /// <summary>Creates the <c>xfa</c> root shell.</summary><param name="e">The engine the shell belongs to.</param><param name="js">The JS facade.</param>
    public XfaRootObject(Engine e, XfaJs js) : base(e)
    {
        _js = js;
        // The session is captured by the lambdas below, so they act on this session rather than on
        // a later value of `_js.Session`.
        XfaSession s = js.Session;

        // messageBox casts the host's result to double for JS. In response, the fourth argument
        // counts only when it is a real boolean true. submit yields true only when SubmitForm
        // returns a result whose Sent is true, and false when that result is null.
        Host = new PropObject(e, new()
        {
            ["messageBox"] = () => js.Fn("messageBox", (_, a) =>
                (double)s.Host.MessageBox(XfaJs.Arg(a, 0) ?? "", XfaJs.Arg(a, 1) ?? "", XfaJs.Int(a, 2), XfaJs.Int(a, 3))),
            ["setFocus"] = () => js.Fn("setFocus", (_, a) =>
            {
                // setFocus accepts either a wrapped node, which is turned into its SOM expression,
                // or a plain string path. A missing argument becomes an empty path.
                string path = a.Length > 0 && a[0] is NodeObject n ? XfaSom.Expression(s, n.Node)
                    : (XfaJs.Arg(a, 0) ?? "");
                s.Host.SetFocus(path);
                return JsValue.Undefined;
            }),
            ["version"] = () => JsString.Create("11.0"),
            ["name"] = () => JsString.Create("Acrobat"),
            ["appType"] = () => JsString.Create("Exchange-Pro"),
            ["language"] = () => JsString.Create("EN"),
            ["platform"] = () => JsString.Create("WIN"),
            ["title"] = () => JsString.Create(""),
            ["variation"] = () => JsString.Create("Full"),
            ["numPages"] = () => s.PageCount,
            ["currentPage"] = () => 0,
            ["validationsEnabled"] = () => JsBoolean.True,
            ["calculationsEnabled"] = () => JsBoolean.True,
            ["gotoURL"] = () => js.Fn("gotoURL", (_, a) => { s.Host.LaunchUrl(XfaJs.Arg(a, 0) ?? ""); return JsValue.Undefined; }),
            ["print"] = () => js.Fn("print", (_, a) => JsValue.Undefined),
            ["beep"] = () => js.Fn("beep", (_, a) => JsValue.Undefined),
            ["pageUp"] = () => js.Fn("pageUp", (_, a) => JsValue.Undefined),
            ["pageDown"] = () => js.Fn("pageDown", (_, a) => JsValue.Undefined),
            ["resetData"] = () => js.Fn("resetData", (_, a) => { s.ResetData(); return JsValue.Undefined; }),
            ["response"] = () => js.Fn("response", (_, a) => XfaJs.Str(s.Host.Response(
                XfaJs.Arg(a, 0) ?? "", XfaJs.Arg(a, 1) ?? "", XfaJs.Arg(a, 2) ?? "",
                a.Length > 3 && a[3].IsBoolean() && a[3].AsBoolean()))),
            ["exportData"] = () => js.Fn("exportData", (_, a) => XfaJs.Str(s.ExportData(XfaJs.Arg(a, 1)))),
            ["importData"] = () => js.Fn("importData", (_, a) => s.ImportData()),
            ["submit"] = () => js.Fn("submit", (_, a) => s.SubmitForm() is { Sent: true }),
            ["openList"] = () => js.Fn("openList", (_, a) => JsValue.Undefined),
            ["setCurrentPage"] = () => js.Fn("setCurrentPage", (_, a) => JsValue.Undefined),
        }, new()
        {
            ["currentPage"] = _ => { },
            ["title"] = _ => { },
            ["validationsEnabled"] = _ => { },
            ["calculationsEnabled"] = _ => { },
        });

        // page and absPage give the session's page number for a wrapped node and 1 for anything
        // else. The geometry functions always return 0. pageContent wraps each node the session
        // finds on the given page into a JS list.
        Layout = new PropObject(e, new()
        {
            ["page"] = () => js.Fn("page", (_, a) => a.Length > 0 && a[0] is NodeObject n ? s.PageNumber(n.Node) : 1),
            ["absPage"] = () => js.Fn("absPage", (_, a) => a.Length > 0 && a[0] is NodeObject n ? s.PageNumber(n.Node) : 1),
            ["pageCount"] = () => js.Fn("pageCount", (_, a) => s.PageCount),
            ["absPageCount"] = () => js.Fn("absPageCount", (_, a) => s.PageCount),
            ["pageSpan"] = () => js.Fn("pageSpan", (_, a) => 1),
            ["relayout"] = () => js.Fn("relayout", (_, a) => { s.MarkDirty(); return JsValue.Undefined; }),
            ["ready"] = () => JsBoolean.True,
            ["pageContent"] = () => js.Fn("pageContent", (_, a) =>
                js.List(s.NodesOnPage(XfaJs.Int(a, 0), XfaJs.Arg(a, 1)).Select(n => (JsValue)js.Wrap(n)))),
            ["h"] = () => js.Fn("h", (_, a) => 0),
            ["w"] = () => js.Fn("w", (_, a) => 0),
            ["x"] = () => js.Fn("x", (_, a) => 0),
            ["y"] = () => js.Fn("y", (_, a) => 0),
        });

        // When no event is current, each getter falls back to a default: empty text, false or null
        // target. fullText falls back to newText when FullText is null.
        Event = new PropObject(e, new()
        {
            ["newText"] = () => XfaJs.Str(js.CurrentEvent?.NewText),
            ["prevText"] = () => XfaJs.Str(js.CurrentEvent?.PrevText),
            ["change"] = () => XfaJs.Str(js.CurrentEvent?.Change),
            ["fullText"] = () => XfaJs.Str(js.CurrentEvent?.FullText ?? js.CurrentEvent?.NewText),
            ["target"] = () => js.CurrentEvent?.Target is { } t ? js.Wrap(t) : JsValue.Null,
            ["name"] = () => XfaJs.Str(js.CurrentEvent?.Name),
            ["cancelAction"] = () => js.CurrentEvent?.CancelAction ?? false,
            ["shift"] = () => js.CurrentEvent?.Shift ?? false,
            ["modifier"] = () => js.CurrentEvent?.Modifier ?? false,
            ["selStart"] = () => 0,
            ["selEnd"] = () => 0,
            ["keyDown"] = () => false,
            ["commitKey"] = () => 0,
            ["soapFaultCode"] = () => JsString.Create(""),
            ["soapFaultString"] = () => JsString.Create(""),
        }, new()
        {
            ["cancelAction"] = v => { if (js.CurrentEvent is { } ev) ev.CancelAction = v.IsBoolean() && v.AsBoolean(); },
            ["newText"] = v => { if (js.CurrentEvent is { } ev) ev.NewText = XfaJs.ToText(v); },
            ["change"] = v => { if (js.CurrentEvent is { } ev) ev.Change = XfaJs.ToText(v); },
            ["selStart"] = _ => { },
            ["selEnd"] = _ => { },
        });
    }

    /******************************************************************/
    /* properties                                                     */
    /******************************************************************/

    /// <inheritdoc/>
    public override bool HasProperty(JsValue property)
    {
        // Symbols are never treated as root names. This list must match the cases in `Get`; a name
        // left out would make `in` checks miss a binding that `Get` still returns.
        bool own = !property.IsSymbol() && property.ToString() switch
        {
            "form" or "host" or "data" or "layout" or "record" or "event"
                or "datasets" or "template" or "resolveNode" or "resolveNodes" or "log" => true,
            _ => false,
        };
        return own || base.HasProperty(property);
    }

    /// <inheritdoc/>
    public override JsValue Get(JsValue property, JsValue receiver)
    {
        // Symbols go straight to the base lookup so that `ToString` never runs on them.
        if (property.IsSymbol()) return base.Get(property, receiver);
        XfaSession s = _js.Session;
        switch (property.ToString())
        {
            // A new FormObject is built on every read, so two reads of `xfa.form` give distinct
            // objects.
            case "form": return new FormObject(Engine, _js);
            case "template": return _js.Wrap(s.FormRoot);
            case "host": return Host;
            case "layout": return Layout;
            case "event": return Event;
            case "datasets": return s.DatasetsObject(_js);
            case "data" or "record": return s.DataRoot(_js);
            // A null context makes the SOM expression resolve from the root. The final flag
            // selects one node here and a list in resolveNodes.
            case "resolveNode": return _js.Fn("resolveNode", (_, a) => _js.ResolveSom(null, XfaJs.Arg(a, 0) ?? "", false));
            case "resolveNodes": return _js.Fn("resolveNodes", (_, a) => _js.ResolveSom(null, XfaJs.Arg(a, 0) ?? "", true));
            // `log` returns the engine's global `__xfaLog` value.
            case "log": return Engine.GetValue("__xfaLog");
        }
        // Names not handled here fall back to ordinary own or prototype properties.
        return base.Get(property, receiver);
    }
}
