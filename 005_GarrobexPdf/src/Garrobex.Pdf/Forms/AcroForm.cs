/*
 * Builds an in-memory model of a PDF interactive form from the catalog's /AcroForm entry and keeps
 * it in step with the PDF objects while fields are authored, moved, deleted or flattened. Load
 * walks /Fields and /Kids into FormField trees, then IndexWidgets scans every page's /Annots to
 * attach widget annotations to their fields. The lists _all, Roots and _byName are the shared
 * index that every authoring method updates together with the matching PDF arrays and dirty marks.
 * Appearance streams and calculations are delegated to AppearanceGenerator and FieldCalculator.
 * Flatten draws widget appearances into page content and removes the form, leaving the model
 * empty.
 */
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Forms;

/// <summary>Interactive forms (AcroForm) — field tree, widgets, appearances and calculation.</summary>
public sealed class AcroForm
{
    public PdfDocument Document { get; }

    /// <summary>The raw AcroForm dictionary; create-on-demand via <see cref="EnsureExists"/>.</summary>
    public PdfDictionary Dictionary { get; private set; }
    /// <summary>All fields (terminal and non-terminal) in document order.</summary>
    public IReadOnlyList<FormField> Fields => _all;
    /// <summary>
    /// Top-level fields only; children hang off each FormField's Children list, while _all holds
    /// every field flat.
    /// </summary>
    public List<FormField> Roots { get; } = new();
    /// <summary>
    /// Checks the catalog rather than Dictionary, because Dictionary is never null: a form-less
    /// document gets a detached empty dictionary until EnsureExists links it in.
    /// </summary>
    public bool Exists => Document.Catalog.GetDictionary(PdfName.AcroForm) != null;
    public bool NeedAppearances => Dictionary.GetBool(PdfName.Get("NeedAppearances"), false);

    private readonly List<FormField> _all = new();
    /// <summary>
    /// Ordinal keys, so names that differ only in case or culture-sensitive form are distinct
    /// fields; a later field with the same full name replaces the earlier entry.
    /// </summary>
    private readonly Dictionary<string, FormField> _byName = new(StringComparer.Ordinal);

    private AcroForm(PdfDocument doc, PdfDictionary dict)
    {
        Document = doc;
        // A missing /AcroForm still yields a usable dictionary, so getters like NeedAppearances
        // and authoring calls work without null checks.
        Dictionary = dict ?? new PdfDictionary(doc);
    }

    public static AcroForm Load(PdfDocument doc)
    {
        var dict = doc.Catalog.GetDictionary(PdfName.AcroForm);
        var f = new AcroForm(doc, dict);
        if (dict != null)
        {
            var fields = dict.GetArray(PdfName.Get("Fields"));
            // Identity comparison means two equal-looking dictionaries are still distinct, while a
            // dictionary reached twice through a cyclic or shared /Kids entry is loaded only once.
            var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            // Top-level entries beyond the first 20000 are ignored, bounding work on malformed
            // files.
            if (fields != null) for (int i = 0; i < fields.Count && i < 20000; i++)
            {
                var d = fields.GetDictionary(i);
                if (d != null) f.LoadField(d, null, seen, 0);
            }
            // Must run after the field tree is complete, since widget binding looks fields up by
            // dictionary identity.
            f.IndexWidgets();
        }
        return f;
    }

    /// <summary>Walk /Fields → /Kids recursively; a kid with /T is a non-terminal field, otherwise a widget.</summary>
    private void LoadField(PdfDictionary dict, FormField? parent, HashSet<PdfDictionary> seen, int depth)
    {
        // Nesting deeper than 32 levels or a dictionary already loaded is silently skipped, which
        // stops cycles and runaway recursion.
        if (depth > 32 || !seen.Add(dict)) return;

        var ff = new FormField(this, dict, parent);
        if (parent == null) Roots.Add(ff); else parent.Children.Add(ff);
        _all.Add(ff);
        // Fields whose full name is empty are kept in the tree and _all but cannot be found
        // through the indexer.
        if (ff.FullName.Length > 0) _byName[ff.FullName] = ff;

        var kids = dict.GetArray(PdfName.Kids);
        if (kids != null) for (int i = 0; i < kids.Count; i++)
        {
            var k = kids.GetDictionary(i);
            if (k == null) continue;
            // Parsed as "has /T" OR ("has /Kids" AND "not a Widget"); a plain widget kid with
            // neither is left for IndexWidgets to attach through its /Parent.
            if (k.GetRaw(PdfName.Get("T")) != null || k.ContainsKey(PdfName.Kids) && k.GetNameValue(PdfName.Subtype) != "Widget")
                LoadField(k, ff, seen, depth + 1);
        }
    }

    /// <summary>Walk the page trees and bind every widget annotation to its field (a widget that is its own field is a terminal field).</summary>
    private void IndexWidgets()
    {
        var pages = Document.Pages;
        var byDict = new Dictionary<PdfDictionary, FormField>(ReferenceEqualityComparer.Instance);
        // Reverse map from field dictionary to field, used to find the owner of each widget by
        // object identity.
        foreach (var f in _all) byDict[f.Dictionary] = f;
        for (int p = 0; p < pages.Count; p++)
        {
            var annots = pages[p].Annotations;
            if (annots == null) continue;
            // At most 5000 annotations per page are examined.
            for (int i = 0; i < annots.Count && i < 5000; i++)
            {
                var d = annots.GetDictionary(i);
                if (d == null || d.GetNameValue(PdfName.Subtype) != "Widget") continue;

                FormField? owner = null;
                if (byDict.TryGetValue(d, out var self))
                    owner = self;                               // widget annotation == field dictionary (merged)
                else
                {
                    // Typical split form: the widget has no /T and points to its field through
                    // /Parent.
                    var parent = d.GetDictionary(PdfName.Parent);
                    if (parent != null && byDict.TryGetValue(parent, out var pf)) owner = pf;
                    else if (d.ContainsKey(PdfName.Get("FT")) || parent?.ContainsKey(PdfName.Get("FT")) == true)
                    {
                        // implicit terminal field not registered under the tree root
                        var src = d.ContainsKey(PdfName.Get("FT")) ? d : d.GetDictionary(PdfName.Parent);
                        // Reuses a field already synthesised for the same dictionary, so several
                        // widgets sharing one unregistered parent end up on one field.
                        if (!byDict.TryGetValue(src, out owner))
                        {
                            owner = new FormField(this, src, null);
                            Roots.Add(owner); _all.Add(owner); byDict[src] = owner;
                            // TryAdd keeps any field already registered under that name instead of
                            // replacing it.
                            if (owner.FullName.Length > 0) _byName.TryAdd(owner.FullName, owner);
                        }
                    }
                }
                // Widgets with no owner and no /FT anywhere are not form widgets of this tree and
                // are skipped.
                if (owner == null) continue;

                var rect = PdfRectangle.FromArray(d.GetArray(PdfName.Get("Rect"))) ?? default;
                string? onState = null;
                var nDict = d.GetDictionary(PdfName.Get("AP"))?.Get(PdfName.Get("N")) as PdfDictionary;
                // The on-state is the first /AP /N key other than Off; e.g. keys Off and Yes give
                // "Yes". It stays null when /N is a single stream.
                if (nDict != null) onState = nDict.Keys.Select(k => k.Value).FirstOrDefault(k => k != "Off");
                owner.Widgets.Add(new FormWidget { Field = owner, Dictionary = d, PageIndex = p, Rect = rect, OnState = onState });
            }
        }
    }

    /// <summary>Field by fully-qualified name (<c>parent.child.leaf</c>), or null.</summary>
    public FormField? this[string fullName] => _byName.TryGetValue(fullName, out var f) ? f : null;

    /// <summary>
    /// Order follows _all and then each field's widget list, which HitTest relies on.
    /// </summary>
    public IEnumerable<FormWidget> WidgetsOnPage(int pageIndex) =>
        _all.SelectMany(f => f.Widgets).Where(w => w.PageIndex == pageIndex);

    /// <summary>Terminal fields with at least one widget.</summary>
    public IEnumerable<FormField> TerminalFields => _all.Where(f => f.Type != FieldType.Unknown && f.Widgets.Count > 0);

    /// <summary>Topmost visible, non-hidden widget containing the point (PDF space), or null.</summary>
    public FormWidget? HitTest(int pageIndex, double x, double y) =>
        WidgetsOnPage(pageIndex).LastOrDefault(w => !w.IsHidden && w.Rect.Contains(x, y));

    /// <summary>Raised when a field's value is set (by the API user); fires before calculations run.</summary>
    public event Action<FormField>? ValueChanged;

    /// <summary>Field value has been changed by the API user: run calculations and notify.</summary>
    internal void OnValueChanged(FormField field)
    {
        // Handlers run before calculations and outside the try, so an exception from a handler
        // propagates and skips the calculation step.
        ValueChanged?.Invoke(field);
        // Calculation failures are reduced to a diagnostic warning so a bad calculation script
        // cannot abort the value change.
        try { FieldCalculator.RunCalculations(this, field); }
        catch (Exception ex) { Document.Diagnostics.Warn($"Form calculation failed: {ex.Message}"); }
    }

    // ------------------------------------------------ appearance generation

    /// <summary>Regenerate normal appearance streams for the given field's widgets (after a value change).</summary>
    public void RegenerateAppearances(FormField field)
    {
        foreach (var w in field.Widgets)
        {
            // Each widget is generated separately; one failing widget is logged and the rest still
            // get appearances.
            try { AppearanceGenerator.Generate(this, field, w); }
            catch (Exception ex) { Document.Diagnostics.Warn($"Appearance for {field.FullName}: {ex.Message}"); }
        }
    }

    /// <summary>Regenerate appearances for all fields (used before save when flags/NeedAppearances require it).</summary>
    public void RegenerateAllAppearances()
    {
        foreach (var f in TerminalFields) RegenerateAppearances(f);
        // Cleared only after regeneration, since viewers would otherwise rebuild the appearances
        // themselves; the write is marked dirty so it is saved.
        if (NeedAppearances) { Dictionary.Set(PdfName.Get("NeedAppearances"), false); Document.MarkDirty(Dictionary); }
    }

    /// <summary>Create the AcroForm dictionary when missing (for authoring fields on a file without forms).</summary>
    public PdfDictionary EnsureExists()
    {
        // Only a missing catalog entry triggers creation; an existing form dictionary is left as
        // is apart from the resource check below.
        if (Document.Catalog.GetDictionary(PdfName.AcroForm) == null)
        {
            if (!Dictionary.ContainsKey(PdfName.Get("Fields")))
                Dictionary.Set(PdfName.Get("Fields"), new PdfArray(Document));
            if (!Dictionary.ContainsKey(PdfName.Get("DA")))
                Dictionary.SetText(PdfName.Get("DA"), "/Helv 0 Tf 0 g");
            // The dictionary is made an indirect object before being referenced from the catalog.
            Document.Catalog.Set(PdfName.AcroForm, Document.EnsureIndirect(Dictionary));
            Document.MarkCatalogDirty();
        }
        // Runs on every call, including for existing forms, so /Helv and /ZaDb are present before
        // any appearance is generated.
        EnsureDefaultResources();
        return Dictionary;
    }

    /// <summary>Register the AcroForm /DR resources every text appearance relies on: /Helv and /ZaDb.</summary>
    public void EnsureDefaultResources()
    {
        var dr = Dictionary.GetDictionary(PdfName.Get("DR"));
        if (dr == null) { dr = new PdfDictionary(Document); Dictionary.Set(PdfName.Get("DR"), dr); }
        var fonts = dr.GetDictionary(PdfName.Get("Font"));
        if (fonts == null) { fonts = new PdfDictionary(Document); dr.Set(PdfName.Get("Font"), fonts); }
        bool changed = false;
        if (fonts.GetDictionary(PdfName.Get("Helv")) == null)
        { fonts.Set(PdfName.Get("Helv"), Document.AddObject(StandardFontDict("Helvetica"))); changed = true; }
        if (fonts.GetDictionary(PdfName.Get("ZaDb")) == null)
        { fonts.Set(PdfName.Get("ZaDb"), Document.AddObject(StandardFontDict("ZapfDingbats"))); changed = true; }
        // Nothing is marked when both fonts already existed; if the form dictionary itself cannot
        // be marked, the catalog is marked instead so the change is still written.
        if (changed && !Document.MarkDirty(Dictionary)) Document.MarkCatalogDirty();
    }

    /// <summary>
    /// Builds a non-embedded Type1 dictionary for one of the standard base fonts.
    /// </summary>
    private PdfDictionary StandardFontDict(string baseFont)
    {
        var font = new PdfDictionary(Document);
        font.Set(PdfName.Type, "Font");
        font.Set(PdfName.Subtype, "Type1");
        font.Set(PdfName.Get("BaseFont"), baseFont);
        // The two symbolic standard fonts keep their built-in encoding; the others get
        // WinAnsiEncoding.
        if (baseFont != "ZapfDingbats" && baseFont != "Symbol")
            font.Set(PdfName.Get("Encoding"), "WinAnsiEncoding");
        return font;
    }

    /// <summary>Resolve a DA font name (e.g. <c>Helv</c>) against AcroForm /DR, falling back to the default resource.</summary>
    public PdfDictionary? ResolveFont(string name)
    {
        var fonts = Dictionary.GetDictionary(PdfName.Get("DR"))?.GetDictionary(PdfName.Get("Font"));
        var f = fonts?.GetDictionary(PdfName.Get(name));
        if (f != null) return f;
        EnsureDefaultResources();
        return Dictionary.GetDictionary(PdfName.Get("DR")).GetDictionary(PdfName.Get("Font")).GetDictionary(PdfName.Get("Helv"));
    }

    // ----------------------------------------------------------------- authoring

    /// <summary>Create a widget annotation + terminal field on the given page. For radio buttons create one widget per option.</summary>
    public FormField CreateField(FieldType type, string name, int pageIndex, PdfRectangle rect,
                                 IEnumerable<string>? options = null, string? onStateName = null)
    {
        // The form dictionary and default resources must exist before the new field is appended to
        // /Fields.
        EnsureExists();
        var doc = Document;
        var page = doc.Pages[pageIndex];
        // The new widget annotation is also the field dictionary (merged form), carrying both /T
        // and /FT.
        var widget = new PdfDictionary(doc);
        widget.Set(PdfName.Type, "Annot");
        widget.Set(PdfName.Subtype, "Widget");
        widget.SetText(PdfName.Get("T"), name);
        widget.Set(PdfName.Get("Rect"), rect.ToArray());
        // The F value 4 is the Print flag.
        widget.Set(PdfName.Get("F"), 4);                                  // print
        // /P needs an indirect reference, so a page without one is made indirect here.
        widget.Set(PdfName.Get("P"), page.Reference ?? doc.EnsureIndirect(page.Dictionary));
        var mk = new PdfDictionary(doc);
        // Grey border (/BC) and white background (/BG) in the widget's appearance characteristics.
        mk.Set(PdfName.Get("BC"), new PdfArray(0.5, 0.5, 0.5));
        mk.Set(PdfName.Get("BG"), new PdfArray(1d, 1d, 1d));
        widget.Set(PdfName.Get("MK"), mk);
        widget.SetText(PdfName.Get("DA"), "/Helv 0 Tf 0 g");

        // Types not listed here get no /FT entry.
        switch (type)
        {
            case FieldType.Text: widget.Set(PdfName.Get("FT"), "Tx"); break;
            case FieldType.CheckBox:
                widget.Set(PdfName.Get("FT"), "Btn"); mk.SetText(PdfName.Get("CA"), "4"); break;   // ZapfDingbat check
            case FieldType.RadioButton:
                widget.Set(PdfName.Get("FT"), "Btn");
                widget.Set(PdfName.Get("Ff"), (int)FieldFlags.NoToggleToOff | (int)FieldFlags.Radio);   // NoToggleToOff | Radio
                mk.SetText(PdfName.Get("CA"), "l"); break;                                         // ZapfDingbat ●
            case FieldType.PushButton:
                widget.Set(PdfName.Get("FT"), "Btn"); widget.Set(PdfName.Get("Ff"), (int)FieldFlags.PushButton);
                mk.SetText(PdfName.Get("CA"), name); break;
            case FieldType.ComboBox:
                widget.Set(PdfName.Get("FT"), "Ch"); widget.Set(PdfName.Get("Ff"), (int)FieldFlags.Combo | (int)FieldFlags.Edit); break;
            case FieldType.ListBox:
                widget.Set(PdfName.Get("FT"), "Ch"); break;
            case FieldType.Signature:
                widget.Set(PdfName.Get("FT"), "Sig"); break;
        }
        if (options != null)
        {
            var opt = new PdfArray(doc);
            // Every option is written as a plain string entry; export/display pairs are not
            // produced.
            foreach (var o in options) opt.Add(new PdfString(o));
            widget.Set(PdfName.Get("Opt"), opt);
        }
        var widgetRef = doc.AddObject(widget);

        // link into the AcroForm field tree + page /Annots
        var fields = Dictionary.GetArray(PdfName.Get("Fields"));
        if (fields == null) { fields = new PdfArray(doc); Dictionary.Set(PdfName.Get("Fields"), fields); }
        // The field is added to the top-level /Fields array, making it a root field.
        fields.Add(widgetRef);
        AddToPageAnnots(page, widgetRef);
        if (!doc.MarkDirty(Dictionary)) doc.MarkCatalogDirty();

        var ff = new FormField(this, widget, null);
        // Registered under its name even if another field already uses it, replacing that index
        // entry.
        Roots.Add(ff); _all.Add(ff); _byName[ff.FullName] = ff;
        // Only buttons with states get an on-state; it defaults to "Yes" when no name is given.
        string? st = type is FieldType.CheckBox or FieldType.RadioButton ? (onStateName ?? "Yes") : null;
        ff.Widgets.Add(new FormWidget { Field = ff, Dictionary = widget, PageIndex = pageIndex, Rect = rect, OnState = st });
        if (type is FieldType.CheckBox or FieldType.RadioButton)
        {
            // Both value and appearance state start at Off so the first generated appearance shows
            // the unchecked state.
            widget.Set(PdfName.Get("V"), PdfName.Get("Off"));
            widget.Set(PdfName.Get("AS"), PdfName.Get("Off"));
        }
        // Runs last, after /V, /AS and the widget entry are set, because the generator reads them.
        RegenerateAppearances(ff);
        return ff;
    }

    /// <summary>Add another radio button (on-state <paramref name="onStateName"/>) to an existing radio group field.</summary>
    public FormWidget AddRadioOption(FormField radio, int pageIndex, PdfRectangle rect, string onStateName)
    {
        var doc = Document;
        var page = doc.Pages[pageIndex];

        // Promote an existing single-widget radio (widget doubles as its field) into a parent field with /Kids.
        var gp = radio.Dictionary;
        // A widget subtype means the field and its only widget share one dictionary and must be
        // split before a second widget can be added.
        if (gp.GetNameValue(PdfName.Subtype) == "Widget")
        {
            var child = new PdfDictionary(doc);
            // Annotation keys move to the new child; /DA is copied, not moved, so the parent keeps
            // it for inheritance.
            foreach (var k in new[] { "Type", "Subtype", "Rect", "F", "P", "MK", "AP", "AS", "DA" })
            { var v = gp.GetRaw(PdfName.Get(k)); if (v != null) child.Set(PdfName.Get(k), v); }
            // /T, /FT, /Ff, /V and other field keys stay on the parent, which becomes the radio
            // group field.
            foreach (var k in new[] { "Type", "Subtype", "Rect", "F", "P", "MK", "AP", "AS" }) gp.Remove(PdfName.Get(k));
            child.Set(PdfName.Parent, doc.EnsureIndirect(gp));
            var childRef = doc.AddObject(child);
            var kids = new PdfArray(doc);
            kids.Add(childRef);
            gp.Set(PdfName.Kids, kids);
            var first = radio.Widgets.FirstOrDefault();
            if (first != null) // the page /Annots entry must now point at the child, not the old combined field
            {
                var pageAnnots = doc.Pages[first.PageIndex].Annotations;
                if (pageAnnots != null)
                {
                    int idx = -1;
                    // Compares by reference and keeps the last matching index if the same
                    // dictionary appears more than once.
                    for (int r = 0; r < pageAnnots.Count; r++) if (pageAnnots.Get(r) == gp) idx = r;
                    if (idx >= 0) { pageAnnots[idx] = childRef; doc.MarkDirty(pageAnnots); doc.MarkDirty(doc.Pages[first.PageIndex].Dictionary); }
                }
                radio.Widgets.Clear();
                // The model's widget now wraps the child dictionary, keeping page, rectangle and
                // on-state from the old widget.
                radio.Widgets.Add(new FormWidget { Field = radio, Dictionary = child, PageIndex = first.PageIndex, Rect = first.Rect, OnState = first.OnState });
            }
            doc.MarkDirty(gp);
        }

        var w = new PdfDictionary(doc);
        w.Set(PdfName.Type, "Annot"); w.Set(PdfName.Subtype, "Widget");
        w.Set(PdfName.Get("Rect"), rect.ToArray());
        w.Set(PdfName.Get("F"), 4);
        w.Set(PdfName.Get("P"), page.Reference ?? doc.EnsureIndirect(page.Dictionary));
        var mk = new PdfDictionary(doc);
        mk.Set(PdfName.Get("BC"), new PdfArray(0.5, 0.5, 0.5)); mk.Set(PdfName.Get("BG"), new PdfArray(1d, 1d, 1d));
        mk.SetText(PdfName.Get("CA"), "l");
        w.Set(PdfName.Get("MK"), mk);
        // The new widget has no /T, so on a reload LoadField skips it and IndexWidgets binds it to
        // the group through /Parent.
        w.Set(PdfName.Parent, doc.EnsureIndirect(gp));
        // New options start off; selecting one is left to the value-setting code.
        w.Set(PdfName.Get("AS"), PdfName.Get("Off"));
        var wRef = doc.AddObject(w);
        // /Kids exists here either from the promotion above or from an already split group.
        gp.GetArray(PdfName.Kids)!.Add(wRef);
        AddToPageAnnots(page, wRef);
        doc.MarkDirty(gp);

        var fw = new FormWidget { Field = radio, Dictionary = w, PageIndex = pageIndex, Rect = rect, OnState = onStateName };
        radio.Widgets.Add(fw);
        // Unlike CreateField this generates only the new widget's appearance, not the whole group.
        AppearanceGenerator.Generate(this, radio, fw);
        return fw;
    }

    private void AddToPageAnnots(PdfPage page, PdfReference annotRef)
    {
        var doc = Document;
        var annots = page.Dictionary.GetArray(PdfName.Annots);
        // Pages without /Annots get a new array stored directly in the page dictionary.
        if (annots == null) { annots = new PdfArray(doc); page.Dictionary.Set(PdfName.Annots, annots); }
        annots.Add(annotRef);
        doc.MarkDirty(annots);
        // If the page dictionary cannot be marked directly, the page object is marked by its
        // reference number.
        if (!doc.MarkDirty(page.Dictionary))
        {
            var pr = page.Reference;
            if (pr != null) doc.MarkDirty(pr.Number);
        }
    }

    /// <summary>Remove a field (and its widgets) from the page annotation lists and the AcroForm field tree.</summary>
    public void DeleteField(FormField field)
    {
        // Children are deleted first; ToList copies the list because each recursive call removes
        // itself from Children.
        foreach (var child in field.Children.ToList()) DeleteField(child);
        var doc = Document;
        foreach (var w in field.Widgets)
        {
            var page = doc.Pages[w.PageIndex];
            var annots = page.Annotations;
            if (annots != null)
            {
                // Iterates backwards so RemoveAt does not shift entries not yet checked; all
                // references to the widget dictionary are removed.
                for (int i = annots.Count - 1; i >= 0; i--)
                    if (annots.Get(i) == w.Dictionary) annots.RemoveAt(i);
                doc.MarkDirty(annots);
                if (!doc.MarkDirty(page.Dictionary)) { var pr = page.Reference; if (pr != null) doc.MarkDirty(pr.Number); }
            }
        }
        var fields = Dictionary.GetArray(PdfName.Get("Fields"));
        if (fields != null)
        {
            // Only root fields appear in /Fields; for a child field this loop removes nothing and
            // the /Kids removal below applies.
            for (int i = fields.Count - 1; i >= 0; i--)
                if (fields.Get(i) == field.Dictionary) fields.RemoveAt(i);
            if (!doc.MarkDirty(Dictionary)) doc.MarkCatalogDirty();
        }
        if (field.Parent != null)
        {
            field.Parent.Children.Remove(field);
            var kids = field.Parent.Dictionary.GetArray(PdfName.Kids);
            if (kids != null)
            {
                for (int i = kids.Count - 1; i >= 0; i--)
                    if (kids.Get(i) == field.Dictionary) kids.RemoveAt(i);
                doc.MarkDirty(field.Parent.Dictionary);
            }
        }
        // Removes the name entry even if it currently points to a different field with the same
        // name.
        Roots.Remove(field); _all.Remove(field); _byName.Remove(field.FullName);
    }

    /// <summary>Move/resize a widget; regenerates its appearance.</summary>
    public void SetWidgetRect(FormWidget widget, PdfRectangle rect)
    {
        widget.Dictionary.Set(PdfName.Get("Rect"), rect.ToArray());
        // A new FormWidget is built instead of changing the old one and placed in the same list
        // slot; callers holding the old instance still see the previous Rect.
        var nw = new FormWidget { Field = widget.Field, Dictionary = widget.Dictionary, PageIndex = widget.PageIndex, Rect = rect, OnState = widget.OnState };
        int i = widget.Field.Widgets.IndexOf(widget);
        if (i >= 0) widget.Field.Widgets[i] = nw;
        Document.MarkDirty(widget.Dictionary);
        // The appearance is regenerated because its bounding box depends on the widget size.
        AppearanceGenerator.Generate(this, widget.Field, nw);
    }

    /// <summary>Flatten: burn every widget's appearance stream into its page content (as form XObjects) and drop all fields/annotations/AcroForm.</summary>
    public void Flatten()
    {
        var doc = Document;
        foreach (var page in doc.Pages)
        {
            var annots = page.Annotations;
            if (annots == null) continue;
            // Collects the non-widget annotations that remain on the page after flattening.
            var keep = new PdfArray(doc);
            var content = new System.Text.StringBuilder();
            var xobjects = page.Resources.GetDictionary(PdfName.Get("XObject"));
            if (xobjects == null)
            {
                xobjects = new PdfDictionary(doc);
                page.Resources.Set(PdfName.Get("XObject"), xobjects);
                // When the page takes its resources from elsewhere, they are stored on the page
                // itself so the new XObject names resolve there.
                if (page.Dictionary.GetRaw(PdfName.Resources) == null) page.Dictionary.Set(PdfName.Resources, page.Resources);
            }
            int n = 0;
            for (int i = 0; i < annots.Count; i++)
            {
                var a = annots.GetDictionary(i);
                if (a == null || a.GetNameValue(PdfName.Subtype) != "Widget")
                {
                    // keep non-widget annotations (links, comments...)
                    var raw = annots[i];
                    // Null entries are dropped; every non-widget annotation is kept unchanged.
                    if (raw != null && a?.GetNameValue(PdfName.Subtype) != "Widget") keep.Add(raw);
                    continue;
                }
                // Bit value 2 is the annotation Hidden flag; such widgets are neither drawn nor
                // kept.
                if ((a.GetInt(PdfName.Get("F"), 0) & 2) != 0) continue; // hidden widgets are dropped without drawing
                var ap = a.GetDictionary(PdfName.Get("AP"))?.Get(PdfName.Get("N"));
                if (ap is not PdfStream fstream)
                {
                    // With several appearance states, the stream named by /AS is drawn, or the Off
                    // state when /AS is missing.
                    fstream = ap is PdfDictionary states ? states.GetStream(a.GetName(PdfName.Get("AS")) ?? PdfName.Get("Off")) : null;
                }
                var rect = PdfRectangle.FromArray(a.GetArray(PdfName.Get("Rect")));
                if (fstream != null && rect != null)
                {
                    // A missing /BBox becomes a unit square so the scale factors stay finite.
                    var bbox = PdfRectangle.FromArray(fstream.Dictionary.GetArray(PdfName.Get("BBox"))) ?? new PdfRectangle(0, 0, 1, 1);
                    var m = Graphics.Matrix.FromArray(fstream.Dictionary.GetArray(PdfName.Get("Matrix"))) ?? Graphics.Matrix.Identity;
                    var bb = m.TransformBounds(bbox);
                    // Scales the transformed bounding box to the widget rectangle; a degenerate
                    // width or height uses scale 1. For example, a 100×20 box in a 200×20
                    // rectangle gives sx = 2, sy = 1.
                    double sx = bb.Width > 1e-9 ? rect.Value.Width / bb.Width : 1, sy = bb.Height > 1e-9 ? rect.Value.Height / bb.Height : 1;
                    string name = "GarrobexFlat" + n++;
                    xobjects.Set(PdfName.Get(name), doc.EnsureIndirect(fstream));
                    // Translation places the box's lower-left corner on the rectangle's; e.g. box
                    // left 0, rectangle left 50, sx 2 gives tx = 50 − 0 × 2 = 50.
                    double tx = rect.Value.Left - bb.Left * sx, ty = rect.Value.Bottom - bb.Bottom * sy;
                    // q/Q isolates each placement so one widget's matrix does not affect the next
                    // or the existing page content.
                    content.Append($"q {PdfNumber.FormatReal(sx)} 0 0 {PdfNumber.FormatReal(sy)} {PdfNumber.FormatReal(tx)} {PdfNumber.FormatReal(ty)} cm /{name} Do Q\n");
                }
            }
            // Pages where nothing was drawn keep their contents and /Annots untouched.
            if (n > 0)
            {
                // Latin1 writes each character as one byte, which matches the ASCII operators and
                // names built above.
                var enc = System.Text.Encoding.Latin1;
                // The leading newline separates the new operators from the end of the previous
                // content stream.
                var add = new PdfStream(enc.GetBytes("\n" + content), doc);
                var addRef = doc.AddObject(add);
                var cur = page.Dictionary.Get(PdfName.Contents);
                var arr = new PdfArray(doc);
                // The existing reference is kept rather than the resolved stream, so the original
                // content object is shared, not copied.
                if (cur is PdfStream) arr.Add(page.Dictionary.GetRaw(PdfName.Contents)!);
                else if (cur is PdfArray contents) foreach (var e in contents) arr.Add(e);
                arr.Add(addRef);
                page.Dictionary.Set(PdfName.Contents, arr);
                page.Dictionary.Set(PdfName.Annots, keep);
                if (!doc.MarkDirty(page.Dictionary)) { var pr = page.Reference; if (pr != null) doc.MarkDirty(pr.Number); }
                // Resources are marked only when they are an indirect object; otherwise they
                // change as part of the page dictionary already marked.
                if (doc.GetObjectNumber(page.Resources) >= 0) doc.MarkDirty(page.Resources);
            }
        }
        // The form is dropped for the whole document, including pages skipped above, and the
        // in-memory model is emptied to match.
        doc.Catalog.Remove(PdfName.AcroForm);
        doc.MarkCatalogDirty();
        Roots.Clear(); _all.Clear(); _byName.Clear();
    }
}
