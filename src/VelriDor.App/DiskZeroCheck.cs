using System.Runtime.Versioning;
using Microsoft.Win32;

namespace VelriDor.App;

/// <summary>Whether physical disk 0 is an SD card or a USB drive (disk imaging tools then target it).</summary>
[SupportedOSPlatform("windows")]
internal static class DiskZeroCheck
{
    /// <summary>
    /// Windows lists the disks in the order it numbers them under the disk service's Enum key; the
    /// device path of disk 0 names its bus. False where the host says nothing.
    /// </summary>
    public static bool IsDiskZeroRemovable()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\disk\Enum");
            var device = key?.GetValue("0") as string ?? "";
            return device.StartsWith(@"USBSTOR\", StringComparison.OrdinalIgnoreCase)
                   || device.StartsWith(@"SD\", StringComparison.OrdinalIgnoreCase)
                   || device.StartsWith(@"UASPSTOR\", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
