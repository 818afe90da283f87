/*
 * Drives a vault from locked to served and back: public requests and device events become
 * VaultEvents, VaultStateMachine.Reduce turns each into a new state plus effects, and Apply
 * carries out those effects while the lock is still held. Slow work runs on Task.Run and reports
 * its outcome by calling Send again, so most state changes go back through the reducer;
 * MountFromVmk and ReconcileOnLaunch set the state directly. The FIDO assertion, recovery unwrap,
 * volume open, force-detach and grace timers are the slow work. Mutable fields are guarded by
 * _lock. The mount host is created once by EnsureMountedAsync and afterwards only has its volume
 * swapped, with _activeKeys holding the keys for the volume being served.
 */
using VelriDor.Core;
using VelriDor.DeviceWatch;
using VelriDor.Fido;
using VelriDor.Vault;

namespace VelriDor.Ldfs.Mount;

/// <summary>
/// The daemon event loop that owns the mount lifecycle. It reduces
/// <see cref="VaultEvent"/>s through <see cref="VaultStateMachine"/> (serialized under a lock) and
/// carries out the returned effects: the blocking FIDO assertion runs off the machine, the mount
/// and timers/force-detach run on background tasks.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class VaultCoordinator : IDisposable
{
    private readonly VaultLayout _layout;
    private readonly Header _header;
    private readonly IFidoProvider _fido;
    private readonly Action<VaultNotice> _notify;
    private readonly Action<VaultState>? _onState;
    private readonly string? _drive;

    private readonly object _lock = new();
    /// <summary>
    /// Starts Locked and is written by Send, MountFromVmk and ReconcileOnLaunch, each time under
    /// _lock.
    /// </summary>
    private VaultState _state = VaultState.Locked;

    /// <summary>
    /// VMK held between a successful unwrap and the mount that uses it; the mount task,
    /// ZeroizeSecrets and Dispose clear and dispose it.
    /// </summary>
    private SecureBytes? _vmk;
    private LdfsFileSystem? _fs;
    private LdfsMountHost? _host;
    /// <summary>
    /// Keys of the volume currently set on _fs; each path that replaces or detaches the volume
    /// disposes the previous keys.
    /// </summary>
    private LdfsKeys? _activeKeys;
    /// <summary>
    /// In-flight mount shared so concurrent EnsureMountedAsync callers await one Task; reset to
    /// null when it fails so the next call retries.
    /// </summary>
    private Task? _mountTask;
    /// <summary>
    /// Belongs to the current grace timer; StartGraceTimer cancels and replaces it.
    /// </summary>
    private CancellationTokenSource? _graceCts;

    public VaultCoordinator(VaultLayout layout, Header header, IFidoProvider fido,
        Action<VaultNotice>? notify = null, Action<VaultState>? onState = null, string? drive = null)
    {
        _layout = layout;
        _header = header;
        _fido = fido;
        // Defaults to a no-op so notices can be raised without null checks, while _onState stays
        // nullable and is invoked with ?.
        _notify = notify ?? (_ => { });
        _onState = onState;
        _drive = drive;
    }

    public VaultState State { get { lock (_lock) return _state; } }
    /// <summary>
    /// Null until the first mount succeeds, and again after Dispose.
    /// </summary>
    public string? MountPoint { get { lock (_lock) return _host?.MountPoint; } }

    /// <summary>
    /// Ensure the volume is mounted and the filesystem is serving, without touching any keys.
    /// </summary>
    public Task EnsureMountedAsync()
    {
        lock (_lock)
        {
            // Once the host exists only its volume changes, so later calls finish at once.
            if (_host != null)
            {
                return Task.CompletedTask;
            }
            _mountTask ??= Task.Run(() =>
            {
                try
                {
                    // The filesystem is bound to the root of the drive holding the vault data; for
                    // example a DataPath of D:\Vault\data gives D:\.
                    var data = Path.GetPathRoot(Path.GetFullPath(_layout.DataPath))!;
                    // Created with no volume; SetVolume supplies one after an unlock.
                    var fs = new LdfsFileSystem(volume: null, dataDriveRoot: data);
                    var host = new LdfsMountHost(fs);
                    host.Mount(_drive);
                    // Published only after Mount returns, so a non-null _host means the mount call
                    // succeeded.
                    lock (_lock)
                    {
                        _fs = fs;
                        _host = host;
                    }
                }
                catch
                {
                    // Clearing the cached task lets the next EnsureMountedAsync try again instead
                    // of returning the same failed task.
                    lock (_lock) _mountTask = null;
                    throw;
                }
            });
            return _mountTask;
        }
    }

    /// <summary>Feed one event into the state machine and carry out its effects.</summary>
    public void Send(VaultEvent evt)
    {
        lock (_lock)
        {
            // Effects are applied while _lock is held, so background tasks reporting back through
            // Send block until this reduction and its effects finish; _onState fires only when the
            // state actually changed.
            var (next, effects) = VaultStateMachine.Reduce(_state, evt, _header.Policy);
            var changed = next != _state;
            _state = next;
            foreach (var e in effects) Apply(e);
            if (changed) _onState?.Invoke(next);
        }
    }

    /// <summary>(Re)request an unlock - the manual "Unlock CYDENIX Drive" action.</summary>
    public void RequestUnlock()
    {
        // Refuse to start an unlock from Locked while the device policy blocks the key.
        bool blocked;
        // Only a start from Locked is gated; a request in any other state goes straight to the
        // machine.
        lock (_lock) blocked = _state.Kind == VaultStateKind.Locked;
        if (blocked && TelletiaKeyDevicePolicy.IsBlocked())
        {
            _notify(new VaultNotice.UnlockFailed(VelriDorErrorKind.DeviceNotAllowed));
            return;
        }
        Send(new VaultEvent.UnlockRequested());
    }

    /// <summary>Auto-unlock on insert; skipped from Locked while the device policy blocks the key.</summary>
    public void RequestUnlockOnInsert()
    {
        bool locked;
        lock (_lock) locked = _state.Kind == VaultStateKind.Locked;
        // Unlike RequestUnlock, a blocked insert is skipped silently with no notice.
        if (locked && TelletiaKeyDevicePolicy.IsBlocked()) return;
        Send(new VaultEvent.KeyInserted());
    }

    /// <summary>Accept an externally recovered VMK (recovery/repair path) and mount from it.</summary>
    public void MountFromVmk(SecureBytes vmk)
    {
        lock (_lock)
        {
            // Anything but Locked means the VMK is not needed, so it is disposed here instead of
            // being kept.
            if (_state.Kind != VaultStateKind.Locked)
            {
                vmk.Dispose();
                return;
            }
            _vmk = vmk;
            // Bypasses the reducer: Mounting is set and reported directly, then PerformMount reads
            // the VMK just stored.
            _state = VaultState.Mounting;
            _onState?.Invoke(_state);
            PerformMount();
        }
    }

    /// <summary>
    /// Unlock with the 24-word recovery phrase. Runs on a background task. Unwraps the VMK then
    /// mounts; on failure, reports and leaves the volume locked. Disposes the phrase entropy afterwards.
    /// </summary>
    public void RequestUnlockWithRecovery(IReadOnlyList<string> words)
    {
        // Early check only; MountFromVmk checks for Locked again once the unwrap finishes.
        lock (_lock) { if (_state.Kind != VaultStateKind.Locked) return; }
        var header = _header;
        _ = Task.Run(() =>
        {
            try
            {
                // A header without a recovery unlocker is reported as an invalid phrase.
                var recovery = header.RecoveryUnlocker ?? throw VelriDorException.InvalidRecoveryPhrase();
                // Disposed when the try block exits, whether or not the unwrap succeeds.
                using var entropy = Bip39.Entropy(words);
                var vmk = VaultCrypto.UnwrapVmkWithRecovery(recovery, entropy, header.VaultId);
                MountFromVmk(vmk);
            }
            catch (VelriDorException e)
            {
                _notify(new VaultNotice.UnlockFailed(e.Kind));
            }
            catch
            {
                // Any failure other than a VelriDorException is reported as VolumeLocked.
                _notify(new VaultNotice.UnlockFailed(VelriDorErrorKind.VolumeLocked));
            }
        });
    }

    /// <summary>
    /// Manual unlock from the tray: try the string as a decoy passphrase first, and mount the hidden
    /// volume on a match; otherwise, or if it isn't a decoy, fall through to the normal FIDO unlock.
    /// </summary>
    public void RequestManualUnlock(string input)
    {
        lock (_lock) { if (_state.Kind != VaultStateKind.Locked) return; }
        var layout = _layout;
        _ = Task.Run(async () =>
        {
            (LdfsVolume Volume, LdfsKeys Keys)? opened = null;
            try
            {
                // A null result means the input is not a decoy passphrase, so the normal FIDO
                // unlock is requested instead.
                opened = VaultService.TryOpenDecoyVolume(layout.Root, input);
                if (opened is null) { RequestUnlock(); return; }
                await EnsureMountedAsync();
            }
            catch
            {
                // A failure while opening or mounting also falls back to the FIDO unlock, after
                // releasing any keys already opened.
                opened?.Keys.Dispose();
                RequestUnlock();
                return;
            }

            MountPoint mp;
            lock (_lock)
            {
                // The state may have left Locked while the mount ran; the decoy keys are then
                // dropped and no event is sent.
                if (_state.Kind != VaultStateKind.Locked)
                {
                    opened!.Value.Keys.Dispose();
                    return;
                }
                _activeKeys?.Dispose();
                _activeKeys = opened!.Value.Keys;
                _fs!.SetVolume(opened.Value.Volume);
                mp = new MountPoint(_host!.MountPoint);
            }
            // Sent outside the lock so the machine learns of the decoy mount through the reducer.
            Send(new VaultEvent.DecoyMounted(mp));
        });
    }

    // -- Effect carrying ------------------------------------------------------

    private void Apply(VaultEffect effect)
    {
        // Runs under _lock from Send; each case either starts background work or updates fields
        // directly.
        switch (effect)
        {
            case VaultEffect.DeriveAndUnwrap:
                PerformDeriveAndUnwrap();
                break;
            case VaultEffect.Mount:
                PerformMount();
                break;
            case VaultEffect.StartGraceTimer start:
                StartGraceTimer(start.Seconds);
                break;
            case VaultEffect.CancelGraceTimer:
                // Cancelling makes the pending timer task return without sending GraceExpired.
                _graceCts?.Cancel();
                _graceCts = null;
                break;
            case VaultEffect.ForceDetach:
                PerformForceDetach();
                break;
            case VaultEffect.ZeroizeSecrets:
                _vmk?.Dispose();
                _vmk = null;
                break;
            case VaultEffect.Notify notify:
                _notify(notify.Notice);
                break;
        }
    }

    /// <summary>
    /// Starts the FIDO assertion on a background task and turns its outcome into AssertionSucceeded
    /// through StoreVmk, or into AssertionFailed.
    /// </summary>
    private void PerformDeriveAndUnwrap()
    {
        var header = _header;
        _ = Task.Run(async () =>
        {
            try
            {
                // One assertion covers every FIDO2-PRF unlocker with a credential id and salt.
                var candidates = header.FidoUnlockers
                    .Select(u => (u.Id, CredentialId: u.CredentialId is null ? null : Base64Url.Decode(u.CredentialId),
                        Salt: u.Salt is null ? null : Base64Url.Decode(u.Salt)))
                    .Where(x => x.CredentialId != null && x.Salt != null)
                    .Select(x => (x.Id, x.CredentialId!, x.Salt!))
                    .ToList();
                // Yields the id of the unlocker whose credential answered plus its key-encryption
                // key, which is disposed right after the VMK is unwrapped.
                var (unlockerId, kek) = await _fido.DeriveFirstMatchingAsync(CydenixMarker.RpId, candidates, header.Policy.RequirePin, default);
                using (kek)
                {
                    // First throws if no unlocker has that id, and the catch-all below reports
                    // that as VolumeLocked.
                    var unlocker = header.Unlockers.First(u => u.Id == unlockerId);
                    var vmk = VaultCrypto.UnwrapVmk(unlocker, kek, header.VaultId);
                    StoreVmk(vmk);
                }
            }
            catch (VelriDorException e)
            {
                Send(new VaultEvent.AssertionFailed(e.Kind));
            }
            catch
            {
                Send(new VaultEvent.AssertionFailed(VelriDorErrorKind.VolumeLocked));
            }
        });
    }

    private void StoreVmk(SecureBytes vmk)
    {
        lock (_lock)
        {
            // If the state moved on from AwaitingTouch while the assertion ran, the late VMK is
            // discarded and no event is sent.
            if (_state.Kind != VaultStateKind.AwaitingTouch)
            {
                vmk.Dispose();
                return;
            }
            _vmk = vmk;
        }
        // Sent after the lock is released; Send takes it again.
        Send(new VaultEvent.AssertionSucceeded());
    }

    private void PerformMount()
    {
        // Snapshot taken while the caller holds _lock; the task keeps this reference even if _vmk
        // changes later.
        var vmk = _vmk;
        if (vmk is null)
        {
            // Called from Apply or MountFromVmk with _lock held; Monitor locks are reentrant, so
            // this nested Send reduces immediately on the same thread.
            Send(new VaultEvent.MountFailed(VelriDorErrorKind.VolumeLocked));
            return;
        }

        var header = _header;
        var layout = _layout;
        _ = Task.Run(async () =>
        {
            LdfsKeys? keys = null;
            try
            {
                // The host is mounted, or the in-flight mount awaited, before the volume opened
                // from the VMK is swapped in.
                await EnsureMountedAsync();
                var (volume, k) = VaultService.OpenVmkVolume(layout, header, vmk);
                keys = k;

                MountPoint mp;
                lock (_lock)
                {
                    _activeKeys?.Dispose();
                    _activeKeys = keys;
                    _fs!.SetVolume(volume);
                    mp = new MountPoint(_host!.MountPoint);
                    // The VMK is no longer needed once the volume is open.
                    _vmk?.Dispose();
                    _vmk = null;
                }
                Send(new VaultEvent.Mounted(mp));
            }
            catch (VelriDorException e)
            {
                // Keys opened before the failure are released; errors that are not
                // VelriDorException are reported as DokanMountFailed.
                keys?.Dispose();
                Send(new VaultEvent.MountFailed(e.Kind));
            }
            catch
            {
                keys?.Dispose();
                Send(new VaultEvent.MountFailed(VelriDorErrorKind.DokanMountFailed));
            }
        });
    }

    /// <summary>
    /// Example: StartGraceTimer(30) sends GraceExpired about 30 seconds later unless
    /// CancelGraceTimer, another StartGraceTimer or Dispose cancels it first.
    /// </summary>
    private void StartGraceTimer(int seconds)
    {
        _graceCts?.Cancel();
        var cts = new CancellationTokenSource();
        _graceCts = cts;
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(TimeSpan.FromSeconds(seconds), cts.Token); }
            catch (TaskCanceledException) { return; }
            // Rechecks in case cancellation arrived just after the delay completed.
            if (!cts.IsCancellationRequested) Send(new VaultEvent.GraceExpired());
        });
    }

    /// <summary>
    /// Removes the volume from the filesystem, releases its keys, then reports Detached; the host
    /// itself stays mounted.
    /// </summary>
    private void PerformForceDetach()
    {
        LdfsFileSystem? fs;
        lock (_lock) fs = _fs;
        _ = Task.Run(() =>
        {
            fs?.SetVolume(null);
            lock (_lock)
            {
                _activeKeys?.Dispose();
                _activeKeys = null;
            }
            Send(new VaultEvent.Detached());
        });
    }

    /// <summary>
    /// Cold launch: reset the state to Locked.
    /// </summary>
    public void ReconcileOnLaunch()
    {
        // Sets Locked without invoking _onState or applying any effects.
        lock (_lock) _state = VaultState.Locked;
    }

    public void Dispose()
    {
        // Stops a pending grace timer before teardown.
        _graceCts?.Cancel();
        LdfsMountHost? host;
        LdfsKeys? keys;
        lock (_lock)
        {
            host = _host;
            _host = null;
            _fs = null;
            keys = _activeKeys;
            _activeKeys = null;
            _vmk?.Dispose();
            _vmk = null;
        }
        // Disposed outside the lock after the fields are cleared, so concurrent readers see null
        // rather than disposed objects.
        host?.Dispose();
        keys?.Dispose();
    }
}
