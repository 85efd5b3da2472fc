using System;
using System.Collections.Generic;
using Garrobex.Pdf.Objects;
using Garrobex.Pdf.Parsing;

namespace Garrobex.Pdf.Content;

/// <summary>
/// Tokenises a (decoded) content stream into operator invocations.
///
/// Like the parser, this never throws on malformed input: operands accumulate until an
/// operator is recognised, lone junk operands are dropped with a diagnostic, and inline
/// images are skipped by brute-force search for the end marker when their length cannot
/// be determined from the filters.
/// </summary>
public sealed class ContentParser
{
    private readonly ObjectParser _parser;
    private readonly Lexer _lexer;
    private readonly PdfDiagnostics? _diagnostics;
    private readonly Func<PdfDictionary, int>? _inlineImageLength;
    private int _junkCount;

    public ContentParser(byte[] data, IPdfResolver? resolver = null,
        PdfDiagnostics? diagnostics = null,
        Func<PdfDictionary, int>? inlineImageLength = null)
    {
        _lexer = new Lexer(data);
        _parser = new ObjectParser(_lexer, resolver, diagnostics);
        _diagnostics = diagnostics;
        _inlineImageLength = inlineImageLength;
    }

    public IEnumerable<ContentOperation> Operations()
    {
        while (TryNext(out var op))
            yield return op;
    }

    public bool TryNext(out ContentOperation operation)
    {
        var operands = new List<PdfObject>(8);
        // Taken before the operands are lexed, so Offset..EndOffset spans the operands as well as
        // the operator.
        var opStart = _lexer.Position;

        while (true)
        {
            Token token = _lexer.Next();
            if (token.Kind == TokenKind.EndOfInput)
            {
                operation = null!;
                return false;
            }

            if (token.Kind == TokenKind.Keyword)
            {
                string name = token.Text;
                switch (name)
                {
                    case "true":
                        operands.Add(PdfBoolean.True);
                        continue;
                    case "false":
                        operands.Add(PdfBoolean.False);
                        continue;
                    case "null":
                        operands.Add(PdfNull.Instance);
                        continue;
                    case "BI":
                        operation = ReadInlineImage(opStart);
                        return true;
                }

                if (!IsPlausibleOperator(name))
                {
                    // Discard the accumulated operands along with the junk token
                    // rather than carrying them into whatever operator follows —
                    // otherwise an orphaned run of numbers would merge into the
                    // next positioning command and shift all following text.
                    if (_junkCount++ < 20)
                        _diagnostics?.Warn($"Junk '{Truncate(name)}' in content stream", token.Start);
                    operands.Clear();
                    continue;
                }

                // Only the 64 operands nearest the operator are kept, because those are the ones
                // the operator reads.
                if (operands.Count > 64)
                    operands.RemoveRange(0, operands.Count - 64);

                operation = new ContentOperation(name, operands, opStart, _lexer.Position);
                return true;
            }

            // A balanced array or dictionary is consumed whole by ParseFromToken, so a closer
            // reaching this point has no opener and is dropped.
            if (token.Kind is TokenKind.ArrayClose or TokenKind.DictClose)
                continue;

            PdfObject value = _parser.ParseFromToken(token);
            // ParseFromToken can return an operator-shaped keyword (when the lexer
            // mis-tokenised, e.g. 'true' glued to following letters).
            if (value is PdfOperator)
                continue;
            operands.Add(value);
            // A run of more than 1000 operands with no operator is discarded, which bounds memory
            // on garbage input.
            if (operands.Count > 1000)
                operands.Clear();
        }
    }

    /// <summary>
    /// Operators are 1–3 characters: letters, '*', quote forms such as ' and ", and the digits 0
    /// and 1 (as in d0 and d1). Anything longer or otherwise is treated as junk.
    /// </summary>
    private static bool IsPlausibleOperator(string s)
    {
        if (s.Length == 0 || s.Length > 3)
            return false;
        foreach (char c in s)
            if (!char.IsLetter(c) && c != '*' && c != '\'' && c != '"' && c != '0' && c != '1')
                return false;
        return true;
    }

    private static string Truncate(string s) => s.Length <= 20 ? s : s[..20] + "…";

    /// <summary>
    /// <c>BI</c> dict <c>ID</c> data <c>EI</c>. When <see cref="_inlineImageLength"/>
    /// can compute the data length we jump straight past it; otherwise we scan for the
    /// first whitespace-preceded, whitespace-followed <c>EI</c>.
    /// </summary>
    private ContentOperation ReadInlineImage(int start)
    {
        var dict = new PdfDictionary(null);
        while (true)
        {
            Token key = _lexer.Next();
            if (key.Kind == TokenKind.EndOfInput)
                return new ContentOperation("BI", new List<PdfObject>(), start, _lexer.Position, new InlineImage(dict, Array.Empty<byte>()));
            if (key.IsKeyword("ID"))
                break;
            // Tokens in key position that are not names are skipped until a name or ID turns up.
            if (key.Kind != TokenKind.Name)
                continue;
            var name = PdfName.Get(key.Text);
            Token valueToken = _lexer.Next();
            // An ID met in value position ends the dictionary, and that key is dropped.
            if (valueToken.IsKeyword("ID"))
                break;
            PdfObject value = _parser.ParseFromToken(valueToken);
            if (value is not PdfOperator)
                dict.Set(NormaliseKey(name), value);
        }

        // One whitespace byte separates ID from the data.
        byte[] data = _lexer.Data;
        int pos = _lexer.Position;
        // Exactly one byte is skipped, because further whitespace bytes may belong to the image
        // data.
        if (pos < _lexer.End && Lexer.IsWhitespace(data[pos]))
            pos++;
        int dataStart = pos;

        int dataEnd = -1;

        int length = _inlineImageLength?.Invoke(dict) ?? -1;
        // The computed length is trusted only if EI follows it, after optional whitespace, and is
        // not glued to a regular character. Otherwise the brute-force scan below runs.
        if (length >= 0 && dataStart + length <= _lexer.End)
        {
            int q = dataStart + length;
            while (q < _lexer.End && Lexer.IsWhitespace(data[q]))
                q++;
            if (q + 1 < _lexer.End && data[q] == 'E' && data[q + 1] == 'I' &&
                (q + 2 >= _lexer.End || !Lexer.IsRegular(data[q + 2])))
            {
                dataEnd = dataStart + length;
                _lexer.Position = q + 2;
            }
        }

        if (dataEnd < 0)
        {
            int search = dataStart;
            while (true)
            {
                // The search is bounded by the lexer's End, not by the whole array.
                int eiPos = Lexer.IndexOf(data.AsSpan(0, _lexer.End), "EI"u8, search);
                if (eiPos < 0)
                {
                    // With no EI found, everything to the end is taken as data and parsing stops
                    // there.
                    dataEnd = _lexer.End;
                    _lexer.Position = _lexer.End;
                    break;
                }

                bool prevWhite = eiPos == 0 || Lexer.IsWhitespace(data[eiPos - 1]);
                bool nextOk = eiPos + 2 >= _lexer.End || Lexer.IsWhitespace(data[eiPos + 2]) || Lexer.IsDelimiter(data[eiPos + 2]);
                if (prevWhite && nextOk && LooksLikeContentAfter(data, eiPos + 2))
                {
                    // eiPos - 1 excludes the whitespace byte that precedes EI.
                    dataEnd = eiPos - 1;
                    _lexer.Position = eiPos + 2;
                    break;
                }

                search = eiPos + 2;
            }
        }

        // If EI directly follows the separator, eiPos - 1 can fall before dataStart. Clamping
        // gives empty data instead of a negative length.
        if (dataEnd < dataStart)
            dataEnd = dataStart;

        var imageData = new byte[dataEnd - dataStart];
        Array.Copy(data, dataStart, imageData, 0, imageData.Length);

        return new ContentOperation("BI", new List<PdfObject>(), start, _lexer.Position,
            new InlineImage(dict, imageData));
    }

    /// <summary>
    /// An "EI" inside binary data is usually followed by more binary, so a run of non-printing
    /// bytes rejects the candidate.
    /// </summary>
    private bool LooksLikeContentAfter(byte[] data, int pos)
    {
        // Heuristic: the next 32 bytes shouldn't be wildly binary if this is a genuine EI.
        int end = Math.Min(_lexer.End, pos + 32);
        for (int i = pos; i < end; i++)
        {
            byte b = data[i];
            if (b > 126 || (b < 32 && !Lexer.IsWhitespace(b)))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Abbreviated inline-image keys are expanded so consumers can look up the full names. Unknown
    /// keys are kept as they are.
    /// </summary>
    private static PdfName NormaliseKey(PdfName key) => key.Value switch
    {
        "BPC" => PdfName.BitsPerComponent,
        "CS" => (PdfName)"ColorSpace",
        "D" => (PdfName)"Decode",
        "DP" => PdfName.DecodeParms,
        "F" => PdfName.Filter,
        "H" => (PdfName)"Height",
        "W" => (PdfName)"Width",
        "IM" => (PdfName)"ImageMask",
        "I" => (PdfName)"Interpolate",
        "L" => PdfName.Length,
        _ => key,
    };
}
