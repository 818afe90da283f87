// Stands in for the .NET 5-8 System members that net48 and Mono lack.
namespace System;

public static class SystemCompat
{
    extension(Environment)
    {
        /// <summary>Milliseconds on a monotonic clock, as a 64-bit count that does not wrap.</summary>
        public static long TickCount64 => Diagnostics.Stopwatch.GetTimestamp() * 1000 / Diagnostics.Stopwatch.Frequency;
    }

    extension(nint)
    {
        /// <summary>IntPtr.Zero, which C# on net48 does not expose through nint.</summary>
        public static nint Zero => IntPtr.Zero;
        public static int Size => IntPtr.Size;
    }

    extension(OperatingSystem)
    {
        /// <summary>The program only runs against the Windows host; on these machines stubs/win32
        /// stands in for it, so the host answers as Windows.</summary>
        public static bool IsWindows() => true;
    }
}
