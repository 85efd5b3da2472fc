using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garrobex.Licensing;

/// <summary>
/// The decoded body of a licence token. Field names are the signed wire format and must never be renamed without
/// issuing new tokens to everyone.
/// </summary>
public sealed class LicensePayload
{
    /// <summary>
    /// Initializers are what a token gets for any key its JSON omits, so changing one changes the
    /// meaning of tokens already issued.
    /// </summary>
    [JsonPropertyName("v")] public int Version { get; set; } = 1;
    [JsonPropertyName("lic")] public string LicenseId { get; set; } = "";
    [JsonPropertyName("sub")] public string Subject { get; set; } = "";
    [JsonPropertyName("plan")] public string Plan { get; set; } = "pro";

    /// <summary>The device this token is bound to, or "*" for any device.</summary>
    [JsonPropertyName("dev")] public string DeviceId { get; set; } = "*";

    /// <summary>Not enforced by the application. Kept in the signed payload so the allowance cannot be edited
    /// locally.</summary>
    [JsonPropertyName("max")] public int MaxDevices { get; set; } = 3;

    /// <summary>Unix seconds.</summary>
    [JsonPropertyName("iat")] public long IssuedAt { get; set; }

    /// <summary>Unix seconds.</summary>
    [JsonPropertyName("exp")] public long ExpiresAt { get; set; }

    /// <summary>When the subscription ends, Unix seconds. 0 or less when there is no subscription end.</summary>
    [JsonPropertyName("sub_exp")] public long SubscriptionEnd { get; set; }

    /// <summary>
    /// Days past <see cref="SubscriptionEnd"/>, and past the token's own expiry, during which the licence still works.
    /// </summary>
    [JsonPropertyName("grace")] public int GraceDays { get; set; }

    /// <summary>Which features this licence may use.</summary>
    [JsonPropertyName("features")] public List<string> Features { get; set; } = new() { "view", "organize", "forms", "edit", "ocr", "sign" };

    [JsonPropertyName("note")] public string? Note { get; set; }

    public DateTimeOffset IssuedAtUtc => DateTimeOffset.FromUnixTimeSeconds(IssuedAt);

    /// <summary>
    /// Unix seconds to UTC. ExpiresAt = IssuedAt + 86400 gives a token lasting one day; 0 gives the
    /// Unix epoch, already past for any current clock.
    /// </summary>
    public DateTimeOffset ExpiresAtUtc => DateTimeOffset.FromUnixTimeSeconds(ExpiresAt);

    /// <summary>
    /// Zero or negative means no subscription limit, and Evaluate then skips the subscription
    /// check.
    /// </summary>
    public DateTimeOffset? SubscriptionEndUtc =>
        SubscriptionEnd <= 0 ? null : DateTimeOffset.FromUnixTimeSeconds(SubscriptionEnd);
}
