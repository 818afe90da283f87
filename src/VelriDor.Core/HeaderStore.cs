using System.Text.Json;

namespace VelriDor.Core;

/// <summary>A loaded header, and whether it came from header.json.bak because header.json was unreadable.</summary>
public sealed record HeaderLoadResult(Header Header, bool FromBackup);

/// <summary>Reads and writes header.json, keeping header.json.bak beside it as a second copy.</summary>
public static class HeaderStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// Throws MetaCorrupt when neither copy can be read, and UnsupportedVersion for a header written
    /// by a newer format.
    /// </summary>
    public static HeaderLoadResult Load(VaultLayout layout)
    {
        if (TryRead(layout.HeaderPath) is { } main) return new HeaderLoadResult(main, false);
        if (TryRead(layout.BackupPath) is { } backup) return new HeaderLoadResult(backup, true);
        throw VelriDorException.HeaderCorrupt(false);
    }

    public static void Write(Header header, VaultLayout layout)
    {
        Directory.CreateDirectory(layout.Root);
        var json = JsonSerializer.Serialize(header, Options);
        // The backup is written first, so a failure part-way always leaves one whole copy.
        File.WriteAllText(layout.BackupPath, json);
        File.WriteAllText(layout.HeaderPath, json);
    }

    private static Header? TryRead(string path)
    {
        Header? header;
        try { header = JsonSerializer.Deserialize<Header>(File.ReadAllText(path), Options); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
        if (header is null || header.Format != "cydenix-header" || string.IsNullOrEmpty(header.VaultId)) return null;
        if (header.Version > Header.CurrentVersion) throw VelriDorException.UnsupportedVersion(header.Version);
        return header;
    }
}
