using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Text.Json.Serialization;

namespace Garrobex.Deployment;

/// <summary>
/// What is known while a package is being fetched. <see cref="Attempt"/> and
/// <see cref="Retrying"/> are set while a broken connection is being patched over,
/// so the caller can say "retrying" instead of "stopped" — the old code froze at
/// the old percentage and looked dead.
/// </summary>
public sealed record DownloadProgress(long Done, long Total, double BytesPerSecond, int Attempt, string? Retrying);

/// <summary>
/// Downloads an update package (UPDATES.md §3) over one connection at a time,
/// carrying on from where a broken connection stopped, so the loss of a connection
/// puts back only the bytes that connection never got.
/// </summary>
public static class ResumableDownload
{
    /// <summary>How long a connection may deliver nothing before it is treated as dead:
    /// a line that dies silently would otherwise hold the download forever.</summary>
    public static TimeSpan StallTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>How many connections are tried before the download gives up.</summary>
    public static int MaxConnections { get; set; } = 12;

    /// <summary>Pauses between passes, because a line that just refused a connection
    /// will refuse the next one too: it wants a moment, and hammering it back is what
    /// produced the old "Failed to fetch" in the first place.</summary>
    public static Func<int, TimeSpan> Backoff { get; set; }
        = attempt => TimeSpan.FromSeconds(Math.Min(60, 2 * attempt * attempt));

    public static async Task<string> RunAsync(
        HttpClient http,
        UpdatePackage pkg,
        string destination,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        string part = destination + ".part";

        // The partial file is only worth anything for the exact release it belongs
        // to: another version's bytes concatenated here would pass no hash check.
        string ownerFile = part + ".sha256";
        string? owner = File.Exists(ownerFile) ? File.ReadAllText(ownerFile).Trim() : null;
        bool ownedByOtherRelease = File.Exists(part)
                                   && !string.Equals(owner, pkg.Sha256, StringComparison.OrdinalIgnoreCase);
        // A part with no owner file counts as another release's, and is deleted.
        if (ownedByOtherRelease) File.Delete(part);

        // Written before any byte is fetched, so a part left behind by a crash is always tied to
        // the release it was started for.
        File.WriteAllText(ownerFile, pkg.Sha256);

        long expected = pkg.Size;
        string? last = null;
        int attempt = 1;
        while (true)
        {
            ct.ThrowIfCancellationRequested();

            long have = File.Exists(part) ? new FileInfo(part).Length : 0;
            if (expected > 0 && have > expected)
            {
                // More on disk than the release holds: bytes nothing owns. Starting again
                // is the only safe move.
                File.Delete(part);
                have = 0;
            }
            // The size alone ends the loop; the hash check below still decides whether the file is
            // kept.
            if (expected > 0 && have == expected) break;   // an earlier pass is already the whole file

            try
            {
                await FetchAsync(http, pkg.Url, part, have, expected, attempt, progress, ct);
                // The server closed the stream early: the next pass carries on from there.
                if (expected <= 0 || new FileInfo(part).Length == expected) break;
                last = "the connection closed before the end of the file";
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                last = $"no data for {StallTimeout.TotalSeconds:0} seconds";
            }
            catch (HttpRequestException ex) { last = ex.Message; }
            catch (IOException ex)          { last = ex.Message; }

            // With the default of 12, an IOException follows the twelfth failed connection, and
            // the part stays on disk for the next call.
            if (attempt >= MaxConnections)
            {
                throw new IOException(
                    $"The download did not finish after {attempt} connections ({last}). " +
                    "What has arrived is kept, and the next attempt carries on from there.");
            }

            // What has arrived is kept, and the reason it stopped is reported:
            // the percentage is not restarted, it is re-reached.
            long keptSoFar = File.Exists(part) ? new FileInfo(part).Length : 0;
            // The speed is reported as zero while the pass is waiting to be retried.
            progress?.Report(new DownloadProgress(keptSoFar, expected, 0, attempt, last));
            // Default waits: attempt 1 is 2 s, 2 is 8 s, 3 is 18 s, 4 is 32 s, 5 is 50 s, and from
            // 6 on the cap of 60 s.
            await Task.Delay(Backoff(attempt), ct);
            attempt++;
        }

        // We are verifying what the manifest promised, not inventing a trust anchor
        string actual = UpdateChecker.Sha256File(part);
        if (!actual.Equals(pkg.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(part);
            throw new InvalidOperationException($"Downloaded file hash {actual} does not match the manifest ({pkg.Sha256}).");
        }

        // Move throws when the destination exists, and a stale file from an earlier
        // attempt is not what we have just asked for.
        if (File.Exists(destination)) File.Delete(destination);
        File.Move(part, destination);
        try { File.Delete(ownerFile); } catch { }
        return destination;
    }

    /// <summary>
    /// One pass of the transfer, opened from where <paramref name="part"/> currently
    /// ends, until the end of the file or until a connection drops. Nothing here gives
    /// up on the file: the caller decides what a failure means.
    /// </summary>
    private static async Task FetchAsync(HttpClient http, string url, string part,
        long have, long expected, int attempt, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        // The connection counts as dead when nothing has arrived for the stall timeout.
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
        idle.CancelAfter(StallTimeout);

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);

        using HttpResponseMessage response = await http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, idle.Token);

        // The IOException is caught by RunAsync and the next pass starts from zero, because the
        // part is gone.
        if (have > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            // What is on disk does not fit the file the server has: the part is suspect,
            // and nothing may be connected to what comes next.
            File.Delete(part);
            throw new IOException("the server would not resume from where the download stopped");
        }

        // A client error will not change on the next attempt: the only thing to say is
        // which code it was. The 408 and 429 cases are the two that do clear.
        int status = (int)response.StatusCode;
        // This exception is not caught by RunAsync, so it ends the download at once; 408, 429 and
        // 5xx reach EnsureSuccessStatusCode, whose HttpRequestException is retried.
        if (status is >= 400 and < 500 and not 408 and not 429)
            throw new InvalidOperationException($"The update could not be downloaded: the server answered {status} for {url}.");
        response.EnsureSuccessStatusCode();

        // A server that does not honour the range is sent the whole file again:
        // appending that to what was on disk is exactly the old corruption.
        bool resumed = have > 0
                       && response.StatusCode == HttpStatusCode.PartialContent
                       && response.Content.Headers.ContentRange?.From == have;
        // With have reset, the file below is opened with Create, so the earlier bytes are
        // truncated, not appended to.
        if (!resumed) have = 0;

        // Without a manifest size the total is what is left plus what was kept: 4 MB resumed with
        // 6 MB in the response gives 10 MB.
        long total = expected > 0 ? expected : (response.Content.Headers.ContentLength ?? 0) + have;

        await using Stream body = await response.Content.ReadAsStreamAsync(idle.Token);
        await using FileStream file = new(part, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);

        var buffer = new byte[64 * 1024];
        var clock = Stopwatch.StartNew();
        long sinceLastReport = 0;
        TimeSpan lastReportAt = TimeSpan.Zero;

        while (true)
        {
            // CancelAfter restarts the timer, so the timeout measures the gap between reads, not
            // the length of the pass.
            idle.CancelAfter(StallTimeout);   // every read is proof of life
            int read = await body.ReadAsync(buffer, idle.Token);
            if (read == 0) break;
            // The write takes only the caller's token, so a slow disk is never counted as a
            // stalled connection.
            await file.WriteAsync(buffer.AsMemory(0, read), ct);
            have += read;
            sinceLastReport += read;

            // At most one report every 250 ms; the speed is the average over this pass, e.g. 3 MB
            // in 1.5 s is 2 MB/s, and the floor keeps a zero elapsed time from dividing by zero.
            if (progress != null && clock.Elapsed - lastReportAt > TimeSpan.FromMilliseconds(250))
            {
                lastReportAt = clock.Elapsed;
                progress.Report(new DownloadProgress(have, total,
                    sinceLastReport / Math.Max(0.001, clock.Elapsed.TotalSeconds), attempt, null));
            }
        }
        progress?.Report(new DownloadProgress(have, total,
            sinceLastReport / Math.Max(0.001, clock.Elapsed.TotalSeconds), attempt, null));
    }
}
