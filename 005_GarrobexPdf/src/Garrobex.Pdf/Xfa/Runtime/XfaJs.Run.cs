using Acornima;
using Acornima.Ast;
using Jint;
using Jint.Native;

namespace Garrobex.Pdf.Xfa.Runtime;

internal sealed partial class XfaJs
{
    /// <summary>How deep scripts may set off other scripts (execEvent, execCalculate...) before the next is refused.</summary>
    private const int MaxDepth = 16;

    /// <summary>
    /// Runs one event script on a node: <c>this</c> is the node, bare names resolve through the
    /// node's scope (fields, subforms and variables by SOM name), and the value of the last
    /// statement is returned. Errors are reported once as warnings and yield undefined; FormCalc
    /// scripts are reported and not run.
    /// </summary>
    public JsValue Run(XfaEvent ev, XfaNode node, XfaEventArgs? args = null)
    {
        if (string.IsNullOrWhiteSpace(ev.Script)) return JsValue.Undefined;
        if (ev.IsFormCalc)
        {
            Warn("formcalc:" + node.Path + ":" + ev.Activity,
                $"XFA FormCalc script on {node.Path} ({ev.Activity}) was not run: only JavaScript scripts run.");
            return JsValue.Undefined;
        }
        if (_depth >= MaxDepth)
        {
            Warn("depth:" + node.Path + ":" + ev.Activity,
                $"XFA script on {node.Path} ({ev.Activity}) was not run: scripts call each other too deeply.");
            return JsValue.Undefined;
        }

        if (!_compiled.TryGetValue(ev.Script, out var function))
        {
            // A script that does not parse is told once and then skipped. One that parses runs
            // through eval inside a function, so that its last value is the result, this is the
            // node and the scope object is searched for names first.
            try
            {
                new Parser().ParseScript(ev.Script);
                function = Engine.Evaluate("(function(__s){ with(__s){ return eval(" + JsStringLiteral(ev.Script) + "); } })");
            }
            catch (ParseErrorException ex)
            {
                Warn("parse:" + ev.Script, $"XFA script on {node.Path} ({ev.Activity}) does not parse: {ex.Message}");
                function = JsValue.Undefined;
            }
            _compiled[ev.Script] = function;
        }
        if (function.IsUndefined()) return JsValue.Undefined;

        var previous = CurrentEvent;
        CurrentEvent = args ?? new XfaEventArgs { Name = ev.Activity, Target = node };
        // Time and statement limits count per outermost script.
        if (_depth == 0) Engine.Constraints.Reset();
        _depth++;
        try
        {
            return Engine.Call(function, Wrap(node), new JsValue[] { ScopeFor(node) });
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Warn("run:" + node.Path + ":" + ev.Activity + ":" + ex.Message,
                $"XFA script on {node.Path} ({ev.Activity}) failed: {ex.Message}");
            return JsValue.Undefined;
        }
        finally
        {
            _depth--;
            CurrentEvent = previous;
        }
    }

    /// <summary>
    /// The names a script object declares at its top level (functions, and var/let/const
    /// variables), in the order written; none when it does not parse.
    /// </summary>
    public static IReadOnlyList<string> TopLevelNames(string script)
    {
        var names = new List<string>();
        Script ast;
        try { ast = new Parser().ParseScript(script); }
        catch (ParseErrorException) { return names; }
        foreach (var statement in ast.Body)
        {
            switch (statement)
            {
                case FunctionDeclaration { Id: { } id }:
                    names.Add(id.Name);
                    break;
                case VariableDeclaration declaration:
                    foreach (var d in declaration.Declarations)
                        if (d.Id is Identifier variable) names.Add(variable.Name);
                    break;
            }
        }
        return names.Distinct(StringComparer.Ordinal).ToList();
    }
}
