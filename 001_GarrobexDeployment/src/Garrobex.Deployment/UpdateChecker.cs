using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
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
        // Every architecture other than Arm64 looks up the "x64" package.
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

/// <summary>
/// Asks the update server what this channel is running and compares versions.
/// </summary>
public static class UpdateChecker
{
    /// <summary>Reads the channel document at <paramref name="url"/>; a package named by file name
    /// is taken from beside it.</summary>
    public static async Task<UpdateManifest> FetchAsync(HttpClient http, string url, CancellationToken ct = default)
    {
        var manifest = UpdateManifest.Parse(await http.GetStringAsync(url, ct));
        foreach (var package in manifest.Packages.Values)
            package.Url = new Uri(new Uri(url), package.Url).AbsoluteUri;
        return manifest;
    }

    /// <summary>True when <paramref name="candidate"/> is a later version than <paramref name="current"/>,
    /// compared part by part as numbers (3.10.2 is later than 3.9.9).</summary>
    public static bool IsNewer(string candidate, string current)
    {
        int[] a = Parts(candidate), b = Parts(current);
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            // A missing part counts as 0, so "3.1" and "3.1.0" are the same version.
            int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        // Equal versions are not newer, so an installation on the published version is not offered
        // it again.
        return false;
    }

    /// <summary>The SHA-256 of a file as lower-case hex.</summary>
    public static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        // Lower case, while every hash comparison here ignores case, so a manifest may carry
        // either.
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    private static int[] Parts(string version)
        => version.Split('-', '+')[0].Split('.').Select(p => int.TryParse(p, out int n) ? n : 0).ToArray();
}
