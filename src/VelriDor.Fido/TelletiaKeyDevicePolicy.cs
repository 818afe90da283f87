using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace VelriDor.Fido;

/// <summary>Refuses VelriDor when FIDO devices are present but none of them is an allowlisted Atlancube TELLETIAKey.</summary>
/// <remarks>
/// Every FIDO-class HID interface (usage page 0xF1D0) is resolved to its device node, and the
/// bus-reported description of that node or one of its nearest ancestors is compared
/// ordinally against <see cref="AllowedNames"/>.
/// </remarks>
[SupportedOSPlatform("windows")]
public static class TelletiaKeyDevicePolicy
{
    /// <summary>Authenticator product names that may be used.</summary>
    private static readonly string[] AllowedNames =
    {
        "Atlancube.com TELLETIAKey v1.5",
        "Atlancube.com TELLETIAKey v1.2",
        "Atlancube.com TELLETIAKey v1.6",
    };

    // HID device interface class GUID.
    private static readonly Guid GuidDevInterfaceHid = new(
        0x4D1E55B2, 0xF16F, 0x11CF, 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30);

    /// <summary>
    /// 0xF1D0 is the HID usage page FIDO authenticators report. Only interfaces whose usage page
    /// equals it are checked.
    /// </summary>
    private const int FidoUsagePage = 0xF1D0;
    // DEVPKEY_DeviceInterface_HID_UsagePage {CBF38310-4A17-4310-A1EB-247F0B67593B}, pid 2.
    private static readonly Guid HidUsagePageGuid = new(
        0xCBF38310, 0x4A17, 0x4310, 0xA1, 0xEB, 0x24, 0x7F, 0x0B, 0x67, 0x59, 0x3B);
    private const uint PidUsagePage = 2;
    // DEVPKEY_Device_InstanceId {78C34FC8-104A-4ACA-9EA4-524D52996E57}, pid 256.
    private static readonly Guid InstanceIdGuid = new(
        0x78C34FC8, 0x104A, 0x4ACA, 0x9E, 0xA4, 0x52, 0x4D, 0x52, 0x99, 0x6E, 0x57);
    private const uint PidInstanceId = 256;
    // DEVPKEY_Device_BusReportedDeviceDesc {540B947E-8B40-45BC-A8A2-6A0B894CBDA2}, pid 4.
    private static readonly Guid BusReportedDescGuid = new(
        0x540B947E, 0x8B40, 0x45BC, 0xA8, 0xA2, 0x6A, 0x0B, 0x89, 0x4C, 0xBD, 0xA2);
    private const uint PidBusReportedDesc = 4;

    /// <summary>
    /// These must equal the Windows DEVPROP_TYPE codes. A property that reports any other type is
    /// treated as unreadable.
    /// </summary>
    private const uint DEVPROP_TYPE_UINT16 = 5;
    private const uint DEVPROP_TYPE_STRING = 18;

    /// <summary>
    /// With CharSet.Unicode the runtime also looks up the W-suffixed export, so these names bind to
    /// the UTF-16 entry points.
    /// </summary>
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_Interface_List_Size(
        out uint pulLen, ref Guid InterfaceClassGuid, string? pDeviceID, uint ulFlags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_Interface_List(
        ref Guid InterfaceClassGuid, string? pDeviceID,
        [Out] char[] Buffer, uint BufferLen, uint ulFlags);

    /// <summary>
    /// Field order and sequential layout must match the native DEVPROPKEY: a GUID followed by a
    /// 32-bit property id.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DEVPROPKEY { public Guid fmtid; public uint pid; }

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_Interface_PropertyW(
        string pszDeviceInterface, ref DEVPROPKEY PropertyKey,
        out uint PropertyType, byte[]? PropertyBuffer, ref uint PropertyBufferSize, uint ulFlags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Locate_DevNodeW(out uint pdnDevInst, string? pDeviceID, uint ulFlags);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_Parent(out uint pdnDevInst, uint dnDevInst, uint ulFlags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_DevNode_PropertyW(
        uint dnDevInst, ref DEVPROPKEY PropertyKey,
        out uint PropertyType, byte[]? PropertyBuffer, ref uint PropertyBufferSize, uint ulFlags);

    /// <summary>Throws <c>VelriDorException.NotGenuineKey()</c> if FIDO devices are present
    /// but none of them has an allowlisted name. No FIDO device at all does not throw.</summary>
    public static void EnsureAllowedDevicePresent()
    {
        if (IsBlocked())
        {
            throw VelriDor.Core.VelriDorException.NotGenuineKey();
        }
    }

    /// <summary>True iff at least one FIDO device is present and none of them has an allowlisted name.
    /// (No FIDO device → not blocked.)</summary>
    public static bool IsBlocked()
    {
        // Devices are enumerated again on every call, so the result reflects what is plugged in at
        // that moment.
        var interfaces = PresentFidoInterfaceLinks();
        if (interfaces.Count == 0)
        {
            // An empty list is not blocked. This includes an enumeration error, which yields an
            // empty list.
            return false;
        }

        var sawBlocked = false;
        foreach (var interfaceLink in interfaces)
        {
            var name = ProductName(interfaceLink);
            // A device whose name cannot be read counts as unapproved.
            if (name == null || !IsAllowedName(name))
            {
                sawBlocked = true;
                continue;
            }

            // One allowlisted device is enough, even alongside unapproved ones.
            return false;
        }
        return sawBlocked;
    }

    /// <summary>Display-only: product names of every FIDO device currently present.</summary>
    public static IReadOnlyList<string?> DescribePresentDeviceNames() =>
        PresentFidoInterfaceLinks().Select(ProductName).ToArray();

    /// <summary>Authenticator-name allowlist check (ordinal).</summary>
    public static bool IsAllowedName(string? name) =>
        name != null && AllowedNames.Contains(name, StringComparer.Ordinal);

    /// <summary>Every FIDO-class HID interface currently on the bus, with its authenticator
    /// name when present.</summary>
    public static IReadOnlyList<(string SymbolicLink, string? ProductName)> PresentFidoDevices() =>
        PresentFidoInterfaceLinks()
            .Select(link => (link, ProductName(link)))
            .ToList();

    /// <summary>
    /// Interfaces whose usage page cannot be read are left out rather than treated as FIDO.
    /// </summary>
    private static List<string> PresentFidoInterfaceLinks() =>
        GetHidInterfaceList().Where(link =>
            ReadUsagePage(link) is { } page && page == FidoUsagePage).ToList();

    private static ushort? ReadUsagePage(string symbolicLink)
    {
        var key = new DEVPROPKEY { fmtid = HidUsagePageGuid, pid = PidUsagePage };
        // This is an in/out byte count, and a UINT16 needs exactly 2. A larger property makes the
        // call fail, which yields null.
        var size = 2u;
        var buf = new byte[size];
        if (CM_Get_Device_Interface_PropertyW(symbolicLink, ref key, out var type, buf, ref size, 0) != 0 ||
            type != DEVPROP_TYPE_UINT16 || size < 2)
        {
            return null;
        }
        return BitConverter.ToUInt16(buf, 0);
    }

    private static string? ProductName(string symbolicLink)
    {
        // Resolve the interface to the instance ID of its device.
        var idKey = new DEVPROPKEY { fmtid = InstanceIdGuid, pid = PidInstanceId };
        uint cb = 0;
        // This size probe passes no buffer. Its return code is ignored because it reports
        // buffer-too-small, so only cb matters.
        CM_Get_Device_Interface_PropertyW(symbolicLink, ref idKey, out var _, null, ref cb, 0);
        if (cb == 0)
        {
            return null; // FIDO-class interfaces without an instance ID: not identifiable.
        }
        var idBuf = new byte[cb];
        if (CM_Get_Device_Interface_PropertyW(symbolicLink, ref idKey, out var type, idBuf, ref cb, 0) != 0 ||
            type != DEVPROP_TYPE_STRING)
        {
            return null;
        }
        var instanceId = TrimNul(idBuf);
        if (CM_Locate_DevNodeW(out var devNode, instanceId, 0) != 0)
        {
            return null;
        }

        // Walk from the device node up to the nearest ancestor with a name.
        var nameKey = new DEVPROPKEY { fmtid = BusReportedDescGuid, pid = PidBusReportedDesc };
        // This checks the node itself and at most three ancestors, since the bus-reported name may
        // sit on a parent rather than on the HID node.
        for (int depth = 0; depth < 4; depth++)
        {
            uint nameSize = 0;
            CM_Get_DevNode_PropertyW(devNode, ref nameKey, out var _, null, ref nameSize, 0);
            if (nameSize > 0)
            {
                var nameBuf = new byte[nameSize];
                if (CM_Get_DevNode_PropertyW(devNode, ref nameKey, out var nameType, nameBuf, ref nameSize, 0) == 0 &&
                    nameType == DEVPROP_TYPE_STRING)
                {
                    var name = TrimNul(nameBuf);
                    // An empty description does not stop the climb.
                    if (name.Length > 0)
                    {
                        return name;
                    }
                }
            }

            // Climb toward the parent.
            if (CM_Get_Parent(out var parent, devNode, 0) != 0)
            {
                // With no parent (root reached or lookup failed), the walk stops with no name.
                break;
            }
            devNode = parent;
        }
        return null;
    }

    private static string TrimNul(byte[] buf)
    {
        // Property strings are UTF-16 with a terminating NUL, and the text is cut at the first
        // NUL. For example, the 6 bytes of A, B, NUL give AB.
        var s = System.Text.Encoding.Unicode.GetString(buf);
        var nul = s.IndexOf('\0');
        return nul < 0 ? s : s[..nul];
    }

    /// <summary>Double-null-terminated interface-path list; never throws (empty on any CM error).</summary>
    private static List<string> GetHidInterfaceList()
    {
        var guid = GuidDevInterfaceHid;
        // size counts chars, including every NUL terminator. Any error or a zero size yields an
        // empty list.
        if (CM_Get_Device_Interface_List_Size(out var size, ref guid, null, 0) != 0 || size == 0)
        {
            return new();
        }
        var buffer = new char[size];
        // If the list grew since the size call, this call fails and the result is empty.
        if (CM_Get_Device_Interface_List(ref guid, null, buffer, size, 0) != 0)
        {
            return new();
        }

        var result = new List<string>();
        var text = new string(buffer);
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '\0')
            {
                continue;
            }
            // Empty entries are skipped. For example, A NUL B NUL NUL yields A and B.
            if (i > start)
            {
                result.Add(text.Substring(start, i - start));
            }
            start = i + 1;
            if (i + 1 < text.Length && text[i + 1] == '\0')
            {
                break; // Double-null terminator.
            }
        }
        return result;
    }
}
