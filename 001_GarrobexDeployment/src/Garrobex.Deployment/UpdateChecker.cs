using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garrobex.Deployment;

/// <summary>
/// The published answer to "what should this machine be running" — one document
/// carrying a version, a channel and one package per architecture.
/// </summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("version")] public string Version { get; set; } = "0.0.0";
    [JsonPropertyName("channel")] public string Channel { get; set; } = "stable";
    [JsonPropertyName("released")] public string? Released { get; set; }
    [JsonPropertyName("notes")] public string? Notes { get; set; }

    /// <summary>An installation at or below this version has to update, whatever its
    /// channel: a withdrawn release, or one everybody must be on before they may stay
    /// (UPDATES.md §5). Absent means nothing is required.</summary>
    [JsonPropertyName("minVersion")] public string? MinVersion { get; set; }
    [JsonPropertyName("packages")] public Dictionary<string, UpdatePackage> Packages { get; set; } = new();

    /// <summary>Reads a channel document. A document that is not JSON throws.</summary>
    public static UpdateManifest Parse(string json)
        => JsonSerializer.Deserialize<UpdateManifest>(json)!;

    /// <summary>The document as it is served: what a server writes is what a client reads.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, new JsonSerializerOptions
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    });

    public UpdatePackage? ForCurrentArchitecture()
    {
        string arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
        return Packages.TryGetValue(arch, out var p) ? p : null;
    }
}

public sealed class UpdatePackage
{
    /// <summary>Where the file comes from, as given by the manifest: an absolute URL
    /// for a release hosted somewhere, or a file name when it sits next to the manifest.</summary>
    [JsonPropertyName("url")] public string Url { get; set; } = "";

    /// <summary>SHA-256 of the file. It is what is checked before anything is installed.</summary>
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";

    [JsonPropertyName("size")] public long Size { get; set; }

    /// <summary>The kind of installer: "msi", "appinstaller" or "msix".</summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "msi";
}
