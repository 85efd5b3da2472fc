/*
 * Writes crash reports into a per-test temporary folder, sends them to the shared test server from
 * StubFixture, and checks what the server stored and what stayed on disk. The "stubs" collection
 * keeps these tests from running alongside the others that use that server, and Dispose deletes
 * the folder.
 */
using Garrobex.Deployment;

namespace Garrobex.Tests.Stubs;

/// <summary>Stored crash reports are sent to the intake stand-in, which keeps them; sent files are removed.</summary>
[Collection("stubs")]
public sealed class CrashUploadTests(StubFixture stub) : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "garrobex-crashes-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Counts files in the server's crash storage, or zero before that folder exists; comparing
    /// before and after lets reports left by earlier tests be ignored.
    /// </summary>
    private int Stored() => Directory.Exists(Path.Combine(stub.Storage, "crash"))
        ? Directory.GetFiles(Path.Combine(stub.Storage, "crash")).Length : 0;

    [Fact]
    public async Task PendingReportsAreSentAndOnlyTheNewestKept()
    {
        foreach (string message in new[] { "oldest", "middle", "newest" })
        {
            CrashStore.Write(_folder, CrashStore.Build(new InvalidOperationException(message), "", "DEV", "3.1.0", "x64", "stable", ""));
            // Spaces the three writes apart in time, so that oldest and newest differ.
            await Task.Delay(30);
        }
        int before = Stored();

        // keep: 2 sends only the two newest reports; all three files are gone afterwards, the
        // oldest without being sent.
        int sent = await CrashStore.SendPendingAsync(_folder, stub.Http, stub.BaseUrl + "/api/v1", keep: 2);

        Assert.Equal(2, sent);
        Assert.Empty(Directory.GetFiles(_folder));
        Assert.Equal(before + 2, Stored());
        string received = string.Concat(Directory.GetFiles(Path.Combine(stub.Storage, "crash")).Select(File.ReadAllText));
        Assert.Contains("newest", received);
        Assert.DoesNotContain("oldest", received);
    }

    [Fact]
    public async Task ReportTheIntakeRefusesIsDropped()
    {
        Directory.CreateDirectory(_folder);
        // A file named like a stored report but holding invalid JSON.
        File.WriteAllText(Path.Combine(_folder, "crash-20300101-000000-1.json"), "{ not json");

        // Nothing counts as sent, yet the file is still removed.
        Assert.Equal(0, await CrashStore.SendPendingAsync(_folder, stub.Http, stub.BaseUrl + "/api/v1"));
        Assert.Empty(Directory.GetFiles(_folder));
    }

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }
}
