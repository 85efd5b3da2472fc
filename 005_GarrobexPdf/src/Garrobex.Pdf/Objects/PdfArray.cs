/*
 * Holds an ordered list of PDF objects that may include indirect references. The indexer returns
 * the stored element as it is, while Get and the typed getters first pass it through Resolver, so
 * a reference comes back as its target. Write emits the raw elements, separated by spaces and
 * wrapped in square brackets, so references are written back as references.
 */
using System.Collections;

namespace Garrobex.Pdf.Objects;

/// <summary>
/// PDF array. Can contain direct and indirect (<see cref="PdfReference"/>) elements;
/// resolving is always done via the <see cref="Resolver"/>.
/// </summary>
public sealed class PdfArray : PdfObject, IEnumerable<PdfObject>
{
    private readonly List<PdfObject> _items;

    public IPdfResolver Resolver { get; set; }

    public PdfArray(IPdfResolver? resolver = null) : this(new List<PdfObject>(), resolver) { }

    public PdfArray(IEnumerable<PdfObject> items, IPdfResolver? resolver = null)
    {
        _items = new List<PdfObject>(items);
        // Falls back to the shared NullResolver, so Get never calls through a null resolver; the
        // public setter lets the resolver be replaced after construction.
        Resolver = resolver ?? NullResolver.Instance;
    }

    public PdfArray(params double[] numbers) : this()
    {
        foreach (var n in numbers) _items.Add(new PdfNumber(n));
    }

    public override PdfObjectKind Kind => PdfObjectKind.Array;

    public int Count => _items.Count;

    /// <summary>The raw element (indirect reference is not chased).</summary>
    public PdfObject this[int index]
    {
        // A read outside 0..Count-1 returns PdfNull instead of throwing, which lets every getter
        // below take any index. The setter has no such guard and throws for a bad index.
        get => index >= 0 && index < _items.Count ? _items[index] : PdfNull.Instance;
        set => _items[index] = value;
    }

    /// <summary>Resolved element.</summary>
    public PdfObject Get(int index) => Resolver.Resolve(this[index]);

    public T? Get<T>(int index) where T : PdfObject => Get(index) as T;

    public double GetNumber(int index, double fallback = 0) => Get(index) is PdfNumber n ? n.Value : fallback;

    public int GetInt(int index, int fallback = 0) => Get(index) is PdfNumber n ? n.IntValue : fallback;

    public PdfName? GetName(int index) => Get(index) as PdfName;

    /// <summary>
    /// A stream counts as a dictionary here, and its dictionary is returned. Get runs a second time
    /// when the element is not a plain dictionary, so the element is resolved twice.
    /// </summary>
    public PdfDictionary? GetDictionary(int index) => Get(index) is PdfDictionary d ? d :
        Get(index) is PdfStream s ? s.Dictionary : null;

    public PdfArray? GetArray(int index) => Get(index) as PdfArray;

    public PdfStream? GetStream(int index) => Get(index) as PdfStream;

    public void Add(PdfObject item) => _items.Add(item);

    public void Add(double number) => _items.Add(new PdfNumber(number));

    public void Insert(int index, PdfObject item) => _items.Insert(index, item);

    public void RemoveAt(int index) => _items.RemoveAt(index);

    public void Clear() => _items.Clear();

    public int IndexOf(PdfObject item) => _items.IndexOf(item);

    /// <summary>True if all elements are numeric (Matrix / Bbox).</summary>
    public bool IsNumeric()
    {
        for (int i = 0; i < _items.Count; i++) if (Get(i) is not PdfNumber) return false;
        return true;
    }

    public double[] ToDoubleArray()
    {
        var arr = new double[_items.Count];
        // Non-numeric elements become 0 through GetNumber's default fallback, so the result always
        // has Count entries. Call IsNumeric first to tell a real 0 from a non-number.
        for (int i = 0; i < arr.Length; i++) arr[i] = GetNumber(i);
        return arr;
    }

    public IEnumerator<PdfObject> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public override void Write(PdfWriterContext ctx)
    {
        ctx.Write((byte)'[');
        for (int i = 0; i < _items.Count; i++)
        {
            if (i > 0) ctx.Write((byte)' ');
            _items[i].Write(ctx);
        }
        ctx.Write((byte)']');
    }
}
