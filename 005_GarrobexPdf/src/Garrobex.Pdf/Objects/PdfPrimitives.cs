using System.Globalization;
using System.Text;

namespace Garrobex.Pdf.Objects;

/// <summary>The null object.</summary>
public sealed class PdfNull : PdfObject
{
    /// <summary>The single null instance.</summary>
    public static readonly PdfNull Instance = new();
    /// <summary>
    /// The private constructor makes Instance the only PdfNull.
    /// </summary>
    private PdfNull() { }

    public override PdfObjectKind Kind => PdfObjectKind.Null;
    public override void Write(PdfWriterContext ctx) => ctx.Write("null");
}

/// <summary>The boolean objects <c>true</c> and <c>false</c>.</summary>
public sealed class PdfBoolean : PdfObject
{
    /// <summary>The <c>true</c> instance.</summary>
    public static readonly PdfBoolean True = new(true);
    /// <summary>The <c>false</c> instance.</summary>
    public static readonly PdfBoolean False = new(false);

    /// <summary>
    /// Only True and False ever exist; obtain them through Get.
    /// </summary>
    private PdfBoolean(bool value) { Value = value; }

    public bool Value { get; }

    public static PdfBoolean Get(bool value) => value ? True : False;

    public override PdfObjectKind Kind => PdfObjectKind.Boolean;
    public override void Write(PdfWriterContext ctx) => ctx.Write(Value ? "true" : "false");
}

/// <summary>
/// Numeric object. Integers and reals share one type; <see cref="IsInteger"/> remembers the
/// origin so round-trips preserve the source shape where it matters (object numbers, counts).
/// </summary>
public sealed class PdfNumber : PdfObject
{
    public PdfNumber(double value)
    {
        Value = value;
        IsInteger = false;
    }

    public PdfNumber(long value)
    {
        Value = value;
        IsInteger = true;
    }

    public PdfNumber(int value) : this((long)value) { }

    public double Value { get; }
    public bool IsInteger { get; }
    /// <summary>
    /// Math.Round rounds halves to even (2.5 gives 2, 3.5 gives 4), and the clamp makes
    /// out-of-range values saturate at int.MinValue or int.MaxValue instead of wrapping.
    /// </summary>
    public int IntValue => (int)Math.Clamp(Math.Round(Value), int.MinValue, int.MaxValue);
    public long LongValue => (long)Math.Round(Value);

    public override PdfObjectKind Kind => PdfObjectKind.Number;

    public override void Write(PdfWriterContext ctx)
    {
        // Integral reals below 1e15 are written without a fraction (3.0 prints as "3"); within
        // that bound the long cast is exact.
        if (IsInteger || (Value == Math.Floor(Value) && Math.Abs(Value) < 1e15))
        {
            ctx.Write(((long)Value).ToString(CultureInfo.InvariantCulture));
            return;
        }
        ctx.Write(FormatReal(Value));
    }

    /// <summary>Formats a real with up to 6 fraction digits, trimming noise and '-0'.</summary>
    public static string FormatReal(double v)
    {
        // NaN and infinities have no PDF syntax, so they are written as 0.
        if (double.IsNaN(v) || double.IsInfinity(v)) return "0";
        // Six decimals at most and never exponent notation: 0.1234567 gives "0.123457".
        string s = v.ToString("0.######", CultureInfo.InvariantCulture);
        // Tiny negatives round to "-0"; for example, -0.0000001 becomes "0" here.
        if (s == "-0") s = "0";
        return s;
    }
}

/// <summary>
/// PDF string object — an arbitrary byte sequence. Text strings are usually PDFDocEncoding
/// or UTF-16BE; <see cref="ToText"/> decodes both.
/// </summary>
public sealed class PdfString : PdfObject
{
    public PdfString(byte[] bytes, bool isHex = false)
    {
        Bytes = bytes;
        IsHex = isHex;
    }

    /// <summary>Creates a literal string from PDFDocEncoding bytes, or UTF-16BE when the text does not fit it.</summary>
    public PdfString(string text) : this(EncodeText(text), false) { }

    public byte[] Bytes { get; }

    /// <summary>True for <c>&lt;hex&gt;</c> strings, false for <c>(literal)</c> strings.</summary>
    public bool IsHex { get; set; }

    public override PdfObjectKind Kind => PdfObjectKind.String;

    /// <summary>Decodes the string into .NET text (UTF-16BE / UTF-16LE / UTF-8 / PDFDocEncoding).</summary>
    public string ToText()
    {
        var b = Bytes;
        // A byte order mark selects the decoding and is excluded from the result; without one, the
        // bytes are read as PDFDocEncoding.
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF)
            return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2).TrimEnd('\0');
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE)
            return Encoding.Unicode.GetString(b, 2, b.Length - 2).TrimEnd('\0');
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
            return Encoding.UTF8.GetString(b, 3, b.Length - 3);
        return PdfDocEncoding.Decode(b);
    }

    /// <summary>PDFDocEncoding when possible, otherwise BOM-prefixed UTF-16BE.</summary>
    public static byte[] EncodeText(string text)
    {
        // Any single character outside PDFDocEncoding switches the whole string to UTF-16BE with
        // an FE FF prefix. For example, "ж" becomes FE FF 04 36.
        if (PdfDocEncoding.CanEncode(text)) return PdfDocEncoding.Encode(text);
        var utf16 = Encoding.BigEndianUnicode.GetBytes(text);
        var bytes = new byte[utf16.Length + 2];
        bytes[0] = 0xFE;
        bytes[1] = 0xFF;
        Buffer.BlockCopy(utf16, 0, bytes, 2, utf16.Length);
        return bytes;
    }

    public override void Write(PdfWriterContext ctx)
    {
        if (IsHex)
        {
            ctx.Write((byte)'<');
            // Two uppercase hex digits per byte, so 0x0A is written as "0A".
            foreach (var b in Bytes) ctx.Write(b.ToString("X2"));
            ctx.Write((byte)'>');
            return;
        }

        ctx.Write((byte)'(');
        foreach (var b in Bytes)
        {
            switch (b)
            {
                // Parentheses and backslash are escaped so the literal stays balanced and
                // parseable.
                case (byte)'(': case (byte)')': case (byte)'\\':
                    ctx.Write((byte)'\\');
                    ctx.Write(b);
                    break;
                case 0x0D: ctx.Write("\\r"); break;
                case 0x0A: ctx.Write("\\n"); break;
                case 0x09: ctx.Write("\\t"); break;
                case 0x08: ctx.Write("\\b"); break;
                case 0x0C: ctx.Write("\\f"); break;
                default:
                    // In PDF output, other bytes go out raw. Display mode writes non-printable
                    // bytes as three-digit octal, so 0x07 becomes \007.
                    if (ctx.ForDisplay && (b < 0x20 || b > 0x7E))
                        ctx.Write("\\" + Convert.ToString(b, 8).PadLeft(3, '0'));
                    else
                        ctx.Write(b);
                    break;
            }
        }
        ctx.Write((byte)')');
    }
}

/// <summary>An indirect reference (<c>12 0 R</c>): object number plus generation.</summary>
public sealed class PdfReference : PdfObject, IEquatable<PdfReference>
{
    public PdfReference(int number, int generation)
    {
        Number = number;
        Generation = generation;
    }

    public int Number { get; }
    public int Generation { get; }

    public override PdfObjectKind Kind => PdfObjectKind.Reference;

    /// <summary>
    /// Equality and hashing use only the number and generation, so equal references match as
    /// dictionary or set keys.
    /// </summary>
    public bool Equals(PdfReference o) => o != null && o.Number == Number && o.Generation == Generation;
    public override bool Equals(object obj) => obj is PdfReference r && Equals(r);
    public override int GetHashCode() => HashCode.Combine(Number, Generation);
    public override void Write(PdfWriterContext ctx) => ctx.Write($"{Number} {Generation} R");
}

/// <summary>
/// Keyword token inside a content stream: path/text/image operators (<c>re</c>, <c>Tj</c>,
/// <c>BT</c>, <c>Do</c>...).
/// </summary>
public sealed class PdfOperator : PdfObject
{
    public PdfOperator(string name) { Name = name; }

    public string Name { get; }

    public override PdfObjectKind Kind => PdfObjectKind.Operator;
    public override void Write(PdfWriterContext ctx) => ctx.Write(Name);
}
