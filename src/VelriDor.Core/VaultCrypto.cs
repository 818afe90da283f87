using System.Text;

namespace VelriDor.Core;

/// <summary>
/// Wraps and unwraps the VMK for each unlocker: the KEK is HKDF-SHA256 of the key's hmac-secret
/// output or of the recovery entropy, and the VMK is sealed with AES-256-GCM bound to the vault id,
/// the unlocker and its creation time.
/// </summary>
public static class VaultCrypto
{
    public const string RecoveryType = "recovery-phrase";

    public static Unlocker MakeFidoUnlocker(string id, string label, byte[] credentialId, byte[] salt,
        SecureBytes secret, SecureBytes vmk, string vaultId, string createdAt, string method = "fido2-hmac-secret")
    {
        var u = new Unlocker
        {
            Id = id, Type = method, Label = label, CreatedAt = createdAt,
            CredentialId = Base64Url.Encode(credentialId), Salt = Base64Url.Encode(salt),
        };
        u.WrappedVmk = Wrap(u, secret, vmk, vaultId);
        return u;
    }

    public static Unlocker MakeRecoveryUnlocker(SecureBytes recoveryEntropy, SecureBytes vmk, string vaultId,
        string createdAt, string id)
    {
        var u = new Unlocker { Id = id, Type = RecoveryType, Label = "Recovery phrase", CreatedAt = createdAt };
        u.WrappedVmk = Wrap(u, recoveryEntropy, vmk, vaultId);
        return u;
    }

    /// <summary>Throws UnwrapFailed when the secret is not this unlocker's.</summary>
    public static SecureBytes UnwrapVmk(Unlocker unlocker, SecureBytes secret, string vaultId)
    {
        using var kek = Kek(unlocker, secret, vaultId);
        return Crypto.GcmOpen(kek, unlocker.WrappedVmk.ToBox(), Aad(unlocker, vaultId));
    }

    /// <summary>A well-formed phrase that does not open this vault counts as a wrong phrase.</summary>
    public static SecureBytes UnwrapVmkWithRecovery(Unlocker unlocker, SecureBytes recoveryEntropy, string vaultId)
    {
        try { return UnwrapVmk(unlocker, recoveryEntropy, vaultId); }
        catch (VelriDorException e) when (e.Kind == VelriDorErrorKind.UnwrapFailed) { throw VelriDorException.InvalidRecoveryPhrase(); }
    }

    /// <summary>"u-NN", one past the highest numbered unlocker id.</summary>
    public static string NextFidoUnlockerId(Header header)
    {
        var max = header.Unlockers
            .Select(u => u.Id.StartsWith("u-", StringComparison.Ordinal) && int.TryParse(u.Id[2..], out var n) ? n : 0)
            .DefaultIfEmpty(0).Max();
        return $"u-{max + 1:00}";
    }

    /// <summary>An unlocker may go only while at least two ways to unlock remain after it.</summary>
    public static bool CanRevoke(Header header, string unlockerId) =>
        header.Unlockers.Count(u => u.Id != unlockerId) >= 2;

    private static WrappedKey Wrap(Unlocker unlocker, SecureBytes secret, SecureBytes vmk, string vaultId)
    {
        using var kek = Kek(unlocker, secret, vaultId);
        return WrappedKey.FromBox(Crypto.GcmSeal(kek, vmk, Aad(unlocker, vaultId)));
    }

    private static SecureBytes Kek(Unlocker unlocker, SecureBytes secret, string vaultId) =>
        Crypto.HkdfSha256(secret, Encoding.UTF8.GetBytes(vaultId), "CYDENIX-v1-kek-" + unlocker.Type);

    private static byte[] Aad(Unlocker unlocker, string vaultId) =>
        Encoding.UTF8.GetBytes($"{vaultId}|{unlocker.Id}|{unlocker.Type}|{unlocker.CreatedAt}");
}
