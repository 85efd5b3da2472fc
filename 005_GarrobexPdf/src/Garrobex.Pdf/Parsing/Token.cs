using System.Text;

namespace Garrobex.Pdf.Parsing;

public enum TokenKind
{
    EndOfInput,
    Number,
    Name,
    String,
    True,
    False,
    Null,
    Keyword,
    ArrayOpen, ArrayClose,
    DictOpen, DictClose,
    BraceOpen, BraceClose
}

/// <summary>
/// A lexical PDF token. Values are stored by the lexer so that the parser does not
/// have to reinterpret the source bytes.
/// </summary>
public readonly struct Token
{
    /// <summary>
    /// Each member is meaningful only for the kinds noted beside it; for other kinds it holds its
    /// default.
    /// </summary>
    public TokenKind Kind { get; }
    /// <summary>
    /// Integers are also held as a double, so values beyond 2^53 are not exact.
    /// </summary>
    public double Number { get; }        // valid when Kind == Number
    public bool IsInteger { get; }       // valid when Kind == Number
    public bool IsHexString { get; }     // valid when Kind == String
    public byte[]? Bytes { get; }        // valid when Kind == String (decoded)
    public string? Text { get; }         // valid when Kind == Name or Keyword
    public int Start { get; }            // offset of the first byte of the token
    public int End { get; }              // offset just past the last byte

    private Token(TokenKind kind, int start, int end, double number = 0, bool isInteger = false,
        byte[]? bytes = null, string? text = null, bool isHex = false)
    {
        Kind = kind; Start = start; End = end; Number = number; IsInteger = isInteger;
        Bytes = bytes; Text = text; IsHexString = isHex;
    }

    public static Token Simple(TokenKind kind, int start, int end) => new(kind, start, end);
    public static Token Num(double value, bool isInteger, int start, int end) => new(TokenKind.Number, start, end, number: value, isInteger: isInteger);
    public static Token Str(byte[] bytes, bool isHex, int start, int end) => new(TokenKind.String, start, end, bytes: bytes, isHex: isHex);
    public static Token NameToken(string name, int start, int end) => new(TokenKind.Name, start, end, text: name);
    public static Token Key(string keyword, int start, int end) => new(TokenKind.Keyword, start, end, text: keyword);

    public bool IsKeyword(string kw) => Kind == TokenKind.Keyword && Text == kw;
    public bool IsIntegerNumber => Kind == TokenKind.Number && IsInteger;

    /// <summary>
    /// Clamps instead of wrapping: 3e9 gives int.MaxValue and -3e9 gives int.MinValue.
    /// </summary>
    public int IntValue => (int)Math.Clamp(Number, int.MinValue, int.MaxValue);
    public long LongValue => (long)Number;

    /// <summary>
    /// Used in diagnostic messages. Hex strings show only their byte count, and literal strings
    /// show their bytes as Latin-1.
    /// </summary>
    public override string ToString() => Kind switch
    {
        TokenKind.Number => Number.ToString(System.Globalization.CultureInfo.InvariantCulture),
        TokenKind.Name => "/" + Text,
        TokenKind.Keyword => Text ?? "",
        TokenKind.String => IsHexString ? $"<hex {Bytes!.Length}>" : "(" + Encoding.Latin1.GetString(Bytes!) + ")",
        _ => Kind.ToString()
    };
}
