using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace DalraTor.Services;

/// <summary>
/// Makes "open this PDF" reuse the window that is already open instead of starting a second one.
/// </summary>
/// <remarks>
/// The launching process allows the running instance to take the foreground, so the existing
/// window can come to the front when it receives the files.
/// </remarks>
public static class SingleInstance
{
    /// <summary>
    /// Kept in a static field so the mutex stays owned for the life of the process.
    /// </summary>
    static Mutex? _mutex;

    /// <summary>ASFW_ANY: any process may set the foreground window.</summary>
    const uint AsfwAny = uint.MaxValue;

    [DllImport("user32.dll")]
    static extern bool AllowSetForegroundWindow(uint processId);

    /// <summary>Per user, per console session, so fast-user-switching does not block the second user.</summary>
    static string Key => $"DalraTor.{WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName}.{System.Diagnostics.Process.GetCurrentProcess().SessionId}";
    static string PipeName => Key + ".open";

    public static bool TryBecomeFirst()
    {
        try
        {
            // Local\ scopes the name to the session. createdNew is false when another instance
            // already created it.
            _mutex = new Mutex(true, @"Local\" + Key, out var createdNew);
            return createdNew;
        }
        catch (Exception ex)
        {
            // Failing open keeps a window available; the worst case is a second window, not lost work.
            Log.Warn($"Single-instance check failed, carrying on as a separate window: {ex.Message}");
            return true;
        }
    }

    /// <summary>
    /// Hands this launch to the running instance. Returns false when no instance answered, so the
    /// caller opens a window of its own and no file is silently dropped.
    /// </summary>
    public static bool HandOff(IReadOnlyList<string> files)
    {
        // Six seconds in all, with each connect waiting up to one second, so a busy instance gets
        // several tries.
        var deadline = DateTime.UtcNow.AddSeconds(6);
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
                pipe.Connect(1000);
                // Called after connecting and before writing, so the listener can bring its window
                // forward when the files arrive.
                AllowSetForegroundWindow(AsfwAny);
                // The message is one JSON array of paths. The end of the stream marks the end of
                // the message, so the listener reads to the end.
                var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(files));
                pipe.Write(bytes, 0, bytes.Length);
                pipe.Flush();
                Log.Info($"Handed {files.Count} file(s) to the open window.");
                return true;
            }
            catch (TimeoutException) { /* the instance is busy right now; try again until the deadline */ }
            catch (IOException)
            {
                // A pipe instance vanishes briefly between connections; give it a moment.
                Thread.Sleep(200);
            }
            catch (Exception ex)
            {
                Log.Warn($"Hand-off failed: {ex.Message}");
                return false;
            }
        }
        Log.Warn("The open window did not answer; opening a window of our own instead.");
        return false;
    }

    /// <summary>Runs on a background thread in the running instance for the life of the process.</summary>
    public static void Listen(Action<IReadOnlyList<string>> onLaunch)
    {
        // Only one server instance exists at a time, so other clients time out or get an
        // IOException and retry in HandOff.
        var thread = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    // A server instance per connection, recreated immediately after each client.
                    using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly);
                    pipe.WaitForConnection();
                    using var reader = new StreamReader(pipe, Encoding.UTF8);
                    // A JSON null payload becomes an empty list; malformed data throws into the
                    // catch below.
                    var files = JsonSerializer.Deserialize<List<string>>(reader.ReadToEnd()) ?? new();
                    // Runs on this background thread, so any UI work must be marshalled by the
                    // callback.
                    onLaunch(files);
                }
                catch (Exception ex)
                {
                    Log.Warn($"Single-instance listener: {ex.Message}");
                    // A short pause so a persistent failure does not spin the loop.
                    Thread.Sleep(250);
                }
            }
        })
        { IsBackground = true, Name = "SingleInstance" };
        thread.Start();
    }
}
