namespace Garrobex.Stubs;

/// <summary>
/// Stands in for the update server: the app's UpdateService reads <c>/updates/{channel}.json</c>
/// (UpdateChecker.FetchAsync) and ResumableDownload then fetches the package URL the manifest names,
/// resuming a cut transfer with an HTTP Range request. Both are served as files from a folder.
/// </summary>
public static class UpdateServer
{
    /// <summary>Serves the files of <paramref name="folder"/> under <c>/updates/</c>, honouring Range.</summary>
    public static void MapUpdateServer(this WebApplication app, string folder)
    {
        Directory.CreateDirectory(folder);
        app.MapGet("/updates/{name}", (string name) =>
        {
            string path = Path.Combine(folder, name);
            if (Path.GetFileName(name) != name || !File.Exists(path)) return Results.NotFound();
            string type = name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json" : "application/octet-stream";
            return Results.File(path, type, enableRangeProcessing: true);
        });
    }
}
