// The XAML stand-in task of XamlStandIn.targets (compiled by MSBuild's RoslynCodeTaskFactory, not part of the app).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text;
using System.Xml;
using System.Xml.Linq;

public class XamlStandInGenerate : Microsoft.Build.Utilities.Task
{
    public Microsoft.Build.Framework.ITaskItem[] Files { get; set; }
    public Microsoft.Build.Framework.ITaskItem[] References { get; set; }
    public string OutputDir { get; set; }
    [Microsoft.Build.Framework.Output] public Microsoft.Build.Framework.ITaskItem[] Generated { get; set; }

    const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
    const string XamlNs = "http://schemas.microsoft.com/winfx/2006/xaml";
    static readonly string[] PresentationNamespaces = {
        "Microsoft.UI.Xaml", "Microsoft.UI.Xaml.Controls", "Microsoft.UI.Xaml.Controls.Primitives",
        "Microsoft.UI.Xaml.Documents", "Microsoft.UI.Xaml.Media", "Microsoft.UI.Xaml.Media.Imaging",
        "Microsoft.UI.Xaml.Media.Animation", "Microsoft.UI.Xaml.Shapes", "Microsoft.UI.Xaml.Input",
        "Microsoft.UI.Xaml.Data", "Microsoft.UI.Xaml.Navigation" };

    // Full type name -> (base type full name, event names declared on it), from the WinUI assembly.
    readonly Dictionary<string, (string Base, HashSet<string> Events)> _types = new();

    public override bool Execute()
    {
        foreach (var r in References.Where(r => Path.GetFileName(r.ItemSpec) == "Microsoft.WinUI.dll"))
            ReadTypes(r.ItemSpec);
        Directory.CreateDirectory(OutputDir);
        var outputs = new List<Microsoft.Build.Framework.ITaskItem>();
        foreach (var f in Files)
        {
            var code = Generate(f.ItemSpec);
            if (code == null) continue;
            var path = Path.Combine(OutputDir, Path.GetFileNameWithoutExtension(f.ItemSpec) + ".g.cs");
            if (!File.Exists(path) || File.ReadAllText(path) != code) File.WriteAllText(path, code);
            outputs.Add(new Microsoft.Build.Utilities.TaskItem(path));
        }
        Generated = outputs.ToArray();
        return !Log.HasLoggedErrors;
    }

    void ReadTypes(string path)
    {
        using var pe = new PEReader(File.OpenRead(path));
        var md = pe.GetMetadataReader();
        foreach (var h in md.TypeDefinitions)
        {
            var t = md.GetTypeDefinition(h);
            string baseName = null;
            if (t.BaseType.IsNil) { }
            else if (t.BaseType.Kind == HandleKind.TypeReference)
            {
                var b = md.GetTypeReference((TypeReferenceHandle)t.BaseType);
                baseName = md.GetString(b.Namespace) + "." + md.GetString(b.Name);
            }
            else if (t.BaseType.Kind == HandleKind.TypeDefinition)
            {
                var b = md.GetTypeDefinition((TypeDefinitionHandle)t.BaseType);
                baseName = md.GetString(b.Namespace) + "." + md.GetString(b.Name);
            }
            var events = new HashSet<string>(t.GetEvents().Select(e => md.GetString(md.GetEventDefinition(e).Name)));
            _types[md.GetString(t.Namespace) + "." + md.GetString(t.Name)] = (baseName, events);
        }
    }

    string TypeOf(XElement e)
    {
        var ns = e.Name.NamespaceName;
        if (ns == Presentation)
            return PresentationNamespaces.Select(n => n + "." + e.Name.LocalName).FirstOrDefault(_types.ContainsKey);
        if (ns == XamlNs) return "System." + e.Name.LocalName;
        return ns.StartsWith("using:") ? ns.Substring(6) + "." + e.Name.LocalName : null;
    }

    bool IsEvent(string type, string name)
    {
        for (var t = type; t != null && _types.TryGetValue(t, out var info); t = info.Base)
            if (info.Events.Contains(name)) return true;
        return false;
    }

    void Error(string file, XObject at, string message)
    {
        var li = (IXmlLineInfo)at;
        Log.LogError(null, "XSI001", null, file, li.LineNumber, li.LinePosition, 0, 0, message);
    }

    string Generate(string file)
    {
        var doc = XDocument.Load(file, LoadOptions.SetLineInfo);
        var root = doc.Root;
        var cls = (string)root.Attribute(XName.Get("Class", XamlNs));
        if (cls == null) { Error(file, root, "the root element has no x:Class"); return null; }
        bool isApp = root.Name.LocalName == "Application";
        var fields = new StringBuilder();
        var hookups = new StringBuilder();
        var checks = new StringBuilder();
        var checkBody = new StringBuilder();
        int generatedNames = 0, checkArgs = 0;

        // Hooks one element's events: on the loaded tree, or (inside a template) only in the never-called check.
        void Walk(XElement e, bool inTemplate)
        {
            if (e.Name.LocalName.Contains('.'))
            {
                foreach (var c in e.Elements()) Walk(c, inTemplate);
                return;
            }
            var type = TypeOf(e);
            if (type == null) { Error(file, e, "unknown element type " + e.Name); return; }
            var name = (string)e.Attribute(XName.Get("Name", XamlNs));
            var events = e.Attributes().Where(a => a.Name.Namespace == XNamespace.None
                && !a.Name.LocalName.Contains('.') && IsEvent(type, a.Name.LocalName)).ToList();
            string target = null;
            if (e == root) target = "this";
            else if (inTemplate && events.Count > 0)
            {
                target = "e" + ++checkArgs;
                checks.Append(checks.Length == 0 ? "" : ", ").Append("global::" + type + " " + target);
            }
            else if (name != null && !inTemplate)
            {
                fields.AppendLine($"    internal global::{type} {name};");
                hookups.AppendLine($"        {name} = (global::{type})content.FindName(\"{name}\");");
                target = name;
            }
            else if (events.Count > 0)
            {
                var made = "_xamlStandIn" + ++generatedNames;
                e.SetAttributeValue(XName.Get("Name", XamlNs), made);
                target = $"((global::{type})content.FindName(\"{made}\"))";
            }
            foreach (var a in events)
            {
                (inTemplate ? checkBody : hookups).AppendLine($"        {target}.{a.Name.LocalName} += {a.Value};");
                a.Remove();
            }
            bool template = inTemplate || e.Name.LocalName.EndsWith("Template");
            foreach (var c in e.Elements()) Walk(c, template);
        }

        Walk(root, false);
        var unknown = root.Attributes().FirstOrDefault(a => !a.IsNamespaceDeclaration && a.Name.Namespace == XNamespace.None);
        if (unknown != null) Error(file, unknown, "a root attribute other than an event is not supported off Windows: " + unknown.Name);

        // The markup loaded at run time: the single content element (or, for the application, its resources).
        var content = isApp
            ? root.Element(XName.Get("Application.Resources", Presentation))?.Elements().SingleOrDefault()
            : root.Elements().SingleOrDefault(c => !c.Name.LocalName.Contains('.'));
        if (content == null && (!isApp || root.HasElements)) { Error(file, root, "expected one content element"); return null; }
        if (content != null)
            foreach (var a in root.Attributes().Where(a => a.IsNamespaceDeclaration))
                if (content.Attribute(a.Name) == null) content.Add(new XAttribute(a.Name, a.Value));

        int dot = cls.LastIndexOf('.');
        var sb = new StringBuilder();
        sb.AppendLine("// <auto-generated>Made by XamlStandIn.targets from " + Path.GetFileName(file) + "; do not edit.</auto-generated>");
        sb.AppendLine("#nullable disable");
        sb.AppendLine($"namespace {cls.Substring(0, dot)};");
        sb.AppendLine();
        sb.AppendLine($"partial class {cls.Substring(dot + 1)}");
        sb.AppendLine("{");
        sb.Append(fields);
        sb.AppendLine("    private bool _contentLoaded;");
        sb.AppendLine();
        sb.AppendLine("    public void InitializeComponent()");
        sb.AppendLine("    {");
        sb.AppendLine("        if (_contentLoaded) return;");
        sb.AppendLine("        _contentLoaded = true;");
        if (content != null && isApp)
            sb.AppendLine("        Resources = (global::Microsoft.UI.Xaml.ResourceDictionary)global::Microsoft.UI.Xaml.Markup.XamlReader.Load(Markup);");
        else if (content != null)
        {
            sb.AppendLine("        var content = (global::Microsoft.UI.Xaml.FrameworkElement)global::Microsoft.UI.Xaml.Markup.XamlReader.Load(Markup);");
            sb.AppendLine("        Content = content;");
        }
        sb.Append(hookups);
        sb.AppendLine("    }");
        if (checkBody.Length > 0)
        {
            sb.AppendLine();
            sb.AppendLine("    // Template event handlers, checked by the compiler; never called.");
            sb.AppendLine($"    private void CheckTemplateEvents({checks})");
            sb.AppendLine("    {");
            sb.Append(checkBody);
            sb.AppendLine("    }");
        }
        if (content != null)
        {
            sb.AppendLine();
            sb.AppendLine("    private const string Markup = @\"" + content.ToString(SaveOptions.DisableFormatting).Replace("\"", "\"\"") + "\";");
        }
        if (isApp)
        {
            sb.AppendLine();
            sb.AppendLine("    [global::System.STAThread]");
            sb.AppendLine("    static void Main(string[] args)");
            sb.AppendLine("    {");
            sb.AppendLine("        global::WinRT.ComWrappersSupport.InitializeComWrappers();");
            sb.AppendLine("        global::Microsoft.UI.Xaml.Application.Start(p =>");
            sb.AppendLine("        {");
            sb.AppendLine("            var context = new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(");
            sb.AppendLine("                global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());");
            sb.AppendLine("            global::System.Threading.SynchronizationContext.SetSynchronizationContext(context);");
            sb.AppendLine($"            new {cls.Substring(dot + 1)}();");
            sb.AppendLine("        });");
            sb.AppendLine("    }");
        }
        sb.AppendLine("}");
        return sb.ToString();
    }
}
