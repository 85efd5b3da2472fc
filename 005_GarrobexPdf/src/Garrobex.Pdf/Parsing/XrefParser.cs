/*
 * Builds one XrefTable by walking the cross-reference chain back from the offset that follows the
 * last startxref keyword. Parse keeps a queue of section offsets and a visited set. ParseSection
 * sends each offset either to ParseTable, for a classic xref keyword table, or to ParseXrefStream,
 * for an indirect stream object. Both write into the shared table only when an object number is
 * not yet present, so the first section read wins. Each section yields a trailer, which is merged
 * without overwriting and whose XRefStm and Prev offsets feed the queue.
 */
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Parsing;

/// <summary>
/// Reads the cross-reference chain: <c>startxref</c> → conventional
/// <c>xref</c> + <c>trailer</c> tables and/or cross-reference streams, with
/// <c>/Prev</c> chains. The newest section dominates (section order first,
/// <c>/XRefStm</c> before <c>/Prev</c>).
/// </summary>
public sealed class XrefParser
{
    private readonly byte[] _data;
    private readonly IPdfResolver _resolver;
    private readonly PdfDiagnostics _diagnostics;
    /// <summary>
    /// Added to a section offset as a second try when nothing parses at the offset as given; it is
    /// used only when positive.
    /// </summary>
    private readonly int _headerOffset;

    public XrefParser(byte[] data, int headerOffset, IPdfResolver resolver, PdfDiagnostics diagnostics)
    {
        _data = data;
        _headerOffset = headerOffset;
        _resolver = resolver;
        _diagnostics = diagnostics;
    }

    public XrefTable Parse()
    {
        // Throws PdfException when startxref is missing or has no integer after it; there is no
        // recovery at this level.
        long startxref = FindStartXref();
        var table = new XrefTable(_resolver);
        var queue = new Queue<long>();
        // Stops Prev cycles: an offset seen before is skipped silently.
        var visited = new HashSet<long>();
        queue.Enqueue(startxref);

        int sectionCount = 0;
        bool anySection = false;
        while (queue.Count > 0)
        {
            long offset = queue.Dequeue();
            // Out-of-range offsets are dropped without a warning. If the startxref target itself
            // is out of range, the loop ends with no section and the check after the loop throws.
            if (offset < 0 || offset >= _data.Length || !visited.Add(offset)) continue;
            // The cap bounds chains of many distinct offsets, which the visited set alone would
            // not stop.
            if (++sectionCount > 2000)
            {
                _diagnostics.Warn("Too many xref sections, stopping");
                break;
            }

            PdfDictionary? trailer;
            try
            {
                // Example: with startxref 1000 and _headerOffset 20, if nothing parses at 1000
                // then 1020 is tried. Both tries share this try block, so a PdfException in the
                // first one skips the second.
                trailer = ParseSection(offset, table)
                          // Some files give an absolute startxref while the header is at another offset.
                          ?? (offset + _headerOffset < _data.Length && _headerOffset > 0
                              ? ParseSection(offset + _headerOffset, table) : null);
            }
            catch (PdfException ex)
            {
                _diagnostics.Warn($"Xref section at {offset} unreadable: {ex.Message}", offset);
                trailer = null;
            }

            if (trailer == null)
            {
                // Only the first section is fatal: an unreadable startxref target throws, while a
                // later broken Prev or XRefStm target is only warned about and skipped.
                if (!anySection) throw new PdfException($"No xref section at offset {offset}");
                _diagnostics.Warn($"Skipping unreadable xref section at {offset}", offset);
                continue;
            }

            anySection = true;
            // Records the offset as dequeued, even when the section was actually read at the
            // header-shifted offset.
            table.SectionOffsets.Add(offset);
            // Fill in keys from older sections that are not already in the trailer; do not overwrite.
            table.Trailer.Merge(trailer, overwrite: false);

            // Hybrid reference: queue /XRefStm ahead of /Prev so its entries
            // come before those of older sections.
            if (trailer.Get(PdfName.XRefStm) is PdfNumber xs) queue.Enqueue(xs.LongValue);
            // Both offsets are enqueued; one that is already visited or out of range is dropped
            // when it is dequeued.
            if (trailer.Get(PdfName.Prev) is PdfNumber prev) queue.Enqueue(prev.LongValue);
        }

        if (!anySection) throw new PdfException("No usable xref section");
        return table;
    }

    /// <summary>The offset in <c>startxref</c> in the tail (searched from the end).</summary>
    private long FindStartXref()
    {
        // Searching from the end picks the last startxref in the file.
        int idx = Lexer.LastIndexOf(_data.AsSpan(), "startxref"u8);
        if (idx < 0) throw new PdfException("startxref not found");
        var lexer = new Lexer(_data, idx + 9);
        var num = lexer.Next();
        if (!num.IsIntegerNumber) throw new PdfException("startxref has no offset");
        return num.LongValue;
    }

    /// <summary>
    /// Parses a section: if there is a conventional <c>xref</c> table, its
    /// ensuing <c>trailer</c> dictionary; otherwise an xref stream (whose
    /// dictionary is the trailer).
    /// </summary>
    private PdfDictionary? ParseSection(long offset, XrefTable table)
    {
        if (offset < 0 || offset >= _data.Length) return null;
        var lexer = new Lexer(_data, (int)offset);
        // Peek does not consume the token, so the integer branch hands ObjectParser a lexer that
        // still sits on the object number.
        lexer.SkipWhitespace();
        var first = lexer.Peek();
        if (first.IsKeyword("xref"))
        {
            lexer.Next();
            return ParseTable(lexer, table);
        }
        if (first.IsIntegerNumber)
        {
            // cross-reference stream: "N G obj << ... >> stream ..."
            var parser = new ObjectParser(lexer, _resolver, _diagnostics);
            var indirect = parser.ParseIndirectObject();
            // A stream without a /Type also qualifies through the ?? true. A stream with another
            // Type, or a body that is not a stream, returns null, so Parse can try the shifted
            // offset.
            if (indirect?.Body is PdfStream stream && (stream.Dictionary.GetName(PdfName.Type)?.Equals(PdfName.XRef) ?? true))
                return ParseXrefStream(stream, table);
        }
        return null;
    }

    private PdfDictionary? ParseTable(Lexer lexer, XrefTable table)
    {
        while (true)
        {
            lexer.SkipWhitespace();
            var start = lexer.Next();
            if (start.IsKeyword("trailer"))
            {
                var parser = new ObjectParser(lexer, _resolver, _diagnostics);
                // A trailer keyword without a dictionary still returns an empty trailer, so the
                // section counts as read and the chain stops there because there is no Prev.
                if (parser.ParseNext() is PdfDictionary trailerDict) return trailerDict;
                _diagnostics.Warn("trailer keyword not followed by a dictionary", start.Start);
                return new PdfDictionary(_resolver);
            }
            // Any token other than an integer or trailer ends the table with an empty trailer, and
            // the lexer is rewound to that token.
            if (!start.IsIntegerNumber)
            {
                // Some broken files lose the trailer; end the table here.
                _diagnostics.Warn("xref table without trailer", start.Start);
                lexer.Position = start.Start;
                return new PdfDictionary(_resolver);
            }
            // A subsection header is "first count". Example: "0 3" covers objects 0, 1 and 2.
            int first = start.IntValue;
            var countTok = lexer.Next();
            if (!countTok.IsIntegerNumber) throw new PdfException("Malformed xref subsection header");
            int count = countTok.IntValue;
            // A count of 0 is allowed; the loop reads nothing and goes on to the next header.
            if (count < 0) throw new PdfException("Negative xref subsection count");

            for (int i = 0; i < count; i++)
            {
                lexer.SkipWhitespace();
                int entryStart = lexer.Position;
                var f = lexer.Next();
                // Broken entries: classify continuation as a 'trailer' keyword.
                if (f.IsKeyword("trailer"))
                {
                    // Rewinding lets the outer loop read trailer again and return its dictionary.
                    lexer.Position = entryStart;
                    break;
                }
                var g = lexer.Next();
                var kw = lexer.Next();
                if (!f.IsIntegerNumber || !g.IsIntegerNumber || kw.Kind != TokenKind.Keyword)
                {
                    // A malformed entry ends the subsection early. The outer loop then reads the
                    // token at entryStart as a new subsection header, or ends the table if that
                    // token is not an integer.
                    lexer.Position = entryStart;
                    break;
                }
                // Example: in subsection "10 2", the entry with i=1 is object 11.
                int number = first + i;
                // The offset is stored as written, without _headerOffset.
                if (kw.Text == "n")
                {
                    // First writer wins: newer section is visited first.
                    if (!table.Entries.ContainsKey(number))
                        table.Entries[number] = XrefEntry.Direct(f.LongValue, g.IntValue);
                }
                else if (kw.Text == "f")
                {
                    // A free entry also blocks older sections from defining that number.
                    if (!table.Entries.ContainsKey(number)) table.Entries[number] = XrefEntry.Free;
                }
                else
                {
                    lexer.Position = entryStart;
                    break;
                }
            }
        }
    }

    private PdfDictionary ParseXrefStream(PdfStream stream, XrefTable table)
    {
        var dict = stream.Dictionary;
        // W gives the byte width of each field. Example: [1 2 1] means 4-byte entries.
        var wArr = dict.GetArray(PdfName.W) ?? throw new PdfException("xref stream without /W");
        var widths = new int[wArr.Count];
        for (int i = 0; i < wArr.Count; i++)
        {
            widths[i] = wArr.GetInt(i);
            if (widths[i] < 0) throw new PdfException("xref stream /W has a negative width");
        }
        // At least the type field and the second field are needed.
        if (widths.Length < 2) throw new PdfException("xref stream /W too short");

        long entrySize = widths.Sum(w => (long)w);
        // Guards the division when Size is missing and keeps every entry read moving the cursor
        // forward.
        if (entrySize <= 0) throw new PdfException("xref stream /W is all zero");
        var data = stream.GetDecodedData(_diagnostics);

        var ranges = new List<(int First, int Count)>();
        var index = dict.GetArray(PdfName.Index);
        if (index != null && index.Count >= 2)
        {
            // Index holds (first, count) pairs, and a trailing odd element is ignored. Example: [0
            // 5 20 3] covers objects 0–4 and then 20–22, read back to back from the decoded data.
            for (int i = 0; i + 1 < index.Count; i += 2)
                ranges.Add((index.GetInt(i), index.GetInt(i + 1)));
        }
        else
        {
            // Without Index, the count comes from Size or, if Size is missing, from how many
            // entries fit: 400 bytes / 4 = 100.
            ranges.Add((0, dict.GetInt(PdfName.Size, (int)(data.Length / entrySize))));
        }

        int pos = 0;
        foreach (var (first, count) in ranges)
        {
            for (int i = 0; i < count; i++)
            {
                // The bounds are checked before reading. The goto leaves both loops at once, and
                // entries already read stay in the table.
                if (pos + entrySize > data.Length)
                {
                    _diagnostics.Warn("xref stream shorter than /Index declares");
                    goto done;
                }
                // A zero width for the type field makes every entry type 1, an offset entry.
                long type = widths[0] == 0 ? 1 : ReadField(data, ref pos, widths[0]);
                long f2 = ReadField(data, ref pos, widths[1]);
                long f3 = widths.Length > 2 ? ReadField(data, ref pos, widths[2]) : 0;
                for (int k = 3; k < widths.Length; k++) pos += widths[k]; // Skip additional fields

                int number = first + i;
                // pos has already moved past this entry, so skipping it keeps the cursor aligned.
                if (table.Entries.ContainsKey(number)) continue; // First xref stream wins
                switch (type)
                {
                    case 0:
                        table.Entries[number] = XrefEntry.Free;
                        break;
                    case 1:
                        table.Entries[number] = XrefEntry.Direct(f2, (int)f3);
                        break;
                    // For type 2, f2 is the object stream number and f3 is the index inside it.
                    case 2:
                        table.Entries[number] = XrefEntry.InStream((int)f2, (int)f3);
                        break;
                    default:
                        // Custom types are ignored.
                        break;
                }
            }
        }
        done:;

        // Trailer dict: only the trailer keys, not the xref stream-specific ones (filter, length, w, index, decodeparms)
        var trailer = new PdfDictionary(_resolver);
        // XRefStm is not copied, so a stream section never enqueues one; Prev is copied, so the
        // chain continues.
        foreach (var key in new[] { PdfName.Root, PdfName.Info, PdfName.Encrypt, PdfName.ID, PdfName.Size, PdfName.Prev })
            if (dict.GetRaw(key) is { } v) trailer.Set(key, v);
        return trailer;
    }

    private static long ReadField(byte[] data, ref int pos, int width)
    {
        long value = 0;
        // Fields are big-endian: the bytes 0x01 0x02 with width 2 give 0x0102 = 258.
        for (int i = 0; i < width; i++) value = (value << 8) | data[pos++];
        return value;
    }
}
