using System.Runtime.Versioning;
using VelriDor.Core;
using VelriDor.Fido;
using VelriDor.Ldfs;

namespace VelriDor.Ldfs.Mount;

/// <summary>
/// Vault creation and opening.
/// </summary>
[SupportedOSPlatform("windows")]
public static class VaultService
{
    /// <summary>
    /// Where a vault's layout resolves from a typed path.
    /// </summary>
    public static VaultLayout ResolveLayout(string vaultPath)
        => new(VaultLayout.WithExtension(vaultPath));

    /// <summary>
    /// Synchronous wrapper with no security key and no PIN. The resulting vault can be opened only
    /// with the recovery phrase.
    /// </summary>
    public static VaultCreateResult Create(string vaultPath, string label, int sizeMb)
        => CreateAsync(vaultPath, label, sizeMb, null, "", requirePin: false).GetAwaiter().GetResult();

    /// <param name="enrollName">
    /// FIDO user display name recorded on the new credential. Callers pass the volume
    /// label; null falls back to <paramref name="keyLabel"/>.
    /// </param>
    public static async Task<VaultCreateResult> CreateAsync(string vaultPath, string label, int sizeMb,
        IFidoProvider? fido, string keyLabel, bool requirePin = true,
        CancellationToken ct = default, string? enrollName = null, bool keepVmk = false,
        Action<int>? onTouch = null, VaultBinding.Policy? bindingPolicy = null)
    {
        var layout = ResolveLayout(vaultPath);
        if (File.Exists(layout.HeaderPath))
            throw new IOException($"A vault already exists here: {layout.Root}");

        // The lowercase id and the UTC second-precision timestamp are both passed into every
        // unlocker's wrapping. They must be identical to the values stored in the header.
        var vaultId = Guid.NewGuid().ToString().ToLowerInvariant();
        var createdAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

        var vmk = KeyHierarchy.GenerateVmk();
        try
        {
            // Touch the key first: no security key means nothing is written at all.
            Unlocker? fidoUnlocker = null;
            if (fido is not null)
            {
                var salt = Randomness.Bytes(32);
                var name = enrollName ?? keyLabel;
                using var bound = await VaultBinding.BindAsync(fido, salt, requirePin, name,
                    null, onTouch, bindingPolicy, ct);
                fidoUnlocker = VaultCrypto.MakeFidoUnlocker("u-01", keyLabel, bound.CredentialId, salt,
                    bound.Secret, vmk, vaultId, createdAt, method: "fido2-hmac-secret");
            }

            Directory.CreateDirectory(layout.Root);
            var (recoverySecret, words) = Bip39.GenerateRecovery();
            try
            {
                var recoveryUnlocker = VaultCrypto.MakeRecoveryUnlocker(recoverySecret, vmk, vaultId,
                    createdAt, "u-recovery");

                using var keys = LdfsKeys.Derive(vmk, vaultId);
                var vol = LdfsVolume.Create(layout.DataPath, keys);
                VaultReadme.WriteIfAbsent(vol);

                var unlockers = new List<Unlocker>();
                // The FIDO unlocker is listed first. The recovery unlocker is always present, so a
                // vault created without a key still has one unlocker.
                if (fidoUnlocker is not null) unlockers.Add(fidoUnlocker);
                unlockers.Add(recoveryUnlocker);

                var header = new Header
                {
                    VaultId = vaultId,
                    Label = label,
                    CreatedAt = createdAt,
                    Volume = new VolumeSpec
                    {
                        Type = "ldfs-v1",
                        Fs = "ldfs",
                        SizeMb = sizeMb,
                        RootDirId = Base64Url.Encode(vol.RootDirId),
                    },
                    Policy = new Policy { RequirePin = requirePin, LockOnSleep = true },
                    Unlockers = unlockers,
                };
                // The header is written last, after the volume and both unlockers exist. The
                // File.Exists check above only looks at HeaderPath, so a run that fails before
                // this line does not count as an existing vault on retry.
                HeaderStore.Write(header, layout);

                return new VaultCreateResult(vaultId, words,
                    keepVmk ? new SecureBytes(vmk.Span) : null);
            }
            finally
            {
                // The recovery secret is disposed as soon as creation finishes or fails. Only the
                // phrase words leave this method.
                recoverySecret.Dispose();
            }
        }
        finally
        {
            // Disposing the VMK here is only safe because the keepVmk result copies it into a new
            // SecureBytes first. Returning vmk itself would hand the caller a disposed buffer.
            vmk?.Dispose();
        }
    }

    /// <summary>Opens a vault with its recovery phrase and mounts it.</summary>
    public static LdfsMountHost UnlockWithRecovery(string vaultPath, IReadOnlyList<string> words,
        string drive)
    {
        var layout = ResolveLayout(vaultPath);
        var header = HeaderStore.Load(layout).Header;
        var unlocker = header.RecoveryUnlocker
            ?? throw new InvalidOperationException("This vault has no recovery phrase unlocker.");
        using var entropy = Bip39.Entropy(words);
        using var vmk = VaultCrypto.UnwrapVmkWithRecovery(unlocker, entropy, header.VaultId);
        return MountVmk(layout, header, vmk, drive);
    }

    /// <summary>Opens a vault with a security key and mounts it.</summary>
    public static async Task<LdfsMountHost> UnlockWithFidoAsync(string vaultPath, IFidoProvider fido,
        string drive, CancellationToken ct = default)
    {
        var layout = ResolveLayout(vaultPath);
        var header = HeaderStore.Load(layout).Header;
        // Skips unlockers missing a credential id or a salt. Such entries cannot be offered to the
        // key.
        var candidates = header.FidoUnlockers
            .Select(u => (id: u.Id,
                          cred: u.CredentialId is null ? null : Base64Url.Decode(u.CredentialId),
                          salt: u.Salt is null ? null : Base64Url.Decode(u.Salt)))
            .Where(x => x.cred is not null && x.salt is not null)
            .Select(x => (x.id, x.cred!, x.salt!))
            .ToList();
        if (candidates.Count == 0)
            throw new InvalidOperationException("This vault has no security key unlocker. Use the recovery phrase.");
        var (unlockerId, secret) = await fido.DeriveFirstMatchingAsync(
            CydenixMarker.RpId, candidates, header.Policy.RequirePin, ct);
        using var _ = secret;
        // DeriveFirstMatchingAsync only chooses among the candidate ids built from
        // header.Unlockers. So First is expected to find a match.
        var unlocker = header.Unlockers.First(u => u.Id == unlockerId);
        using var vmk = VaultCrypto.UnwrapVmk(unlocker, secret, header.VaultId);
        return MountVmk(layout, header, vmk, drive);
    }

    /// <summary>
    /// Tries to open the decoy volume this <paramref name="input"/> keys, and mounts it
    /// if found. Returns null when it isn't a decoy password.
    /// </summary>
    public static LdfsMountHost? TryUnlockDecoy(string vaultPath, string input, string drive)
    {
        var opened = TryOpenDecoyVolume(vaultPath, input);
        // A mount failure after a successful open is cleaned up by MountOpenedVolume, which
        // disposes the keys.
        return opened is null ? null : MountOpenedVolume(ResolveLayout(vaultPath), opened.Value.Item1, opened.Value.Item2, drive);
    }

    /// <summary>
    /// Returns the opened decoy volume but does <b>not</b> mount it; null when this
    /// input has no decoy volume.
    /// </summary>
    public static (LdfsVolume, LdfsKeys)? TryOpenDecoyVolume(string vaultPath, string input)
    {
        var layout = ResolveLayout(vaultPath);
        var header = HeaderStore.Load(layout).Header;

        // Uses DecoyVault.Pbkdf2Iterations, the same count as SetDecoyPassword and HasDecoy. If
        // these differ, the same password derives a different key and its decoy is not found.
        using var containerKey = DecoyVault.ContainerKey(input, header.VaultId, DecoyVault.Pbkdf2Iterations);
        if (!DecoyVaultStore.HasDecoy(layout.DataPath, containerKey, header.VaultId))
            return null;

        var rootPointerPath = Path.Combine(layout.DataPath,
            DecoyVault.DecoyRootFileName(containerKey, header.VaultId));
        // The decoy volume's keys come from the password-derived container key, not from the VMK.
        // This keeps it separate from the main volume.
        var keys = LdfsKeys.Derive(containerKey, header.VaultId);
        try
        {
            // On success the caller owns both the volume and the keys. On failure the keys are
            // disposed and the exception is rethrown.
            return (LdfsVolume.Open(rootPointerPath, keys,
                DecoyVault.DecoyRootDirId(containerKey, header.VaultId)), keys);
        }
        catch
        {
            keys.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Creates the decoy volume for this vault, keyed by <paramref name="password"/>.
    /// No-op if this password already has one.
    /// </summary>
    public static void SetDecoyPassword(string vaultPath, string password)
    {
        if (!DecoyVault.IsAcceptablePassword(password))
            throw new ArgumentException("The decoy password must be at least 4 characters.");

        var layout = ResolveLayout(vaultPath);
        var header = HeaderStore.Load(layout).Header;
        using var containerKey = DecoyVault.ContainerKey(password, header.VaultId, DecoyVault.Pbkdf2Iterations);
        // Returns early without error if this password already has a decoy, so calling this again
        // with the same password does not recreate it.
        if (DecoyVaultStore.HasDecoy(layout.DataPath, containerKey, header.VaultId))
            return;

        // The decoy is given the same SizeMb as the main volume.
        DecoyVaultStore.CreateDecoy(layout.DataPath, containerKey, header.VaultId, header.Volume.SizeMb);
    }

    /// <summary>True if a decoy volume has already been set up for this password on this vault.</summary>
    public static bool HasDecoy(string vaultPath, string password)
    {
        var layout = ResolveLayout(vaultPath);
        var header = HeaderStore.Load(layout).Header;
        using var containerKey = DecoyVault.ContainerKey(password, header.VaultId, DecoyVault.Pbkdf2Iterations);
        return DecoyVaultStore.HasDecoy(layout.DataPath, containerKey, header.VaultId);
    }

    private static LdfsMountHost MountVmk(VaultLayout layout, Header header, SecureBytes vmk, string drive)
    {
        var (volume, keys) = OpenVmkVolume(layout, header, vmk);
        return MountOpenedVolume(layout, volume, keys, drive);
    }

    /// <summary>Opens a verified VMK without mounting. Callers own the returned volume and keys.</summary>
    public static (LdfsVolume Volume, LdfsKeys Keys) OpenVmkVolume(VaultLayout layout, Header header, SecureBytes vmk)
    {
        // A null RootDirId, or one that decodes to null, is treated as a corrupt header.
        var root = Base64Url.Decode(header.Volume.RootDirId ?? throw VelriDorException.HeaderCorrupt())
                   ?? throw VelriDorException.HeaderCorrupt();
        var keys = LdfsKeys.Derive(vmk, header.VaultId);
        try
        {
            return (LdfsVolume.Open(layout.DataPath, keys, root), keys);
        }
        catch
        {
            keys.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Takes ownership of ownedKeys. Before the host exists, a failure disposes the keys directly.
    /// Once the host is built, it owns them, so a failure disposes the host instead. This way the
    /// keys are disposed exactly once.
    /// </summary>
    private static LdfsMountHost MountOpenedVolume(VaultLayout layout, LdfsVolume volume, IDisposable ownedKeys, string drive)
    {
        LdfsMountHost? host = null;
        try
        {
            // Passes the drive root of the data directory's full path, for example C:\ for a
            // relative path under C:.
            var ldfsRoot = Path.GetPathRoot(Path.GetFullPath(layout.DataPath))!;
            host = new LdfsMountHost(new LdfsFileSystem(volume, ldfsRoot), ownedKeys);
            host.Mount(drive);
            return host;
        }
        catch
        {
            if (host is not null) host.Dispose(); else ownedKeys.Dispose();
            throw;
        }
    }

    public static HeaderLoadResult LoadHeader(string vaultPath)
        => HeaderStore.Load(ResolveLayout(vaultPath));
}
