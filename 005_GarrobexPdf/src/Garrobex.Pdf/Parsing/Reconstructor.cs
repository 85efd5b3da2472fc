using System.Text;
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Parsing;

/// <summary>
/// xref-reconstruction from zero. Last resort when the offsets point to the
/// void; scans the entire file for <c>N G obj</c> markers and builds a new
/// object directory.
/// </summary>
public static class Reconstructor
{
    public sealed class Result
    {
        public required XrefTable Table { get; init; }

        /// <summary>Catalog object number (if any was found).</summary>
        public int? CatalogNumber { get; set; }

        /// <summary>Object numbers of the object streams found.</summary>
        public List<int> ObjectStreams { get; } = [];
    }

    public static Result Scan(byte[] data, IPdfResolver resolver, PdfDiagnostics diagnostics)
    {
        var table = new XrefTable(resolver) { Reconstructed = true };
        var result = new Result { Table = table };
        var span = data.AsSpan();

        // This pass intentionally does not descend into object streams (lazy
        // resolve later via the normal object stream path).
        var xrefDicts = new List<PdfDictionary>();
        int searchFrom = 0;
        while (true)
        {
            int idx = Lexer.IndexOf(span, "obj"u8, searchFrom);
            if (idx < 0) break;
            // Advance past this match before any continue, so the scan always moves forward.
            searchFrom = idx + 3;

            // Ignore false matches such as 'objx'.
            if (idx + 3 < data.Length && Lexer.IsRegular(data[idx + 3])) continue;

            if (!TryReadHeaderBackwards(data, idx, out int number, out int gen, out int headerStart)) continue;

            // A later occurrence of the same object number overwrites an earlier one, so the last
            // definition in the file wins.
            table.Entries[number] = XrefEntry.Direct(headerStart, gen);

            // Parse the object immediately; we need a catalog or an xref stream dictionary.
            try
            {
                var p = new ObjectParser(data, headerStart, resolver, diagnostics);
                var indirect = p.ParseIndirectObject();
                if (indirect == null) continue;
                var (_, value) = indirect.Value;
                var dict = value as PdfDictionary ?? (value as PdfStream)?.Dictionary;
                if (dict == null) continue;
                var type = dict.GetRaw(PdfName.Type) as PdfName;
                if (value is PdfStream)
                {
                    if (type != null && type.Equals(PdfName.ObjStm)) result.ObjectStreams.Add(number);
                    else if (type != null && type.Equals(PdfName.XRef)) xrefDicts.Add(dict);
                    // Jump past the parsed stream so that "obj" bytes inside its data are not
                    // taken as headers.
                    searchFrom = Math.Max(searchFrom, p.Position);
                }
                else if (type != null && type.Equals(PdfName.Catalog))
                {
                    result.CatalogNumber = number;
                }
            }
            catch (Exception ex)
            {
                diagnostics.Warn($"Reconstruction: could not parse object {number} {gen}: {ex.Message}", headerStart);
            }
        }

        // Collect every trailer dictionary found in the file.
        searchFrom = 0;
        while (true)
        {
            int idx = Lexer.IndexOf(span, "trailer"u8, searchFrom);
            if (idx < 0) break;
            searchFrom = idx + 7;
            try
            {
                // 7 is the length of "trailer". Parsing starts right after the keyword.
                var p = new ObjectParser(data, idx + 7, resolver, diagnostics);
                if (p.ParseNext() is PdfDictionary trailerDict) xrefDicts.Add(trailerDict);
            }
            catch { /* incomplete */ }
        }

        // Later candidates overwrite earlier ones. Xref stream dictionaries come first and
        // file-order trailers after, so the last trailer in the file decides each key.
        foreach (var d in xrefDicts)
            foreach (var key in new[] { PdfName.Root, PdfName.Info, PdfName.Encrypt, PdfName.ID })
                if (d.GetRaw(key) is { } v)
                {
                    // A Root pointing at an object the scan did not find is skipped, which keeps
                    // any earlier Root that does exist.
                    if (key.Equals(PdfName.Root) && v is PdfReference rr &&
                        !table.Entries.ContainsKey(rr.Number)) continue;
                    table.Trailer.Set(key, v);
                }

        // If the catalog was found but the Root reference is missing or invalid, use the catalog.
        if (result.CatalogNumber is int cat)
        {
            // Fallback applies when no Root survived or the Root names an object absent from the
            // scan.
            if (table.Trailer.GetRaw(PdfName.Root) is not PdfReference rr2 || !table.Entries.ContainsKey(rr2.Number))
                table.Trailer.Set(PdfName.Root, new PdfReference(cat, 0));
        }

        diagnostics.Info($"Reconstructed xref: {table.Entries.Count} objects, " +
                         $"{result.ObjectStreams.Count} object streams, {xrefDicts.Count} trailer candidates");
        return result;
    }

    /// <summary>
    /// Reads the object number and generation just before an <c>obj</c> keyword.
    /// Unlike the strict version, this allows any amount of whitespace between the parts.
    /// </summary>
    private static bool TryReadHeaderBackwards(byte[] data, int objIndex, out int number, out int generation, out int headerStart)
    {
        number = generation = headerStart = 0;
        int i = objIndex - 1;
        int ws = 0;
        // Walks backwards from "obj": whitespace, generation digits, whitespace, number digits.
        // Example: "12 0 obj" gives number 12, generation 0, headerStart at the "1".
        while (i >= 0 && Lexer.IsWhitespace(data[i])) { i--; ws++; }
        if (ws == 0) return false;
        int genEnd = i + 1;
        while (i >= 0 && Lexer.IsDigit(data[i])) i--;
        int genStart = i + 1;
        // The generation is limited to 5 digits and the number to 10. A 10-digit value above int
        // range still fails in TryParse.
        if (genStart == genEnd || genEnd - genStart > 5) return false;
        ws = 0;
        while (i >= 0 && Lexer.IsWhitespace(data[i])) { i--; ws++; }
        if (ws == 0) return false;
        int numEnd = i + 1;
        while (i >= 0 && Lexer.IsDigit(data[i])) i--;
        int numStart = i + 1;
        if (numStart == numEnd || numEnd - numStart > 10) return false;
        // A regular character right before the digits (as in "x12 0 obj") means they belong to
        // another token.
        if (i >= 0 && Lexer.IsRegular(data[i])) return false;
        if (!int.TryParse(Encoding.ASCII.GetString(data, numStart, numEnd - numStart), out number)) return false;
        if (!int.TryParse(Encoding.ASCII.GetString(data, genStart, genEnd - genStart), out generation)) return false;
        headerStart = numStart;
        return true;
    }
}
