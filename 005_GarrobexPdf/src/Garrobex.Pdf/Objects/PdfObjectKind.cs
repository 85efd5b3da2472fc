namespace Garrobex.Pdf.Objects;

/// <summary>The kind of a <see cref="PdfObject"/>.</summary>
public enum PdfObjectKind
{
    Null,
    Boolean,
    Number,
    String,
    Name,
    Array,
    Dictionary,
    Stream,
    Reference,
    Operator,
}
