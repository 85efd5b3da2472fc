using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Garrobex.Deployment;

/// <summary>
/// A crash report, as it is handed to the API and stored until somebody reads it
/// (API.md §5.5, §5.6). A crash is only worth something to us if it names this
/// architecture's build and that version.
/// </summary>
public sealed class CrashReport
{
    /// <summary>
    /// Set when the report object is built, so it is the time of the crash, not the time it is sent
    /// on a later start.
    /// </summary>
    public string at      { get; set; } = DateTimeOffset.UtcNow.ToString("o");
    public string device  { get; set; } = "";
    public string version { get; set; } = "";
    public string arch    { get; set; } = "";
    public string channel { get; set; } = "";
    public string os      { get; set; } = "";
    public string kind    { get; set; } = "";
    public string message { get; set; } = "";
    public string stack   { get; set; } = "";
    public string context { get; set; } = "";
}

/// <summary>
/// Keeps an exception from a crashed session around until the next run can publish it.
/// The writing is mechanical on purpose: there is nothing to talk to while the program
/// is dying, and a crash report that needed the server to be up would be lost exactly
/// when it is wanted. What is written is sent the next time the program starts.
/// </summary>
public static class CrashStore
{
    /// <summary>One stored exception never grows past this, however its stack is built.
    /// A report that is larger than the server's limit cannot be sent at all.</summary>
    public const int MaxLength = 60000;

    // Markers that tell a stack frame of this program from one of somebody else's
    // library: a line that contains no path of ours is a framework frame, and stays.
    private static readonly string[] OwnSourceMarkers = ["\\src\\Garrobex", "\\src\\DalraTor", "\\tools\\Xfa"];

    // A path is cut starting where its folder structure begins and never ends at a
    // character that cannot end a file name: Windows drive paths and UNC shares,
    // both of which are allowed to carry a space inside one component.
    private static readonly Regex PathLike = new(
        @"(?<![\w\\])(?:[A-Za-z]:\\|\\\\)(?:[^\\/:*?""<>|\r\n]+\\)*[^\\/:*?""<>|\r\n]*",
        RegexOptions.Compiled);

    private static readonly Regex EmailLike = new(@"[\w.+-]+@[\w-]+\.[\w.-]+", RegexOptions.Compiled);

    /// <summary>Removes what names a person: the path an error was raised at, which is
    /// where a signed-in Windows account shows up, and any address a library printed
    /// into a message. What is our own source path stays, because that is the part
    /// that identifies anything.</summary>
    public static string Scrub(string? text)
    {
        // Null and empty both give "", so every scrubbed field of a report is a string.
        if (string.IsNullOrEmpty(text)) return "";

        // A path that names one of our source folders stays and any other becomes "<path>": a
        // frame under "D:\build\src\Garrobex\App.cs" is kept, one under
        // "C:\Users\...\AppData\x.dll" is not.
        string s = PathLike.Replace(text, m =>
        {
            // What is ours to keep is a path that names one of our source folders. A
            // path that names anybody else's machine is the whole point of the rule.
            bool ours = OwnSourceMarkers.Any(marker => m.Value.Contains(marker, StringComparison.OrdinalIgnoreCase));
            return ours ? m.Value : "<path>";
        });
        // Runs after the paths are replaced, so an address is looked for only in what survived the
        // path rule.
        s = EmailLike.Replace(s, "<email>");

        // The result can be MaxLength plus the length of the truncation marker, never more.
        return s.Length <= MaxLength ? s : s[..MaxLength] + "\n… (truncated)";
    }

    /// <summary>An exception and everything under it, innermost last, with the lines the
    /// thrower recorded. Kept per report so a session that died twice is two reports.</summary>
    public static string Flatten(Exception ex)
    {
        var sb = new StringBuilder();
        // Outermost exception first, each cause after it, separated by a marker line.
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            sb.Append(e.GetType().FullName).Append(": ").AppendLine(e.Message);
            // An exception that was created but never thrown has no stack trace.
            sb.AppendLine(e.StackTrace ?? "  (no stack)");
            if (e.InnerException != null) sb.AppendLine("--- caused by ---");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Only message, stack and context go through Scrub; the type name and the caller's device,
    /// version, arch, channel and os are stored as given.
    /// </summary>
    public static CrashReport Build(Exception ex, string context, string device, string version, string arch, string channel, string os)
        => new()
        {
            device = device, version = version, arch = arch, channel = channel, os = os,
            kind = ex.GetType().FullName ?? ex.GetType().Name,
            message = Scrub(ex.Message),
            stack = Scrub(Flatten(ex)),
            context = Scrub(context),
        };

    /// <summary>Stores a report for the next run. A folder that cannot be written loses
    /// the report quietly: storing it must never be what raises.</summary>
    public static void Write(string folder, CrashReport report)
    {
        try
        {
            Directory.CreateDirectory(folder);
            // The "crash-" prefix and ".json" suffix are what SendPendingAsync looks for; the tick
            // remainder keeps two reports in the same second apart.
            string name = $"crash-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Environment.TickCount64 % 10000}.json";
            File.WriteAllText(Path.Combine(folder, name),
                JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = false }),
                Encoding.UTF8);
        }
        catch
        {
            // nothing can be said here that would be written anywhere worth reading
        }
    }

    /// <summary>Sends what is stored to the API's /crash, keeping only the newest few
    /// around: a loop that dies on every start must not fill the disk. Returns how many
    /// reports the server took.</summary>
    public static async Task<int> SendPendingAsync(string folder, System.Net.Http.HttpClient http, string apiBase, int keep = 20, CancellationToken ct = default)
    {
        int sent = 0;
        if (!Directory.Exists(folder)) return 0;

        FileInfo[] files;
        try { files = new DirectoryInfo(folder).GetFiles("crash-*.json"); }
        catch { return 0; }

        // Oldest first by creation time, so Take removes the oldest and Skip leaves the newest: 25
        // files with keep 20 deletes five and sends twenty.
        var ordered = files.OrderBy(f => f.CreationTimeUtc).ToList();
        foreach (var old in ordered.Take(Math.Max(0, ordered.Count - keep))) { try { old.Delete(); } catch { } }

        foreach (var file in ordered.Skip(Math.Max(0, ordered.Count - keep)))
        {
            string json;
            try { json = await File.ReadAllTextAsync(file.FullName, ct); }
            catch { continue; }

            // A file this large is never sent: it is removed instead.
            if (json.Length > 200_000) { try { file.Delete(); } catch { } continue; }

            try
            {
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using HttpResponseMessage res = await http.PostAsync(apiBase.TrimEnd('/') + "/crash", content, ct);
                // A report the server took but that could not be deleted is sent again on the next
                // start.
                if (res.IsSuccessStatusCode) { try { file.Delete(); } catch { } sent++; continue; }

                // The server refused this report, and a report that is bad is still bad on
                // the next start: dropping it is the only way it stops being sent again.
                if (res.StatusCode == System.Net.HttpStatusCode.BadRequest) { try { file.Delete(); } catch { } continue; }
            }
            catch
            {
                // Any failure, cancellation included, stops the loop; a status other than success
                // or 400 leaves the file in place and moves on to the next one.
                break; // no network yet: the rest waits for the next start as well
            }
        }
        return sent;
    }
}
