using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace VelriDor.DeviceWatch;

/// <summary>Watches for FIDO2 security keys (HID usage page 0xF1D0) via the Windows HIDClass device-interface list + property reads and <c>CM_Register_Notification</c>. Raw P/Invoke only — no WinRT, so AOT-friendly. Usage pages are read from the per-interface property <c>DEVPKEY_DeviceInterface_HID_UsagePage</c>.</summary>
[SupportedOSPlatform("windows")]
public sealed class FidoDeviceWatcher : IDisposable
{
    public const int FidoUsagePage = 0xF1D0;
    // {4D1E55B2-F16F-11CF-88CB-001111000030}
    private static readonly Guid GuidDevInterfaceHid = new(0x4D1E55B2, 0xF16F, 0x11CF,
        0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30);
    // DEVPKEY_DeviceInterface_HID_UsagePage = {cbf38310-4a17-4310-a1eb-247f0b67593b}, pid 2
    private static readonly Guid HidInterfacePropGuid = new(0xCBF38310, 0x4A17, 0x4310,
        0xA1, 0xEB, 0x24, 0x7F, 0x0B, 0x67, 0x59, 0x3B);
    private const uint PidUsagePage = 2;
    private const uint DEVPROP_TYPE_UINT16 = 5;

    private readonly TimeSpan _debounce;
    /// <summary>Optional diagnostics tap: invoked (action + symbolic link, not filtered to FIDO) for <em>every</em> HID interface CM_Notification callback. Disambiguates "notifications fire for my key" from "HID interfaces aren't the signal here".</summary>
    public Action<int, string?>? RawDebug { get; set; }

    /// <summary>
    /// Links are matched case-insensitively, so arrival and removal strings that differ only in
    /// case hit the same entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _fidoLinks = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, long> _lastInsert = new(StringComparer.OrdinalIgnoreCase);
    private CmNotifyCallback? _callback;
    private IntPtr _notify;
    private Action<DeviceChange, FidoDeviceInfo>? _onEvent;

    public FidoDeviceWatcher(TimeSpan? debounce = null)
    {
        // The default is 500 ms. A zero window never drops an arrival.
        _debounce = debounce ?? TimeSpan.FromMilliseconds(500);
    }

    /// <summary>Present HID interfaces whose usage page is the FIDO usage page (0xF1D0), read from the enumerated device-interface list's properties.</summary>
    public IReadOnlyList<FidoDeviceInfo> List()
    {
        var result = new List<FidoDeviceInfo>();
        foreach (var link in GetHidInterfaceList())
        {
            // The name is fixed text and is not read from the device.
            if (IsFido(link)) result.Add(new FidoDeviceInfo("FIDO Security Key", link));
        }
        return result;
    }

    /// <summary>
    /// This enumerates and reads properties on every call, with nothing cached.
    /// </summary>
    public bool AnyPresent() => List().Count > 0;

    /// <summary>Enumerate all present HID interfaces with their usage pages.</summary>
    public IReadOnlyList<string> Diagnose()
    {
        var lines = new List<string>();
        var links = GetHidInterfaceList();
        lines.Add($"HID interfaces: {links.Count}");
        foreach (var link in links)
        {
            var up = ReadUsagePage(link);
            lines.Add($"  usagePage={(up is null ? "?" : $"0x{up:X4}")}{(up == FidoUsagePage ? "  ← FIDO" : "")}: …{Tail(link)}");
        }
        return lines;
    }

    /// <summary>
    /// Keeps the last 44 characters, where the distinguishing part of the link sits.
    /// </summary>
    private static string Tail(string s) => s.Length <= 44 ? s : s[^44..];

    public void Start(Action<DeviceChange, FidoDeviceInfo> onEvent)
    {
        _onEvent = onEvent;
        // Seed with keys already present so a later arrival of the same link is known
        // and its removal is reported.
        foreach (var d in List()) _fidoLinks[d.SymbolicLink] = 1;

        var f = new CM_NOTIFY_FILTER
        {
            cbSize = (uint)Marshal.SizeOf<CM_NOTIFY_FILTER>(),
            Flags = 0,
            FilterType = 0, // CM_NOTIFY_FILTER_TYPE_DEVICEINTERFACE (the FIDO key is a device interface, not a PnP device instance)
            Reserved = 0,
            ClassGuid = GuidDevInterfaceHid,
            _padding = new char[192],
        };

        // The native side holds only a function pointer. Without this field the GC could collect
        // the delegate while notifications still arrive.
        _callback = OnNotify; // keep the delegate alive for the whole registration
        var cr = CM_Register_Notification(ref f, IntPtr.Zero, _callback, out _notify);
        if (cr != 0) throw new InvalidOperationException($"CM_Register_Notification failed: CR=0x{cr:x8}");
    }

    private int OnNotify(IntPtr hNotify, IntPtr context, int action, IntPtr eventData, uint eventDataSize)
    {
        var link = action is 0 or 1 ? ReadSymbolicLink(eventData) : null;   // null for all other actions
        RawDebug?.Invoke(action, link);                                     // diagnostics: fires for every HID interface, not just FIDO
        // RawDebug has already seen the event, so the tap also covers non-FIDO interfaces and
        // unhandled actions.
        if (action is not (0 or 1) || link is null) return 0;  // 0 = DEVICE_INTERFACE_ARRIVAL, 1 = DEVICE_INTERFACE_REMOVAL
        if (action == 0)
        {
            // 0 = DEVICE_INTERFACE_ARRIVAL — act on FIDO interfaces only; add first so removal-by-link always finds it.
            if (!IsFido(link)) return 0;
            _fidoLinks[link] = 1;
            var now = Environment.TickCount64;
            // An arrival within the debounce window of the last reported insert of the same link
            // is dropped. With 500 ms, arrivals at 1000 and 1300 report once, and one at 1600
            // reports again. The link is already recorded above, so its removal is still seen.
            if (_lastInsert.TryGetValue(link, out var last) && now - last < _debounce.TotalMilliseconds) return 0;
            _lastInsert[link] = now;
            _onEvent?.Invoke(DeviceChange.Inserted, new FidoDeviceInfo("FIDO Security Key", link));
        }
        else
        {
            // 1 = DEVICE_INTERFACE_REMOVAL — act only on keys we know; no property reads here.
            if (!_fidoLinks.TryRemove(link, out _)) return 0;
            // Clearing the timestamp means a reinsert right after a removal is reported, not
            // debounced.
            _lastInsert.TryRemove(link, out _);
            _onEvent?.Invoke(DeviceChange.Removed, new FidoDeviceInfo("FIDO Security Key", link));
        }
        // The callback returns 0 on every path, including ignored events.
        return 0;
    }

    public void Dispose()
    {
        // CM_Unregister_Notification blocks until any in-flight callback returns.
        // Dispose is idempotent: a second call finds no registration left.
        var h = _notify;
        if (h != IntPtr.Zero)
        {
            CM_Unregister_Notification(h);
            _notify = IntPtr.Zero;
        }
        // This is released only after unregistering, so no callback can still reach the delegate.
        _callback = null;
    }

    private static bool IsFido(string symbolicLink) => ReadUsagePage(symbolicLink) == FidoUsagePage;

    private static ushort? ReadUsagePage(string symbolicLink)
    {
        var key = new DEVPROPKEY { fmtid = HidInterfacePropGuid, pid = PidUsagePage };
        var buf = new byte[2];
        uint cb = 2;
        var cr = CM_Get_Device_Interface_PropertyW(symbolicLink, ref key, out var propType, buf, ref cb, 0);
        // Anything but a 2-byte UINT16 property counts as unknown, so IsFido is false and Diagnose
        // prints "?".
        if (cr != 0 || propType != DEVPROP_TYPE_UINT16 || cb < 2) return null;
        return BitConverter.ToUInt16(buf, 0);
    }

    private static IReadOnlyList<string> GetHidInterfaceList()
    {
        var guid = GuidDevInterfaceHid;  // local copy: a static readonly field can't be passed by ref
        int cr = CM_Get_Device_Interface_List_Size(out var len, ref guid, null, 0);
        if (cr != 0 || len == 0) return Array.Empty<string>();
        // len counts UTF-16 characters, including every terminator and the final extra NUL.
        var buf = new char[(int)len];
        cr = CM_Get_Device_Interface_List(ref guid, null, buf, len, 0);
        if (cr != 0) return Array.Empty<string>();
        var links = new List<string>();
        var all = new string(buf);
        int start = 0;
        for (int i = 0; i < all.Length; i++)
        {
            // The buffer holds NUL-terminated links followed by one extra NUL. For "A\0B\0\0" this
            // yields "A" and "B" and stops at the second NUL, and empty runs never become entries.
            if (all[i] == '\0') { if (i > start) links.Add(all[start..i]); start = i + 1; if (i + 1 < all.Length && all[i + 1] == '\0') break; }
        }
        return links;
    }

    unsafe private static string? ReadSymbolicLink(IntPtr eventData)
    {
        if (eventData == IntPtr.Zero) return null;
        // CM_NOTIFY_EVENT_DATA { int FilterType; uint Reserved; GUID ClassGuid; WCHAR SymbolicLink[] } — link at byte offset 24.
        var ptr = (char*)(eventData + 24);
        // The event data starts with FilterType (4 bytes), Reserved (4) and ClassGuid (16), so the
        // NUL-terminated link begins at byte 24.
        return new string(ptr);
    }

    // --- CM_* external signatures & structs ---
    private const int MAX_DEVICE_ID_LEN = 200;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CM_NOTIFY_FILTER
    {
        public uint cbSize;
        public uint Flags;
        public int FilterType;
        public uint Reserved;
        public Guid ClassGuid;
        /// <summary>
        /// ClassGuid (16 bytes) plus 192 chars (384 bytes) gives 400 bytes, the room of
        /// MAX_DEVICE_ID_LEN (200) wide chars. With the four 4-byte fields, cbSize comes to 416.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 192)]
        public char[] _padding;
    }

    private delegate int CmNotifyCallback(IntPtr hNotify, IntPtr context, int action, IntPtr eventData, uint eventDataSize);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Register_Notification(ref CM_NOTIFY_FILTER pFilter, IntPtr pContext, CmNotifyCallback pCallback, out IntPtr pNotifyContext);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Unregister_Notification(IntPtr NotifyContext);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_Interface_List_Size(out uint pulLen, ref Guid InterfaceClassGuid, string? pDeviceID, uint ulFlags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_Interface_List(ref Guid InterfaceClassGuid, string? pDeviceID, [Out] char[] Buffer, uint BufferLen, uint ulFlags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_Interface_PropertyW(string pszDeviceInterface, ref DEVPROPKEY PropertyKey, out uint PropertyType, byte[] PropertyBuffer, ref uint PropertyBufferSize, uint ulFlags);

    private struct DEVPROPKEY
    {
        public Guid fmtid;
        public uint pid;
    }
}
