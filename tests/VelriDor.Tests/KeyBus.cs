using System.Diagnostics;

namespace VelriDor.Tests;

/// <summary>The stand-in key bus (stubs/win32) that the tests in the "key bus" collection share.</summary>
internal static class KeyBus
{
    private static readonly string Dir = Path.Combine(Path.GetTempPath(), "velridor-bus-" + Process.GetCurrentProcess().Id);
    private static readonly string Script = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/win32/standin-key"));

    /// <summary>The tray program's settings folder (Mono's ApplicationData) for these tests.</summary>
    public static readonly string ConfigHome = Path.Combine(Dir, "config");

    static KeyBus()
    {
        Environment.SetEnvironmentVariable("CYDENIX_STANDIN_DIR", Dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
    }

    public static void Clear()
    {
        if (Directory.Exists(Path.Combine(Dir, "keys"))) Directory.Delete(Path.Combine(Dir, "keys"), true);
    }

    /// <summary>Runs stubs/win32/standin-key with these arguments (add NAME usb|nfc, remove NAME).</summary>
    public static void Plug(params string[] args)
    {
        var p = Process.Start(new ProcessStartInfo("sh", $"\"{Script}\" {string.Join(" ", args)}") { UseShellExecute = false })!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    /// <summary>Waits up to five seconds for the condition.</summary>
    public static bool Until(Func<bool> condition)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.ElapsedMilliseconds > 5000) return false;
            Thread.Sleep(20);
        }
        return true;
    }
}
