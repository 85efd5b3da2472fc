using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Garrobex.Licensing;

/// <summary>
/// A stable machine identifier. A licence token is issued for one device id, so a token copied to
/// another machine will not activate there — that is the whole of the per-device enforcement.
/// </summary>
public static class DeviceId
{
    /// <summary>
    /// Filled on first read and reused for the life of the process.
    /// </summary>
    private static string? _cached;

    public static string Current => _cached ??= Compute();

    /// <summary>
    /// A human-readable name for this device, recorded with the device roster.
    /// </summary>
    public static string DeviceName
    {
        get
        {
            try { return Environment.MachineName; }
            catch { return "PC"; }
        }
    }

    /// <summary>
    /// Builds "MachineGuid|SERIAL", hashes it and renders 16 characters in four dash-separated
    /// groups, XXXX-XXXX-XXXX-XXXX. A source that fails adds an empty string, not an exception.
    /// </summary>
    private static string Compute()
    {
        var s = new StringBuilder();
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                s.Append(key?.GetValue("MachineGuid") as string ?? "");
            }
        }
        catch { /* registry not readable */ }

        try
        {
            // Volume serial, raw — hashed below like everything else.
            var root = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
            s.Append('|').Append(VolumeSerial(root));
        }
        catch { /* drive query failed */ }

        // With neither source, s is at most "|", so every such machine would hash to the same id;
        // the machine name prevents that. A readable serial alone gives "|" plus 8 hex digits, 9
        // characters, and the name is then not added.
        if (s.Length < 8)
            s.Append('|').Append(Environment.MachineName);

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("garrobex-pdf-pro|" + s));
        const string alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ"; // no look-alike characters
        var sb = new StringBuilder();
        for (var i = 0; i < 16; i++)
        {
            if (i > 0 && i % 4 == 0) sb.Append('-');
            // Each of the first 16 hash bytes picks a character by remainder over the 31-character
            // alphabet: byte 200 gives 200 % 31 = 14, the letter G.
            sb.Append(alphabet[hash[i] % alphabet.Length]);
        }
        return sb.ToString();
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeInformation(string rootPath, StringBuilder? volumeName, int volumeNameSize,
        out uint serial, out uint maxComponentLength, out uint flags, StringBuilder? fsName, int fsNameSize);

    private static string VolumeSerial(string root)
    {
        if (!OperatingSystem.IsWindows()) return "";
        // "X8" pads to eight uppercase hex digits, so the length is fixed whatever the serial. On
        // failure an empty string is appended.
        return GetVolumeInformation(root, null, 0, out var serial, out _, out _, null, 0) ? serial.ToString("X8") : "";
    }
}
