/*
 * Opens a PDF from bytes or a file, or builds an empty one, and serves its indirect objects on
 * demand from a shared, lock-protected cache. The constructor runs in a fixed order: it finds the
 * header, reads the cross-reference table, sets up decryption, locates the catalog and then the
 * XFA form. Each later step depends on the state the earlier ones leave behind. When offsets, the
 * catalog or the page tree prove unusable, the code falls back once to a scan-based rebuild. That
 * rebuild swaps the table and clears the cache, the object-stream indexes, the pages and the
 * catalog, but it carries modified objects across. Pages are flattened lazily from the page tree.
 * The dirty set, the number allocation and the reverse object-to-number map let a writer emit
 * added and changed objects.
 */
using System.Text;
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Parsing;
using Garrobex.Pdf.Security;

namespace Garrobex.Pdf.Document;

/// <summary>
/// A loaded PDF document. Resolves indirect references lazily from the byte buffer, repairs
/// broken cross-reference tables, decrypts encrypted files, and exposes the page tree.
/// </summary>
public sealed class PdfDocument : IPdfResolver
{
    /// <summary>
    /// Whole file contents; xref offsets index into this array, and it is empty for a document made
    /// with CreateNew.
    /// </summary>
    private readonly byte[] _data;
    /// <summary>
    /// Position of "%PDF-" within the first 4096 bytes, or 0; LoadObject adds it to an xref offset
    /// as a second try.
    /// </summary>
    private readonly int _headerOffset;
    /// <summary>
    /// Replaced wholesale by Reconstruct, so nothing should hold on to an older table.
    /// </summary>
    private XrefTable _xref;
    /// <summary>
    /// Null means unencrypted; ParseAt hands it to each ObjectParser for objects stored directly in
    /// the file.
    /// </summary>
    private StandardSecurityHandler? _security;
    private string? _password;

    /// <summary>
    /// Object number to decoded object; also holds added and replaced objects, and PdfNull results
    /// are cached so missing objects are not searched for again.
    /// </summary>
    private readonly Dictionary<int, PdfObject> _cache = new();
    /// <summary>
    /// Numbers currently being loaded on this call path; a second request for one of them is
    /// treated as a reference loop.
    /// </summary>
    private readonly HashSet<int> _parsing = new();
    /// <summary>
    /// Decoded object-stream headers by stream number; a null value marks a stream that failed or
    /// is still being indexed.
    /// </summary>
    private readonly Dictionary<int, ObjectStreamIndex?> _objectStreams = new();

    /// <summary>
    /// Reverse map keyed by instance identity, so two distinct objects with equal content never
    /// share a number.
    /// </summary>
    private readonly Dictionary<PdfObject, int> _numbers = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Object numbers the writer must emit; Reconstruct carries the cached ones across a rebuild.
    /// </summary>
    private readonly HashSet<int> _dirty = new();
    /// <summary>
    /// Single lock for the cache, dirty set, page list and allocation; Monitor locks are
    /// re-entrant, so nested GetObject calls on one thread do not deadlock.
    /// </summary>
    private readonly object _sync = new();

    private PdfDictionary? _catalog;
    private List<PdfPage>? _pages;
    /// <summary>
    /// Stays -1 until the first allocation, which seeds it from max(1, xref Size).
    /// </summary>
    private int _nextNumber = -1;
    /// <summary>
    /// Limits the scan-based rebuild to once per document; SetupEncryption resets it so a rebuild
    /// can be repeated with decryption.
    /// </summary>
    private bool _reconstructed;
    private readonly bool _isNew;

    public PdfDiagnostics Diagnostics { get; } = new();
    public string? FilePath { get; private set; }
    public string Version { get; private set; } = "1.4";
    public bool IsEncrypted => _security is not null;
    /// <summary>
    /// Documents without a security handler report full owner rights.
    /// </summary>
    public bool IsOwnerAuthenticated => _security?.IsOwnerAuthenticated ?? true;
    /// <summary>
    /// Without a handler the value is -1, which as an int has every permission bit set.
    /// </summary>
    public int Permissions => _security?.Permissions ?? -1;
    public bool TryAuthenticateOwner(string password) => _security?.TryAuthenticateOwner(password) ?? true;

    /// <summary>The password the document was opened with, or the owner password it was last protected with.</summary>
    public string? Password { get => _password; internal set => _password = value; }

    public bool WasReconstructed => _reconstructed;
    public PdfDictionary Trailer => _xref.Trailer;
    public XrefTable Xref => _xref;

    /// <summary>Raw file bytes (read-only view).</summary>
    public ReadOnlyMemory<byte> FileBytes => _data;
    public long FileLength => _data.Length;

    private PdfDocument(byte[] data, string? password)
    {
        _data = data;
        _password = password;
        _headerOffset = FindHeader();
        _xref = LoadXref();
        // Must follow LoadXref because it reads the trailer's /Encrypt, and must precede
        // LoadCatalog so the catalog is parsed with the handler in place.
        SetupEncryption();
        _catalog = LoadCatalog();
        // Runs last because the Xfa property reads the catalog.
        MaterializeXfa();
    }

    /// <summary>True when the dynamic XFA form was laid out while the document was opened.</summary>
    public bool XfaMaterialized { get; internal set; }

    /// <summary>
    /// The XFA session kept for a dynamic XFA document so the caller can edit the form.
    /// Null for a document without a dynamic XFA form or when the session could not be created.
    /// </summary>
    public Garrobex.Pdf.Xfa.Runtime.XfaSession? XfaForm { get; private set; }

    /// <summary>
    /// For a document whose catalog declares a dynamic XFA form, creates the XFA session.
    /// Failures are reported as warnings; a no-op for every other document.
    /// </summary>
    private void MaterializeXfa()
    {
        // Any exception becomes a warning, so a broken XFA form never stops the document from
        // opening.
        try
        {
            if (Xfa == XfaKind.Dynamic)
            {
                XfaForm = Garrobex.Pdf.Xfa.Runtime.XfaSession.Create(this, Diagnostics);
                XfaMaterialized = XfaForm is not null;
            }
        }
        catch (Exception ex)
        {
            Diagnostics.Warn($"XFA form could not be laid out: {ex.Message}");
        }
    }

    private PdfDocument()
    {
        // With empty data, every xref offset is out of range, and Reconstruct returns early
        // because _isNew is set.
        _data = [];
        _isNew = true;
        _xref = new XrefTable(this);
        Version = "1.7";

        // minimal: an empty pages tree under a fresh catalog
        var pages = new PdfDictionary(this);
        pages.Set(PdfName.Type, PdfName.Pages);
        pages.Set(PdfName.Kids, new PdfArray(this));
        pages.Set(PdfName.Count, 0);
        // The pages node is registered first so its reference can be stored in the catalog; the
        // catalog then receives the next number.
        var pagesRef = AddObject(pages);

        var catalog = new PdfDictionary(this);
        catalog.Set(PdfName.Type, PdfName.Catalog);
        catalog.Set(PdfName.Pages, pagesRef);
        var catalogRef = AddObject(catalog);

        // The trailer's /Root points at the catalog's reference, and the catalog itself is served
        // from the cache.
        _xref.Trailer.Set(PdfName.Root, catalogRef);
        _catalog = catalog;
    }

    public static PdfDocument CreateNew() => new();

    /// <summary>True when this document was created from nothing rather than read from a file.</summary>
    public bool IsNew => _isNew;

    public static PdfDocument Load(string path, string? password = null)
    {
        var doc = Load(File.ReadAllBytes(path), password);
        // FilePath is set only on this path; documents loaded from bytes keep it null.
        doc.FilePath = path;
        return doc;
    }

    public static PdfDocument Load(byte[] data, string? password = null)
    {
        // Eight bytes is the length of a header such as "%PDF-1.7"; anything shorter is rejected
        // before any parsing.
        if (data is null || data.Length < 8)
            throw new PdfException("File is too small to be a PDF");
        return new PdfDocument(data, password);
    }

    private int FindHeader()
    {
        int scan = Math.Min(_data.Length, 4096);
        int pos = Lexer.IndexOf(_data.AsSpan(0, scan), "%PDF-"u8);
        if (pos < 0)
        {
            Diagnostics.Warn("No %PDF header found; assuming offset 0");
            return 0;
        }

        if (pos > 0)
            Diagnostics.Info($"{pos} bytes of junk before %PDF header");

        // Reads up to 8 digits or dots after "%PDF-": "%PDF-1.7\n" yields "1.7", while a result
        // shorter than 3 characters leaves the default "1.4".
        int verStart = pos + 5;
        int verEnd = verStart;
        while (verEnd < _data.Length && verEnd - verStart < 8 &&
               (Lexer.IsDigit(_data[verEnd]) || _data[verEnd] == '.'))
            verEnd++;
        var v = Encoding.ASCII.GetString(_data, verStart, verEnd - verStart);
        if (v.Length >= 3)
            Version = v;
        return pos;
    }

    // ------------------------------------------------------------------
    // Cross-reference & repair
    // ------------------------------------------------------------------

    private XrefTable LoadXref()
    {
        // Any PdfException from the parser, or a table with no entries, falls back to a full scan;
        // other exception types propagate out of the constructor.
        try
        {
            var parser = new XrefParser(_data, _headerOffset, this, Diagnostics);
            var table = parser.Parse();
            if (table.Entries.Count == 0)
                throw new PdfException("xref has no entries");
            return table;
        }
        catch (PdfException ex)
        {
            Diagnostics.Warn($"Cross-reference table unusable ({ex.Message}); rebuilding by scanning the file");
            return Reconstruct(null);
        }
    }

    private XrefTable Reconstruct(XrefTable? previous)
    {
        // A second call, or any call on a new document, keeps the current table and clears
        // nothing.
        if (_reconstructed || _isNew)
            return _xref;

        // Set before scanning so that GetObject calls made while indexing object streams cannot
        // start another rebuild.
        _reconstructed = true;
        var result = Reconstructor.Scan(_data, this, Diagnostics);
        var table = result.Table;

        if (previous is not null)
        {
            // Trailer keys the scan did not find are copied from the previous trailer, so /Root,
            // /Info, /Encrypt and /ID survive the rebuild.
            foreach (var key in new[] { PdfName.Root, PdfName.Info, PdfName.Encrypt, PdfName.ID })
            {
                if (!table.Trailer.ContainsKey(key))
                {
                    var v = previous.Trailer.GetRaw(key);
                    if (v is not null) table.Trailer.Set(key, v);
                }
            }
        }

        // Cached dirty objects (edits and added objects) are snapshotted so the clear below does
        // not lose unsaved changes.
        var kept = _dirty.Where(_cache.ContainsKey).ToDictionary(d => d, d => _cache[d]);
        _xref = table;
        _cache.Clear();
        _objectStreams.Clear();
        _pages = null;
        // The catalog and pages were read through the old table; Catalog and Pages rebuild them
        // lazily.
        _catalog = null;

        // register objects that live inside object streams discovered during the scan
        foreach (int sn in result.ObjectStreams)
        {
            var index = GetObjectStreamIndex(sn);
            if (index is null) continue;
            for (int i = 0; i < index.Numbers.Length; i++)
            {
                int num = index.Numbers[i];
                if (!table.Entries.TryGetValue(num, out var e) || e.Type == XrefEntryType.Free)
                    table.Entries[num] = XrefEntry.InStream(sn, i);
            }
        }

        // Drops objects cached while indexing the streams, so later lookups go through the
        // completed table.
        _cache.Clear();
        foreach (var (kn, ko) in kept)
        {
            _cache[kn] = ko;
            // A restored object absent from the new table gets the same offset -1 placeholder that
            // AddObject uses, so it stays listed for the writer.
            if (!table.Entries.TryGetValue(kn, out var ke) || ke.Type == XrefEntryType.Free)
                table.Entries[kn] = XrefEntry.Direct(-1, 0);
        }
        return table;
    }

    private void SetupEncryption()
    {
        // GetRaw leaves the reference unresolved so its object number can be kept below.
        var encRaw = _xref.Trailer.GetRaw(PdfName.Encrypt);
        if (encRaw is null)
            return;

        // Resolved while _security is still null, so the encryption dictionary itself is parsed
        // without decryption.
        var encDict = Resolve(encRaw) as PdfDictionary;
        if (encDict is null)
        {
            Diagnostics.Warn("/Encrypt does not point to a dictionary; treating file as unencrypted");
            return;
        }

        var id = _xref.Trailer.GetArray(PdfName.ID);
        _security = StandardSecurityHandler.Open(encDict, id, _password, Diagnostics);
        // When the password only opened the user level, the same string is also tried as the owner
        // password.
        if (!_security.IsOwnerAuthenticated && !string.IsNullOrEmpty(_password))
            _security.TryAuthenticateOwner(_password);

        // objects loaded before the handler was known were parsed without it
        // and cached undecrypted — drop everything that is not the encryption dictionary
        int encNum = (encRaw as PdfReference)?.Number ?? -1;
        var encObj = encNum >= 0 && _cache.TryGetValue(encNum, out var cachedEnc) ? cachedEnc : null;
        _cache.Clear();
        // A rebuild during LoadXref decoded object streams without the handler; clearing the flag
        // lets Reconstruct run a second time with decryption.
        if (_reconstructed)
        {
            // the rebuild read the object streams still encrypted: rebuild again with the handler
            _reconstructed = false;
            Reconstruct(null);
        }
        // Only the encryption dictionary is put back, under its original number.
        if (encObj is not null) _cache[encNum] = encObj;
    }

    /// <summary>
    /// Tries the trailer /Root, then one rebuild, then any /Type /Catalog object, then a
    /// synthesised catalog, and throws only when all of these fail.
    /// </summary>
    private PdfDictionary LoadCatalog()
    {
        var cat = TryGetCatalog();
        if (cat is null && !_reconstructed)
        {
            Diagnostics.Warn("Trailer /Root does not lead to a catalog; rebuilding xref");
            Reconstruct(_xref);
            cat = TryGetCatalog();
        }

        if (cat is null)
        {
            // scan for any /Type /Catalog object
            foreach (int num in _xref.Entries.Keys.OrderByDescending(n => n))
            {
                if (GetObject(num) is PdfDictionary d &&
                    d.GetName(PdfName.Type)?.Equals(PdfName.Catalog) == true)
                {
                    // /Root is rewritten so later lookups and the writer reach the catalog that
                    // was found.
                    _xref.Trailer.Set(PdfName.Root, new PdfReference(num, 0));
                    cat = d;
                    break;
                }
            }
        }

        if (cat is null)
        {
            // last resort: synthesize a catalog around a Pages object we can find
            foreach (int num in _xref.Entries.Keys.OrderBy(n => n))
            {
                // Only a /Pages node without /Parent counts, since that marks a tree root; the
                // lowest such number wins.
                if (GetObject(num) is PdfDictionary d &&
                    (d.GetName(PdfName.Type)?.Equals(PdfName.Pages) == true) &&
                    !d.ContainsKey(PdfName.Parent))
                {
                    Diagnostics.Warn($"No catalog found; synthesising one around Pages object {num}");
                    // The synthesised catalog is not registered as an object; MarkCatalogDirty
                    // adds it when it is first changed.
                    cat = new PdfDictionary(this);
                    cat.Set(PdfName.Type, PdfName.Catalog);
                    cat.Set(PdfName.Pages, new PdfReference(num, 0));
                    break;
                }
            }
        }

        if (cat is null)
            throw new PdfException("The file has no document catalog and could not be repaired");

        var version = cat.GetNameValue(PdfName.Version);
        // The catalog /Version replaces the header version only when it compares higher by ordinal
        // order, e.g. header "1.4" and catalog "1.7" give "1.7".
        if (version is not null && string.CompareOrdinal(version, Version) > 0)
            Version = version;
        return cat;
    }

    private PdfDictionary? TryGetCatalog()
    {
        if (_xref.Trailer.Get(PdfName.Root) is not PdfDictionary cat)
            return null;
        // Root must at least look like a catalog
        if (cat.GetName(PdfName.Type)?.Equals(PdfName.Catalog) != true && !cat.ContainsKey(PdfName.Pages))
            return null;
        return cat;
    }

    /// <summary>
    /// Reloaded on demand after Reconstruct or BuildPages set the field to null.
    /// </summary>
    public PdfDictionary Catalog => _catalog ??= LoadCatalog();

    /// <summary>XFA form kind declared by the document catalog.</summary>
    public XfaKind Xfa
    {
        get
        {
            try
            {
                // Any failure while reading the catalog is reported as XfaKind.None.
                var acro = Catalog.GetDictionary(PdfName.Get("AcroForm"));
                if (acro is null || !acro.ContainsKey(PdfName.Get("XFA")))
                    return XfaKind.None;
                // A form with /XFA is Dynamic when the catalog's /NeedsRendering is true,
                // otherwise Static.
                return Catalog.GetBool(PdfName.Get("NeedsRendering"), false)
                    ? XfaKind.Dynamic : XfaKind.Static;
            }
            catch { return XfaKind.None; }
        }
    }

    public PdfDictionary? Info => _xref.Trailer.GetDictionary(PdfName.Info);

    // ------------------------------------------------------------------
    // Object resolution
    // ------------------------------------------------------------------

    /// <summary>Follow references until a direct object is reached. Returns <see cref="PdfNull"/> for dangling.</summary>
    public PdfObject Resolve(PdfObject? obj)
    {
        // Each hop goes through GetObject; more than 64 hops is treated as a loop and yields
        // PdfNull.
        int hops = 0;
        while (obj is PdfReference r)
        {
            if (++hops > 64)
            {
                Diagnostics.Warn($"Reference chain too long at {r}");
                return PdfNull.Instance;
            }
            obj = GetObject(r.Number, r.Generation);
        }
        return obj ?? PdfNull.Instance;
    }

    /// <summary>All object numbers known to the xref table, in ascending order.</summary>
    public IEnumerable<int> ObjectNumbers
        => _xref.Entries.Where(e => e.Value.Type != XrefEntryType.Free).Select(e => e.Key).OrderBy(n => n);

    /// <summary>Next free object number for new objects.</summary>
    public int NextObjectNumber
    {
        get
        {
            // Before the first allocation this reports the number AddObject would hand out,
            // without reserving it.
            lock (_sync) return _nextNumber < 0 ? Math.Max(1, _xref.Size) : _nextNumber;
        }
    }

    /// <summary>Get an indirect object by number. Returns <see cref="PdfNull"/> when missing.</summary>
    public PdfObject GetObject(int number, int generation = -1)
    {
        lock (_sync)
        {
            // all decoded objects are cached, so a missing entry means not loaded yet
            if (_cache.TryGetValue(number, out var cached))
                return cached;

            // Add fails when this number is already being loaded further up the stack, which
            // breaks a reference loop with PdfNull.
            if (!_parsing.Add(number))
            {
                Diagnostics.Warn($"Object {number} references itself while loading");
                return PdfNull.Instance;
            }

            try
            {
                var obj = LoadObject(number, generation);
                // PdfNull is cached too, so a missing object is not searched for again.
                _cache[number] = obj;

                if (obj is not PdfNull)
                    _numbers.TryAdd(obj, number);
                return obj;
            }
            finally
            {
                // Clears the in-progress mark even when loading throws.
                _parsing.Remove(number);
            }
        }
    }

    private PdfObject LoadObject(int number, int generation)
    {
        // Unknown or free numbers resolve to PdfNull.
        if (!_xref.TryGet(number, out var entry) || entry.Type == XrefEntryType.Free)
            return PdfNull.Instance;

        if (entry.Type == XrefEntryType.Compressed)
            return LoadFromObjectStream(number, entry);

        // Tries the xref offset, then that offset shifted by the header junk, then one rebuild and
        // retry, and otherwise gives up with a warning.
        var parsed = ParseAt(entry.Offset, number);
        if (parsed is not null)
            return parsed;

        // offsets can be off by the amount of junk before the header
        if (_headerOffset > 0)
        {
            parsed = ParseAt(entry.Offset + _headerOffset, number);
            if (parsed is not null)
                return parsed;
        }

        if (!_reconstructed)
        {
            Diagnostics.Warn($"Object {number} is not at xref offset {entry.Offset}; rebuilding xref", entry.Offset);
            Reconstruct(_xref);
            // now the object may have moved; retry
            _parsing.Remove(number);
            return GetObject(number, generation);
        }

        Diagnostics.Warn($"Object {number} not found in file");
        return PdfNull.Instance;
    }

    private PdfObject? ParseAt(long offset, int expectedNumber)
    {
        // Offsets outside the file count as not found, which lets the caller try the next
        // fallback.
        if (offset < 0 || offset >= _data.Length)
            return null;

        var parser = new ObjectParser(_data, (int)offset, this, Diagnostics) { Crypt = _security };

        var header = parser.ReadIndirectHeader();
        // When the header is missing or names another object, the code searches from 40 bytes
        // before to 200 bytes after the offset for "N ". For N = 12 at offset 1000 that is bytes
        // 960 to 1200, and "112 " is skipped because the byte before the match is a regular
        // character.
        if (header is null || header.Value.Number != expectedNumber)
        {
            // offset is wrong; scan a little around for the real header
            int winStart = (int)Math.Max(0, offset - 40);
            int winEnd = (int)Math.Min(_data.Length, offset + 200);
            byte[] needle = Encoding.ASCII.GetBytes($"{expectedNumber} ");
            int search = winStart;
            while (true)
            {
                // The span ends at winEnd, so only matches found before that point are considered.
                int idx = Lexer.IndexOf(_data.AsSpan(0, winEnd), needle, search);
                if (idx < 0)
                    return null;
                if (idx == 0 || !Lexer.IsRegular(_data[idx - 1]))
                {
                    parser.Position = idx;
                    header = parser.ReadIndirectHeader();
                    if (header is not null && header.Value.Number == expectedNumber)
                        break;
                }
                // Resumes one byte past a false match.
                search = idx + 1;
            }
        }

        return parser.ParseIndirectBody(header.Value);
    }

    private ObjectStreamIndex? GetObjectStreamIndex(int streamNumber)
    {
        if (_objectStreams.TryGetValue(streamNumber, out var existing))
            return existing;

        // A null placeholder makes a re-entrant request for this stream, made while it is being
        // decoded, return null instead of recursing.
        _objectStreams[streamNumber] = null; // guard against recursion

        ObjectStreamIndex? index = null;
        if (GetObject(streamNumber) is PdfStream stm)
        {
            try
            {
                var data = stm.GetDecodedData(Diagnostics);
                int count = stm.Dictionary.GetInt(PdfName.N, 0);
                int first = stm.Dictionary.GetInt(PdfName.First, 0);
                // Lexing stops at /First, the start of the object data, or covers the whole buffer
                // when /First is missing.
                var lex = new Lexer(data, 0, Math.Min(first > 0 ? first : data.Length, data.Length));
                var nums = new List<int>();
                var offs = new List<int>();
                // Reads /N pairs of object number and relative offset, or reads until a
                // non-integer token when /N is 0 or missing, e.g. "5 0 7 14" gives numbers [5, 7]
                // and offsets [0, 14].
                for (int i = 0; i < count || count == 0; i++)
                {
                    var t1 = lex.Next();
                    var t2 = lex.Next();
                    if (!t1.IsIntegerNumber || !t2.IsIntegerNumber)
                        break;
                    nums.Add(t1.IntValue);
                    offs.Add(t2.IntValue);
                }
                // Without /First, object data is assumed to begin where header lexing stopped.
                if (first <= 0)
                    first = lex.Position;
                index = new ObjectStreamIndex { Numbers = [.. nums], Offsets = [.. offs], Data = data, First = first };
            }
            catch (Exception ex)
            {
                Diagnostics.Warn($"Object stream {streamNumber} is unreadable: {ex.Message}");
            }
        }
        else
        {
            Diagnostics.Warn($"Object stream {streamNumber} is missing");
        }

        // Failures are stored as null, so a broken stream is not decoded again.
        _objectStreams[streamNumber] = index;
        return index;
    }

    private PdfObject LoadFromObjectStream(int number, XrefEntry entry)
    {
        var index = GetObjectStreamIndex(entry.StreamNumber);
        if (index is null)
            return PdfNull.Instance;

        int idx = entry.IndexInStream;
        // The stored index is trusted only when it names the same object; otherwise the number is
        // looked up linearly.
        if (idx < 0 || idx >= index.Numbers.Length || index.Numbers[idx] != number)
        {
            idx = Array.IndexOf(index.Numbers, number);
            if (idx < 0)
            {
                Diagnostics.Warn($"Object {number} not present in object stream {entry.StreamNumber}");
                return PdfNull.Instance;
            }
        }

        // Positions are relative to /First, e.g. First 20 and offset 14 start parsing at byte 34.
        int pos = index.First + index.Offsets[idx];
        if (pos < 0 || pos >= index.Data.Length)
            return PdfNull.Instance;

        var parser = new ObjectParser(index.Data, pos, this, Diagnostics);
        var obj = parser.ParseNext();
        // A bare operator token is not a valid object, so it yields PdfNull like a parse failure.
        return obj is PdfOperator ? PdfNull.Instance : obj ?? PdfNull.Instance;
    }

    /// <summary>
    /// Parallel arrays: Numbers[i] is stored at Data[First + Offsets[i]].
    /// </summary>
    private sealed class ObjectStreamIndex
    {
        public required int[] Numbers;
        public required int[] Offsets;
        public required byte[] Data;
        public required int First;
    }

    // ------------------------------------------------------------------
    // Pages
    // ------------------------------------------------------------------

    private static readonly PdfName[] Inheritable =
        [PdfName.Resources, PdfName.MediaBox, PdfName.CropBox, PdfName.Rotate];

    /// <summary>All pages in document order.</summary>
    public IReadOnlyList<PdfPage> Pages
    {
        get
        {
            // Built once and reused until InvalidatePages runs or Reconstruct clears the list.
            lock (_sync) return _pages ??= BuildPages();
        }
    }

    public int PageCount => Pages.Count;

    private List<PdfPage> BuildPages()
    {
        var list = TraversePageTree();
        // An empty tree in a loaded file triggers one rebuild and a fresh traversal.
        if (list.Count == 0 && !_reconstructed && !_isNew)
        {
            Diagnostics.Warn("Page tree yielded no pages; rebuilding xref");
            Reconstruct(_xref);
            _catalog = null;
            list = TraversePageTree();
        }

        if (list.Count == 0 && !_isNew)
        {
            Diagnostics.Warn("Page tree is broken; collecting page objects by scanning");
            int n = 0;
            // As a last resort every /Type /Page object becomes a page in ascending object-number
            // order, referenced with generation 0.
            foreach (int num in ObjectNumbers)
            {
                if (GetObject(num) is PdfDictionary d &&
                    d.GetName(PdfName.Type)?.Equals(PdfName.Page) == true)
                {
                    list.Add(new PdfPage(this, n++, d, new PdfReference(num, 0), CollectInheritedFromParents(d)));
                }
            }
        }

        return list;
    }

    private PdfDictionary CollectInheritedFromParents(PdfDictionary page)
    {
        var inherited = new PdfDictionary(this);
        var node = page.GetDictionary(PdfName.Parent);
        int guard = 0;
        // Walks up /Parent at most 64 levels, and the nearest ancestor's value wins because keys
        // are only set when absent.
        while (node is not null && guard++ < 64)
        {
            foreach (var key in Inheritable)
            {
                if (!inherited.ContainsKey(key))
                {
                    var v = node.GetRaw(key);
                    if (v is not null) inherited.Set(key, v);
                }
            }
            node = node.GetDictionary(PdfName.Parent);
        }
        return inherited;
    }

    /// <summary>
    /// Iterative depth-first walk that carries inherited attributes down the tree in place of
    /// recursion, which deep trees could exhaust.
    /// </summary>
    private List<PdfPage> TraversePageTree()
    {
        var result = new List<PdfPage>();
        var rootObj = Catalog.GetRaw(PdfName.Pages);
        if (Resolve(rootObj) is not PdfDictionary rootNode)
            return result;

        // Visited by instance identity, so a node reached twice, as in a cycle, is skipped.
        var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        var stack = new Stack<(PdfDictionary node, PdfReference? reference, PdfDictionary inherited)>();
        stack.Push((rootNode, rootObj as PdfReference, new PdfDictionary(this)));

        while (stack.Count > 0)
        {
            var (node, reference, inherited) = stack.Pop();
            if (!visited.Add(node))
            {
                Diagnostics.Warn("Page tree contains a cycle; skipping repeated node");
                continue;
            }

            // Stops collecting after 100,000 pages.
            if (result.Count > 100_000)
                break;

            var type = node.GetName(PdfName.Type);
            var kids = node.GetArray(PdfName.Kids);

            // A node is internal when typed /Pages, or when it has /Kids and is not typed /Page; a
            // /Page with /Kids is treated as a leaf.
            bool isInternal = type?.Equals(PdfName.Pages) == true ||
                              (kids is not null && type?.Equals(PdfName.Page) != true);

            if (isInternal)
            {
                // push node inherited attributes
                var childInherited = inherited.Clone();
                foreach (var key in Inheritable)
                {
                    var raw = node.GetRaw(key);
                    if (raw is not null) childInherited.Set(key, raw);
                }

                if (kids is not null)
                {
                    // Children are pushed in reverse so they pop left to right, keeping document
                    // order.
                    for (int i = kids.Count - 1; i >= 0; i--)
                    {
                        var kidRaw = kids[i];
                        if (Resolve(kidRaw) is not PdfDictionary kid)
                        {
                            Diagnostics.Warn($"Kids[{i}] is not a dictionary; skipped");
                            continue;
                        }
                        stack.Push((kid, kidRaw as PdfReference, childInherited));
                    }
                }
            }
            else if (type?.Equals(PdfName.Page) == true || node.ContainsKey(PdfName.Contents) || node.ContainsKey(PdfName.MediaBox))
            {
                result.Add(new PdfPage(this, result.Count, node, reference, inherited));
            }
            else
            {
                Diagnostics.Warn("Page tree node is neither /Pages nor /Page; skipped");
            }
        }

        return result;
    }

    /// <summary>Re-enumerate pages after structural changes.</summary>
    public void InvalidatePages()
    {
        lock (_sync) _pages = null;
    }

    // ------------------------------------------------------------------
    // Dirty tracking & object allocation (used by the writer)
    // ------------------------------------------------------------------

    public bool IsModified
    {
        get { lock (_sync) return _dirty.Count > 0; }
    }

    public IReadOnlyCollection<int> DirtyObjectNumbers
    {
        // Returns a snapshot so callers can enumerate it outside the lock.
        get { lock (_sync) return _dirty.ToArray(); }
    }

    public StandardSecurityHandler? SecurityHandler => _security;

    internal void SetSecurity(StandardSecurityHandler handler)
    {
        lock (_sync) _security = handler;
    }

    /// <summary>Force a full rewrite on the next save (also set by structural surgery like repagination).</summary>
    public bool RequiresFullRewrite { get; internal set; }

    /// <summary>Register a new object for writing under a fresh number.</summary>
    public PdfReference AddObject(PdfObject obj)
    {
        lock (_sync)
        {
            // The first allocation starts at max(1, xref Size), so number 0 is never handed out.
            if (_nextNumber < 0)
                _nextNumber = Math.Max(1, _xref.Size);
            int num = _nextNumber++;
            _cache[num] = obj;
            _numbers[obj] = num;
            // Offset -1 marks an entry that has no position in the file yet.
            _xref.Entries[num] = XrefEntry.Direct(-1, 0);
            _dirty.Add(num);
            // The resolver is set so references nested in the new object resolve against this
            // document.
            if (obj is PdfDictionary nd) nd.Resolver = this;
            else if (obj is PdfStream ns) ns.Dictionary.Resolver = this;
            else if (obj is PdfArray na) na.Resolver = this;
            return new PdfReference(num, 0);
        }
    }

    /// <summary>Mark an existing indirect object as changed so the writer rewrites it.</summary>
    public bool MarkDirty(PdfObject obj)
    {
        lock (_sync)
        {
            // Returns false for objects never loaded or added under a number, such as direct
            // objects nested inside others.
            if (!_numbers.TryGetValue(obj, out int num))
                return false;
            _dirty.Add(num);
            return true;
        }
    }

    public void MarkDirty(int objectNumber)
    {
        // The number is not checked against the xref table.
        lock (_sync) _dirty.Add(objectNumber);
    }

    /// <summary>Replace an existing object. Used by structural routines when an object content wholesale changes.</summary>
    public void SetObject(int number, PdfObject obj)
    {
        lock (_sync)
        {
            // Unmaps the old instance so GetObjectNumber no longer returns this number for it.
            if (_cache.TryGetValue(number, out var old))
                _numbers.Remove(old);
            _cache[number] = obj;
            _numbers[obj] = number;
            if (!_xref.Entries.ContainsKey(number))
                _xref.Entries[number] = XrefEntry.Direct(-1, 0);
            _dirty.Add(number);
        }
    }

    /// <summary>Object number of a previously resolved object, or -1.</summary>
    public int GetObjectNumber(PdfObject obj)
    {
        lock (_sync)
            return _numbers.TryGetValue(obj, out int n) ? n : -1;
    }

    /// <summary>Indirect reference that points at the given object, adding it if required.</summary>
    public PdfReference EnsureIndirect(PdfObject obj)
    {
        int n = GetObjectNumber(obj);
        // A previously loaded or added object reuses its number with generation 0; anything else
        // is added under a new one.
        return n < 0 ? AddObject(obj) : new PdfReference(n, 0);
    }

    internal void ClearDirty()
    {
        lock (_sync) _dirty.Clear();
    }

    // ------------------------------------------------------------------
    // Catalog / document-level helpers
    // ------------------------------------------------------------------

    public void MarkCatalogDirty()
    {
        // A catalog with no number, such as one synthesised by LoadCatalog, is added as a new
        // object and /Root is repointed to it.
        if (!MarkDirty(Catalog))
        {
            var r = AddObject(Catalog);
            _xref.Trailer.Set(PdfName.Root, r);
        }
    }

    /// <summary>
    /// Reading PageCount builds the page list if it has not been built yet.
    /// </summary>
    public override string ToString()
        => $"PDF {Version}, {PageCount} pages, {_xref.Entries.Count} objects" +
           (IsEncrypted ? ", encrypted" : "") +
           (_reconstructed ? ", reconstructed" : "");
}
