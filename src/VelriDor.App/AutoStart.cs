using System.Runtime.Versioning;
using Microsoft.Win32;
using System;
using System.Diagnostics;

namespace VelriDor.App;

/// <summary>
/// Start-with-Windows, per user (HKCU\...\Run). NOT a service: a service can't
/// attach a drive into the interactive user's own session.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "CYDENIX";
    private const string LegacyValueName = "VelriDor";

    /// <summary>
    /// MainModule is the fallback when ProcessPath is null.
    /// </summary>
    private static string ExePath =>
        Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule!.FileName;

    /// <summary>
    /// Enabled if the CYDENIX value points at this copy, OR if a pre-rename VelriDor
    /// value exists for the SAME install: that is migrated to the CYDENIX value and
    /// reported enabled, so an enrolled user's start-with-Windows is never silently
    /// lost across the product rename.
    /// </summary>
    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, false);
        // The comparison ignores case and removes one pair of surrounding quotes, matching how
        // Enable stores the path.
        if (string.Equals(Unquote(key?.GetValue(ValueName) as string ?? ""), ExePath, StringComparison.OrdinalIgnoreCase))
            return true;

        string legacy = Unquote(key?.GetValue(LegacyValueName) as string ?? "");
        // An empty or missing legacy value means not enabled; there is nothing to migrate.
        if (legacy.Length == 0) return false;
        // Any path that names the same install counts (exact match, or same folder
        // for other builds).
        if (string.Equals(legacy, ExePath, StringComparison.OrdinalIgnoreCase) || SameInstall(legacy))
        {
            // Checking the state writes the registry as a side effect, turning the legacy value
            // into the new one.
            Enable(); // rename onto the CYDENIX value (and drops the legacy one)
            return true;
        }
        return false;
    }

    public static void Enable()
    {
        // Always (re)pin THIS copy: a reinstall may move the exe and would leave
        // the old path behind. Disable() removes it.
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, true);
        // The path is quoted so a space in the install folder still runs as one command.
        key!.SetValue(ValueName, "\"" + ExePath + "\"", RegistryValueKind.String);
        key.DeleteValue(LegacyValueName, false); // complete the rename
    }

    public static void Disable()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
        key?.DeleteValue(ValueName, false);
        // Both values are removed, or the next IsEnabled would migrate the legacy one and turn
        // autostart back on.
        key?.DeleteValue(LegacyValueName, false); // defeat the migration re-add
    }

    public static void Set(bool enabled) { if (enabled) Enable(); else Disable(); }

    /// <summary>True when the stored path's folder is this app's folder (case-insensitive).</summary>
    private static bool SameInstall(string oldPath)
    {
        try
        {
            string? a = Path.GetDirectoryName(oldPath);
            string? b = Path.GetDirectoryName(ExePath);
            // An empty directory, such as a bare filename, never counts as the same install.
            return !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Only a matching pair of outer quotes is removed; a single quote or any arguments after the
    /// quote leave the string unchanged.
    /// </summary>
    private static string Unquote(string s)
        => s.Length >= 2 && s[0] == '"' && s[^1] == '"' ? s[1..^1] : s;
}
