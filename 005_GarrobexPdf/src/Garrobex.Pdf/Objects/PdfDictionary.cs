using System.Collections;

namespace Garrobex.Pdf.Objects;

/// <summary>
/// A PDF dictionary: a map from names to objects. Access is resolution-aware via the
/// attached <see cref="Resolver"/>: <see cref="Get"/> resolves indirect references, while
/// <see cref="GetRaw"/> returns the object exactly as stored.
/// </summary>
public class PdfDictionary : PdfObject, IEnumerable<KeyValuePair<PdfName, PdfObject>>
{
    private readonly Dictionary<PdfName, PdfObject> _map;

    /// <summary>The resolver used to chase indirect references reachable from this dictionary.</summary>
    public IPdfResolver Resolver { get; set; }

    public PdfDictionary(IPdfResolver resolver = null)
    {
        _map = new Dictionary<PdfName, PdfObject>();
        // Resolver is never null after construction, so Get can call Resolve without a check.
        Resolver = resolver ?? NullResolver.Instance;
    }

    public override PdfObjectKind Kind => PdfObjectKind.Dictionary;

    public int Count => _map.Count;
    public IEnumerable<PdfName> Keys => _map.Keys;

    public PdfObject GetRaw(PdfName key) => _map.TryGetValue(key, out var v) ? v : null;
    public bool ContainsKey(PdfName key) => _map.ContainsKey(key);

    /// <summary>
    /// Resolves through the attached Resolver; use GetRaw or GetReference to see a reference as
    /// stored.
    /// </summary>
    public PdfObject Get(PdfName key) => Resolver.Resolve(GetRaw(key));
    public T Get<T>(PdfName key) where T : PdfObject => Get(key) as T;

    /// <summary>Value for <paramref name="key"/> or, failing that, <paramref name="alternate"/>.</summary>
    public PdfObject Get(PdfName key, PdfName alternate)
        => Resolver.Resolve(GetRaw(key) ?? GetRaw(alternate));

    public PdfName GetName(PdfName key) => Get(key) as PdfName;
    public string GetNameValue(PdfName key) => GetName(key)?.Value;

    public PdfDictionary GetDictionary(PdfName key)
    {
        var o = Get(key);
        // When the entry holds a stream, the stream's dictionary is returned, so stream-valued
        // entries can be read as dictionaries.
        return o is PdfDictionary d ? d : (o as PdfStream)?.Dictionary;
    }

    public PdfArray GetArray(PdfName key) => Get(key) as PdfArray;
    public PdfStream GetStream(PdfName key) => Get(key) as PdfStream;
    public PdfString GetString(PdfName key) => Get(key) as PdfString;

    /// <summary>The string under <paramref name="key"/>, decoded to text.</summary>
    public string GetText(PdfName key) => GetString(key)?.ToText();
    /// <summary>
    /// Not resolved: this is null whenever the entry is a direct object.
    /// </summary>
    public PdfReference GetReference(PdfName key) => GetRaw(key) as PdfReference;

    public double GetNumber(PdfName key, double fallback = 0) =>
        Get(key) is PdfNumber n ? n.Value : fallback;

    public double? GetNumberOrNull(PdfName key) => Get(key) is PdfNumber n ? n.Value : null;

    public int GetInt(PdfName key, int fallback = 0) =>
        Get(key) is PdfNumber n ? n.IntValue : fallback;

    public long GetLong(PdfName key, long fallback = 0) =>
        Get(key) is PdfNumber n ? n.LongValue : fallback;

    public bool GetBool(PdfName key, bool fallback = false) =>
        Get(key) is PdfBoolean b ? b.Value : fallback;

    public void Set(PdfName key, PdfObject value)
    {
        // A null value counts as an absent entry in PDF, so storing null or PdfNull removes the
        // key, and Set never stores a null entry.
        if (value == null || value is PdfNull) _map.Remove(key);
        else _map[key] = value;
    }

    public void Set(PdfName key, double value) => Set(key, new PdfNumber(value));
    public void Set(PdfName key, int value) => Set(key, new PdfNumber(value));
    public void Set(PdfName key, bool value) => Set(key, PdfBoolean.Get(value));
    /// <summary>
    /// This overload stores a name, not a string; use SetText for text.
    /// </summary>
    public void Set(PdfName key, string name) => Set(key, PdfName.Get(name));
    public void SetText(PdfName key, string text) => Set(key, new PdfString(text));
    public bool Remove(PdfName key) => _map.Remove(key);

    /// <summary>Merges entries from <paramref name="other"/>; existing keys win unless
    /// <paramref name="overwrite"/> is set.</summary>
    public void Merge(PdfDictionary other, bool overwrite = false)
    {
        // Values are shared with other, not copied, and other's Resolver is not carried over.
        foreach (var kv in other._map)
            if (overwrite || !_map.ContainsKey(kv.Key))
                _map[kv.Key] = kv.Value;
    }

    /// <summary>Shallow copy: entry list is duplicated, values are shared.</summary>
    public PdfDictionary Clone()
    {
        // The copy keeps the same Resolver, so references resolve against the same document.
        var copy = new PdfDictionary(Resolver);
        foreach (var kv in _map) copy._map[kv.Key] = kv.Value;
        return copy;
    }

    public IEnumerator<KeyValuePair<PdfName, PdfObject>> GetEnumerator() => _map.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public override void Write(PdfWriterContext ctx)
    {
        ctx.Write("<<");
        bool first = true;
        foreach (var kv in _map)
        {
            if (!first) ctx.Write((byte)' ');
            first = false;
            kv.Key.Write(ctx);
            var v = kv.Value;
            // Keep separation between adjacent tokens that would otherwise fuse.
            if (v is not (PdfName or PdfArray or PdfDictionary or PdfString)) ctx.Write((byte)' ');
            v.Write(ctx);
        }
        ctx.Write(">>");
    }
}
