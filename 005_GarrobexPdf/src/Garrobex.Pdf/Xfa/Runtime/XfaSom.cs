namespace Garrobex.Pdf.Xfa.Runtime;

/// <summary>
/// Resolves XFA SOM (Scripting Object Model) expressions against the runtime tree:
/// absolute/relative paths, [i] / [*] index syntax, the .. descendant operator,
/// #class segments, container DWIM, family lookup (siblings of same name), and the
/// xfa / $ / $form / $template / this / form roots.
/// </summary>
internal static class XfaSom
{
    // === WALK HELPERS (visible-children) ===

    /// <summary>
    /// Iterate the SOM-visible children of a container, flattening unnamed
    /// subforms that the template uses as wrappers.
    /// </summary>
    public static IEnumerable<XfaNode> VisibleChildren(XfaNode container)
    {
        // Nested unnamed subforms are flattened at every depth. Named children, and unnamed
        // children of other classes, are yielded as they are.
        foreach (var c in container.ChildNodes)
        {
            if (string.IsNullOrEmpty(c.Name) && c is XfaSubform)
            {
                // unnamed wrapper subform — flatten (descend)
                foreach (var g in VisibleChildren(c)) yield return g;
            }
            else
            {
                yield return c;
            }
        }
    }

    /// <summary>
    /// Pre-order, in document order, without the container itself. The ".." operator and the
    /// bare-name fallback in Resolve rely on this order.
    /// </summary>
    public static IEnumerable<XfaNode> Descendants(XfaNode container)
    {
        foreach (var c in container.ChildNodes)
        {
            yield return c;
            foreach (var d in Descendants(c)) yield return d;
        }
    }

    /// <summary>
    /// All siblings (including self) under the same SOM parent that share the same name
    /// (or, for unnamed nodes, the same class).
    /// </summary>
    public static List<XfaNode> SameNameSiblings(XfaNode n)
    {
        var somParent = SomParent(n);
        if (somParent == null) return new() { n };
        var list = new List<XfaNode>();
        // An unnamed subform is never yielded by VisibleChildren because it is flattened away, so
        // its peers come from the raw parent's children. Parent is non-null here because SomParent
        // returned non-null.
        IEnumerable<XfaNode> scope = n is XfaSubform && string.IsNullOrEmpty(n.Name) ? n.Parent!.ChildNodes : VisibleChildren(somParent);
        foreach (var c in scope)
        {
            if (string.IsNullOrEmpty(n.Name) ? string.IsNullOrEmpty(c.Name) && c.ClassName == n.ClassName : c.Name == n.Name)
                list.Add(c);
        }
        return list.Count > 0 ? list : new() { n };
    }

    public static XfaNode? SomParent(XfaNode n)
    {
        // Climb while parent is an unnamed wrapper-class node.
        var p = n.Parent;
        // Stops at a wrapper that has no parent, so a top-level unnamed subform is returned
        // instead of climbing to null.
        while (p is XfaSubform sf && string.IsNullOrEmpty(sf.Name) && sf.Parent != null)
        {
            p = p.Parent!;
        }
        return p;
    }

    public static int IndexAmongSameName(XfaNode n)
    {
        var siblings = SameNameSiblings(n);
        var idx = siblings.IndexOf(n);
        // A missing node (-1) is clamped to index 0.
        return Math.Max(0, idx);
    }

    // === BUILDING SOM EXPRESSIONS ===

    /// <summary>
    /// XFA SOM expression for a node — walks UP from the node to the form root,
    /// growing the expression with `name[idx]` segments (`#class[idx]` for unnamed nodes).
    /// </summary>
    public static string Expression(XfaSession s, XfaNode n)
    {
        var parts = new List<string>();
        XfaNode? cur = n;
        // Each segment carries an explicit index, even [0]. For example, the second "amount" under
        // "order" gives "xfa[0].form[0].order[0].amount[1]".
        while (cur != null && cur != s.FormRoot)
        {
            var name = string.IsNullOrEmpty(cur.Name) ? "#" + cur.ClassName : cur.Name;
            // Indexed among the siblings Resolve searches from the parent.
            var peers = cur.Parent is not { } p ? [cur] : string.IsNullOrEmpty(cur.Name)
                ? p.ChildNodes.Where(c => c.ClassName == cur.ClassName).ToList()
                : VisibleChildren(p).Where(c => c.Name == cur.Name).ToList();
            // Unnamed nodes are counted among the raw children with the same class, and named ones
            // among the visible children, matching how Resolve searches #class and name segments.
            parts.Add($"{name}[{Math.Max(0, peers.IndexOf(cur))}]");
            cur = cur.Parent;
        }
        parts.Reverse();
        return "xfa[0].form[0]." + string.Join(".", parts);
    }

    // === LOOKUP BY NAME (DWIM container) ===

    /// <summary>
    /// Container DWIM: resolve a bare identifier starting at `context` and return
    /// the match at `index`, or null.
    /// </summary>
    public static object? LookupName(XfaSession s, XfaNode? context, string name, int index = 0)
    {
        var matches = LookupAll(s, context!, name);
        // An index past the last match gives null, not an exception.
        return index < matches.Count ? matches[index] : null;
    }

    /// <summary>
    /// All matches for a bare identifier, closest scope first: visible children and
    /// variables of the context, then of each ancestor (an ancestor carrying the name
    /// matches itself), finally the session root. A leading `_` yields the instance
    /// manager of the named subform.
    /// </summary>
    public static List<object> LookupAll(XfaSession s, XfaNode context, string name)
    {
        var found = new List<object>();

        void Collect(XfaNode container)
        {
            foreach (var c in VisibleChildren(container))
                if (c.Name == name) found.Add(c);
            // also variables declared in container scope
            if (found.Count == 0 && container is XfaSubform csf)
                foreach (var v in csf.Variables)
                    if (v.Name == name) { found.Add(v); break; }
        }

        // A lone "_" is not treated as a manager request and is looked up as a plain name.
        if (name.StartsWith('_') && name.Length > 1)
        {
            foreach (var o in LookupAll(s, context, name[1..]))
            {
                if (o is XfaSubform inner && inner.Parent is XfaSubform parent)
                    return new List<object> { new XfaInstanceManagerRef(parent, inner.TemplateSource as XfaSubform ?? inner) };
            }
            // Reached only when no matching subform has a subform parent, so the list is empty.
            return found;
        }
        Collect(context);
        if (found.Count > 0) return found;
        // Ancestors are climbed by raw Parent, so unnamed wrappers are searched too.
        for (var p = context.Parent; p != null; p = p.Parent)
        {
            Collect(p);
            if (found.Count > 0) return found;
            // The ancestor's own name is tested after its children, so a child with the same name
            // wins.
            if (p.Name == name) { found.Add(p); return found; }
        }
        // The session root is considered only when no scope produced a match.
        if (s.Root.Name == name) found.Add(s.Root);
        return found;
    }

    // === SOM EXPRESSION PARSER (SOM-lite) ===
    //
    // Format: segment ( '.' segment )* with optional leading '.' for descendant
    // Segment: identifier ([#] identifier)? ('[' (number|'*') ']')?
    sealed class Segment
    {
        public bool Descendant;     // preceded by extra '.'
        public bool ByClass;        // '#name'
        public string Name = "";
        public int? Index;
        public bool All;            // [*]
    }

    static List<Segment> Parse(string expr)
    {
        var segs = new List<Segment>();
        int i = 0;
        bool descendant = false;
        while (i < expr.Length)
        {
            if (expr[i] == '.')
            {
                // "a..b" gives segment "b" with Descendant set. A single dot only separates
                // segments.
                if (i + 1 < expr.Length && expr[i + 1] == '.')
                {
                    descendant = true;
                    i += 2;
                }
                else
                {
                    i++;
                }
                continue;
            }
            else
            {
                var seg = new Segment { Descendant = descendant };
                descendant = false;
                int start = i;
                while (i < expr.Length && expr[i] != '.' && expr[i] != '[') i++;
                var name = expr[start..i];
                if (name.StartsWith('#'))
                {
                    seg.ByClass = true;
                    name = name[1..];
                }
                seg.Name = name;
                if (i < expr.Length && expr[i] == '[')
                {
                    int end = expr.IndexOf(']', i);
                    if (end < 0) end = expr.Length - 1;
                    var inner = expr[(i + 1)..end].Trim();
                    if (inner == "*") seg.All = true;
                    else if (int.TryParse(inner, out var idx)) seg.Index = idx;
                    i = end + 1;
                }
                segs.Add(seg);
            }
        }
        return segs;
    }

    /// <summary>
    /// Resolve a SOM expression to a list of runtime nodes. Handles the roots
    /// xfa.form, xfa.template, $, $form, $template, this and form, container DWIM,
    /// .. / [i] / [*] / #class / parent, and `_name` instance-manager segments.
    /// Returns runtime nodes, variables or instance-manager references.
    /// </summary>
    public static List<object> Resolve(XfaSession s, XfaNode? context, string expr)
    {
        expr = expr.Trim();
        if (expr.Length == 0) return new();
        var segs = Parse(expr);
        if (segs.Count == 0) return new();

        List<object> current;
        int firstConsumed = 0;
        var first = segs[0];
        switch (first.Name)
        {
            case "xfa":
                // Indexes on the "xfa" and "form"/"template" segments are ignored. Any other
                // second segment after "xfa" resolves to nothing.
                if (segs.Count >= 2 && segs[1].Name == "form")
                {
                    current = new() { s.FormRoot }; firstConsumed = 2; break;
                }
                if (segs.Count >= 2 && segs[1].Name == "template")
                {
                    current = new() { s.FormRoot }; firstConsumed = 2; break;
                }
                return new();
            case "$form":
            case "$template":
                // $template degrades to the form model.
                current = new() { s.FormRoot }; firstConsumed = 1; break;
            case "$":
            case "this":
                // With no context, "$" and "this" resolve to the session root.
                current = new() { context ?? s.Root }; firstConsumed = 1; break;
            case "form":
                // "form" names the form root only when followed by the root's name or a #class
                // segment. That next segment is then searched under the form root. Otherwise
                // "form" is an ordinary name.
                if (segs.Count > 1 && (segs[1].Name == s.Root.Name || segs[1].ByClass))
                { current = new() { s.FormRoot }; firstConsumed = 1; break; }
                goto default;
            default:
                // Try container DWIM.
                if (first.ByClass) current = (context ?? s.Root).ChildNodes.Where(c => c.ClassName == first.Name).Cast<object>().ToList();
                else if (context != null) current = LookupAll(s, context, first.Name);
                else
                {
                    current = new();
                    if (s.Root.Name == first.Name) current.Add(s.Root);
                    foreach (var c in VisibleChildren(s.Root)) if (c.Name == first.Name) current.Add(c);
                    foreach (var v in s.Root.Variables) if (v.Name == first.Name) current.Add(v);
                    if (current.Count == 0)
                        // descendant fallback for a bare name from outside the tree:
                        // first match in document order
                        foreach (var d in Descendants(s.Root))
                            if (d.Name == first.Name) { current.Add(d); break; }
                }
                if (first.ByClass) current = current.Where(m => m is XfaNode n && n.ClassName == first.Name).ToList();
                // Without an index, only the closest match survives. "[*]" keeps them all.
                current = ApplyIndex(current, first);
                firstConsumed = 1; break;
        }

        for (int i = firstConsumed; i < segs.Count; i++)
        {
            var seg = segs[i];
            var next = new List<object>();
            foreach (var o in current)
            {
                // Variables and instance-manager refs have no children, so later segments drop
                // them.
                if (o is not XfaNode ctx) continue;
                switch (seg.Name)
                {
                    // "parent" skips unnamed wrappers. A child literally named "parent" cannot be
                    // reached by name.
                    case "parent":
                        var par = SomParent(ctx);
                        if (par != null) next.Add(par);
                        break;
                    default:
                    {
                        // `_name` on a subform returns the instance manager of the
                        // repeatable child `name`.
                        if (seg.Name.Length > 1 && seg.Name[0] == '_' && ctx is XfaSubform subformCtx)
                        {
                            var childName = seg.Name[1..];
                            // Prefer the template counterpart of the named child.
                            var templateCounterpart = subformCtx.Children.OfType<XfaSubform>()
                                .FirstOrDefault(c => c.Name == childName)?.TemplateSource as XfaSubform;
                            XfaSubform? manager = templateCounterpart;
                            if (manager == null)
                            {
                                // Try a name match on this subform's direct instance children.
                                manager = subformCtx.Children.OfType<XfaSubform>().FirstOrDefault(c => c.Name == childName);
                                if (manager == null)
                                {
                                    // Fallback to this subform's template
                                    var tmpl = subformCtx.TemplateSource as XfaSubform;
                                    manager = tmpl?.Children.OfType<XfaSubform>().FirstOrDefault(c => c.Name == childName);
                                }
                            }
                            if (manager == null) break;
                            next.Add(new XfaInstanceManagerRef(subformCtx, manager));
                            break;
                        }
                        // With "..", the scope is all descendants even for #class. Otherwise
                        // #class searches raw children and names search visible children.
                        foreach (var c in seg.Descendant ? Descendants(ctx) : seg.ByClass ? ctx.ChildNodes : VisibleChildren(ctx))
                            if (seg.ByClass ? c.ClassName == seg.Name : c.Name == seg.Name) next.Add(c);
                        // also allow variable lookup
                        if (next.Count == 0 && ctx is XfaSubform sub && !seg.ByClass)
                            foreach (var v in sub.Variables) if (v.Name == seg.Name) next.Add(v);
                        break;
                    }
                }
            }
            // The index applies to the combined matches of all contexts, not per context. For
            // example, "a[*].b[1]" picks the second b overall.
            current = ApplyIndex(next, seg);
            if (current.Count == 0) break;
        }
        return current;
    }

    /// <summary>
    /// Applies a segment's index: [*] keeps every match, [i] picks the i-th match
    /// (nothing when out of range), no index keeps the first match.
    /// </summary>
    static List<object> ApplyIndex(List<object> matches, Segment seg)
    {
        if (seg.All) return matches;
        if (seg.Index is int ix)
        {
            // A negative or out-of-range index yields an empty list.
            if (ix < 0 || ix >= matches.Count) return new();
            return new() { matches[ix] };
        }
        if (matches.Count <= 1) return matches;
        return new() { matches[0] };
    }

    /// <summary>Typed convenience.</summary>
    public static List<XfaNode> ResolveNodes(XfaSession s, XfaNode? context, string expr)
        => Resolve(s, context, expr).OfType<XfaNode>().ToList();

    /// <summary>
    /// Null when nothing matched or only variables and manager refs matched.
    /// </summary>
    public static XfaNode? ResolveNode(XfaSession s, XfaNode? context, string expr)
        => Resolve(s, context, expr).OfType<XfaNode>().FirstOrDefault();

    /// <summary>SOM instance path for diagnostic/incremental-model identity.</summary>
    public static string InstancePath(XfaNode n)
    {
        var sb = new System.Text.StringBuilder();
        var parts = new List<string>();
        for (XfaNode? c = n; c != null; c = c.Parent)
            if (!string.IsNullOrEmpty(c.Name)) parts.Add(c.InstanceIndex > 0 ? $"{c.Name}[{c.InstanceIndex}]" : c.Name);
        parts.Reverse();
        foreach (var p in parts) { if (sb.Length > 0) sb.Append('.'); sb.Append(p); }
        return sb.ToString();
    }
}
