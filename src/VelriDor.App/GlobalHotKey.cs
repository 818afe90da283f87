using System.Runtime.InteropServices;
using Microsoft.Win32;
using System;
using System.Runtime.Versioning;

namespace VelriDor.App;

/// <summary>
/// The unlocked-state PANIC shortcut: a global process hot key that locks every
/// unlocked drive. Ctrl+Alt+Shift+L; MOD_NOREPEAT stops key-repeat storms. If the
/// combination is already claimed, registration fails quietly and no hot key is
/// returned.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class GlobalHotKey : NativeWindow, IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    private const int HotKeyId = 1;
    private const uint MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_SHIFT = 0x0004, MOD_NOREPEAT = 0x4000;

    public const string PanicDisplay = "Ctrl+Alt+Shift+L";

    private readonly Action _action;
    private bool _registered;

    /// <summary>
    /// The handle must exist before RegisterHotKey because WM_HOTKEY is posted to it; on failure it
    /// is destroyed again.
    /// </summary>
    private GlobalHotKey(uint modifiers, Keys key, Action action)
    {
        _action = action;
        CreateHandle(new CreateParams { Caption = "" });
        // MOD_NOREPEAT is always added, whatever modifiers the caller passes.
        _registered = RegisterHotKey(Handle, HotKeyId, modifiers | MOD_NOREPEAT, (uint)key);
        if (!_registered) DestroyOwnHandle();
    }

    /// <summary>Register Ctrl+Alt+Shift+L; null when the combination isn't available.</summary>
    public static GlobalHotKey? Panic(Action action)
    {
        var hk = new GlobalHotKey(MOD_CONTROL | MOD_ALT | MOD_SHIFT, Keys.L, action);
        // A failed registration returns null, and the unused instance already has no handle.
        return hk._registered ? hk : null;
    }

    protected override void WndProc(ref System.Windows.Forms.Message m)
    {
        // Other messages, and hot keys with other ids, go to the base window procedure.
        if (m.Msg == WM_HOTKEY && (int)m.WParam == HotKeyId) _action(); else base.WndProc(ref m);
    }

    /// <summary>
    /// Can be called more than once: after the first call, the flag and the handle check skip
    /// further work.
    /// </summary>
    public void Dispose()
    {
        if (_registered) UnregisterHotKey(Handle, HotKeyId);
        _registered = false;
        DestroyOwnHandle();
    }

    private void DestroyOwnHandle()
    {
        // Mono's WinForms can't destroy a window that isn't a control's; the process then frees it.
        try { if (Handle != IntPtr.Zero) DestroyHandle(); }
        catch (InvalidCastException) { }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
