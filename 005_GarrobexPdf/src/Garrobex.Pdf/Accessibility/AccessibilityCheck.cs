using Garrobex.Pdf.Document;
using Garrobex.Pdf.Forms;
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Accessibility;

/// <summary>One thing found wrong, and the sentence to tell the author.</summary>
/// <param name="CanFixAutomatically">Whether this can be changed automatically.</param>
public sealed record Finding(
	Severity Severity,
	string Title,
	string Detail,
	bool CanFixAutomatically = false);

/// <summary>
/// Checks a document against what screen readers need, written in plain words
/// rather than in checkspeak.
///
/// <para>
/// Every test is the same shape: read something, and either count a defect or
/// say nothing.
/// </para>
/// </summary>
public static class AccessibilityCheck
{
	public static IReadOnlyList<Finding> Run(PdfDocument doc)
	{
		var findings = new List<Finding>();
		// Tagging is read once. Figure, heading and table checks need a structure tree, so they
		// run only when it exists.
		bool tagged = StructureTree.IsTagged(doc);
		if (!tagged)
			findings.Add(new(Severity.Blocker, "The document is not tagged",
				"Nothing in the file says which marks are headings, paragraphs or pictures, so a " +
				"screen reader has only the order the page happened to be painted in. This is the " +
				"first thing to fix.", CanFixAutomatically: true));

		var title = DocumentInfo.Title(doc);
		if (string.IsNullOrWhiteSpace(title))
			findings.Add(new(Severity.Problem, "The document has no title",
				"A reader announces the file name instead, which tells nobody what they are about " +
				"to read.", CanFixAutomatically: true));
		else if (!DocumentInfo.ShowTitleInsteadOfFilename(doc, set: false))
			findings.Add(new(Severity.Advice, "The title is set but readers show the file name",
				$"The document is called “{title}”, but it does not ask readers to show that " +
				"instead of the file name.", CanFixAutomatically: true));

		if (string.IsNullOrWhiteSpace(DocumentInfo.Language(doc)))
			findings.Add(new(Severity.Problem, "The language is not set",
				"A screen reader has to guess which language to pronounce the text in, and guesses badly.",
				CanFixAutomatically: true));

		if (tagged)
		{
			int missing = StructureTree.FiguresWithoutDescription(doc);
			if (missing > 0)
				findings.Add(new(Severity.Blocker,
					$"{missing} picture(s) have no description",
					"A figure with no alternative text is simply skipped. Somebody has to write what " +
					"each one shows; we cannot invent it."));
			// A document without headings can still be read, so this is only advice.
			var counts = StructureTree.RoleCounts(doc);
			// A role counts as a heading when it starts with "H" and is at most two characters
			// long: "H" and "H1" to "H9", not "H10". A single page is not asked for headings.
			if (!counts.Keys.Any(r => r.StartsWith("H", StringComparison.Ordinal) && r.Length <= 2) &&
				doc.Pages.Count > 1)
				findings.Add(new(Severity.Advice, "There are no headings",
					"A reader cannot jump through a document that is all one level. Headings are how " +
					"people navigate."));
			if (counts.GetValueOrDefault("Table") > 0 && counts.GetValueOrDefault("TH") == 0)
				findings.Add(new(Severity.Problem, "A table has no header cells",
					"Without header cells a reader announces every value without saying what it is a value of."));
		}

		var scanned = ScannedPages(doc);
		if (scanned.Count > 0)
			findings.Add(new(Severity.Blocker,
				$"{scanned.Count} page(s) are pictures of text",
				"A scan carries no text at all: there is nothing to read out, search or copy. Run " +
				"Organize ▸ Recognize text (OCR) first."));

		// The check passes if either permission bit is set. Only a document with both bits clear
		// counts as shutting readers out.
		if (doc.IsEncrypted && (doc.Permissions & 0x200) == 0 && (doc.Permissions & 0x10) == 0)
			findings.Add(new(Severity.Blocker, "The security settings shut screen readers out",
				"This document forbids extracting text for accessibility. Remove the restriction " +
				"under ⋯ ▸ Password and permissions."));

		var unembedded = FontsNotEmbedded(doc);
		if (unembedded.Count > 0)
			findings.Add(new(Severity.Advice,
				$"{unembedded.Count} font(s) are not embedded",
				"The document will look different on a machine without them: " +
				string.Join(", ", unembedded.Take(6)) + (unembedded.Count > 6 ? ", …" : "")));

		// A form whose fields have no tooltip is a blank edit box to everybody.
		var form = AcroForm.Load(doc);
		if (form.Exists)
		{
			// Only terminal fields are counted, and a TU that is missing, empty or whitespace all
			// count as no label.
			int unnamed = form.TerminalFields.Count(f =>
				string.IsNullOrWhiteSpace(f.Dictionary.GetText((PdfName)"TU")));
			if (unnamed > 0)
				findings.Add(new(Severity.Problem, $"{unnamed} form field(s) have no label",
					"A field with no tooltip is announced as “edit box” and nothing else. Give each " +
					"one a tooltip in Prepare Form."));
		}

		// The list is never empty, so an empty result never needs handling separately.
		if (findings.Count == 0)
			findings.Add(new(Severity.Advice, "Nothing found",
				"This document passes every check we make. That is not the same as being perfectly " +
				"accessible — whether the descriptions and the reading order actually make sense " +
				"still needs a person."));
		return findings;
	}

	/// <summary>
	/// Pages that are one picture and nothing else, the way a scanner writes them.
	/// <para>
	/// A page with an image <i>and</i> text — a form, a slide with a banner — is
	/// not counted; only the pages where there is genuinely nothing to speak.
	/// </para>
	/// </summary>
	public static List<int> ScannedPages(PdfDocument doc)
	{
		var scanned = new List<int>();
		for (int i = 0; i < doc.Pages.Count; i++)
		{
			var page = doc.Pages[i];
			try
			{
				var xobjects = page.Resources.GetDictionary((PdfName)"XObject");
				// Only images named directly in the page's own XObject resources count toward a
				// scan.
				bool hasImage = xobjects is not null && xobjects.Keys.Any(k =>
					xobjects.GetStream(k)?.Dictionary.GetNameValue(PdfName.Subtype) == "Image");
				if (!hasImage) continue;
				var text = Text.TextExtractor.Extract(page);
				// Fewer than 20 letters or digits still counts as a scan, so a few stray
				// characters do not make a page readable.
				if (text.Plain.Count(char.IsLetterOrDigit) < 20)
					scanned.Add(i);
			}
			catch { }
		}
		return scanned;
	}

	/// <summary>
	/// Fonts the document draws with that are not embedded and are not one of the
	/// fourteen every viewer carries — the ones a reader in another place will
	/// substitute, and usually substitute badly.
	/// </summary>
	public static List<string> FontsNotEmbedded(PdfDocument doc)
	{
		// The set drops duplicates across pages, even when only the case differs, and keeps names
		// sorted. The finding therefore lists the first six alphabetically.
		var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var page in doc.Pages)
		{
			var fonts = page.Resources.GetDictionary((PdfName)"Font");
			if (fonts is null) continue;
			foreach (var key in fonts.Keys)
			{
				var fdict = fonts.GetDictionary(key);
				if (fdict is null) continue;
				try
				{
					var font = Fonts.PdfFont.Load(fdict, doc);
					if (!font.IsEmbedded && Fonts.StandardFonts.Match(font.BaseFont, font.Flags) is null)
						names.Add(font.BaseFont);
				}
				catch { }
			}
		}
		return names.ToList();
	}
}
