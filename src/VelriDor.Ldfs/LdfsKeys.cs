using System;
using System.Security.Cryptography;
using System.Text;
using VelriDor.Core;

namespace VelriDor.Ldfs;

/// <summary>
/// LDFS subkeys derived from the vault master key (VMK) via HKDF-SHA256.
/// The content key encrypts file content; the name key derives filename tokens.
/// </summary>
public sealed class LdfsKeys : IDisposable
{
    public SecureBytes ContentKey { get; }

    public SecureBytes NameKey { get; }

    private LdfsKeys(SecureBytes contentKey, SecureBytes nameKey)
    {
        ContentKey = contentKey;
        NameKey = nameKey;
    }

    /// <summary>Derives the content and name subkeys from the VMK and vault id.</summary>
    public static LdfsKeys Derive(SecureBytes vmk, string vaultId)
    {
        // The vault id acts as the HKDF salt, so the same VMK in two vaults gives unrelated
        // subkeys.
        var vaultSalt = Encoding.UTF8.GetBytes(vaultId);
        var contentKey = Crypto.HkdfSha256(
            vmk,
            vaultSalt,
            LdfsFormat.ContentInfo,
            LdfsFormat.ContentKeyLength);
        SecureBytes nameKey;
        try
        {
            // If the second derivation throws, the content key already derived is disposed before
            // the exception propagates.
            nameKey = Crypto.HkdfSha256(
                vmk,
                vaultSalt,
                LdfsFormat.NameInfo,
                LdfsFormat.NameKeyLength);
        }
        catch
        {
            contentKey.Dispose();
            throw;
        }
        return new LdfsKeys(contentKey, nameKey);
    }

    public void Dispose()
    {
        ContentKey.Dispose();
        NameKey.Dispose();
    }
}
