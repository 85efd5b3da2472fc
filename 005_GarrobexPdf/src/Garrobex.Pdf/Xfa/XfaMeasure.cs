using System.Globalization;

namespace Garrobex.Pdf.Xfa;

/// <summary>
/// Unit parsing and formatting for the XFA layout -&gt; PDF builder path. The whole
/// interpreter works in PDF points.
/// </summary>
internal static class XfaMeasure
{
    /// <summary>Parses an XDP measurement ("1in", "2.5cm", "72pt", bare number) to points.</summary>
    public static bool TryToPt(string? s, out double pt)
    {
        pt = 0;
        if (string.IsNullOrWhiteSpace(s)) return false;
        s = s.Trim();
        var i = 0;
        while (i < s.Length && (char.IsDigit(s[i]) || s[i] is '.' or '-' or '+')) i++;
        // An input with no numeric prefix fails here, and so does a lone sign such as "-in",
        // because TryParse rejects it.
        if (i == 0 || !double.TryParse(s[..i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return false;
        // Examples: "1in" gives 72, "2.54cm" gives 72, "10px" gives 7.5, and "1000mp" gives 1.
        // Unknown units fall through as points.
        pt = s[i..].Trim().ToLowerInvariant() switch
        {
            "pt" or "" => v,
            "in" => v * 72,
            "mm" => v * 72 / 25.4,
            "cm" => v * 72 / 2.54,
            "pc" => v * 12,
            "px" => v * 0.75,
            "mp" => v / 1000,
            _ => v
        };
        return true;
    }

    /// <summary>
    /// Absent or unparsable input becomes the fallback, which cannot be told apart from a real
    /// value equal to it. Use ToPtOrNull when that difference matters.
    /// </summary>
    public static double ToPt(string? s, double fallback = 0) => TryToPt(s, out var pt) ? pt : fallback;

    public static double? ToPtOrNull(string? s) => TryToPt(s, out var pt) ? pt : null;

    /// <summary>"r,g,b" as 0-1 floats, or null.</summary>
    public static double[]? Color(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var p = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Fewer than three components gives null. Components past the third are ignored.
        if (p.Length < 3) return null;
        var rgb = new double[3];
        for (var i = 0; i < 3; i++)
        {
            if (!double.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return null;
            // Example: "255,128,0" gives 1, about 0.502, and 0. Values outside 0-255 are clamped
            // rather than rejected.
            rgb[i] = Math.Clamp(v / 255.0, 0, 1);   // XFA colours are 0-255
        }
        return rgb;
    }

    /// <summary>Standard CSS colour (#rrggbb / rgb(r,g,b)) -&gt; 0-1 floats, or null.</summary>
    public static double[]? CssColor(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        value = value.Trim();
        // Only the six-digit form is accepted, so "#fff" falls through to null. A bad hex digit
        // makes Convert throw, which is caught and returned as null.
        if (value.StartsWith('#') && value.Length == 7)
        {
            try
            {
                return
                [
                    Convert.ToInt32(value.Substring(1, 2), 16) / 255.0,
                    Convert.ToInt32(value.Substring(3, 2), 16) / 255.0,
                    Convert.ToInt32(value.Substring(5, 2), 16) / 255.0,
                ];
            }
            catch { return null; }
        }
        if (value.StartsWith("rgb(", StringComparison.OrdinalIgnoreCase) && value.EndsWith(')'))
            return Color(value[4..^1]);
        return null;
    }

    /// <summary>Formats a coordinate for PDF content-stream emission.</summary>
    public static string F(double v) => Garrobex.Pdf.Objects.PdfNumber.FormatReal(Math.Round(v, 3));
}

/// <summary>Four-sided margin in points.</summary>
internal sealed class XfaMargin
{
    public double Left, Right, Top, Bottom;
    public double Horizontal => Left + Right;
    public double Vertical => Top + Bottom;
    /// <summary>
    /// This is one shared instance with mutable fields, and nodes default to it. Writing to it
    /// would change the margin of every node that never set its own.
    /// </summary>
    public static readonly XfaMargin Zero = new();
}

/// <summary>Font is sparse: null fields inherit from the ancestor chain / host defaults.</summary>
internal sealed class XfaFont
{
    public string? Typeface;
    public double? Size;                 // points
    public bool? Bold, Italic, Underline;
    public double[]? Color;

    /// <summary>
    /// Set fields on this instance win and null ones take under's value. When under is null, this
    /// same instance is returned rather than a copy.
    /// </summary>
    public XfaFont Over(XfaFont? under)
    {
        if (under is null) return this;
        return new XfaFont
        {
            Typeface = Typeface ?? under.Typeface,
            Size = Size ?? under.Size,
            Bold = Bold ?? under.Bold,
            Italic = Italic ?? under.Italic,
            Underline = Underline ?? under.Underline,
            Color = Color ?? under.Color,
        };
    }

    /// <summary>
    /// A blank typeface falls back to Courier, and a null, zero or negative size falls back to 10
    /// points.
    /// </summary>
    public string TypefaceOrDefault => string.IsNullOrWhiteSpace(Typeface) ? "Courier" : Typeface!;
    public double SizeOrDefault => Size is > 0 ? Size.Value : 10;
}

/// <summary>Paragraph alignment/spacing; sides in points.</summary>
internal sealed class XfaPara
{
    public string? HAlign;               // left | right | center | justify | justifyAll
    public string? VAlign;               // top | middle | bottom
    public double? SpaceAbove, SpaceBelow, MarginLeft, MarginRight, TextIndent, LineHeight;

    public XfaPara Over(XfaPara? under)
    {
        if (under is null) return this;
        return new XfaPara
        {
            HAlign = HAlign ?? under.HAlign,
            VAlign = VAlign ?? under.VAlign,
            SpaceAbove = SpaceAbove ?? under.SpaceAbove,
            SpaceBelow = SpaceBelow ?? under.SpaceBelow,
            MarginLeft = MarginLeft ?? under.MarginLeft,
            MarginRight = MarginRight ?? under.MarginRight,
            TextIndent = TextIndent ?? under.TextIndent,
            LineHeight = LineHeight ?? under.LineHeight,
        };
    }
}

internal sealed class XfaEdge
{
    public XfaPresence Presence;
    public double Thickness = 0.5;       // points
    public double[]? Color;
    public string Stroke = "solid";

    /// <summary>
    /// The clone is shallow, so the Color array is shared with the source.
    /// </summary>
    public XfaEdge Clone() => (XfaEdge)MemberwiseClone();
}

/// <summary>Fill behind a border (or any visible node). Absent colour = transparent.</summary>
internal sealed class XfaFill
{
    public XfaPresence Presence;
    public double[]? Color;

    public XfaFill Clone() => (XfaFill)MemberwiseClone();
}

internal sealed class XfaBorder
{
    // edges: 0=top,1=right,2=bottom,3=left
    public XfaEdge[] Edges = new XfaEdge[4];
    public string Hand = "even";
    public XfaPresence Presence;
    public XfaFill? Fill;

    /// <summary>
    /// Null edge slots count as not visible.
    /// </summary>
    public bool AnyVisibleEdge =>
        Presence == XfaPresence.Visible && Edges.Any(e => e is { Presence: XfaPresence.Visible });

    public XfaBorder Clone()
    {
        var b = (XfaBorder)MemberwiseClone();
        // Edges are cloned one by one so that copies can restyle them independently. Null slots
        // stay null.
        b.Edges = Edges.Select(e => e?.Clone()).ToArray()!;
        b.Fill = Fill?.Clone();
        return b;
    }
}

/// <summary>
/// UI element of a draw/field. Kind carries the rendering/interaction type; the parsed
/// widget properties (checkButton mark/shape, choice editability) ride alongside.
/// </summary>
internal sealed class XfaUi
{
    public XfaBorder? Border;
    public XfaMargin? Margin;
    public bool MultiLine;
    public double? CheckSize;             // points, both axes
    public int CombCells;
    public bool Password;

    // checkButton tool props: mark glyph, shape
    public string CheckMark = "default";  // default | check | circle | cross | diamond | square | star
    public string CheckShape = "square";  // square | round
    public string ChoiceOpen = "userControl"; // userControl | onEntry | always | onExit

    // barcode (draw/field ui)
    public string BarcodeType = "pdf417"; // pdf417 (2-D)
    public int BarcodeColumns, BarcodeRows;    // dataColumnCount / dataRowCount; 0 = auto
    public int BarcodeEcLevel = -1;            // errorCorrectionLevel 0-8; -1 = auto
    public double BarcodeModuleWidth, BarcodeModuleHeight;

    public XfaUiKind Kind = XfaUiKind.Default;

    public XfaUi Clone()
    {
        // Only Border is deep-copied. Margin is shared with the source.
        var u = (XfaUi)MemberwiseClone();
        u.Border = Border?.Clone();
        return u;
    }
}

/// <summary>Value payload of a draw/field.</summary>
internal sealed class XfaValue
{
    public string Kind = "text";          // text | image | line | rectangle | exData | float
    public XfaText? Text;                 // text kind: rich-text runs
    public int MaxChars;                  // text kind: length limit (0 = unlimited)
    public byte[]? ImageData;             // image kind: decoded bytes
    public string? ImageContentType;
    public string ImageAspect = "fit";    // fit | actual | height | none | width
    public XfaEdge? LineEdge;             // line/rectangle kind: stroke
    public string LineSlope = "\\";       // line kind: "\" top-to-bottom, "/" the other way
    public XfaBorder? Shape;              // rectangle kind: fill/edge border

    /// <summary>
    /// The clone is shallow: Text, ImageData, LineEdge and Shape are all shared with the source.
    /// </summary>
    public XfaValue Clone() => (XfaValue)MemberwiseClone();
}

/// <summary>One choice list (field ui editable combo/list): display values and save values.</summary>
internal sealed class XfaItems
{
    public bool Save;                     // true for the instance carrying saveItems
    public List<string> Values { get; } = [];
}

/// <summary>An event's payload: a script or a submit action.</summary>
internal sealed class XfaEvent
{
    public string Activity = "click";     // for XFA-native activities (keyUp, change, ...)
    public string? Ref;
    public string? Name;
    public string Script = "";            // script source
    public bool IsFormCalc;               // runtime is FormCalc
    public XfaSubmitInfo? Submit;         // submit activity payload
}

/// <summary>Parsed, normalised config of a submit event.</summary>
internal sealed class XfaSubmitInfo
{
    public string Format = "xdp";
    public string Target = "";
    public string TextEncoding = "UTF-8";
    public string? XdpContent;
    public bool EmbedPdf;
}

/// <summary>A named form variable with the references it reads.</summary>
internal sealed class XfaVariable
{
    public string Name = "";
    public string Kind = "text";
    public string Text = "";
    public List<string> Refs { get; } = [];
}

/// <summary>Validate policy + messages.</summary>
internal sealed class XfaValidateInfo
{
    public string NullTest = "disabled";  // disabled | error | warning
    public string? NullMessage;
    public string? ScriptMessage;
    public string? FormatMessage;

    public XfaValidateInfo Clone() => (XfaValidateInfo)MemberwiseClone();
}

/// <summary>Caption: a sub-box next to a field's UI box.</summary>
internal sealed class XfaCaption
{
    public string Placement = "left";     // left | right | top | bottom | inline
    public double? Reserve;               // points
    public XfaPresence Presence;
    public XfaText? Text;
    public XfaFont? Font;
    public XfaPara? Para;
    public XfaMargin? Margin;

    public bool IsVisible => Presence == XfaPresence.Visible && Text is { IsEmpty: false };
    /// <summary>
    /// The clone is shallow, so Text, Font, Para and Margin are shared with the source.
    /// </summary>
    public XfaCaption Clone() => (XfaCaption)MemberwiseClone();
}
