using VelriDor.Core;

namespace VelriDor.Fido;

/// <summary>The seam between orchestration and the FIDO authenticator.</summary>
public abstract class IFidoProvider
{
    /// <summary>Connected authenticators as (name, HasHmacSecret).</summary>
    public abstract Task<IReadOnlyList<AuthenticatorInfo>> ListAuthenticatorsAsync(CancellationToken ct = default);

    /// <summary>
    /// Enroll a credential bound to <paramref name="rpId"/> under <paramref name="userLabel"/>.
    /// <paramref name="requirePin"/> selects whether user verification is required.
    /// </summary>
    public abstract Task<EnrolledCredential> EnrollAsync(string rpId, string userLabel, bool requirePin = true, CancellationToken ct = default);

    /// <summary>
    /// Derive the secret for the named credential on the current authenticator from <paramref name="salt"/>.
    /// </summary>
    public abstract Task<SecureBytes> DeriveSecretAsync(string rpId, byte[] credentialId, byte[] salt, bool requirePin, CancellationToken ct = default);

    /// <summary>
    /// Read the marker bytes stored on the current authenticator, if any.
    /// </summary>
    public abstract Task<byte[]?> ReadMarkerAsync(CancellationToken ct = default);

    /// <summary>Assert over <paramref name="rpId"/> with <paramref name="salt"/> and return the
    /// credentialId, the secret and the signed assertion data.
    /// The returned binding owns the secret; dispose when done.</summary>
    public abstract Task<ResidentBinding?> BindResidentAsync(string rpId, byte[] salt, bool requirePin, CancellationToken ct = default);

    /// <summary>
    /// Try the given credentialIds in order; first match wins. Returns the WINNING credentialId +
    /// its secret.</summary>
    public virtual async Task<(byte[] CredentialId, SecureBytes Secret)> DeriveSecretMultiAsync(
        string rpId,
        IReadOnlyList<byte[]> credentialIds,
        byte[] salt,
        bool requirePin,
        CancellationToken ct = default)
    {
        // Order decides the winner. The first credentialId whose derivation succeeds is returned,
        // and later ones are never tried.
        foreach (var cid in credentialIds)
        {
            try
            {
                // Only CredentialNotOnThisKey moves on to the next id. Any other exception
                // propagates and ends the search.
                var s = await DeriveSecretAsync(rpId, cid, salt, requirePin, ct);
                return (cid, s);
            }
            catch (VelriDorException e) when (e.Kind == VelriDorErrorKind.CredentialNotOnThisKey)
            {
                // Try the next one.
            }
        }
        // This is also reached for an empty list.
        throw VelriDorException.CredentialNotOnThisKey();
    }

    /// <summary>
    /// Returns the product serial of the first candidate whose credential is on this key, with its secret.
    /// When several candidates share one salt, they are tried in a single pass and the winning
    /// credentialId is mapped back to its candidate; otherwise each candidate is tried in turn.
    /// </summary>
    public async Task<(string ProductSerial, SecureBytes Secret)> DeriveFirstMatchingAsync(
        string rpId,
        IReadOnlyList<(string ProductSerial, byte[] CredentialId, byte[] Salt)> candidates,
        bool requirePin,
        CancellationToken ct = default)
    {
        if (candidates.Count == 0)
        {
            throw VelriDorException.CredentialNotOnThisKey();
        }

        var firstSalt = candidates[0].Salt;
        // Only two or more candidates whose salts are byte-equal to the first share one pass. A
        // single candidate uses the loop below.
        if (candidates.Count > 1 && candidates.All(c => c.Salt.AsSpan().SequenceEqual(firstSalt)))
        {
            var (credentialId, secret) = await DeriveSecretMultiAsync(rpId, candidates.Select(c => c.CredentialId).ToList(), firstSalt, requirePin, ct);
            foreach (var c in candidates)
            {
                // Candidates are matched by content, not by reference. If candidates repeat a
                // credentialId, the earliest one's serial is returned.
                if (c.CredentialId.AsSpan().SequenceEqual(credentialId))
                {
                    return (c.ProductSerial, secret);
                }
            }
            // The secret is not returned here, so it is disposed before throwing.
            secret.Dispose();
            throw VelriDorException.CredentialNotOnThisKey();
        }

        // With differing salts, each candidate gets its own derivation with its own salt, in list
        // order.
        foreach (var candidate in candidates)
        {
            try
            {
                var secret = await DeriveSecretAsync(rpId, candidate.CredentialId, candidate.Salt, requirePin, ct);
                return (candidate.ProductSerial, secret);
            }
            catch (VelriDorException e) when (e.Kind == VelriDorErrorKind.CredentialNotOnThisKey)
            {
            }
        }

        throw VelriDorException.CredentialNotOnThisKey();
    }
}
