/*
 * Eight field types, with Unknown at zero and Signature last at seven.
 */
namespace Garrobex.Pdf.Forms;

public enum FieldType
{
    Unknown = 0,
    Text = 1,
    CheckBox = 2,
    RadioButton = 3,
    ComboBox = 4,
    ListBox = 5,
    PushButton = 6,
    Signature = 7,
}
