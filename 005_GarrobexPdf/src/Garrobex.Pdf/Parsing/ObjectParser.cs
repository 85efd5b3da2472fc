/*
 * Turns the lexer's tokens into PDF objects: indirect object headers and bodies, direct values,
 * arrays, dictionaries and streams, with references found by lookahead. ParseFromToken dispatches
 * on one token, and arrays and dictionaries recurse back into it. A dictionary followed by the
 * "stream" keyword becomes a stream whose data is a slice of the same byte array.
 * ParseIndirectBody sets the current object and generation numbers only while a body is parsed, so
 * strings and streams inside it can be decrypted through Crypt. Damaged input produces warnings
 * and is skipped or cut short rather than throwing, and failed lookaheads restore the lexer
 * position.
 */
using Garrobex.Pdf.Objects;

namespace Garrobex.Pdf.Parsing;

/// <summary>
/// Identity of an indirect object header ("12 0 obj").
/// </summary>
public readonly record struct IndirectHeader(int Number, int Generation, int HeaderStart, int BodyStart);

/// <summary>
/// Direct object parser with indirect reference handling.
/// </summary>
public sealed class ObjectParser
{
    /// <summary>
    /// Handed to every array and dictionary this parser creates; NullResolver.Instance when none is
    /// given.
    /// </summary>
    private readonly IPdfResolver _resolver;
    private readonly PdfDiagnostics _diagnostics;

    /// <summary>Object/generation number used when decrypting strings inside it.</summary>
    private int _currentNumber = -1;
    private int _currentGeneration;

    /// <summary>Nesting depth of arrays/dictionaries, to survive pathologically deep input.</summary>
    private int _depth;
    private const int MaxDepth = 300;

    public Lexer Lexer { get; }
    public IObjectCrypt? Crypt { get; set; }

    /// <summary>
    /// Builds its own lexer; a negative length reads to the end of the data.
    /// </summary>
    public ObjectParser(byte[] data, int position, IPdfResolver? resolver = null, PdfDiagnostics? diagnostics = null, int length = -1)
    {
        Lexer = new Lexer(data, position, length);
        _resolver = resolver ?? NullResolver.Instance;
        _diagnostics = diagnostics ?? new PdfDiagnostics();
    }

    /// <summary>
    /// Shares the caller's lexer, so both see and move the same position.
    /// </summary>
    public ObjectParser(Lexer lexer, IPdfResolver? resolver = null, PdfDiagnostics? diagnostics = null)
    {
        Lexer = lexer;
        _resolver = resolver ?? NullResolver.Instance;
        _diagnostics = diagnostics ?? new PdfDiagnostics();
    }

    /// <summary>Moves to an absolute offset in the underlying data (used when repairing a damaged file).</summary>
    public int Position
    {
        get => Lexer.Position;
        set => Lexer.Position = value;
    }

    /// <summary>
    /// Parses the next direct object. Returns null at end of input.
    /// </summary>
    public PdfObject? ParseNext()
    {
        Token t = Lexer.Next();
        if (t.Kind == TokenKind.EndOfInput)
            return null;
        return ParseFromToken(t);
    }

    /// <summary>Parses starting from an already-read token.</summary>
    public PdfObject ParseFromToken(Token t)
    {
        switch (t.Kind)
        {
            case TokenKind.Number:
                // Only a non-negative integer can open a reference; for example "-3" goes straight
                // to PdfNumber(-3).
                if (t.IsInteger && t.Number >= 0)
                    return TryParseReference(t);
                // Integers are stored as long, reals as double; "2.5" stays 2.5.
                return t.IsInteger
                    ? new PdfNumber((long)t.Number)
                    : new PdfNumber(t.Number);

            case TokenKind.String:
            {
                byte[] bytes = t.Bytes!;
                // Decrypts only when a Crypt is set and an indirect body is being parsed.
                if (Crypt != null && _currentNumber >= 0)
                    bytes = Crypt.DecryptString(bytes, _currentNumber, _currentGeneration);
                return new PdfString(bytes, t.IsHexString);
            }

            case TokenKind.Name:
                return PdfName.Get(t.Text!);

            case TokenKind.ArrayOpen:
                return ParseArray();

            case TokenKind.DictOpen:
                return ParseDictionaryOrStream();

            case TokenKind.Keyword:
                // Any other keyword becomes a PdfOperator, which the container and body parsers
                // treat as junk or as a structural marker such as "endobj" or "stream".
                PdfObject keyword = t.Text switch
                {
                    "true" => PdfBoolean.True,
                    "false" => PdfBoolean.False,
                    "null" => PdfNull.Instance,
                    _ => new PdfOperator(t.Text!)
                };
                return keyword;

            // Closing and brace tokens met outside their container are returned as operators so
            // callers can recognise them.
            case TokenKind.ArrayClose:
                return new PdfOperator("]");
            case TokenKind.DictClose:
                return new PdfOperator(">>");
            case TokenKind.BraceOpen:
                return new PdfOperator("{");
            case TokenKind.BraceClose:
                return new PdfOperator("}");
        }

        // Remaining kinds, such as EndOfInput passed in directly, yield null.
        return PdfNull.Instance;
    }

    /// <summary>
    /// After reading an integer, a two-token lookahead decides whether it starts
    /// a reference ("12 0 R").
    /// </summary>
    private PdfObject TryParseReference(Token first)
    {
        // "12 0 R" gives PdfReference(12, 0); for "12 0 obj" or "12 /X" the position is rewound to
        // just after 12 and the number 12 is returned. IntValue clamps to the int range.
        int saved = Lexer.Position;
        Token second = Lexer.Next();
        {
            if (second.IsIntegerNumber && second.Number >= 0)
            {
                Token third = Lexer.Next();
                if (third.IsKeyword("R"))
                {
                    return new PdfReference(first.IntValue, second.IntValue);
                }
            }
        }
        Lexer.Position = saved;
        return new PdfNumber((long)first.Number);
    }

    private PdfArray ParseArray()
    {
        var array = new PdfArray(_resolver);
        // Past 300 levels the array comes back empty and its contents are left unconsumed for the
        // caller.
        if (++_depth > MaxDepth) { _depth--; _diagnostics.Warn("Object nesting too deep", Lexer.Position); return array; }
        try
        {
            while (true)
            {
                Token t = Lexer.Next();
                if (t.Kind == TokenKind.ArrayClose)
                    break;
                if (t.Kind == TokenKind.EndOfInput)
                {
                    _diagnostics.Warn("Unterminated array", t.Start);
                    break;
                }
                // Robustness: skip junk such as stray '>>' or misbalanced delimiters rather
                // than aborting the whole array (common damage pattern).
                if (t.Kind == TokenKind.DictClose)
                {
                    _diagnostics.Warn("Stray >> inside array", t.Start);
                    continue;
                }
                if (t.Kind == TokenKind.Keyword)
                {
                    // Rewinds to the keyword so the enclosing dictionary or body logic sees it
                    // again.
                    if (t.Text is "endobj" or "endstream" or "stream")
                    {
                        Lexer.Position = t.Start;
                        _diagnostics.Warn("Unterminated array", t.Start);
                        break;
                    }
                    // Any other keyword is dropped, including a stray "R", since valid references
                    // were already combined from their numbers in ParseFromToken.
                    if (t.Text is not ("true" or "false" or "null"))
                    {
                        _diagnostics.Warn($"Junk '{t.Text}' inside array ignored", t.Start);
                        continue;
                    }
                }

                array.Add(ParseFromToken(t));
            }
        }
        finally { _depth--; }
        return array;
    }

    private PdfObject ParseDictionaryOrStream()
    {
        var dict = new PdfDictionary(_resolver);
        // Same depth limit as arrays; an empty dictionary is returned.
        if (++_depth > MaxDepth) { _depth--; _diagnostics.Warn("Object nesting too deep", Lexer.Position); return dict; }
        try
        {

            while (true)
            {
                Token t = Lexer.Next();
                if (t.Kind == TokenKind.DictClose)
                    break;
                if (t.Kind == TokenKind.EndOfInput)
                {
                    _diagnostics.Warn("Unterminated dictionary", t.Start);
                    break;
                }

                if (t.Kind != TokenKind.Name)
                {
                    // A body or stream keyword means ">>" is missing; rewinding lets the stream
                    // check after the loop still find "stream".
                    if (t.Kind == TokenKind.Keyword && t.Text is "endobj" or "stream" or "endstream")
                    {
                        _diagnostics.Warn("Unterminated dictionary", t.Start);
                        Lexer.Position = t.Start;
                        break;
                    }

                    // A non-name key is dropped; a nested array or dictionary there is parsed and
                    // discarded so its inner tokens are not taken as keys.
                    _diagnostics.Warn($"Expected name key in dictionary, got {t}", t.Start);
                    // Key position holds a nested object which some broken producers emit
                    // before swapping back to a name key for the next entry.
                    if (t.Kind is TokenKind.ArrayOpen or TokenKind.DictOpen)
                        ParseFromToken(t);
                    continue;
                }

                var key = PdfName.Get(t.Text!);
                Token valueToken = Lexer.Next();
                // "/Key >>" ends the dictionary without storing the key.
                if (valueToken.Kind == TokenKind.DictClose)
                {
                    _diagnostics.Warn($"Key /{key.Value} has no value", valueToken.Start);
                    break;
                }
                if (valueToken.Kind == TokenKind.EndOfInput)
                    break;

                var value = ParseFromToken(valueToken);
                // For "<< /Length 5 stream", "stream" is read as the value; rewinding to it ends
                // the dictionary and the check below still turns it into a stream.
                if (value is PdfOperator { Name: "endobj" or "stream" or "endstream" })
                {
                    Lexer.Position = valueToken.Start;
                    break;
                }
                // A junk operator value leaves the key unset.
                if (value is PdfOperator junk)
                {
                    _diagnostics.Warn($"Junk value '{junk.Name}' for key /{key.Value}", valueToken.Start);
                    // Leave the key without a value; continue with the next key.
                }
                else
                {
                    dict.Set(key, value);
                }
            }
        }
        finally { _depth--; }

        // Stream? ("... >> stream\r\n<data>\r\nendstream")
        int save = Lexer.Position;
        // One-token lookahead; the position is restored when no "stream" follows.
        var afterDict = Lexer.Next();
        if (afterDict.IsKeyword("stream"))
            return ReadStream(dict, afterDict.End);

        Lexer.Position = save;
        return dict;
    }

    /// <summary>
    /// Reads stream data following the 'stream' keyword. The /Length entry is used
    /// when present and consistent; otherwise we search for 'endstream'.
    /// </summary>
    private PdfStream ReadStream(PdfDictionary dict, int afterKeyword)
    {
        byte[] data = Lexer.Data;
        int pos = afterKeyword;
        // Content starts after spaces and one optional CR and/or LF.
        pos = SkipStreamKeywordEol(data, pos, Lexer.End);
        int contentStart = pos;

        long declaredLength = -1;
        if (dict.Get(PdfName.Length) is PdfNumber len)
            declaredLength = len.LongValue;

        int contentEnd = -1;

        // Try the declared /Length first, but only trust it when 'endstream' follows.
        if (declaredLength >= 0 && contentStart + declaredLength <= Lexer.End)
        {
            // With contentStart 100 and /Length 20 the candidate end is 120, accepted only if
            // "endstream" follows after whitespace.
            int candidate = (int)(contentStart + declaredLength);
            var probe = new Lexer(data, candidate, Lexer.End - candidate);
            probe.SkipWhitespace();
            if (Matches(data, probe.Position, "endstream"))
                contentEnd = candidate;
        }

        // Fallback: end at "endstream", else at "endobj", else at the end of input.
        if (contentEnd < 0)
        {
            if (declaredLength >= 0)
                _diagnostics.Warn($"Stream /Length {declaredLength} is wrong, searching for endstream", contentStart);

            int endStream = Lexer.IndexOf(data.AsSpan(0, Lexer.End), "endstream"u8, contentStart);
            if (endStream < 0)
            {
                int endObj = Lexer.IndexOf(data.AsSpan(0, Lexer.End), "endobj"u8, contentStart);
                contentEnd = endObj < 0 ? Lexer.End : endObj;
                _diagnostics.Warn("Stream has no endstream keyword", contentStart);
            }
            else
            {
                contentEnd = endStream;
            }

            // The EOL before the end keyword is not part of the data.
            if (contentEnd > contentStart && data[contentEnd - 1] == 0x0A)
                contentEnd--;
            if (contentEnd > contentStart && data[contentEnd - 1] == 0x0D)
                contentEnd--;

            // /Length is overwritten with the measured size so later readers see a consistent
            // value.
            dict.Set(PdfName.Length, contentEnd - contentStart);
        }

        // The stream views the same byte array through AsMemory instead of copying it.
        var stream = new PdfStream(dict, data.AsMemory(contentStart, contentEnd - contentStart));

        if (Crypt != null && _currentNumber >= 0)
        {
            var decryptor = Crypt.GetStreamDecryptor(dict, _currentNumber, _currentGeneration);
            if (decryptor != null)
                stream.SetDecryptor(decryptor);
        }

        // Consume through 'endstream' so the caller continues after it.
        int endKw = Lexer.IndexOf(data.AsSpan(0, Lexer.End), "endstream"u8, contentEnd);
        // Without a later "endstream" the lexer is moved to the end of input.
        Lexer.Position = endKw < 0 ? Lexer.End : endKw + "endstream".Length;
        return stream;
    }

    private static bool Matches(byte[] data, int pos, string ascii)
    {
        // Checks against the array length, not the lexer's end; each byte is compared to the
        // character's code.
        if (pos + ascii.Length > data.Length) return false;
        for (int i = 0; i < ascii.Length; i++)
            if (data[pos + i] != ascii[i]) return false;
        return true;
    }

    public IndirectHeader? ReadIndirectHeader()
    {
        // HeaderStart is the offset of the object number and BodyStart the offset just past "obj";
        // on any mismatch the position is restored.
        int save = Lexer.Position;
        Token n = Lexer.Next();
        Token gen = Lexer.Next();
        Token obj = Lexer.Next();
        if (n.IsIntegerNumber && gen.IsIntegerNumber && obj.IsKeyword("obj")
            && n.Number >= 0 && gen.Number >= 0)
        {
            return new IndirectHeader(n.IntValue, gen.IntValue, n.Start, obj.End);
        }
        Lexer.Position = save;
        return null;
    }

    /// <summary>
    /// Parses an indirect object body (the "12 0 obj" header must already be consumed,
    /// or <paramref name="header"/> is provided after the fact).
    /// </summary>
    public PdfObject? ParseIndirectBody(IndirectHeader header)
    {
        // These numbers feed string and stream decryption; the finally block resets them even if
        // parsing throws.
        _currentNumber = header.Number;
        _currentGeneration = header.Generation;
        try
        {
            Token first = Lexer.Next();
            // "12 0 obj endobj" gives null.
            if (first.IsKeyword("endobj"))
                return PdfNull.Instance; // "12 0 obj endobj"
            var obj = ParseFromToken(first);
            // A body that is only a keyword, such as "stream" without a dictionary, becomes null.
            if (obj is PdfOperator junk)
            {
                _diagnostics.Warn($"Object {header.Number} {header.Generation} has junk body '{junk.Name}'", first.Start);
                obj = PdfNull.Instance;
            }

            // Consume the optional endobj.
            int save = Lexer.Position;
            // "endobj" is optional; if absent the position is left right after the body.
            Token after = Lexer.Next();
            if (!after.IsKeyword("endobj"))
                Lexer.Position = save;
            return obj;
        }
        finally { _currentNumber = -1; _currentGeneration = 0; }
    }

    /// <summary>Parses a whole indirect object: header, body, optional endobj.</summary>
    public (IndirectHeader Header, PdfObject? Body)? ParseIndirectObject()
    {
        var header = ReadIndirectHeader();
        // Returns null without consuming anything when no header is present.
        if (header is not { } h) return null;
        return (h, ParseIndirectBody(h));
    }

    private static int SkipStreamKeywordEol(byte[] data, int pos, int end)
    {
        // Skips only spaces, then at most one CR and one LF, so "\r\n", "\n" and "\r" all end the
        // keyword line; a tab is kept as content.
        while (pos < end && data[pos] == 0x20)
            pos++;
        if (pos < end && data[pos] == 0x0D)
            pos++;
        if (pos < end && data[pos] == 0x0A)
            pos++;
        return pos;
    }
}
