using System.Runtime.Versioning;

namespace VelriDor.App;

[SupportedOSPlatform("windows")]
static class AppPaths
{
    public const string Brand = "CYDENIX";
    public const string LegacyBrand = "VelriDor";

    public static string Root
    {
        get
        {
            var data = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); // Roaming
            var cydenix = Path.Combine(data, Brand);
            var legacy = Path.Combine(data, LegacyBrand);
            // Every read of Root creates the folder and retries the legacy copy, so callers may
            // use the returned path without checking it exists.
            Directory.CreateDirectory(cydenix);

            // Carry over the vault list and settings from the legacy folder once.
            // Copy, don't move: the old data stays where it was.
            CopyIfMissing(Path.Combine(legacy, "vaults.json"), Path.Combine(cydenix, "vaults.json"));
            CopyIfMissing(Path.Combine(legacy, "settings.json"), Path.Combine(cydenix, "settings.json"));
            return cydenix;
        }
    }

    public static string VaultsDir
    {
        get
        {
            // Reading this also triggers Root's folder creation and legacy copy.
            var dir = Path.Combine(Root, "Drives");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private static void CopyIfMissing(string from, string to)
    {
        try
        {
            // An existing target is never overwritten, so the copy happens only while the new file
            // is absent; any IO failure is swallowed and the folder starts empty.
            if (!File.Exists(to) && File.Exists(from)) File.Copy(from, to);
        }
        catch { /* nothing to carry over */ }
    }
}
