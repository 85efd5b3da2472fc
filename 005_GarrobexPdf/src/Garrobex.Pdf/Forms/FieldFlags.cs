namespace Garrobex.Pdf.Forms;

/// <summary>The field flags (/Ff) of an AcroForm field.</summary>
[Flags]
public enum FieldFlags
{
    None = 0,
    /// <summary>
    /// Values are the raw /Ff bits; an /Ff integer casts straight in.
    /// </summary>
    ReadOnly = 1,
    Required = 1 << 1,
    Multiline = 1 << 12,
    Password = 1 << 13,
    NoToggleToOff = 1 << 14,
    Radio = 1 << 15,
    PushButton = 1 << 16,
    Combo = 1 << 17,
    Edit = 1 << 18,
    MultiSelect = 1 << 21,
    Comb = 1 << 24,
}
