/*
 * Derives all key material, file names and the root directory id for a password-protected decoy
 * volume from one PBKDF2 result, the container key. Every value is tied to the vault id.
 * ContainerKey has to run first, because its result feeds the HKDF-based name and id helpers as
 * well as SealControl and OpenControl. The control block is a fixed 4096-byte record: an AES-GCM
 * box holding version, creation time and size sits at the start, and the rest of the block is
 * random filler.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using VelriDor.Core;

namespace VelriDor.Ldfs;

/// <summary>
/// Deniable outer decoy volume. Derivation is centralized here to keep the
/// security properties auditable: compromising one vault id or label must not
/// reveal decoy material of another vault.
/// </summary>
public static class DecoyVault
{
    public const int ControlBlockSize = 4096;
    public const int Pbkdf2Iterations = 200_000;
    public const int FormatVersion = 1;
    public const int MinPasswordLength = 4;
    public const int RecommendedPasswordLength = 8;
    private const int ContainerKeyLength = 32;
    /// <summary>
    /// Plaintext layout: a 2-byte version, then an 8-byte creation time in Unix seconds, then an
    /// 8-byte size in MB, all big-endian. That is 18 bytes.
    /// </summary>
    private const int ControlPlaintextLength = 2 + 8 + 8;

    private static class Info
    {
        public const string ControlName = "LDFS-decoy-v1-control-name";
        public const string RootName = "LDFS-decoy-v1-root-name";
        public const string RootId = "LDFS-decoy-v1-root-id";
    }

    /// <summary>Single slow derivation used for both control-block decryption and the vault.</summary>
    public static SecureBytes ContainerKey(string password, string vaultId, int iterations = Pbkdf2Iterations)
    {
        // A null password throws. The vault id's UTF-8 bytes serve as the PBKDF2 salt, so the same
        // password gives different keys in different vaults.
        byte[] passwordBytes = Encoding.UTF8.GetBytes(password ?? throw new ArgumentNullException(nameof(password)));
        byte[] salt = Encoding.UTF8.GetBytes(vaultId);
        var output = new byte[ContainerKeyLength];
        try
        {
            Rfc2898DeriveBytes.Pbkdf2(passwordBytes, salt, output, iterations, HashAlgorithmName.SHA512);
            return new SecureBytes(output);
        }
        finally
        {
            // The password bytes and the local output buffer are zeroed whether or not derivation
            // succeeds.
            CryptographicOperations.ZeroMemory(passwordBytes);
            CryptographicOperations.ZeroMemory(output);
        }
    }

    /// <summary>
    /// Counts UTF-8 bytes, not characters. "éé" is 4 bytes and passes; "abc" is 3 and fails.
    /// </summary>
    public static bool IsAcceptablePassword(string? password) =>
        password is not null && Encoding.UTF8.GetByteCount(password) >= MinPasswordLength;

    /// <summary>
    /// The control and root names differ only by their HKDF info string, so each resolves to its
    /// own unrelated-looking name derived from the same key and vault id.
    /// </summary>
    public static string ControlFileName(SecureBytes containerKey, string vaultId) =>
        DerivedBase64Url(containerKey, vaultId, Info.ControlName, ContainerKeyLength);

    public static string DecoyRootFileName(SecureBytes containerKey, string vaultId) =>
        DerivedBase64Url(containerKey, vaultId, Info.RootName, ContainerKeyLength);

    public static byte[] DecoyRootDirId(SecureBytes containerKey, string vaultId)
    {
        using SecureBytes id = Crypto.HkdfSha256(containerKey, Encoding.UTF8.GetBytes(vaultId), Info.RootId, LdfsFormat.DirIdLength);
        // The id is copied into a plain array before the using block disposes the derived
        // SecureBytes.
        return id.Span.ToArray();
    }

    private static string DerivedBase64Url(SecureBytes containerKey, string vaultId, string info, int length)
    {
        using SecureBytes bytes = Crypto.HkdfSha256(containerKey, Encoding.UTF8.GetBytes(vaultId), info, length);
        return Base64Url.Encode(bytes.Span);
    }

    /// <summary>Control block: random fill with the AES-GCM-sealed Control at its start.</summary>
    public static byte[] SealControl(Control control, SecureBytes containerKey, string vaultId)
    {
        Span<byte> plaintext = stackalloc byte[ControlPlaintextLength];
        // The version is written as an unsigned 16-bit field; OpenControl reads it back the same
        // way.
        BinaryPrimitives.WriteUInt16BigEndian(plaintext[..2], (ushort)control.Version);
        BinaryPrimitives.WriteInt64BigEndian(plaintext.Slice(2, 8), control.CreatedUnix);
        BinaryPrimitives.WriteInt64BigEndian(plaintext.Slice(10, 8), control.SizeMb);

        using SecureBytes message = new SecureBytes(plaintext);
        // The vault id bytes go to GcmSeal here. OpenControl must pass the same vault id or
        // opening fails.
        GcmBox box = Crypto.GcmSeal(containerKey, message, Encoding.UTF8.GetBytes(vaultId));

        const int gcmBoxHeaderLength = Crypto.NonceLength + 4;
        if (gcmBoxHeaderLength + box.CiphertextAndTag.Length > ControlBlockSize)
            throw new InvalidOperationException("Control block is too large");

        // The block starts as all-random bytes. Only nonce, length and ciphertext-plus-tag are
        // then overwritten, and the tail stays random filler.
        byte[] block = Randomness.Bytes(ControlBlockSize);
        box.Nonce.CopyTo(block.AsSpan(0, Crypto.NonceLength));
        // Stores the ciphertext-plus-tag length big-endian after the nonce, so OpenControl can
        // find where the box ends inside the filler.
        BinaryPrimitives.WriteUInt32BigEndian(block.AsSpan(Crypto.NonceLength, 4), (uint)box.CiphertextAndTag.Length);
        box.CiphertextAndTag.CopyTo(block.AsSpan(gcmBoxHeaderLength));
        return block;
    }

    public static Control OpenControl(ReadOnlySpan<byte> data, SecureBytes containerKey, string vaultId)
    {
        const int gcmBoxHeaderLength = Crypto.NonceLength + 4;
        if (data.Length < gcmBoxHeaderLength)
            throw VelriDorException.UnwrapFailed();

        uint length = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(Crypto.NonceLength, 4));
        // int plus uint is evaluated as long here, so a huge length field cannot wrap around and
        // pass. The length must cover at least a tag; for this record it equals 18 plus the tag
        // length.
        if (length < Crypto.TagLength || gcmBoxHeaderLength + length > data.Length)
            throw VelriDorException.UnwrapFailed();

        var box = new GcmBox(data[..Crypto.NonceLength].ToArray(), data.Slice(gcmBoxHeaderLength, (int)length).ToArray());
        SecureBytes opened = Crypto.GcmOpen(containerKey, box, Encoding.UTF8.GetBytes(vaultId));
        try
        {
            // Any successful open whose plaintext is not exactly 18 bytes is treated the same as a
            // failed unwrap.
            if (opened.Length != ControlPlaintextLength)
                throw VelriDorException.UnwrapFailed();

            ReadOnlySpan<byte> plaintext = opened.Span;
            return new Control(
                Version: BinaryPrimitives.ReadUInt16BigEndian(plaintext[..2]),
                CreatedUnix: BinaryPrimitives.ReadInt64BigEndian(plaintext.Slice(2, 8)),
                SizeMb: BinaryPrimitives.ReadInt64BigEndian(plaintext.Slice(10, 8)));
        }
        finally
        {
            // The decrypted plaintext is disposed on both the success path and the throw path.
            opened.Dispose();
        }
    }

    public readonly record struct Control(int Version, long CreatedUnix, long SizeMb);
}
