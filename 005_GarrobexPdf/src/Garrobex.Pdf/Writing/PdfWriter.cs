/*
 * Serializes a PdfDocument to a file, a stream or a byte array, in one of two modes chosen in
 * Save. Incremental mode copies the original bytes unchanged, then appends the dirty objects and a
 * new cross-reference section whose /Prev points back to the old one. Full mode walks every object
 * reachable from the trailer, renumbers them from 1, can pack non-stream objects into object
 * streams, and writes a fresh header, body, xref and trailer. Both modes track byte positions by
 * adding up the lengths the write helpers return, so every byte written must be counted or the
 * xref offsets come out wrong. Serialize is the object writer both modes share; it applies
 * encryption and reference remapping.
 */
using System.Security.Cryptography;
using System.Text;
using Garrobex.Pdf.Document;
using Garrobex.Pdf.Filters;
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Parsing;
using Garrobex.Pdf.Security;

namespace Garrobex.Pdf.Writing;

/// <summary>Serializes a <see cref="PdfDocument"/> either incrementally (appended update section)
/// or as a full rewrite.</summary>
public static class PdfWriter
{
    /// <summary>
    /// Writes to a dot-prefixed temp file in the target's own directory and only then swaps it in,
    /// so a serialization error leaves any existing file at path as it was. For "a.pdf" the temp
    /// name is ".a.pdf.&lt;32 hex digits&gt;.tmp".
    /// </summary>
    public static void Save(PdfDocument doc, string path, PdfSaveOptions? options = null)
    {
        options ??= new PdfSaveOptions();
        // GetDirectoryName returns null for a root path, hence the "." fallback; temp and target
        // stay in one directory so the final Replace or Move stays local.
        string temp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".",
            "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (FileStream fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                Save(doc, fs, options);
            }

            if (File.Exists(path))
            {
                // A null backup name means no backup copy is kept, and ignoreMetadataErrors stops
                // attribute merge failures from aborting the swap.
                File.Replace(temp, path, null, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(temp, path);
            }

            // The document's dirty state is reset only after a successful write and swap, so a
            // failed save leaves it dirty and a retry still writes everything.
            doc.ClearDirty();
            doc.RequiresFullRewrite = false;
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    public static void Save(PdfDocument doc, Stream output, PdfSaveOptions? options = null)
    {
        options ??= new PdfSaveOptions();
        // Incremental output needs an original file to append to: not new, non-empty, with an xref
        // that was not reconstructed, at least one section offset for /Prev, and no pending
        // full-rewrite flag. If any check fails, a full rewrite is done even when Incremental was
        // requested.
        if (options.Incremental && !doc.IsNew && doc.FileLength > 0 && !doc.WasReconstructed
            && doc.Xref.SectionOffsets.Count > 0 && !doc.RequiresFullRewrite)
        {
            SaveIncremental(doc, output);
        }
        else
        {
            SaveFull(doc, output, options);
        }
    }

    public static byte[] ToBytes(PdfDocument doc, PdfSaveOptions? options = null)
    {
        // The MemoryStream is passed to the stream overload, so the incremental-or-full choice
        // applies here as well.
        MemoryStream ms = new MemoryStream();
        Save(doc, ms, options);
        return ms.ToArray();
    }

    // ------------------------------------------------------------ incremental

    /// <summary>Appends dirty/new objects plus a new cross-reference section that chains back via
    /// <c>/Prev</c> to the original one.</summary>
    private static void SaveIncremental(PdfDocument doc, Stream output)
    {
        // The original bytes are copied verbatim first, so an unmodified document comes out
        // byte-identical.
        ReadOnlyMemory<byte> original = doc.FileBytes;
        output.Write(original.Span);
        if (!doc.IsModified)
        {
            return;
        }

        long offset = original.Length;
        // Makes the first appended object start on its own line; offset is bumped so the extra
        // byte is counted in later xref offsets.
        if (original.Length > 0 && original.Span[original.Length - 1] != (byte)'\n' && original.Span[original.Length - 1] != (byte)'\r')
        {
            output.WriteByte((byte)'\n');
            offset++;
        }

        StandardSecurityHandler? security = doc.SecurityHandler;
        SortedDictionary<int, long> offsets = new SortedDictionary<int, long>();
        Dictionary<int, int> generations = new Dictionary<int, int>();
        // Sorted ascending so objects are appended in number order; the SortedDictionary then
        // keeps the xref entries in that order as well.
        List<int> numbers = doc.DirtyObjectNumbers.OrderBy(n => n).ToList();
        foreach (int number in numbers)
        {
            PdfObject obj = doc.GetObject(number);
            // An object that is in use keeps its existing generation; new objects, and ones whose
            // entry is free or compressed, are written with generation 0.
            int generation = doc.Xref.TryGet(number, out XrefEntry entry) && entry.Type == XrefEntryType.Normal ? entry.Generation : 0;
            generations[number] = generation;
            offsets[number] = offset;
            // The identity mapper keeps object numbers as they are, since an update section must
            // refer to the existing numbering; encryption uses each object's own number and
            // generation.
            offset += WriteIndirect(output, number, generation, obj, security, r => r);
        }

        // The appended section uses the same kind of cross-reference, table or stream, as the
        // section at SectionOffsets[0].
        bool wasXrefStream = OriginalUsesXrefStream(doc);
        long prev = doc.Xref.SectionOffsets[0];
        // Size must cover the new objects. Example: old Size 20 with dirty objects 5 and 23 gives
        // max(20, 24) = 24.
        int size = Math.Max(doc.Xref.Size, numbers.Count > 0 ? numbers.Max() + 1 : 0);
        PdfDictionary trailer = BuildTrailer(doc, size);
        trailer.Set(PdfName.Prev, new PdfNumber(prev));
        long newXrefOffset = offset;

        if (wasXrefStream)
        {
            // The xref stream is an object itself and takes the first unused number, so /Size
            // grows by one. With size 24 it becomes object 24 and /Size is 25.
            int xrefObjectNumber = size;
            trailer.Set(PdfName.Size, size + 1);
            List<(int Number, long Offset, int Generation, int? ObjStm, int ObjStmIndex)> entries = offsets
                .Select(kv => (kv.Key, kv.Value, generations[kv.Key], (int?)null, 0)).ToList();
            // The xref stream is written right after the objects, so its own entry's offset is
            // newXrefOffset.
            entries.Add((xrefObjectNumber, newXrefOffset, 0, null, 0));
            offset += WriteXrefStream(output, xrefObjectNumber, entries, trailer, size + 1);
        }
        else
        {
            // No object-0 free-list head here; an update section lists only the objects it
            // changes.
            offset += WriteXrefTable(output, offsets.Select(kv => (kv.Key, kv.Value, generations[kv.Key])).ToList(), trailer, false);
        }

        WriteAscii(output, $"startxref\n{newXrefOffset}\n%%EOF\n");
    }

    private static bool OriginalUsesXrefStream(PdfDocument doc)
    {
        // Looks at the token at the first section offset: the keyword "xref" means a classic
        // table, anything else is taken as a stream. An out-of-range offset counts as a table.
        long start = doc.Xref.SectionOffsets[0];
        ReadOnlySpan<byte> span = doc.FileBytes.Span;
        if (start < 0 || start >= span.Length)
        {
            return false;
        }

        // The lexer takes a byte array, so the whole file is copied here.
        Lexer lexer = new Lexer(doc.FileBytes.ToArray(), (int)start);
        lexer.SkipWhitespace();
        return !lexer.Peek().IsKeyword("xref");
    }

    /// <summary>
    /// Builds an update trailer that carries only /Root, /Info and /Encrypt over, taken raw with
    /// references left as they are; every other original key is dropped.
    /// </summary>
    private static PdfDictionary BuildTrailer(PdfDocument doc, int size)
    {
        PdfDictionary trailer = new PdfDictionary();
        trailer.Set(PdfName.Size, size);
        foreach (PdfName key in new[] { PdfName.Root, PdfName.Info, PdfName.Encrypt })
        {
            PdfObject? value = doc.Trailer.GetRaw(key);
            if (value is not null)
            {
                trailer.Set(key, value);
            }
        }

        // The first ID element is kept when the old trailer has a string there; otherwise 16
        // random bytes take its place. The second element is always newly random, marking a new
        // revision.
        PdfString idFirst = doc.Trailer.GetArray(PdfName.ID)?.Get(0) is PdfString existing ? existing : new PdfString(RandomNumberGenerator.GetBytes(16), isHex: true);
        PdfArray id = new PdfArray();
        // The first element is rewritten in hex form whatever form it had before.
        id.Add(new PdfString(idFirst.Bytes, isHex: true));
        id.Add(new PdfString(RandomNumberGenerator.GetBytes(16), isHex: true));
        trailer.Set(PdfName.ID, id);
        return trailer;
    }

    // --------------------------------------------------------------- full save

    /// <summary>Full rewrite: renumbers everything sequentially, optionally packs plain objects into object streams
    /// (when <c>UseObjectStreams</c> is set) and flate-compresses eligible streams.</summary>
    private static void SaveFull(PdfDocument doc, Stream output, PdfSaveOptions options)
    {
        Dictionary<int, int> map = new Dictionary<int, int>();   // old id → new id
        List<(int Number, PdfObject Object)> order = new List<(int, PdfObject)>();
        Queue<int> queue = new Queue<int>();

        // Assigns new numbers in the order objects are found. An unmapped reference whose target
        // is not PdfNull gets map.Count + 1, is added to order and queued so the loop below scans
        // its contents. Direct dictionaries, arrays and stream dictionaries are walked at once;
        // stream data is not scanned. References left unmapped later come out as null through
        // MapRef.
        void Collect(PdfObject o)
        {
            if (o is PdfReference r)
            {
                if (map.ContainsKey(r.Number))
                {
                    return;
                }

                PdfObject target = doc.GetObject(r.Number);
                if (target is PdfNull)
                {
                    return;
                }

                // Example: if /Root is object 7 and /Info object 3, they become 1 and 2 in that
                // order.
                map[r.Number] = map.Count + 1;
                order.Add((map[r.Number], target));
                queue.Enqueue(r.Number);
            }
            else if (o is PdfDictionary dict)
            {
                foreach ((_, PdfObject v) in dict)
                {
                    Collect(v);
                }
            }
            else if (o is PdfArray arr)
            {
                foreach (PdfObject v in arr)
                {
                    Collect(v);
                }
            }
            else if (o is PdfStream stm)
            {
                foreach ((_, PdfObject v) in stm.Dictionary)
                {
                    Collect(v);
                }
            }
        }

        PdfDictionary trailer = doc.Trailer;
        foreach (PdfName key in new[] { PdfName.Root, PdfName.Info, PdfName.Encrypt })
        {
            // A missing key gives null, which matches no branch in Collect, so nothing is added.
            Collect(trailer.GetRaw(key));
        }

        // Keeping unused objects maps every number after the trailer roots, so those roots still
        // get the lowest numbers; Collect uses only the Number of this reference.
        if (!options.RemoveUnusedObjects)
        {
            foreach (int number in doc.ObjectNumbers)
            {
                Collect(new PdfReference(number, 0));
            }
        }

        // Breadth-first drain: each dequeued object is scanned and may queue more, until all
        // reachable objects are numbered.
        while (queue.Count > 0)
        {
            Collect(doc.GetObject(queue.Dequeue()));
        }

        PdfReference? encryptRef = trailer.GetRaw(PdfName.Encrypt) as PdfReference;
        // New number of the encryption dictionary, or -1 when there is none or it was not mapped.
        int encryptNumber = encryptRef is not null && map.TryGetValue(encryptRef.Number, out int encMapped) ? encMapped : -1;

        // Object streams are turned off for an encrypted document, so packed objects never need
        // encryption.
        bool useObjStm = options.UseObjectStreams && doc.SecurityHandler == null;
        string version = doc.Version;
        // Object streams need version 1.5. The ordinal compare works for versions like "1.4"
        // against "1.5".
        if (useObjStm && string.CompareOrdinal(version, "1.5") < 0)
        {
            version = "1.5";
        }

        long offset = 0;
        offset += WriteAscii(output, "%PDF-" + version + "\n");
        // A binary comment line makes the file explicitly binary.
        output.Write(new byte[] { (byte)'%', 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n' });
        // These 6 bytes bypass WriteAscii, so they are added to the offset by hand.
        offset += 6;

        Dictionary<int, long> plainOffsets = new Dictionary<int, long>();
        Dictionary<int, (int Stream, int Index)> packed = new Dictionary<int, (int, int)>();
        List<(int Number, PdfObject Object)> objectStreamOrder = new List<(int, PdfObject)>();

        // order runs by ascending new number, because numbers were handed out as entries were
        // added.
        foreach ((int newNumber, PdfObject source) in order)
        {
            // The encryption dictionary must not be encrypted; make sure it is left as a plain indirect object.
            if (useObjStm && source is not PdfStream && newNumber != encryptNumber)
            {
                objectStreamOrder.Add((newNumber, source));
                continue;
            }

            plainOffsets[newNumber] = offset;
            PdfObject emit = source;
            if (source is PdfStream stm && options.CompressStreams)
            {
                emit = CompressIfPlain(stm);
            }

            // The encryption dictionary gets a null handler so its contents stay readable; every
            // other object is encrypted under its new number and generation 0.
            offset += WriteIndirect(output, newNumber, 0, emit, newNumber == encryptNumber ? null : doc.SecurityHandler, r => MapRef(r, map));
        }

        // Pack the remaining objects into object streams of up to 200 objects each.
        int nextNumber = order.Count + 1;
        // Object stream numbers continue after the renumbered objects. Example: 500 objects, 450
        // of them packable, gives groups of 200, 200 and 50 in objects 501, 502 and 503.
        for (int start = 0; start < objectStreamOrder.Count; start += 200)
        {
            List<(int Number, PdfObject Object)> group = objectStreamOrder.Skip(start).Take(200).ToList();
            int streamNumber = nextNumber++;

            StringBuilder header = new StringBuilder();
            MemoryStream body = new MemoryStream();
            for (int i = 0; i < group.Count; i++)
            {
                // Each header pair is "number offset", the offset counted from the start of the
                // body; /First below is the header length, which readers add to reach the body.
                header.Append(group[i].Number).Append(' ').Append(body.Length).Append(' ');
                PdfWriterContext bodyCtx = new PdfWriterContext(false);
                // Packed objects are written without a handler, which matches useObjStm being
                // false whenever a handler exists.
                Serialize(group[i].Object, bodyCtx, null, 0, 0, r => MapRef(r, map));
                byte[] bytes = bodyCtx.ToArray();
                body.Write(bytes, 0, bytes.Length);
                body.WriteByte((byte)'\n');
                packed[group[i].Number] = (streamNumber, i);
            }

            byte[] headerBytes = Encoding.ASCII.GetBytes(header.ToString());
            byte[] plain = new byte[headerBytes.Length + body.Length];
            headerBytes.CopyTo(plain, 0);
            body.ToArray().CopyTo(plain, headerBytes.Length);

            PdfDictionary objStmDict = new PdfDictionary();
            objStmDict.Set(PdfName.Type, PdfName.ObjStm);
            objStmDict.Set(PdfName.N, group.Count);
            objStmDict.Set(PdfName.First, headerBytes.Length);
            PdfStream objStm = new PdfStream(objStmDict, plain);
            // SetFlate replaces the plain bytes with compressed data and adds /Filter, so every
            // object stream is Flate-encoded.
            SetFlate(objStm, plain);

            plainOffsets[streamNumber] = offset;
            offset += WriteIndirect(output, streamNumber, 0, objStm, null, r => MapRef(r, map));
        }

        // Rebuild the trailer
        PdfDictionary newTrailer = new PdfDictionary();
        foreach (PdfName key in new[] { PdfName.Root, PdfName.Info, PdfName.Encrypt })
        {
            // Only /Root, /Info and /Encrypt values that are references to mapped objects are
            // kept; direct values or dangling references are dropped from the new trailer.
            if (trailer.GetRaw(key) is PdfReference r && map.ContainsKey(r.Number))
            {
                newTrailer.Set(key, MapRef(r, map));
            }
        }

        // Same ID rule as BuildTrailer: keep the old first element when it is a string, and always
        // make a new second one.
        PdfString idFirst = trailer.GetArray(PdfName.ID)?.Get(0) is PdfString existing ? existing : new PdfString(RandomNumberGenerator.GetBytes(16), isHex: true);
        PdfArray id = new PdfArray();
        id.Add(new PdfString(idFirst.Bytes, isHex: true));
        id.Add(new PdfString(RandomNumberGenerator.GetBytes(16), isHex: true));
        newTrailer.Set(PdfName.ID, id);

        long xrefOffset = offset;
        if (useObjStm)
        {
            // The xref stream takes the next number and Size counts it. Example: objects 1–503
            // give xref 504 and /Size 505.
            int xrefNumber = nextNumber++;
            int size = nextNumber;
            newTrailer.Set(PdfName.Size, size);
            List<(int Number, long Offset, int Generation, int? ObjStm, int ObjStmIndex)> entries = new List<(int, long, int, int?, int)>();
            foreach (KeyValuePair<int, long> kv in plainOffsets)
            {
                entries.Add((kv.Key, kv.Value, 0, null, 0));
            }

            foreach (KeyValuePair<int, (int Stream, int Index)> kv in packed)
            {
                // A packed entry records its object stream number and index in place of a byte
                // offset.
                entries.Add((kv.Key, 0, 0, kv.Value.Stream, kv.Value.Index));
            }

            entries.Add((xrefNumber, xrefOffset, 0, null, 0));
            WriteXrefStream(output, xrefNumber, entries, newTrailer, size);
        }
        else
        {
            // Without object streams nextNumber is order.Count + 1, one past the highest number.
            // includeFreeHead adds the object-0 entry a complete table needs.
            newTrailer.Set(PdfName.Size, nextNumber);
            WriteXrefTable(output, plainOffsets.Select(kv => (kv.Key, kv.Value, 0)).ToList(), newTrailer, true);
        }

        WriteAscii(output, $"startxref\n{xrefOffset}\n%%EOF\n");
    }

    private static PdfReference MapRef(PdfReference r, Dictionary<int, int> map)
    {
        // An unmapped number becomes 0, which Serialize writes as null. Every new reference uses
        // generation 0, since a full rewrite numbers all objects at generation 0.
        return map.TryGetValue(r.Number, out int mapped) ? new PdfReference(mapped, 0) : new PdfReference(0, 0);
    }

    private static PdfStream CompressIfPlain(PdfStream s)
    {
        // Leaves already-filtered streams and those under 64 raw bytes as they are.
        if (s.Dictionary.ContainsKey(PdfName.Filter) || s.RawLength < 64)
        {
            return s;
        }

        // XRef and Metadata streams are never recompressed here.
        if (s.Dictionary.GetNameValue(PdfName.Type) is "XRef" or "Metadata")
        {
            return s;
        }

        byte[] raw = s.RawData.ToArray();
        byte[] flated = FlateFilter.Encode(raw, System.IO.Compression.CompressionLevel.Optimal);
        // The original is kept when deflate does not shrink the data.
        if (flated.Length >= raw.Length)
        {
            return s;
        }

        // Works on a cloned dictionary and a new stream, so the document's stream object is not
        // changed.
        PdfDictionary dict = s.Dictionary.Clone();
        dict.Set(PdfName.Filter, FilterPipeline.FlateDecode);
        dict.Set(PdfName.Length, flated.Length);
        return new PdfStream(dict, flated);
    }

    private static void SetFlate(PdfStream stm, byte[] plain)
    {
        // Changes the stream in place: any /Filter is replaced with Flate and alreadyEncoded
        // stores the bytes as given.
        byte[] flated = FlateFilter.Encode(plain, System.IO.Compression.CompressionLevel.Optimal);
        stm.Dictionary.Set(PdfName.Filter, FilterPipeline.FlateDecode);
        stm.SetData(flated, alreadyEncoded: true);
    }

    // ------------------------------------------------------------------ writing

    private static long WriteXrefTable(Stream output, List<(int Number, long Offset, int Generation)> entries,
        PdfDictionary trailer, bool includeFreeHead)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("xref\n");
        // Entries are sorted, then runs of consecutive numbers become subsections. Example:
        // numbers 0, 1, 2, 5 give "0 3" with three lines and "5 1" with one.
        List<(int Number, long Offset, int Generation)> list = entries.OrderBy(e => e.Number).ToList();
        if (includeFreeHead)
        {
            // An offset of -1 marks this as the free entry for object 0.
            list.Insert(0, (0, -1, 65535));
        }

        for (int i = 0; i < list.Count;)
        {
            // subsection boundaries
            int start = list[i].Number;
            int end = i;
            while (end + 1 < list.Count && list[end + 1].Number == list[end].Number + 1)
            {
                end++;
            }

            sb.Append(start).Append(' ').Append(end - i + 1).Append('\n');
            for (int j = i; j <= end; j++)
            {
                (int _, long offset, int generation) = list[j];
                if (offset < 0)
                {
                    sb.Append("0000000000 65535 f\r\n");
                }
                else
                {
                    // Each line is a fixed 20 bytes: a 10-digit offset, a 5-digit generation, "n"
                    // and CRLF.
                    sb.Append(offset.ToString("D10")).Append(' ').Append(generation.ToString("D5")).Append(" n\r\n");
                }
            }

            i = end + 1;
        }

        sb.Append("trailer\n");
        PdfWriterContext ctx = new PdfWriterContext();
        // The trailer is written with its own Write, so its references get no remapping or
        // encryption; callers pass references already in final form.
        trailer.Write(ctx);
        sb.Append(ctx).Append('\n');
        return WriteAscii(output, sb.ToString());
    }

    private static long WriteXrefStream(Stream output, int number, List<(int Number, long Offset, int Generation, int? ObjStm, int ObjStmIndex)> entries,
        PdfDictionary trailer, int size)
    {
        List<(int Number, long Offset, int Generation, int? ObjStm, int ObjStmIndex)> list = entries.OrderBy(e => e.Number).ToList();
        MemoryStream data = new MemoryStream();
        PdfArray index = new PdfArray();
        // Subsections are grouped as in WriteXrefTable, each adding a "start count" pair to
        // /Index.
        for (int i = 0; i < list.Count;)
        {
            int start = list[i].Number;
            int end = i;
            while (end + 1 < list.Count && list[end + 1].Number == list[end].Number + 1)
            {
                end++;
            }

            index.Add(start);
            index.Add(end - i + 1);
            for (int j = i; j <= end; j++)
            {
                (int _, long offset, int generation, int? objStm, int objIndex) = list[j];
                if (objStm.HasValue)
                {
                    // Every entry is 11 bytes, matching W [1 8 2]. Type 2 holds the object stream
                    // number and index; type 1 holds offset and generation. Example: offset 1234,
                    // gen 0 gives 01 00 00 00 00 00 00 04 D2 00 00.
                    data.WriteByte(2);
                    WriteBE(data, objStm.Value, 8);
                    WriteBE(data, objIndex, 2);
                }
                else
                {
                    data.WriteByte(1);
                    WriteBE(data, offset, 8);
                    WriteBE(data, generation, 2);
                }
            }

            i = end + 1;
        }

        // The trailer is cloned so the caller's dictionary is not changed, and /Size is set from
        // the parameter.
        PdfDictionary dict = trailer.Clone();
        dict.Set(PdfName.Type, PdfName.XRef);
        dict.Set(PdfName.W, new PdfArray(new double[] { 1, 8, 2 }));
        dict.Set(PdfName.Index, index);
        dict.Set(PdfName.Size, size);
        PdfStream stm = new PdfStream(dict, data.ToArray());
        // SetFlate swaps in the compressed data in place of the raw bytes passed to the
        // constructor.
        SetFlate(stm, data.ToArray());
        // Written with no handler and unmapped references; the stream dictionary doubles as the
        // trailer.
        return WriteIndirect(output, number, 0, stm, null, r => r);
    }

    private static void WriteBE(Stream s, long value, int width)
    {
        // Writes the most significant byte first and keeps only the low width bytes. Example: 258
        // with width 2 gives 01 02.
        for (int i = width - 1; i >= 0; i--)
        {
            s.WriteByte((byte)(value >> (8 * i)));
        }
    }

    /// <summary>
    /// Returns the byte count of the whole "N G obj ... endobj" block, which callers add to their
    /// running offset.
    /// </summary>
    private static long WriteIndirect(Stream output, int number, int generation, PdfObject obj,
        StandardSecurityHandler? security, Func<PdfReference, PdfReference> mapRef)
    {
        PdfWriterContext ctx = new PdfWriterContext();
        ctx.Write($"{number} {generation} obj\n");
        Serialize(obj, ctx, security, number, generation, mapRef);
        ctx.Write("\nendobj\n");
        byte[] bytes = ctx.ToArray();
        output.Write(bytes, 0, bytes.Length);
        return bytes.Length;
    }

    /// <summary>Writes one object. <paramref name="security"/> encrypts strings and stream data using
    /// (<paramref name="num"/>, <paramref name="gen"/>); references are rewritten through <paramref name="mapRef"/>.</summary>
    internal static void Serialize(PdfObject obj, PdfWriterContext ctx, StandardSecurityHandler? security,
        int num, int gen, Func<PdfReference, PdfReference> mapRef)
    {
        switch (obj)
        {
            case PdfReference r:
                // A reference mapped to number 0 is written as null, so no dangling reference
                // reaches the output.
                PdfReference mapped = mapRef(r);
                if (mapped.Number == 0)
                {
                    ctx.Write("null");
                }
                else
                {
                    mapped.Write(ctx);
                }

                break;
            case PdfString str when security is not null:
                // Strings are encrypted with the object's own number and generation; with no
                // handler they fall through to the default case.
                byte[] sealedBytes = security.Encrypt(str.Bytes, num, gen, security.StringMethod);
                new PdfString(sealedBytes, str.IsHex).Write(ctx);
                break;
            case PdfArray arr:
                ctx.Write((byte)'[');
                for (int i = 0; i < arr.Count; i++)
                {
                    if (i > 0)
                    {
                        ctx.Write((byte)' ');
                    }

                    Serialize(arr[i], ctx, security, num, gen, mapRef);
                }

                ctx.Write((byte)']');
                break;
            case PdfDictionary dict:
                WriteDictionary(dict, ctx, security, num, gen, mapRef);
                break;
            case PdfStream stm:
                byte[] data = stm.RawData.ToArray();
                // A stream without /Type passes the check, and the null-safe compare against XRef
                // keeps xref streams unencrypted.
                if (security is not null && stm.Dictionary.GetName(PdfName.Type)?.Equals(PdfName.XRef) != true)
                {
                    data = security.Encrypt(data, num, gen, security.StreamMethod);
                }

                PdfDictionary streamDict = stm.Dictionary.Clone();
                // /Length is reset on a clone to the bytes actually written, since encryption can
                // change the size.
                streamDict.Set(PdfName.Length, data.Length);
                WriteDictionary(streamDict, ctx, security, num, gen, mapRef);
                ctx.Write("\nstream\n");
                ctx.Write(data);
                ctx.Write("\nendstream");
                break;
            default:
                obj.Write(ctx);
                break;
        }
    }

    private static void WriteDictionary(PdfDictionary d, PdfWriterContext ctx, StandardSecurityHandler? security,
        int num, int gen, Func<PdfReference, PdfReference> mapRef)
    {
        ctx.Write("<<");
        bool first = true;
        foreach (KeyValuePair<PdfName, PdfObject> kv in d)
        {
            if (!first)
            {
                ctx.Write((byte)' ');
            }

            first = false;
            kv.Key.Write(ctx);
            PdfObject value = kv.Value;
            // No space is written after the key when the value begins with its own delimiter;
            // numbers, references and booleans need one. Example: "/Type/Page" but "/Count 3".
            bool needGap = value is not (PdfName or PdfArray or PdfDictionary or PdfString);
            if (needGap)
            {
                ctx.Write((byte)' ');
            }

            Serialize(value, ctx, security, num, gen, mapRef);
        }

        ctx.Write(">>");
    }

    private static long WriteAscii(Stream output, string s)
    {
        // ASCII gives one byte per character, so the returned length is the exact number of bytes
        // added to the output.
        byte[] bytes = Encoding.ASCII.GetBytes(s);
        output.Write(bytes, 0, bytes.Length);
        return bytes.Length;
    }
}
