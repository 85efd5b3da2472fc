namespace Garrobex.Pdf.Xfa;

/// <summary>The <c>presence</c> of an XFA node.</summary>
public enum XfaPresence
{
    /// <summary>Laid out and drawn.</summary>
    Visible,
    /// <summary>Neither drawn nor given any room.</summary>
    Hidden,
    /// <summary>Given its room but not drawn.</summary>
    Invisible,
    /// <summary>Hidden, and its scripts do not run.</summary>
    Inactive,
}

/// <summary>The <c>layout</c> of a subform or exclGroup: how its children are placed.</summary>
public enum XfaLayoutKind
{
    /// <summary>Each child at its own x and y.</summary>
    Position,
    /// <summary>Children stacked top to bottom.</summary>
    Tb,
    /// <summary>Children left to right, wrapping onto new lines.</summary>
    LrTb,
    /// <summary>Children right to left, wrapping onto new lines.</summary>
    RlTb,
    /// <summary>Rows stacked, their cells set in the table's columns.</summary>
    Table,
    /// <summary>One row of cells, left to right.</summary>
    Row,
}

/// <summary>Which point of a positioned node its x and y give.</summary>
public enum XfaAnchor
{
    /// <summary>Top left corner.</summary>
    TopLeft,
    /// <summary>Middle of the top edge.</summary>
    TopCenter,
    /// <summary>Top right corner.</summary>
    TopRight,
    /// <summary>Middle of the left edge.</summary>
    MiddleLeft,
    /// <summary>Centre.</summary>
    MiddleCenter,
    /// <summary>Middle of the right edge.</summary>
    MiddleRight,
    /// <summary>Bottom left corner.</summary>
    BottomLeft,
    /// <summary>Middle of the bottom edge.</summary>
    BottomCenter,
    /// <summary>Bottom right corner.</summary>
    BottomRight,
}

/// <summary>The widget of a field or draw, from its <c>ui</c> element.</summary>
public enum XfaUiKind
{
    /// <summary>No widget named: drawn as text.</summary>
    Default,
    /// <summary>A text box.</summary>
    TextEdit,
    /// <summary>A number box.</summary>
    NumericEdit,
    /// <summary>A date or time box.</summary>
    DateTimeEdit,
    /// <summary>A text box that hides what is typed.</summary>
    PasswordEdit,
    /// <summary>A check box, or a radio button inside an exclGroup.</summary>
    CheckButton,
    /// <summary>A drop-down or list box.</summary>
    ChoiceList,
    /// <summary>A push button.</summary>
    Button,
    /// <summary>A picture box.</summary>
    ImageEdit,
    /// <summary>A signature box.</summary>
    Signature,
    /// <summary>A barcode drawn from the value.</summary>
    Barcode,
}

/// <summary>What an interaction with an XFA form changed.</summary>
public enum XfaChangeKind
{
    /// <summary>Nothing visible changed.</summary>
    None,
    /// <summary>The pages were laid out and built again.</summary>
    Structure,
}

/// <summary>The format a form's submit sends its data in.</summary>
public enum XfaSubmitFormat
{
    /// <summary>An XDP package (datasets, and the packets the form names).</summary>
    Xdp,
    /// <summary>The data as plain XML.</summary>
    Xml,
    /// <summary>The whole document as PDF.</summary>
    Pdf,
    /// <summary>name=value pairs, URL-encoded.</summary>
    UrlEncoded,
    /// <summary>Form data, URL-encoded.</summary>
    FormData,
    /// <summary>Form data as MIME parts.</summary>
    FormDataMime,
    /// <summary>Multipart form data.</summary>
    Multipart,
    /// <summary>Plain text.</summary>
    Text,
}
