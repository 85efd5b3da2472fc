/*
 * Keeps user preferences in a JSON file under the app data folder and shares one loaded instance.
 * Current reads the file lazily under a lock and falls back to defaults. Save writes that same
 * instance back. AddRecent edits the recent list and then saves. Callers change properties on
 * Current and must call Save to persist them.
 */
using System.IO;
using System.Text.Json;

namespace DalraTor.Services;

/// <summary>The handful of convenience settings worth remembering between runs.</summary>
public sealed class Settings
{
    static readonly string PathOnDisk = Path.Combine(Log.AppDataDir, "settings.json");
    static readonly object Gate = new();
    static Settings? _current;

    public static Settings Current
    {
        get
        {
            lock (Gate)
            {
                // Only the first access reads the file, so later edits on disk are not picked up.
                if (_current is not null) return _current;
                try
                {
                    if (File.Exists(PathOnDisk))
                        _current = JsonSerializer.Deserialize<Settings>(File.ReadAllText(PathOnDisk));
                }
                catch (Exception ex) { Log.Warn($"Settings unreadable: {ex.Message}"); }
                // A missing file, a failed parse or a JSON null all end with a default instance,
                // which is then cached.
                return _current ??= new Settings();
            }
        }
    }

    public static void Save()
    {
        // Reading Current inside this lock takes Gate again on the same thread, which Monitor
        // allows.
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Log.AppDataDir);
                File.WriteAllText(PathOnDisk, JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex) { Log.Warn($"Settings not saved: {ex.Message}"); }
        }
    }

    public static void AddRecent(string path)
    {
        var list = Current.RecentFiles;
        // Removing matches without regard to case and then inserting at the front moves a repeated
        // path to the top instead of duplicating it. With 20 entries and a new path, the list
        // reaches 21 and the oldest entry is cut.
        list.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        list.Insert(0, path);
        if (list.Count > 20) list.RemoveRange(20, list.Count - 20);
        Save();
    }

    public List<string> RecentFiles { get; set; } = new();
    public double DefaultZoom { get; set; } = 1.0;
    public string DefaultFit { get; set; } = "Width";
    public bool ShowThumbnailsPane { get; set; }
    public int WindowWidth { get; set; } = 1280;
    public int WindowHeight { get; set; } = 860;

    public int? WindowX { get; set; }
    public int? WindowY { get; set; }
    public bool WindowMaximized { get; set; }

    /// <summary>Test builds only: lets an update that fails the signature check be installed anyway.</summary>
    public bool DevLicenseBypass { get; set; }
    public string UpdateChannel { get; set; } = "stable";
    public DateTime LastUpdateCheckUtc { get; set; } = DateTime.MinValue;
    public bool SendUsageData { get; set; } = true;
    public DateTime LastUsagePingUtc { get; set; } = DateTime.MinValue;
    public bool AskedDefaultHandler { get; set; }

    /// <summary>An RFC 3161 timestamp authority, so signatures stay valid once the certificate has lapsed.</summary>
    public string TimestampUrl { get; set; } = "http://timestamp.digicert.com";

    public bool TimestampSignatures { get; set; } = true;
}
