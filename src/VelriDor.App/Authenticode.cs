using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System;

namespace VelriDor.App;

/// <summary>
/// Installer child-trust check: before running a downloaded update installer as
/// admin, confirm it is Authenticode-signed AND that its signing certificate names
/// the same publisher as the running app — SHA-256 alone only proves the download
/// wasn't corrupted, so the installer's merely-trusted signature is not enough.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class Authenticode
{
    public enum Result
    {
        /// <summary>Installer signature is valid and names the app's publisher.</summary>
        Verified,
        /// <summary>This build isn't Authenticode-enforced (unsigned dev/CI app) —
        /// skip the child-trust gate rather than block local builds.</summary>
        NotEnforced,
        /// <summary>Signature missing or publisher mismatch — do not run.</summary>
        Failed,
    }

    /// <summary>
    /// The app's own signature must be checked before the installer's: with no trusted
    /// self-signature there is no publisher to compare against.
    /// </summary>
    public static Result CheckInstaller(string installerPath)
    {
        string? self = Environment.ProcessPath;
        // A null ProcessPath or an unsigned exe means the gate is skipped, never failed.
        if (self == null || !IsTrusted(self)) return Result.NotEnforced; // unsigned build
        string? trusted = SignerSubject(self);
        if (trusted == null) return Result.NotEnforced;

        // Trust is checked before the subject, since the subject of an untrusted signature proves
        // nothing.
        if (!IsTrusted(installerPath)) return Result.Failed;
        string? signer = SignerSubject(installerPath);
        // The subject string must match exactly and ordinally; a reissued certificate with any
        // different subject field fails.
        return signer != null && string.Equals(signer, trusted, StringComparison.Ordinal)
            ? Result.Verified : Result.Failed;
    }

    /// <summary>
    /// Returns null when the file has no embedded signature or can't be read.
    /// </summary>
    private static string? SignerSubject(string path)
    {
        try
        {
            using var cert = X509Certificate.CreateFromSignedFile(path);
            return cert.Subject;
        }
        catch { return null; }
    }

    private static Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public nint pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    /// <summary>
    /// This flag makes WinVerifyTrust judge the file the way Windows does when running it.
    /// </summary>
    private const uint WTD_SAFER_FLAG = 0x100;

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid pgActionID, nint pWVTData);

    /// <summary>True when the file carries a valid Authenticode signature whose
    /// chain is trusted (WINTRUST_ACTION_GENERIC_VERIFY_V2, no UI).</summary>
    private static bool IsTrusted(string path)
    {
        nint pFilePath = Marshal.StringToCoTaskMemUni(path);
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = pFilePath,
        };
        // Native memory holds the structs because WINTRUST_DATA points at WINTRUST_FILE_INFO by
        // address, which must stay fixed during the call.
        nint pFileInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        var data = new WINTRUST_DATA
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
            dwUIChoice = WTD_UI_NONE,
            fdwRevocationChecks = WTD_REVOKE_NONE,
            dwUnionChoice = WTD_CHOICE_FILE,
            dwStateAction = WTD_STATEACTION_VERIFY,
            dwProvFlags = WTD_SAFER_FLAG,
        };
        nint pData = Marshal.AllocCoTaskMem(Marshal.SizeOf<WINTRUST_DATA>());
        try
        {
            Marshal.StructureToPtr(fileInfo, pFileInfo, false);
            data.pFile = pFileInfo;
            Marshal.StructureToPtr(data, pData, false);

            var action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
            int hr = WinVerifyTrust(nint.Zero, ref action, pData);

            // Close the state acquired by VERIFY (required even on failure).
            data = Marshal.PtrToStructure<WINTRUST_DATA>(pData);
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            // Passing true frees any old fields; these structs hold only raw pointers, so nothing
            // is double-freed.
            Marshal.StructureToPtr(data, pData, true);
            WinVerifyTrust(nint.Zero, ref action, pData);

            return hr == 0; // S_OK — valid signature, chains to a trusted root
        }
        catch { return false; }
        finally
        {
            // The file path is freed last, after both calls that read it have finished.
            Marshal.FreeCoTaskMem(pData);
            Marshal.FreeCoTaskMem(pFileInfo);
            Marshal.FreeCoTaskMem(pFilePath);
        }
    }
}
