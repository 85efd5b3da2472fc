/*
 * Wraps one dictionary of the AcroForm field tree and builds its dotted full name from the parent
 * chain. Inheritable entries are resolved by walking up through parents, falling back to the form
 * dictionary for DA and Q only. Type, flags, value and options are recomputed from those entries
 * on every read, with nothing cached. SetValue and SetValues write /V (and /AS on each widget for
 * buttons) and mark the changed dictionaries dirty. Each then asks the form to regenerate
 * appearances and raises its change notification, in that order.
 */
using System.Collections.Generic;
using System.Linq;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Forms;

/// <summary>
/// A node in the field tree. Terminal fields have one or more widgets;
/// non-terminal fields are containers for children.
/// </summary>
public sealed class FormField
{
    public AcroForm Form { get; }
    public PdfDictionary Dictionary { get; }
    public FormField? Parent { get; }

    public string PartialName { get; }
    public string FullName { get; }

    public List<FormField> Children { get; } = new();
    public List<FormWidget> Widgets { get; } = new();

    internal FormField(AcroForm form, PdfDictionary dict, FormField? parent)
    {
        Form = form;
        Dictionary = dict;
        Parent = parent;
        PartialName = dict.GetText("T") ?? "";
        // Empty names are skipped when joining: parent "a" with child "" gives "a", parent "" with
        // child "b" gives "b", and "a" with "b" gives "a.b".
        FullName = parent == null || parent.FullName.Length == 0
            ? PartialName
            : PartialName.Length == 0 ? parent.FullName : parent.FullName + "." + PartialName;
    }

    /// <summary>Attribute inheritance — PDF spec table 220.</summary>
    public PdfObject Inherited(PdfName key)
    {
        // The nearest dictionary holding the key wins, starting with this field itself; a PdfNull
        // result is read as "not present here".
        FormField? f = this;
        while (f != null)
        {
            PdfObject o = f.Dictionary.Get(key);
            if (o is not PdfNull) return o;
            f = f.Parent;
        }
        // Only DA and Q fall back to the AcroForm dictionary; any other key found nowhere in the
        // chain yields PdfNull.
        return key.Value is "DA" or "Q" ? Form.Dictionary.Get(key) : PdfNull.Instance;
    }

    public FieldFlags Flags => Inherited("Ff") is PdfNumber n ? (FieldFlags)n.IntValue : FieldFlags.None;
    public bool IsReadOnly => Flags.HasFlag(FieldFlags.ReadOnly);
    public bool IsRequired => Flags.HasFlag(FieldFlags.Required);

    public FieldType Type
    {
        get
        {
            string? ft = (Inherited("FT") as PdfName)?.Value;
            FieldFlags ff = Flags;
            // PushButton is tested before Radio, so a Btn field with both flags reads as a push
            // button, and a Btn field with neither reads as a checkbox.
            return ft switch
            {
                "Tx"  => FieldType.Text,
                "Btn" =>
                    ff.HasFlag(FieldFlags.PushButton) ? FieldType.PushButton :
                    ff.HasFlag(FieldFlags.Radio)      ? FieldType.RadioButton : FieldType.CheckBox,
                "Ch"  => ff.HasFlag(FieldFlags.Combo) ? FieldType.ComboBox : FieldType.ListBox,
                "Sig" => FieldType.Signature,
                _     => FieldType.Unknown,
            };
        }
    }

    /// <summary>
    /// Kids without their own T entry are not treated as named subfields, so a field whose children
    /// all lack T still counts as terminal.
    /// </summary>
    public bool IsTerminal => Children.Count == 0 || System.Linq.Enumerable.All(Children, c => c.Dictionary.GetRaw("T") == null);

    public DefaultAppearance DA => DefaultAppearance.Parse((Inherited("DA") as PdfString)?.ToText());
    public int Quadding => Inherited("Q") is PdfNumber n ? n.IntValue : 0;
    public int MaxLength => Inherited("MaxLen") is PdfNumber n ? n.IntValue : 0;

    /// <summary>Alternate field name — used as the accessibility label and tooltip.</summary>
    public string? TooltipText => Dictionary.GetText("TU");

    /// <summary>Choice options as (export, display) pairs.</summary>
    public List<(string Export, string Display)> Options
    {
        get
        {
            List<(string, string)> result = new();
            // A plain string entry uses the same text for export and display. A two-element array
            // gives export then display, with non-string items becoming "". Any other entry is
            // skipped.
            if (Inherited("Opt") is PdfArray arr)
                for (int i = 0; i < arr.Count; i++)
                {
                    PdfObject o = arr.Get(i);
                    if (o is PdfString s) result.Add((s.ToText(), s.ToText()));
                    else if (o is PdfArray pair && pair.Count >= 2)
                        result.Add(((pair.Get(0) as PdfString)?.ToText() ?? "", (pair.Get(1) as PdfString)?.ToText() ?? ""));
                }
            return result;
        }
    }

    // ---- value ----

    public string Value
    {
        get
        {
            PdfObject v = Inherited("V");
            // A multi-value array is joined with newlines, so ["A", "B"] gives "A\nB". An empty
            // array or missing V reads as "Off" for buttons and "" for everything else.
            return v switch
            {
                PdfString s => s.ToText(),
                PdfName n => n.Value,
                PdfArray arr when arr.Count > 0 => string.Join("\n", Enumerable(arr)),
                _ => Type is FieldType.CheckBox or FieldType.RadioButton ? "Off" : "",
            };

            static IEnumerable<string> Enumerable(PdfArray arr)
            {
                for (int i = 0; i < arr.Count; i++) yield return (arr.Get(i) as PdfString)?.ToText() ?? "";
            }
        }
    }

    public string[] Values
    {
        get
        {
            // Unlike Value, an empty V array returns an empty array here. A single non-array value
            // becomes a one-element array, so a checkbox with no V gives ["Off"].
            if (Inherited("V") is PdfArray arr)
                return System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Select(arr, x => (x as PdfString)?.ToText() ?? ""));
            string v = Value;
            return v.Length == 0 ? [] : [v];
        }
    }

    /// <summary>
    /// A button with no V reads as "Off" and is therefore unchecked.
    /// </summary>
    public bool IsChecked => Type is FieldType.CheckBox or FieldType.RadioButton && Value != "Off";

    /// <summary>All distinct non-Off appearance states across widgets (usually one).</summary>
    public IEnumerable<string> OnStates =>
        Widgets.Select(w => w.OnState).Where(s => s != null).Distinct()!;

    public void SetValue(string? value)
    {
        PdfDocument doc = Form.Document;
        FieldType type = Type;

        if (type is FieldType.CheckBox or FieldType.RadioButton)
        {
            // Null, empty and "Off" all mean unchecked. An on-state no widget offers is replaced
            // by the first widget on-state, or by "Yes" when none has one.
            string state = string.IsNullOrEmpty(value) || value == "Off" ? "Off" : value;
            if (state != "Off" && !OnStates.Contains(state)) state = OnStates.FirstOrDefault() ?? "Yes";

            Dictionary.Set("V", PdfName.Get(state));
            foreach (FormWidget w in Widgets)
            {
                // Each widget turns on only if its own on-state equals the new state, so in a
                // radio group just the matching widget shows on and the rest go Off.
                w.Dictionary.Set("AS", PdfName.Get(w.OnState != null && w.OnState == state ? state : "Off"));
                doc.MarkDirty(w.Dictionary);
            }
        }
        else
        {
            // Null or empty removes V, so Value then reads "".
            if (string.IsNullOrEmpty(value)) Dictionary.Remove("V");
            else Dictionary.Set("V", new PdfString(value!));
        }

        doc.MarkDirty(Dictionary);
        Form.RegenerateAppearances(this);
        Form.OnValueChanged(this);
    }

    public void SetValues(IEnumerable<string> values)
    {
        PdfArray arr = new(Form.Document);
        foreach (string v in values) arr.Add(new PdfString(v));
        // One value is stored as a plain string rather than a one-element array; zero values store
        // an empty array, which Values reads back as [].
        if (arr.Count == 1)
            Dictionary.Set("V", arr[0]);
        else
            Dictionary.Set("V", arr);
        Form.Document.MarkDirty(Dictionary);
        Form.RegenerateAppearances(this);
        Form.OnValueChanged(this);
    }

    /// <summary>
    /// Type and Value are both recomputed from the inherited entries on each call.
    /// </summary>
    public override string ToString() => $"{Type} {FullName} = \"{Value}\"";
}
