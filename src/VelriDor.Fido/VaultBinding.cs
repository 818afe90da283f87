using VelriDor.Core;

namespace VelriDor.Fido;

/// <summary>Input to key derivation: the secret plus how it was obtained.</summary>
public sealed record BoundKey(byte[] CredentialId, SecureBytes Secret, bool UsedResident) : IDisposable
{
    /// <summary>
    /// Disposing the record wipes the secret it owns; callers must not dispose the SecureBytes
    /// separately.
    /// </summary>
    public void Dispose() => Secret.Dispose();
}

/// <summary>
/// The two vault-binding paths, with the CYDENIX enforcement decision centralized so the resident
/// path can never silently accept a non-CYDENIX passkey when enforcement is on.
/// </summary>
public static class VaultBinding
{
    /// <summary>Effective policy for binding. Null = follow the build-time default.</summary>
    public sealed record Policy(
        bool Enforce,
        IReadOnlyList<byte[]> TrustedKeys)
    {
        /// <summary>
        /// A new record on each read, so later changes to the build-time settings are picked up.
        /// </summary>
        public static Policy Current => new(CydenixMarker.IsEnforced, CydenixMarker.TrustedKeys);
    }

    public static async Task<BoundKey> BindAsync(
        IFidoProvider fido,
        byte[] salt,
        bool requirePin,
        string enrollLabel,
        IEnumerable<byte[]>? existingCredentialIds = null,
        Action<int>? onTouch = null,   // step 1 = marker, step 2 = credential
        Policy? policy = null,
        CancellationToken ct = default)
    {
        // An explicitly passed policy always wins over the build-time default.
        policy ??= Policy.Current;

        // With enforcement off no marker is read and the credential is not resident.
        if (!policy.Enforce)
        {
            // Off: mint a credential and derive its secret as normal.
            onTouch?.Invoke(1);
            var cred = await fido.EnrollAsync(CydenixMarker.RpId, enrollLabel, requirePin, ct);
            onTouch?.Invoke(2);
            var secret = await fido.DeriveSecretAsync(CydenixMarker.RpId, cred.CredentialId, salt, requirePin, ct);
            return new BoundKey(cred.CredentialId, secret, UsedResident: false);
        }

        // 1. Marker first — zero enrollments on a stranger's key.
        onTouch?.Invoke(1);
        // Reading the marker comes before anything is written to the key, so an unmarked key is
        // refused after one touch.
        var marker = await fido.ReadMarkerAsync(ct) ?? throw VelriDorException.NotCydenixKey();

        // 2. Resident sign-in produces the proof.
        onTouch?.Invoke(2);
        // A missing resident credential counts as a non-CYDENIX key, never as a fall-back to
        // enrollment.
        var binding = await fido.BindResidentAsync(CydenixMarker.RpId, salt, requirePin, ct)
            ?? throw VelriDorException.NotCydenixKey();

        try
        {
            // Marker, signature and authData must all check out against a trusted factory key; any
            // failure is reported as not CYDENIX.
            if (!CydenixMarker.Verify(
                    marker, binding.Signature, binding.AuthData, binding.ClientDataHash,
                    policy.TrustedKeys, CydenixMarker.RpId))
                throw VelriDorException.NotCydenixKey();

            // The check for a duplicate follows verification, so a duplicate report only ever
            // concerns a genuine key.
            if (existingCredentialIds is { } existing &&
                existing.Any(c => c.AsSpan().SequenceEqual(binding.CredentialId)))
                throw VelriDorException.KeyAlreadyAdded();

            return new BoundKey(binding.CredentialId, binding.Secret, UsedResident: true);
        }
        catch
        {
            // On any failure the derived secret is wiped before the exception goes on; on success
            // ownership passes to the BoundKey.
            binding.Dispose();
            throw;
        }
    }
}
