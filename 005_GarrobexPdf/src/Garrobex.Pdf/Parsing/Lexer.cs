using System.Globalization;
using System.Text;

namespace Garrobex.Pdf.Parsing;

/// <summary>
/// PDF byte-level tokenizer (PDF 32000-1:2008, 7.2).
/// Works on a byte array with an explicit position, so it can be abandoned and
/// restarted at any offset (object scanning, xref stream fallback, ...).
/// </summary>
public sealed class Lexer
{
    private readonly byte[] _data;
    private readonly int _end;

    public int Position { get; set; }

    public Lexer(byte[] data, int position = 0, int length = -1)
    {
        _data = data;
        Position = position;
        // A negative length means the window runs to the end of the array. Otherwise the window is
        // clipped to the array, so End never exceeds Data.Length.
        _end = length < 0 ? data.Length : Math.Min(data.Length, position + length);
    }

    public byte[] Data => _data;
    public int End => _end;
    public bool AtEnd => Position >= _end;

    public static bool IsWhitespace(byte b)
        => b is 0x20 or 0x0A or 0x0D or 0x09 or 0x0C or 0x00;

    public static bool IsDelimiter(byte b)
        => b is (byte)'(' or (byte)')' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}'
              or (byte)'/' or (byte)'%';

    public static bool IsRegular(byte b) => !IsWhitespace(b) && !IsDelimiter(b);
    public static bool IsDigit(byte b) => b >= (byte)'0' && b <= (byte)'9';
    public static bool IsNumberStart(byte b) => IsDigit(b) || b == (byte)'+' || b == (byte)'-' || b == (byte)'.';

    public void SkipWhitespace()
    {
        while (Position < _end)
        {
            byte b = _data[Position];
            if (IsWhitespace(b)) { Position++; continue; }
            if (b == (byte)'%')
            {
                while (Position < _end && !IsEol(_data[Position])) Position++;
                continue;
            }
            break;
        }
    }

    private static bool IsEol(byte b) => b == 0x0A || b == 0x0D;

    /// <summary>Skips to the end of the current line (used after 'stream' keyword).</summary>
    public void SkipEol()
    {
        // Accepts CRLF, a lone CR or a lone LF, and consumes at most one line break.
        if (Position < _end && _data[Position] == 0x0D) Position++;
        if (Position < _end && _data[Position] == 0x0A) Position++;
    }

    public Token Peek()
    {
        // Position is the only state the lexer keeps, so restoring it means Next returns the same
        // token again.
        int saved = Position;
        var t = Next();
        Position = saved;
        return t;
    }

    public Token Next()
    {
        SkipWhitespace();
        if (Position >= _end)
            return Token.Simple(TokenKind.EndOfInput, Position, Position);

        int start = Position;
        byte c = _data[Position];

        // This check comes before the switch so that ".5" and "-3" are read as numbers. A sign or
        // dot followed by other regular bytes is handled inside ReadNumber.
        if (IsNumberStart(c))
            return ReadNumber(start);

        switch (c)
        {
            case (byte)'/':
                return ReadName(start);
            case (byte)'(':
                return ReadLiteralString(start);
            case (byte)'<':
                // The second '<' must lie inside the window; a '<' as the last byte starts an
                // empty hex string.
                if (Position + 1 < _end && _data[Position + 1] == (byte)'<')
                {
                    Position += 2;
                    return Token.Simple(TokenKind.DictOpen, start, Position);
                }
                return ReadHexString(start);
            case (byte)'>':
                if (Position + 1 < _end && _data[Position + 1] == (byte)'>')
                {
                    Position += 2;
                    return Token.Simple(TokenKind.DictClose, start, Position);
                }
                // A stray '>' (damaged file). Return it as a keyword; the parser skips it.
                Position++;
                return Token.Key(">", start, Position);
            case (byte)'[':
                Position++;
                return Token.Simple(TokenKind.ArrayOpen, start, Position);
            case (byte)']':
                Position++;
                return Token.Simple(TokenKind.ArrayClose, start, Position);
            case (byte)'{':
                Position++;
                return Token.Simple(TokenKind.BraceOpen, start, Position);
            case (byte)'}':
                Position++;
                return Token.Simple(TokenKind.BraceClose, start, Position);
            case (byte)')':
                // Unbalanced closing paren: treat as junk token.
                Position++;
                return Token.Key(")", start, Position);
        }

        // Regular characters: keyword or bare word (true/false/null/obj/stream/R/...).
        while (Position < _end && IsRegular(_data[Position]))
            Position++;
        // Every token other than end of input advances at least one byte, so loops calling Next
        // cannot spin in place.
        if (Position == start)
        {
            // e.g. a lone '%' or other irregular byte that should have been skipped.
            Position++;
        }
        return Token.Key(Encoding.Latin1.GetString(_data, start, Position - start), start, Position);
    }

    private Token ReadNumber(int start)
    {
        bool neg = false;
        // Some broken producers write "--2.5" or "+-3"; accept an optional sign pair.
        while (Position < _end && (_data[Position] == (byte)'+' || _data[Position] == (byte)'-'))
        {
            // Each '-' flips the sign, so "--2.5" reads as 2.5 and "+-3" as -3.
            if (_data[Position] == (byte)'-') neg = !neg;
            Position++;
        }

        long intPart = 0;
        bool any = false;
        bool integer = true;
        int intDigits = 0;
        while (Position < _end && IsDigit(_data[Position]))
        {
            // Only the first 18 digits are accumulated. Eighteen nines stay below 1e18 and still
            // fit in a long, so the accumulator cannot overflow.
            if (intDigits < 18) intPart = intPart * 10 + (_data[Position] - (byte)'0');
            intDigits++;
            Position++;
            any = true;
        }

        double value = intPart;
        if (intDigits > 18)
        {
            // Enormous digit counts overflow the long accumulator (toxic-corpus inputs have
            // hundreds of digits); recover the magnitude as a double instead of underflowing to 0.
            var text = Encoding.ASCII.GetString(_data, start, Position - start)
                .TrimStart('+', '-');
            // The dot has not been consumed yet, so the text holds only sign and digit bytes.
            // Fraction digits are added to this value below.
            value = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
        if (Position < _end && _data[Position] == (byte)'.')
        {
            integer = false;
            Position++;
            double scale = 0.1;
            while (Position < _end && IsDigit(_data[Position]))
            {
                value += (_data[Position] - (byte)'0') * scale;
                scale *= 0.1;
                Position++;
                any = true;
            }
            // Fraction may contain repeated dots in damaged files ("1.2.5"): val stops at the
            // second dot, and we skip trailing garbage.
            while (Position < _end && (_data[Position] == (byte)'.' || IsDigit(_data[Position])))
                Position++;
        }

        if (!any)
        {
            // A lone '+', '-' or '.' with no digits: not a number at all.
            while (Position < _end && IsRegular(_data[Position])) Position++;
            var text = Encoding.Latin1.GetString(_data, start, Position - start);
            // Treat it as the number 0 when it consisted only of sign/dot characters
            // (still appears in the wild), otherwise as an unknown keyword.
            if (text.All(c => c == '-' || c == '+' || c == '.'))
                return Token.Num(0, true, start, Position);
            return Token.Key(text, start, Position);
        }

        if (neg) value = -value;
        return Token.Num(value, integer, start, Position);
    }

    private Token ReadName(int start)
    {
        Position++; // skip '/'
        var raw = new List<byte>();
        while (Position < _end && IsRegular(_data[Position]))
        {
            byte b = _data[Position];
            // Both hex digits must lie inside the window. "/A#20B" gives "A B", while a '#' not
            // followed by two hex digits is kept literally.
            if (b == (byte)'#' && Position + 2 < _end && IsHex(_data[Position + 1]) && IsHex(_data[Position + 2]))
            {
                raw.Add((byte)(HexValue(_data[Position + 1]) * 16 + HexValue(_data[Position + 2])));
                Position += 3;
            }
            else
            {
                raw.Add(b);
                Position++;
            }
        }

        string text;
        try
        {
            // The decoder is strict, so invalid UTF-8 throws and the Latin-1 fallback runs instead
            // of producing replacement characters.
            text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(raw.ToArray());
        }
        catch
        {
            // Name bytes are nowadays specified as UTF-8, but old producers wrote Latin-1.
            text = Encoding.Latin1.GetString(raw.ToArray());
        }
        return Token.NameToken(text, start, Position);
    }

    private Token ReadLiteralString(int start)
    {
        Position++; // skip '('
        var result = new MemoryStream();
        // Balanced parentheses inside the string are literal text. Only the ')' that brings the
        // depth back to zero ends the string.
        int depth = 1;
        while (Position < _end)
        {
            byte b = _data[Position++];
            switch (b)
            {
                case (byte)'\\':
                {
                    // A backslash as the last byte is dropped, and the loop then stops on its
                    // bounds check.
                    if (Position >= _end) break;
                    byte e = _data[Position++];
                    switch (e)
                    {
                        case (byte)'n': result.WriteByte(0x0A); break;
                        case (byte)'r': result.WriteByte(0x0D); break;
                        case (byte)'t': result.WriteByte(0x09); break;
                        case (byte)'b': result.WriteByte(0x08); break;
                        case (byte)'f': result.WriteByte(0x0C); break;
                        case (byte)'\r':
                            if (Position < _end && _data[Position] == 0x0A) Position++;
                            break; // backslash + EOL is a line continuation
                        case (byte)'\n': break;
                        default:
                            if (e >= (byte)'0' && e <= (byte)'7')
                            {
                                // At most three octal digits are taken and the result is cut to
                                // one byte. "\101" gives 65, "\777" gives 511 & 0xFF = 255, and a
                                // fourth digit stays as literal text.
                                int val = e - (byte)'0';
                                for (int i = 0; i < 2 && Position < _end && _data[Position] is >= (byte)'0' and <= (byte)'7'; i++)
                                    val = val * 8 + (_data[Position++] - (byte)'0');
                                result.WriteByte((byte)(val & 0xFF));
                            }
                            else
                            {
                                result.WriteByte(e); // unknown escape: backslash dropped
                            }
                            break;
                    }
                    break;
                }
                case (byte)'(':
                    depth++;
                    result.WriteByte(b);
                    break;
                case (byte)')':
                    if (--depth == 0)
                        return Token.Str(result.ToArray(), isHex: false, start, Position);
                    result.WriteByte(b);
                    break;
                // An unescaped CR or CRLF becomes a single LF. Escaped line breaks above produce
                // no bytes.
                case 0x0D: // EOL normalization inside strings
                    if (Position < _end && _data[Position] == 0x0A) Position++;
                    result.WriteByte(0x0A);
                    break;
                default:
                    result.WriteByte(b);
                    break;
            }
        }
        // Unterminated string: return what we have (damaged file).
        return Token.Str(result.ToArray(), isHex: false, start, Position);
    }

    private Token ReadHexString(int start)
    {
        Position++; // skip '<'
        var result = new MemoryStream();
        int pending = -1;
        while (Position < _end)
        {
            byte b = _data[Position++];
            if (b == (byte)'>')
                break;
            // Whitespace between digits is ignored, so <90 1F> equals <901F>.
            if (IsWhitespace(b))
                continue;
            if (!IsHex(b))
            {
                // Damaged file: stop at the first character that can never be part of a
                // hex string (delimiter or malformed char). The rest will be re-lexed.
                if (b is (byte)'/' or (byte)'[' or (byte)']' or (byte)'<' or (byte)'(')
                {
                    Position--; // rewind so the following token can be read
                    break;
                }
                continue;
            }
            int v = HexValue(b);
            if (pending < 0)
                pending = v;
            else
            {
                result.WriteByte((byte)(pending * 16 + v));
                pending = -1;
            }
        }
        // An odd digit count is padded with an implicit 0, so <901FA> yields 0x90 0x1F 0xA0.
        if (pending >= 0)
            result.WriteByte((byte)(pending * 16));
        return Token.Str(result.ToArray(), isHex: true, start, Position);
    }

    public static bool IsHex(byte b) => b is >= (byte)'0' and <= (byte)'9' or >= (byte)'a' and <= (byte)'f' or >= (byte)'A' and <= (byte)'F';
    /// <summary>
    /// Letters are lowercased by setting bit 0x20 before subtracting, so 'A' (0x41) becomes 'a'
    /// (0x61) and gives 10. The result is meaningful only for bytes that pass IsHex.
    /// </summary>
    public static int HexValue(byte b) => b > (byte)'9' ? (b | 0x20) - (byte)'a' + 10 : b - (byte)'0';

    /// <summary>Finds a byte pattern (ASCII) starting at <paramref name="from"/>; -1 if absent.</summary>
    public static int IndexOf(ReadOnlySpan<byte> haystack, ReadOnlySpan<byte> needle, int from = 0)
    {
        // A negative start is treated as 0, and a start at or past the end finds nothing.
        if (from < 0) from = 0;
        if (from >= haystack.Length) return -1;
        int rel = haystack[from..].IndexOf(needle);
        return rel < 0 ? -1 : rel + from;
    }

    public static int LastIndexOf(ReadOnlySpan<byte> haystack, ReadOnlySpan<byte> needle, int from = int.MaxValue)
    {
        // The slice ends at from plus the needle length so a match starting exactly at from is
        // still found. Long arithmetic keeps the default int.MaxValue from overflowing.
        long limit = Math.Min(haystack.Length, (long)from + needle.Length);
        if (limit < needle.Length) return -1;
        return haystack[..(int)limit].LastIndexOf(needle);
    }

    public static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);
}
