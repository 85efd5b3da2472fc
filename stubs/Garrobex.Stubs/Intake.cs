using System.Text.Json;

namespace Garrobex.Stubs;

/// <summary>
/// Stands in for the crash-report intake ({apiBase}/crash, which 001's CrashStore.SendPendingAsync posts
/// stored reports to) and the usage ping intake (/api/v1/ping, the body of the app's UsageService).
/// Each posted JSON document is stored as a file in <c>crash/</c> or <c>ping/</c> of the storage folder;
/// a body that is not JSON is answered 400, which CrashStore takes as "drop this report".
/// </summary>
public static class Intake
{
    /// <summary>Maps <c>/api/v1/crash</c> and <c>/api/v1/ping</c>.</summary>
    public static void MapIntake(this WebApplication app, string storage)
    {
        app.MapPost("/api/v1/crash", (HttpRequest request) => Store(request, Path.Combine(storage, "crash")));
        app.MapPost("/api/v1/ping", (HttpRequest request) => Store(request, Path.Combine(storage, "ping")));
    }

    private static async Task<IResult> Store(HttpRequest request, string folder)
    {
        using var reader = new StreamReader(request.Body);
        string body = await reader.ReadToEndAsync();
        try { using var _ = JsonDocument.Parse(body); }
        catch (JsonException) { return Results.BadRequest(new { error = "not_json" }); }

        Directory.CreateDirectory(folder);
        string name = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.json";
        await File.WriteAllTextAsync(Path.Combine(folder, name), body);
        return Results.Created($"/{Path.GetFileName(folder)}/{name}", new { ok = true });
    }
}
