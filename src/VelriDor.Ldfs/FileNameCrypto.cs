using System.Security.Cryptography;
using System.Text;
using VelriDor.Core;

namespace VelriDor.Ldfs;

/// <summary>
/// AES-SIV name encryption with the directory id as AD. The physical file name
/// is base64url. Encrypted names up to 255 bytes keep the path-component limit.
/// </summary>
public static class FileNameCrypto
{
    public static string EncryptName(SecureBytes nameKey, ReadOnlySpan<byte> dirId, string name)
    {
        if (string.IsNullOrEmpty(name)) throw new ArgumentException("File name must not be empty");
        if (dirId.Length != LdfsFormat.DirIdLength) throw new ArgumentException("dir_id must be 16 bytes");
        var plaintext = Encoding.UTF8.GetBytes(name);
        // The directory id as associated data gives the same name different ciphertexts in
        // different directories, and a name moved into another directory fails to decrypt.
        var cipherText = AesSiv.Encrypt(nameKey, new[] { dirId.ToArray() }, plaintext);
        return Base64Url.Encode(cipherText);
    }

    public static string DecryptName(SecureBytes nameKey, ReadOnlySpan<byte> dirId, string encryptedName)
    {
        if (dirId.Length != LdfsFormat.DirIdLength) throw new ArgumentException("dir_id must be 16 bytes");
        // Malformed base64url and failed authentication both surface as HeaderCorrupt.
        var cipherText = Base64Url.Decode(encryptedName) ?? throw VelriDorException.HeaderCorrupt(false);
        var plaintext = AesSiv.Decrypt(nameKey, new[] { dirId.ToArray() }, cipherText) ?? throw VelriDorException.HeaderCorrupt(false);
        return Encoding.UTF8.GetString(plaintext);
    }

    /// <summary>True if the encrypted name does not fit into a 255-byte path component.</summary>
    public static bool IsLongName(string encryptedName) =>
        Encoding.UTF8.GetByteCount(encryptedName) > LdfsFormat.MaxPhysicalNameBytes;

    /// <summary>Physical component for a long name.</summary>
    public static string PhysicalName(string encryptedName)
    {
        if (!IsLongName(encryptedName)) return encryptedName;
        // A long component keeps only a SHA-256 digest of the encrypted name, which cannot be
        // turned back into the name.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(encryptedName));
        return LdfsFormat.LongNamePrefix + Base64Url.Encode(hash);
    }

    public static bool IsLongNamePhysical(string physicalName) =>
        physicalName.StartsWith(LdfsFormat.LongNamePrefix, StringComparison.Ordinal);
}
