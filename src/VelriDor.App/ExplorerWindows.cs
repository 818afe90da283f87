using System.Runtime.Versioning;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace VelriDor.App;

/// <summary>
/// Closes every open Explorer window browsing a mount point.
///
/// Windows remembers folders that were open when an Explorer window closed and can
/// reopen them automatically, so a detached drive would reappear as an empty folder
/// on the user's next sign-in. Closing its Explorer windows at detach time leaves
/// nothing to restore.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class ExplorerWindows
{
    /// <summary>
    /// This is best effort and never throws; any COM or lookup failure ends it quietly.
    /// </summary>
    public static void CloseWindowsAt(string mountPointPath)
    {
        object? shellApp = null;
        object? collection = null;
        try
        {
            string wanted = NormalizePath(mountPointPath);

            // Late-bound COM through the ProgID, so no interop assembly is needed.
            Type? shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType == null) return;
            shellApp = Activator.CreateInstance(shellType);
            if (shellApp == null) return;

            collection = shellType.InvokeMember(
                "Windows", BindingFlags.InvokeMethod, null, shellApp, null);
            if (collection == null) return;

            Type collType = collection.GetType();
            int count = (int)collType.InvokeMember(
                "Count", BindingFlags.GetProperty, null, collection, null)!;

            // The count is read once; closing a window while looping may shift indexes, so some
            // windows can be skipped.
            for (int i = 0; i < count; i++)
            {
                object? win = null;
                try
                {
                    win = collType.InvokeMember(
                        "Item", BindingFlags.InvokeMethod, null, collection, new object[] { i });
                    if (win == null) continue;
                    Type winType = win.GetType();

                    // LocationURL is the folder a window is browsing — COM gives
                    // file:///X:/... which Uri maps back to X:\... .
                    string? url = winType.InvokeMember(
                        "LocationURL", BindingFlags.GetProperty, null, win, null) as string;
                    if (string.IsNullOrEmpty(url)) continue;

                    string? local = null;
                    // A URL that doesn't parse, such as a non-file shell location, is skipped and
                    // not compared.
                    try { local = new Uri(url!).LocalPath; } catch { continue; }
                    if (!string.Equals(NormalizePath(local!), wanted, StringComparison.OrdinalIgnoreCase))
                        continue;

                    winType.InvokeMember("Quit", BindingFlags.InvokeMethod, null, win, null);
                }
                catch { /* one window that won't cooperate */ }
                finally { if (win != null) Marshal.ReleaseComObject(win); }
            }
        }
        catch { }
        finally
        {
            // Released in reverse order of acquisition: the collection first, then the shell
            // object.
            if (collection != null) Marshal.ReleaseComObject(collection);
            if (shellApp != null) Marshal.ReleaseComObject(shellApp);
        }
    }

    /// <summary>Drops trailing backslashes, so "X:\" and "X:" compare equal.</summary>
    private static string NormalizePath(string path)
        => Path.GetFullPath(path).TrimEnd('\\');
}
