using System.Linq;
using System.Xml.Linq;
using Jint;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Writing;

namespace Garrobex.Pdf.Xfa.Runtime;

/// <summary>
/// An interactive view of one XFA form.
///
/// Built from the parsed template and the stored data. Scripts run on the form's events,
/// the pages are laid out and drawn again whenever something visible changed, and saving
/// runs the pre-save scripts and writes the data packet back into the file.
///
/// Submitting runs preSubmit first, then the data is stored so that the package carries
/// what the user typed, then the host delivers the package in the requested format.
/// </summary>
public sealed class XfaSession
{
    internal readonly XfaTemplate Template;
    internal readonly XfaSubform Root;
    internal readonly XfaSubform FormRoot;
    internal readonly XfaJs Js;
    internal readonly PdfDocument Doc;
    internal readonly PdfDiagnostics Diagnostics;

    private readonly XElement _datasets;
    private readonly XfaPackage _package;
    private DataObject? _dataRoot, _datasetsObject;

    /// <summary>How the reader is talked to, and how their computer is reached.</summary>
    public IXfaHost Host { get; set; } = new SilentHost();

    /// <summary>Fonts for layout and drawing.</summary>
    internal readonly XfaFonts Fonts = new();
    /// <summary>
    /// Reference equality, so each instance of a repeated subform keeps its own page.
    /// </summary>
    internal Dictionary<XfaNode, int> PageOf = new(ReferenceEqualityComparer.Instance);
    /// <summary>Shared with the builder, so a broken picture is told once per form.</summary>
    private readonly HashSet<byte[]> _warnedPictures = new(ReferenceEqualityComparer.Instance);

    public int PageCount => Layout?.Pages.Count ?? 0;

    public bool SupportsScripts => true;

    internal XfaLayoutResult? Layout;
    private bool _dirty, _building;

    /// <summary>Widget dictionary to the node that owns it, for feeding the viewer's editors.</summary>
    public IReadOnlyDictionary<PdfDictionary, object> Widgets { get; private set; } = new Dictionary<PdfDictionary, object>();

    /// <summary>
    /// Pages were built again, after an interactive event or a save. The viewer listens to this,
    /// rather than watching one editor, because a change to one field can move the others too.
    /// </summary>
    public event Action? Rebuilt;

    private XfaSession(PdfDocument doc, XfaTemplate template, XfaPackage package, PdfDiagnostics? diagnostics)
    {
        Doc = doc; Template = template; Diagnostics = diagnostics; _package = package;
        // Without a datasets packet the form starts from an empty one, so binding and DataRoot
        // always have an element.
        _datasets = package.Datasets ?? new XElement("datasets", new XElement("data"));
        // A clone, because the scripts write values into the nodes they run on,
        // and the template itself has to stay exactly as it was read.
        Root = (XfaSubform)template.Root.CloneNode();
        // Root gets a parent named "form" that shares the template root's element, so climbing
        // from Root does not stop at it.
        FormRoot = new XfaSubform { Name = "form", Element = template.Root.Element };
        FormRoot.Children.Add(Root);
        Root.Parent = FormRoot;
        // Runs before the script engine exists, so no script sees a field without its stored
        // value.
        SeedValues(Root);
        Js = new XfaJs(this);
    }

    /// <summary>Parses the form, or returns null if there is none to parse.</summary>
    public static XfaSession? Create(PdfDocument doc, PdfDiagnostics? diagnostics = null)
    {
        var package = XfaPackage.Load(doc);
        if (package is not { Template: not null }) return null;
        var template = XfaTemplateParser.Parse(package.Template);
        var session = new XfaSession(doc, template, package, diagnostics);
        session.Start();
        return session;
    }

    private void Start()
    {
        // Bind first, so the early events can ask what the form contains.
        try { XfaDataBinder.Read(this, _datasets); }
        catch (Exception ex) { Diagnostics?.Warn($"XFA data could not be bound: {ex.Message}"); }

        RunAll("initialize");
        RunAll("ready", "$form");
        RunCalculations();
        Relayout();
        // Only after Relayout, so layout:ready scripts can ask about pages.
        RunAll("ready", "$layout");
        // docReady is taken from the root's own events only.
        foreach (var ev in Root.Events.Where(e => e.Activity == "docReady")) Js.Run(ev, Root);
        RunCalculations();
        // The second round of calculations may have changed values; only then are the pages laid
        // out again.
        if (_dirty) Relayout();
        // Build runs even when nothing changed, so the document always gets pages and widgets.
        Build();

        Diagnostics?.Info($"XFA form ready: {PageCount} page(s), scripts on.");
    }

    /// <summary>The stored data becomes the initial value of fields that did not have one.</summary>
    private static void SeedValues(XfaNode n)
    {
        // Only fields with no value of their own and non-empty stored text.
        if (n is XfaField { RawValue: null } f && f.Value?.Text is { IsEmpty: false } t)
        {
            // Trimmed, so text that is only whitespace leaves the field without a value.
            var text = t.PlainText.Trim();
            // A check button only takes the value when it is its on value; anything else
            // would turn it on without a selection.
            if (f.Ui.Kind != XfaUiKind.CheckButton || text == f.OnValue)
                f.RawValue = text.Length > 0 ? text : null;
        }
        foreach (var c in n.ChildNodes) SeedValues(c);
    }

    /// <summary>Something visible changed, so the pages have to be drawn again.</summary>
    internal void MarkDirty() => _dirty = true;

    internal void ValueChanged(XfaField f) => _dirty = true;

    // ---------- host services ----------

    internal object? LookupScopeName(XfaNode context, string name)
        => XfaSom.LookupName(this, context, name);

    /// <summary>Runs the handlers of one activity on a node.</summary>
    internal Jint.Native.JsValue RunEvent(
        XfaNode node, string activity, XfaEventArgs? args = null, bool assignResult = false,
        string? refFilter = null)
    {
        Jint.Native.JsValue last = Jint.Native.JsValue.Undefined;
        foreach (var ev in node.Events)
        {
            if (ev.Activity != activity) continue;
            // Only the handlers for the given ref, when one is asked for.
            if (refFilter != null && ev.Ref != refFilter) continue;

            // A submit handler is not a script: it leaves the returned value alone, and a failure
            // is shown only when it has a message.
            if (ev.Submit is { } sub)
            {
                var outcome = RunSubmit(sub);
                if (!outcome.Sent && outcome.Error is { Length: > 0 })
                    Host.MessageBox(outcome.Error, "Submit");
                continue;
            }
            last = Js.Run(ev, node, args);

            // A calculate handler's result always becomes the field's value; undefined leaves it
            // alone.
            if (assignResult || activity == "calculate")
            {
                if (node is XfaField f && !last.IsUndefined())
                {
                    var text = XfaJs.ToText(last);
                    // Written only when the text differs, so a calculation returning the same
                    // value does not trigger a redraw.
                    if (f.RawValue != text) { f.RawValue = text; _dirty = true; }
                }
            }
        }
        return last;
    }

    /// <summary>Runs one activity on every node of the form, in document order.</summary>
    internal void RunAll(string activity, string? refFilter = null)
    {
        foreach (var node in Walk(Root))
            if (node.Events.Count > 0) RunEvent(node, activity, refFilter: refFilter);
    }

    /// <summary>Every calculation the form has, in the order it is written.</summary>
    internal void RunCalculations()
    {
        // A single pass in document order: a calculation reading a field calculated later sees
        // that field's previous value.
        foreach (var node in Walk(Root))
            if (node.Events.Any(e => e.Activity == "calculate")) RunEvent(node, "calculate");
    }

    internal bool ExecValidate(XfaNode node)
    {
        // A mandatory field left empty fails before any script runs.
        if (node is XfaField { Mandatory: true } f && string.IsNullOrEmpty(f.RawValue))
        {
            // ?? binds looser than +, so a NullMessage is shown as it stands, and only the caption
            // or name gets " is required." appended.
            Host.MessageBox(f.Validate?.NullMessage ?? (f.Caption?.Text?.PlainText ?? f.Name) + " is required.", "");
            return false;
        }

        var ok = true;
        foreach (var ev in node.Events.Where(e => e.Activity == "validate"))
        {
            var result = Js.Run(ev, node);
            // Only a boolean false fails; undefined, strings or numbers count as passing. Every
            // handler runs, even after one has failed.
            if (result.IsBoolean() && !result.AsBoolean())
            {
                ok = false;
                if (node.Validate?.ScriptMessage is { Length: > 0 } msg)
                    Host.MessageBox(msg, "");
            }
        }
        return ok;
    }

    /// <summary>What validate() on the root node does: every node that is not hidden, in order.</summary>
    internal bool ValidateAll()
    {
        var ok = true;
        // &= does not short-circuit, so every visible node is validated and shows its own message.
        // IsHidden is checked on each node; Walk still visits the children of a hidden node.
        foreach (var node in Walk(Root))
            if (!node.IsHidden) ok &= ExecValidate(node);
        return ok;
    }

    /// <summary>resetData(): empties every field.</summary>
    internal void ResetData()
    {
        // No change events or calculations run; the fields are only emptied.
        foreach (var node in Walk(Root))
            if (node is XfaField f) f.RawValue = null;
        _dirty = true;
    }

    // ---------- instances ----------

    internal XfaSubform AddInstance(XfaSubform parent, XfaSubform template, int? at = null)
    {
        var instance = parent.AddInstanceOf(template, at);
        // initialize runs only on the new instance, parent before children.
        foreach (var n in Walk(instance))
            if (n.Events.Count > 0) RunEvent(n, "initialize");
        _dirty = true;
        return instance;
    }

    internal void RemoveInstance(XfaSubform parent, XfaSubform instance)
    {
        parent.RemoveInstance(instance);
        Js.Forget(instance);
        _dirty = true;
    }

    /// <summary>Page a node was placed on, climbing to its ancestors when it was not itself.</summary>
    internal int PageNumber(XfaNode n)
    {
        // PageOf holds zero-based pages; this returns them one-based, and 1 when neither the node
        // nor any ancestor was placed.
        for (XfaNode? cur = n; cur != null; cur = cur.Parent)
            if (PageOf.TryGetValue(cur, out var p)) return p + 1;
        return 1;
    }

    internal IEnumerable<XfaNode> NodesOnPage(int page, string? kind)
    {
        // page is compared with the stored zero-based index. A null or empty kind matches
        // everything; a kind other than field, draw or subform matches nothing.
        foreach (var pair in PageOf)
            if (pair.Value == page && (kind == null || kind == "" ||
                (kind == "field" && pair.Key is XfaField) ||
                (kind == "draw" && pair.Key is XfaDraw) ||
                (kind == "subform" && pair.Key is XfaSubform)))
                yield return pair.Key;
    }

    // The packet's "data" element, or the datasets element itself when there is none.
    internal DataObject DataRoot(XfaJs js) => _dataRoot ??= new DataObject(js.Engine, js,
        _datasets.Elements().FirstOrDefault(e => e.Name.LocalName == "data") ?? _datasets);
    /// <summary>
    /// The first engine passed is kept until ImportData resets both.
    /// </summary>
    internal DataObject DatasetsObject(XfaJs js) => _datasetsObject ??= new DataObject(js.Engine, js, _datasets);

    /// <summary>Depth-first walk, in document order.</summary>
    internal static IEnumerable<XfaNode> Walk(XfaNode n)
    {
        // Pre-order: a parent comes before its children, and siblings keep their order.
        yield return n;
        foreach (var c in n.ChildNodes)
            foreach (var x in Walk(c)) yield return x;
    }

    // ---------- interaction ----------

    private XfaNode? NodeFor(PdfDictionary widget)
        => Widgets.TryGetValue(widget, out var owner) ? owner as XfaNode : null;

    public XfaChangeKind FieldEdited(PdfDictionary widget, string? newValue)
    {
        var node = NodeFor(widget) as XfaField;
        if (node == null) return XfaChangeKind.None;
        var previous = node.RawValue;

        if (node.Ui.Kind == XfaUiKind.CheckButton)
        {
            // Any value except null and "Off" means on.
            var on = newValue != null && newValue != "Off";
            if (node.Group is { } g)
            {
                // In a group, unchecking changes nothing; the group keeps its value.
                if (on) g.RawValue = node.OnValue;
            }
            else node.RawValue = on ? node.OnValue : node.OffValue;
            RunEvent(node, "click", new XfaEventArgs { Name = "click", Target = node });
            RunEvent(node, "change", new XfaEventArgs { Name = "change", Target = node, NewText = node.RawValue, PrevText = previous });
            if (node.Group is { } ge)
                RunEvent(ge, "click", new XfaEventArgs { Name = "click", Target = ge });
        }
        else
        {
            var text = string.IsNullOrEmpty(newValue) ? null : newValue;
            var args = new XfaEventArgs { Name = "change", Target = node, NewText = text, PrevText = previous, FullText = text };
            RunEvent(node, "change", args);
            // A script can put the value back (cancelAction).
            node.RawValue = args.CancelAction ? previous : (text);
            RunEvent(node, "exit", new XfaEventArgs { Name = "exit", Target = node });
        }

        RunCalculations();
        // A cancelled edit whose restored value differs from what was typed forces a redraw, so
        // the editor shows the value put back.
        var changed = _dirty || node.RawValue != (node.Ui.Kind == XfaUiKind.CheckButton ? node.RawValue : (string.IsNullOrEmpty(newValue) ? null : newValue));
        _dirty |= changed;
        return Finish();
    }

    public XfaChangeKind Click(PdfDictionary widget)
    {
        if (NodeFor(widget) is not XfaNode node) return XfaChangeKind.None;
        RunEvent(node, "click", new XfaEventArgs { Name = "click", Target = node });
        RunCalculations();
        return Finish();
    }

    /// <summary>The pointer moved into the widget: enter.</summary>
    public XfaChangeKind Enter(PdfDictionary widget)
    {
        if (NodeFor(widget) is not XfaNode node) return XfaChangeKind.None;
        RunEvent(node, "enter", new XfaEventArgs { Name = "enter", Target = node });
        return Finish();
    }

    /// <summary>execEvent by SOM expression: click, change, ready and the like.</summary>
    public XfaChangeKind ExecEvent(string som, string activity)
    {
        if (XfaSom.ResolveNode(this, null, som) is not { } node)
        {
            Diagnostics?.Warn($"XFA: no node for '{som}'");
            return XfaChangeKind.None;
        }
        // In a group a scripted click only selects; it never clears the group.
        if (activity == "click" && node is XfaField f && f.Ui is { Kind: XfaUiKind.CheckButton })
        {
            // A scripted click toggles a check button, as a real one does.
            if (f.Group is { } g) g.RawValue = f.OnValue;
            else f.RawValue = f.IsChecked ? f.OffValue : f.OnValue;
        }
        RunEvent(node, activity, new XfaEventArgs { Name = activity, Target = node });
        RunCalculations();
        // Always marked dirty, so a scripted event always redraws.
        _dirty = true;
        return Finish();
    }

    /// <summary>Sets a field's value by SOM expression.</summary>
    public XfaChangeKind SetValue(string som, string value)
    {
        if (XfaSom.ResolveNode(this, null, som) is not XfaField f) return XfaChangeKind.None;
        var previous = f.RawValue;
        // Here the value is stored before change runs, and NewText carries the string as passed,
        // "" included. CancelAction is not looked at.
        f.RawValue = string.IsNullOrEmpty(value) ? null : value;
        RunEvent(f, "change", new XfaEventArgs { Name = "change", Target = f, NewText = value, PrevText = previous });
        RunEvent(f, "exit", new XfaEventArgs { Name = "exit", Target = f });
        RunCalculations();
        _dirty = true;
        return Finish();
    }

    /// <summary>validate() on the root node of the form.</summary>
    public bool Validate() => ValidateAll();

    /// <summary>Fields holding a value, for the submit request.</summary>
    private int FilledFieldCount()
        => Walk(Root).OfType<XfaField>().Count(f => !string.IsNullOrEmpty(f.RawValue));

    /// <summary>
    /// The request the form's submit handler describes: the form data in the format it asks for,
    /// together with the document itself when the format is a PDF or embedding is requested.
    /// This is the same package <see cref="RunSubmit"/> hands to the host.
    /// </summary>
    internal XfaSubmitRequest BuildSubmission(XfaSubmitInfo info)
    {
        RunAll("preSubmit");
        RunCalculations();
        XfaDataBinder.Write(this, _datasets);
        var format = XfaSubmitBuilder.ParseFormat(info.Format);

        string? pdfBase64 = null;
        if (format == XfaSubmitFormat.Pdf || info.EmbedPdf)
        {
            // The whole document is saved, so the package carries the form as it is now.
            using var buffer = new MemoryStream();
            // preSave runs and the datasets packet is stored in the document itself, so submitting
            // with the PDF changes the open document.
            BeforeSave();
            // A full rewrite, so the body is one self-contained file.
            PdfWriter.Save(Doc, buffer, new PdfSaveOptions { Incremental = false, CompressStreams = true, UseObjectStreams = true });
            if (format == XfaSubmitFormat.Pdf)
                return Request(info, format, buffer.ToArray(), ".pdf");
            pdfBase64 = Convert.ToBase64String(buffer.ToArray());
        }

        // Any other format, xdp included, becomes an XDP package, carrying the PDF when one was
        // embedded.
        string body = format switch
        {
            XfaSubmitFormat.Xml => XfaSubmitBuilder.BuildXml(_datasets),
            XfaSubmitFormat.UrlEncoded or XfaSubmitFormat.FormData or XfaSubmitFormat.Multipart
                => XfaSubmitBuilder.BuildUrlEncoded(_datasets),
            _ => XfaSubmitBuilder.BuildXdp(_datasets, info.XdpContent, _package.Template, _package.Config, pdfBase64),
        };

        // Only "UTF-16", in any case, selects little-endian UTF-16; everything else is UTF-8.
        // GetBytes adds no byte order mark.
        var text = info.TextEncoding.Equals("UTF-16", StringComparison.OrdinalIgnoreCase)
            ? System.Text.Encoding.Unicode : System.Text.Encoding.UTF8;
        return Request(info, format, text.GetBytes(body), XfaSubmitBuilder.ExtensionFor(format));
    }

    /// <summary>
    /// An unnamed root gives the file name "form" plus the extension; FormName keeps the name as it
    /// is.
    /// </summary>
    private XfaSubmitRequest Request(XfaSubmitInfo info, XfaSubmitFormat format,
        byte[] body, string extension) => new()
        {
            Target = info.Target, Format = format, Body = body,
            ContentType = XfaSubmitBuilder.ContentTypeFor(format),
            FileName = (string.IsNullOrWhiteSpace(Root.Name) ? "form" : Root.Name) + extension,
            FormName = Root.Name, FilledFieldCount = FilledFieldCount(),
        };

    /// <summary>
    /// Submit from a button's submit handler: the form is validated, preSubmit runs, the data
    /// is written back, and the host delivers the package in the format the handler asked for.
    /// </summary>
    internal XfaSubmitResult RunSubmit(XfaSubmitInfo info)
    {
        // Checked before validation, so a form without a target runs none of its scripts.
        if (string.IsNullOrWhiteSpace(info.Target))
        {
            Diagnostics?.Warn("XFA submit has no target; nothing was sent.");
            return new XfaSubmitResult(false, Error: "This form does not say where to send the data.");
        }
        // A form that does not validate is not sent at all.
        if (!ValidateAll())
            return new XfaSubmitResult(false, Error: "The form was not sent: some answers are missing or not valid.");
        var request = BuildSubmission(info);
        var result = Host.Submit(request);
        if (result.Sent) Diagnostics?.Info($"XFA form submitted to {request.Target} ({request.Body.Length} bytes, {request.Format}).");
        return result;
    }

    /// <summary>exportData(): the form data as a package, without sending it anywhere.</summary>
    internal string ExportData(string? format = null)
    {
        RunCalculations();
        XfaDataBinder.Write(this, _datasets);
        // No target and no validation: this only builds the package. BuildSubmission still runs
        // preSubmit and writes the data a second time.
        var info = new XfaSubmitInfo { Target = "", Format = string.IsNullOrWhiteSpace(format) ? "xdp" : format! };
        return Host.ExportData(BuildSubmission(info));
    }

    /// <summary>importData(): reads an exported package back into the form.</summary>
    internal bool ImportData()
    {
        var content = Host.ImportData();
        if (content == null || content.Length == 0) return false;
        try
        {
            // Always read as UTF-8; a leading BOM and anything before the first '<' are skipped.
            var text = System.Text.Encoding.UTF8.GetString(content).TrimStart('\uFEFF');
            var start = text.IndexOf('<');
            if (start < 0) return false;
            var xdp = XElement.Parse(text[start..]);
            // A datasets element is taken whole. Without one, the children of the first data
            // element are wrapped, and without that the whole parsed document becomes the data.
            var data = xdp.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == "datasets")
                       ?? new XElement("datasets", new XElement("data",
                           xdp.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == "data")?.Elements() ?? new[] { xdp }));
            // The packet's contents are swapped, not the element, so _datasets stays the same
            // object the rest of the session holds.
            _datasets.RemoveNodes();
            foreach (var child in data.Elements()) _datasets.Add(new XElement(child));
            // The cached wrappers hold the old data element, which may have been replaced; they
            // are built again on next use.
            _dataRoot = null; _datasetsObject = null;
            XfaDataBinder.Read(this, _datasets);
            RunAll("initialize");
            RunCalculations();
            _dirty = true;
            Finish();
            return true;
        }
        catch (Exception ex) { Diagnostics?.Warn($"XFA data could not be imported: {ex.Message}"); return false; }
    }

    /// <summary>Convenience: submit everything the form's own <c>&lt;submit&gt;</c> describes.</summary>
    public XfaSubmitResult? SubmitForm()
    {
        // Only the first submit handler in document order is used, and the button's other events
        // do not run.
        foreach (var node in Walk(Root))
            foreach (var ev in node.Events)
                if (ev.Submit is { } info) return RunSubmit(info);
        return null;
    }

    public bool HasSubmit => Walk(Root).Any(n => n.Events.Any(e => e.Submit != null));

    /// <summary>The form data as a package, in the given format.</summary>
    public string ExportFormData(string format = "xdp") => ExportData(format);

    /// <summary>Reads previously exported form data into the document.</summary>
    public bool ImportFormData() => ImportData();

    /// <summary>Runs a script against the form and draws the pages again if it changed.</summary>
    public string? RunScript(string javascript)
    {
        var ev = new XfaEvent { Activity = "script", Script = javascript };
        var result = Js.Run(ev, Root, new XfaEventArgs { Name = "script", Target = Root });
        RunCalculations();
        if (_dirty) Finish();
        return XfaJs.ToText(result);
    }

    // ---------- save and print ----------

    /// <summary>preSave runs, and the data is written back into the datasets packet.</summary>
    public void BeforeSave()
    {
        RunAll("preSave");
        RunCalculations();
        // Laid out and built before storing so the saved pages match the data; layout:ready does
        // not run here.
        if (_dirty) { Relayout(); Build(); }
        StoreData();
    }

    /// <summary>The form's current data is written into the datasets packet, without running any of its scripts.</summary>
    public void StoreData()
    {
        try { XfaDataBinder.Write(this, _datasets); StoreDatasetsPacket(); }
        catch (Exception ex) { Diagnostics?.Warn($"XFA data could not be written: {ex.Message}"); }
    }

    public string DatasetsXml()
    {
        XfaDataBinder.Write(this, _datasets);
        return _datasets.ToString(SaveOptions.DisableFormatting);
    }

    private void StoreDatasetsPacket()
    {
        var acroForm = Doc.Catalog.GetDictionary((PdfName)"AcroForm");
        var xfa = acroForm?.Get(PdfName.Get("XFA"));
        var xml = System.Text.Encoding.UTF8.GetBytes(_datasets.ToString(SaveOptions.DisableFormatting));

        var single = _package.SingleStream;
        if (single != null)
        {
            var root = _package.XdpRoot;
            if (root != null)
            {
                var existing = root.Elements().FirstOrDefault(e => e.Name.LocalName == "datasets");
                if (existing == null) root.Add(_datasets);
                else if (!ReferenceEquals(existing, _datasets)) existing.ReplaceWith(_datasets);
                single.SetData(System.Text.Encoding.UTF8.GetBytes(root.ToString(SaveOptions.DisableFormatting)), false);
                Doc.MarkDirty(single);
                return;
            }
        }

        // Only the items at even indexes are checked as names. An XFA entry that is neither a
        // parsed single stream nor an array is left as it was.
        if (xfa is PdfArray array)
        {
            // An existing datasets piece is replaced in place; otherwise one is added
            // before the last pair.
            for (var i = 0; i + 1 < array.Count; i += 2)
                if (array.Get(i) is PdfString n && n.ToText() == "datasets" && array.Get(i + 1) is PdfStream s)
                {
                    s.SetData(xml, false);
                    Doc.MarkDirty(s);
                    return;
                }
            var packet = new PdfStream(xml, Doc);
            // With fewer than two items the new pair goes first.
            var at = Math.Max(0, array.Count - 2);
            var items = new List<PdfObject>();
            for (var i = 0; i < array.Count; i++) items.Add(array[i]);
            // Both go in at the same index, so the name ends up before its stream. With [a, A, b,
            // B], at is 2 and the result is [a, A, "datasets", D, b, B].
            items.Insert(at, Doc.AddObject(packet));
            items.Insert(at, new PdfString("datasets"));
            var replacement = new PdfArray(Doc);
            foreach (var it in items) replacement.Add(it);
            acroForm!.Set((PdfName)"XFA", replacement);
            if (!Doc.MarkDirty(acroForm)) Doc.MarkCatalogDirty();
        }
    }

    /// <summary>prePrint runs before the document is printed.</summary>
    public void BeforePrint()
    {
        RunAll("prePrint");
        if (_dirty) { Relayout(); Build(); }
    }

    // ---------- machinery ----------

    private XfaChangeKind Finish()
    {
        if (!_dirty) return XfaChangeKind.None;
        Relayout();
        // Relayout has already cleared _dirty, so a layout:ready script that changes something is
        // drawn with this layout and laid out again only on the next Finish.
        RunAll("ready", "$layout");
        Build();
        return XfaChangeKind.Structure;
    }

    /// <summary>The current state of the form dressed as a template the layout and the builder accept.</summary>
    private XfaTemplate RuntimeTemplate()
    {
        var t = new XfaTemplate { Root = Root, PageSet = Template.PageSet };
        foreach (var pair in Template.ById) t.ById[pair.Key] = pair.Value;
        return t;
    }

    private void Relayout()
    {
        Layout = new XfaLayoutEngine(RuntimeTemplate(), Fonts).Run();
        // A new map rather than a cleared one, so a NodesOnPage enumeration in progress keeps
        // reading the old one.
        PageOf = new Dictionary<XfaNode, int>(ReferenceEqualityComparer.Instance);
        for (var p = 0; p < Layout.Pages.Count; p++)
            foreach (var item in Layout.Pages[p].Items) Index(item, p);
        _dirty = false;
    }

    private void Index(XfaLayoutItem item, int page)
    {
        // The first page wins, so a node that spans pages reports the page it starts on.
        if (!PageOf.ContainsKey(item.Node)) PageOf[item.Node] = page;
        foreach (var c in item.Children) Index(c, page);
    }

    private void Build()
    {
        // Rebuilt listeners and scripts can lead back here; the flag makes such a nested call
        // return at once. Nothing is built before the first layout.
        if (_building || Layout == null) return;
        _building = true;
        try
        {
            var builder = new XfaPdfBuilder(Doc, RuntimeTemplate(), Layout, Fonts) { WarnedPictures = _warnedPictures };
            builder.Build();
            // Assigned only after the build succeeds, and before Rebuilt fires, so listeners read
            // the new map.
            Widgets = builder.WidgetMap;
            XfaMaterializer.RecordLayout(Layout);
            Rebuilt?.Invoke();
        }
        finally { _building = false; }
    }

    private sealed class SilentHost : IXfaHost
    {
        public int MessageBox(string message, string title, int icon = 0, int buttons = 0) => 1;
        public string? Response(string question, string title, string? defaultValue, bool password) => null;
        public void SetFocus(string somExpression) { }
        public void LaunchUrl(string url) { }
        public void Log(string message) { }
    }
}
