namespace DalraTor.Services;

/// <summary>A scanning device.</summary>
public sealed record ScannerDevice(string Id, string Name)
{
    /// <inheritdoc />
    public override string ToString() => Name;
}

/// <summary>Per-scan settings.</summary>
public sealed class ScanOptions
{
    /// <summary>Gets the scan resolution in dots per inch.</summary>
    public int Dpi { get; init; } = 300;

    /// <summary>Gets the scan colour mode.</summary>
    public ScanColour Colour { get; init; }

    /// <summary>Gets the scanner feed source (flatbed or document feeder).</summary>
    public ScanSource Source { get; init; }

    /// <summary>Gets a value indicating whether to scan both sides of the sheet.</summary>
    public bool Duplex { get; init; }

    /// <summary>Gets the maximum number of pages to scan in one session.</summary>
    public int MaxPages { get; init; } = 200;
}
