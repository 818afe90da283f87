/*
 * Wraps the Windows WebAuthn native API. A USB security key can create an ES256 credential with
 * the hmac-secret extension, and later answer assertions that return the 32-byte hmac-secret
 * output for a given salt. Each public call builds its native request structs in an Arena of
 * HGlobal blocks that lives for that call. It then calls webauthn.dll, copies the needed fields
 * out of the DLL-owned result, and frees that result with the matching WebAuthNFree function.
 * TelletiaKeyDevicePolicy.EnsureAllowedDevicePresent runs before each ceremony and again after it
 * succeeds. All assertions go through GetAssertionCore, and failing HRESULTs become
 * VelriDorException values through Map.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using VelriDor.Core;

namespace VelriDor.Fido;

/// <summary>
/// webauthn.dll P/Invoke. The hmac-secret extension gives a deterministic
/// 32-byte secret per (credential, salt).
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WebAuthnNative
{
    /// <summary>
    /// Every native entry point except GetConsoleWindow and GetForegroundWindow binds to this DLL
    /// name.
    /// </summary>
    private const string Dll = "webauthn.dll";

    /// <summary>
    /// Written into the dwVersion field of each request struct; the field layout declared below
    /// must match the version written here.
    /// </summary>
    private const uint RpVersion = 1, UserVersion = 1, ClientDataVersion = 1,
        CoseParamVersion = 1, CredentialExVersion = 1;
    /// <summary>
    /// Written into MakeCredentialOptions.dwVersion; that struct must carry every field this
    /// options version defines, in order.
    /// </summary>
    private const uint MakeCredOptionsVersion = 3;
    private const uint GetAssertionOptionsVersion = 6;

    /// <summary>
    /// Fixed client data with no challenge, used by MakeCredential and the allow-list assertions,
    /// so its hash is identical on every such call; only GetAssertionDiscoverable builds per-call
    /// JSON.
    /// </summary>
    private static readonly byte[] ClientDataJson =
        Encoding.UTF8.GetBytes("{\"type\":\"velridor\"}");

    /// <summary>
    /// COSE algorithm id for ES256 (ECDSA P-256 with SHA-256), the only algorithm offered at
    /// creation.
    /// </summary>
    private const int CoseEs256 = -7;
    /// <summary>
    /// Both ceremonies ask for roaming authenticators through this attachment value rather than a
    /// built-in one.
    /// </summary>
    private const uint AttachmentCrossPlatform = 2; // USB key
    /// <summary>
    /// Transport hint set on every allow-list entry built in GetAssertionCore.
    /// </summary>
    private const uint CtapTransportUsb = 1;
    /// <summary>
    /// In both ceremonies requirePin true maps to UvRequired and false to UvDiscouraged.
    /// </summary>
    private const uint UvRequired = 1, UvPreferred = 2, UvDiscouraged = 3;
    /// <summary>
    /// No attestation statement is requested, so MakeCredential reads only the credential id from
    /// the result.
    /// </summary>
    private const uint AttestationNone = 1;
    private const uint EnterpriseAttestationNone = 0;
    /// <summary>
    /// No large-blob operation and a zero-length blob in the assertion options.
    /// </summary>
    private const uint LargeBlobNone = 0, CredLargeBlobNone = 0;
    private const string CredTypePublicKey = "public-key";
    private const string HmacSecretExt = "hmac-secret";
    private const string HashAlgSha256 = "SHA-256";
    /// <summary>
    /// Required length for every salt passed in, and the only hmac-secret output length accepted
    /// back.
    /// </summary>
    private const int HmacSecretLength = 32;

    /// <summary>
    /// CredentialId, AuthData and Signature are non-null in any returned result. UserId is null
    /// when no user handle came back. HmacSecret is null when no salt was sent. ClientDataHash is
    /// SHA-256 of the exact client data bytes submitted, the value the WebAuthn signature covers
    /// together with AuthData.
    /// </summary>
    public sealed record AssertionResult(
        byte[] CredentialId, byte[]? UserId, byte[] AuthData,
        byte[] Signature, byte[]? HmacSecret, byte[] ClientDataHash);

    // ---- native declarations (field order = webauthn.h) ----

    [StructLayout(LayoutKind.Sequential)]
    private struct RpInfo
    {
        /// <summary>
        /// String pointers here come from Arena.Str and stay valid only until that Arena is
        /// disposed, so these structs must not outlive the call that built them.
        /// </summary>
        public uint dwVersion;
        public nint pwszId;
        public nint pwszName;
        public nint pwszIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct UserInfo
    {
        public uint dwVersion;
        /// <summary>
        /// Byte length of the buffer at pbId; MakeCredential passes 32 for its 32-byte random id.
        /// </summary>
        public uint cbId;
        public nint pbId;
        public nint pwszName;
        public nint pwszIcon;
        public nint pwszDisplayName;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ClientData
    {
        public uint dwVersion;
        /// <summary>
        /// The JSON bytes are passed raw; pwszHashAlgId names the hash the platform applies to
        /// them.
        /// </summary>
        public uint cbClientDataJSON;
        public nint pbClientDataJSON;
        public nint pwszHashAlgId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CoseParam
    {
        public uint dwVersion;
        public nint pwszCredentialType;
        /// <summary>
        /// Signed because COSE algorithm ids are negative, as with -7.
        /// </summary>
        public int lAlg;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CoseParams
    {
        /// <summary>
        /// pCredentialParameters points at a contiguous array of CoseParam structs, unlike
        /// CredentialList, which points at an array of pointers.
        /// </summary>
        public uint cCredentialParameters;
        public nint pCredentialParameters;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CredentialEx
    {
        public uint dwVersion;
        public uint cbId;
        public nint pbId;
        public nint pwszCredentialType;
        public uint dwTransports;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CredentialList
    {
        /// <summary>
        /// ppCredentials points at an array of CredentialEx pointers, one nint.Size slot per
        /// credential, built in GetAssertionCore.
        /// </summary>
        public uint cCredentials;
        public nint ppCredentials;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Credentials
    {
        /// <summary>
        /// Both ceremonies leave this inline list empty and pass credentials through other fields.
        /// </summary>
        public uint cCredentials;
        public nint pCredentials;   // WEBAUTHN_CREDENTIAL*
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Extension
    {
        public nint pwszExtensionIdentifier; // LPCWSTR
        public uint cbExtension;
        /// <summary>
        /// For hmac-secret at creation this points at a 4-byte BOOL.
        /// </summary>
        public nint pvExtension;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Extensions
    {
        public uint cExtensions;
        public nint pExtensions;             // WEBAUTHN_EXTENSION*
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MakeCredentialOptions
    {
        /// <summary>
        /// Credentials and Extensions are embedded by value, so their fields sit inline in this
        /// struct's memory.
        /// </summary>
        public uint dwVersion;
        public uint dwTimeoutMilliseconds;
        public Credentials CredentialList;
        public Extensions Extensions;
        public uint dwAuthenticatorAttachment;
        public int bRequireResidentKey;
        public uint dwUserVerificationRequirement;
        public uint dwAttestationConveyancePreference;
        public uint dwFlags;
        public nint pCancellationId;
        public nint pExcludeCredentialList;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct GetAssertionOptions
    {
        /// <summary>
        /// dwVersion, chosen at run time in GetAssertionCore, declares which of the fields below
        /// the caller is defining.
        /// </summary>
        public uint dwVersion;
        public uint dwTimeoutMilliseconds;
        public Credentials CredentialList;           // blank
        public Extensions Extensions;                // blank
        public uint dwAuthenticatorAttachment;
        public uint dwUserVerificationRequirement;
        public uint dwFlags;
        public nint pwszU2fAppId;
        public nint pbU2fAppId;
        public nint pCancellationId;
        public nint pAllowCredentialList;            // WEBAUTHN_CREDENTIAL_LIST*
        public uint dwCredLargeBlobOperation;
        public uint cbCredLargeBlob;
        public nint pbCredLargeBlob;
        public nint pHmacSecretSaltValues;           // WEBAUTHN_HMAC_SECRET_SALT_VALUES*
        public int bBrowserInPrivateMode;
        public nint pLinkedDevice;
        public int bAutoFill;
        public uint cbJsonExt;
        public nint pbJsonExt;
        public uint cCredentialHints;
        public nint ppwszCredentialHints;                    // LPCWSTR*
        public nint pwszRemoteWebOrigin;
        public uint cbPublicKeyCredentialRequestOptionsJSON;
        public nint pbPublicKeyCredentialRequestOptionsJSON;
        public uint cbAuthenticatorId;
        public nint pbAuthenticatorId;                       // authenticator id to target
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct HmacSecretSalt
    {
        /// <summary>
        /// Used both ways: on input pbFirst holds the salt, on output it holds the secret. cbSecond
        /// stays 0 here.
        /// </summary>
        public uint cbFirst;
        public nint pbFirst;  // 32-byte salt
        public uint cbSecond;
        public nint pbSecond;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct HmacSecretSaltValues
    {
        /// <summary>
        /// The global salt applies to whichever credential answers; the per-credential salt list is
        /// left empty.
        /// </summary>
        public nint pGlobalHmacSalt;
        public uint cCredWithHmacSecretSaltList;
        public nint pCredWithHmacSecretSaltList;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Assertion
    {
        /// <summary>
        /// The embedded credential struct is flattened into the four cred_ fields so PtrToStructure
        /// can read it directly; their order must match the native layout.
        /// </summary>
        public uint dwVersion;
        public uint cbAuthenticatorData;
        public nint pbAuthenticatorData;
        public uint cbSignature;
        public nint pbSignature;
        public uint cred_dwVersion, cred_cbId;
        public nint cred_pbId, cred_pwszCredentialType;
        public uint cbUserId;
        public nint pbUserId;
        public Extensions Extensions;
        public uint cbCredLargeBlob;
        public nint pbCredLargeBlob;
        public uint dwCredLargeBlobStatus;
        public nint pHmacSecret; // WEBAUTHN_HMAC_SECRET_SALT
    }

    /// <summary>WEBAUTHN_CREDENTIAL_ATTESTATION: returned by MakeCredential.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CredentialAttestation
    {
        /// <summary>
        /// Only cbCredentialId and pbCredentialId are read; all of this memory belongs to the DLL
        /// until WebAuthNFreeCredentialAttestation.
        /// </summary>
        public uint dwVersion;
        public nint pwszFormatType;                   // LPCWSTR
        public uint cbAuthenticatorData;
        public nint pbAuthenticatorData;
        public uint cbAttestation;
        public nint pbAttestation;
        public uint dwAttestationDecodeType;
        public nint pvAttestationDecode;
        public uint cbAttestationObject;
        public nint pbAttestationObject;
        public uint cbCredentialId;
        public nint pbCredentialId;                   // CTAP credential ID
    }

    /// <summary>
    /// Wrapped by ApiVersion; GetAssertionCore and EnumerateAuthenticators both branch on a
    /// threshold of 9.
    /// </summary>
    [DllImport(Dll, ExactSpelling = true)]
    private static extern int WebAuthNGetApiVersionNumber();

    /// <summary>Official hresult -> symbolic name ("NTE_INVALID_PARAMETER"…).</summary>
    [DllImport(Dll, ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern nint WebAuthNGetErrorName(int hr);

    /// <summary>
    /// The ref structs are passed by address, and every pointer inside them must already point into
    /// Arena memory; a successful result must be freed with WebAuthNFreeCredentialAttestation.
    /// </summary>
    [DllImport(Dll, ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WebAuthNAuthenticatorMakeCredential(
        nint hWnd, ref RpInfo rp, ref UserInfo user, ref CoseParams coseParams,
        ref ClientData clientData, ref MakeCredentialOptions options,
        out nint ppCredentialAttestation);

    /// <summary>
    /// rpId is marshalled as a UTF-16 string for the duration of the call; a successful result must
    /// be freed with WebAuthNFreeAssertion.
    /// </summary>
    [DllImport(Dll, ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WebAuthNAuthenticatorGetAssertion(
        nint hWnd, [MarshalAs(UnmanagedType.LPWStr)] string rpId, ref ClientData clientData,
        ref GetAssertionOptions options, out nint ppAssertion);

    [DllImport(Dll, ExactSpelling = true)]
    private static extern void WebAuthNFreeCredentialAttestation(nint p);

    [DllImport(Dll, ExactSpelling = true)]
    private static extern void WebAuthNFreeAssertion(nint p);

    /// <summary>
    /// Only read from DLL memory through PtrToStructure; the name is decoded separately with
    /// PtrToStringUni.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct AuthenticatorDetails
    {
        public uint dwVersion;
        public uint cbAuthenticatorId;
        public nint pbAuthenticatorId;
        public nint pwszAuthenticatorName;         // UTF-16
        public uint cbAuthenticatorLogo;
        public nint pbAuthenticatorLogo;
        public int bLocked;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AuthenticatorDetailsList
    {
        /// <summary>
        /// ppAuthenticatorDetails points at an array of entry pointers, read with ReadIntPtr at
        /// offset i * nint.Size.
        /// </summary>
        public uint cAuthenticatorDetails;
        public nint ppAuthenticatorDetails;        // AUTHENTICATOR_DETAILS**
    }

    /// <summary>WebAuthNGetAuthenticatorList(pOptions=NULL) -> list allocated by the DLL
    /// (WEBAUTHN_AUTHENTICATOR_DETAILS_LIST).  Free with WebAuthNFreeAuthenticatorList.</summary>
    [DllImport(Dll, ExactSpelling = true)]
    private static extern int WebAuthNGetAuthenticatorList(nint pOptions,
        out nint ppAuthenticatorDetailsList);

    /// <summary>
    /// Frees the list and its entries, so ids and names must be copied out before this runs.
    /// </summary>
    [DllImport(Dll, ExactSpelling = true)]
    private static extern void WebAuthNFreeAuthenticatorList(nint p);

    // ---- parent window ----

    [DllImport("kernel32.dll")]
    private static extern nint GetConsoleWindow();

    /// <summary>
    /// Fallback used when the process has no console window.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    /// <summary>Parent window for the platform dialog: the console window if there
    /// is one, otherwise the foreground window.</summary>
    private static nint ForegroundOrConsole()
    {
        // A console window is preferred so the platform dialog is parented to the terminal that
        // started the command.
        var console = GetConsoleWindow();
        if (console != nint.Zero) return console;
        return GetForegroundWindow();
    }

    // -------- API --------

    /// <summary>
    /// Creates an ES256 credential on a USB security key with the hmac-secret
    /// extension requested and returns its credential id.
    /// </summary>
    public static byte[] MakeCredential(string rpId, string userLabel, bool requirePin)
    {
        // Allowlist is checked both before and after the ceremony.
        TelletiaKeyDevicePolicy.EnsureAllowedDevicePresent();
        // Disposed at method exit, after the native call and after the id is copied, so every
        // pointer in the request structs stays valid for the whole ceremony.
        using var arena = new Arena();
        var hx = ForegroundOrConsole();
        var rp = new RpInfo { dwVersion = RpVersion, pwszId = arena.Str(rpId), pwszName = arena.Str("CYDENIX"), pwszIcon = nint.Zero };
        // A fresh random user id for each credential; this method neither stores nor returns it,
        // so callers identify the credential by its id.
        var uid = Randomness.Bytes(32);
        // cbId is the literal 32, matching the length of uid.
        var user = new UserInfo { dwVersion = UserVersion, cbId = 32, pbId = arena.Bytes(uid), pwszName = arena.Str(userLabel), pwszIcon = nint.Zero, pwszDisplayName = arena.Str(userLabel) };
        var cose = new CoseParam { dwVersion = CoseParamVersion, pwszCredentialType = arena.Str(CredTypePublicKey), lAlg = CoseEs256 };
        var coseParams = new CoseParams { cCredentialParameters = 1, pCredentialParameters = arena.Struct(cose) };
        // Uses the fixed ClientDataJson, so no per-call challenge is bound into this ceremony.
        var cd = new ClientData { dwVersion = ClientDataVersion, cbClientDataJSON = (uint)ClientDataJson.Length, pbClientDataJSON = arena.Bytes(ClientDataJson), pwszHashAlgId = arena.Str(HashAlgSha256) };
        // hmac-secret must be requested at creation.
        var ext = new Extension { pwszExtensionIdentifier = arena.Str(HmacSecretExt), cbExtension = 4, pvExtension = arena.Bytes(BitConverter.GetBytes(1)) };
        // The extension value is BitConverter.GetBytes(1), a 4-byte true in machine byte order
        // matching cbExtension = 4. The timeout is 60 seconds, and the credential and exclude
        // lists are empty.
        var mco = new MakeCredentialOptions
        {
            dwVersion = MakeCredOptionsVersion,
            dwTimeoutMilliseconds = 60000,
            CredentialList = new Credentials { cCredentials = 0, pCredentials = nint.Zero },
            Extensions = new Extensions { cExtensions = 1, pExtensions = arena.Struct(ext) },
            dwAuthenticatorAttachment = AttachmentCrossPlatform,
            bRequireResidentKey = 0,
            dwUserVerificationRequirement = requirePin ? UvRequired : UvDiscouraged,
            dwAttestationConveyancePreference = AttestationNone,
            dwFlags = 0,
            pCancellationId = nint.Zero,
            pExcludeCredentialList = nint.Zero,
        };
        // Failure is mapped before the try block, so att is freed only after a successful call.
        var hr = WebAuthNAuthenticatorMakeCredential(hx, ref rp, ref user, ref coseParams, ref cd, ref mco, out var att);
        if (hr != 0) throw Map(hr);
        try
        {
            // Repeated after the user's touch; if it throws, the finally block still frees the
            // attestation.
            TelletiaKeyDevicePolicy.EnsureAllowedDevicePresent();
            var attst = Marshal.PtrToStructure<CredentialAttestation>(att);
            // A result without a credential id is reported as no authenticator present.
            if (attst.cbCredentialId == 0 || attst.pbCredentialId == nint.Zero)
                throw VelriDorException.NoAuthenticatorPresent();
            // The id is copied into managed memory because the finally block frees the DLL buffer
            // it lives in.
            var credId = new byte[attst.cbCredentialId];
            Marshal.Copy(attst.pbCredentialId, credId, 0, (int)attst.cbCredentialId);
            return credId;
        }
        finally { WebAuthNFreeCredentialAttestation(att); }
    }

    /// <summary>GetAssertion with hmac-secret salt against one known
    /// credential. 32 bytes, deterministic.</summary>
    public static byte[] GetAssertionHmacSecret(string rpId, byte[] credentialId, byte[] salt,
        bool requirePin)
    {
        // The salt length is checked before any native call or dialog.
        if (salt.Length != HmacSecretLength) throw new ArgumentException("hmac-secret salt must be 32 bytes");
        // Single-entry allow list with the fixed client data; a null result here means
        // NTE_NOT_FOUND.
        var r = GetAssertionCore(rpId, new[] { credentialId }, salt, requirePin, ClientDataJson);
        if (r == null) throw VelriDorException.CredentialNotOnThisKey(); // a missing credential is a failure here
        return r.HmacSecret ?? throw VelriDorException.UnwrapFailed();
    }

    /// <summary>Multi-credential ALLOW-list assertion for explicit factors only.</summary>
    public static (byte[] CredentialId, byte[] HmacSecret) GetAssertionHmacSecretMulti(string rpId,
        IReadOnlyList<byte[]> credentialIds, byte[] salt, bool requirePin)
    {
        // Rejected here because an empty list would make GetAssertionCore run a discoverable
        // assertion instead.
        if (salt.Length != HmacSecretLength) throw new ArgumentException("hmac-secret salt must be 32 bytes");
        if (credentialIds.Count == 0) throw VelriDorException.CredentialNotOnThisKey();
        var r = GetAssertionCore(rpId, credentialIds, salt, requirePin, ClientDataJson)
            ?? throw VelriDorException.CredentialNotOnThisKey();
        // Returns the id of whichever listed credential the key answered with, so the caller
        // learns which factor matched.
        return (r.CredentialId, r.HmacSecret ?? throw VelriDorException.UnwrapFailed());
    }

    /// <summary>Discoverable assertion (empty ALLOW list): the authenticator
    /// finds whichever credential it holds for the RP. Returns null on
    /// NTE_NOT_FOUND (no matching credential on this key).</summary>
    public static AssertionResult? GetAssertionDiscoverable(string rpId, byte[]? salt, bool requirePin)
    {
        // The salt is optional here; without one no hmac-secret is requested and HmacSecret comes
        // back null.
        if (salt != null && salt.Length != HmacSecretLength) throw new ArgumentException("hmac-secret salt must be 32 bytes");

        // A 32-byte random challenge makes the client data, and so the signed hash, unique to this
        // call.
        var cdh = Base64Url.Encode(Randomness.Bytes(32)); // fresh challenge per ceremony
        var cdj = Encoding.UTF8.GetBytes("{\"type\":\"velridor\",\"challenge\":\"" + cdh + "\"}");
        // GetAssertionCore returns null ONLY on NTE_NOT_FOUND.
        return GetAssertionCore(rpId, null, salt, requirePin, cdj);
    }

    /// <summary>
    /// A null or empty credentialIds sends no allow list, so the ceremony is discoverable. Returns
    /// null only for NTE_NOT_FOUND and throws on any other failure.
    /// </summary>
    private static AssertionResult? GetAssertionCore(string rpId,
        IReadOnlyList<byte[]>? credentialIds, byte[]? salt, bool requirePin, byte[] clientDataJson)
    {
        TelletiaKeyDevicePolicy.EnsureAllowedDevicePresent();
        using var arena = new Arena();
        var hx = ForegroundOrConsole();
        var cd = new ClientData { dwVersion = ClientDataVersion, cbClientDataJSON = (uint)clientDataJson.Length, pbClientDataJSON = arena.Bytes(clientDataJson), pwszHashAlgId = arena.Str(HashAlgSha256) };
        nint allowList = nint.Zero;
        if (credentialIds != null && credentialIds.Count > 0)
        {
            // A zero-filled pointer array of Count * nint.Size bytes, for example 24 bytes for
            // three ids on a 64-bit process. Each slot is then filled with the address of an Arena
            // copy of one CredentialEx.
            var arr = arena.Bytes(new byte[credentialIds.Count * nint.Size]);
            for (var i = 0; i < credentialIds.Count; i++)
            {
                var ce = new CredentialEx { dwVersion = CredentialExVersion, cbId = (uint)credentialIds[i].Length, pbId = arena.Bytes(credentialIds[i]), pwszCredentialType = arena.Str(CredTypePublicKey), dwTransports = CtapTransportUsb };
                Marshal.WriteIntPtr(arr, i * nint.Size, arena.Struct(ce));
            }
            var clist = new CredentialList { cCredentials = (uint)credentialIds.Count, ppCredentials = arr };
            // The list struct itself is copied into Arena memory, and the options refer to it by
            // pointer.
            allowList = arena.Struct(clist);
        }
        nint saltVals = nint.Zero;
        if (salt != null)
        {
            // cbFirst is the literal 32, which matches HmacSecretLength as every caller enforces.
            var s1 = new HmacSecretSalt { cbFirst = 32, pbFirst = arena.Bytes(salt), cbSecond = 0, pbSecond = nint.Zero };
            var sv = new HmacSecretSaltValues { pGlobalHmacSalt = arena.Struct(s1), cCredWithHmacSecretSaltList = 0, pCredWithHmacSecretSaltList = nint.Zero };
            saltVals = arena.Struct(sv);
        }
        // Target a non-phone, non-hybrid authenticator when one is listed.
        var target = FirstExternalAuthenticatorId();
        // The options struct version follows the platform API version.
        var structureVersion = (uint)(
            ApiVersion() >= 9 ? 9 : 6);
        // The credential hint is a one-element array of string pointers made with arena.Ptr. When
        // ApiVersion is 8, for example, the struct version is 6, and because
        // EnumerateAuthenticators returns nothing below 9, no authenticator id is targeted either.
        var opts = new GetAssertionOptions
        {
            dwVersion = structureVersion, dwTimeoutMilliseconds = 60000,
            CredentialList = new Credentials { cCredentials = 0, pCredentials = nint.Zero },
            Extensions = new Extensions { cExtensions = 0, pExtensions = nint.Zero },
            dwAuthenticatorAttachment = AttachmentCrossPlatform,
            dwUserVerificationRequirement = requirePin ? UvRequired : UvDiscouraged,
            dwFlags = 0, pwszU2fAppId = nint.Zero, pbU2fAppId = nint.Zero, pCancellationId = nint.Zero,
            pAllowCredentialList = allowList, dwCredLargeBlobOperation = LargeBlobNone,
            cbCredLargeBlob = CredLargeBlobNone, pbCredLargeBlob = nint.Zero,
            pHmacSecretSaltValues = saltVals, bBrowserInPrivateMode = 0, cCredentialHints = 1, ppwszCredentialHints = arena.Ptr(arena.Str("security-key")), cbAuthenticatorId = (uint)(target == null ? 0 : target.Length), pbAuthenticatorId = target == null ? nint.Zero : arena.Bytes(target),
        };
        var hr = WebAuthNAuthenticatorGetAssertion(hx, rpId, ref cd, ref opts, out var asn);
        // NTE_NOT_FOUND is tested before Map so this path yields null rather than Map's
        // CredentialNotOnThisKey; it returns before the try block.
        if (hr == unchecked((int)0x80090011))
        {
            return null; // NTE_NOT_FOUND: no matching credential for this RP
        }
        if (hr != 0) throw Map(hr);
        try
        {
            // Repeated after the touch; the finally block still frees the assertion if this
            // throws.
            TelletiaKeyDevicePolicy.EnsureAllowedDevicePresent();
            var a = Marshal.PtrToStructure<Assertion>(asn);
            byte[]? hmac = null;
            if (salt != null)
            {
                // When a salt was sent, a missing or wrong-length output is an unwrap failure,
                // never a null secret.
                if (a.pHmacSecret == nint.Zero) throw VelriDorException.UnwrapFailed();
                var hs = Marshal.PtrToStructure<HmacSecretSalt>(a.pHmacSecret);
                if (hs.cbFirst != 32 || hs.pbFirst == nint.Zero) throw VelriDorException.UnwrapFailed();
                hmac = new byte[32];
                Marshal.Copy(hs.pbFirst, hmac, 0, 32);
            }
            // A missing credential id means CredentialNotOnThisKey, and missing authenticator data
            // or signature means UnwrapFailed; the user id may be null.
            var credId = CopyBytes(a.cred_pbId, a.cred_cbId) ?? throw VelriDorException.CredentialNotOnThisKey();
            var auth = CopyBytes(a.pbAuthenticatorData, a.cbAuthenticatorData) ?? throw VelriDorException.UnwrapFailed();
            var sig = CopyBytes(a.pbSignature, a.cbSignature) ?? throw VelriDorException.UnwrapFailed();
            // The hash is computed locally from the same bytes passed in ClientData.
            return new AssertionResult(credId, CopyBytes(a.pbUserId, a.cbUserId), auth, sig, hmac, SHA256.HashData(clientDataJson));
        }
        finally { WebAuthNFreeAssertion(asn); }
    }

    /// <summary>Native WebAuthn API version number.</summary>
    public static int ApiVersion() => WebAuthNGetApiVersionNumber();

    /// <summary>
    /// Returns null for a null pointer or zero length, so each caller decides with ?? whether
    /// absence is an error.
    /// </summary>
    internal static byte[]? CopyBytes(nint p, uint n) { if (p == nint.Zero || n == 0) return null; var b = new byte[n]; Marshal.Copy(p, b, 0, (int)n); return b; }

    /// <summary>
    /// Every authenticator the platform currently sees, with its name and raw id.
    /// Best-effort; returns empty (not throw) when the API version is below 9 or the call fails.
    /// </summary>
    public static IReadOnlyList<(string Name, byte[] Id)> EnumerateAuthenticators()
    {
        var found = new List<(string, byte[])>();
        // Below API version 9 the list function is not called at all, and callers get an empty
        // list and target no authenticator.
        if (ApiVersion() < 9) return found;
        var hr = WebAuthNGetAuthenticatorList(nint.Zero, out var list);
        // Writes a diagnostic line to stderr only when the variable is exactly "1", including the
        // HRESULT on failure.
        if (Environment.GetEnvironmentVariable("VELRIDOR_FIDO_DEBUG") == "1")
            Console.Error.WriteLine($"[fido] GetAuthenticatorList hr=0x{hr:x8} ({ErrorName(hr)}) pList={(list == nint.Zero ? "null" : "ok")}");
        // Both a failing HRESULT and a null list give an empty result without calling the free
        // function.
        if (hr != 0 || list == nint.Zero) return found;
        try
        {
            var l = Marshal.PtrToStructure<AuthenticatorDetailsList>(list);
            for (uint i = 0; i < l.cAuthenticatorDetails; i++)
            {
                var dp = Marshal.ReadIntPtr(l.ppAuthenticatorDetails, (int)i * nint.Size);
                // Null entries and entries without an id are skipped; a missing name becomes an
                // empty string.
                if (dp == nint.Zero) continue;
                var d = Marshal.PtrToStructure<AuthenticatorDetails>(dp);
                if (d.cbAuthenticatorId == 0 || d.pbAuthenticatorId == nint.Zero) continue;
                var idBuf = new byte[d.cbAuthenticatorId];
                Marshal.Copy(d.pbAuthenticatorId, idBuf, 0, (int)d.cbAuthenticatorId);
                var name = d.pwszAuthenticatorName != nint.Zero ? Marshal.PtrToStringUni(d.pwszAuthenticatorName) ?? "" : "";
                found.Add((name, idBuf));
            }
        }
        catch { /* unmarshal failed -> return what decoded */ }
        finally { WebAuthNFreeAuthenticatorList(list); }
        // If decoding throws partway, the entries added before the failure are still returned.
        return found;
    }

    /// <summary>First enumerated authenticator whose name mentions neither "phone" nor "hybrid";
    /// otherwise the first one listed, or null if none is found.</summary>
    private static byte[]? FirstExternalAuthenticatorId()
    {
        // For entries ("Phone A", x) then ("Security Key", y) this returns y; if only the phone
        // entry existed, the fallback returns x.
        var list = EnumerateAuthenticators();
        foreach (var (name, id) in list)
            if (!name.Contains("phone", StringComparison.OrdinalIgnoreCase)
                && !name.Contains("hybrid", StringComparison.OrdinalIgnoreCase))
                return id;
        return list.Count > 0 ? list[0].Id : null;
    }

    /// <summary>Symbolic name of a hresult via WebAuthNGetErrorName; raw hex otherwise.</summary>
    public static string ErrorName(int hr)
    {
        // Falls back to hex when no name comes back; for example -2146893807 formats as
        // "0x80090011".
        var p = WebAuthNGetErrorName(hr);
        return p != nint.Zero ? (Marshal.PtrToStringUni(p) ?? $"0x{hr:x8}") : $"0x{hr:x8}";
    }

    /// <summary>
    /// The order of tests matters: a name containing both "NotAllowed" and "PIN" maps to
    /// TouchTimeout, because that test runs first.
    /// </summary>
    private static VelriDorException Map(int hr)
    {
        // NTE_NOT_FOUND: no matching credential on the key; NOT a touch timeout.
        const int NTE_NOT_FOUND = unchecked((int)0x80090011);
        var s = ErrorName(hr);
        // Tested by value before any name matching.
        if (hr == NTE_NOT_FOUND) return VelriDorException.CredentialNotOnThisKey(); // NOT a touch timeout
        if (s.Contains("NotAllowed", StringComparison.OrdinalIgnoreCase))
            return VelriDorException.TouchTimeout();
        if (s.Contains("PIN", StringComparison.OrdinalIgnoreCase)) return VelriDorException.PinRequired();
        return VelriDorException.TouchTimeout(); // 'check the token' is the message for the rest
    }

    /// <summary>
    /// Records every allocation so Dispose can free them all; clearing the list makes a second
    /// Dispose free nothing again.
    /// </summary>
    private sealed class Arena : IDisposable
    {
        private readonly List<nint> _ptrs = [];

        public nint Str(string s)
        {
            // Null-terminated UTF-16 copy of the string.
            var p = Marshal.StringToHGlobalUni(s);
            _ptrs.Add(p);
            return p;
        }

        public nint Bytes(byte[] data)
        {
            var p = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, p, data.Length);
            _ptrs.Add(p);
            return p;
        }

        /// <summary>Allocates and copies a struct, returning a native pointer.</summary>
        public nint Struct<T>(T value) where T : struct
        {
            // All structs in this file hold only uint, int and nint fields, so StructureToPtr
            // creates no nested allocations and FreeHGlobal in Dispose releases everything.
            var p = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
            Marshal.StructureToPtr(value, p, false);
            _ptrs.Add(p);
            return p;
        }

        /// <summary>Allocates an IntPtr cell holding <paramref name="value"/> (array[0]).</summary>
        public nint Ptr(nint value)
        {
            // A single pointer-sized cell, used as a one-element array such as the credential hint
            // list.
            var p = Marshal.AllocHGlobal(nint.Size);
            Marshal.WriteIntPtr(p, value);
            _ptrs.Add(p);
            return p;
        }

        public void Dispose() { foreach (var p in _ptrs) Marshal.FreeHGlobal(p); _ptrs.Clear(); }
    }
}
