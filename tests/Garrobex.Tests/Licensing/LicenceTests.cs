/*
 * Exercises LicenseManager with tokens built in the test itself. Each test creates a P-256 key
 * pair, gives the manager the public half as base64 SubjectPublicKeyInfo, and signs LicensePayload
 * objects with the private half through LicenseToken.Create. The manager runs on a fixed clock and
 * a fixed device id, so the expiry and device checks come out the same every time. Each test also
 * gets its own temp folder, which Dispose deletes. The verdicts cover a valid token, a forged one,
 * grace, expiry, an ended subscription and a foreign device, plus offline activation persisting to
 * license.json.
 */
using System.Security.Cryptography;
using Garrobex.Licensing;

namespace Garrobex.Tests.Licensing;

/// <summary>Licence verdicts and offline activation, with tokens signed by a key pair made here.</summary>
public sealed class LicenceTests : IDisposable
{
    /// <summary>
    /// Both the manager and the default tokens use this device id, so a token naming any other
    /// device must fail.
    /// </summary>
    internal const string Device = "TEST-DEVI-CE00-0001";
    /// <summary>
    /// This fixed instant is shared by the manager's clock and the token timestamps, so the offsets
    /// passed to Token decide every verdict.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2030, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "garrobex-licence-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The API base is a loopback address, and the clock and device id are injected, so the results
    /// do not depend on the machine running the tests.
    /// </summary>
    internal static LicenseManager Manager(string dir, ECDsa key, string apiBase = "http://127.0.0.1:9/api/v1")
        => new(dir, Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()), () => false, apiBase,
               clock: () => Now, deviceId: Device);

    /// <summary>
    /// By default a token is issued an hour before Now, expires a day after it, allows seven grace
    /// days and has no subscription end (0). For example, expiresIn of -2 days falls inside the
    /// 7-day grace, while -10 days falls outside it.
    /// </summary>
    internal static string Token(ECDsa key, long expiresIn = 86400, string device = Device, long subscriptionEnd = 0)
        => LicenseToken.Create(new LicensePayload
        {
            LicenseId = "L-1", Subject = "ana@example.com", DeviceId = device, GraceDays = 7,
            IssuedAt = Now.ToUnixTimeSeconds() - 3600, ExpiresAt = Now.ToUnixTimeSeconds() + expiresIn,
            SubscriptionEnd = subscriptionEnd, Features = ["view", "edit", "sign"],
        }, key);

    [Fact]
    public void NewStoreIsUnlicensedAndRefusesEditing()
    {
        var info = Manager(_dir, _key).Current;
        Assert.Equal(LicenseStatus.Unlicensed, info.Status);
        Assert.False(info.AllowsEditing);
        Assert.False(info.HasFeature("edit"));
    }

    [Theory]
    [InlineData("good", LicenseStatus.Licensed)]
    [InlineData("forged", LicenseStatus.Invalid)]
    [InlineData("in-grace", LicenseStatus.Grace)]
    [InlineData("past-grace", LicenseStatus.Expired)]
    [InlineData("subscription-ended", LicenseStatus.Expired)]
    [InlineData("other-device", LicenseStatus.DeviceMismatch)]
    public void TokenVerdict(string kind, LicenseStatus expected)
    {
        // A second key signs the forged token, so its signature cannot verify against the public
        // key the manager holds.
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string token = kind switch
        {
            "forged" => Token(otherKey),
            "in-grace" => Token(_key, expiresIn: -2 * 86400),
            "past-grace" => Token(_key, expiresIn: -10 * 86400),
            "subscription-ended" => Token(_key, subscriptionEnd: Now.ToUnixTimeSeconds() - 10 * 86400),
            "other-device" => Token(_key, device: "OTHE-RDEV-ICE0-0002"),
            _ => Token(_key),
        };

        var info = Manager(_dir, _key).Evaluate(token);

        Assert.Equal(expected, info.Status);
        // Features count only while the licence is usable. "sign" is granted for Licensed and
        // Grace and withheld for every other verdict, and a feature the token never listed is
        // absent in all cases.
        Assert.Equal(expected is LicenseStatus.Licensed or LicenseStatus.Grace, info.HasFeature("sign"));
        Assert.False(info.HasFeature("ocr"));
    }

    [Fact]
    public void OfflineActivationIsStoredAndReadBack()
    {
        var first = Manager(_dir, _key);
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A token signed by another key is rejected, and nothing is written to the store.
        Assert.Equal(LicenseStatus.Invalid, first.ActivateOffline(Token(otherKey)).Status);
        Assert.False(File.Exists(Path.Combine(_dir, "license.json")));

        string token = Token(_key);
        // The leading space and the trailing newline are trimmed before verification, since the
        // token stored afterwards equals the bare one.
        Assert.Equal(LicenseStatus.Licensed, first.ActivateOffline(" " + token + "\n").Status);

        // A fresh manager over the same folder loads the saved token, which shows that the
        // activation persisted.
        var second = Manager(_dir, _key);
        Assert.Equal(LicenseStatus.Licensed, second.Current.Status);
        Assert.Equal(token, second.Token);
    }

    public void Dispose()
    {
        _key.Dispose();
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }
}
