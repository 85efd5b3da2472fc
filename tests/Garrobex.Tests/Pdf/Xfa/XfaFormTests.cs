/*
 * Builds PDF documents that carry only an XFA form and checks what the library makes of them once
 * they are reopened. Open assembles the XDP text from Template and Data. It stores that text under
 * the AcroForm's XFA entry, either as one stream or as name and stream packet pairs, sets
 * NeedsRendering, then writes the bytes and loads them again, so every test starts from a parsed
 * file. Tests find the generated AcroForm fields by the tail of their full name. They then drive
 * the XfaSession through a Host that records messages, submissions and import bytes instead of
 * showing or sending anything.
 */
using System.Text;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Forms;
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Rendering;
using Garrobex.Pdf.Writing;
using Garrobex.Pdf.Xfa;
using Garrobex.Pdf.Xfa.Runtime;
using ZXing;
using ZXing.Common;
using ZXing.PDF417;

namespace Garrobex.Tests.Pdf.Xfa;

/// <summary>
/// XFA forms as the viewer meets them: a document that holds only an XFA form (template and data
/// in one XDP stream, NeedsRendering set) is opened, laid out onto AcroForm pages and worked
/// through its <see cref="XfaSession"/>. Needs an installed TrueType font ($HOME/.fonts).
/// </summary>
public sealed class XfaFormTests
{
    /// <summary>
    /// An order form: a positioned head (customer, required; qty, whose change script marks
    /// status; total, calculated from qty; a button that adds an item), a repeating 1in item
    /// in a flowed wrapper, and a submit button, poured into one 10in content area per Letter page.
    /// </summary>
    private static string Template(string submitFormat, string headAttributes, string headContent) => $"""
        <template xmlns="http://www.xfa.org/schema/xfa-template/3.3/">
          <subform name="order" layout="tb">
            <pageSet><pageArea name="Page1"><medium short="8.5in" long="11in"/>
              <contentArea x="0.5in" y="0.5in" w="7.5in" h="10in"/></pageArea></pageSet>
            <subform name="head" w="7.5in" h="1in" {headAttributes}>{headContent}
              <field name="customer" x="0" y="0" w="3in" h="0.3in"><ui><textEdit/></ui>
                <caption reserve="1in"><value><text>Customer</text></value></caption>
                <validate nullTest="error"><message><text name="nullTest">Customer is required.</text></message></validate>
              </field>
              <field name="qty" x="0" y="0.4in" w="2in" h="0.3in"><ui><numericEdit/></ui>
                <event activity="change"><script contentType="application/x-javascript">status.rawValue = "qty " + xfa.event.newText;</script></event>
              </field>
              <field name="total" x="2.5in" y="0.4in" w="2in" h="0.3in"><ui><numericEdit/></ui>
                <calculate><script contentType="application/x-javascript">qty.rawValue * 2</script></calculate>
              </field>
              <field name="status" x="5in" y="0.4in" w="2in" h="0.3in"><ui><textEdit/></ui></field>
              <field name="add" x="5.5in" y="0" w="1in" h="0.3in"><ui><button/></ui>
                <caption><value><text>Add</text></value></caption>
                <event activity="click"><script contentType="application/x-javascript">_item.addInstance(true);</script></event>
              </field>
            </subform>
            <subform layout="tb"><subform name="item" w="7.5in" h="1in"><occur min="1" max="-1"/>
              <field name="desc" x="0" y="0" w="4in" h="0.3in"><ui><textEdit/></ui></field>
            </subform></subform>
            <field name="send" w="1in" h="0.3in"><ui><button/></ui>
              <event activity="click"><submit format="{submitFormat}" target="http://127.0.0.1:9/submit"/></event>
            </field>
          </subform>
        </template>
        """;

    private static string Data(string customer, int items) =>
        "<xfa:datasets xmlns:xfa=\"http://www.xfa.org/schema/xfa-data/1.0/\"><xfa:data><order>"
        + $"<head><customer>{customer}</customer><qty>3</qty></head>"
        + string.Concat(Enumerable.Range(1, items).Select(i => $"<item><desc>line {i}</desc></item>"))
        + "</order></xfa:data></xfa:datasets>";

    /// <summary>Writes an XFA-only document and opens it again, as the viewer opens a file.</summary>
    private static PdfDocument Open(string data, string submitFormat = "xdp", string headAttributes = "", string headContent = "",
        bool packets = false)
    {
        var doc = PdfDocument.CreateNew();
        // The four parts are in XDP order: opening element, template, datasets, closing element.
        // The loop below pairs them with packet names by this position.
        string[] xdp = ["<xdp:xdp xmlns:xdp=\"http://ns.adobe.com/xdp/\">", Template(submitFormat, headAttributes, headContent), data, "</xdp:xdp>"];
        var acroForm = new PdfDictionary(doc);
        acroForm.Set(PdfName.Get("Fields"), new PdfArray(doc));
        // Each stream is added as an indirect object, and the returned reference is what goes into
        // the array or the dictionary.
        PdfObject Stream(string text) => doc.AddObject(new PdfStream(Encoding.UTF8.GetBytes(text), doc));
        // One XDP stream, or the packet array: (name, stream) pairs that make the XDP together.
        var array = new PdfArray(doc);
        // Zip pairs preamble, template, datasets and postamble with the four XDP parts in order;
        // both sequences have four entries, so none is dropped.
        foreach (var (name, text) in new[] { "preamble", "template", "datasets", "postamble" }.Zip(xdp))
        {
            array.Add(new PdfString(name));
            array.Add(Stream(text));
        }
        // With packets false the whole XDP is joined into a single stream, and the array built
        // above goes unused.
        acroForm.Set(PdfName.Get("XFA"), packets ? array : Stream(string.Concat(xdp)));
        doc.Catalog.Set(PdfName.Get("AcroForm"), doc.AddObject(acroForm));
        doc.Catalog.Set(PdfName.Get("NeedsRendering"), true);
        // Writing to bytes and loading again sends the form down the same load path as a file read
        // from disk, instead of working on the objects in memory.
        return PdfDocument.Load(PdfWriter.ToBytes(doc));
    }

    /// <summary>
    /// Matches terminal fields whose full name ends in an underscore plus the XFA name, so "desc"
    /// finds every item instance at once.
    /// </summary>
    private static IEnumerable<FormField> Fields(PdfDocument doc, string name) =>
        AcroForm.Load(doc).TerminalFields.Where(f => f.FullName.EndsWith("_" + name, StringComparison.Ordinal));

    /// <summary>
    /// Single throws when no field or several fields match, so this is used only for names that
    /// occur once.
    /// </summary>
    private static FormField Field(PdfDocument doc, string name) => Fields(doc, name).Single();

    /// <summary>
    /// Acts on nothing: it collects messages, keeps a submit request in Sent and reports it as
    /// done, and ImportData returns whatever bytes the test put in ToImport.
    /// </summary>
    private sealed class Host : IXfaHost
    {
        public List<string> Messages { get; } = [];
        public XfaSubmitRequest? Sent;
        public byte[]? ToImport;
        /// <summary>
        /// Answers 1 whatever buttons were asked for.
        /// </summary>
        public int MessageBox(string message, string title, int icon = 0, int buttons = 0) { Messages.Add(message); return 1; }
        public string? Response(string question, string title, string defaultValue, bool password) => null;
        public void SetFocus(string somExpression) { }
        public void LaunchUrl(string url) { }
        public void Log(string message) { }
        public XfaSubmitResult Submit(XfaSubmitRequest request) { Sent = request; return new XfaSubmitResult(true); }
        /// <summary>
        /// Export returns the request body as text.
        /// </summary>
        public string? ExportData(XfaSubmitRequest data) => data.BodyAsText;
        public byte[]? ImportData() => ToImport;
    }

    [Fact]
    public void XfaOnlyDocument_IsLaidOutAsFillablePages()
    {
        // Ten items plus the 1in head make 11in of content against a 10in content area.
        var doc = Open(Data("Ada", 10));

        Assert.Equal(XfaKind.Dynamic, doc.Xfa);
        Assert.True(doc.XfaMaterialized);
        // 1in head and ten 1in items overflow the 10in content area: the tenth item goes on.
        Assert.Equal(2, doc.PageCount);

        var customer = Field(doc, "customer");
        Assert.Equal("Ada", customer.Value);
        var widget = customer.Widgets.Single();
        Assert.Equal(0, widget.PageIndex);
        // A 0.5in content-area x is 36pt and the 1in caption reserve is 72pt, so the text box
        // starts at 108pt.
        Assert.Equal(36 + 72, widget.Rect.Left, 1);      // content area x + caption reserve
        // PDF y runs up from the bottom: Letter is 792pt tall and the content area starts 36pt
        // below the top, so the field's top is 756pt.
        Assert.Equal(792 - 36, widget.Rect.Top, 1);

        var items = Fields(doc, "desc").ToList();
        Assert.Equal(10, items.Count);
        Assert.Equal(["line 1", "line 10"], new[] { items[0].Value, items[^1].Value });
        Assert.Equal(1, items[^1].Widgets.Single().PageIndex);
        // The tenth item opens the second page at the top of its content area, 756pt.
        Assert.Equal(792 - 36, items[^1].Widgets.Single().Rect.Top, 1);
        var send = Field(doc, "send").Widgets.Single();
        // On page two the wrapper holds only the 72pt tenth item, so the button's top is 756 - 72
        // = 684pt.
        Assert.Equal((1, 792 - 36 - 72), (send.PageIndex, send.Rect.Top));   // right below the wrapper's rest

        // The caption was measured and drawn with the installed font.
        var fonts = doc.Pages[0].Dictionary.GetDictionary(PdfName.Resources).GetDictionary(PdfName.Get("Font"));
        // Some font resource on page one must name the installed TrueType face that the caption
        // was set in.
        Assert.Contains(fonts.Keys, k => fonts.GetDictionary(k).GetNameValue(PdfName.Get("BaseFont")).Contains("DejaVu"));
    }

    [Fact]
    public void FillingLiveForm_RunsScriptsAndAddsInstances()
    {
        var doc = Open(Data("Ada", 1));
        var session = doc.XfaForm!;
        session.Host = new Host();
        // The data gives qty 3, so the calculate script yields 3 * 2 = 6 before any edit.
        Assert.Equal("6", Field(doc, "total").Value);

        // Editing qty to 4 runs its change script, which writes status, and reruns total's
        // calculation: 4 * 2 = 8.
        var change = session.FieldEdited(Field(doc, "qty").Widgets[0].Dictionary, "4");

        Assert.Equal(XfaChangeKind.Structure, change);
        Assert.Equal("8", Field(doc, "total").Value);
        Assert.Equal("qty 4", Field(doc, "status").Value);

        // The add button calls addInstance on item; the new instance must show up both as a second
        // desc field and as a second item element in the datasets.
        session.Click(Field(doc, "add").Widgets[0].Dictionary);
        Assert.Equal(2, Fields(doc, "desc").Count());
        Assert.Equal(2, System.Xml.Linq.XElement.Parse(session.DatasetsXml()).Descendants("item").Count());
    }

    [Theory]
    [InlineData("", false)]
    [InlineData("Ada", true)]
    public void CheckForm_ReportsRequiredFieldLeftEmpty(string customer, bool valid)
    {
        // An empty customer leaves the field with nullTest="error" empty.
        var doc = Open(Data(customer, 1));
        var host = new Host();
        doc.XfaForm!.Host = host;

        // A failed check hands the template's nullTest message to MessageBox; a filled field gives
        // no message at all.
        Assert.Equal(valid, doc.XfaForm.Validate());
        Assert.Equal(valid ? [] : ["Customer is required."], host.Messages);
    }

    [Theory]
    [InlineData("xdp", XfaSubmitFormat.Xdp, "<customer>Ada</customer>")]
    [InlineData("xml", XfaSubmitFormat.Xml, "<customer>Ada</customer>")]
    [InlineData("urlencoded", XfaSubmitFormat.UrlEncoded, "head.customer=Ada&head.qty=3")]
    [InlineData("formdata", XfaSubmitFormat.FormData, "head.customer=Ada&head.qty=3")]   // URL-encoded, as its Content-Type says
    public void SubmitForm_HandsHostTheDataInTheTemplatesFormat(string format, XfaSubmitFormat expected, string body)
    {
        // The submit element's format attribute takes the keyword in the first column; the host
        // should see the matching enum and the template's target.
        var doc = Open(Data("Ada", 1), format);
        var host = new Host();
        doc.XfaForm!.Host = host;

        var result = doc.XfaForm.SubmitForm();

        Assert.True(result!.Sent);
        Assert.Equal(expected, host.Sent!.Format);
        Assert.Equal("http://127.0.0.1:9/submit", host.Sent.Target);
        // Contains rather than Equal: the XML formats wrap the data, and the encoded forms are
        // checked by their leading pairs.
        Assert.Contains(body, host.Sent.BodyAsText);
    }

    [Fact]
    public void SubmitForm_WithRequiredFieldEmpty_SendsNothing()
    {
        var doc = Open(Data("", 1));
        var host = new Host();
        doc.XfaForm!.Host = host;

        // A failed validation stops the submit: the result reports nothing sent and the host's
        // Submit is never reached.
        Assert.False(doc.XfaForm.SubmitForm()!.Sent);
        Assert.Null(host.Sent);
    }

    [Fact]
    public void ExportedFormData_ImportsIntoAnotherCopy()
    {
        var source = Open(Data("Ada", 3));
        source.XfaForm!.Host = new Host();
        string exported = source.XfaForm.ExportFormData();
        Assert.Contains("<customer>Ada</customer>", exported);

        // The copy starts with an empty customer and one item, so the import has to fill the name
        // and grow the items from one to three.
        var copy = Open(Data("", 1));
        copy.XfaForm!.Host = new Host { ToImport = Encoding.UTF8.GetBytes(exported) };
        Assert.True(copy.XfaForm.ImportFormData());

        Assert.Equal("Ada", Field(copy, "customer").Value);
        Assert.Equal(["line 1", "line 2", "line 3"], Fields(copy, "desc").Select(f => f.Value));
    }

    [Theory]
    [InlineData(0, 2, "line 2", "line 3", "line 1")]
    [InlineData(2, 0, "line 3", "line 1", "line 2")]
    public void MoveInstance_PutsTheItemAtTheIndexAsked(int from, int to, params string[] expected)
    {
        // from and to are interpolated into the script, so each case runs its own moveInstance
        // call.
        var doc = Open(Data("Ada", 3), headContent: $"""
            <field name="move" x="6.5in" y="0" w="1in" h="0.3in"><ui><button/></ui>
              <event activity="click"><script contentType="application/x-javascript">_item.moveInstance({from}, {to});</script></event>
            </field>
            """);
        var session = doc.XfaForm!;
        session.Host = new Host();

        session.Click(Field(doc, "move").Widgets[0].Dictionary);

        // The order is read back from the datasets, not from the laid-out fields.
        var items = System.Xml.Linq.XElement.Parse(session.DatasetsXml()).Descendants("desc").Select(d => d.Value);
        Assert.Equal(expected, items);
    }

    [Theory]
    [InlineData("xfa.resolveNode(xfa.resolveNode('order.head.b').somExpression)")]   // somExpression resolves back
    [InlineData("this.parent.resolveNode('#subform[1].#field')")]                    // class references, first and later
    public void SomExpressions_ReachFieldsOfUnnamedSubforms(string expression)
    {
        // Two unnamed subforms hold one field each; only the second holds b, so either expression
        // must reach into it.
        var doc = Open(Data("Ada", 1), headContent: $"""
            <subform x="0" y="0.8in" w="1in" h="0.2in"><field name="a" w="1in" h="0.2in"/></subform>
            <subform x="1in" y="0.8in" w="1in" h="0.2in"><field name="b" w="1in" h="0.2in"/></subform>
            <field name="probe" x="6.5in" y="0" w="1in" h="0.3in"><ui><button/></ui>
              <event activity="click"><script contentType="application/x-javascript">xfa.host.messageBox({expression}.name);</script></event>
            </field>
            """);
        var host = new Host();
        doc.XfaForm!.Host = host;

        doc.XfaForm.Click(Field(doc, "probe").Widgets[0].Dictionary);

        // The probe passes the resolved node's name to messageBox, so exactly one message, b, must
        // arrive.
        Assert.Equal(["b"], host.Messages);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SavedForm_KeepsWhatWasTyped(bool packets)
    {
        // Runs once with the XDP as one stream and once as packets.
        var doc = Open(Data("Ada", 1), packets: packets);
        doc.XfaForm!.FieldEdited(Field(doc, "customer").Widgets[0].Dictionary, "Bob");
        // BeforeSave comes before writing; the typed value and the untouched item must both
        // survive the write and reload.
        doc.XfaForm.BeforeSave();

        var reopened = PdfDocument.Load(PdfWriter.ToBytes(doc));

        Assert.Equal("Bob", Field(reopened, "customer").Value);
        Assert.Equal("line 1", Field(reopened, "desc").Value);
    }

    [Fact]
    public void RadioGroup_FirstOptionChosenInSession_IsKept()
    {
        var doc = Open(Data("Ada", 1), headContent: """
            <exclGroup name="pay" x="3.5in" y="0" w="2in" h="0.3in">
              <field name="card" x="0" y="0" w="1in" h="0.3in"><ui><checkButton shape="round"/></ui><items><text>card</text></items></field>
              <field name="cash" x="1in" y="0" w="1in" h="0.3in"><ui><checkButton shape="round"/></ui><items><text>cash</text></items></field>
            </exclGroup>
            """);
        // As the viewer does: the radio is set, then the form hears of it.
        var pay = Field(doc, "pay");
        var card = pay.Widgets[0];
        // As in the viewer, the AcroForm field is set to the first widget's on state, and the
        // session is told with the same state name.
        pay.SetValue(card.OnState!);
        doc.XfaForm!.FieldEdited(card.Dictionary, card.OnState);
        doc.XfaForm.BeforeSave();

        // The reopened group reports card, the item text of the first option.
        Assert.Equal("card", Field(PdfDocument.Load(PdfWriter.ToBytes(doc)), "pay").Value);
    }

    /// <summary>
    /// The item's top is measured from the page top: after a shown or invisible head it is 36 + 72
    /// = 108pt on page 1; after a hidden head it is 36pt; after a breakAfter to a pageArea it is
    /// 36pt on page 2.
    /// </summary>
    [Theory]
    [InlineData("", "", 1, 36 + 72)]                             // items follow the head
    [InlineData("presence=\"invisible\"", "", 1, 36 + 72)]       // keeps its room
    [InlineData("presence=\"hidden\"", "", 1, 36)]                // gives its room up
    [InlineData("", "<breakAfter targetType=\"pageArea\"/>", 2, 36)]
    public void Layout_PresenceAndBreaksMoveWhatFollows(string headAttributes, string headContent, int pages, double firstItemY)
    {
        var doc = Open(Data("Ada", 1), headAttributes: headAttributes, headContent: headContent);

        Assert.Equal(pages, doc.PageCount);
        // page, y, x, w, h, type, name, text
        var item = XfaMaterializer.LastLayoutDump.Select(l => l.Split('\t')).First(c => c[6] == "item");
        // Dump page numbers count from one, so they compare directly with the page count.
        Assert.Equal(pages.ToString(), item[0]);
        Assert.Equal(firstItemY, double.Parse(item[1], System.Globalization.CultureInfo.InvariantCulture), 1);
    }

    [Fact]
    public void OverlongWordOfAstralCharacters_IsBrokenAcrossLines()
    {
        // Forty copies of a character outside the Basic Multilingual Plane, each a surrogate pair
        // in the string, form one word with no break points.
        var word = string.Concat(Enumerable.Repeat("\U0001D400", 40));
        var doc = Open(Data("Ada", 1), headContent: $"""
            <draw name="note" x="3.5in" y="0" w="1in" h="0.3in"><value><text>{word}</text></value></draw>
            """);

        // Materialization must finish and stay on one page.
        Assert.True(doc.XfaMaterialized);
        Assert.Equal(1, doc.PageCount);
    }

    [Fact]
    public void BarcodeField_IsDrawnAsReadablePdf417()
    {
        var doc = Open(Data("Ada", 1), headContent: """
            <field name="code" x="3.125in" y="0" w="2.3in" h="0.35in">
              <ui><barcode type="pdf417" moduleWidth="1pt"/></ui><value><text>GBX-417 Ada</text></value></field>
            """);

        // Renders page one at scale 4, which gives the decoder enough pixels per module.
        var page = PageRenderer.Render(doc.Pages[0], 4);
        // Keeps bits 8 to 15 of each packed pixel, one colour channel, which serves as the grey
        // level of a black and white symbol.
        var grey = page.Pixels.Select(p => (byte)(p >> 8)).ToArray();
        // ZXing binarizes the grey image and reads the PDF417 symbol; read is null when nothing
        // decodes, and the assertion then fails on a null text.
        var read = new PDF417Reader().decode(new BinaryBitmap(new HybridBinarizer(
            new RGBLuminanceSource(grey, page.Width, page.Height, RGBLuminanceSource.BitmapFormat.Gray8))));

        Assert.Equal("GBX-417 Ada", read?.Text);
    }
}
