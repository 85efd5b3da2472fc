/*
 * Turns a typed page-range expression into sorted, distinct 0-based indices, and such a list back
 * into 1-based text. Parse handles whole-document keywords first, then splits on commas or
 * semicolons and passes each number or range to Add, which clamps to 1..pageCount and collects
 * indices in a SortedSet. Describe joins consecutive runs.
 */
namespace Garrobex.Pdf.Document;



/// <summary>
/// Parses a human page-range expression (the kind people type) into a sorted, de-duplicated, 0-based
/// list of page indices:  1-3, 5, 7-9, 12, all, odd, even, last  .
/// </summary>
public static class PageRange
{
	/// <summary>Parses <paramref name="text"/>;  blank or "all" means every page, in order.</summary>
	public static List<int> Parse(string? text, int pageCount)
	{
		var chosen = new SortedSet<int>();

		if ( string.IsNullOrWhiteSpace(text) )
		{
			return Enumerable.Range(0, pageCount).ToList();
		}

		var t = text.Trim().ToLowerInvariant();

		if ( t is "all" or "*" )
		{
			return Enumerable.Range(0, pageCount).ToList();
		}

		if ( t == "odd" )
		{
			return Enumerable.Range(0, pageCount).Where(i => i % 2 == 0).ToList();   // pages 1,3,5…
		}

		if ( t == "even" )
		{
			return Enumerable.Range(0, pageCount).Where(i => i % 2 == 1).ToList();   // pages 2,4,6…
		}

		if ( t == "last" )
		{
			return pageCount > 0 ? [pageCount - 1] : [];
		}

		foreach ( var raw in t.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries) )
		{
			var part = raw.Trim();
			if ( part.Length == 0 )
			{
				continue;
			}

			// Searching from position 1 skips a leading dash, and the check below then treats it
			// as an open start. For example, "-5" means pages 1 to 5, and "3-" with 10 pages gives
			// indices 2 to 9.
			var dash = part.IndexOf('-', 1);

			if ( part.StartsWith('-') )
			{
				dash = 0;
			}

			if ( dash < 0 )
			{
				// A token that is not a number is ignored.
				if ( int.TryParse(part, out var one) )
				{
					Add(chosen, one, one, pageCount);
				}
			}
			else
			{
				var a = part[..dash].Trim();
				var b = part[(dash + 1)..].Trim();

				// An unparseable end falls back to 1 or pageCount, so "x-4" means pages 1 to 4.
				var from = a.Length == 0 ? 1 : ( int.TryParse(a, out var fromV) ? fromV : 1 );
				var to = b.Length == 0 ? pageCount : ( int.TryParse(b, out var toV) ? toV : pageCount );

				Add(chosen, from, to, pageCount);
			}
		}

		return chosen.ToList();
	}



	private static void Add(SortedSet<int> chosen, int from, int to, int pageCount)
	{
		// A reversed range is swapped, so "9-7" means the same as "7-9".
		if ( from > to )
		{
			( from, to ) = ( to, from );
		}

		// Numbers outside 1..pageCount add nothing. For example, "15" with 10 pages gives from 15
		// and to 10, so the loop never runs.
		from = Math.Max(1, from);
		to = Math.Min(pageCount, to);

		for ( var p = from; p <= to; p++ )
		{
			chosen.Add(p - 1);
		}
	}



	/// <summary>Nice description of a page set:  "pages 1–3, 7, 9–12"  (1-based).</summary>
	public static string Describe(IReadOnlyList<int> pages, int pageCount)
	{
		if ( pages.Count == 0 )
		{
			return "no pages";
		}

		if ( pages.Count == pageCount )
		{
			return pageCount == 1 ? "the only page" : $"all {pageCount} pages";
		}

		var parts = new List<string>();
		var i = 0;

		while ( i < pages.Count )
		{
			var start = i;
			// The input is expected in ascending order. For example, [0,1,2,6] gives "pages 1–3,
			// 7".
			while ( i + 1 < pages.Count && pages[i + 1] == pages[i] + 1 )
			{
				i++;
			}

			parts.Add(start == i ? $"{pages[start] + 1}" : $"{pages[start] + 1}–{pages[i] + 1}");
			i++;
		}

		return ( pages.Count == 1 ? "page " : "pages " ) + string.Join(", ", parts);
	}
}
