/*
 * Covers the update pieces: UpdateManifest serialisation and its per-architecture package lookup,
 * the version ordering of UpdateChecker.IsNewer, Sha256File hashing, and Authenticode.Verify on a
 * file that is not a signed installer. The tests that touch disk use temp files and delete them in
 * finally blocks.
 */
using System.Runtime.InteropServices;
using Garrobex.Deployment;

namespace Garrobex.Tests.Deployment;

/// <summary>The update manifest, version comparison, file hashing and the installer's signature check.</summary>
public sealed class UpdateTests
{
    [Fact]
    public void ManifestRoundTripsAndPicksThisArchitecture()
    {
        var manifest = new UpdateManifest
        {
            Version = "3.10.2", Channel = "beta", Notes = "Fixes.",
            Packages =
            {
                ["x64"] = new UpdatePackage { Url = "http://127.0.0.1/x64.msi", Sha256 = "aa", Size = 10 },
                ["arm64"] = new UpdatePackage { Url = "http://127.0.0.1/arm64.msi", Sha256 = "bb", Size = 20 },
            },
        };

        var read = UpdateManifest.Parse(manifest.ToJson());

        // MinVersion was never set, so it must come back as null.
        Assert.Equal(("3.10.2", "beta", "Fixes.", (string?)null), (read.Version, read.Channel, read.Notes, read.MinVersion));
        // The expectation mirrors the lookup: an Arm64 process uses the arm64 package, and any
        // other architecture is expected to pick x64.
        string arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
        Assert.Equal($"http://127.0.0.1/{arch}.msi", read.ForCurrentArchitecture()!.Url);
        Assert.Equal(manifest.Packages[arch].Size, read.ForCurrentArchitecture()!.Size);
    }

    /// <summary>
    /// The comparison is numeric, not textual, so 3.10.2 beats 3.9.9. A missing component counts as
    /// zero, so 3.1 is not newer than 3.1.0 while 3.1.1 is newer than 3.1. The -beta suffix does
    /// not stop 4.0.0 from beating 3.99.
    /// </summary>
    [Theory]
    [InlineData("3.10.2", "3.9.9", true)]
    [InlineData("3.9.9", "3.10.2", false)]
    [InlineData("3.1", "3.1.0", false)]
    [InlineData("3.1.1", "3.1", true)]
    [InlineData("4.0.0-beta", "3.99", true)]
    public void IsNewerComparesNumerically(string candidate, string current, bool newer)
        => Assert.Equal(newer, UpdateChecker.IsNewer(candidate, current));

    [Fact]
    public void Sha256FileIsLowerCaseHex()
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "abc");
        // The expected value is the SHA-256 of the three bytes written, in lower-case hex.
        try { Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", UpdateChecker.Sha256File(path)); }
        finally { File.Delete(path); }
    }

    [Fact]
    public void UnsignedInstallerIsNotVerified()
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "not an installer");
        // Verify signals failure with a non-null result, and a plain text file carries no
        // Authenticode signature.
        try { Assert.NotNull(Authenticode.Verify(path, "Garrobex")); }
        finally { File.Delete(path); }
    }
}
