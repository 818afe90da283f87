/*
 * Start attaches a handler to SystemEvents.PowerModeChanged that runs the given action when the
 * mode is Suspend and ignores other modes; Dispose detaches it, so the action can fire only
 * between the two calls.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace VelriDor.Ldfs.Mount;

/// <summary>Calls the action when Windows is about to suspend.</summary>
[SupportedOSPlatform("windows")]
public sealed class SleepMonitor : IDisposable
{
    private readonly Action _onSleep;

    public SleepMonitor(Action onSleep) => _onSleep = onSleep;

    public void Start() => SystemEvents.PowerModeChanged += OnPowerModeChanged;

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Suspend) _onSleep();
    }

    public void Dispose() => SystemEvents.PowerModeChanged -= OnPowerModeChanged;
}
