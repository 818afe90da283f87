using System;
using System.IO;

namespace VelriDor.Core;

public sealed class VaultLayout
{
    public const string Extension = "cydenix";
    public const string LegacyExtension = "velridor";
    public string Root { get; }
    public VaultLayout(string root) { Root = root; }
    /// <summary>
    /// The check ignores case, so "Vault.CYDENIX" matches.
    /// </summary>
    public static bool HasKnownExtension(string path) =>
        path.EndsWith("." + Extension, StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith("." + LegacyExtension, StringComparison.OrdinalIgnoreCase);
    public static string WithExtension(string path)
    {
        var full = Path.GetFullPath(path);
        // A path already ending in either known extension keeps it; otherwise the last extension
        // is replaced, e.g. "a.txt" becomes "a.cydenix".
        return HasKnownExtension(full) ? full : Path.ChangeExtension(full, Extension);
    }
    public string HeaderPath => Path.Combine(Root, "header.json");
    /// <summary>
    /// The backup sits beside the header in the vault root.
    /// </summary>
    public string BackupPath => Path.Combine(Root, "header.json.bak");
    public string DataPath => Path.Combine(Root, "data");
}
