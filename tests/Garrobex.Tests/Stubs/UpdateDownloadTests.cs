/*
 * Tests the update path end to end: each test publishes a manifest and a random 300,000-byte
 * package into the stub's storage, fetches the manifest, then downloads with ResumableDownload
 * into its own temp folder. CutOnce sits between the client and the real handler, records each
 * request's Range header and breaks the first response partway, so a test can check how the
 * download resumes.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Garrobex.Deployment;

namespace Garrobex.Tests.Stubs;

/// <summary>Manifest and package from the update stand-in; a cut transfer resumes with Range; the hash is checked.</summary>
[Collection("stubs")]
public sealed class UpdateDownloadTests : IDisposable
{
    private readonly StubFixture _stub;
    private readonly string _target = Path.Combine(Path.GetTempPath(), "garrobex-update-" + Guid.NewGuid().ToString("N"));
    private readonly byte[] _package = RandomNumberGenerator.GetBytes(300_000);

    public UpdateDownloadTests(StubFixture stub)
    {
        _stub = stub;
        // Backoff is static, so setting it to zero makes retries run at once in every test that
        // uses this class.
        ResumableDownload.Backoff = _ => TimeSpan.Zero;
        string folder = Path.Combine(stub.Storage, "updates");
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "DalraTor-3.10.2.msi"), _package);
    }

    private async Task<UpdatePackage> Publish(string channel, string sha256, string? url = null)
    {
        // Both architectures get the same package, so ForCurrentArchitecture returns it on any
        // machine.
        var package = new UpdatePackage { Url = url ?? _stub.BaseUrl + "/updates/DalraTor-3.10.2.msi", Sha256 = sha256, Size = _package.Length };
        var manifest = new UpdateManifest { Version = "3.10.2", Channel = channel, Packages = { ["x64"] = package, ["arm64"] = package } };
        File.WriteAllText(Path.Combine(_stub.Storage, "updates", channel + ".json"), manifest.ToJson());

        var fetched = await UpdateChecker.FetchAsync(_stub.Http, $"{_stub.BaseUrl}/updates/{channel}.json");
        Assert.True(UpdateChecker.IsNewer(fetched.Version, "3.9.9"));
        return fetched.ForCurrentArchitecture()!;
    }

    [Fact]
    public async Task DownloadResumesAfterACutConnection()
    {
        var package = await Publish("stable", Convert.ToHexStringLower(SHA256.HashData(_package)));
        var cut = new CutOnce(100_000);

        string file = await ResumableDownload.RunAsync(new HttpClient(cut), package, Path.Combine(_target, "DalraTor.msi"));

        Assert.Equal(_package, File.ReadAllBytes(file));
        // Two requests, with the first sent without a Range and the second resuming at byte
        // 100,000, which is exactly what the cut delivered.
        Assert.Equal(2, cut.Ranges.Count);
        Assert.Null(cut.Ranges[0]);
        Assert.Equal(100_000, cut.Ranges[1]!.Ranges.Single().From);
    }

    [Fact]
    public async Task PackageNamedByFileNameDownloadsFromBesideTheManifest()
    {
        // The Url is a bare file name, and the download should find it in updates/ beside
        // nearby.json.
        var package = await Publish("nearby", Convert.ToHexStringLower(SHA256.HashData(_package)), "DalraTor-3.10.2.msi");

        string file = await ResumableDownload.RunAsync(_stub.Http, package, Path.Combine(_target, "DalraTor.msi"));

        Assert.Equal(_package, File.ReadAllBytes(file));
    }

    [Fact]
    public async Task WrongHashFails()
    {
        // Sixty-four zeros does not match the random package's hash, so the check must reject the
        // file.
        var package = await Publish("beta", new string('0', 64));
        string destination = Path.Combine(_target, "DalraTor.msi");

        await Assert.ThrowsAsync<InvalidOperationException>(() => ResumableDownload.RunAsync(_stub.Http, package, destination));

        // A failed hash check leaves neither the finished file nor its .part file behind.
        Assert.False(File.Exists(destination));
        Assert.False(File.Exists(destination + ".part"));
    }

    public void Dispose()
    {
        if (Directory.Exists(_target)) Directory.Delete(_target, true);
    }

    /// <summary>Lets the first response deliver only its first bytes, then fails as a reset connection does.</summary>
    private sealed class CutOnce(int after) : DelegatingHandler(new HttpClientHandler())
    {
        public List<RangeHeaderValue?> Ranges { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Ranges.Add(request.Headers.Range);
            var response = await base.SendAsync(request, ct);
            // Only the first response is cut, and later ones pass through untouched.
            if (Ranges.Count > 1) return response;

            byte[] body = await response.Content.ReadAsByteArrayAsync(ct);
            var content = new StreamContent(new Broken(body[..after]));
            // Copying the original content headers keeps the full length advertised, so the client
            // treats the short body as an interrupted transfer.
            foreach (var header in response.Content.Headers) content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            response.Content = content;
            return response;
        }

        private sealed class Broken(byte[] head) : MemoryStream(head)
        {
            public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
            {
                int read = await base.ReadAsync(buffer, ct);
                // Once the kept bytes run out, the zero-byte read becomes a reset error instead of
                // a normal end of stream.
                return read > 0 ? read : throw new IOException("The connection was reset by the peer.");
            }
        }
    }
}
