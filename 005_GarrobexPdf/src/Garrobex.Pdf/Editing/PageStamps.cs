namespace Garrobex.Pdf.Editing;

/// <summary>Where a stamp element anchors on the page.</summary>
public enum StampPosition { TopLeft, TopCenter, TopRight, BottomLeft, BottomCenter, BottomRight, Center }

/// <summary>A watermark: a line of text (or an image) stamped on every page.</summary>
public sealed class Watermark
{
    /// <summary>
    /// Because Text is required, every initializer must set it, even for a watermark that uses
    /// Image.
    /// </summary>
    public required string Text { get; init; }
    public string FontFamily { get; init; } = "Arial";
    public bool Bold { get; init; } = true;
    /// <summary>Text size in points.</summary>
    public double FontSize { get; init; }
    /// <summary>0xAARRGGBB - default is opaque grey.</summary>
    public uint Argb { get; init; } = 0xFF808080;
    /// <summary>Overall opacity 0..1.</summary>
    public double Opacity { get; init; } = 0.3;
    /// <summary>Rotation in degrees.</summary>
    public double RotationDegrees { get; init; } = 45;
    /// <summary>Image stamped instead of <see cref="Text"/>.</summary>
    public byte[]? Image { get; init; }
    /// <summary>Where the stamp sits on each page (default: centred).</summary>
    public StampPosition Position { get; init; } = StampPosition.Center;
    /// <summary>Scale factor as a percentage of the stamp's intrinsic size (100 = natural size).</summary>
    public double ScalePercent { get; init; } = 60;
    /// <summary>Paint underneath the page's own content instead of over it.</summary>
    public bool BehindContent { get; init; }
}

/// <summary>Header/footer text stamped in three slots across the top and/or bottom of every page.</summary>
public sealed class HeaderFooter
{
    public string? TopLeft { get; init; }
    public string? TopCenter { get; init; }
    public string? TopRight { get; init; }
    public string? BottomLeft { get; init; }
    public string? BottomCenter { get; init; }
    public string? BottomRight { get; init; }
    public string FontFamily { get; init; } = "Arial";
    public double FontSize { get; init; } = 9;
    public bool Bold { get; init; }
    /// <summary>0xAARRGGBB - default is opaque black.</summary>
    public uint Argb { get; init; } = 0xFF000000;
    /// <summary>Distance from the page edge, in points.</summary>
    public double Margin { get; init; } = 36;
    /// <summary>Page number shown on the first page.</summary>
    public int StartNumber { get; init; } = 1;
    /// <summary>.NET date format string.</summary>
    public string DateFormat { get; init; } = "d MMMM yyyy";
}

/// <summary>Bates numbering: a sequential <c>{prefix}{number}{suffix}</c> stamped into a corner of every page, numbers zero-padded to <see cref="Digits"/>.</summary>
public sealed class BatesNumbering
{
    /// <summary>
    /// Prefix and suffix are empty by default, so Format yields the padded number alone.
    /// </summary>
    public string Prefix { get; init; } = "";
    public string Suffix { get; init; } = "";
    /// <summary>Number given to the first page.</summary>
    public int Start { get; init; } = 1;
    /// <summary>Zero-padding width for the number part.</summary>
    public int Digits { get; init; } = 6;
    /// <summary>Corner/edge it's stamped into (defaults to bottom right, like real Bates stamps).</summary>
    public StampPosition Position { get; init; } = StampPosition.BottomRight;
    public string FontFamily { get; init; } = "Arial";
    public double FontSize { get; init; } = 9;
    /// <summary>0xAARRGGBB - default is opaque black.</summary>
    public uint Argb { get; init; } = 0xFF000000;
    /// <summary>Distance from the page edge, in points.</summary>
    public double Margin { get; init; } = 24;

    public string Format(int number)
        => Prefix + number.ToString(new string('0', System.Math.Clamp(Digits, 1, 12))) + Suffix;
}
