/*
 * Checks that a vault can be created, unlocked and locked end to end. A helper creates a vault in
 * a per-test temporary folder and reads its header back from disk. Tests then unlock it in four
 * ways: directly through VaultService, through a VaultCoordinator that changes state on events,
 * through a VaultDaemon that reacts to keys on KeyBus, and by calling LdfsFileSystem's Dokan
 * callbacks with mock file info. KeyBus is static, so it is cleared in both the constructor and
 * Dispose, and the "key bus" collection keeps these tests from running in parallel with others
 * that use it.
 */
using System.Text;
using DokanNet;
using VelriDor.Core;
using VelriDor.Fido;
using VelriDor.Ldfs;
using VelriDor.Ldfs.Mount;
using VelriDor.Vault;

namespace VelriDor.Tests;

[Collection("key bus")]
public class MountTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so each test instance gets its own
    /// folder.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "velridor-mount-" + Guid.NewGuid().ToString("N"));

    public MountTests() => KeyBus.Clear();

    public void Dispose()
    {
        KeyBus.Clear();
        // The existence check covers tests that never create the folder, and the recursive delete
        // removes the whole vault tree.
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    private string VaultPath => Path.Combine(_dir, "Drive");

    /// <summary>
    /// Creates the vault with no PIN and an empty binding policy, then reloads the header so tests
    /// see what was persisted. The grace period is set only on this loaded header, which is later
    /// passed to coordinators, and is not saved back here. When fido is null the vault gets only a
    /// recovery-phrase unlocker.
    /// </summary>
    private async Task<(VaultCreateResult Result, VaultLayout Layout, Header Header)> Create(IFidoProvider? fido = null, int grace = 0)
    {
        var result = await VaultService.CreateAsync(VaultPath, "CYDENIX", 100, fido, "First key", requirePin: false,
            bindingPolicy: new VaultBinding.Policy(false, Array.Empty<byte[]>()));
        var layout = VaultService.ResolveLayout(VaultPath);
        var header = HeaderStore.Load(layout).Header;
        header.Policy.GracePeriodSec = grace;
        return (result, layout, header);
    }

    [Fact]
    public async Task CreatedVaultUnlocksWithItsKeyAndItsWords()
    {
        var fido = new MockFidoProvider();
        var (result, layout, header) = await Create(fido);
        // A new vault has a 24-word phrase, both header files, and its unlockers in the order key
        // then phrase.
        Assert.Equal(24, result.RecoveryWords.Length);
        Assert.True(File.Exists(layout.HeaderPath) && File.Exists(layout.BackupPath));
        Assert.Equal(new[] { "fido2-hmac-secret", "recovery-phrase" }, header.Unlockers.Select(u => u.Type));
        Assert.EndsWith(".cydenix", layout.Root);

        // Each host is disposed before the next unlock, so R and S are mounted one at a time, and
        // each MountPoint is the letter followed by ":\\".
        using (var host = VaultService.UnlockWithRecovery(VaultPath, result.RecoveryWords, "R"))
            Assert.Equal("R:\\", host.MountPoint);
        using (var host = await VaultService.UnlockWithFidoAsync(VaultPath, fido, "S"))
            Assert.Equal("S:\\", host.MountPoint);
        // This unwraps the VMK from the phrase's entropy and opens the volume without mounting it,
        // to show that a new vault already contains the readme.
        using var vmk = VaultCrypto.UnwrapVmkWithRecovery(header.RecoveryUnlocker!, Bip39.Entropy(result.RecoveryWords), header.VaultId);
        var (volume, keys) = VaultService.OpenVmkVolume(layout, header, vmk);
        using (keys)
            Assert.Contains(VaultReadme.FileName, volume.List("").Select(e => e.Name));

        // Swapping the first two words keeps every word valid but changes the phrase, so the
        // unlock must fail. Creating a second vault at the same path must throw IOException.
        var words = (string[])result.RecoveryWords.Clone();
        (words[0], words[1]) = (words[1], words[0]);
        Assert.Throws<VelriDorException>(() => VaultService.UnlockWithRecovery(VaultPath, words, "T"));
        await Assert.ThrowsAsync<IOException>(() => Create(fido));
    }

    [Fact]
    public async Task VaultWithoutAKeyHasOnlyItsWords()
    {
        var (result, _, header) = await Create();
        Assert.Equal("recovery-phrase", header.Unlockers.Single().Type);
        await Assert.ThrowsAsync<InvalidOperationException>(() => VaultService.UnlockWithFidoAsync(VaultPath, new MockFidoProvider(), "T"));
        // A vault created without a key returns no VMK from creation.
        Assert.Null(result.Vmk);
    }

    [Fact]
    public async Task DecoyOpensWithItsPasswordOnly()
    {
        await Create();
        // A wrong decoy password gives false or null rather than an exception. The last assertion
        // shows that a three-character password is refused with ArgumentException.
        VaultService.SetDecoyPassword(VaultPath, "decoy-pass");
        Assert.True(VaultService.HasDecoy(VaultPath, "decoy-pass"));
        Assert.False(VaultService.HasDecoy(VaultPath, "wrong-pass"));
        Assert.Null(VaultService.TryOpenDecoyVolume(VaultPath, "wrong-pass"));
        Assert.Null(VaultService.TryUnlockDecoy(VaultPath, "wrong-pass", "U"));
        var opened = VaultService.TryOpenDecoyVolume(VaultPath, "decoy-pass")!.Value;
        // The second item of the tuple is disposable, like the keys from OpenVmkVolume, and is
        // released before the drive is mounted.
        opened.Item2.Dispose();
        using var host = VaultService.TryUnlockDecoy(VaultPath, "decoy-pass", "U");
        Assert.Equal("U:\\", host!.MountPoint);
        Assert.Throws<ArgumentException>(() => VaultService.SetDecoyPassword(VaultPath, "abc"));
    }

    /// <summary>
    /// The lock guards the list because notices may be added while the test thread reads it between
    /// KeyBus.Until polls.
    /// </summary>
    private static VaultCoordinator Coordinator(VaultLayout layout, Header header, IFidoProvider fido, List<VaultNotice> notices) =>
        new(layout, header, fido, n => { lock (notices) notices.Add(n); });

    [Fact]
    public async Task CoordinatorUnlocksWithTheKeyAndLocksWhenItIsRemoved()
    {
        var fido = new MockFidoProvider();
        var (_, layout, header) = await Create(fido);
        var notices = new List<VaultNotice>();
        using var coordinator = Coordinator(layout, header, fido, notices);
        // EnsureMountedAsync runs before RequestUnlock. KeyBus.Until returns a bool, and
        // Assert.True fails the test if the state never reaches Unlocked.
        await coordinator.EnsureMountedAsync();
        coordinator.RequestUnlock();
        Assert.True(KeyBus.Until(() => coordinator.State.Kind == VaultStateKind.Unlocked));
        Assert.Equal(coordinator.MountPoint, coordinator.State.MountPoint!.Path);
        Assert.Contains(new VaultNotice.AwaitingTouch(), notices);

        // With a grace period of 0, removing the key leads to Locked and a ForcedLock notice, with
        // no GracePeriod state in between.
        coordinator.Send(new VaultEvent.KeyRemoved());
        Assert.True(KeyBus.Until(() => coordinator.State.Kind == VaultStateKind.Locked));
        Assert.Contains(new VaultNotice.ForcedLock(), notices);
        // The drive stays mounted, empty, for the next unlock.
        Assert.NotNull(coordinator.MountPoint);
    }

    [Fact]
    public async Task CoordinatorUnlocksWithTheWordsAndRefusesWrongOnes()
    {
        var (result, layout, header) = await Create();
        var notices = new List<VaultNotice>();
        using var coordinator = Coordinator(layout, header, new MockFidoProvider(), notices);
        // The swapped phrase produces exactly one notice, UnlockFailed with BadMnemonic, and the
        // coordinator still accepts the correct words afterwards.
        var words = (string[])result.RecoveryWords.Clone();
        (words[0], words[1]) = (words[1], words[0]);
        coordinator.RequestUnlockWithRecovery(words);
        Assert.True(KeyBus.Until(() => notices.Count > 0));
        Assert.Equal(new VaultNotice.UnlockFailed(VelriDorErrorKind.BadMnemonic), notices.Single());

        coordinator.RequestUnlockWithRecovery(result.RecoveryWords);
        Assert.True(KeyBus.Until(() => coordinator.State.Kind == VaultStateKind.Unlocked));
    }

    [Fact]
    public async Task GracePeriodKeepsTheDriveUntilItRunsOut()
    {
        var fido = new MockFidoProvider();
        var (_, layout, header) = await Create(fido, grace: 1);
        var notices = new List<VaultNotice>();
        using var coordinator = Coordinator(layout, header, fido, notices);
        // This derives the secret directly from the mock key, using the single FIDO unlocker's
        // base64url credential id and salt, then unwraps the VMK. The VMK is wrapped in a new
        // SecureBytes for MountFromVmk, which skips the AwaitingTouch step. The unwrapped vmk is
        // disposed when the using block ends.
        using (var vmk = VaultCrypto.UnwrapVmk(header.FidoUnlockers.Single(), await fido.DeriveSecretAsync("", Base64Url.Decode(header.FidoUnlockers.Single().CredentialId!)!, Base64Url.Decode(header.FidoUnlockers.Single().Salt!)!, false), header.VaultId))
            coordinator.MountFromVmk(new SecureBytes(vmk.Span));
        Assert.True(KeyBus.Until(() => coordinator.State.Kind == VaultStateKind.Unlocked));

        // With grace set to 1, both the removal and the reinsertion are asserted without waiting,
        // so these transitions complete within Send. The second removal locks only after the
        // one-second timer expires.
        coordinator.Send(new VaultEvent.KeyRemoved());
        Assert.Equal(VaultStateKind.GracePeriod, coordinator.State.Kind);
        coordinator.Send(new VaultEvent.KeyInserted());
        Assert.Equal(VaultStateKind.Unlocked, coordinator.State.Kind);
        coordinator.Send(new VaultEvent.KeyRemoved());
        Assert.True(KeyBus.Until(() => coordinator.State.Kind == VaultStateKind.Locked));
    }

    /// <summary>A key whose answer waits until the test lets it through.</summary>
    private sealed class SlowKey(MockFidoProvider inner) : IFidoProvider
    {
        /// <summary>
        /// DeriveSecretAsync waits on Touched until the test completes it, and every other member
        /// forwards to the wrapped mock.
        /// </summary>
        public readonly TaskCompletionSource<bool> Touched = new();
        public override Task<IReadOnlyList<AuthenticatorInfo>> ListAuthenticatorsAsync(CancellationToken ct = default) => inner.ListAuthenticatorsAsync(ct);
        public override Task<EnrolledCredential> EnrollAsync(string rpId, string userLabel, bool requirePin = true, CancellationToken ct = default) => inner.EnrollAsync(rpId, userLabel, requirePin, ct);
        public override async Task<SecureBytes> DeriveSecretAsync(string rpId, byte[] credentialId, byte[] salt, bool requirePin, CancellationToken ct = default)
        {
            await Touched.Task;
            return await inner.DeriveSecretAsync(rpId, credentialId, salt, requirePin, ct);
        }
        public override Task<byte[]?> ReadMarkerAsync(CancellationToken ct = default) => inner.ReadMarkerAsync(ct);
        public override Task<ResidentBinding?> BindResidentAsync(string rpId, byte[] salt, bool requirePin, CancellationToken ct = default) => inner.BindResidentAsync(rpId, salt, requirePin, ct);
    }

    [Fact]
    public async Task AnAssertionThatArrivesAfterTheKeyWasPulledIsDiscarded()
    {
        var fido = new MockFidoProvider();
        var (_, layout, header) = await Create(fido);
        var slow = new SlowKey(fido);
        using var coordinator = Coordinator(layout, header, slow, new List<VaultNotice>());
        // Because the derivation is held back, the state stays AwaitingTouch. The key is pulled
        // before Touched is released. After 300 ms the late secret must not have mounted anything:
        // the state is still Locked and MountPoint is null, since EnsureMountedAsync was never
        // called.
        coordinator.RequestUnlock();
        Assert.Equal(VaultStateKind.AwaitingTouch, coordinator.State.Kind);
        coordinator.Send(new VaultEvent.KeyRemoved());
        slow.Touched.SetResult(true);
        Thread.Sleep(300);
        Assert.Equal(VaultStateKind.Locked, coordinator.State.Kind);
        Assert.Null(coordinator.MountPoint);
    }

    [Fact]
    public async Task DaemonLeavesTheDriveLockedWhenTheDevicePolicyRefusesTheKey()
    {
        var fido = new MockFidoProvider();
        var (_, layout, header) = await Create(fido);
        var notices = new List<VaultNotice>();
        var states = new List<VaultState>();
        // The daemon reports notices and state changes through separate callbacks. After a key is
        // plugged in and removed, the sleeps give it time to react. The test expects no notice, no
        // state change and a state that stays Locked.
        using var daemon = new VaultDaemon(layout, header, fido, n => { lock (notices) notices.Add(n); }, s => { lock (states) states.Add(s); });
        daemon.Start();
        KeyBus.Plug("add", "blue", "usb");
        Thread.Sleep(700);
        Assert.Equal(VaultStateKind.Locked, daemon.State.Kind);
        Assert.Empty(notices);
        KeyBus.Plug("remove", "blue");
        Thread.Sleep(400);
        Assert.Equal(VaultStateKind.Locked, daemon.State.Kind);
        Assert.Empty(states);
    }

    [Fact]
    public void FileSystemServesTheVolumeThroughDokan()
    {
        // These calls use a fresh VMK and a volume stored in the temporary folder, and invoke the
        // Dokan callbacks directly without a real mount. The second argument is the root of the
        // temporary path.
        var vmk = KeyHierarchy.GenerateVmk();
        var volume = LdfsVolume.Create(_dir, LdfsKeys.Derive(vmk, "v"));
        var fs = new LdfsFileSystem(volume, Path.GetPathRoot(_dir)!);
        var info = new MockDokanFileInfo();

        Assert.Equal(DokanResult.Success, fs.CreateFile("\\docs", DokanNet.FileAccess.GenericWrite, FileShare.None, FileMode.CreateNew, FileOptions.None, FileAttributes.Directory, new MockDokanFileInfo { IsDirectory = true }));
        Assert.Equal(DokanResult.Success, fs.CreateFile("\\docs\\a.txt", DokanNet.FileAccess.GenericWrite, FileShare.None, FileMode.CreateNew, FileOptions.None, FileAttributes.Normal, info));
        // This writes 11 bytes at offset 0 and reads 5 bytes from offset 6, giving "world". It
        // then truncates the file to 5 bytes, so the listing below shows a length of 5.
        Assert.Equal(DokanResult.Success, fs.WriteFile("\\docs\\a.txt", Encoding.UTF8.GetBytes("hello world"), out var written, 0, info));
        Assert.Equal(11, written);
        var buffer = new byte[5];
        Assert.Equal(DokanResult.Success, fs.ReadFile("\\docs\\a.txt", buffer, out var read, 6, info));
        Assert.Equal("world", Encoding.UTF8.GetString(buffer, 0, read));
        Assert.Equal(DokanResult.Success, fs.SetEndOfFile("\\docs\\a.txt", 5, info));
        fs.Cleanup("\\docs\\a.txt", info);
        fs.CloseFile("\\docs\\a.txt", info);

        fs.FindFiles("\\docs", out var files, new MockDokanFileInfo());
        Assert.Equal(("a.txt", 5L), (files.Single().FileName, files.Single().Length));
        // A directory that still holds a.txt cannot be deleted. After the file moves to the root,
        // its old path is not found.
        Assert.Equal(DokanResult.DirectoryNotEmpty, fs.DeleteDirectory("\\docs", new MockDokanFileInfo()));
        Assert.Equal(DokanResult.Success, fs.MoveFile("\\docs\\a.txt", "\\b.txt", false, new MockDokanFileInfo()));
        Assert.Equal(DokanResult.FileNotFound, fs.CreateFile("\\docs\\a.txt", DokanNet.FileAccess.GenericRead, FileShare.Read, FileMode.Open, FileOptions.None, FileAttributes.Normal, new MockDokanFileInfo()));

        // DeleteFile returns Success, and the file is removed at Cleanup once DeletePending is
        // set. After that the root lists only "docs".
        var delete = new MockDokanFileInfo();
        Assert.Equal(DokanResult.Success, fs.DeleteFile("\\b.txt", delete));
        delete.DeletePending = true;
        fs.Cleanup("\\b.txt", delete);
        fs.FindFiles("\\", out files, new MockDokanFileInfo());
        Assert.Equal(new[] { "docs" }, files.Select(f => f.FileName));

        // Locked: nothing is listed and nothing can be written.
        fs.SetVolume(null);
        fs.FindFiles("\\", out files, new MockDokanFileInfo());
        Assert.Empty(files);
        // With no volume, a write is refused with AccessDenied, while opening a path that existed
        // before reports FileNotFound.
        Assert.Equal(DokanResult.AccessDenied, fs.CreateFile("\\new.txt", DokanNet.FileAccess.GenericWrite, FileShare.None, FileMode.CreateNew, FileOptions.None, FileAttributes.Normal, new MockDokanFileInfo()));
        Assert.Equal(DokanResult.FileNotFound, fs.CreateFile("\\docs", DokanNet.FileAccess.GenericRead, FileShare.Read, FileMode.Open, FileOptions.None, FileAttributes.Normal, new MockDokanFileInfo()));
    }
}
