/*
 * Inflates and deflates zlib data with System.IO.Compression, recovering what it can from damaged
 * streams. Decode tries zlib-wrapped inflation, then raw deflate, then zlib again after dropping
 * the first byte, and keeps the first attempt that yields any bytes. TryInflate returns whatever
 * was produced before an error and flags the result as corrupt.
 */
using System.IO.Compression;

namespace Garrobex.Pdf.Filters;

public static class FlateFilter
{
    public static byte[] Decode(ReadOnlySpan<byte> input, PdfDiagnostics? diagnostics = null)
    {
        if (input.IsEmpty) return [];
        // skip leading whitespace before the stream data
        int skip = 0;
        while (skip < input.Length && Parsing.Lexer.IsWhitespace(input[skip])) skip++;
        // Empty or whitespace-only input decodes to no bytes, without a warning.
        if (skip >= input.Length) return [];

        byte[] padded = input.Slice(skip).ToArray();
        byte[] result = TryInflate(padded, zlibWrapped: true, out bool corrupt);
        // The fallbacks run only when zlib inflation produced nothing; partial zlib output is kept
        // even when flagged corrupt.
        if (result.Length == 0)
        {
            byte[] raw = TryInflate(padded, zlibWrapped: false, out bool corruptRaw);
            if (raw.Length > 0)
            {
                result = raw;
                corrupt = corruptRaw;
            }
            else if (padded.Length > 1)
            {
                // drop the first byte and retry
                byte[] alt = TryInflate(padded.AsSpan(1).ToArray(), zlibWrapped: true, out bool corruptAlt);
                if (alt.Length > 0)
                {
                    result = alt;
                    corrupt = corruptAlt;
                }
            }
        }
        // The corrupt flag comes from the attempt whose output is returned, or from the first
        // attempt when none produced bytes, so the warning can report 0 bytes.
        if (corrupt) diagnostics?.Warn($"FlateDecode: corrupt data, recovered {result.Length} bytes");
        return result;
    }

    private static byte[] TryInflate(byte[] data, bool zlibWrapped, out bool corrupt)
    {
        corrupt = false;
        // The initial capacity guesses four times the compressed size, with a minimum of 1024
        // bytes.
        MemoryStream output = new MemoryStream(Math.Max(1024, data.Length * 4));
        byte[] buffer = new byte[64 * 1024];
        try
        {
            using MemoryStream source = new MemoryStream(data);
            using Stream inflater = zlibWrapped
                ? new ZLibStream(source, CompressionMode.Decompress)
                : new DeflateStream(source, CompressionMode.Decompress);
            int read;
            while ((read = inflater.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
            }
        }
        catch (InvalidDataException)
        {
            // Any failure keeps the bytes already copied to output; the caller only learns,
            // through the flag, that the data was cut short.
            corrupt = true;
        }
        catch (IOException)
        {
            corrupt = true;
        }
        catch (Exception)
        {
            corrupt = true;
        }
        return output.ToArray();
    }

    public static byte[] Encode(ReadOnlySpan<byte> input, CompressionLevel level = CompressionLevel.Optimal)
    {
        MemoryStream output = new MemoryStream();
        // The using block must close before ToArray so the final block and checksum are written;
        // leaveOpen keeps output usable afterwards.
        using (ZLibStream zlib = new ZLibStream(output, level, leaveOpen: true))
        {
            zlib.Write(input);
        }
        return output.ToArray();
    }
}
