/*
 * Checks CrashStore from both ends. Build turns an exception and its context strings into a
 * CrashReport whose message and stack have personal folder paths and e-mail addresses replaced by
 * placeholders. Write stores that report as a crash-*.json file in a folder and cuts overlong text
 * to roughly MaxLength. The second test reads the file back with System.Text.Json, so the
 * CrashReport fields must round-trip through serialisation.
 */
using System.Text.Json;
using Garrobex.Deployment;

namespace Garrobex.Tests.Deployment;

/// <summary>Crash reports: what names a person is scrubbed, and a written report stays within its limit.</summary>
public sealed class CrashTests
{
    [Fact]
    public void BuildScrubsUserPathsAndAddresses()
    {
        // The message holds both a path under a user profile and an e-mail address, so both
        // placeholders must appear in the report.
        var ex = new IOException(@"Mail ana.lopez@example.com: could not open C:\Users\Ana Lopez\Documents\pay slip.pdf");

        // The context holds a path too, but it is kept exactly as given, which the later assertion
        // checks.
        var report = CrashStore.Build(ex, @"saving from D:\agent\src\DalraTor\Views\DocumentView.cs",
            "DEV", "3.1.0", "x64", "stable", "Windows 11");

        foreach (string text in new[] { report.message, report.stack })
        {
            Assert.Contains("<path>", text);
            Assert.Contains("<email>", text);
            // The comparison ignores case, so no piece of the name may survive in either casing.
            Assert.DoesNotContain("Ana", text, StringComparison.OrdinalIgnoreCase);
        }
        Assert.Equal(@"saving from D:\agent\src\DalraTor\Views\DocumentView.cs", report.context);
        Assert.Equal("System.IO.IOException", report.kind);
    }

    [Fact]
    public void WriteStoresTheReportWithinTheSizeLimit()
    {
        string folder = Path.Combine(Path.GetTempPath(), "garrobex-crash-" + Guid.NewGuid().ToString("N"));
        try
        {
            // A 100,000-character message forces truncation, and the empty context and OS strings
            // show that blank values are accepted.
            var report = CrashStore.Build(new InvalidOperationException(new string('x', 100_000)), "", "DEV", "3.1.0", "x64", "stable", "");
            CrashStore.Write(folder, report);

            string file = Assert.Single(Directory.GetFiles(folder, "crash-*.json"));
            var read = JsonSerializer.Deserialize<CrashReport>(File.ReadAllText(file))!;
            Assert.StartsWith("xxx", read.message);
            // The bound is MaxLength plus 20, which leaves room for a short suffix on text that
            // was cut.
            Assert.True(read.message.Length <= CrashStore.MaxLength + 20);
            Assert.True(read.stack.Length <= CrashStore.MaxLength + 20);
        }
        finally
        {
            // The recursive delete also removes the written report, and the check covers the case
            // where Write never created the folder.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}
