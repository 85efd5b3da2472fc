namespace DalraTor.Services;

/// <summary>Plain-file log under %LOCALAPPDATA%\DalraTor\logs. It must never throw and
/// must never leave the file open between calls.</summary>
public static class Log
{
    public static string AppDataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalraTor");
    /// <summary>
    /// The date is fixed when the class is first used. A process that runs past midnight keeps
    /// writing to the file of the day it started.
    /// </summary>
    private static readonly string LogPath = Path.Combine(AppDataDir, "logs", $"app-{DateTime.Now:yyyyMMdd}.log");
    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message)
    {
        var line = $"{DateTime.Now:HH:mm:ss.fff} {level} {message}";
        // The lock keeps lines from concurrent callers apart. The folder is recreated on every
        // call, so logging resumes if it is deleted while running.
        try { lock (Gate) { Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!); File.AppendAllText(LogPath, line + Environment.NewLine); } }
        catch { /* logging must never be the thing that breaks the app */ }
    }
}
