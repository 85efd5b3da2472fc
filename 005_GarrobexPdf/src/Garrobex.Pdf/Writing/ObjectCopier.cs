using Garrobex.Pdf.Document;
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Writing;

/// <summary>
/// Deep-copies objects from one document into another, remapping indirect references along the way.
/// Streams have their data copied wholesale (still-encoded), so no decode/re-encode cost,
/// and embedded files/images travel intact.
/// </summary>
public sealed class ObjectCopier
{
    private readonly PdfDocument _source;
    private readonly PdfDocument _target;
    private readonly Dictionary<int, PdfReference> _map = new();
    private readonly Queue<(int SourceNumber, int TargetNumber)> _pending = new();

    public ObjectCopier(PdfDocument source, PdfDocument target)
    {
        _source = source;
        _target = target;
    }

    /// <summary>Pre-map a source reference to an existing target reference (e.g. already-copied page tree node).</summary>
    public void RegisterPage(PdfReference sourcePageRef, PdfReference targetPageRef) => _map[sourcePageRef.Number] = targetPageRef;

    public PdfObject Copy(PdfObject? obj, int depth = 0)
    {
        // Drain restarts each referenced object at depth 0, so only direct nesting counts toward
        // the 256 limit.
        if (depth > 256)
        {
            // Branch too deep to copy faithfully — drop it rather than fail the whole save.
            _target.Diagnostics.Warn("Object nesting too deep while copying; branch dropped");
            return PdfNull.Instance;
        }

        switch (obj)
        {
            case PdfReference r:
                return MapReference(r);

            case PdfDictionary d:
            {
                var copy = new PdfDictionary(_target);
                foreach (var kv in d)
                    copy.Set(kv.Key, Copy(kv.Value, depth + 1));
                return copy;
            }

            case PdfArray a:
            {
                var copy = new PdfArray(_target);
                foreach (var it in a)
                    copy.Add(Copy(it, depth + 1));
                return copy;
            }

            case PdfStream s:
                return new PdfStream((PdfDictionary)Copy(s.Dictionary, depth + 1), s.RawData.ToArray());

            default:
                return obj!; // numbers, strings, names, booleans, null are shared as they are
        }
    }

    public PdfObject MapReference(PdfReference r)
    {
        // A stored null marks a dropped or dangling reference and yields PdfNull.
        if (_map.TryGetValue(r.Number, out var already))
            return already ?? (PdfObject)PdfNull.Instance;

        var resolved = _source.Resolve(r);
        if (resolved is PdfNull)
        {
            _map[r.Number] = null!; // remember to avoid re-resolving; dangling refs become null
            return PdfNull.Instance;
        }

        // Don't drag entire page trees across when copying a single page.
        if (resolved is PdfDictionary pd)
        {
            var type = pd.GetNameValue(PdfName.Type);
            // Page tree nodes never cross; a Page crosses only when pre-registered with
            // RegisterPage, and those were already returned by the lookup above.
            if (type == "Pages" || (type == "Page" && !_map.ContainsKey(r.Number)))
            {
                _map[r.Number] = null!;
                return PdfNull.Instance;
            }
        }

        // Allocate and map the target slot before copying the body, so a cycle back to this object
        // resolves to the same reference instead of recursing; Drain fills it in.
        var targetRef = _target.AddObject(new PdfDictionary(_target)); // placeholder, filled in by Drain
        _map[r.Number] = targetRef;
        _pending.Enqueue((r.Number, targetRef.Number));
        return targetRef;
    }

    /// <summary>Process the queue of placeholder objects, copying each source object into its target slot.</summary>
    public void Drain()
    {
        var guard = 0;
        // Copying one object can enqueue more; the guard stops after 5,000,000 objects, leaving
        // any still queued as empty placeholder dictionaries.
        while (_pending.Count > 0 && guard++ < 5_000_000)
        {
            var (srcNum, dstNum) = _pending.Dequeue();
            var source = _source.GetObject(srcNum, -1);
            var copied = Copy(source);
            _target.SetObject(dstNum, copied);
        }
    }

    /// <summary>Copy a whole source page (resources, content, annotations) as a free-standing page of the target.</summary>
    public void CopyPageInto(PdfPage page, PdfReference targetRef, PdfReference parentRef)
    {
        var src = page.Dictionary;
        var newPage = new PdfDictionary(_target);

        // Inheritance-aware props that might live only on ancestors.
        foreach (var key in new[] { PdfName.Resources, PdfName.MediaBox, PdfName.CropBox, PdfName.Rotate })
        {
            // Fill from ancestors only when the page lacks the key itself; the nearest ancestor
            // holding it wins.
            if (src.GetRaw(key) == null && InheritedRaw(src, key) is { } inherited)
                newPage.Set(key, Copy(inherited, 1));
        }

        foreach (var kv in src)
        {
            if (kv.Key.Equals(PdfName.Parent)) continue;           // re-parented below
            if (kv.Key.Value is "B" or "StructParents") continue;  // article beads / structure numbering don't travel
            newPage.Set(kv.Key, Copy(kv.Value, 1));
        }

        newPage.Set(PdfName.Type, PdfName.Page);
        newPage.Set(PdfName.Parent, parentRef);

        // The page goes into the caller's targetRef slot rather than a new object.
        _target.SetObject(targetRef.Number, newPage);
    }

    private PdfObject? InheritedRaw(PdfDictionary page, PdfName key)
    {
        var cur = page.GetDictionary(PdfName.Parent);
        var guard = 0;
        // Stops after 64 levels so a Parent cycle cannot loop forever.
        while (cur != null && guard++ < 64)
        {
            var v = cur.GetRaw(key);
            if (v != null) return v;
            cur = cur.GetDictionary(PdfName.Parent);
        }
        return null;
    }
}
