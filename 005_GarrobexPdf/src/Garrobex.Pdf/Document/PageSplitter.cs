using Garrobex.Pdf.Writing;

namespace Garrobex.Pdf.Document;



/// <summary>
/// How to carve a document into smaller documents.
/// </summary>
public enum SplitMode
{
	/// <summary>One document per page.</summary>
	EveryPage,

	/// <summary>Fixed-size chunks: pages 1–N, N+1–2N, …</summary>
	EveryNPages,

	/// <summary>At every top-level bookmark.</summary>
	AtBookmarks,

	/// <summary>At explicit cut points (each entry starts a new piece).</summary>
	AtPages,
}



/// <summary>
/// Splits one document into several by page ranges or bookmarks.
/// </summary>
public static class PageSplitter
{
	/// <summary>
	/// The pieces that splitting with <paramref name="mode"/> would produce — each a
	/// <c>(firstPage zero-based, pageCount, suggestedTitle)</c>. Does not write anything.
	/// </summary>
	public static List<(int FirstPage, int PageCount, string Title)> Plan(PdfDocument doc, SplitMode mode, int every = 1, IReadOnlyList<int>? at = null)
	{
		var total = doc.Pages.Count;
		var starts = new List<(int First, string Title)>();

		switch ( mode )
		{
			case SplitMode.EveryPage:
				for ( var i = 0; i < total; i++ ) starts.Add((i, "page " + ( i + 1 )));
				break;

			case SplitMode.EveryNPages:
				// A count below 1 would never advance the loop; it is raised to 1, giving one page
				// per piece.
				every = Math.Max(1, every);
				// Titles are one-based and inclusive, with the last chunk clamped: 10 pages with
				// every 4 give "pages 1-4", "pages 5-8" and "pages 9-10".
				for ( var i = 0; i < total; i += every ) starts.Add((i, $"pages {i + 1}-{Math.Min(total, i + every)}"));
				break;

			case SplitMode.AtBookmarks:
				// Sorting by page lets each start be compared with the one before it.
				foreach ( var (page, title) in TopLevelBookmarks(doc).OrderBy(b => b.Page) )
				{
					// Several bookmarks on one page make one piece only; the first bookmark in
					// page order keeps its title.
					if ( starts.Count == 0 || starts[^1].First != page ) starts.Add((page, title));
				}

				// Pages before the first bookmark become "front matter". When no bookmark
				// resolves, this is the whole document as one piece.
				if ( starts.Count == 0 || starts[0].First != 0 ) starts.Insert(0, (0, "front matter"));
				break;

			case SplitMode.AtPages:
				// Cuts at page 0 or at or past the end would make empty pieces, so they are
				// dropped. Repeated cuts are dropped too, and the rest are sorted.
				var cuts = ( at ?? [] ).Where(p => p > 0 && p < total).Distinct().OrderBy(p => p).ToList();
				starts.Add((0, "part 1"));
				for ( var i = 0; i < cuts.Count; i++ ) starts.Add((cuts[i], "part " + ( i + 2 )));
				break;
		}

		var plan = new List<(int, int, string)>();

		for ( var i = 0; i < starts.Count; i++ )
		{
			var first = starts[i].First;
			var end = i + 1 < starts.Count ? starts[i + 1].First : total;

			// Empty ranges are skipped, so an empty document gives no pieces in any mode.
			if ( end > first ) plan.Add((first, end - first, starts[i].Title));
		}

		return plan;
	}



	/// <summary>
	/// Writes each piece of the plan into <paramref name="folder"/> as <c>{baseName} - {title}.pdf</c>,
	/// or <c>{baseName} - {n} {title}.pdf</c> when that file already exists.
	/// </summary>
	public static List<Piece> Split(PdfDocument doc, string folder, string baseName, SplitMode mode, int every = 1, IReadOnlyList<int>? at = null)
	{
		Directory.CreateDirectory(folder);

		var result = new List<Piece>();
		// Counts pieces, not clashes, so the number shows the piece's place in the plan.
		var n = 1;

		foreach ( var (first, count, title) in Plan(doc, mode, every, at) )
		{
			var safe = Safe(title);
			var name = baseName + " - " + safe + ".pdf";
			var path = Path.Combine(folder, name);

			// On a name clash the piece's position is added as two digits, e.g. "Base - 03 page
			// 3.pdf".
			if ( File.Exists(path) )
			{
				path = Path.Combine(folder, $"{baseName} - {n:00} {safe}.pdf");
			}

			PdfWriter.Save(PageOperations.Extract(doc, Enumerable.Range(first, count)), path);
			result.Add(new Piece(path, first, count, title));

			n++;
		}

		return result;
	}



	private static List<(int Page, string Title)> TopLevelBookmarks(PdfDocument doc)
	{
		var marks = new List<(int, string)>();

		// Any failure while reading the outline ends the scan. Bookmarks read so far are kept, and
		// with none the split falls back to front matter only.
		try
		{
			foreach ( var item in PdfOutline.Read(doc) )
			{
				var page = item.Destination?.PageIndex ?? -1;

				// Bookmarks with no destination, or one outside the document, are ignored.
				if ( page >= 0 && page < doc.Pages.Count )
				{
					marks.Add((page, item.Title));
				}
			}
		}
		catch
		{
		}

		return marks;
	}



	private static string Safe(string title)
	{
		// Characters not allowed in file names become spaces; the trim then removes any at the
		// ends.
		var s = new string(title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? ' ' : c).ToArray()).Trim();

		// Trimmed again after the cut to 60 characters, so the name does not end in a space.
		if ( s.Length > 60 ) s = s[..60].Trim();

		// A title that is empty, or blank once cleaned, still gives a usable file name.
		return s.Length == 0 ? "part" : s;
	}



	/// <summary>A written piece: where it went, the page range it covers (0-based), and its title.</summary>
	public sealed record Piece(string Path, int FirstPage, int PageCount, string Title);
}
