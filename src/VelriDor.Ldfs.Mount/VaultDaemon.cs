/*
 * Wires device and power events into a VaultCoordinator: a key insertion becomes an auto-unlock
 * request, any other device change becomes KeyRemoved, and a sleep notification becomes WillSleep.
 * Start resets the coordinator to Locked before listening, and Dispose stops both event sources
 * before the coordinator.
 */
using VelriDor.Core;
using VelriDor.DeviceWatch;
using VelriDor.Fido;
using VelriDor.Vault;

namespace VelriDor.Ldfs.Mount;

/// <summary>
/// Ties the daemon together: the FIDO device watcher and power-event monitor feed the
/// coordinator's events.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class VaultDaemon : IDisposable
{
    private readonly VaultCoordinator _coordinator;
    private readonly FidoDeviceWatcher _watcher;
    private readonly SleepMonitor _sleep;

    public VaultDaemon(VaultLayout layout, Header header, IFidoProvider fido,
        Action<VaultNotice>? notify = null, Action<VaultState>? onState = null, string? drive = null)
    {
        _coordinator = new VaultCoordinator(layout, header, fido, notify, onState, drive);
        _watcher = new FidoDeviceWatcher();
        _sleep = new SleepMonitor(() => _coordinator.Send(new VaultEvent.WillSleep()));
    }

    public VaultState State => _coordinator.State;

    public void Start()
    {
        _coordinator.ReconcileOnLaunch();
        _watcher.Start((change, _) =>
        {
            if (change == DeviceChange.Inserted)
                _coordinator.RequestUnlockOnInsert();
            else
                _coordinator.Send(new VaultEvent.KeyRemoved());
        });
        _sleep.Start();

        // A key already plugged in at launch: attempt the auto-unlock now.
        if (_watcher.AnyPresent())
            _coordinator.RequestUnlockOnInsert();
    }

    public void Dispose()
    {
        _sleep.Dispose();
        _watcher.Dispose();
        _coordinator.Dispose();
    }
}
