using Garrobex.Stubs;
using Microsoft.AspNetCore.Builder;

namespace Garrobex.Tests.Stubs;

/// <summary>Runs the stand-in servers of stubs/ on a free loopback port, storing into a temp folder.</summary>
public sealed class StubFixture : IAsyncLifetime
{
    private WebApplication? _app;

    /// <summary>The stand-in's storage folder (updates/ is served, crash/ and ping/ hold what was posted).</summary>
    public string Storage { get; } = Path.Combine(Path.GetTempPath(), "garrobex-stubs-" + Guid.NewGuid().ToString("N"));

    /// <summary>Where the stand-in listens, such as http://127.0.0.1:40123.</summary>
    public string BaseUrl { get; private set; } = "";

    public HttpClient Http { get; } = new();

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port, and the Warning level keeps request logs out of the
        // test output.
        _app = StubServer.Build(["--urls", "http://127.0.0.1:0", "--storage", Storage, "--Logging:LogLevel:Default", "Warning"]);
        await _app.StartAsync();
        // The real port is known only after start, and it is read back from Urls.
        BaseUrl = _app.Urls.Single();
    }

    public async Task DisposeAsync()
    {
        Http.Dispose();
        if (_app != null) await _app.DisposeAsync();
        // The folder is deleted only after the server is disposed, so no request can still be
        // writing into it.
        Directory.Delete(Storage, true);
    }
}

/// <summary>
/// All classes in "stubs" share one server and one storage folder, and xUnit runs them one after
/// another.
/// </summary>
[CollectionDefinition("stubs")]
public sealed class StubCollection : ICollectionFixture<StubFixture>;
