/*
 * Round-trips generated PDFs through PdfDocument.Load and PdfWriter.ToBytes. The tests cover
 * reading classic, xref-stream and damaged files, incremental versus full saves, password
 * protection and its removal, and how undo snapshots interact with later edits; each snapshot is
 * an extra ToBytes call. The Pages and Text helpers are shared with other test classes through
 * static imports.
 */
using System.Text;
using Garrobex.Pdf;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Redaction;
using Garrobex.Pdf.Security;
using Garrobex.Pdf.Text;
using Garrobex.Pdf.Writing;
using Garrobex.Tests.Pdf.Rendering;

namespace Garrobex.Tests.Pdf.Core;

/// <summary>Open, save, save as and protect: PdfDocument.Load, PdfWriter and PdfProtection as DocumentView calls them.</summary>
public class DocumentFileTests
{
    /// <summary>A document of <paramref name="n"/> 200 x 100 pages, page i showing "Page i".</summary>
    internal static byte[] Pages(int n) => TestPdf.Build(
        Enumerable.Range(0, n).Select(i => 3 + 2 * i).ToArray(),
        Enumerable.Range(0, n).SelectMany(i => new[]
        {
            $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] /Contents {4 + 2 * i} 0 R " +
            "/Resources << /Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> >> >> >>",
            TestPdf.Stream($"BT /F1 12 Tf 20 50 Td (Page {i + 1}) Tj ET"),
        }).ToArray());

    /// <summary>
    /// Returns the trimmed plain text of one page, which is an empty string for a blank page.
    /// </summary>
    internal static string Text(PdfDocument doc, int page) => TextExtractor.Extract(doc.Pages[page]).Plain.Trim();

    [Theory]
    [InlineData("classic")]
    [InlineData("xref stream")]
    [InlineData("damaged")]
    public void Open_reads_the_pages_of_each_kind_of_file(string kind)
    {
        var pdf = Pages(3);
        // Rewriting with Incremental false produces the compressed form, which the raw check below
        // expects to contain object streams and an xref stream.
        if (kind == "xref stream")
            pdf = PdfWriter.ToBytes(PdfDocument.Load(pdf), new PdfSaveOptions { Incremental = false });
        if (kind == "damaged")
        {
            var s = Encoding.Latin1.GetString(pdf);
            // Cuts the file just after the startxref keyword and its line break and puts a
            // different offset there. The trailer then no longer leads to the xref, so the loader
            // has to rebuild it.
            pdf = Encoding.Latin1.GetBytes(s[..(s.LastIndexOf("startxref") + 10)] + "7\n%%EOF\n");
        }
        var raw = Encoding.Latin1.GetString(pdf);
        if (kind == "xref stream")
            Assert.True(raw.Contains("/ObjStm") && raw.Contains("/XRef"));

        var doc = PdfDocument.Load(pdf);

        // Only the damaged file should trigger reconstruction.
        Assert.Equal(kind == "damaged", doc.WasReconstructed);
        Assert.Equal(["Page 1", "Page 2", "Page 3"], Enumerable.Range(0, 3).Select(i => Text(doc, i)));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Save_and_save_as_keep_the_pages_and_the_change(bool incremental)
    {
        var original = Pages(2);
        var doc = PdfDocument.Load(original);
        // Index 2 places the 300 x 300 blank page after both existing pages.
        PageOperations.InsertBlankPage(doc, 2, 300, 300);

        var saved = PdfWriter.ToBytes(doc, new PdfSaveOptions { Incremental = incremental });
        var again = PdfDocument.Load(saved);

        // An incremental save appends to the untouched original bytes, while a full rewrite does
        // not start with them.
        Assert.Equal(incremental, saved.AsSpan().StartsWith(original));
        Assert.Equal(3, again.PageCount);
        Assert.Equal(["Page 1", "Page 2", ""], Enumerable.Range(0, 3).Select(i => Text(again, i)));
        Assert.Equal(300, again.Pages[2].MediaBox.Width);
    }

    [Theory]
    [InlineData(PdfEncryptionLevel.Aes128)]
    [InlineData(PdfEncryptionLevel.Aes256)]
    public void Protect_needs_the_password_reports_the_permissions_and_can_be_removed(PdfEncryptionLevel level)
    {
        var doc = PdfDocument.Load(Pages(1));
        // Both print flags are denied. In the PDF standard, the value 4 in Permissions is the
        // print bit, which the user session must see cleared.
        PdfProtection.Protect(doc, "user", "owner", new PdfPermissions { Print = false, PrintHighResolution = false }, level);
        var locked = PdfWriter.ToBytes(doc);

        // The file cannot be opened with no password at all.
        Assert.Throws<PdfPasswordException>(() => PdfDocument.Load(locked));
        var asUser = PdfDocument.Load(locked, "user");
        Assert.True(asUser.IsEncrypted);
        // The user password gives access but not owner rights; only the owner password sets
        // IsOwnerAuthenticated.
        Assert.False(asUser.IsOwnerAuthenticated);
        Assert.Equal(0, asUser.Permissions & 4);
        Assert.Equal("Page 1", Text(asUser, 0));
        Assert.True(PdfDocument.Load(locked, "owner").IsOwnerAuthenticated);

        // Remove succeeds from a user-password session, and its rewrite then loads without any
        // password.
        Assert.True(PdfProtection.Remove(asUser));
        var plain = PdfDocument.Load(PdfWriter.ToBytes(asUser));
        Assert.False(plain.IsEncrypted);
        Assert.Equal("Page 1", Text(plain, 0));
    }

    [Fact]
    public void Undo_snapshots_between_edits_leave_every_edit_for_the_save()
    {
        var doc = PdfDocument.Load(Pages(2));
        PageOperations.RotatePages(doc, [0], 90);
        PdfWriter.ToBytes(doc);                 // DocumentView.Remember's snapshot
        PageOperations.RotatePages(doc, [1], 90);
        PdfWriter.ToBytes(doc);

        var again = PdfDocument.Load(PdfWriter.ToBytes(doc));

        // Both rotations survive, so a snapshot save does not drop changes that are still waiting
        // for the final save.
        Assert.Equal([90, 90], again.Pages.Select(p => p.Rotate));
    }

    [Theory]
    [InlineData("protect")]
    [InlineData("redact")]
    public void An_undo_snapshot_leaves_a_pending_full_rewrite_in_force(string change)
    {
        var doc = PdfDocument.Load(Pages(2));
        if (change == "protect") PdfProtection.Protect(doc, "user", "owner");
        else Redactor.Apply(doc, new Dictionary<int, List<PdfRectangle>> { [0] = [new(10, 40, 100, 70)] });
        // The snapshot falls after the change that forces a full rewrite and before the next edit.
        PdfWriter.ToBytes(doc);
        PageOperations.RotatePages(doc, [1], 90);

        var saved = PdfWriter.ToBytes(doc);
        // The "user" password is also passed for the redacted, unprotected file, which must still
        // load.
        var again = PdfDocument.Load(saved, "user");

        // The literal (Page 1) from the original content stream is absent in both cases, so the
        // save did not append to the original bytes that contain it.
        Assert.DoesNotContain("(Page 1)", Encoding.Latin1.GetString(saved));
        Assert.Equal(change == "protect", again.IsEncrypted);
        Assert.Equal(change == "protect" ? "Page 1" : "", Text(again, 0));
        Assert.Equal(90, again.Pages[1].Rotate);
    }

    [Fact]
    public void An_xref_rebuilt_after_an_edit_keeps_the_edit()
    {
        var s = Encoding.Latin1.GetString(Pages(3));
        int at = s.IndexOf(" 00000 n \ntrailer") - 10;   // the last page's content stream is not where the xref says
        // Overwrites that entry's ten-digit offset. Reading the object then has to fall back to a
        // rebuilt xref, and the blank page inserted afterwards must survive the save.
        var doc = PdfDocument.Load(Encoding.Latin1.GetBytes(s[..at] + "0000000009" + s[(at + 10)..]));
        PageOperations.InsertBlankPage(doc, 3, 300, 300);

        // The third page's text still comes out right despite the bad offset.
        Assert.Equal("Page 3", Text(doc, 2));
        var again = PdfDocument.Load(PdfWriter.ToBytes(doc));

        Assert.True(doc.WasReconstructed);
        Assert.Equal(["Page 1", "Page 2", "Page 3", ""], Enumerable.Range(0, 4).Select(i => Text(again, i)));
    }

    [Fact]
    public void An_incremental_save_with_nothing_changed_gives_the_original_file()
    {
        var original = Pages(1);

        var saved = PdfWriter.ToBytes(PdfDocument.Load(original));

        // With nothing changed, an incremental save yields exactly the original bytes, and
        // reloading them needs no rebuild.
        Assert.Equal(original, saved);
        Assert.False(PdfDocument.Load(saved).WasReconstructed);
    }
}
