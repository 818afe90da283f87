/*
 * Persists user preferences as indented JSON in settings.json under AppPaths.Root; Load falls back
 * to a default instance when the file is missing, holds JSON null, or fails to read or parse.
 */
using System.Runtime.Versioning;
using System.Text.Json;

namespace VelriDor.App;

[SupportedOSPlatform("windows")]
internal sealed class AppSettings
{
    private static readonly string PathName =
        System.IO.Path.Combine(AppPaths.Root, "settings.json");

    public int IdleLockMinutes { get; set; } = 15;
    public bool WelcomeShown { get; set; }
    public bool AutoCheckUpdates { get; set; }
    public string Appearance { get; set; } = "dark";
    public bool UnlockOnInsert { get; set; } = true;

    public static AppSettings Load()
    {
        try
        {
            if (System.IO.File.Exists(PathName))
                return JsonSerializer.Deserialize<AppSettings>(System.IO.File.ReadAllText(PathName)) ?? new();
        }
        catch { }
        return new();
    }

    public void Save()
    {
        // WriteAllText throws if the folder doesn't exist, so the folder is created first.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PathName)!);
        System.IO.File.WriteAllText(PathName, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
