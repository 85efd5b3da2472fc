/*
 * Represents PDF name objects with equality by value and a process-wide intern table. Get returns
 * one shared instance per string, and both the implicit string conversion and every static
 * well-known name go through it. The public constructor still makes separate instances, which
 * compare equal by Value anyway. Write serializes the name as a slash followed by its UTF-8 bytes,
 * hex-escaping each byte that cannot appear literally.
 */
using System.Collections.Concurrent;
using System.Text;

namespace Garrobex.Pdf.Objects;

/// <summary>
/// The PDF name object (<c>/Name</c>). Names compare by value; <see cref="Get"/> interns them, so
/// the well-known names below and the names the parser reads are shared instances.
/// </summary>
public sealed class PdfName : PdfObject, IEquatable<PdfName>
{
    /// <summary>
    /// This must stay declared before the well-known name fields. Static initializers run in
    /// textual order, so the Get calls in those fields would otherwise find this field null. The
    /// ConcurrentDictionary lets names be interned from several threads; in a race GetOrAdd may
    /// build an extra instance, but only one is stored and returned.
    /// </summary>
    private static readonly ConcurrentDictionary<string, PdfName> Interned = new(StringComparer.Ordinal);

    /// <summary>Creates a name with the given value (without the leading slash, escapes decoded).</summary>
    public PdfName(string value)
    {
        // The value is stored as given and not interned, so use Get wherever shared instances
        // matter.
        Value = value;
    }

    /// <summary>The name's text, without the leading slash.</summary>
    public string Value { get; }

    /// <summary>Returns the shared instance for <paramref name="value"/>.</summary>
    public static PdfName Get(string value) => Interned.GetOrAdd(value, v => new PdfName(v));

    /// <summary>
    /// Converting a string, for example passing "Type" where a PdfName is expected, yields the
    /// interned instance.
    /// </summary>
    public static implicit operator PdfName(string value) => Get(value);

    public override PdfObjectKind Kind => PdfObjectKind.Name;

    /// <summary>Writes <c>/Name</c>, escaping delimiters, white space and bytes outside 0x21-0x7E as <c>#xx</c>.</summary>
    public override void Write(PdfWriterContext ctx)
    {
        ctx.Write((byte)'/');
        foreach (byte b in Encoding.UTF8.GetBytes(Value))
        {
            // Escapes use uppercase hex. A space gives #20 and a literal '#' gives #23, so "A B"
            // is written as /A#20B. A non-ASCII character becomes one escape per UTF-8 byte.
            if (b < 0x21 || b > 0x7E || "#()<>[]{}/%".IndexOf((char)b) >= 0)
                ctx.Write("#" + b.ToString("X2"));
            else
                ctx.Write(b);
        }
    }

    /// <summary>
    /// The comparison is ordinal, so names that differ only in case are distinct. GetHashCode uses
    /// the same comparer so that it stays consistent with Equals.
    /// </summary>
    public bool Equals(PdfName? other) => other is not null && string.Equals(Value, other.Value, StringComparison.Ordinal);
    public override bool Equals(object? obj) => obj is PdfName other && Equals(other);
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);

    /// <summary>
    /// Handles null on either side without calling Equals on null; two nulls compare equal.
    /// </summary>
    public static bool operator ==(PdfName? a, PdfName? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(PdfName? a, PdfName? b) => !(a == b);

    /// <summary>
    /// Well-known names used by other code. Each is the interned instance, so Get with the same
    /// text returns the very same object.
    /// </summary>
    public static readonly PdfName AcroForm = Get("AcroForm");
    public static readonly PdfName Alt = Get("Alt");
    public static readonly PdfName Annots = Get("Annots");
    public static readonly PdfName BitsPerComponent = Get("BitsPerComponent");
    public static readonly PdfName BitsPerCoordinate = Get("BitsPerCoordinate");
    public static readonly PdfName BitsPerFlag = Get("BitsPerFlag");
    public static readonly PdfName Catalog = Get("Catalog");
    public static readonly PdfName Colors = Get("Colors");
    public static readonly PdfName Columns = Get("Columns");
    public static readonly PdfName Contents = Get("Contents");
    public static readonly PdfName Coords = Get("Coords");
    public static readonly PdfName Count = Get("Count");
    public static readonly PdfName CropBox = Get("CropBox");
    public static readonly PdfName Decode = Get("Decode");
    public static readonly PdfName DecodeParms = Get("DecodeParms");
    public static readonly PdfName Domain = Get("Domain");
    public static readonly PdfName EarlyChange = Get("EarlyChange");
    public static readonly PdfName Encrypt = Get("Encrypt");
    public static readonly PdfName Extend = Get("Extend");
    public static readonly PdfName Filter = Get("Filter");
    public static readonly PdfName First = Get("First");
    public static readonly PdfName ID = Get("ID");
    public static readonly PdfName Index = Get("Index");
    public static readonly PdfName Info = Get("Info");
    public static readonly PdfName K = Get("K");
    public static readonly PdfName Kids = Get("Kids");
    public static readonly PdfName Lang = Get("Lang");
    public static readonly PdfName Length = Get("Length");
    public static readonly PdfName MarkInfo = Get("MarkInfo");
    public static readonly PdfName Marked = Get("Marked");
    public static readonly PdfName MediaBox = Get("MediaBox");
    public static readonly PdfName Metadata = Get("Metadata");
    public static readonly PdfName N = Get("N");
    public static readonly PdfName Names = Get("Names");
    public static readonly PdfName Nums = Get("Nums");
    public static readonly PdfName ObjStm = Get("ObjStm");
    public static readonly PdfName Outlines = Get("Outlines");
    public static readonly PdfName P = Get("P");
    public static readonly PdfName Page = Get("Page");
    public static readonly PdfName Pages = Get("Pages");
    public static readonly PdfName Parent = Get("Parent");
    public static readonly PdfName ParentTree = Get("ParentTree");
    public static readonly PdfName ParentTreeNextKey = Get("ParentTreeNextKey");
    public static readonly PdfName Pg = Get("Pg");
    public static readonly PdfName Predictor = Get("Predictor");
    public static readonly PdfName Prev = Get("Prev");
    public static readonly PdfName Resources = Get("Resources");
    public static readonly PdfName Root = Get("Root");
    public static readonly PdfName Rotate = Get("Rotate");
    public static readonly PdfName S = Get("S");
    public static readonly PdfName Size = Get("Size");
    public static readonly PdfName StructParents = Get("StructParents");
    public static readonly PdfName StructTreeRoot = Get("StructTreeRoot");
    public static readonly PdfName Subtype = Get("Subtype");
    public static readonly PdfName Type = Get("Type");
    public static readonly PdfName Version = Get("Version");
    public static readonly PdfName VerticesPerRow = Get("VerticesPerRow");
    public static readonly PdfName W = Get("W");
    public static readonly PdfName XRef = Get("XRef");
    public static readonly PdfName XRefStm = Get("XRefStm");
}
