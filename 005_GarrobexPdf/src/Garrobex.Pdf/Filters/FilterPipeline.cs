/*
 * Resolves a stream dictionary's filter chain and runs the non-image decoders in order. GetFilters
 * reads the filter names and their decode parameters, mapping abbreviated names to full ones
 * through Normalise. Decode then feeds each stage's output into the next through ApplyStandard,
 * which dispatches to the individual filter classes and runs the predictor after Flate or LZW.
 * Decoding stops at the first image filter, whose name and parameters are returned with the bytes
 * decoded so far.
 */
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Filters;

public static class FilterPipeline
{
    public static readonly PdfName FlateDecode = "FlateDecode";
    public static readonly PdfName LZWDecode = "LZWDecode";
    public static readonly PdfName ASCII85Decode = "ASCII85Decode";
    public static readonly PdfName ASCIIHexDecode = "ASCIIHexDecode";
    public static readonly PdfName RunLengthDecode = "RunLengthDecode";
    public static readonly PdfName DCTDecode = "DCTDecode";
    public static readonly PdfName JPXDecode = "JPXDecode";
    public static readonly PdfName JBIG2Decode = "JBIG2Decode";
    public static readonly PdfName CCITTFaxDecode = "CCITTFaxDecode";
    public static readonly PdfName Crypt = "Crypt";

    /// <summary>
    /// Maps both full and abbreviated filter names to the shared instances above; JPXDecode,
    /// JBIG2Decode and Crypt have no short form here.
    /// </summary>
    private static readonly Dictionary<string, PdfName> Canonical = new()
    {
        ["FlateDecode"] = FlateDecode, ["Fl"] = FlateDecode,
        ["LZWDecode"] = LZWDecode, ["LZW"] = LZWDecode,
        ["ASCII85Decode"] = ASCII85Decode, ["A85"] = ASCII85Decode,
        ["ASCIIHexDecode"] = ASCIIHexDecode, ["AHx"] = ASCIIHexDecode,
        ["RunLengthDecode"] = RunLengthDecode, ["RL"] = RunLengthDecode,
        ["DCTDecode"] = DCTDecode, ["DCT"] = DCTDecode,
        ["JPXDecode"] = JPXDecode, ["JBIG2Decode"] = JBIG2Decode,
        ["CCITTFaxDecode"] = CCITTFaxDecode, ["CCF"] = CCITTFaxDecode,
        ["Crypt"] = Crypt,
    };

    public static bool IsImageFilter(PdfName name) =>
        name.Equals(DCTDecode) || name.Equals(JPXDecode) || name.Equals(JBIG2Decode) || name.Equals(CCITTFaxDecode);

    public static List<(PdfName Name, PdfDictionary? Parms)> GetFilters(PdfDictionary dict)
    {
        List<(PdfName, PdfDictionary?)> result = [];
        // A string result is not a filter name or list, so the lookup is repeated with only the
        // full Filter key.
        PdfObject? filterObj = dict.Get(PdfName.Filter, "F");
        if (filterObj is PdfString) filterObj = dict.Get(PdfName.Filter);
        PdfObject? parmsObj = dict.Get(PdfName.DecodeParms, "DP");

        if (filterObj is PdfName single)
        {
            // With a single filter, the parameters may be a dictionary or an array, in which case
            // its first entry is used.
            result.Add((Normalise(single), parmsObj as PdfDictionary ?? (parmsObj as PdfArray)?.GetDictionary(0)));
        }
        else if (filterObj is PdfArray array)
        {
            for (int i = 0; i < array.Count; i++)
            {
                // Entries that are not names are skipped, but i still indexes the parameters array
                // by position in the filter array, which keeps each filter paired with its own
                // parameters.
                if (array.Get(i) is not PdfName name) continue;
                PdfDictionary? parms = parmsObj switch
                {
                    PdfArray pa => pa.GetDictionary(i),
                    // a single dictionary is only used when there is a single filter
                    PdfDictionary pd when array.Count == 1 => pd,
                    _ => null,
                };
                result.Add((Normalise(name), parms));
            }
        }
        return result;
    }

    /// <summary>
    /// Unknown names come back unchanged, so ApplyStandard can still report them by their given
    /// name.
    /// </summary>
    public static PdfName Normalise(PdfName name) =>
        Canonical.TryGetValue(name.Value, out PdfName? canonical) ? canonical : name;

    public static StreamDecodeResult Decode(PdfStream stream, PdfDiagnostics? diagnostics)
    {
        List<(PdfName, PdfDictionary?)> filters = GetFilters(stream.Dictionary);
        byte[] buffer = stream.RawData.ToArray();
        for (int i = 0; i < filters.Count; i++)
        {
            (PdfName name, PdfDictionary? parms) = filters[i];
            // Filters after an image filter are not applied; the result carries the partly decoded
            // buffer plus that filter and its parameters for the image code.
            if (IsImageFilter(name))
            {
                return new StreamDecodeResult(buffer, name, parms);
            }
            buffer = ApplyStandard(name, buffer, parms, diagnostics);
        }
        // A null name and null parameters mean every filter in the chain was applied.
        return new StreamDecodeResult(buffer, null, null);
    }

    public static byte[] ApplyStandard(PdfName filter, byte[] data, PdfDictionary? parms, PdfDiagnostics? diagnostics)
    {
        byte[] output;
        if (filter.Equals(FlateDecode))
        {
            output = FlateFilter.Decode(data, diagnostics);
        }
        else if (filter.Equals(LZWDecode))
        {
            // EarlyChange defaults to 1, including when there are no parameters at all.
            int earlyChange = parms?.GetInt(PdfName.EarlyChange, 1) ?? 1;
            output = LzwFilter.Decode(data, earlyChange, diagnostics);
        }
        else if (filter.Equals(ASCII85Decode))
        {
            // These branches return directly, so only Flate and LZW output reaches the predictor
            // step below.
            return Ascii85Filter.Decode(data);
        }
        else if (filter.Equals(ASCIIHexDecode))
        {
            return AsciiHexFilter.Decode(data);
        }
        else if (filter.Equals(RunLengthDecode))
        {
            return RunLengthFilter.Decode(data);
        }
        else if (filter.Equals(Crypt))
        {
            // Crypt without a security handler, identity is the only valid case.
            return data;
        }
        else
        {
            // An unknown filter leaves the bytes unchanged and only adds a warning, so the rest of
            // the chain still runs.
            diagnostics?.Warn($"Unknown filter /{filter.Value}, data passed through");
            return data;
        }

        if (parms != null)
        {
            int predictor = parms.GetInt(PdfName.Predictor, 1);
            // Predictor 1, or no Predictor entry, means none. Any other value goes to
            // Predictor.Apply, with defaults of Colors 1, BitsPerComponent 8 and Columns 1.
            if (predictor > 1)
            {
                output = Predictor.Apply(output,
                    predictor,
                    parms.GetInt(PdfName.Colors, 1),
                    parms.GetInt(PdfName.BitsPerComponent, 8),
                    parms.GetInt(PdfName.Columns, 1));
            }
        }
        return output;
    }
}
