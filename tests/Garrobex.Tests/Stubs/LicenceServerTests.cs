/*
 * Runs the licence manager against the shared test server, which turns down every request, and
 * checks the status, message and stored state the manager is left with. Each test gets its own
 * P-256 key and temporary directory. LicenceTests.Manager builds the manager from them, and
 * Dispose frees the key and deletes the directory.
 */
using System.Security.Cryptography;
using Garrobex.Licensing;
using Garrobex.Tests.Licensing;

namespace Garrobex.Tests.Stubs;

/// <summary>Sign in, activation, refresh and sign out against the licence stand-in, which refuses them all.</summary>
[Collection("stubs")]
public sealed class LicenceServerTests(StubFixture stub) : IDisposable
{
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "garrobex-licence-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// A new manager over the same directory reads what earlier ones saved, which is how later
    /// asserts see whether a token was kept.
    /// </summary>
    private LicenseManager Manager() => LicenceTests.Manager(_dir, _key, stub.BaseUrl + "/api/v1");

    [Fact]
    public async Task SignInActivateAndResetAreRefused()
    {
        var manager = Manager();

        var signIn = await manager.SignInAsync("ana@example.com", "secret", "3.1.0");
        var activation = await manager.ActivateAsync("vpp-2345-6789-abcd-efgh", "3.1.0");

        Assert.Equal((LicenseStatus.Unlicensed, "The e-mail address or password is not recognised."), (signIn.Status, signIn.Message));
        Assert.Equal((LicenseStatus.Unlicensed, "This licence key is not recognised."), (activation.Status, activation.Message));
        Assert.Equal("No account is registered with that e-mail address.", await manager.RequestPasswordResetAsync("ana@example.com"));
        Assert.Equal(LicenseStatus.Unlicensed, manager.Current.Status);
        // Refused calls write no licence file.
        Assert.False(File.Exists(Path.Combine(_dir, "license.json")));
    }

    [Fact]
    public async Task RefreshRefusedDropsTheTokenAndSignOutForgetsIt()
    {
        var manager = Manager();
        // A token signed with this test's key is accepted offline, which gives the manager a
        // licence to refresh.
        manager.ActivateOffline(LicenceTests.Token(_key));

        // force: true refreshes whether or not a refresh is due; the refusal leaves the manager
        // unlicensed with the server's message.
        Assert.False(await manager.RefreshIfDueAsync("3.1.0", force: true));
        Assert.Equal(LicenseStatus.Unlicensed, manager.Current.Status);
        Assert.Equal("This licence is not recognised, so it cannot be renewed.", manager.Current.Message);
        // A fresh manager finds no token, so the refused refresh removed the stored one.
        Assert.Null(Manager().Token);

        manager.ActivateOffline(LicenceTests.Token(_key));
        // Even with the server refusing, signing out leaves no stored token.
        var signedOut = await manager.DeactivateAsync();
        Assert.Equal(LicenseStatus.Unlicensed, signedOut.Status);
        Assert.Null(Manager().Token);
    }

    public void Dispose()
    {
        _key.Dispose();
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }
}
