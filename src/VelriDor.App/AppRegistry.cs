using System;
using System.Collections.Generic;
using VelriDor.Core;
using VelriDor.DeviceWatch;
using VelriDor.Fido;
using VelriDor.Ldfs;
using VelriDor.Ldfs.Mount;
using System.Runtime.Versioning;
using VelriDor.Vault;

namespace VelriDor.App;

/// <summary>The list of CYDENIX Drive volumes, sleep monitoring, auto lock, and USB insert.</summary>
[SupportedOSPlatform("windows")]
public sealed class AppRegistry : IDisposable
{
    /// <summary>This edition uses one fixed CYDENIX Drive name for its sole volume.</summary>
    public const string FixedVaultName = "CYDENIX";
    public const bool SingleVaultMode = true;
    public const bool ShowDecoyPasswordUi = false;

    private readonly List<VaultEntry> _vaults = [];
    /// <summary>Saved paths that could not be loaded. Kept out of <see cref="_vaults"/> so <see cref="CanAddVault"/> still blocks another drive, and re-appended to the saved list on every <see cref="Persist"/> so a transient failure doesn’t erase the record.</summary>
    private readonly List<string> _unresolvedPaths = [];
    private readonly FidoDeviceWatcher _watcher = new();
    private readonly IFidoProvider _fido = new WebAuthnFidoProvider();
    private readonly SleepMonitor _sleep;
    private readonly string _storePath;
    private readonly SessionLock _session = new();
    private readonly AppSettings _settings;
    private readonly System.Threading.Timer _idleTimer;

    /// <summary>
    /// Holds an unlock that waits for the Windows session to unlock. False comes from startup and
    /// means a plain unlock. True comes from a key insert and also opens the drive in Explorer.
    /// </summary>
    private bool? _deferredAutoUnlock;

    private readonly object _traceSync = new();
    private bool _diskZeroWarned;

    private bool _addKeyInProgress;
    private SecureBytes? _addKeyVmk;
    private VaultEntry? _addKeyEntry;

    public IReadOnlyList<VaultEntry> Vaults => _vaults;
    internal AppSettings Settings => _settings;
    public event Action? Changed;
    /// <summary>Display-level warning or error text to show as a system notification (tray balloon or runtime error). Fires from background coordinator threads.</summary>
    public event Action<string>? Notice;
    /// <summary>Fired instead of formatting <see cref="VaultNotice.UnlockFailed"/> into a <see cref="Notice"/> string, so a frontend can decide to show it (and how) only for a touch or PIN attempt the user types in a dialog, instead of for every background unlock -- reconnect after sleep, USB re-insert, re-add after removal -- that fails just because those keys are simply not the one that unlocks this drive. Fires from background threads, same as <see cref="Notice"/> and the callbacks below.</summary>
    public event Action<VaultEntry, VelriDorErrorKind, string>? UnlockFailedDialog;
    public string? LastError { get; private set; }
    /// <summary>Whether another CYDENIX Drive may be added: only while no drive is loaded or remembered.</summary>
    public bool CanAddVault => _vaults.Count == 0 && _unresolvedPaths.Count == 0;

    public AppRegistry()
    {
        string root = AppPaths.Root;
        _storePath = Path.Combine(root, "vaults.json");
        _settings = AppSettings.Load();
        _sleep = new SleepMonitor(LockAllMounted);
        // The timer is created stopped and only starts in Start.
        _idleTimer = new System.Threading.Timer(_ => CheckIdle(), null,
            System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
    }

    public void Start()
    {
        LoadPersisted();
        _watcher.Start(OnDeviceChange);
        _sleep.Start();
        // The idle check runs every 30 seconds, so an idle lock can come up to 30 seconds after
        // the limit.
        _idleTimer.Change(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        _session.Unlocked += RunDeferredAutoUnlock;
        _session.Locked += LockAllMounted;
        _session.Start();
        if (_settings.UnlockOnInsert && _vaults.Count == 1 && _watcher.AnyPresent())
        {
            if (_session.IsLocked)
            {
                // The session is locked at startup, so the unlock waits for RunDeferredAutoUnlock.
                // False there means the drive is unlocked but not opened.
                _deferredAutoUnlock = false;
            }
            else
            {
                _vaults[0].Coordinator.RequestUnlock();
            }
        }
    }

    private void RunDeferredAutoUnlock()
    {
        // A null value means nothing is deferred. It is cleared before the checks below, so one
        // session unlock runs a deferred request at most once, even when the checks then return.
        if (_deferredAutoUnlock is not { } openOnUnlock) return;
        _deferredAutoUnlock = null;
        if (_addKeyInProgress || !_settings.UnlockOnInsert || _vaults.Count != 1) return;
        // State may have changed while the session was locked, so the drive must still be locked
        // and a key still present.
        if (_vaults[0].State.Kind != VaultStateKind.Locked || !_watcher.AnyPresent()) return;
        if (openOnUnlock)
        {
            _vaults[0].OpenOnUnlock = true;
            _vaults[0].Coordinator.RequestUnlockOnInsert();
        }
        else
        {
            _vaults[0].Coordinator.RequestUnlock();
        }
    }

    /// <summary>Default folder for new vaults: the app data directory (<see cref="AppPaths.VaultsDir"/>).</summary>
    public static string DefaultVaultDirectory() => AppPaths.VaultsDir;

    /// <summary>Capacity for a new drive, in MB: the total size of the volume holding <paramref name="directory"/>, or 256,000 when that is unknown.</summary>
    public static int DefaultCapacityMb(string directory)
    {
        try
        {
            string? root = Path.GetPathRoot(Path.GetFullPath(directory));
            if (root is null) return 256_000;
            // Bytes are divided by 1,048,576 to get MB. For example, a 512,000,000,000-byte volume
            // gives 488,281. The result is clamped to int.MaxValue.
            long totalMb = new DriveInfo(root).TotalSize / 1048576;
            if (totalMb <= 0) return 256_000;
            return (int)Math.Min(totalMb, int.MaxValue);
        }
        catch
        {
            return 256_000;
        }
    }

    private void OnDeviceChange(DeviceChange change, FidoDeviceInfo _)
    {
        // While a key is being added, a device change is most likely the new key being plugged in; ignore it so the pending attempt is left undisturbed.
        if (_addKeyInProgress) return;
        // Any change other than an arrival is handled as a removal.
        if (change == DeviceChange.Inserted)
        {
            foreach (VaultEntry v in _vaults)
                if (v.State.Kind == VaultStateKind.AwaitingTouch)
                    v.Coordinator.Send(new VaultEvent.KeyInserted());
            if (_settings.UnlockOnInsert && _vaults.Count == 1)
            {
                if (_vaults[0].State.Kind == VaultStateKind.Locked)
                {
                    if (_session.IsLocked)
                    {
                        _deferredAutoUnlock = true;
                    }
                    else
                    {
                        _vaults[0].OpenOnUnlock = true;
                        _vaults[0].Coordinator.RequestUnlockOnInsert();
                    }
                }
            }
        }
        else
        {
            // No key is present any more, so drop a pending deferred unlock.
            if (!_watcher.AnyPresent())
                _deferredAutoUnlock = null;
            foreach (VaultEntry v in _vaults)
                v.Coordinator.Send(new VaultEvent.KeyRemoved());
        }
    }

    private void CheckIdle()
    {
        int minutes = _settings.IdleLockMinutes;
        if (minutes <= 0) return;
        // The threshold is in seconds, so 5 minutes means locking after 300 seconds of idle input.
        if (SystemIdle.Seconds() < minutes * 60) return;
        LockAllMounted();
    }

    /// <summary>Locks every drive that is mounted; used on sleep, session lock and idle timeout.</summary>
    public void LockAllMounted()
    {
        // Only drives that have a mount point get the sleep event. Locked drives are left alone.
        foreach (VaultEntry v in _vaults)
            if (v.State.MountPoint is not null)
                v.Coordinator.Send(new VaultEvent.WillSleep());
    }

    public void SetIdleLockMinutes(int minutes)
    {
        _settings.IdleLockMinutes = minutes;
        _settings.Save();
        Changed?.Invoke();
    }

    public void SetUnlockOnInsert(bool enabled)
    {
        _settings.UnlockOnInsert = enabled;
        _settings.Save();
        Changed?.Invoke();
    }


    internal void SetAppearance(Ui.UiAppearance appearance)
    {
        _settings.Appearance = Ui.Theme.Persist(appearance);
        _settings.Save();
        Ui.Theme.Apply(appearance, persist: false);
        Changed?.Invoke();
    }

    public string? AddExisting(string root)
    {
        if (!CanAddVault) return Loc.T("A CYDENIX Drive already exists.");
        try
        {
            VaultLayout layout = ResolveLayout(root);
            // Roots are compared case-insensitively, so the same folder written with other casing
            // is refused.
            if (_vaults.Any(v => string.Equals(v.Layout.Root, layout.Root, StringComparison.OrdinalIgnoreCase)))
                return Loc.T("This CYDENIX Drive is already in the list.");
            Header header = HeaderStore.Load(layout).Header;
            AddEntry(layout, header);
            Persist();
            return null;
        }
        catch (Exception ex)
        {
            return Loc.F("Couldn’t load CYDENIX Drive: {0}", UserFacing.From(ex));
        }
    }

    public void Remove(VaultEntry entry)
    {
        entry.Coordinator.Dispose();
        _vaults.Remove(entry);
        Persist();
        Changed?.Invoke();
    }

    /// <summary>Locks the drive, waits up to five seconds for it to unmount, then recursively
    /// deletes the CYDENIX Drive folder. Deletes nothing if the drive won't unmount.</summary>
    public async Task<string?> DeleteVaultAsync(VaultEntry entry)
    {
        // A drive waiting for a touch is also told its key was removed, so the pending unlock
        // ends.
        bool wasMounted = entry.State.Kind is VaultStateKind.Unlocked or VaultStateKind.AwaitingTouch;
        if (wasMounted) entry.Coordinator.Send(new VaultEvent.KeyRemoved());
        // Polls 50 times at 100 ms, which is at most five seconds, for the coordinator to report
        // Locked.
        for (int i = 0; i < 50 && entry.State.Kind != VaultStateKind.Locked; i++)
            await Task.Delay(100);
        if (entry.State.Kind != VaultStateKind.Locked)
            return Loc.T("Couldn’t unmount CYDENIX Drive, so nothing was deleted. Close any files or apps using it and try again.");
        // The coordinator is disposed before the folder is deleted, so it no longer touches files
        // that are being removed. If the delete fails, the drive is listed again with a new one.
        entry.Coordinator.Dispose();
        try { Directory.Delete(entry.Layout.Root, recursive: true); }
        catch (Exception ex)
        {
            _vaults.Remove(entry);
            AddEntry(entry.Layout, entry.Header);
            return Loc.F("Couldn’t delete CYDENIX Drive: {0}", UserFacing.GenericFailure(ex));
        }
        _vaults.Remove(entry);
        Persist();
        Changed?.Invoke();
        return null;
    }

    public void Unlock(VaultEntry entry)
    {
        entry.OpenOnUnlock = true;
        entry.ManualUnlockPending = true;
        entry.Coordinator.RequestUnlock();
    }

    /// <summary>Unlocks with a password or PIN typed in the manual unlock window.</summary>
    public void ManualUnlock(VaultEntry entry, string input)
    {
        entry.OpenOnUnlock = true;
        entry.ManualUnlockPending = true;
        entry.Coordinator.RequestManualUnlock(input);
    }

    /// <summary>Whether the recovery phrase unwraps this drive.</summary>
    public static bool CheckRecovery(VaultEntry entry, IReadOnlyList<string> words)
    {
        try
        {
            Header header = HeaderStore.Load(entry.Layout).Header;
            Unlocker? unlocker = header.RecoveryUnlocker;
            // A drive with no recovery unlocker can never match a phrase.
            if (unlocker is null)
                return false;
            using SecureBytes entropy = Bip39.Entropy(words);
            using SecureBytes vmk = VaultCrypto.UnwrapVmkWithRecovery(unlocker, entropy, header.VaultId);
            // Success means only that unwrapping did not throw. The unwrapped key is disposed at
            // once.
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void UnlockWithRecovery(VaultEntry entry, IReadOnlyList<string> words)
    {
        entry.OpenOnUnlock = true;
        entry.Coordinator.RequestUnlockWithRecovery(words);
    }

    private static void OpenDrive(VaultEntry entry)
    {
        string? mountPoint = entry.Coordinator.MountPoint;
        // A trailing backslash makes the shell open the root of the mounted drive. This runs inside
        // the state callback, so a shell that can't open it must not stop the state change.
        try
        {
            if (mountPoint is not null) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(mountPoint + "\\") { UseShellExecute = true });
        }
        catch
        {
            // No shell for the drive; stay silent.
        }
    }

    /// <summary>Sets this drive’s decoy password.</summary>
    public void SetDecoyPassword(VaultEntry entry, string password)
        => VaultService.SetDecoyPassword(entry.Layout.Root, password);

    public void Lock(VaultEntry entry) => entry.Coordinator.Send(new VaultEvent.KeyRemoved());

    /// <summary>Creates a new CYDENIX Drive folder without adding it to the list until the user
    /// confirms (see <see cref="CommitCreate"/>), so dismissing that prompt can discard it
    /// entirely instead of leaving a locked folder behind (<see cref="DiscardCreate"/>).</summary>
    public async Task<PendingVault> CreateAsync(string parentDir, string name, Action<int>? onTouch = null)
    {
        if (!CanAddVault) throw new InvalidOperationException(Loc.T("A CYDENIX Drive already exists."));
        string root = Path.Combine(parentDir, name);
        VaultLayout layout = VaultService.ResolveLayout(root);
        bool rootExisted = Directory.Exists(layout.Root);
        int capacityMb = DefaultCapacityMb(parentDir);
        VaultCreateResult r = await VaultService.CreateAsync(root, name, capacityMb, _fido,
            Loc.T("First key"), true, default, "Primary key", true, onTouch);
        return new PendingVault(layout, r.RecoveryWords, rootExisted, r.Vmk);
    }

    public void CommitCreate(PendingVault pending)
    {
        Header header = HeaderStore.Load(pending.Layout).Header;
        AddEntry(pending.Layout, header);
        Persist();
        if (pending.Vmk is { } vmk)
        {
            // AddEntry appends, so the last item is the drive just committed.
            VaultEntry entry = _vaults[^1];
            entry.OpenOnUnlock = true;
            entry.Coordinator.MountFromVmk(vmk);
        }

    }

    public static void DiscardCreate(PendingVault pending)
    {
        pending.Vmk?.Dispose();
        VaultLayout layout = pending.Layout;
        try
        {
            // The folder is removed whole only if it did not exist before creation. Otherwise only
            // the header, the backup and the data that creation wrote are deleted, and the other
            // contents are left.
            if (!pending.RootExisted)
            {
                if (Directory.Exists(layout.Root))
                    Directory.Delete(layout.Root, recursive: true);
                return;
            }
            if (File.Exists(layout.HeaderPath)) File.Delete(layout.HeaderPath);
            if (File.Exists(layout.BackupPath)) File.Delete(layout.BackupPath);
            if (Directory.Exists(layout.DataPath)) Directory.Delete(layout.DataPath, recursive: true);
            else if (File.Exists(layout.DataPath)) File.Delete(layout.DataPath);
        }
        catch { }
    }

    /// <summary>
    /// First step of adding a key: an already enrolled key is touched to unwrap the drive's
    /// master key, which is held until <see cref="AddKeyEnrollAsync"/> or <see cref="AddKeyCancel"/>.
    /// </summary>
    public async Task AddKeyUnlockAsync(VaultEntry entry)
    {
        // Any master key still held from an earlier unfinished attempt is disposed first, so only
        // one attempt holds a key at a time.
        AddKeyCancel();
        _addKeyInProgress = true;
        Header header = entry.Header;
        var unlockers = header.FidoUnlockers
            .Select(u => (u.Id, u.CredentialId is null ? null : Base64Url.Decode(u.CredentialId), u.Salt is null ? null : Base64Url.Decode(u.Salt)))
            .Where(x => x.Item2 is not null && x.Item3 is not null)
            .Select(x => (x.Item1, x.Item2!, x.Item3!))
            .ToList();
        try
        {
            (string unlockerId, SecureBytes secret) = await _fido.DeriveFirstMatchingAsync(
                CydenixMarker.RpId, unlockers, header.Policy.RequirePin);
            Unlocker unlocker;
            // The touched key's secret is disposed as soon as the master key is unwrapped. Only
            // the master key is kept, until enroll or cancel.
            using (secret) { unlocker = header.Unlockers.First(u => u.Id == unlockerId); _addKeyVmk = VaultCrypto.UnwrapVmk(unlocker, secret, header.VaultId); }
            _addKeyEntry = entry;

        }
        catch
        {
            AddKeyCancel();
            throw;
        }
    }

    /// <summary>Removes an enrolled key without ever leaving a drive with none: <see cref="VaultCrypto.CanRevoke"/> refuses, with <see cref="VelriDorErrorKind.WouldLeaveTooFewUnlockers"/>, when this one is the only key that can still open it.</summary>
    public void RevokeKey(VaultEntry entry, string unlockerId)
    {
        Header header = HeaderStore.Load(entry.Layout).Header;
        if (!header.Unlockers.Any(u => u.Id == unlockerId)) return;
        if (!VaultCrypto.CanRevoke(header, unlockerId)) throw VelriDorException.WouldLeaveTooFewUnlockers();
        header.Unlockers.RemoveAll(u => u.Id == unlockerId);
        HeaderStore.Write(header, entry.Layout);
        entry.Header.Unlockers.Clear();
        // The loaded entry's unlocker list is updated in place to match what was written to disk.
        entry.Header.Unlockers.AddRange(header.Unlockers);
    }

    /// <summary>Second step of adding a key: binds the new key with the master key from
    /// <see cref="AddKeyUnlockAsync"/>, saves the header and mounts the drive.</summary>
    public async Task AddKeyEnrollAsync(Action<int>? onTouch = null)
    {
        if (_addKeyVmk is not { } vmk || _addKeyEntry is not { } entry) throw VelriDorException.UnwrapFailed();
        Header header = entry.Header;
        try
        {
            string? salt = header.FidoUnlockers.Select(u => u.Salt).FirstOrDefault(s => s is not null);
            // The new key reuses the salt of the first enrolled key that has one. It falls back to
            // 32 random bytes when there is none or when it fails to decode.
            byte[] saltBytes = salt is not null ? Base64Url.Decode(salt) ?? Randomness.Bytes(32) : Randomness.Bytes(32);
            // Credentials already bound are passed along so the same physical key is not enrolled
            // twice.
            var alreadyBound = header.FidoUnlockers.Select(u => u.CredentialId is { } c ? Base64Url.Decode(c) : null).Where(c => c is not null).Select(c => c!).ToList();
            using var bound = await VaultBinding.BindAsync(_fido, saltBytes, header.Policy.RequirePin,
                Loc.T("Backup key"), alreadyBound, onTouch);
            header.Unlockers.Add(VaultCrypto.MakeFidoUnlocker(
                VaultCrypto.NextFidoUnlockerId(header), Loc.T("Backup key"),
                bound.CredentialId, saltBytes, bound.Secret, vmk, header.VaultId,
                DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"), "fido2-hmac-secret"));
            // A header that can't be saved drops the new unlocker again, so memory matches the disk.
            try { HeaderStore.Write(header, entry.Layout); }
            catch { header.Unlockers.RemoveAt(header.Unlockers.Count - 1); throw; }
            // Copy the master key before AddKeyCancel disposes _addKeyVmk. The copy goes to
            // MountFromVmk, not the disposed buffer.
            var keep = new SecureBytes(vmk.Span);
            AddKeyCancel();
            entry.Coordinator.MountFromVmk(keep);
        }
        catch
        {
            AddKeyCancel();
            throw;
        }
    }

    public void AddKeyCancel()
    {
        _addKeyVmk?.Dispose();
        _addKeyVmk = null;
        _addKeyEntry = null;
        _addKeyInProgress = false;
    }


    private void AddEntry(VaultLayout layout, Header header)
    {
        // The coordinator callbacks capture this variable before the entry exists. A state change
        // that arrives before the entry is assigned below is ignored by the null check.
        VaultEntry? entry = null;
        var coordinator = new VaultCoordinator(layout, header, _fido,
            notice => HandleNotice(entry, notice, header.Label),
            state =>
            {
                if (entry is null) return;
                entry.State = state;
                switch (state.Kind)
                {
                    case VaultStateKind.Locked:
                        // Locking cancels any pending request to open the drive in Explorer.
                        entry.OpenOnUnlock = false;
                        if (entry.Coordinator.MountPoint is { } mp) ExplorerWindows.CloseWindowsAt(mp);
                        CleanTraces();
                        break;
                    // The drive opens once after a requested unlock, then the flag is cleared.
                    case VaultStateKind.Unlocked when entry.OpenOnUnlock:
                        entry.OpenOnUnlock = false;
                        OpenDrive(entry);
                        break;
                }
                Changed?.Invoke();
            },
            null);
        entry = new VaultEntry { Layout = layout, Header = header, Coordinator = coordinator };
        _vaults.Add(entry);
        _unresolvedPaths.RemoveAll(p => string.Equals(p, layout.Root, StringComparison.OrdinalIgnoreCase));
        // Traces are cleaned after the first mount attempt finishes, whatever its outcome. The
        // task is not awaited.
        _ = coordinator.EnsureMountedAsync().ContinueWith(_ => CleanTraces(), TaskScheduler.Default);
        WarnIfDiskZeroRemovable();
        Changed?.Invoke();
    }

    private void CleanTraces()
    {
        // Mount points are captured on the calling thread. The lock keeps background cleans from
        // overlapping.
        var letters = _vaults.Select(v => v.Coordinator.MountPoint).OfType<string>().ToList();
        _ = Task.Run(() => { lock (_traceSync) RecentTraces.Clean(letters); });
    }

    private void WarnIfDiskZeroRemovable()
    {
        if (_diskZeroWarned) return;
        // The disk check runs only once for the life of this registry, however many drives are
        // added.
        _diskZeroWarned = true;
        _ = Task.Run(() =>
        {
            if (DiskZeroCheck.IsDiskZeroRemovable())
                Notice?.Invoke(Loc.F("An SD card or USB drive is Disk 0 right now. Quit {0} before using a disk imaging tool (such as Raspberry Pi Imager or Rufus), or the tool may unmount your CYDENIX Drive.", FixedVaultName));
        });
    }

    private void LoadPersisted()
    {
        if (!File.Exists(_storePath)) return;
        string[] paths;
        try { paths = System.Text.Json.JsonSerializer.Deserialize<string[]>(File.ReadAllText(_storePath)) ?? []; }
        catch { return; }
        foreach (string path in paths)
        {
            try
            {
                VaultLayout layout = ResolveLayout(path);
                Header header = HeaderStore.Load(layout).Header;
                AddEntry(layout, header);
            }
            catch { RememberUnresolved(path); }
        }
    }

    /// <summary>Remembers a saved path that could not be loaded: kept out of <see cref="_vaults"/> so <see cref="CanAddVault"/> still refuses another drive, and re-appended to the saved list on every <see cref="Persist"/>.</summary>
    private void RememberUnresolved(string path)
    {
        string full;
        // Paths are stored in full form so the duplicate checks compare like with like. If the
        // path can't be normalized, it is kept as written.
        try { full = Path.GetFullPath(path); } catch { full = path; }
        if (_unresolvedPaths.Exists(p => string.Equals(p, full, StringComparison.OrdinalIgnoreCase))) return;
        if (_vaults.Any(v => string.Equals(v.Layout.Root, full, StringComparison.OrdinalIgnoreCase))) return;
        _unresolvedPaths.Add(full);
    }

    private void Persist()
    {
        var loaded = _vaults.Select(v => v.Layout.Root).ToList();
        // Saved paths are the loaded drives followed by the unresolved ones not already loaded,
        // compared case-insensitively. A drive that fails to load for now is therefore still
        // remembered.
        IEnumerable<string> all = loaded.Concat(_unresolvedPaths.Where(p => !loaded.Exists(l => string.Equals(l, p, StringComparison.OrdinalIgnoreCase))));
        File.WriteAllText(_storePath, System.Text.Json.JsonSerializer.Serialize(all.ToArray()));
    }

    private static VaultLayout ResolveLayout(string root) => new VaultLayout(VaultLayout.WithExtension(root));

    private void HandleNotice(VaultEntry? entry, VaultNotice notice, string label)
    {
        // A user-started attempt also ends when it succeeds, so a later background failure is not taken for it.
        if (notice is VaultNotice.Unlocked && entry is not null) entry.ManualUnlockPending = false;
        if (notice is VaultNotice.UnlockFailed failed)
        {
            // Clear regardless, so a later unrelated failure (background remount, device re-insert) cannot inherit a stale flag. Only a user-initiated attempt's failure reaches the dialog.
            bool userInitiated = entry?.ManualUnlockPending == true;
            if (entry is not null) entry.ManualUnlockPending = false;
            if (userInitiated)
            {
                // Only a failure the user started reaches the dialog, with its message text ready
                // to show.
                UnlockFailedDialog?.Invoke(entry!, failed.Error, UserFacing.Error(failed.Error));
                return;
            }
            // A background attempt in which every key failed is not reported.
            if (failed.Error == VelriDorErrorKind.AllAttemptsFailed) return;
        }
        Notice?.Invoke(NoticeText(notice, label));
    }

    private static string NoticeText(VaultNotice notice, string label) => notice switch
    {
        VaultNotice.AwaitingTouch => Loc.T("Touch your key to unlock"),
        VaultNotice.Unlocked => Loc.T("Unlocked and mounted"),
        VaultNotice.UnlockFailed failed => Loc.F("Unlock failed: {0}", UserFacing.Error(failed.Error)),
        VaultNotice.ForcedLock => Loc.T("Force-locked — any unsaved files may be lost"),
        VaultNotice.Relocked => Loc.T("Locked"),
        _ => label,
    };

    public void Dispose()
    {
        _idleTimer.Dispose();
        _session.Dispose();
        _sleep.Dispose();
        _watcher.Dispose();
        // Any master key still held from an unfinished key add is disposed here.
        AddKeyCancel();
        foreach (VaultEntry v in _vaults) v.Coordinator.Dispose();
    }

    /// <summary>A newly created drive awaiting <see cref="CommitCreate"/> or <see cref="DiscardCreate"/>.</summary>
    public sealed record PendingVault(VaultLayout Layout, string[] Words, bool RootExisted, SecureBytes? Vmk);
}
