namespace Garrobex.Stubs;

/// <summary>
/// Stands in for the licence server that 003's LicenseManager posts to ({apiBase}/login, /forgot,
/// /activate, /refresh, /deactivate). It knows no accounts and no licences, so it refuses every call,
/// in the shape ActivationResponse reads: { "ok": false, "error": ..., "message": ... }.
/// </summary>
public static class LicenceServer
{
    /// <summary>Maps the five licence calls under <c>/api/v1</c>.</summary>
    public static void MapLicenceServer(this WebApplication app)
    {
        app.MapPost("/api/v1/login", () => Refuse("invalid_credentials",
            "The e-mail address or password is not recognised."));
        app.MapPost("/api/v1/forgot", () => Refuse("unknown_account",
            "No account is registered with that e-mail address."));
        app.MapPost("/api/v1/activate", () => Refuse("unknown_license",
            "This licence key is not recognised."));
        app.MapPost("/api/v1/refresh", () => Refuse("unknown_license",
            "This licence is not recognised, so it cannot be renewed."));
        app.MapPost("/api/v1/deactivate", () => Refuse("unknown_license",
            "This licence is not recognised, so no device was released."));
    }

    private static IResult Refuse(string error, string message)
        => Results.Json(new { ok = false, error, message }, statusCode: StatusCodes.Status403Forbidden);
}
