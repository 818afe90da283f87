using System.Runtime.Versioning;
using System.Text;

namespace VelriDor.App;

/// <summary>
/// Removes Windows' recent-item shortcuts (the .lnk files in the user's Recent folder) that point
/// into a CYDENIX Drive, so a locked drive leaves no list of its file names behind. Best effort.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class RecentTraces
{
    public static void Clean(IReadOnlyList<string> mountPoints)
    {
        var roots = mountPoints.Where(m => !string.IsNullOrEmpty(m)).Select(m => m.TrimEnd('\\') + "\\").ToList();
        if (roots.Count == 0) return;
        string recent;
        try { recent = Environment.GetFolderPath(Environment.SpecialFolder.Recent); }
        catch { return; }
        if (string.IsNullOrEmpty(recent) || !Directory.Exists(recent)) return;
        foreach (var link in Directory.EnumerateFiles(recent, "*.lnk"))
        {
            try
            {
                // A shortcut stores its target path as ANSI and, from Vista on, as UTF-16 too.
                var bytes = File.ReadAllBytes(link);
                var ansi = Encoding.Default.GetString(bytes);
                var wide = Encoding.Unicode.GetString(bytes);
                if (roots.Any(r => ansi.IndexOf(r, StringComparison.OrdinalIgnoreCase) >= 0 || wide.IndexOf(r, StringComparison.OrdinalIgnoreCase) >= 0))
                    File.Delete(link);
            }
            catch { /* in use or gone */ }
        }
    }
}
