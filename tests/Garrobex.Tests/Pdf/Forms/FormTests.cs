/*
 * Exercises the AcroForm API end to end on one-page documents from TestDocs. Each test creates or
 * edits fields through AcroForm and FormField, often by writing dictionary entries directly. Many
 * tests then save and reload through TestDocs.Reopen before checking values, widget /AS states and
 * the text drawn in appearance streams. Calculation and display-format tests attach JavaScript
 * actions under /AA and read the results through field values and
 * FieldCalculator.FormatForDisplay. The other tests cover clearing, flattening, designer edits,
 * deleting field trees, auto-detection, types inherited from a parent, and radio and choice
 * options.
 */
using Garrobex.Pdf;
using Garrobex.Pdf.Forms;
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Text;
using Garrobex.Tests.Pdf.Rendering;

namespace Garrobex.Tests.Pdf.Forms;

public class FormTests
{
    [Fact]
    public void Filling_each_kind_of_field_saves_the_values_and_regenerates_the_appearances()
    {
        var doc = TestDocs.Page();
        var form = AcroForm.Load(doc);
        var name = form.CreateField(FieldType.Text, "Name", 0, new PdfRectangle(20, 160, 180, 180));
        var notes = form.CreateField(FieldType.Text, "Notes", 0, new PdfRectangle(20, 100, 180, 150));
        // Ff is written straight into the field dictionary after creation. The Multiline flag is
        // what lets the newline value be drawn as two lines, and the "(Second line) Tj" check
        // below depends on that.
        notes.Dictionary.Set("Ff", (int)FieldFlags.Multiline);
        var agree = form.CreateField(FieldType.CheckBox, "Agree", 0, new PdfRectangle(200, 160, 214, 174));
        // The final argument is the first widget's on-state. AddRadioOption then adds a second
        // widget to the same field on page 0, with its own on-state "Choice2".
        var size = form.CreateField(FieldType.RadioButton, "Size", 0, new PdfRectangle(200, 140, 214, 154), null, "Choice1");
        form.AddRadioOption(size, 0, new PdfRectangle(220, 140, 234, 154), "Choice2");
        var colour = form.CreateField(FieldType.ComboBox, "Colour", 0, new PdfRectangle(200, 110, 290, 130), ["Red", "Green"]);
        var pets = form.CreateField(FieldType.ListBox, "Pets", 0, new PdfRectangle(200, 40, 290, 100), ["Cat", "Dog", "Fish"]);

        // As DocumentView's editors commit them.
        name.SetValue("Alice");
        notes.SetValue("First line\nSecond line");
        // Toggles the box as a click would. It starts unchecked, so the first widget's on-state is
        // written, or "Yes" when that widget has none; the saved value is expected to be "Yes".
        agree.SetValue(!agree.IsChecked ? agree.Widgets[0].OnState ?? "Yes" : "Off");
        // Choosing the second widget by its on-state makes the field value "Choice2".
        size.SetValue(size.Widgets[1].OnState);
        colour.SetValue("Green");
        // After the reload, the two list selections read back as one Value joined by a newline,
        // "Dog\nFish".
        pets.SetValues(["Dog", "Fish"]);

        // Reopen writes the document to bytes and parses them again, so every check below sees
        // what was actually saved.
        var saved = AcroForm.Load(TestDocs.Reopen(doc));
        Assert.Equal(["Alice", "First line\nSecond line", "Yes", "Choice2", "Green", "Dog\nFish"], saved.TerminalFields.Select(f => f.Value));
        Assert.True(saved["Agree"]!.IsChecked);
        // Each radio widget keeps its own /AS: the unchosen one is Off and the chosen one holds
        // its own on-state name.
        Assert.Equal(["Off", "Choice2"], saved["Size"]!.Widgets.Select(w => w.Dictionary.GetNameValue("AS")));
        Assert.Contains("(Alice) Tj", TestDocs.Appearance(saved["Name"]!));
        Assert.Contains("(Second line) Tj", TestDocs.Appearance(saved["Notes"]!));
        Assert.Contains("(Green) Tj", TestDocs.Appearance(saved["Colour"]!));
        Assert.Contains("(Fish) Tj", TestDocs.Appearance(saved["Pets"]!));
    }

    /// <summary>
    /// With A = 2 and B = 8, SUM gives 10, PRD 16, AVG 5, MIN 2 and MAX 8. The custom script gives
    /// 2 * 3 + max(1, 2) = 8.
    /// </summary>
    [Theory]
    [InlineData("AFSimple_Calculate(\"SUM\", new Array(\"A\", \"B\"));", "10")]
    [InlineData("AFSimple_Calculate(\"PRD\", new Array(\"A\", \"B\"));", "16")]
    [InlineData("AFSimple_Calculate(\"AVG\", new Array(\"A\", \"B\"));", "5")]
    [InlineData("AFSimple_Calculate(\"MIN\", new Array(\"A\", \"B\"));", "2")]
    [InlineData("AFSimple_Calculate(\"MAX\", new Array(\"A\", \"B\"));", "8")]
    [InlineData("event.value = this.getField(\"A\").value * 3 + Math.max(1, 2);", "8")]
    public void A_calculated_field_follows_the_fields_it_uses(string js, string expected)
    {
        var doc = TestDocs.Page();
        var form = AcroForm.Load(doc);
        form.CreateField(FieldType.Text, "A", 0, new PdfRectangle(20, 60, 60, 75));
        form.CreateField(FieldType.Text, "B", 0, new PdfRectangle(70, 60, 110, 75));
        var total = form.CreateField(FieldType.Text, "Total", 0, new PdfRectangle(120, 60, 180, 75));
        // As the properties pane writes a calculation: /AA /C, /AA /F and the field in /CO.
        var aa = new PdfDictionary(doc);
        aa.Set("C", TestDocs.Script(doc, js));
        aa.Set("F", TestDocs.Script(doc, "AFNumber_Format(2, 0, 0, 0, \"$\", true);"));
        total.Dictionary.Set("AA", aa);
        // /CO lists the fields that carry calculations. EnsureIndirect gives Total's dictionary a
        // reference so it can appear in the array.
        form.Dictionary.Set("CO", new PdfArray(doc) { doc.EnsureIndirect(total.Dictionary) });

        // Reloading first means the calculation is driven by the saved /AA and /CO entries.
        var reopened = AcroForm.Load(TestDocs.Reopen(doc));
        reopened["A"]!.SetValue("2");
        reopened["B"]!.SetValue("8");
        // Setting A and then B is expected to recompute Total. Value holds the plain result, while
        // the /F script adds "$" and two decimals only in the drawing, so 10 is shown as "$10.00".
        Assert.Equal(expected, reopened["Total"]!.Value);
        Assert.Contains($"(${expected}.00) Tj", TestDocs.Appearance(reopened["Total"]!));
    }

    [Fact]
    public void Clearing_resets_what_can_be_edited_and_flattening_turns_the_fields_into_page_text()
    {
        var doc = TestDocs.Page();
        var form = AcroForm.Load(doc);
        form.CreateField(FieldType.Text, "Name", 0, new PdfRectangle(20, 160, 180, 180)).SetValue("Alice");
        var reference = form.CreateField(FieldType.Text, "Ref", 0, new PdfRectangle(20, 130, 180, 150));
        reference.SetValue("R-17");
        // ReadOnly is set after the value, so the value is already stored when the clearing loop
        // below skips this field.
        reference.Dictionary.Set("Ff", (int)FieldFlags.ReadOnly);
        form.CreateField(FieldType.CheckBox, "Agree", 0, new PdfRectangle(200, 160, 214, 174)).SetValue("Yes");

        // DocumentView.ClearForm; a read-only field is left alone (and ActivateWidget refuses to edit it).
        foreach (var f in form.TerminalFields)
            if (f.Type is not (FieldType.PushButton or FieldType.Signature) && !f.IsReadOnly)
                f.SetValue(f.Type is FieldType.CheckBox or FieldType.RadioButton ? "Off" : "");
        // Clearing gives text fields "" and check boxes or radios "Off"; the read-only field keeps
        // its value. Push buttons and signatures would be skipped, but none exist here.
        Assert.Equal(["", "R-17", "Off"], form.TerminalFields.Select(f => f.Value));
        // Clearing resets the widget's appearance state as well as the field value.
        Assert.Equal("Off", form["Agree"]!.Widgets[0].Dictionary.GetNameValue("AS"));

        form["Name"]!.SetValue("Bob");
        // Flatten runs after the latest edit, so that new value is the text expected on the page.
        form.Flatten();
        var flat = TestDocs.Reopen(doc);
        // After flattening there are no fields, no AcroForm entry (Exists is false) and no page
        // annotations. The values survive only as extractable page text, and the read-only field's
        // value is included.
        Assert.Empty(AcroForm.Load(flat).Fields);
        Assert.False(AcroForm.Load(flat).Exists);
        Assert.Empty(flat.Pages[0].Annotations!);
        var text = TextExtractor.Extract(flat.Pages[0]).Plain;
        Assert.Contains("Bob", text);
        Assert.Contains("R-17", text);
    }

    [Fact]
    public void The_designer_creates_each_field_type_changes_its_properties_and_deletes_it()
    {
        var doc = TestDocs.Page();
        var form = AcroForm.Load(doc);
        Assert.False(form.Exists);
        // Load found no form dictionary; EnsureExists creates one.
        form.EnsureExists();   // SetPrepareMode(true)
        Assert.True(form.Exists);
        FieldType[] types = [FieldType.Text, FieldType.CheckBox, FieldType.RadioButton, FieldType.ComboBox,
            FieldType.ListBox, FieldType.PushButton, FieldType.Signature];
        // Field i sits 24 points below field i - 1, with its top at 196 - 24i; for example,
        // Signature (i = 6) spans y 32 to 52. Only the two choice types get options.
        var made = types.Select((t, i) => form.CreateField(t, t.ToString(), 0, new PdfRectangle(20, 176 - i * 24, 120, 196 - i * 24),
            t is FieldType.ComboBox or FieldType.ListBox ? ["Option 1", "Option 2"] : null)).ToList();
        Assert.Equal(types, made.Select(f => f.Type));
        // Every field type gets a normal appearance dictionary as soon as it is created.
        Assert.All(made, f => Assert.NotNull(f.Widgets[0].Dictionary.GetDictionary("AP")));

        // What ApplyProps_Click writes.
        var text = made[0];
        // Renaming is a plain /T rewrite, and the reloaded field is looked up by the new name.
        text.Dictionary.SetText("T", "Surname");
        text.Dictionary.SetText("TU", "Family name");
        // Required and ReadOnly are read back through their properties, and Multiline and Comb by
        // masking Flags.
        text.Dictionary.Set("Ff", (int)(FieldFlags.Required | FieldFlags.ReadOnly | FieldFlags.Multiline | FieldFlags.Comb));
        text.Dictionary.Set("MaxLen", 8);
        text.Dictionary.Set("Q", 2);
        var da = text.DA;
        // Rebuilds /DA with the same font, colour and colour operator, changing only the size to
        // 14.
        text.Dictionary.SetText("DA", new DefaultAppearance(da.FontName, 14, da.Color, da.ColorOperator).ToDaString());
        made[3].Dictionary.Set("Opt", new PdfArray(doc) { new PdfString("North"), new PdfString("South") });
        // Redraws the text field after its entries were edited directly in the dictionary.
        form.RegenerateAppearances(text);
        form.SetWidgetRect(made[1].Widgets[0], new PdfRectangle(150, 150, 170, 170));   // moved in the designer
        // Seven fields were made, so deleting Signature is expected to leave six fields and six
        // page annotations.
        form.DeleteField(made[6]);

        var saved = TestDocs.Reopen(doc);
        var again = AcroForm.Load(saved);
        var s = again["Surname"]!;
        Assert.Equal(("Family name", true, true, 8, 2, 14d), (s.TooltipText, s.IsRequired, s.IsReadOnly, s.MaxLength, s.Quadding, s.DA.FontSize));
        Assert.Equal(FieldFlags.Multiline | FieldFlags.Comb, s.Flags & (FieldFlags.Multiline | FieldFlags.Comb));
        // Options written as plain strings are expected to read back with the same Display text.
        Assert.Equal(["North", "South"], again["ComboBox"]!.Options.Select(o => o.Display));
        Assert.Equal(new PdfRectangle(150, 150, 170, 170), again["CheckBox"]!.Widgets[0].Rect);
        Assert.Null(again["Signature"]);
        Assert.Equal(6, again.TerminalFields.Count());
        Assert.Equal(6, saved.Pages[0].Annotations!.Count);
    }

    [Fact]
    public void Deleting_a_parent_field_deletes_its_child_fields_and_their_widgets()
    {
        // Each kid is a merged field and widget dictionary with /Parent 5; the caller appends the
        // /T string, the /Rect and the closing.
        const string kid = "<< /Type /Annot /Subtype /Widget /FT /Tx /Parent 5 0 R /P 3 0 R /T ";
        // Parent 5 lists kids 6 and 7, which the page also lists as its annotations.
        var doc = TestPdf.Load(TestPdf.Page("", pageExtra: "/Annots [6 0 R 7 0 R]", more:
            ["<< /T (person) /Kids [6 0 R 7 0 R] >>", kid + "(first) /Rect [10 10 90 30] >>", kid + "(last) /Rect [10 40 90 60] >>"]));
        var acroForm = new PdfDictionary(doc);
        acroForm.Set("Fields", new PdfArray([new PdfReference(5, 0)], doc));
        doc.Catalog.Set("AcroForm", doc.AddObject(acroForm));
        doc.MarkCatalogDirty();
        var form = AcroForm.Load(doc);

        // Deleting by the parent's name is expected to remove the whole subtree, whose children
        // are named with dotted full names such as "person.first".
        form.DeleteField(form["person"]!);

        Assert.Null(form["person.first"]);
        var saved = TestDocs.Reopen(doc);
        // The kids' widgets must also be gone from the saved page's /Annots.
        Assert.Empty(saved.Pages[0].Annotations!);
        Assert.Empty(AcroForm.Load(saved).TerminalFields);
    }

    [Fact]
    public void Auto_detect_finds_underlines_and_boxes_and_skips_them_once_they_are_fields()
    {
        var doc = TestDocs.Page("BT /F1 10 Tf 20 170 Td (Name:) Tj ET 60 168 m 200 168 l S " +
                                "20 130 12 12 re S BT /F1 10 Tf 36 132 Td (I agree) Tj ET " +
                                "BT /F1 10 Tf 20 100 Td (Address) Tj ET 20 60 150 30 re S " +
                                "BT /F1 10 Tf 20 30 Td (Phone: ________) Tj ET");
        var form = AcroForm.Load(doc);
        var found = FormAutoDetector.Detect(doc.Pages[0], null, form);
        Assert.Equal([("Name", FieldType.Text), ("IAgree", FieldType.CheckBox), ("Address", FieldType.Text), ("Phone", FieldType.Text)],
            found.Select(c => (c.SuggestedName, c.Type)));

        foreach (var c in found) form.CreateField(c.Type, c.SuggestedName, 0, c.Rect);   // AutoDetectFields
        // Once a field covers each candidate, detection is expected to find nothing more.
        Assert.Empty(FormAutoDetector.Detect(doc.Pages[0], null, form));
    }

    /// <summary>
    /// Each Ff value is a single flag: 1 &lt;&lt; 15 marks a radio, 1 &lt;&lt; 16 a push button and
    /// 1 &lt;&lt; 17 a combo box. Btn without either is a check box, Ch without the combo flag is a
    /// list box, and an unknown FT gives Unknown.
    /// </summary>
    [Theory]
    [InlineData("Tx", 0, FieldType.Text)]
    [InlineData("Btn", 0, FieldType.CheckBox)]
    [InlineData("Btn", 1 << 15, FieldType.RadioButton)]
    [InlineData("Btn", 1 << 16, FieldType.PushButton)]
    [InlineData("Ch", 1 << 17, FieldType.ComboBox)]
    [InlineData("Ch", 0, FieldType.ListBox)]
    [InlineData("Sig", 0, FieldType.Signature)]
    [InlineData("Xx", 0, FieldType.Unknown)]
    public void The_type_and_read_only_flag_come_from_FT_and_Ff_inherited_from_the_parent(string ft, int ff, FieldType expected)
    {
        var doc = TestDocs.Page();
        var parent = new PdfDictionary(doc);
        parent.SetText("T", "Group");
        parent.Set("FT", ft);
        // ReadOnly is ORed into the parent's Ff only, and the kid has neither FT nor Ff, so both
        // the type and the read-only flag must be inherited.
        parent.Set("Ff", ff | (int)FieldFlags.ReadOnly);
        var kid = new PdfDictionary(doc);
        kid.SetText("T", "Kid");
        kid.Set(PdfName.Parent, doc.AddObject(parent));
        parent.Set(PdfName.Kids, new PdfArray(doc) { doc.AddObject(kid) });
        var acro = new PdfDictionary(doc);
        // Only the parent is listed in /Fields; the kid is reached through /Kids and gets the full
        // name "Group.Kid".
        acro.Set("Fields", new PdfArray(doc) { doc.EnsureIndirect(parent) });
        doc.Catalog.Set(PdfName.AcroForm, acro);

        var field = AcroForm.Load(doc)["Group.Kid"]!;
        Assert.Equal(expected, field.Type);
        Assert.True(field.IsReadOnly);
    }

    [Theory]
    [InlineData(FieldFlags.Password, "(*****) Tj")]
    [InlineData(FieldFlags.Comb, "Tm (5) Tj")]
    public void Password_and_comb_fields_shape_the_appearance_not_the_value(FieldFlags flag, string drawn)
    {
        var doc = TestDocs.Page();
        var field = AcroForm.Load(doc).CreateField(FieldType.Text, "Pin", 0, new PdfRectangle(20, 160, 120, 180));
        field.Dictionary.Set("Ff", (int)flag);
        field.Dictionary.Set("MaxLen", 5);
        field.SetValue("12345");
        Assert.Equal("12345", field.Value);
        Assert.Contains(drawn, TestDocs.Appearance(field));
        Assert.DoesNotContain("(12345)", TestDocs.Appearance(field));
    }

    [Fact]
    public void Radio_buttons_keep_their_own_on_state_names()
    {
        var doc = TestDocs.Page();
        var form = AcroForm.Load(doc);
        var radio = form.CreateField(FieldType.RadioButton, "Size", 0, new PdfRectangle(20, 160, 34, 174), null, "Small");
        form.AddRadioOption(radio, 0, new PdfRectangle(40, 160, 54, 174), "Large");

        var size = AcroForm.Load(TestDocs.Reopen(doc))["Size"]!;
        Assert.Equal(["Small", "Large"], size.OnStates);
        // Each widget's normal appearance holds exactly two states, Off and its own on-state.
        Assert.Equal(["Off", "Small"], size.Widgets[0].Dictionary.GetDictionary("AP")!.GetDictionary("N")!.Keys.Select(k => k.Value).Order());
        size.SetValue("Large");
        Assert.Equal(["Off", "Large"], size.Widgets.Select(w => w.Dictionary.GetNameValue("AS")));
        size.SetValue("Medium");   // not one of its states: the first on-state is taken
        Assert.Equal("Small", size.Value);
        // "Off" is expected to leave the field unchecked.
        size.SetValue("Off");
        Assert.False(size.IsChecked);
    }

    [Fact]
    public void Choice_options_pair_an_export_value_with_the_text_shown()
    {
        var doc = TestDocs.Page();
        var form = AcroForm.Load(doc);
        var combo = form.CreateField(FieldType.ComboBox, "Country", 0, new PdfRectangle(20, 160, 120, 180));
        var list = form.CreateField(FieldType.ListBox, "Countries", 0, new PdfRectangle(20, 100, 120, 150));
        // Each entry pairs an export value with the text shown to the user.
        var opt = new PdfArray(doc)
        {
            new PdfArray(doc) { new PdfString("fr"), new PdfString("France") },
            new PdfArray(doc) { new PdfString("de"), new PdfString("Germany") },
        };
        combo.Dictionary.Set("Opt", opt);
        list.Dictionary.Set("Opt", opt);

        Assert.Equal([("fr", "France"), ("de", "Germany")], combo.Options);
        // The value stored is the export value, while the appearance draws the matching display
        // text.
        combo.SetValue("de");
        list.SetValues(["fr"]);
        Assert.Equal("de", combo.Value);
        Assert.Contains("(Germany) Tj", TestDocs.Appearance(combo));
        Assert.DoesNotContain("(de) Tj", TestDocs.Appearance(combo));
        var listAp = TestDocs.Appearance(list);
        // After the /Tx BMC marker, a filled rectangle comes before the chosen row's text, so the
        // shading is drawn beneath it.
        Assert.True(listAp.IndexOf("re f", listAp.IndexOf("/Tx BMC")) < listAp.IndexOf("(France) Tj"), "the chosen row is shaded");
    }

    /// <summary>
    /// Traced from the rows: style 2 gives "." thousands and "," decimals, so -1234.56 becomes
    /// 1.234,6 with the currency appended and the negative in parentheses. Style 1 drops the
    /// thousands separator, so "1,234.4" with 0 decimals gives 1234.
    /// </summary>
    [Theory]
    [InlineData("AFNumber_Format(2, 0, 0, 0, \"\", true);", "1234.5", "1,234.50")]
    [InlineData("AFNumber_Format(2, 0, 0, 0, \"$\", true);", "-1234.5", "-$1,234.50")]
    [InlineData("AFNumber_Format(1, 2, 2, 0, \" €\", false);", "-1234.56", "(1.234,6 €)")]
    [InlineData("AFNumber_Format(0, 1, 0, 0, \"\", true);", "1,234.4", "1234")]
    [InlineData("AFPercent_Format(1, 0);", "0.256", "25.6%")]
    [InlineData("AFDate_FormatEx(\"yyyy-mm-dd\");", "5 March 2024", "2024-03-05")]
    [InlineData("AFDate_FormatEx(\"dd/mm/yyyy HH:MM\");", "2024-03-05 14:07", "05/03/2024 14:07")]
    [InlineData("AFDate_FormatEx(\"yyyy-mm-dd\");", "soon", "soon")]
    public void Number_percent_and_date_formats_shape_what_is_shown(string js, string value, string shown)
    {
        var doc = TestDocs.Page();
        var field = AcroForm.Load(doc).CreateField(FieldType.Text, "Amount", 0, new PdfRectangle(20, 160, 120, 180));
        var aa = new PdfDictionary(doc);
        aa.Set("F", TestDocs.Script(doc, js));
        field.Dictionary.Set("AA", aa);
        // FormatForDisplay formats the given string with the field's /F script and never sets the
        // field's value.
        Assert.Equal(shown, FieldCalculator.FormatForDisplay(field, value));
    }
}
