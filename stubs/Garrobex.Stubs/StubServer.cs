namespace Garrobex.Stubs;

/// <summary>
/// One small web program that stands in, on loopback only, for the servers the program talks to:
/// the licence server, the update server, the crash-report and usage intake, and a test CA with its
/// timestamp authority, OCSP responder and CRL.
/// </summary>
public static class StubServer
{
    /// <summary>
    /// Builds the stand-in from command-line style arguments: <c>--urls</c> (loopback addresses only,
    /// <c>http://127.0.0.1:5080</c> when not given) and <c>--storage</c>, the folder where what is posted
    /// is stored, update files are served from (<c>updates/</c>) and the test CA keeps its keys (<c>ca/</c>).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        string urls = builder.Configuration["urls"] ?? "http://127.0.0.1:5080";
        foreach (string url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.IsLoopback)
                throw new ArgumentException($"The stand-in listens on loopback addresses only, not on {url}.");
        }
        builder.WebHost.UseUrls(urls);

        string storage = Path.GetFullPath(builder.Configuration["storage"]
                                          ?? Path.Combine(Path.GetTempPath(), "garrobex-stubs"));
        Directory.CreateDirectory(storage);

        var app = builder.Build();
        var ca = new TestCa(Path.Combine(storage, "ca"));
        app.MapLicenceServer();
        app.MapUpdateServer(Path.Combine(storage, "updates"));
        app.MapIntake(storage);
        app.MapTestCa(ca);
        app.MapTimestampAuthority(ca);
        app.MapOcspResponder(ca);
        return app;
    }
}
