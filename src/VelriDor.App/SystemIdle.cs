using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System;

namespace VelriDor.App;

/// <summary>System-wide keyboard/mouse idle time (for idle auto-lock), via GetLastInputInfo.</summary>
[SupportedOSPlatform("windows")]
internal static class SystemIdle
{
    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    /// <summary>Seconds since the last keyboard/mouse input anywhere on the system.</summary>
    public static double Seconds()
    {
        var inf = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        if (!GetLastInputInfo(ref inf)) return 0;
        // The 32-bit ms-since-boot counter wraps: take the delta in unsigned 32-bit
        // space first, then widen.
        return unchecked((uint)Environment.TickCount - inf.dwTime) / 1000.0;
    }
}
