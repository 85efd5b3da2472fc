using Jint;
using Jint.Native;
using Jint.Native.Object;
using Jint.Runtime.Interop;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Garrobex.Pdf.Xfa.Runtime
{
    /// <summary>
    /// The XFA JavaScript runtime, session-scoped: a Jint engine with the XFA object model wired up —
    /// the <c>xfa</c> root, <c>app</c>, <c>console</c>, <c>util</c>, <c>event</c> and <c>__xfaLog</c> objects.
    /// Node and scope objects are identity-cached per XML node, so the same node is the same JS object everywhere;
    /// script variables are cached per variable and housing subform; SOM expressions resolve to script values.
    /// </summary>
    internal sealed partial class XfaJs
    {
        private readonly XfaSession _s;
        public readonly Engine Engine;
        public XfaEventArgs CurrentEvent;
        private int _depth;
        public XfaSession Session => _s;
        private readonly Dictionary<XfaNode, NodeObject> _nodes = new(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<XfaNode, ScopeObject> _scopes = new(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<(XfaVariable, XfaSubform), JsValue> _variables = new();
        private readonly Dictionary<string, JsValue> _compiled = new(StringComparer.Ordinal);
        private readonly HashSet<string> _warned = new(StringComparer.Ordinal);

        /// <summary>The property roots allowed on the host object itself for a bare SOM expression; '#'-names are IDs.</summary>
        private static readonly HashSet<string> PropertyRoots = new(StringComparer.Ordinal)
        {
            "ui", "caption", "value", "border", "font", "assist", "validate", "items", "margin", "para", "desc", "keep", "occur", "bind",
        };

        public XfaJs(XfaSession session)
        {
            _s = session;
            Engine = new Engine(o =>
            {
                // Non-strict mode is required because the script-object wrapper built in Variable
                // uses `with`, which strict mode rejects.
                o.Strict(false);
                // Recursion, wall-clock and statement limits bound how long or deep any form
                // script can run in this engine.
                o.LimitRecursion(256);
                o.TimeoutInterval(TimeSpan.FromSeconds(20));
                o.MaxStatements(5_000_000);
                // Invariant culture keeps number and date text independent of the machine's
                // locale.
                o.Culture(CultureInfo.InvariantCulture);
            });
            Engine.SetValue("xfa", new XfaRootObject(Engine, this));
            Engine.SetValue("app", BuildApp());
            Engine.SetValue("console", BuildConsole());
            Engine.SetValue("util", BuildAcrobatUtil());
            Engine.SetValue("__xfaLog", new PropObject(Engine, new Dictionary<string, Func<JsValue>>
            {
                ["message"] = () => Fn("message", (t, a) => { _s.Host.Log(Arg(a, 1) ?? Arg(a, 0) ?? ""); return JsValue.Undefined; }),
                ["traceEnabled"] = () => JsBoolean.False,
            }));
            // Each property reads CurrentEvent when accessed, so replacing CurrentEvent changes
            // what scripts see without rebuilding this object; with no event, value, change,
            // target and name are Null.
            Engine.SetValue("event", new PropObject(Engine, new Dictionary<string, Func<JsValue>>
            {
                ["value"] = () => Str(CurrentEvent?.NewText),
                ["change"] = () => Str(CurrentEvent?.Change),
                ["target"] = () => CurrentEvent?.Target is XfaNode t ? Wrap(t) : JsValue.Null,
                ["rc"] = () => JsBoolean.True,
                ["willCommit"] = () => JsBoolean.True,
                ["name"] = () => Str(CurrentEvent?.Name),
            }));
        }


        // ===== node / scope identity cache =====

        public static JsValue Str(string s) => s is null ? JsValue.Null : JsString.Create(s);

        /// <summary>FormCalc coercion: structured/Null → null (an empty formattedValue), else its text form.</summary>
        public static string ToText(JsValue v)
        {
            if (v.IsNull() || v.IsUndefined()) return null;
            if (v.IsNumber())
            {
                double d = v.AsNumber();
                // Whole numbers under 1e15 in magnitude convert to long exactly and print without
                // a decimal point: 3.0 gives "3", 2.5 gives "2.5" via "R". NaN fails the Floor
                // test and Infinity fails the bound, so both take the "R" branch.
                return d == Math.Floor(d) && Math.Abs(d) < 1e15
                    ? ((long)d).ToString(CultureInfo.InvariantCulture)
                    : d.ToString("R", CultureInfo.InvariantCulture);
            }
            // Booleans follow FormCalc's numeric form, "1" or "0".
            if (v.IsBoolean()) return v.AsBoolean() ? "1" : "0";
            return v.ToString();
        }

        /// <summary>Record a warning once per key; repeat notices are suppressed.</summary>
        public void Warn(string key, string message)
        {
            // Only the first message per key reaches Diagnostics; later ones with the same key are
            // dropped even if the text differs.
            if (_warned.Add(key)) _s.Diagnostics?.Warn(message);
        }

        /// <summary>The node's single script-view object (XFA identity: the same node is the same JS object everywhere).</summary>
        public NodeObject Wrap(XfaNode n)
        {
            // Nodes are keyed by reference, so two nodes with equal content still get separate
            // script objects.
            if (!_nodes.TryGetValue(n, out var w)) _nodes[n] = w = new NodeObject(Engine, this, n);
            return w;
        }

        public ScopeObject ScopeFor(XfaNode n)
            => _scopes.TryGetValue(n, out var s) ? s : (_scopes[n] = new ScopeObject(Engine, this, n));

        public void Forget(XfaNode n)
        {
            _nodes.Remove(n);
            _scopes.Remove(n);
            // Recurses so a removed subtree leaves no cached wrappers; a later Wrap of the same
            // node builds a new object.
            foreach (var c in n.ChildNodes) Forget(c);
        }

        /// <summary>
        /// Instance-manager objects are built fresh on every call and are not identity-cached like
        /// nodes.
        /// </summary>
        public JsValue WrapAny(object o, XfaNode scopeOwner = null) => o switch
        {
            null => JsValue.Null,
            XfaNode node => Wrap(node),
            XfaInstanceManagerRef m => new InstanceManagerObject(Engine, this, m.Parent, m.Template),
            XfaVariable v => Variable(v, scopeOwner),
            JsValue js => js,
            _ => JsValue.FromObject(Engine, o),      // client type → PascalCase invocation by Jint
        };

        public JsValue List(params IEnumerable<JsValue> items) => new NodeListObject(Engine, items.ToList());

        /// <summary>A script variable as a scriptObject: a surface exposing its top-level names, run by the page scripts.</summary>
        public JsValue Variable(XfaVariable v, XfaNode owner)
        {
            // The variable belongs to the nearest enclosing subform, starting at owner, that
            // declares it; without one it falls back to owner if it is a subform, else the root.
            XfaSubform scopeSubform = owner as XfaSubform ?? _s.Root;
            for (var w = owner; w is not null; w = w.Parent)
                if (w is XfaSubform sf && sf.Variables.Contains(v)) { scopeSubform = sf; break; }
            // Keying on the housing subform means every field under that subform shares one script
            // object and its state.
            var key = (v, scopeSubform);
            if (_variables.TryGetValue(key, out var cached)) return cached;
            JsValue val;
            if (v.Kind == "manifest")
            {
                // <manifest><ref> — a list of document references (values are raw refs; resolution is left to the host)
                var refs = v.Refs.Select(r => (JsValue)new PropObject(Engine, new Dictionary<string, Func<JsValue>>
                {
                    ["value"] = () => JsString.Create(r), ["name"] = () => JsString.Create("ref"),
                })).ToList();
                val = new PropObject(Engine, new Dictionary<string, Func<JsValue>>
                {
                    ["nodes"] = () => List(refs), ["name"] = () => JsString.Create(v.Name), ["length"] = () => refs.Count,
                });
            }
            else if (v.Kind == "script" && !v.Text.TrimStart().StartsWith('<'))
            {
                // a JavaScript object: run its (non-event) methods under a `with` scope exposing our surface, collect their names.
                var names = TopLevelNames(v.Text);
                // `with(__s)` lets bare names in the script resolve against the subform's scope
                // object. The returned literal exports each top-level name; with no names it
                // returns {}.
                string wrapper = "(function(__s){ with(__s){\n" + v.Text + "\n;return {"
                               + string.Join(",", names.Select(n => n + ":" + n)) + "}; } })";
                try
                {
                    // Tolerant parsing lets scripts with minor syntax irregularities still load.
                    var factory = Engine.Evaluate(wrapper, new ScriptParsingOptions { Tolerant = true });
                    val = Engine.Invoke(factory, ScopeFor(scopeSubform));
                }
                catch (Exception ex)
                {
                    Warn("var:" + v.Name, $"XFA script object '{v.Name}' failed to load: {ex.Message}");
                    // A failed load yields an empty object, and it is cached below, so the script
                    // is not retried for this key.
                    val = new JsObject(Engine);
                }
            }
            else
            {
                // a FormCalc var (value/name reads and writes by convention)
                string text = v.Text;
                val = new PropObject(Engine, new Dictionary<string, Func<JsValue>>
                {
                    ["value"] = () => Str(text), ["name"] = () => Str(v.Name),
                }, set: new Dictionary<string, Action<JsValue>> { ["value"] = val => text = ToText(val) ?? "" });
            }
            return _variables[key] = val;
        }

        /// <summary>A string as a double-quoted JavaScript literal.</summary>
        private static string JsStringLiteral(string s)
        {
            var sb = new System.Text.StringBuilder(s.Length + 16);
            sb.Append('"');
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\u2028': sb.Append("\\u2028"); break;
                    case '\u2029': sb.Append("\\u2029"); break;
                    default: sb.Append(ch); break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>An XFA SOM expression to its single object/value (Null/undefined on a miss); relative
        /// roots ($host/$layout/$event/$data/xfa...) via the <c>xfa</c> object, paths relative to <paramref name="context"/>,
        /// everything else (instance names, dotted.path, $.path) through the shared SOM resolver.</summary>
        public JsValue ResolveSom(XfaNode context, string expr, bool all)
        {
            expr = expr.Trim();
            // ".dataNode" is 9 characters, so "$data.a.dataNode" becomes "$data.a".
            if (expr.EndsWith(".dataNode", StringComparison.Ordinal)) expr = expr[..^9];   // binding-expression artifact
            string rest;
            if (Prefix(expr, "$host", out rest) || Prefix(expr, "xfa.host", out rest)) return Sub(((XfaRootObject)Engine.GetValue("xfa")).Host, rest);
            if (Prefix(expr, "$layout", out rest) || Prefix(expr, "xfa.layout", out rest)) return Sub(((XfaRootObject)Engine.GetValue("xfa")).Layout, rest);
            if (Prefix(expr, "$event", out rest) || Prefix(expr, "xfa.event", out rest)) return Sub(((XfaRootObject)Engine.GetValue("xfa")).Event, rest);
            // "xfa.datasets.data" is tested before the general "xfa.datasets" branch so data paths
            // all go through DataRoot.
            if (Prefix(expr, "$data", out rest) || Prefix(expr, "xfa.datasets.data", out rest)
                || Prefix(expr, "xfa.data", out rest) || Prefix(expr, "$record", out rest)) return Sub(_s.DataRoot(this), rest);
            // Relative expressions that start with a bare host property ("value.rawValue", "ui.choiceList.open")
            // navigate the context node itself; values may be non-nodes (strings). Any other first segment
            // is the start of an ordinary path and goes through the regular resolver.
            if (context is not null && IsPropertyPath(expr))
            {
                JsValue cur = Wrap(context);
                foreach (var seg in expr.Split('.', StringSplitOptions.RemoveEmptyEntries))
                {
                    // '#' and any index are dropped, so "#value[1]" reads the property "value".
                    string member = seg.TrimStart('#');
                    int br = member.IndexOf('[');
                    if (br >= 0) member = member[..br];      // value[1]: the property itself
                    if (cur is not ObjectInstance b) return JsValue.Null;
                    cur = b.Get(member);
                    // A missing member ends the walk with Null, unlike Sub, which yields
                    // Undefined.
                    if (cur.IsUndefined()) return JsValue.Null;
                }
                // With all set, the single resolved value is wrapped in a one-item list.
                return all ? List(new[] { cur }) : cur;
            }
            if (Prefix(expr, "xfa.datasets", out rest))
            {
                var ds = _s.DatasetsObject(this);
                if (rest.Length == 0) return ds;
                var resolveNodes = ds.Get("resolveNodes") as ObjectInstance;
                var nl = resolveNodes.Call(ds, JsString.Create(rest));
                // Single-value requests take the first node of the list, or Null when it is empty.
                return all ? nl : (nl is NodeListObject one && one.Count > 0 ? one.Item(0) : JsValue.Null);
            }
            var found = XfaSom.Resolve(_s, context, expr);
            // context is passed as scopeOwner so variables found by SOM are scoped to the caller's
            // subform.
            return all ? List(found.Select(f => WrapAny(f, context))) : (found.Count > 0 ? WrapAny(found[0], context) : JsValue.Null);
        }

        /// <summary>True when expr's first dotted segment is a host-object property (ui, value, border, ...), where it
        /// can't be an ordinary node-name - possibly with an index, "value[1]".</summary>
        private static bool IsPropertyPath(string expr)
        {
            int dot = expr.IndexOf('.');
            string first = (dot < 0 ? expr : expr[..dot]).TrimStart('#');
            int br = first.IndexOf('[');
            if (br >= 0) first = first[..br];
            return PropertyRoots.Contains(first);
        }

        private static bool Prefix(string expr, string prefix, out string rest)
        {
            rest = "";
            // A prefix matches only as the whole expression or when followed by '.', so "$hostX"
            // does not match "$host". A whole match leaves rest empty.
            if (expr == prefix) return true;
            if (expr.StartsWith(prefix + ".", StringComparison.Ordinal)) { rest = expr[(prefix.Length + 1)..]; return true; }
            return false;
        }

        private static JsValue Sub(JsValue obj, string rest)
        {
            foreach (var seg in rest.Split('.', StringSplitOptions.RemoveEmptyEntries))
                if (obj is not ObjectInstance oi) return JsValue.Undefined; else obj = oi.Get(seg);
            return obj;
        }

        private JsValue BuildApp() => new PropObject(Engine, new Dictionary<string, Func<JsValue>>
        {
            ["viewerVersion"] = () => 11.0, ["viewerType"] = () => JsString.Create("Exchange-Pro"),
            ["viewerVariation"] = () => JsString.Create("Full"), ["platform"] = () => JsString.Create("WIN"),
            ["language"] = () => JsString.Create("ENU"), ["formsVersion"] = () => 11.0,
            ["alert"] = () => Fn("alert", (_, a) => (double)_s.Host.MessageBox(Arg(a, 0) ?? "", Arg(a, 3) ?? "", Int(a, 1), Int(a, 2))),
            ["launchURL"] = () => Fn("launchURL", (_, a) => { _s.Host.LaunchUrl(Arg(a, 0) ?? ""); return JsValue.Undefined; }),
            ["beep"] = () => Fn("beep", (_, a) => JsValue.Undefined),
            ["response"] = () => Fn("response", (_, a) => Str(_s.Host.Response(Arg(a, 0) ?? "", Arg(a, 1) ?? "", Arg(a, 2) ?? "", false))),
            ["execMenuItem"] = () => Fn("execMenuItem", (_, a) => JsValue.Undefined),
            ["setTimeOut"] = () => Fn("setTimeOut", (_, a) => JsValue.Undefined),
            ["clearTimeOut"] = () => Fn("clearTimeOut", (_, a) => JsValue.Undefined),
        });

        private JsValue BuildConsole() => new PropObject(Engine, new Dictionary<string, Func<JsValue>>
        {
            ["println"] = () => Fn("println", (_, a) => { _s.Host.Log(Arg(a, 0) ?? ""); return JsValue.Undefined; }),
            ["show"] = () => Fn("show", (_, a) => JsValue.Undefined),
            ["hide"] = () => Fn("hide", (_, a) => JsValue.Undefined),
            ["clear"] = () => Fn("clear", (_, a) => JsValue.Undefined),
        });

        private JsValue BuildAcrobatUtil() => new PropObject(Engine, new Dictionary<string, Func<JsValue>>
        {
            ["printf"] = () => Fn("printf", (_, a) => JsString.Create(Printf(Arg(a, 0) ?? "", a.Skip(1).ToArray()))),
            ["printd"] = () => Fn("printd", (_, a) => JsString.Create(Printd(Arg(a, 0) ?? "", a.Length > 1 ? a[1] : JsValue.Undefined))),
            ["printx"] = () => Fn("printx", (_, a) => JsString.Create(Arg(a, 1) ?? "")),  // the mask is not applied
            ["scand"] = () => Fn("scand", (_, a) => DateTime.TryParse(Arg(a, 1) ?? "", CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d) ? JsValue.FromObject(Engine, d) : JsValue.Null),
        });

        public JsValue Fn(string name, Func<JsValue, JsValue[], JsValue> f)
            => new ClrFunction(Engine, name, f);

        /// <summary>
        /// A missing argument gives null, the same as a null or undefined one.
        /// </summary>
        public static string Arg(JsValue[] a, int i) => i < a.Length ? ToText(a[i]) : null;
        /// <summary>
        /// Non-numbers and missing arguments give 0; fractions truncate toward zero.
        /// </summary>
        public static int Int(JsValue[] a, int i) => i < a.Length && a[i].IsNumber() ? (int)a[i].AsNumber() : 0;

        /// <summary>Acrobat printf subset: %[,][.N]s %d %f %x; arguments are taken in order, a missing one formats
        /// as empty text or zero.</summary>
        private static string Printf(string fmt, JsValue[] args)
        {
            var sb = new System.Text.StringBuilder();
            int arg = 0;
            for (int i = 0; i < fmt.Length; i++)
            {
                // A '%' as the last character is copied literally.
                if (fmt[i] != '%' || i + 1 >= fmt.Length) { sb.Append(fmt[i]); continue; }
                if (fmt[i + 1] == '%') { sb.Append('%'); i++; continue; }
                int j = i + 1; var spec = new System.Text.StringBuilder();
                while (j < fmt.Length && "0123456789.,+- ".Contains(fmt[j])) spec.Append(fmt[j++]);
                // A spec that runs to the end of the format string formats as %s.
                char conv = j < fmt.Length ? fmt[j] : 's';
                var v = arg < args.Length ? args[arg++] : JsValue.Undefined;
                // Without an explicit precision, %f uses 6 digits and the other conversions use 0.
                var sp = spec.ToString(); int dot = sp.IndexOf('.'); int prec = dot >= 0 && int.TryParse(sp[(dot + 1)..], out var p) ? p : (conv == 'f' ? 6 : 0);
                switch (conv)
                {
                    // %d truncates: 3.9 gives "3". Non-numbers format as 0.
                    case 'd': sb.Append(((long)(v.IsNumber() ? v.AsNumber() : 0)).ToString(CultureInfo.InvariantCulture)); break;
                    case 'f':
                    {
                        double num = v.IsNumber() ? v.AsNumber() : 0;
                        // The ',' flag switches to grouped "N" format: 1234.5 with "%,.2f" gives
                        // "1,234.50".
                        sb.Append(num.ToString(sp.Contains(',') ? "N" + prec : "F" + prec, CultureInfo.InvariantCulture)); break;
                    }
                    case 'x': sb.Append(((long)(v.IsNumber() ? v.AsNumber() : 0)).ToString("x")); break;
                    default: sb.Append(ToText(v) ?? ""); break;
                }
                // Moves past the conversion character; the loop's i++ then steps to the next one.
                i = j;
            }
            return sb.ToString();
        }

        /// <summary>util.printd – PDF-ish date masks (yyyy mm dd HH MM ss) over a date (undefined=now).</summary>
        private static string Printd(string fmt, JsValue date)
        {
            // With no date, or an unparsable string, the local current time is used.
            DateTime dt = DateTime.Now;
            if (date.IsDate()) dt = date.AsDate().ToDateTime();
            else if (date.IsString() && DateTime.TryParse(date.AsString(), CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d2)) dt = d2;
            // Replace is ordinal and case-sensitive, so "mm" is the month and "MM" the minute. A
            // literal "%Y"-style sequence already in the mask is also substituted.
            return fmt.Replace("yyyy", "%Y").Replace("mm", "%M").Replace("dd", "%D").Replace("HH", "%H").Replace("MM", "%N").Replace("ss", "%S")
                      .Replace("%Y", dt.Year.ToString("D4")).Replace("%M", dt.Month.ToString("D2")).Replace("%D", dt.Day.ToString("D2"))
                      .Replace("%H", dt.Hour.ToString("D2")).Replace("%N", dt.Minute.ToString("D2")).Replace("%S", dt.Second.ToString("D2"));
        }
    }
}
