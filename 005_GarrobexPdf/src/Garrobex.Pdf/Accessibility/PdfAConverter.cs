namespace Garrobex.Pdf.Accessibility;

/// <summary>Which flavour of PDF/A to aim for.</summary>
public enum PdfAFlavour
{
    /// <summary><b>b</b> — basic, and the commonly useful one.</summary>
    A2b = 0,

    /// <summary><b>a</b> — accessible: also needs a complete structure tree.</summary>
    A2a = 1,
}

/// <summary>
/// Attempts a conversion to PDF/A-2.
///
/// <para>PDF/A is a restriction of the existing PDF spec plus the
/// obligations below. It needs no specialised apparatus, just the
/// ordinary PDF toolbox: XMP with the pdfaid schema, an output intent for
/// the colours, every font embedded, no encryption, no JavaScript.</para>
///
/// <para>What cannot be fixed here is reported rather than ignored, in
/// <see cref="Result.Remaining"/>.</para>
/// </summary>
public static class PdfAConverter
{
    /// <param name="language">
    /// Metadata values to set; null keeps whatever the document has.
    /// </param>
    public static Result Convert(
        Document.PdfDocument doc,
        PdfAFlavour flavour = PdfAFlavour.A2b,
        string? title = null,
        string? language = null)
    {
        // Both lists fill in the order the checks run. Anything that lands in remaining decides
        // the conformance claim at the end.
        var done = new List<string>();
        var remaining = new List<string>();

        // Encryption: not allowed. Remove it outright if this doc has been
        // opened, and say so; if it hasn't, the file cannot be converted
        // without its owner, which is the caller's problem to solve.
        if (doc.IsEncrypted)
        {
            // When removal fails, the entry goes to remaining, and that alone is enough to
            // withhold the PDF/A claim.
            if (Security.PdfProtection.Remove(doc))
                done.Add("Removed the document's encryption, which PDF/A does not allow.");
            else
                remaining.Add(
                    "The document is encrypted and the password to remove it is not available. " +
                    "PDF/A files cannot be encrypted.");
        }

        // Fonts that point at other files cannot be made self-contained by
        // guessing — a substituted typeface would alter the text.
        var unembedded = AccessibilityCheck.FontsNotEmbedded(doc);
        // Only the first four font names are listed, and an ellipsis stands for the rest. With six
        // missing fonts the text reads "A, B, C, D, …".
        if (unembedded.Count > 0)
            remaining.Add(
                $"{unembedded.Count} font(s) are not embedded " +
                $"({string.Join(", ", unembedded.Take(4))}{(unembedded.Count > 4 ? ", …" : "")}). " +
                "PDF/A needs every font inside the file.");

        if (RemoveJavaScript(doc))
            done.Add("Removed the document's JavaScript, which PDF/A does not allow.");

        // Embedded files (attachments) are permitted by PDF/A-2 but each
        // must itself be PDF/A. Flag rather than guess.
        var names = doc.Catalog.GetDictionary("Names");
        var emb = names?.Get("EmbeddedFiles");
        // A PdfNull entry counts as no attachments, the same as a missing one.
        if (emb is not null and not Objects.PdfNull)
            remaining.Add(
                "The document has attachments. PDF/A-2 allows them only if each attachment is itself PDF/A.");

        // This runs before the metadata is written. It adds an intent only when the catalog has
        // none.
        AddOutputIntent(doc, done);

        // Metadata goes in last so it cannot be out of step with itself.
        var metadataTitle = title ?? Document.DocumentInfo.Title(doc);
        // A whitespace-only title or language changes nothing in the info dictionary, and the XMP
        // writer leaves such values out as well.
        if (!string.IsNullOrWhiteSpace(title))
        {
            Document.DocumentInfo.SetTitle(doc, title);
            done.Add($"Set the title to “{title}”.");
        }
        if (!string.IsNullOrWhiteSpace(language))
        {
            Document.DocumentInfo.SetLanguage(doc, language);
            done.Add($"Set the language to {language}.");
        }

        bool tagged = StructureTree.IsTagged(doc);
        // This must stay ahead of the conforming test below, because it is the last step that can
        // add to remaining.
        if (flavour == PdfAFlavour.A2a && !tagged)
            remaining.Add(
                "PDF/A-2a is the accessible flavour and needs a tagged document. " +
                "Tag it first, or save as PDF/A-2b.");

        // Conformance is all-or-nothing: a single remaining entry from any step drops the pdfaid
        // identification entirely.
        bool conforming = remaining.Count == 0;
        // A document that does not qualify keeps no claim of conformance,
        // because a false claim is worse than an absent one.
        XmpMetadata.Write(doc, metadataTitle, Document.DocumentInfo.Author(doc), language
            ?? Document.DocumentInfo.Language(doc), conforming ? (2, flavour == PdfAFlavour.A2a ? "A" : "B") : null);
        // The packet is rewritten either way, so this is reported in done even without a claim.
        done.Add(conforming
            ? "Wrote the metadata claiming PDF/A-" + (flavour == PdfAFlavour.A2a ? "2a" : "2b") + "."
            : "Wrote the metadata, without a claim of conformance.");

        return new Result(conforming, done, remaining);
    }

    /// <summary>
    /// PDF/A requires every document to say what its colours mean. One
    /// output intent with an sRGB profile is the ordinary answer and is what
    /// nearly every conforming file carries.
    /// </summary>
    private static void AddOutputIntent(Document.PdfDocument doc, List<string> done)
    {
        // An existing non-empty OutputIntents array is kept unchanged. An empty array is replaced.
        var existing = doc.Catalog.GetArray("OutputIntents");
        if (existing is not null && existing.Count > 0) return;

        var profile = new Objects.PdfStream(Color.IccProfiles.Srgb(), doc);
        // N is the number of colour components in the profile: 3 for RGB.
        profile.Dictionary.Set("N", 3);
        var intent = new Objects.PdfDictionary(doc);
        intent.Set(Objects.PdfName.Type, "OutputIntent");
        // GTS_PDFA1 is the output intent subtype PDF/A uses, for PDF/A-2 as well as PDF/A-1.
        intent.Set("S", Objects.PdfName.Get("GTS_PDFA1"));
        intent.Set("OutputConditionIdentifier", new Objects.PdfString("sRGB IEC61966-2.1"));
        intent.Set("Info", new Objects.PdfString("sRGB IEC61966-2.1"));
        intent.Set("RegistryName", new Objects.PdfString("http://www.color.org"));
        intent.Set("DestOutputProfile", doc.AddObject(profile));

        var arr = new Objects.PdfArray(doc);
        arr.Add(doc.AddObject(intent));
        doc.Catalog.Set("OutputIntents", arr);
        doc.MarkDirty(doc.Catalog);
        done.Add("Added an sRGB output intent, so the colours have a defined meaning.");
    }

    /// <summary>JavaScript is not permitted in PDF/A. Removes name-tree and open action ones.</summary>
    private static bool RemoveJavaScript(Document.PdfDocument doc)
    {
        bool any = false;
        var names = doc.Catalog.GetDictionary("Names");
        // A PdfNull entry is treated as absent, so it is not reported as removed JavaScript.
        if (names is not null && names.Get("JavaScript") is not null and not Objects.PdfNull)
        {
            names.Remove("JavaScript");
            doc.MarkDirty(names);
            any = true;
        }
        var open = doc.Catalog.GetDictionary("OpenAction");
        // Only an OpenAction dictionary whose S is JavaScript is removed. A destination array or
        // another action type is kept.
        if (open is not null && open.GetNameValue("S") == "JavaScript")
        {
            doc.Catalog.Remove("OpenAction");
            doc.MarkDirty(doc.Catalog);
            any = true;
        }
        return any;
    }

    /// <param name="Conforming">Whether the result ought to carry a PDF/A claim.</param>
    /// <param name="Done">Changes made.</param>
    /// <param name="Remaining">
    /// What it could not fix. Each entry is an instruction, not a log line.
    /// </param>
    public sealed record Result(
        bool Conforming,
        IReadOnlyList<string> Done,
        IReadOnlyList<string> Remaining);
}
