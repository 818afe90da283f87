using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using VelriDor.Core;

namespace VelriDor.Fido;

/// <summary>
/// Production provider backed by the Windows WebAuthn API. It is intentionally thin on file-format
/// logic (all of which lives in VelriDor.Core) so the OS surface area is bounded.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WebAuthnFidoProvider : IFidoProvider
{
    private const string Dll = "webauthn.dll";

    // webauthn.dll exports used for diagnostics.
    [DllImport(Dll, CallingConvention = CallingConvention.Winapi, ExactSpelling = true)]
    private static extern int WebAuthNGetApiVersionNumber();

    [DllImport(Dll, CallingConvention = CallingConvention.Winapi, ExactSpelling = true,
        CharSet = CharSet.Unicode)]
    private static extern nint WebAuthNGetErrorName(int hr);

    /// <summary>WebAuthn API version the OS is exposing.</summary>
    public static int ApiVersion()
    {
        // Checked before the P/Invoke so non-Windows hosts get a domain error instead of a load
        // failure.
        if (!OperatingSystem.IsWindows()) throw VelriDorException.NoAuthenticatorPresent();
        return WebAuthNGetApiVersionNumber();
    }

    public static string ErrorName(int hr)
    {
        var ptr = WebAuthNGetErrorName(hr);
        // Falls back to the hex HRESULT, for example 0x80090027, when the OS gives no name.
        return ptr != IntPtr.Zero ? Marshal.PtrToStringUni(ptr) ?? $"0x{hr:x8}" : $"0x{hr:x8}";
    }

    /// <summary>
    /// Windows' registered external authenticators, as display names with the size of their ids.
    /// </summary>
    public static IReadOnlyList<string> ExternalAuthenticatorNames()
    {
        var names = new List<string>();
        foreach (var (friendly, id) in WebAuthnNative.EnumerateAuthenticators())
            names.Add($"{(string.IsNullOrEmpty(friendly) ? "(unnamed)" : friendly)}  " +
                      $"(id {id.Length}B)");
        return names;
    }

    public override Task<IReadOnlyList<AuthenticatorInfo>> ListAuthenticatorsAsync(CancellationToken ct = default)
    {
        // Throws on non-Windows, so listing needs a Windows host.
        var version = ApiVersion();
        // hmac-secret needs API >= 4.
        var info = new AuthenticatorInfo($"Windows Security Key (webauthn v{version})",
            HasHmacSecret: version >= 4);
        return Task.FromResult<IReadOnlyList<AuthenticatorInfo>>(new[] { info });
    }

    public override Task<EnrolledCredential> EnrollAsync(
        string rpId, string userLabel, bool requirePin = true, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            if (!OperatingSystem.IsWindows()) throw VelriDorException.NoAuthenticatorPresent();
            var id = WebAuthnNative.MakeCredential(rpId, userLabel, requirePin);
            return new EnrolledCredential(id, rpId);
        }, ct);

    public override Task<SecureBytes> DeriveSecretAsync(
        string rpId, byte[] credentialId, byte[] salt, bool requirePin, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            if (!OperatingSystem.IsWindows()) throw VelriDorException.NoAuthenticatorPresent();
            var secret = WebAuthnNative.GetAssertionHmacSecret(rpId, credentialId, salt, requirePin);
            try
            {
                // The native buffer is zeroed in finally whether or not constructing the
                // SecureBytes succeeds.
                return new SecureBytes(secret); // primitive copies; plaintext secret buffer zeroed below
            }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(secret); }
        }, ct);

    /// <summary>
    /// One assertion across all given credential ids; returns the answering credential id and a
    /// <strong>SecureBytes</strong> hmac-secret output. The plaintext output buffer is wiped in finally.
    /// </summary>
    public override Task<(byte[] CredentialId, SecureBytes Secret)> DeriveSecretMultiAsync(
        string rpId, IReadOnlyList<byte[]> credentialIds, byte[] salt, bool requirePin,
        CancellationToken ct = default) =>
        Task.Run(() =>
        {
            if (!OperatingSystem.IsWindows())
                throw VelriDorException.NoAuthenticatorPresent();
            var (credentialId, secret) =
                WebAuthnNative.GetAssertionHmacSecretMulti(rpId, credentialIds, salt, requirePin);
            try
            {
                // The credential id is returned as-is; only the hmac-secret output is wiped here.
                return (credentialId, new SecureBytes(secret));
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(secret);
            }
        }, ct);

    public override Task<byte[]?> ReadMarkerAsync(CancellationToken ct = default) =>
        Task.Run(() =>
        {
            if (!OperatingSystem.IsWindows()) throw VelriDorException.NoAuthenticatorPresent();
            // The marker lives in a separate relying party, and its user handle is the marker
            // bytes; no PIN is asked for reading it.
            return WebAuthnNative.GetAssertionDiscoverable(
                "marker." + CydenixMarker.RpId, salt: null, requirePin: false)?.UserId;
        }, ct);

    public override Task<ResidentBinding?> BindResidentAsync(
        string rpId, byte[] salt, bool requirePin, CancellationToken ct = default) =>
        Task.Run<ResidentBinding?>(() =>
        {
            if (!OperatingSystem.IsWindows()) throw VelriDorException.NoAuthenticatorPresent();
            var a = WebAuthnNative.GetAssertionDiscoverable(rpId, salt, requirePin);
            // No discoverable credential for this relying party yields null, which callers treat
            // as a non-CYDENIX key.
            if (a is null) return null;

            // hmac-secret output is required; vaults are always salt-based.
            var secret = a.HmacSecret ?? throw VelriDorException.UnwrapFailed();
            try
            {
                return new ResidentBinding(a.CredentialId, new SecureBytes(secret),
                    a.AuthData, a.Signature, a.ClientDataHash);
            }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(secret); }
        }, ct);
}
