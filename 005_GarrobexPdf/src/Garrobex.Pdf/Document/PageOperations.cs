/*
 * Edits a document's page list: deleting, reordering, moving, rotating, inserting blank pages,
 * importing, extracting and merging. Most structural edits first call FlattenPageTree, which
 * leaves a single Pages node whose Kids are direct references to every page, with inherited
 * entries copied onto each page. The edit then builds a fresh Kids array from those references and
 * passes it to Commit, which writes Kids and Count, marks the node dirty and clears the cached
 * page list. RotatePages instead edits page dictionaries in place, and copying between documents
 * goes through ObjectCopier, with Drain called after copying.
 */
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Writing;

namespace Garrobex.Pdf.Document;



public static class PageOperations
{
	/// <summary>
	/// Page attributes that a page may take from an ancestor Pages node; flattening copies them
	/// onto each page because those ancestors drop out of the tree.
	/// </summary>
	private static readonly PdfName[] Inheritable =
	[
		PdfName.Resources, PdfName.MediaBox, PdfName.CropBox, PdfName.Rotate,
	];



	public static PdfDictionary FlattenPageTree(PdfDocument doc)
	{
		var pages = doc.Pages;
		var existingRoot = doc.Catalog.GetDictionary(PdfName.Pages);
		var existingKids = existingRoot?.GetArray(PdfName.Kids);

		// The existing root is reused only if it is already flat: one kid per page, every page
		// indirect with a Parent that resolves to this root, and every kid a reference. Otherwise
		// a new root is built.
		if ( existingRoot is not null
			&& existingKids is not null
			&& existingKids.Count == pages.Count
			&& pages.All(p => p.Reference is not null && p.Dictionary.GetRaw(PdfName.Parent) is PdfReference r && doc.Resolve(r) == existingRoot) )
		{
			if ( existingKids.All(k => k is PdfReference) )
			{
				return existingRoot;
			}
		}

		var root = new PdfDictionary(doc);
		root.Set(PdfName.Type, PdfName.Pages);
		var newKids = new PdfArray(doc);
		// The root gets its reference before the loop so each page's Parent can point at it.
		var rootRef = doc.AddObject(root);

		foreach ( var page in pages )
		{
			var dict = page.Dictionary;

			foreach ( var key in Inheritable )
			{
				// Only missing keys are filled, so a page's own value wins over an inherited one;
				// InheritedRaw returns the nearest ancestor's value.
				if ( dict.GetRaw(key) is null )
				{
					var inherited = InheritedRaw(doc, dict, key);
					if ( inherited is not null )
					{
						dict.Set(key, inherited);
					}
				}
			}

			dict.Set(PdfName.Parent, rootRef);

			// A page held without a reference is made indirect so that Kids can hold a reference
			// to it.
			var r = page.Reference ?? doc.EnsureIndirect(dict);
			// If marking the dictionary reports false, marking falls back to the page's object
			// number.
			if ( !doc.MarkDirty(dict) )
			{
				doc.MarkDirty(r.Number);
			}

			newKids.Add(r);
		}

		root.Set(PdfName.Kids, newKids);
		root.Set(PdfName.Count, newKids.Count);

		doc.Catalog.Set(PdfName.Pages, rootRef);
		doc.MarkCatalogDirty();
		doc.InvalidatePages();

		return root;
	}



	private static PdfObject? InheritedRaw(PdfDocument doc, PdfDictionary page, PdfName key)
	{
		var node = page.GetDictionary(PdfName.Parent);
		var hops = 0;

		// Capping the walk at 64 levels stops a Parent cycle from looping forever; past that the
		// search gives up and returns null.
		while ( node is not null && hops++ < 64 )
		{
			var v = node.GetRaw(key);
			if ( v is not null )
			{
				return v;
			}

			node = node.GetDictionary(PdfName.Parent);
		}

		return null;
	}



	/// <summary>
	/// Count is set to the number of kids, which matches the page count because after flattening
	/// every kid is a page.
	/// </summary>
	private static void Commit(PdfDocument doc, PdfDictionary node, PdfArray kids)
	{
		node.Set(PdfName.Kids, kids);
		node.Set(PdfName.Count, kids.Count);

		doc.MarkDirty(node);
		doc.InvalidatePages();
	}



	/// <summary>Removes the pages at the given 0-based indices. Fails rather than produce an empty document.</summary>
	public static void DeletePages(PdfDocument doc, IEnumerable<int> indices)
	{
		var root = FlattenPageTree(doc);
		var kids = root.GetArray(PdfName.Kids)!;

		// Duplicates collapse in the set. The delete is refused before anything changes if there
		// are as many distinct indices as pages.
		var remove = new HashSet<int>(indices);
		if ( remove.Count >= kids.Count )
		{
			throw new InvalidOperationException("A document must keep at least one page.");
		}

		var next = new PdfArray(doc);
		for ( var i = 0; i < kids.Count; i++ )
		{
			if ( !remove.Contains(i) )
			{
				next.Add(kids[i]);
			}
		}

		Commit(doc, root, next);
	}



	/// <summary>Rewrites the page tree with pages in the given order (new position -> old page index).</summary>
	public static void ReorderPages(PdfDocument doc, IReadOnlyList<int> newOrder)
	{
		var root = FlattenPageTree(doc);
		var kids = root.GetArray(PdfName.Kids)!;

		// All three checks together require a permutation. For 3 pages, [2,0,1] passes, while
		// [0,0,1] fails the distinct check.
		if ( newOrder.Count != kids.Count || newOrder.Distinct().Count() != kids.Count || newOrder.Any(i => i < 0 || i >= kids.Count) )
		{
			throw new ArgumentException("newOrder must be a permutation of the page indices");
		}

		var next = new PdfArray(doc);
		foreach ( var old in newOrder )
		{
			next.Add(kids[old]);
		}

		Commit(doc, root, next);
	}



	/// <summary>Moves a set of pages (keeping their relative order) to <paramref name="toIndex"/> in the final document.</summary>
	public static void MovePages(PdfDocument doc, IReadOnlyList<int> fromIndices, int toIndex)
	{
		var count = doc.PageCount;
		// toIndex counts positions among the pages that stay. For example, with 5 pages,
		// fromIndices [3,1] and toIndex 1: moving is [1,3], rest is [0,2,4], and the order becomes
		// [0,1,3,2,4].
		var moving = fromIndices.Distinct().OrderBy(i => i).ToList();
		var rest = Enumerable.Range(0, count).Where(i => !moving.Contains(i)).ToList();

		toIndex = Math.Clamp(toIndex, 0, rest.Count);

		var order = new List<int>(rest);
		order.InsertRange(toIndex, moving);

		ReorderPages(doc, order);
	}



	/// <summary>Adds <paramref name="deltaDegrees"/> to the given pages' /Rotate, normalised to 0/90/180/270.</summary>
	public static void RotatePages(PdfDocument doc, IEnumerable<int> indices, int deltaDegrees)
	{
		var pages = doc.Pages;

		foreach ( var i in indices.Distinct() )
		{
			// Indices outside the page range are skipped without error.
			if ( i < 0 || i >= pages.Count )
			{
				continue;
			}

			var dict = pages[i].Dictionary;
			// The second modulo keeps negative results in range. For example, 90 + -180 = -90, -90
			// % 360 = -90, +360 = 270, and 270 % 360 = 270.
			var next = ( ( pages[i].Rotate + deltaDegrees ) % 360 + 360 ) % 360;
			dict.Set(PdfName.Rotate, next);

			if ( !doc.MarkDirty(dict) )
			{
				var r = pages[i].Reference;
				if ( r is not null ) doc.MarkDirty(r.Number);
			}
		}

		doc.InvalidatePages();
	}



	/// <summary>Inserts a blank page of <paramref name="widthPt"/> x <paramref name="heightPt"/> at the given position.</summary>
	public static void InsertBlankPage(PdfDocument doc, int atIndex, double widthPt = 612, double heightPt = 792)
	{
		var root = FlattenPageTree(doc);
		var kids = root.GetArray(PdfName.Kids)!;

		var blank = new PdfDictionary(doc);
		blank.Set(PdfName.Type, PdfName.Page);
		// The defaults of 612 by 792 points are US Letter at 72 points per inch.
		blank.Set(PdfName.MediaBox, new PdfArray([0d, 0d, widthPt, heightPt]));
		blank.Set(PdfName.Resources, new PdfDictionary(doc));
		blank.Set(PdfName.Parent, doc.EnsureIndirect(root));

		var blankRef = doc.AddObject(blank);
		var next = new PdfArray(doc);

		for ( var i = 0; i < kids.Count; i++ )
		{
			next.Add(kids[i]);
		}

		// Clamping makes a negative index insert at the front and an index past the end append.
		next.Insert(Math.Clamp(atIndex, 0, next.Count), blankRef);
		Commit(doc, root, next);
	}



	/// <summary>
	/// Copies pages <paramref name="sourceIndices"/> from <paramref name="source"/> into <paramref name="doc"/>
	/// at position <paramref name="atIndex"/>. Returns the number of pages inserted.
	/// </summary>
	public static int ImportPages(PdfDocument doc, PdfDocument source, IEnumerable<int> sourceIndices, int atIndex)
	{
		var dest = FlattenPageTree(doc);
		var destKids = dest.GetArray(PdfName.Kids)!;
		var destRef = doc.EnsureIndirect(dest);

		var copier = new ObjectCopier(source, doc);
		var inserted = new List<PdfReference>();

		var srcPages = source.Pages;
		// Source indices outside the range are dropped; the order given is kept.
		var indices = sourceIndices.Where(i => i >= 0 && i < srcPages.Count).ToList();

		// Two passes: claim a target reference for every source page first so cross-page links
		// point at the pre-claimed references.
		var pending = new List<(PdfPage src, PdfReference target)>();

		foreach ( var i in indices )
		{
			var src = srcPages[i];

			// An empty dictionary claims the target object now; CopyPageInto fills it in during
			// the second pass.
			var target = doc.AddObject(new PdfDictionary(doc));
			var srcRef = src.Reference ?? source.EnsureIndirect(src.Dictionary);

			copier.RegisterPage(srcRef, target);
			pending.Add((src, target));
		}

		foreach ( var (src, target) in pending )
		{
			copier.CopyPageInto(src, target, destRef);
			inserted.Add(target);
		}

		copier.Drain();

		var next = new PdfArray(doc);
		for ( var i = 0; i < destKids.Count; i++ )
		{
			next.Add(destKids[i]);
		}

		var at = Math.Clamp(atIndex, 0, next.Count);
		for ( var i = 0; i < inserted.Count; i++ )
		{
			// Inserting at at + i keeps the imported pages together in source order.
			next.Insert(at + i, inserted[i]);
		}

		Commit(doc, dest, next);

		// Merge uses this count to move its insertion point forward.
		return inserted.Count;
	}



	/// <summary>Returns a brand-new document containing only the given pages of <paramref name="source"/>.</summary>
	public static PdfDocument Extract(PdfDocument source, IEnumerable<int> indices)
	{
		var doc = PdfDocument.CreateNew();

		ImportPages(doc, source, indices, 0);
		CopyInfo(source, doc);

		return doc;
	}



	/// <summary>Concatenates the pages of every document in order.</summary>
	public static PdfDocument Merge(IEnumerable<PdfDocument> sources)
	{
		var doc = PdfDocument.CreateNew();
		var at = 0;
		var first = true;

		foreach ( var src in sources )
		{
			// Each source's pages go after those already imported, and only the first source's
			// Info is copied.
			at += ImportPages(doc, src, Enumerable.Range(0, src.PageCount), at);

			if ( first )
			{
				CopyInfo(src, doc);
				first = false;
			}
		}

		return doc;
	}



	private static void CopyInfo(PdfDocument source, PdfDocument target)
	{
		var info = source.Info;
		if ( info is null )
		{
			return;
		}

		var copier = new ObjectCopier(source, target);
		var copied = (PdfDictionary) copier.Copy(info);
		copier.Drain();

		// The copied Info drops ModDate but keeps its other entries.
		copied.Remove("ModDate");

		// The copied Info is stored as a new indirect object and linked from the target's trailer.
		target.Trailer.Set(PdfName.Info, target.AddObject(copied));
	}
}
