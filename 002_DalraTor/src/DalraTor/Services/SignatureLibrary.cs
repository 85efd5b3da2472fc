using System.IO;

namespace DalraTor.Services;

/// <summary>
/// The signatures and initials this user has made before, stored as PNGs in the app data folder.
/// </summary>
public sealed record SavedSignature(string Path, SignatureKind Kind, DateTime Created)
{
    /// <summary>
    /// Cached after the first read, so a later change to the file on disk is not seen.
    /// </summary>
    byte[]? _png;
    /// <summary>The signature as PNG, read on demand and remembered.</summary>
    public byte[] Png => _png ??= File.ReadAllBytes(Path);
}

public static class SignatureLibrary
{
    static string Folder => Path.Combine(Log.AppDataDir, "signatures");

    /// <summary>How many of each kind are kept; older ones are deleted when a new one is saved.</summary>
    const int KeepPerKind = 12;

    /// <summary>
    /// Newest first by file write time. Only files named with the initials- or signature- prefix
    /// count. A listing error is logged and returns whatever was collected before it.
    /// </summary>
    public static IReadOnlyList<SavedSignature> List()
    {
        var items = new List<SavedSignature>();
        try
        {
            if (!Directory.Exists(Folder)) return items;
            foreach (var path in Directory.GetFiles(Folder, "*.png"))
            {
                var name = System.IO.Path.GetFileName(path);
                var kind = name.StartsWith("initials-", StringComparison.OrdinalIgnoreCase) ? SignatureKind.Initials
                         : name.StartsWith("signature-", StringComparison.OrdinalIgnoreCase) ? SignatureKind.Signature
                         : (SignatureKind?)null;
                if (kind is not null) items.Add(new SavedSignature(path, kind.Value, File.GetLastWriteTime(path)));
            }
        }
        catch (Exception ex) { Log.Warn($"Signatures could not be listed: {ex.Message}"); }
        return items.OrderByDescending(s => s.Created).ToList();
    }

    public static IReadOnlyList<SavedSignature> List(SignatureKind kind) => List().Where(s => s.Kind == kind).ToList();

    /// <summary>The newest saved signature of the kind, or null when there is none.</summary>
    public static SavedSignature? Newest(SignatureKind kind) => List(kind).FirstOrDefault();

    public static SavedSignature Add(byte[] png, SignatureKind kind)
    {
        Directory.CreateDirectory(Folder);
        // The lowercased kind is the prefix that List uses to recognise the kind again. The GUID
        // keeps names unique.
        var path = System.IO.Path.Combine(Folder, $"{kind.ToString().ToLowerInvariant()}-{Guid.NewGuid():N}.png");
        File.WriteAllBytes(path, png);
        Trim(kind);
        // Integer division: a 900-byte PNG is logged as 0 KB.
        Log.Info($"Saved a {kind.ToString().ToLowerInvariant()} ({png.Length / 1024} KB).");
        return new SavedSignature(path, kind, DateTime.Now);
    }

    public static void Remove(SavedSignature signature)
    {
        try { File.Delete(signature.Path); }
        catch (Exception ex) { Log.Warn($"A signature could not be deleted: {ex.Message}"); }
    }

    static void Trim(SignatureKind kind)
    {
        // With 13 saved, Skip(12) leaves only the oldest, and that one is deleted.
        foreach (var old in List(kind).Skip(KeepPerKind)) Remove(old);
    }
}
