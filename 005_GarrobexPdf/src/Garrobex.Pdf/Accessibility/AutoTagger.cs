using System.Text;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Editing;
using Garrobex.Pdf.Export;
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Text;

namespace Garrobex.Pdf.Accessibility;

/// <summary>
/// Writes a structure tree from the content the document already has.
/// </summary>
/// <remarks>
/// <para>
/// An untagged document offers nothing to a screen reader, so the structure
/// has to be inferred: from text that is set in a heading size, and from
/// pictures that are placed onto a page.
/// </para>
/// <para>
/// The tagging is done in the content stream itself. Each piece gets a marked
/// scope, with BDC and EMC around its operators and a number held inside it,
/// and the number is tied to an element through the root's ParentTree. The
/// finished bytes are then written back through PageEdits.
/// </para>
/// <para>
/// The guesses are deliberately simple: a heading is a block set in a larger
/// size than the body, and every image drawn on a page is a figure of its own.
/// A document already tagged is left alone, because a second structure tree
/// over the same content would contradict the first.
/// </para>
/// <para>
/// Tables are written as P and not as tables, so a screen reader reads them
/// across the row.
/// </para>
/// </remarks>
public static class AutoTagger
{
    /// <summary>Tags the document in place.</summary>
    /// <exception cref="PdfException">
    /// The document is already tagged, or it has no text or pictures to tag.
    /// </exception>
    public static Result Tag(PdfDocument doc, string? language = null, string? title = null)
    {
        var notes = new List<string>();

        if (StructureTree.IsTagged(doc))
        {
            throw new PdfException("This document is already tagged.");
        }

        // Both the root and the document element are written before any page, so
        // that every element's P can be a direct reference to a written object.
        // The parent tree is written last, once the MCIDs are known.
        var root = new PdfDictionary(doc);
        root.Set(PdfName.Type, "StructTreeRoot");
        var rootRef = doc.AddObject(root);

        var documentElement = new PdfDictionary(doc);
        documentElement.Set(PdfName.Type, "StructElem");
        documentElement.Set(PdfName.S, PdfName.Get("Document"));
        documentElement.Set(PdfName.P, rootRef);
        var documentRef = doc.AddObject(documentElement);

        var topKids = new PdfArray(doc);
        documentElement.Set(PdfName.K, topKids);

        var parentEntries = new PdfArray(doc);
        int paragraphs = 0, headings = 0, figures = 0;
        int tagged = 0;
        int key = 0;
        bool useStructParents = false;

        for (int i = 0; i < doc.Pages.Count; i++)
        {
            var page = doc.Pages[i];
            byte[] content;
            try { content = page.GetContentBytes(); }
            catch { notes.Add($"Page {i + 1}: the content could not be read, so it was left untagged."); continue; }
            // An empty page has nothing to mark, and it gets no note.
            if (content.Length == 0) continue;

            var body = TextExtractor.Extract(page);
            var blocks = TextBlockDetector.Detect(body).Where(b => !b.IsInvisible).ToList();
            if (TableFinder.Find([.. body.Lines.Where(l => l.Text.Trim().Length > 0)]).Count > 0)
                useStructParents = true;

            // What a heading is compared with is what the page body is set in, not
            // a fixed size.
            double bodySize = BodySize(body);

            // An element may own several runs of content, so every run carries
            // the index of the element it belongs to.
            var marks = new List<(int Start, int End, string Role, int Element)>();
            var elems = new List<(PdfDictionary Element, PdfReference Ref, List<int> Mcids)>();

            foreach (var block in blocks)
            {
                // Ranges outside the buffer or with no length are dropped, so the copy below never
                // reads past the content.
                var ops = block.Operations
                    .Where(o => o.Start >= 0 && o.End <= content.Length && o.End > o.Start)
                    .OrderBy(o => o.Start)
                    .ToList();
                if (ops.Count == 0) continue;

                string role = Role(block, bodySize);
                var el = Element(doc, role, documentRef, page);
                var elRef = doc.AddObject(el);
                elems.Add((el, elRef, []));

                foreach (var o in ops)
                    marks.Add((o.Start, o.End, role, elems.Count - 1));

                if (role == "P") paragraphs++;
                else headings++;
            }

            // Pictures are tied to no run of text, so each one gets an element
            // of its own.
            foreach (var (start, end) in Figures(page, content))
            {
                var fig = Element(doc, "Figure", documentRef, page);
                fig.Set(PdfName.Alt, new PdfString(""));
                var figRef = doc.AddObject(fig);
                elems.Add((fig, figRef, []));
                marks.Add((start, end, "Figure", elems.Count - 1));
                figures++;
            }

            if (marks.Count == 0) continue;

            // Ascending start order lets the copy position only move forward.
            marks.Sort((a, b) => a.Start.CompareTo(b.Start));

            // A mark that starts inside one already written is skipped, so the
            // BDC...EMC pairs never overlap.
            var output = new MemoryStream(content.Length + marks.Count * 32);
            int copied = 0;
            int mcid = 0;
            foreach (var m in marks)
            {
                // A mark that starts before the current copy position overlaps one already
                // wrapped. It gets no MCID, so its element may end up with none.
                if (m.Start < copied) continue;
                output.Write(content, copied, m.Start - copied);
                // MCIDs restart at zero on each page. They are per-page indexes into that page's
                // parent array.
                Write(output, $"/{m.Role} <</MCID {mcid}>> BDC\n");
                output.Write(content, m.Start, m.End - m.Start);
                Write(output, "\nEMC\n");
                elems[m.Element].Mcids.Add(mcid);
                copied = m.End;
                mcid++;
            }
            // Copies the tail after the last wrapped range, or the whole content if every mark was
            // skipped.
            output.Write(content, copied, content.Length - copied);

            // Only elements that ended up with content are linked. An element
            // whose marks were all skipped would be unreachable from the page.
            var linked = elems.Where(e => e.Mcids.Count > 0).ToList();
            if (linked.Count == 0) continue;

            PageEdits.SetContent(doc, page, output.ToArray());
            // The key only advances for pages that were actually rewritten, so skipped pages use
            // no number and the keys stay consecutive.
            page.Dictionary.Set(PdfName.StructParents, key);

            // Each element is reachable from the content, and from
            // the root through the page's StructParents number.
            var parent = new PdfArray(doc);
            // Entry i of this array is the element that owns MCID i. The page's MCIDs run from
            // zero with no gaps, so the array has no holes.
            for (int id = 0; id < mcid; id++)
            {
                var owner = linked.FirstOrDefault(e => e.Mcids.Contains(id));
                // Every MCID was given to an element, so the default tuple (null Ref, written as
                // PdfNull) only covers a gap that cannot occur.
                parent.Add((PdfObject?)owner.Ref ?? PdfNull.Instance);
            }
            // Nums holds key/value pairs in ascending key order, which holds here because the key
            // only grows.
            parentEntries.Add(new PdfNumber(key));
            parentEntries.Add(doc.AddObject(parent));
            key++;

            foreach (var (element, elementRef, mcids) in linked)
            {
                // A single MCID is written as an integer, and several are written as an array.
                element.Set(PdfName.K,
                    mcids.Count == 1 ? new PdfNumber(mcids[0]) : Numbers(doc, mcids));
                // Kids follow page order. Within a page, text blocks come first and then figures,
                // in creation order and not content order.
                topKids.Add(elementRef);
                tagged++;
            }
        }

        // Counts only elements that received content on some page.
        if (tagged == 0)
            throw new PdfException("There is no text or picture on these pages to tag.");

        var parentTree = new PdfDictionary(doc);
        parentTree.Set(PdfName.Nums, parentEntries);
        root.Set(PdfName.ParentTree, doc.AddObject(parentTree));
        // One past the last key used. With no pages tagged this would be zero, but that case has
        // already thrown.
        root.Set(PdfName.ParentTreeNextKey, key);
        root.Set(PdfName.K, documentRef);

        var catalog = doc.Catalog;
        catalog.Set(PdfName.StructTreeRoot, rootRef);
        var markInfo = new PdfDictionary(doc);
        markInfo.Set(PdfName.Marked, true);
        catalog.Set(PdfName.MarkInfo, markInfo);
        if (!string.IsNullOrWhiteSpace(language))
            catalog.Set(PdfName.Lang, new PdfString(language!));
        doc.MarkDirty(catalog);

        if (!string.IsNullOrWhiteSpace(title))
            DocumentInfo.SetTitle(doc, title!);

        if (useStructParents)
            notes.Add("Tables were tagged as ordinary paragraphs: their rows and columns are not described yet, " +
                      "so a screen reader will read them across.");
        if (figures > 0)
            notes.Add($"{figures} picture(s) were tagged as figures but have no description. Someone has to write those.");

        return new Result(doc.Pages.Count, paragraphs, headings, figures, notes);
    }

    private static PdfDictionary Element(PdfDocument doc, string role, PdfReference parent, PdfPage page)
    {
        var element = new PdfDictionary(doc);
        element.Set(PdfName.Type, "StructElem");
        element.Set(PdfName.S, PdfName.Get(role));
        element.Set(PdfName.P, parent);
        var pageRef = page.Reference;
        if (pageRef is not null) element.Set(PdfName.Pg, pageRef);
        return element;
    }

    private static PdfArray Numbers(PdfDocument doc, List<int> values)
    {
        var array = new PdfArray(doc);
        foreach (var v in values) array.Add(new PdfNumber(v));
        return array;
    }

    /// <summary>Writes an inserted piece of operator text as Latin-1.</summary>
    private static void Write(Stream stream, string text)
    {
        // The inserted operator text is ASCII, which Latin-1 writes as one byte per character.
        var bytes = Encoding.Latin1.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
    }

    private static string Role(TextBlock block, double bodySize)
    {
        // With no visible glyphs there is no body size to compare with, and dividing by zero is
        // avoided.
        if (bodySize <= 0) return "P";
        double ratio = block.FontSize / bodySize;
        // With a body size of 10: 18 gives 1.8 (H1), 14 gives 1.4 (H2), 11.5 gives 1.15 (H3), and
        // 11 gives 1.1 (P).
        if (ratio >= 1.7) return "H1";
        if (ratio >= 1.35) return "H2";
        if (ratio >= 1.12) return "H3";
        return "P";
    }

    /// <summary>The median glyph size of the visible text on the page.</summary>
    private static double BodySize(PageText text)
    {
        var sizes = text.Glyphs
            .Where(g => g.Text.Trim().Length > 0)
            .Select(g => Math.Round(g.FontSize, 1))
            .ToList();
        if (sizes.Count == 0) return 0;
        sizes.Sort();
        // The upper middle for an even count. [10, 12] gives 12, and [10, 10, 10, 12, 24] gives
        // 10.
        return sizes[sizes.Count / 2];
    }

    /// <summary>
    /// The operator ranges that each draw a picture, from the name before
    /// <c>Do</c> to the end of <c>Do</c>.
    /// </summary>
    /// <remarks>
    /// Only names that the page's own resources map to an image count, so a
    /// form XObject is never read as a figure.
    /// </remarks>
    private static List<(int Start, int End)> Figures(PdfPage page, byte[] content)
    {
        var ranges = new List<(int Start, int End)>();
        var xobjects = page.Resources.GetDictionary(PdfName.Get("XObject"));
        if (xobjects is null) return ranges;

        // `Do` must stand on its own: a separator before it, and a separator,
        // a closing bracket or the end of the content after it.
        for (int i = 0; i + 1 < content.Length; i++)
        {
            if (content[i] != (byte)'D' || content[i + 1] != (byte)'o') continue;
            if (i > 0 && !IsSpace(content[i - 1])) continue;
            if (i + 2 < content.Length && !IsSpace(content[i + 2]) && content[i + 2] != (byte)']')
                continue;

            // Walks back over the operand. For "/Im1 Do", i is 5, end stops at 3 ('1') and
            // nameStart at 0 ('/'), giving the range (0, 7).
            int end = i - 1;
            while (end >= 0 && IsSpace(content[end])) end--;
            int nameStart = end;
            while (nameStart >= 0 && content[nameStart] != (byte)'/' && !IsSpace(content[nameStart]))
                nameStart--;
            // An operand that is not a name, or a name with no slash before it, is not a picture.
            if (nameStart < 0 || content[nameStart] != (byte)'/') continue;

            // Latin-1 maps every byte to the code unit of the same value.
            string name = Encoding.Latin1.GetString(content, nameStart + 1, end - nameStart);
            if (xobjects.GetStream(PdfName.Get(name))?.Dictionary
                    .GetNameValue(PdfName.Subtype) != "Image") continue;

            // The end is exclusive, just past the 'o' of Do.
            ranges.Add((nameStart, i + 2));
        }
        return ranges;
    }

    /// <summary>
    /// The PDF whitespace bytes are NUL, tab, line feed, form feed, carriage return and space.
    /// </summary>
    private static bool IsSpace(byte b) => b is 0 or 9 or 10 or 12 or 13 or 32;

    /// <summary>What the tagging found.</summary>
    public sealed record Result(
        int Pages,
        int Paragraphs,
        int Headings,
        int Figures,
        IReadOnlyList<string> Notes);
}
