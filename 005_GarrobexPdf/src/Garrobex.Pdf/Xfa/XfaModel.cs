using System.Xml.Linq;

namespace Garrobex.Pdf.Xfa;

/// <summary>
/// Parsed XFA template object model: the slice needed to lay out static
/// forms (subforms, areas, exclGroups, fields, draws) with their
/// fonts/paragraphs, borders and captions.
/// </summary>
internal abstract class XfaNode
{
    public string? Name, Id;
    public double? X, Y, W, H;            // points; null = unconstrained
    public double? MinW, MinH, MaxW, MaxH;
    public XfaPresence Presence;
    public XfaAnchor Anchor;
    public XfaMargin Margin = XfaMargin.Zero;
    public XfaBorder? Border;
    public XfaFont? Font;
    public XfaPara? Para;
    public string Access = "open";
    public int ColSpan = 1;
    public List<XfaEvent> Events { get; private set; } = [];
    public bool BreakBefore, BreakAfter;
    public XfaNode? Parent;
    public XElement? Element;
    public XfaValidateInfo? Validate;
    public string? ToolTip;

    // repeatable subforms: Clone() copies remember their source
    public int InstanceIndex;                 // which occurrence of its source
    public XfaNode? TemplateSource;           // the node this one copies

    /// <summary>
    /// Invisible is deliberately not counted as hidden here.
    /// </summary>
    public bool IsHidden => Presence is XfaPresence.Hidden or XfaPresence.Inactive;
    public string PresenceString => Presence switch
    {
        XfaPresence.Hidden => "hidden",
        XfaPresence.Invisible => "invisible",
        XfaPresence.Inactive => "inactive",
        _ => "visible",
    };

    /// <summary>
    /// Null or unrecognised strings map to Visible.
    /// </summary>
    public static XfaPresence ParsePresenceValue(string? s) => s switch
    {
        "hidden" => XfaPresence.Hidden,
        "invisible" => XfaPresence.Invisible,
        "inactive" => XfaPresence.Inactive,
        _ => XfaPresence.Visible,
    };

    public string ClassName => this switch
    {
        XfaSubform { IsArea: true } => "area",
        XfaSubform => "subform",
        XfaField => "field",
        XfaDraw => "draw",
        XfaExclGroup => "exclGroup",
        _ => "node",
    };

    public virtual IReadOnlyList<XfaNode> ChildNodes => Array.Empty<XfaNode>();

    public XfaNode CloneNode()
    {
        // MemberwiseClone shares Font, Para, Margin and Element with the source. Only Border and
        // Validate are deep-copied below.
        var c = (XfaNode)MemberwiseClone();
        c.Parent = null;
        // The Events list instance is shared, so adding an event to one copy adds it to all of
        // them.
        c.Events = Events;
        c.Border = Border?.Clone();
        c.Validate = Validate?.Clone();
        // A copy of a copy still points at the first template node, so TemplateSource never forms
        // a chain.
        c.TemplateSource = TemplateSource ?? this;
        c.CloneOwn(this);
        return c;
    }

    protected abstract void CloneOwn(XfaNode source);

    /// <summary>Effective font: ancestor-or-self fonts filled in over each other.</summary>
    public XfaFont EffectiveFont()
    {
        var f = new XfaFont();
        // The walk starts at this node and moves up, and values already filled in win. The nearest
        // ancestor therefore decides each property: a field with size 8 under a subform with size
        // 12 gets 8.
        for (var n = this; n is not null; n = n.Parent)
            if (n.Font is not null) f = f.Over(n.Font);
        return f;
    }

    public XfaPara EffectivePara()
    {
        var p = new XfaPara();
        for (var n = this; n is not null; n = n.Parent)
            if (n.Para is not null) p = p.Over(n.Para);
        return p;
    }

    /// <summary>Named ancestor chain for diagnostics: "Letter.Header.Title".</summary>
    public string Path
    {
        get
        {
            var parts = new List<string>();
            for (var n = this; n is not null; n = n.Parent)
                if (!string.IsNullOrEmpty(n.Name)) parts.Add(n.Name);
            parts.Reverse();
            return string.Join(".", parts);
        }
    }
}

internal sealed class XfaDraw : XfaNode
{
    public XfaUi Ui = new();
    public XfaValue? Value;
    protected override void CloneOwn(XfaNode source) { Ui = Ui.Clone(); Value = Value?.Clone(); }
}

internal sealed class XfaField : XfaNode
{
    public XfaUi Ui = new();
    public XfaValue? Value;
    public XfaCaption? Caption;
    public List<XfaItems> Items { get; private set; } = [];
    public XfaExclGroup? Group;

    /// <summary>Current field value, or null when unset.</summary>
    public string? RawValue;
    public bool IsReadOnly => Access is "readOnly" or "protected" or "nonInteractive";
    public bool Mandatory => Validate?.NullTest == "error";

    public (List<string> Display, List<string> Save) Choices()
    {
        // Display values come from the first non-save list, or else from the first list. Save
        // values default to the display list when no save list exists.
        var src = Items.FirstOrDefault(i => !i.Save)?.Values
                  ?? Items.FirstOrDefault()?.Values ?? [];
        var saves = Items.FirstOrDefault(i => i.Save)?.Values ?? src;
        return (src, saves);
    }

    /// <summary>
    /// The on value is the first item of the first list, and "1" when there is none. OffValue below
    /// uses the second item, or "0".
    /// </summary>
    public string OnValue => Items.FirstOrDefault()?.Values.FirstOrDefault() is { Length: > 0 } s ? s : "1";

    /// <summary>A checkButton is checked when it holds its own on value.</summary>
    public bool IsChecked => Ui.Kind == XfaUiKind.CheckButton
        && RawValue is { Length: > 0 } && RawValue == OnValue;
    public string OffValue => Items.FirstOrDefault() is { } i
        ? (i.Values.Skip(1).FirstOrDefault() is { Length: > 0 } s ? s : "0")
        : "0";
    protected override void CloneOwn(XfaNode source)
    {
        Ui = Ui.Clone();
        Value = Value?.Clone();
        Caption = Caption?.Clone();
        Items = Items.Select(i => { var c = new XfaItems { Save = i.Save }; c.Values.AddRange(i.Values); return c; }).ToList();
    }
}

internal sealed class XfaExclGroup : XfaNode
{
    public XfaLayoutKind Layout;
    public List<XfaNode> Children { get; private set; } = [];
    public override IReadOnlyList<XfaNode> ChildNodes => Children;

    /// <summary>Value = the checked button's own on value, or null when none is checked.</summary>
    public string? RawValue
    {
        // If more than one button is checked, the first in child order wins.
        get => Children.OfType<XfaField>().FirstOrDefault(f => f.IsChecked)?.OnValue;
        // Setting null, or a value no button owns, sets every button to its off value.
        set
        {
            foreach (var f in Children.OfType<XfaField>())
                f.RawValue = value != null && f.OnValue == value ? f.OnValue : f.OffValue;
        }
    }
    protected override void CloneOwn(XfaNode source)
        => Children = Children.Select(c => { var n = c.CloneNode(); n.Parent = this; if (n is XfaField f) f.Group = this; return n; }).ToList();
}

internal sealed class XfaSubform : XfaNode
{
    public XfaLayoutKind Layout;
    public List<XfaNode> Children { get; private set; } = [];
    public double[]? ColumnWidths;     // points
    public XfaPageSet? PageSet;
    public bool IsArea;
    public override IReadOnlyList<XfaNode> ChildNodes => Children;

    /// <summary>Occurrence counts of repeatable subforms.</summary>
    public int OccurMin = 1, OccurMax = 1, OccurInitial = 1;
    public bool IsRepeatable => OccurMax != 1 || OccurMin != 1 || OccurInitial != 1;

    /// <summary>Named form variables readable by its fields.</summary>
    public List<XfaVariable> Variables { get; private set; } = [];

    protected override void CloneOwn(XfaNode source)
    {
        // Variables are shared, not copied, across every occurrence.
        Variables = ((XfaSubform)source).Variables;   // immutable after parse
        Children = [];
        // Clone the template's resting occurrence set — per-child occur, defaulting
        // to exactly one copy.
        foreach (var child in ((XfaSubform)source).Children)
        {
            // Later occurrences are skipped because their source's first occurrence is expanded to
            // the full count below.
            if (child.InstanceIndex > 0) continue;   // later occurrences of a repeat already covered by its first
            // The count is the larger of OccurMin and OccurInitial, with at least one. Example:
            // min 2 and initial 1 give 2 copies.
            var ci = child is XfaSubform { IsRepeatable: true } cs ? Math.Max(cs.OccurMin, Math.Max(1, cs.OccurInitial)) : 1;
            // Both min and initial set to 0 means the subform starts with no copies.
            if (child is XfaSubform { OccurMin: 0, OccurInitial: 0 }) ci = 0;
            for (var i = 0; i < ci; i++)
            {
                var c = child.CloneNode();
                c.Parent = this;
                c.InstanceIndex = i;
                Children.Add(c);
            }
        }
    }

    /// <summary>
    /// Adds one more occurrence copied from the template child, placed
    /// right after the existing repeats (or at position atIndex among them).
    /// </summary>
    public XfaSubform AddInstanceOf(XfaSubform templateChild, int? atIndex = null)
    {
        // The template child itself counts as an existing occurrence, alongside its clones.
        var existing = Children.OfType<XfaSubform>().Where(s => s.TemplateSource == templateChild || s == templateChild).ToList();
        var clone = (XfaSubform)templateChild.CloneNode();
        clone.Parent = this;
        var at = existing.Count == 0 ? Children.Count : Children.IndexOf(existing[^1]) + 1;
        // An atIndex outside the existing range is ignored, and the copy is appended after the
        // last occurrence.
        if (atIndex is int i && i >= 0 && i < existing.Count) at = Children.IndexOf(existing[i]);
        Children.Insert(at, clone);
        // InstanceIndex must stay 0..n-1 in list order after an insert.
        Renumber(templateChild);
        return clone;
    }

    public void RemoveInstance(XfaSubform instance)
    {
        Children.Remove(instance);
        // An instance whose TemplateSource is null, meaning the template node itself, is removed
        // without renumbering its siblings.
        if (instance.TemplateSource is XfaSubform tpl) Renumber(tpl);
    }

    private void Renumber(XfaSubform templateChild)
    {
        var i = 0;
        foreach (var s in Children.OfType<XfaSubform>().Where(s => s.TemplateSource == templateChild || s == templateChild))
            s.InstanceIndex = i++;
    }
}

/// <summary>One content region (rect points) inside a page area.</summary>
internal sealed class XfaContentArea
{
    public string? Name;
    public double X, Y, W, H;
}

/// <summary>A page template (PDF page size) with its contentAreas and decoration draws.</summary>
internal sealed class XfaPageArea
{
    public string? Name, Id;
    public List<XfaContentArea> ContentAreas { get; } = [];
    public List<XfaNode> Decorations { get; } = [];

    /// <summary>Page area occurrence count range.</summary>
    public int OccurMin = 1, OccurMax = 1;
    /// <summary>
    /// The default is 612 by 792 points, which is 8.5 by 11 inches at 72 points per inch.
    /// </summary>
    public double Width = 612, Height = 792; // points
}

internal sealed class XfaPageSet
{
    public string? Name;
    public List<XfaPageArea> PageAreas { get; } = [];
}

/// <summary>Root of one XFA template packet inside the XFAF package.</summary>
internal sealed class XfaTemplate
{
    public XfaSubform Root = null!;
    public XfaPageSet? PageSet;
    public Dictionary<string, XfaNode> ById { get; } = new(StringComparer.Ordinal);
    public void Index(XfaNode n)
    {
        // Ids are compared ordinally, and a later node with the same id replaces the earlier one.
        if (!string.IsNullOrEmpty(n.Id)) ById[n.Id!] = n;
        if (n is XfaSubform s)
        {
            // Page-area decoration draws are indexed as well, so they can be found by id like body
            // nodes.
            foreach (var c in s.Children) Index(c);
            if (s.PageSet is { } pset)
                foreach (var pa in pset.PageAreas)
                    foreach (var d in pa.Decorations) Index(d);
        }
        else if (n is XfaExclGroup g)
        {
            foreach (var c in g.Children) Index(c);
        }
    }
}
