namespace DalraTor.Services;

/// <summary>The values that are the same on every machine.</summary>
public static class LicenseKeys
{
    /// <summary>
    /// Kept as base64 text so the key can be a compile-time constant.
    /// </summary>
    public const string PublicKeyBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAESDv0g3O1kZGcu/4JlLPwxeV7S6MhiNafUsuDFEKZYY7eqT8sorQvDsCgUiuVpL2LS8pFYdciTLwMhyi2m0xZnA==";

    /// <summary>The account and licensing service.</summary>
    public const string ApiBase = "https://pdf.garrobex.example/api/v1";

    /// <summary>Where the update manifests and packages are served.</summary>
    public const string UpdateManifestBase = "https://pdf.garrobex.example/updates";

    public const string Publisher = "Garrobex";

    /// <summary>
    /// Same host as ApiBase and UpdateManifestBase; keep them in step.
    /// </summary>
    public const string ProductUrl = "https://pdf.garrobex.example";
}
