using System.Runtime.InteropServices;
using Microsoft.Win32;
using System;
using System.Runtime.Versioning;

namespace VelriDor.App;

/// <summary>
/// Detects Windows desktop locks: a lock or a console/remote disconnect marks the
/// session locked at once; a logon or unlock marks it unlocked, and a console/remote
/// connect re-checks the ground truth via WTSQuerySessionInformation(WTSSessionInfoEx),
/// which reports the live session's lock state.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class SessionLock : IDisposable
{
    /// <summary>
    /// It is volatile because SystemEvents calls the handler on its own thread while other threads
    /// read IsLocked.
    /// </summary>
    private volatile bool _locked;

    private const int WTS_CURRENT_SESSION = -1;              // this process's session
    private const int WTSSessionInfoEx = 25;                 // WTSINFOEXW
    private const int WTS_SESSIONSTATE_LOCK = 0;

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformation(
        nint hServer, int sessionId, int infoClass, out nint buffer, out int bytesReturned);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);

    public event Action? Unlocked;   // fires when the session goes from locked to unlocked
    public event Action? Locked;     // fires on a Windows lock or disconnect

    public bool IsLocked => _locked;

    public void Start()
    {
        SystemEvents.SessionSwitch += OnSessionSwitch;
        // The handler is attached before the first query, so a switch between the two steps isn't
        // missed.
        _locked = QueryLocked();
    }

    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        switch (e.Reason)
        {
            case SessionSwitchReason.SessionLock:
            case SessionSwitchReason.ConsoleDisconnect:
            case SessionSwitchReason.RemoteDisconnect:
                // Asserted directly: on lock the query would briefly still report
                // unlocked.
                _locked = true;
                Locked?.Invoke();
                break;
            case SessionSwitchReason.ConsoleConnect:
            case SessionSwitchReason.RemoteConnect:
            case SessionSwitchReason.SessionLogon:
            case SessionSwitchReason.SessionUnlock:
                // Logon/unlock mean unlocked; a connect asks the ground truth.
                bool nowLocked = !(e.Reason == SessionSwitchReason.SessionLogon
                                   || e.Reason == SessionSwitchReason.SessionUnlock)
                                 && QueryLocked();
                bool wasLocked = _locked;
                _locked = nowLocked;
                // Unlocked fires only on a real change from locked to unlocked, so a connect while
                // already unlocked raises nothing.
                if (wasLocked && !nowLocked) Unlocked?.Invoke();
                break;
        }
    }

    /// <summary>
    /// WTSINFOEXW lock state for the current session. The struct starts with the
    /// level (+0, must be 1); the level-1 data follows at +8 with SessionId (+8),
    /// SessionState (+12) and SessionFlags (+16, WTS_SESSIONSTATE_LOCK when locked).
    /// </summary>
    private static bool QueryLocked()
    {
        if (!WTSQuerySessionInformation(nint.Zero, WTS_CURRENT_SESSION, WTSSessionInfoEx,
                out nint buf, out int bytes))
            return false; // can't tell right now → optimistic default rather than spurious lock
        try
        {
            const int FlagsAt = 16;
            // A buffer too short to hold the flags field is read as unlocked, so nothing past its
            // end is read.
            if (bytes < FlagsAt + 4) return false;
            if (Marshal.ReadInt32(buf, 0) != 1) return false; // unrecognised level
            return Marshal.ReadInt32(buf, FlagsAt) == WTS_SESSIONSTATE_LOCK;
        }
        finally { WTSFreeMemory(buf); }
    }

    public void Dispose()
    {
        SystemEvents.SessionSwitch -= OnSessionSwitch;
    }
}
