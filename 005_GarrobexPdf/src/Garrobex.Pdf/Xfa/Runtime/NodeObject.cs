/*
 * Wraps one XFA form node as a Jint script object, so that form scripts can read and change the
 * node through XFA-style property names. Lookups go through HasProperty, GetOwnProperty, Get and
 * Set, which try names in a fixed order: the names in Known, then non-negative integer indexes
 * into same-name siblings, then "_name" instance managers, then child nodes or subform variables
 * by name, and finally the base object. Nested objects such as border, font, caption, value, ui
 * and validate are built anew as PropObject instances on each read. Their getter and setter
 * lambdas close over this wrapper, so they always read and write the live node. Writes that change
 * the model call S.MarkDirty, or S.ValueChanged for field values, to report the change to the
 * session reached through _js.
 */
using Jint;
using Jint.Native;
using Jint.Native.Object;
using Jint.Runtime.Descriptors;

namespace Garrobex.Pdf.Xfa.Runtime;

/// <summary>
/// XFA node wrapper. Exposes properties in one of two ways:
/// - Subform: child nodes are reachable by name
/// - Field: field properties (rawValue, ui.*, border.*, fill.*, items.*, font.*)
/// </summary>
internal sealed class NodeObject : ObjectInstance
{
    /// <summary>
    /// Names that HasProperty reports as present and GetOwnProperty describes for every node kind.
    /// Get's switch handles its own cases whether or not a name is listed here, so a new scripted
    /// property needs both a Get case and an entry here before "in" checks and descriptor lookups
    /// will see it.
    /// </summary>
    static readonly HashSet<string> Known = new(StringComparer.Ordinal) {
        "rawValue","formattedValue","isNull","presence","access","name","className","parent","index","somExpression","nodes","all",
        // someNode.mandatory/validationMessage, field color shortcuts, coordinates (x/y/w/h), minH/maxH
        "mandatory","validationMessage","formatMessage","nullTestMessage",
        "fillColor","borderColor","fontColor",
        "x","y","w","h","minH","maxH","minW","maxW",
        "caption","ui","value","assist","validate",
        "border","font","items","instanceManager","length","oneOfChild",
        "toolTip","id","relevant","resolveNode","resolveNodes","execEvent","execValidate","execCalculate","execInitialize",
        "getAttribute","setAttribute","isPropertySpecified",
        "clearItems","addItem","deleteItem","getDisplayItem","getSaveItem","boundItem",
        "selectedIndex","setFocus","dataNode","layout","colSpan","occur","model","desc","getDeltas","createNode",
    };

    /// <summary>
    /// Script runtime that wraps nodes, builds script lists and functions, resolves SOM expressions
    /// and exposes the session.
    /// </summary>
    readonly XfaJs _js;
    /// <summary>
    /// The wrapped model node. Every getter and setter reads or writes it directly, so values seen
    /// by scripts are never cached copies.
    /// </summary>
    public readonly XfaNode Node;

    /// <summary>
    /// Read through _js on each use rather than stored in this wrapper.
    /// </summary>
    XfaSession S => _js.Session;

    public NodeObject(Engine e, XfaJs js, XfaNode node) : base(e) { _js = js; Node = node; }

    /// <summary>
    /// Checks names in the same order that Get resolves them. Symbols go to the base object.
    /// </summary>
    public override bool HasProperty(JsValue property) {
        if (property.IsSymbol()) return base.HasProperty(property);
        var p = property.ToString();
        if (Known.Contains(p)) return true;
        // Any non-negative integer counts as present, even past the last same-name sibling. For
        // example, "5" with two siblings returns true here, while Get returns undefined.
        if (IsIndex(p, out _)) return true;
        // The length guard makes a bare "_" fall through to the child lookup, which then looks for
        // a child named "_" itself.
        if (p.StartsWith('_') && p.Length > 1 && ChildInstanceTemplate(p[1..]) is not null) return true;
        return Child(p) is not null || base.HasProperty(property);
    }

    /// <summary>
    /// int.TryParse with default styles also accepts a sign and surrounding white space, so " 2"
    /// and "+2" count as indexes. "-1" is rejected by the i &gt;= 0 test.
    /// </summary>
    static bool IsIndex(string p, out int i) => int.TryParse(p, out i) && i >= 0;

    public override PropertyDescriptor GetOwnProperty(JsValue property) {
        if (property.IsSymbol()) return base.GetOwnProperty(property);
        // For virtual names, the descriptor holds the value that Get returns at this moment. It is
        // a snapshot, and later node changes do not update it.
        var p = property.ToString();
        // PropertyFlag.ConfigurableEnumerableWritable: hooked scripts (Object.defineProperty) must not throw on
        // configurability cross checks
        if (Known.Contains(p) || Child(p) is not null || (p.StartsWith('_') && ChildInstanceTemplate(p[1..]) is not null))
            return new PropertyDescriptor(Get(property), PropertyFlag.ConfigurableEnumerableWritable);
        // Names that are neither virtual nor children, such as ordinary script-added properties,
        // keep their normal descriptors.
        return base.GetOwnProperty(property);
    }

    /// <summary>
    /// Returns the first visible child whose name matches exactly, in XfaSom.VisibleChildren order.
    /// A subform's variables are checked only when no visible child matches. The result is typed
    /// object because Get wraps it through WrapAny, while Set forwards a write only when the result
    /// is an XfaNode.
    /// </summary>
    object? Child(string name) {
        foreach (var c in XfaSom.VisibleChildren(Node)) if (c.Name == name) return c;
        if (Node is XfaSubform sf)
            foreach (var v in sf.Variables) if (v.Name == name) return v;
        return null;
    }

    /// <summary>
    /// Scans every child node, not only visible ones, for the first subform with this name. It
    /// returns that subform's template subform when it has one, otherwise the subform itself, so
    /// instances made from one template yield the same key.
    /// </summary>
    XfaSubform? ChildInstanceTemplate(string name) {
        if (Node is not XfaSubform) return null;
        foreach (var c in Node.ChildNodes)
            if (c is XfaSubform { Name: var n } s && n == name) return s.TemplateSource as XfaSubform ?? s;
        return null;
    }

    /// <summary>
    /// Null for every non-field node. The field-only members check it and return null, -1 or do
    /// nothing.
    /// </summary>
    XfaField? Field => Node as XfaField;

    /// <summary>
    /// Resolves in this order: the fixed switch, integer index, "_name", child by name, then the
    /// base object. Because the switch comes first, a child whose name equals a handled property
    /// (for example "value" or "border") cannot be reached by dot access on its parent.
    /// </summary>
    public override JsValue Get(JsValue property, JsValue receiver) {
        if (property.IsSymbol()) return base.Get(property, receiver);
        var p = property.ToString();
        switch (p) {
            case "rawValue": return RawValue();
            // Returns exactly what rawValue returns; no display formatting is applied here.
            case "formattedValue": return RawValue();
            case "isNull": return IsNull();
            case "presence": return JsString.Create(Node.PresenceString);
            case "access": return JsString.Create(Node.Access);
            case "name": return JsString.Create(Node.Name ?? "");
            case "id": return JsString.Create(Node.Id ?? "");
            case "className": return JsString.Create(Node.ClassName);
            // The form root reports null as its parent. Another node reports its Parent, and the
            // session Root, whose Parent is null, reports FormRoot. So walking up from Root goes
            // to FormRoot and stops there.
            case "parent": { var up = Node == S.FormRoot ? null : Node.Parent ?? (Node == S.Root ? S.FormRoot : null); return up is null ? JsValue.Null : _js.Wrap(up); }
            case "index": return XfaSom.IndexAmongSameName(Node);
            case "somExpression": return JsString.Create(XfaSom.Expression(S, Node));
            // Lists all child nodes, including ones that VisibleChildren would leave out of the
            // child-by-name lookup.
            case "nodes": return _js.List(Node.ChildNodes.Select(c => (JsValue)_js.Wrap(c)));
            case "all": return _js.List(XfaSom.SameNameSiblings(Node).Select(c => (JsValue)_js.Wrap(c)));
            case "length": return JsValue.Undefined;
            // "disabled" is reported when the node has no validate settings.
            case "mandatory": return JsString.Create(Node.Validate?.NullTest ?? "disabled");
            case "validationMessage": return JsString.Create(Node.Validate?.ScriptMessage ?? "");
            case "formatMessage": return JsString.Create(Node.Validate?.FormatMessage ?? "");
            case "nullTestMessage": return JsString.Create(Node.Validate?.NullMessage ?? "");
            case "toolTip": return JsString.Create(Node.ToolTip ?? "");
            // Always the empty string; Set also accepts and discards writes to relevant.
            case "relevant": return JsString.Create("");
            case "colSpan": return Node.ColSpan;
            // Both colours come from BorderOf, so a field's ui border wins over its node border.
            // borderColor reports only the first edge's colour.
            case "fillColor": return JsString.Create(ColorString(FillOf()?.Color));
            case "borderColor": return JsString.Create(ColorString(BorderOf()?.Edges.FirstOrDefault()?.Color));
            case "fontColor": return JsString.Create(ColorString(Node.EffectiveFont().Color));
            // Measurements read as "<number>pt", or "" when the value is unset.
            case "x": return Measure(Node.X);
            case "y": return Measure(Node.Y);
            case "w": return Measure(Node.W);
            case "h": return Measure(Node.H);
            case "minH": return Measure(Node.MinH);
            case "maxH": return Measure(Node.MaxH);
            case "minW": return Measure(Node.MinW);
            case "maxW": return Measure(Node.MaxW);
            case "caption": return CaptionObject();
            case "value": return ValueObject();
            case "ui": return UiObject();
            // assist.toolTip.value reads and writes Node.ToolTip. assist.nodes.remove clears the
            // tooltip, while append does nothing and length is always 0.
            case "assist": return new PropObject(Engine, new() {
                ["toolTip"] = () => new PropObject(Engine, new() { ["value"] = () => JsString.Create(Node.ToolTip ?? "") }, new() { ["value"] = v => Node.ToolTip = XfaJs.ToText(v) }),
                ["nodes"] = () => new PropObject(Engine, new() {
                    ["length"] = () => 0,
                    ["remove"] = () => _js.Fn("remove", (t, a) => { Node.ToolTip = null; return JsValue.Undefined; }),
                    ["append"] = () => _js.Fn("append", (t, a) => JsValue.Undefined),
                })});
            // An empty object, so that scripts which touch desc get an object rather than
            // undefined.
            case "desc": return new PropObject(Engine, new() { });
            case "validate": return ValidateObject();
            // Reads use BorderOf. ensure creates a border with hidden edges, so that setting a
            // fill alone does not draw an outline.
            case "border": return BorderObject(BorderOf, () => EnsureBorder(false));
            case "font": return FontObject();
            case "items": return ItemsObject();
            // The layout enum name in lower case, or "" for a node that is not a subform.
            case "layout": return JsString.Create((Node as XfaSubform)?.Layout.ToString().ToLowerInvariant() ?? "");
            // Available only to a subform whose parent is also a subform. The manager is given the
            // parent and the template (or the subform itself), the same pairing that the "_name"
            // lookup builds from the parent's side.
            case "instanceManager": return Node is XfaSubform s && Node.Parent is XfaSubform par ? new InstanceManagerObject(Engine, _js, par, s.TemplateSource as XfaSubform ?? s) : JsValue.Null;
            // Subforms have no oneOfChild and get null; every other node gets the same object as
            // ui.
            case "oneOfChild": return Node is XfaSubform ? JsValue.Null : UiObject();
            // Returns this wrapper, so scripts that write through dataNode change the form node
            // itself.
            case "dataNode": return this;
            case "model": return JsValue.Null;
            // Always returns an empty list.
            case "getDeltas": return _js.Fn("getDeltas", (t, a) => _js.List());
            // Builds a detached object that is never added to the tree. Its className is argument
            // 0 (default "text"), its name is argument 1 (default ""), and its value is always "".
            case "createNode": return _js.Fn("createNode", (t, a) => new PropObject(Engine, new() { ["value"] = () => JsString.Create(""), ["className"] = () => JsString.Create(XfaJs.Arg(a, 0) ?? "text"), ["name"] = () => JsString.Create(XfaJs.Arg(a, 1) ?? "") }));
            // Read-only occurrence limits. Each one is 1 for a node that is not a subform, or when
            // the subform leaves that value unset.
            case "occur": return new PropObject(Engine, new() {
                ["min"] = () => (Node as XfaSubform)?.OccurMin ?? 1, ["max"] = () => (Node as XfaSubform)?.OccurMax ?? 1, ["initial"] = () => (Node as XfaSubform)?.OccurInitial ?? 1 });
            // The position of the current raw value in the save list. For example, save ["A","B"]
            // with raw value "B" gives 1.
            case "selectedIndex":
                // A non-field, a null raw value, or a value missing from the save list (where
                // IndexOf returns -1) all give -1.
                if (Field is null) return -1;
                var li = Field.Choices().Save;
                return Field.RawValue is null ? -1 : li.IndexOf(Field.RawValue);
            // The single and list forms differ only in the final flag passed to ResolveSom, with
            // this node as the starting point.
            case "resolveNode": return _js.Fn("resolveNode", (t, a) => _js.ResolveSom(Node, XfaJs.Arg(a, 0) ?? "", false));
            case "resolveNodes": return _js.Fn("resolveNodes", (t, a) => _js.ResolveSom(Node, XfaJs.Arg(a, 0) ?? "", true));
            // With no argument, the "click" event is run.
            case "execEvent": return _js.Fn("execEvent", (t, a) => { S.RunEvent(Node, XfaJs.Arg(a, 0) ?? "click"); return JsValue.Undefined; });
            case "execValidate": return _js.Fn("execValidate", (t, a) => S.ExecValidate(Node) ? JsBoolean.True : JsBoolean.False);
            // Unlike execEvent and execInitialize, this passes assignResult: true to RunEvent.
            case "execCalculate": return _js.Fn("execCalculate", (t, a) => { S.RunEvent(Node, "calculate", null, assignResult: true); return JsValue.Undefined; });
            case "execInitialize": return _js.Fn("execInitialize", (t, a) => { S.RunEvent(Node, "initialize"); return JsValue.Undefined; });
            // Reads through Get, so any name works here, including child names and numeric
            // indexes.
            case "getAttribute": return _js.Fn("getAttribute", (t, a) => Get(XfaJs.Arg(a, 0) ?? "", this));
            // Argument 0 is the value and argument 1 is the property name. With fewer than two
            // arguments nothing is set. For example, setAttribute("255,0,0", "fillColor") sets the
            // fill colour.
            case "setAttribute": return _js.Fn("setAttribute", (t, a) => { if (a.Length > 1) Set(XfaJs.Arg(a, 1) ?? "", a[0], this); return JsValue.Undefined; });
            // Delegates to HasProperty, so it is true for every name in Known whether or not the
            // node sets that property.
            case "isPropertySpecified": return _js.Fn("isPropertySpecified", (t, a) => HasProperty(XfaJs.Arg(a, 0) ?? "") ? JsBoolean.True : JsBoolean.False);
            // The host receives this node's SOM expression rather than the node object.
            case "setFocus": return _js.Fn("setFocus", (t, a) => { S.Host.SetFocus(XfaSom.Expression(S, Node)); return JsValue.Undefined; });
            // Empties every items list but keeps the list objects, so a later addItem refills
            // lists 0 and 1 in place.
            case "clearItems": return _js.Fn("clearItems", (t, a) => { if (Field is not null) { foreach (var i in Field.Items) i.Values.Clear(); S.MarkDirty(); } return JsValue.Undefined; });
            case "addItem": return _js.Fn("addItem", (t, a) => { AddItem(XfaJs.Arg(a, 0) ?? "", XfaJs.Arg(a, 1)); return JsValue.Undefined; });
            // Removes position i from each items list long enough to have it and leaves shorter
            // lists alone. The field is marked dirty even when nothing was removed.
            case "deleteItem": return _js.Fn("deleteItem", (t, a) => { if (Field is not null) { var i = XfaJs.Int(a, 0); foreach (var it in Field.Items) if (i >= 0 && i < it.Values.Count) it.Values.RemoveAt(i); S.MarkDirty(); } return JsValue.Undefined; });
            // Both item getters index into Field.Choices() and return null for a negative or
            // too-large index.
            case "getDisplayItem": return _js.Fn("getDisplayItem", (t, a) => { if (Field is null) return JsValue.Null; var ch = Field.Choices(); int i = XfaJs.Int(a, 0); return i >= 0 && i < ch.Display.Count ? JsString.Create(ch.Display[i]) : JsValue.Null; });
            // Same bounds check as getDisplayItem, but against the save list.
            case "getSaveItem": return _js.Fn("getSaveItem", (t, a) => { if (Field is null) return JsValue.Null; var ch = Field.Choices(); int i = XfaJs.Int(a, 0); return i >= 0 && i < ch.Save.Count ? JsString.Create(ch.Save[i]) : JsValue.Null; });
            // Maps a display text to the save value at the same position. Null is returned when
            // the text is not found or the save list is shorter than that position.
            case "boundItem": return _js.Fn("boundItem", (t, a) => {
                if (Field is null) return JsValue.Null;
                var ch = Field.Choices();
                int idx = ch.Display.IndexOf(XfaJs.Arg(a, 0) ?? "");
                return idx >= 0 && idx < ch.Save.Count ? JsString.Create(ch.Save[idx]) : JsValue.Null;
            });
        }
        // A numeric name picks the nth same-name sibling. With two siblings, "1" is the second one
        // and "2" gives undefined.
        if (IsIndex(p, out var di)) {
            var sib = XfaSom.SameNameSiblings(Node);
            return di < sib.Count ? _js.Wrap(sib[di]) : JsValue.Undefined;
        }
        // "_name" returns an instance manager with this subform as the parent and the named
        // child's template as the template.
        if (p.StartsWith('_') && p.Length > 1 && ChildInstanceTemplate(p[1..]) is { } t && Node is XfaSubform subform)
            return new InstanceManagerObject(Engine, _js, subform, t);
        // WrapAny receives this node as context, because a match can be a subform variable rather
        // than a child node.
        if (Child(p) is { } child) return _js.WrapAny(child, Node);
        return base.Get(property, receiver);
    }

    /// <summary>
    /// Converts the value to text once before the switch; only selectedIndex looks at the original
    /// value. The names relevant, colSpan, name and id are accepted and dropped, and returning true
    /// reports the write as done to the engine.
    /// </summary>
    public override bool Set(JsValue property, JsValue value, JsValue receiver) {
        if (property.IsSymbol()) return base.Set(property, value, receiver);
        var p = property.ToString();
        var txt = XfaJs.ToText(value);
        switch (p) {
            case "rawValue":
            // rawValue and formattedValue are stored the same way.
            case "formattedValue": SetRawValue(txt); return true;
            case "presence":
                // The session is marked dirty only when the parsed presence actually differs.
                var pr = XfaNode.ParsePresenceValue(txt);
                if (pr != Node.Presence) { Node.Presence = pr; S.MarkDirty(); }
                return true;
            case "access":
                // A null value is stored as "open".
                if (Node.Access != (txt ?? "open")) { Node.Access = txt ?? "open"; S.MarkDirty(); }
                return true;
            // --- field validation ---
            case "mandatory": (Node.Validate ??= new()).NullTest = txt ?? "disabled"; return true;
            // Validation settings are created on demand when the first one is written. These
            // writes, like toolTip, do not mark the session dirty.
            case "validationMessage": (Node.Validate ??= new()).ScriptMessage = txt; return true;
            case "formatMessage": (Node.Validate ??= new()).FormatMessage = txt; return true;
            case "nullTestMessage": (Node.Validate ??= new()).NullMessage = txt; return true;
            case "toolTip": Node.ToolTip = txt; return true;
            // The colour shortcuts go through helpers that create the border or font as needed.
            case "fillColor": SetFill(txt); return true;
            case "borderColor": SetBorderColor(txt); return true;
            case "fontColor": SetFontColor(txt); return true;
            // Values are converted to points by XfaMeasure.ToPtOrNull, and every write marks the
            // session dirty, even when the value is unchanged.
            case "x": Node.X = XfaMeasure.ToPtOrNull(txt); S.MarkDirty(); return true;
            case "y": Node.Y = XfaMeasure.ToPtOrNull(txt); S.MarkDirty(); return true;
            case "w": Node.W = XfaMeasure.ToPtOrNull(txt); S.MarkDirty(); return true;
            case "h": Node.H = XfaMeasure.ToPtOrNull(txt); S.MarkDirty(); return true;
            case "minH": Node.MinH = XfaMeasure.ToPtOrNull(txt); S.MarkDirty(); return true;
            case "maxH": Node.MaxH = XfaMeasure.ToPtOrNull(txt); S.MarkDirty(); return true;
            case "selectedIndex":
                // Only a number is used as an index. A valid index stores that save value;
                // anything else clears the value to null. With save ["A","B"], 1 stores "B", while
                // 5 or the string "1" clear it.
                if (Field is not null) { var ch = Field.Choices().Save; int ix = value.IsNumber() ? (int)value.AsNumber() : -1; SetRawValue(ix >= 0 && ix < ch.Count ? ch[ix] : null); }
                return true;
            // settable and ignored
            case "relevant": case "colSpan": case "name": case "id": return true;
        }
        // Assigning to a child's name sets that child's rawValue, so sub.field = "x" behaves like
        // sub.field.rawValue = "x". A subform variable does not match and falls to the base
        // object.
        if (Child(p) is XfaNode cn) { _js.Wrap(cn).Set("rawValue", value, receiver); return true; }
        return base.Set(property, value, receiver);
    }

    // --- Values ---

    JsValue RawValue() => Node switch {
        XfaField f => XfaJs.Str(f.RawValue),
        XfaExclGroup g => XfaJs.Str(g.RawValue),
        XfaDraw d => XfaJs.Str(d.Value?.Text?.PlainText),
        _ => JsValue.Null,
    };

    /// <summary>
    /// Fields treat "" as null, exclusion groups treat only null as null, draws check for missing
    /// or empty text, and every other node kind is always null.
    /// </summary>
    JsValue IsNull() => Node switch {
        XfaField f => string.IsNullOrEmpty(f.RawValue),
        XfaExclGroup g => g.RawValue is null,
        XfaDraw d => d.Value?.Text is null || d.Value.Text.IsEmpty,
        _ => true,
    };

    /// <summary>
    /// How the change is reported depends on the node kind. Fields call ValueChanged and exclusion
    /// groups call MarkDirty, each only on a real change. Draws always replace their text and mark
    /// dirty. Any other kind is ignored.
    /// </summary>
    void SetRawValue(string? text) {
        switch (Node) {
            // A check button stores only its on or off value. Text that matches neither is mapped:
            // "0", "" and "false" become the off value and anything else the on value. Null passes
            // through unchanged.
            case XfaField f:
                // Map on/off values for a checkBox
                if (f.Ui.Kind == XfaUiKind.CheckButton && text is not null && text != f.OnValue && text != f.OffValue)
                    text = text is "0" or "" or "false" ? f.OffValue : f.OnValue;
                // The comparison comes first so that ValueChanged runs only when the stored value
                // really changes.
                if (f.RawValue != text) { f.RawValue = text; S.ValueChanged(f); }
                break;
            case XfaExclGroup g:
                if (g.RawValue != text) { g.RawValue = text; S.MarkDirty(); }
                break;
            case XfaDraw d:
                // A draw without a value is given a text value before the plain text is stored.
                d.Value ??= new XfaValue { Kind = "text" };
                d.Value.Text = XfaText.FromPlain(text);
                S.MarkDirty();
                break;
        }
    }

    /// <summary>
    /// Items[0] holds display texts and Items[1], flagged Save, holds save values.
    /// addItem("Red","R") on an empty field gives ["Red"] and ["R"]. A call without a save value
    /// adds only to the display list.
    /// </summary>
    void AddItem(string display, string? save) {
        if (Field is null) return;
        // The display list is created on the first call.
        if (Field.Items.Count == 0) Field.Items.Add(new XfaItems());
        Field.Items[0].Values.Add(display);
        if (save is not null) {
            // The save list is created only when the first save value arrives.
            if (Field.Items.Count < 2) Field.Items.Add(new XfaItems { Save = true });
            Field.Items[1].Values.Add(save);
        }
        S.MarkDirty();
    }

    /// <summary>
    /// Turns 0–1 RGB components into 0–255 integers. [1, 0.5, 0] becomes "255,128,0", because
    /// Math.Round rounds 127.5 to the even 128. Null becomes "".
    /// </summary>
    static string ColorString(double[]? c) =>
        c is null ? "" : $"{(int)Math.Round(c[0]*255)},{(int)Math.Round(c[1]*255)},{(int)Math.Round(c[2]*255)}";

    /// <summary>
    /// XfaMeasure.F formats the number, and "pt" is appended.
    /// </summary>
    static JsValue Measure(double? pt) => pt is double v ? JsString.Create(XfaMeasure.F(v) + "pt") : JsString.Create("");

    /// <summary>
    /// A field's ui border wins when set. Otherwise the node's own border is used, for fields as
    /// well.
    /// </summary>
    XfaBorder? BorderOf() => Field is { Ui: { Border: var fb } } && fb is not null ? fb : Node.Border;
    /// <summary>
    /// The fill lives inside the border, so a node without a border has no fill.
    /// </summary>
    XfaFill? FillOf() => BorderOf()?.Fill;

    /// <summary>
    /// Returns the existing border unchanged, in which case the flag has no effect. Otherwise it
    /// creates one with all four edges visible or all hidden. Fields keep this border on their ui;
    /// every other node keeps it on the node.
    /// </summary>
    XfaBorder EnsureBorder(bool visibleEdges) {
        if (Field is { } f) {
            f.Ui.Border ??= new XfaBorder {
                Edges = { [0] = new() { Presence = visibleEdges ? XfaPresence.Visible : XfaPresence.Hidden }, [1]=new() { Presence = visibleEdges?XfaPresence.Visible:XfaPresence.Hidden }, [2]=new() { Presence = visibleEdges?XfaPresence.Visible:XfaPresence.Hidden }, [3]=new() { Presence = visibleEdges?XfaPresence.Visible:XfaPresence.Hidden } }
            };
            return f.Ui.Border;
        }
        Node.Border ??= new XfaBorder {
            Edges = { [0] = new() { Presence = visibleEdges ? XfaPresence.Visible : XfaPresence.Hidden }, [1]=new() { Presence = visibleEdges?XfaPresence.Visible:XfaPresence.Hidden }, [2]=new() { Presence = visibleEdges?XfaPresence.Visible:XfaPresence.Hidden }, [3]=new() { Presence = visibleEdges?XfaPresence.Visible:XfaPresence.Hidden } }
        };
        return Node.Border;
    }

    /// <summary>
    /// Puts back a copy of the template's border, or null for a field whose template has none. A
    /// node without a template gets a copy of its own current border.
    /// </summary>
    void RemoveBorder() {
        if (Field is { } f) { f.Ui.Border = (f.TemplateSource as XfaField)?.Ui.Border?.Clone(); return; }
        Node.Border = (Node.TemplateSource ?? Node).Border?.Clone();
    }

    /// <summary>
    /// A colour that XfaMeasure.Color turns into null clears the fill. The border itself is made
    /// visible, but a newly created border has hidden edges.
    /// </summary>
    void SetFill(string? color) {
        var c = XfaMeasure.Color(color);
        var b = EnsureBorder(false);
        b.Fill = c is null ? null : new XfaFill { Color = c };
        b.Presence = XfaPresence.Visible;
        S.MarkDirty();
    }

    /// <summary>
    /// Creates the border with visible edges when needed. The colour goes on every edge, and each
    /// edge is made visible even on an existing border.
    /// </summary>
    void SetBorderColor(string? color) {
        var c = XfaMeasure.Color(color);
        var b = EnsureBorder(true);
        foreach (var e in b.Edges) { e.Color = c; e.Presence = XfaPresence.Visible; }
        b.Presence = XfaPresence.Visible;
        S.MarkDirty();
    }

    /// <summary>
    /// Node.Font is never edited in place. A new XfaFont is layered over it with Over, given the
    /// colour, and then replaces it.
    /// </summary>
    void SetFontColor(string? color) {
        var c = XfaMeasure.Color(color);
        var f = new XfaFont().Over(Node.Font);
        f.Color = c;
        Node.Font = f;
        S.MarkDirty();
    }

    /// <summary>
    /// Exposes one colour as a value property. The setter parses the text, hands the result to set,
    /// and then marks the session dirty for the caller.
    /// </summary>
    JsValue ColorObject(Func<double[]?> get, Action<double[]?> set) =>
        new PropObject(Engine, new() { ["value"] = () => JsString.Create(ColorString(get())) }, new() { ["value"] = v => { set(XfaMeasure.Color(XfaJs.ToText(v))); S.MarkDirty(); } });

    /// <summary>
    /// Without a remove callback, nodes.remove falls back to RemoveBorder.
    /// </summary>
    JsValue BorderObject(Func<XfaBorder?> get, Func<XfaBorder> ensure) => BorderObject(get, ensure, null);

    /// <summary>
    /// parent.nodes.remove and append stand in for removing and adding the border element. The fill
    /// colour setter creates the border through ensure and clears the fill on null. The aggregate
    /// edge reads edge 0 but writes colour, presence and thickness to every edge, with 0.5 as
    /// ToPt's default thickness. The top-level presence setter creates the border first.
    /// </summary>
    JsValue BorderObject(Func<XfaBorder?> get, Func<XfaBorder> ensure, Action? remove) => new PropObject(Engine, new() {
        ["className"] = () => JsString.Create("border"),
        ["parent"] = () => new PropObject(Engine, new() {
            ["nodes"] = () => new PropObject(Engine, new() {
                ["remove"] = () => _js.Fn("remove", (t, a) => { if (remove is not null) remove(); else RemoveBorder(); S.MarkDirty(); return JsValue.Undefined; }),
                ["append"] = () => _js.Fn("append", (t, a) => { ensure(); S.MarkDirty(); return JsValue.Undefined; }),
                ["length"] = () => 1,
            }),
            ["className"] = () => JsString.Create(Node.ClassName) // Script patterns check parentNode.className
        }),
        ["presence"] = () => JsString.Create(get()?.Presence is XfaPresence.Invisible ? "invisible" : get()?.Presence is XfaPresence.Hidden ? "hidden" : "visible"),
        ["getElement"] = () => _js.Fn("getElement", (t, a) => {
            // The edge index is clamped to 0–3, so ("edge", 7) gives edge 3.
            var elem = XfaJs.Arg(a, 0) ?? "edge"; int i = Math.Clamp(XfaJs.Int(a, 1), 0, 3);
            // Any element name other than "edge" gives the constant corner object.
            return elem == "edge" ? EdgeObject(get, ensure, i) : CornerObject();
        }),
        ["fill"] = () => new PropObject(Engine, new() {
            ["color"] = () => ColorObject(() => get()?.Fill?.Color, c => { var b = ensure(); b.Fill = c is null ? null : new XfaFill { Color = c }; }),
            ["presence"] = () => JsString.Create(get()?.Fill?.Presence == XfaPresence.Hidden ? "hidden" : "visible"),
            ["oneOfChild"] = () => new PropObject(Engine, new() { ["className"] = () => JsString.Create("solid") }),
            ["nodes"] = () => new PropObject(Engine, new() { ["remove"] = () => _js.Fn("remove", (t, a) => JsValue.Undefined), ["append"] = () => _js.Fn("append", (t, a) => JsValue.Undefined), ["length"] = () => 1 }),
        }, new() { ["presence"] = v => { var b = ensure(); (b.Fill ??= new()).Presence = XfaNode.ParsePresenceValue(XfaJs.ToText(v)); S.MarkDirty(); } }),
        ["edge"] = () => new PropObject(Engine, new() {
            ["color"] = () => ColorObject(() => get()?.Edges[0]?.Color, c => { foreach (var e in ensure().Edges) { e.Color = c; e.Presence = XfaPresence.Visible; } }),
            ["presence"] = () => JsString.Create(get()?.Edges[0]?.Presence == XfaPresence.Hidden ? "hidden" : "visible"),
            ["thickness"] = () => Measure(get()?.Edges[0]?.Thickness),
        }, new() {
            ["presence"] = v => { foreach (var e in ensure().Edges) e.Presence = XfaNode.ParsePresenceValue(XfaJs.ToText(v)); S.MarkDirty(); },
            ["thickness"] = v => { foreach (var e in ensure().Edges) e.Thickness = XfaMeasure.ToPt(XfaJs.ToText(v), 0.5); S.MarkDirty(); },
        }),
    }, new() { ["presence"] = v => { ensure().Presence = XfaNode.ParsePresenceValue(XfaJs.ToText(v)); S.MarkDirty(); } });

    /// <summary>
    /// Reads and writes edge i only. An unset thickness reads as "0.5pt". Unlike the aggregate
    /// edge, setting a colour here leaves the presence unchanged.
    /// </summary>
    JsValue EdgeObject(Func<XfaBorder?> get, Func<XfaBorder> ensure, int i) => new PropObject(Engine, new() {
        ["presence"] = () => JsString.Create(get()?.Edges[i]?.Presence is XfaPresence.Invisible ? "invisible" : get()?.Edges[i]?.Presence is XfaPresence.Hidden ? "hidden" : "visible"),
        ["thickness"] = () => Measure(get()?.Edges[i]?.Thickness ?? 0.5),
        ["stroke"] = () => JsString.Create(get()?.Edges[i]?.Stroke ?? "solid"),
        ["color"] = () => ColorObject(() => get()?.Edges[i]?.Color, c => ensure().Edges[i].Color = c),
        ["className"] = () => JsString.Create("edge"),
    }, new() {
        ["presence"] = v => { ensure().Edges[i].Presence = XfaNode.ParsePresenceValue(XfaJs.ToText(v)); S.MarkDirty(); },
        ["thickness"] = v => { ensure().Edges[i].Thickness = XfaMeasure.ToPt(XfaJs.ToText(v), 0.5); S.MarkDirty(); },
        ["stroke"] = v => { ensure().Edges[i].Stroke = XfaJs.ToText(v) ?? "solid"; S.MarkDirty(); },
    });

    /// <summary>
    /// Fixed corner values. Every setter accepts and ignores writes, so scripts can assign them
    /// without error.
    /// </summary>
    JsValue CornerObject() => new PropObject(Engine, new() {
        ["presence"] = () => JsString.Create("visible"), ["color"] = () => new PropObject(Engine, new() { ["value"] = () => JsString.Create("0,0,0") }, new() { ["value"] = v => { } }),
        ["thickness"] = () => JsString.Create("0.5pt"), ["stroke"] = () => JsString.Create("solid"), ["join"] = () => JsString.Create("square"), ["inverted"] = () => JsString.Create("0"), ["radius"] = () => JsString.Create("0mm"),
    }, new() { ["presence"] = _ => { }, ["thickness"] = _ => { }, ["stroke"] = _ => { }, ["join"] = _ => { }, ["inverted"] = _ => { }, ["radius"] = _ => { } });

    /// <summary>
    /// Reads come from Node.EffectiveFont, and writes rebuild Node.Font by layering over it, as
    /// SetFontColor does. A weight write sets bold only for exactly "bold"; any other text clears
    /// it.
    /// </summary>
    JsValue FontObject() => new PropObject(Engine, new() {
        ["fill"] = () => new PropObject(Engine, new() {
            ["color"] = () => ColorObject(() => Node.EffectiveFont().Color, c => { var f = new XfaFont().Over(Node.Font); f.Color = c; Node.Font = f; }),
        }),
        ["typeface"] = () => JsString.Create(Node.EffectiveFont().TypefaceOrDefault),
        ["size"] = () => JsString.Create(XfaMeasure.F(Node.EffectiveFont().SizeOrDefault) + "pt"),
        ["weight"] = () => JsString.Create(Node.EffectiveFont().Bold == true ? "bold" : "normal"),
    }, new() {
        ["typeface"] = v => { var f = new XfaFont().Over(Node.Font); f.Typeface = XfaJs.ToText(v); Node.Font = f; S.MarkDirty(); },
        ["size"] = v => { var f = new XfaFont().Over(Node.Font); f.Size = XfaMeasure.ToPtOrNull(XfaJs.ToText(v)); Node.Font = f; S.MarkDirty(); },
        ["weight"] = v => { var f = new XfaFont().Over(Node.Font); f.Bold = XfaJs.ToText(v) == "bold"; Node.Font = f; S.MarkDirty(); },
    });

    /// <summary>
    /// Wraps a getter and setter pair as an object with a value property. The getter is also passed
    /// to PropObject as its extra argument.
    /// </summary>
    JsValue TextValueObject(Func<string?> get, Action<string?> set) => new PropObject(Engine, new() {
        ["value"] = () => XfaJs.Str(get()),
    }, new() { ["value"] = v => set(XfaJs.ToText(v)) }, get);

    /// <summary>
    /// Non-fields read an empty caption and ignore text writes. A text write creates the caption
    /// when it is missing, but presence, placement and reserve writes do nothing without one.
    /// </summary>
    JsValue CaptionObject() {
        // Captured once, so the presence, placement and reserve reads show the caption as it was
        // when this object was built.
        var cap = Field?.Caption;
        // Re-reads Field.Caption on every call, so caption text stays live.
        Func<string?> get = () => Field?.Caption?.Text?.PlainText ?? "";
        Action<string?> set = s => { if (Field is not null) { (Field.Caption ??= new()).Text = XfaText.FromPlain(s); S.MarkDirty(); } };
        // text, exData, oneOfChild, resolveNode and nodes all return this same object.
        var textObj = TextValueObject(get, set);
        return new PropObject(Engine, new() {
            ["value"] = () => new PropObject(Engine, new() {
                ["text"] = () => textObj, ["exData"] = () => textObj, ["oneOfChild"] = () => textObj,
                ["value"] = () => XfaJs.Str(get()),
                ["resolveNode"] = () => _js.Fn("resolveNode", (t, a) => textObj),
                ["nodes"] = () => _js.List(textObj),
            }, new() { ["value"] = v => set(XfaJs.ToText(v)) }),
            ["presence"] = () => JsString.Create(cap?.Presence == XfaPresence.Hidden ? "hidden" : "visible"),
            ["placement"] = () => JsString.Create(cap?.Placement ?? "left"),
            ["reserve"] = () => Measure(cap?.Reserve),
            ["font"] = () => FontObject(),
        }, new() {
            ["presence"] = v => { var c = Field?.Caption; if (c is not null) { c.Presence = XfaNode.ParsePresenceValue(XfaJs.ToText(v)); S.MarkDirty(); } },
            ["placement"] = v => { var c = Field?.Caption; if (c is not null) { c.Placement = XfaJs.ToText(v) ?? "left"; S.MarkDirty(); } },
            ["reserve"] = v => { var c = Field?.Caption; if (c is not null) { c.Reserve = XfaMeasure.ToPtOrNull(XfaJs.ToText(v)); S.MarkDirty(); } },
        });
    }

    /// <summary>
    /// Every typed child (text, date, integer, decimal and so on) returns one shared object backed
    /// by the raw value. For a numeric field, value.integer.value and value.text.value give the
    /// same string.
    /// </summary>
    JsValue ValueObject() {
        var textObj = TextValueObject(() => XfaJs.ToText(RawValue()), SetRawValue);
        // Only oneOfChild.className reports this kind, which defaults to "text".
        var kind = Node is XfaField f ? f.Value?.Kind ?? "text" : Node is XfaDraw d ? d.Value?.Kind ?? "text" : "text";
        return new PropObject(Engine, new() {
            ["text"] = () => textObj, ["exData"] = () => textObj, ["date"] = () => textObj, ["integer"] = () => textObj, ["decimal"] = () => textObj,
            ["float"] = () => textObj, ["time"] = () => textObj, ["dateTime"] = () => textObj, ["boolean"] = () => textObj,
            ["oneOfChild"] = () => new PropObject(Engine, new() { ["className"] = () => JsString.Create(kind), ["value"] = () => RawValue() }, new() { ["value"] = v => SetRawValue(XfaJs.ToText(v)) }),
            ["value"] = () => RawValue(),
            ["resolveNode"] = () => _js.Fn("resolveNode", (t, a) => textObj),
            ["nodes"] = () => _js.List(textObj),
        }, new() { ["value"] = v => SetRawValue(XfaJs.ToText(v)) }, () => XfaJs.ToText(RawValue()));
    }

    /// <summary>
    /// Draws report "textEdit", and nodes that are neither fields nor draws report "".
    /// </summary>
    JsValue UiObject() {
        // Ui kinds not named here map to "defaultUi".
        var kind = Node switch {
            XfaField f => f.Ui.Kind switch {
                XfaUiKind.TextEdit => "textEdit", XfaUiKind.NumericEdit => "numericEdit", XfaUiKind.DateTimeEdit => "dateTimeEdit",
                XfaUiKind.CheckButton => "checkButton", XfaUiKind.ChoiceList => "choiceList", XfaUiKind.Button => "button",
                XfaUiKind.ImageEdit => "imageEdit", XfaUiKind.Signature => "signature", XfaUiKind.Barcode => "barcode",
                XfaUiKind.PasswordEdit => "passwordEdit", _ => "defaultUi" },
            XfaDraw => "textEdit", _ => "",
        };
        // Builds a new widget object on each access. Every widget name gives the same shape, and
        // only className reveals the field's real ui kind. A multiLine write accepts "1" or "true"
        // and marks dirty only on a change.
        JsValue Widget() => new PropObject(Engine, new() {
            ["className"] = () => JsString.Create(kind),
            ["border"] = () => BorderObject(() => Field?.Ui.Border, () => EnsureBorder(false)),
            ["multiLine"] = () => (Field?.Ui.MultiLine ?? false) ? 1 : 0,
            ["shape"] = () => JsString.Create(Field?.Ui.CheckShape ?? "square"),
            ["mark"] = () => JsString.Create(Field?.Ui.CheckMark ?? "default"),
            ["open"] = () => JsString.Create(Field?.Ui.ChoiceOpen ?? "userControl"),
            ["vScrollPolicy"] = () => JsString.Create("auto"), ["hScrollPolicy"] = () => JsString.Create("auto"),
        }, new() {
            ["multiLine"] = v => { if (Field is not null) { var b = XfaJs.ToText(v) is "1" or "true"; if (Field.Ui.MultiLine != b) { Field.Ui.MultiLine = b; S.MarkDirty(); } } },
            ["vScrollPolicy"] = _ => { }, ["hScrollPolicy"] = _ => { },
            ["open"] = v => { if (Field is not null) { Field.Ui.ChoiceOpen = XfaJs.ToText(v) ?? "userControl"; S.MarkDirty(); } },
        });
        // A script can ask for any widget child, such as ui.choiceList on a text field, and still
        // get an object.
        return new PropObject(Engine, new() {
            ["oneOfChild"] = Widget, ["className"] = () => JsString.Create("ui"),
            ["textEdit"] = Widget, ["checkButton"] = Widget, ["choiceList"] = Widget, ["numericEdit"] = Widget,
            ["dateTimeEdit"] = Widget, ["button"] = Widget, ["imageEdit"] = Widget, ["signature"] = Widget, ["barcode"] = Widget,
            ["resolveNode"] = () => _js.Fn("resolveNode", (t, a) => Widget()),
            ["nodes"] = () => _js.List(Widget()),
        });
    }

    /// <summary>
    /// scriptTest and formatTest are constant. Writes to nullTest and to the message texts create
    /// validate settings as needed but do not mark the session dirty.
    /// </summary>
    JsValue ValidateObject() => new PropObject(Engine, new() {
        ["nullTest"] = () => JsString.Create(Node.Validate?.NullTest ?? "disabled"),
        ["scriptTest"] = () => JsString.Create("error"),
        ["formatTest"] = () => JsString.Create("warning"),
        ["message"] = () => new PropObject(Engine, new() {
            ["text"] = () => TextValueObject(() => Node.Validate?.ScriptMessage, s => (Node.Validate ??= new()).ScriptMessage = s),
            ["nullTest"] = () => TextValueObject(() => Node.Validate?.NullMessage, s => (Node.Validate ??= new()).NullMessage = s),
        }),
    }, new() { ["nullTest"] = v => (Node.Validate ??= new()).NullTest = XfaJs.ToText(v) ?? "disabled" });

    /// <summary>
    /// Returns null for non-fields. Otherwise it exposes the display texts from Field.Choices(),
    /// with presence always "visible".
    /// </summary>
    JsValue ItemsObject() {
        if (Field is not { } f) return JsValue.Null;
        var ch = f.Choices();
        // The display list is obtained once, when the object is built; length and nodes both read
        // that same list.
        var display = ch.Display;
        return new PropObject(Engine, new() {
            ["length"] = () => display.Count,
            ["nodes"] = () => _js.List(display.Select(d => (JsValue)new PropObject(Engine, new() { ["value"] = () => JsString.Create(d) }))),
            ["presence"] = () => JsString.Create("visible"),
        });
    }
}
