namespace VelriDor.Fido;

/// <summary>An authenticator's name and whether it supports hmac-secret.</summary>
public sealed record AuthenticatorInfo(string Name, bool HasHmacSecret);

/// <summary>An enrolled credential id and the relying party it is bound to.</summary>
public sealed record EnrolledCredential(byte[] CredentialId, string RpId);

/// <summary>
/// The outcome of a resident-credential assertion.
/// Owns the secret; dispose when done.
/// </summary>
public sealed record ResidentBinding(
    byte[] CredentialId,
    VelriDor.Core.SecureBytes Secret,
    byte[] AuthData,
    byte[] Signature,
    byte[] ClientDataHash) : IDisposable
{
    /// <summary>
    /// Only the secret is released. The byte arrays are left as they are and are not cleared.
    /// </summary>
    public void Dispose() => Secret.Dispose();
}
