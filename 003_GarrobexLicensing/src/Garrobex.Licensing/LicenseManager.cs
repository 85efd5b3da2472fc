using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garrobex.Licensing;

/// <summary>
/// The server's answer to an activate / refresh / deactivate call.
/// </summary>
public sealed class ActivationResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("token")] public string? Token { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
}

/// <summary>
/// Holds the licence token and decides, on every question the application asks, whether a paid feature may run.
///
/// It never assumes an answer. Every check re-verifies the signature against the embedded public key, compares the
/// device id, and reads the expiry — the same code path the moment the application opens and after every
/// background refresh. There is no "licensed" flag anyone can flip in a registry value: the only way to change the
/// outcome is to present a token the issuer signed.
/// </summary>
public sealed class LicenseManager
{
    private readonly HttpClient _http;
    private readonly string _apiBase;
    private readonly string _tokenPath;
    private readonly ECDsa _publicKey;
    private readonly Func<bool> _bypass;
    private readonly Func<DateTimeOffset> _clock;
    private readonly string _deviceId;

    /// <summary>
    /// Always replaced whole, never mutated, so a reader holding one sees a consistent snapshot.
    /// </summary>
    private LicenseInfo _current;

    /// <summary>
    /// Raised after every refresh (and after activation), on whichever thread completed it. The host is
    /// responsible for marshalling to its UI thread.
    /// </summary>
    public event Action<LicenseInfo>? Changed;

    /// <param name="storeDir">Directory owned by this manager, stores <c>license.json</c>.</param>
    /// <param name="publicKeySpkiBase64">The verification key embedded in the application.</param>
    /// <param name="bypass">Evaluated per check; when it returns true, licensing is not enforced.</param>
    public LicenseManager(string storeDir, string publicKeySpkiBase64, Func<bool> bypass,
        string apiBase = "https://pdf.licence-server.example/api/v1", HttpClient? http = null, Func<DateTimeOffset>? clock = null,
        string? deviceId = null)
    {
        // The 20-second timeout applies only to the client created here; a supplied client keeps
        // its own settings.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // Trimmed so actions join with a single slash, ".../v1" + "/" + "activate".
        _apiBase = apiBase.TrimEnd('/');
        _tokenPath = Path.Combine(storeDir, "license.json");
        _publicKey = LicenseToken.PublicKeyFromBase64(publicKeySpkiBase64);
        _bypass = bypass;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);

        // A supplied id lets tests pin the identity; otherwise the computed machine id is used.
        _deviceId = deviceId ?? Garrobex.Licensing.DeviceId.Current;

        // LoadToken also restores LastRefreshAttempt, so it runs before anything reads that.
        Token = LoadToken();
        _current = Evaluate(Token);
    }

    public LicenseInfo Current => _current;
    public string DeviceId => _deviceId;
    public string? Token { get; private set; }

    /// <summary>
    /// When a token was last adopted or a refresh was last attempted. Drives the 20-hour automatic refresh.
    /// </summary>
    public DateTimeOffset LastRefreshAttempt { get; private set; }

    private string? LoadToken()
    {
        try
        {
            if (!File.Exists(_tokenPath)) return null;
            var stored = JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(_tokenPath));
            // A record without LastRefresh leaves the minimum date, which makes the next automatic
            // refresh due at once.
            LastRefreshAttempt = stored?.LastRefresh ?? default;
            return stored?.Token;
        }
        catch
        {
            // A corrupt or unreadable file is a signed-out state, not an error to surface.
            return null;
        }
    }

    private void SaveToken(string? token)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_tokenPath)!);
            if (token == null)
            {
                // Null deletes the file rather than writing an empty record, so LoadToken then
                // sees the signed-out state.
                if (File.Exists(_tokenPath)) File.Delete(_tokenPath);
                return;
            }

            // LastRefreshAttempt is stored with the token, so callers set it before saving.
            var stored = new StoredLicense { Token = token, LastRefresh = LastRefreshAttempt };
            File.WriteAllText(_tokenPath, JsonSerializer.Serialize(stored));
        }
        catch
        {
            // Losing the cached token means an online activation next launch, not a crash at startup.
        }
    }

    /// <summary>
    /// Verifies a token against, in order: the bypass, our public key, the device id, and the clock.
    /// This is the only function that decides whether the application may run. <paramref name="token"/> is taken
    /// as an argument so a candidate token can be tested without being adopted; <see cref="Current"/> is set from
    /// the held token only.
    /// </summary>
    public LicenseInfo Evaluate(string? token)
    {
        // Checked first and on every call. The payload is still verified for display, but the
        // status passes regardless.
        if (_bypass())
        {
            return new LicenseInfo
            {
                Status = LicenseStatus.Bypassed,
                Payload = token == null ? null : LicenseToken.Verify(token, _publicKey),
                Message = "Development mode: licensing is not enforced.",
            };
        }

        // Whitespace-only counts as no token.
        if (string.IsNullOrWhiteSpace(token))
            return new LicenseInfo { Status = LicenseStatus.Unlicensed, Message = "This device is not signed in." };

        var payload = LicenseToken.Verify(token, _publicKey);
        if (payload == null)
            return new LicenseInfo { Status = LicenseStatus.Invalid, Payload = LicenseToken.PeekUnverified(token), Message = "The licence token is invalid." };

        // "*" accepts any device; otherwise ids compare case-insensitively.
        if (payload.DeviceId != "*"
            && !string.Equals(payload.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase))
        {
            return new LicenseInfo
            {
                Status = LicenseStatus.DeviceMismatch,
                Payload = payload,
                Message = "This licence token was issued for another device.",
            };
        }

        // Read once so every comparison below uses the same instant.
        var now = _clock();

        // The subscription decides first, because it is the harder fact. A token minted before the end of the
        // subscription is still cryptographically valid inside its grace window, so checking the clock alone would
        // keep a lapsed customer working — which is precisely what the grace window must not do past the subscription.
        if (payload.SubscriptionEndUtc is { } subEnd && now > subEnd.AddDays(payload.GraceDays))
        {
            return new LicenseInfo
            {
                Status = LicenseStatus.Expired,
                Payload = payload,
                Message = $"The subscription ended on {subEnd.LocalDateTime:yyyy-MM-dd}.",
            };
        }

        // Comparisons are inclusive. With expiry on day 0 and GraceDays 7, the token is Licensed
        // through day 0, Grace through day 7, Expired after.
        if (now <= payload.ExpiresAtUtc)
            return new LicenseInfo { Status = LicenseStatus.Licensed, Payload = payload };

        if (now <= payload.ExpiresAtUtc.AddDays(payload.GraceDays))
        {
            return new LicenseInfo
            {
                Status = LicenseStatus.Grace,
                Payload = payload,
                Message = $"The licence could not be renewed; it keeps working until {payload.ExpiresAtUtc.AddDays(payload.GraceDays).LocalDateTime:yyyy-MM-dd}. Connect to the internet to renew.",
            };
        }

        // Past both windows. With GraceDays 0 this follows directly after the expiry instant.
        return new LicenseInfo
        {
            Status = LicenseStatus.Expired,
            Payload = payload,
            Message = "The licence has expired. Connect to the internet to renew it or enter a new key.",
        };
    }

    /// <summary>
    /// Re-reads the clock and re-verifies the held token. Cheap and local, no network.
    /// </summary>
    public LicenseInfo Refresh()
    {
        // Changed fires even when the status has not changed.
        _current = Evaluate(Token);
        Changed?.Invoke(_current);
        return _current;
    }

    /// <summary>
    /// Accepts a pasted token without contacting anyone. Every successful online activation, sign-in and refresh
    /// also ends here.
    /// </summary>
    public LicenseInfo ActivateOffline(string token)
    {
        // Trimmed so pasted whitespace and line breaks neither break verification nor land in the
        // file.
        token = token.Trim();
        var info = Evaluate(token);
        if (_bypass()) info = new LicenseInfo { Status = LicenseStatus.Bypassed, Payload = LicenseToken.Verify(token, _publicKey), Message = info.Message };

        // A token that fails verification is rejected here and now rather than written to disk — the file is user
        // space and would otherwise accept anything a user typed into it.
        var payload = LicenseToken.Verify(token, _publicKey);
        if (payload == null)
            return new LicenseInfo { Status = LicenseStatus.Invalid, Message = "This is not a valid licence token." };
        // Only signature and device gate adoption; a correctly signed but expired token is still
        // adopted and then evaluates as Grace or Expired.
        if (payload.DeviceId != "*"
            && !string.Equals(payload.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase))
        {
            return new LicenseInfo
            {
                Status = LicenseStatus.DeviceMismatch,
                Payload = payload,
                Message = $"This token is for device {payload.DeviceId}; this device is {_deviceId}.",
            };
        }

        Token = token;
        // Set before SaveToken so the stored record carries it, postponing the next automatic
        // refresh by 20 hours.
        LastRefreshAttempt = _clock();
        SaveToken(token);
        _current = Evaluate(token);
        Changed?.Invoke(_current);
        return _current;
    }

    /// <summary>
    /// Signs in with an email and password and installs the token the server issues for this device.
    /// </summary>
    public async Task<LicenseInfo> SignInAsync(string email, string password, string appVersion, CancellationToken ct = default)
    {
        email = email.Trim();
        var response = await PostAsync("login", new { email, password, device = _deviceId, name = Garrobex.Licensing.DeviceId.DeviceName, version = appVersion }, ct);
        // On failure the current status and payload are echoed with a new message; Current is not
        // replaced and Changed is not raised.
        if (response is null)
            return new LicenseInfo { Status = _current.Status, Payload = _current.Payload, Message = "The licence server could not be reached. Check your internet connection and try again." };
        if (!response.Ok || string.IsNullOrEmpty(response.Token))
            return new LicenseInfo { Status = _current.Status, Payload = _current.Payload, Message = response.Message ?? response.Error ?? "Sign-in was refused." };

        return ActivateOffline(response.Token!);
    }

    /// <summary>
    /// Asks for a password-reset mail. The returned message is whatever to show the person, or null when the
    /// server could not be reached.
    /// </summary>
    public async Task<string?> RequestPasswordResetAsync(string email, CancellationToken ct = default)
    {
        var response = await PostAsync("forgot", new { email = email.Trim() }, ct);
        if (response is null) return null;
        return response.Message ?? (response.Ok ? "Check your email." : "That did not work. Try again in a moment.");
    }

    /// <summary>
    /// Contacts the server, which issues a token bound to this device. On success the token is adopted immediately
    /// and persisted; on failure the licence state is left untouched and <c>Message</c> carries the reason.
    /// </summary>
    public async Task<LicenseInfo> ActivateAsync(string licenseKey, string appVersion, CancellationToken ct = default)
    {
        // Keys are sent upper-case whatever case was typed.
        licenseKey = licenseKey.Trim().ToUpperInvariant();
        var response = await PostAsync("activate", new { license_key = licenseKey, device_id = _deviceId, device_name = Garrobex.Licensing.DeviceId.DeviceName, app_version = appVersion }, ct);

        if (response is null)
            return new LicenseInfo { Status = _current.Status, Payload = _current.Payload, Message = "The licence server could not be reached. Check your internet connection and try again." };

        if (!response.Ok || string.IsNullOrEmpty(response.Token))
            return new LicenseInfo { Status = _current.Status, Payload = _current.Payload, Message = response.Message ?? response.Error ?? "Activation was refused." };

        return ActivateOffline(response.Token!);
    }

    /// <summary>
    /// At most once per 20 hours: renew the held token. Returns true when the renewed token is held.
    /// </summary>
    public async Task<bool> RefreshIfDueAsync(string appVersion, bool force = false, CancellationToken ct = default)
    {
        // Nothing to renew without a token, and under bypass no network call is made.
        if (Token == null || _bypass()) return false;

        var now = _clock();
        // A last attempt 19 hours ago returns false here; at 20 hours or more, or with force, the
        // call proceeds.
        if (!force && now - LastRefreshAttempt < TimeSpan.FromHours(20)) return false;

        // Recorded before the call so a slow or failing network does not turn into a request per second.
        LastRefreshAttempt = now;
        SaveToken(Token);

        var response = await PostAsync("refresh", new { token = Token, device_id = _deviceId, app_version = appVersion }, ct);
        // Offline leaves the held token and Current untouched.
        if (response is null) return false;

        if (response.Ok && !string.IsNullOrEmpty(response.Token))
        {
            // The renewed token passes through the same verification as a pasted one.
            ActivateOffline(response.Token!);
            return true;
        }

        // A hard refusal means the held token is no longer good.
        if (response.Error is "revoked" or "unknown_license" or "device_removed")
        {
            // Only these three codes discard the token; any other refusal, including "empty",
            // keeps it held until expiry and grace run out.
            Token = null;
            SaveToken(null);
            _current = new LicenseInfo { Status = LicenseStatus.Unlicensed, Message = response.Message ?? "The licence was revoked." };
            Changed?.Invoke(_current);
        }

        return false;
    }

    /// <summary>
    /// Releases this device's seat server-side and then forgets the token locally. The local half runs even if the
    /// network half fails.
    /// </summary>
    public async Task<LicenseInfo> DeactivateAsync(CancellationToken ct = default)
    {
        // The server's answer is ignored; the local sign-out below runs either way.
        if (Token != null)
            await PostAsync("deactivate", new { token = Token, device_id = _deviceId }, ct);

        Token = null;
        SaveToken(null);
        // Yields Unlicensed, or Bypassed when bypass is on.
        _current = Evaluate(null);
        Changed?.Invoke(_current);
        return _current;
    }

    /// <summary>
    /// Returns null when the network, DNS, TLS or timeout fails — every caller treats that as "keep running on the
    /// held token", which the grace window exists to make safe. A response that arrived but was not JSON also yields
    /// null rather than throwing, for the same reason: a captive portal must not crash the host.
    /// </summary>
    private async Task<ActivationResponse?> PostAsync(string action, object body, CancellationToken ct)
    {
        try
        {
            // A non-success status still has its body parsed; callers go by Ok, not the HTTP
            // status.
            using var response = await _http.PostAsJsonAsync(_apiBase + "/" + action, body, ct);
            var text = await response.Content.ReadAsStringAsync(ct);
            // An empty body becomes a refusal carrying the status code, distinct from the null
            // that means offline.
            if (string.IsNullOrWhiteSpace(text))
                return new ActivationResponse { Ok = false, Error = "empty", Message = $"Server returned {(int)response.StatusCode}." };
            // A JSON "null" body deserializes to null and reads as offline; malformed JSON and
            // cancellation via ct throw and are caught below.
            return JsonSerializer.Deserialize<ActivationResponse>(text);
        }
        catch (Exception)
        {
            // No connection, DNS failure, TLS error, timeout: all the same to the caller — offline.
            return null;
        }
    }

    /// <summary>
    /// Serialized with default property names "Token" and "LastRefresh"; renaming either makes
    /// existing files load as signed out.
    /// </summary>
    private sealed class StoredLicense
    {
        public string? Token { get; set; }
        public DateTimeOffset LastRefresh { get; set; }
    }
}
