using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using VelriDor.Core;

namespace VelriDor.Ldfs;

/// <summary>
/// LDFS v1 file-content block cipher: derives the per-file content key from the
/// content master key and the 16-byte file id via HKDF, then AES-256-GCM encrypts fixed 4 KB
/// plaintext blocks, binding each block index into the GCM AAD.
/// </summary>
public sealed class LdfsContentCipher : IDisposable
{
    // The per-file content AEAD with a 16-byte GCM tag. Each block carries its own 12-byte
    // nonce explicitly. Reused across blocks (each block provides its own random nonce) to
    // avoid re-deriving per block.
    private readonly AesGcm _gcm;

    /// <summary>
    /// Takes the content master key and the 16-byte file id; each distinct file id yields its own
    /// 32-byte AES key, so equal plaintext in two files encrypts differently.
    /// </summary>
    public LdfsContentCipher(SecureBytes contentMasterKey, ReadOnlySpan<byte> fileId)
    {
        using var fileKey = Crypto.HkdfSha256(
            contentMasterKey,
            fileId,
            LdfsFormat.FileKeyInfo,
            LdfsFormat.FileKeyLength);
        // AesGcm needs a byte array, so the derived key is copied out briefly and wiped as soon as
        // the cipher holds it.
        var k = fileKey.Span.ToArray();
        try
        {
            // A different tag size would break the 28-byte block overhead the whole layout assumes.
            _gcm = new AesGcm(k, LdfsFormat.GcmTagLength);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(k);
        }
    }

    /// <summary>
    /// Encrypts a plaintext block directly into a caller-provided buffer and returns the
    /// physical length written (nonce || ciphertext || tag = blockLen + 28). <paramref name="dest"/>
    /// must be at least that length. The 4-byte big-endian block index is stack-allocated and the
    /// nonce is caller-supplied (random, or a batched random for a write spanning blocks) — so no
    /// per-block heap allocation on the write path.
    /// </summary>
    public int EncryptBlockInto(uint blockIndex, ReadOnlySpan<byte> plaintextBlock, ReadOnlySpan<byte> nonce, Span<byte> dest)
    {
        // An empty block is rejected because a physical block of exactly 28 bytes is treated as
        // corrupt on read; the upper bound keeps every block within one 4124-byte slot.
        if (plaintextBlock.Length == 0 || plaintextBlock.Length > LdfsFormat.PlaintextBlockSize)
            throw new ArgumentException("Block plaintext length must be 1..4096");
        if (nonce.Length != LdfsFormat.BlockNonceLength)
            throw new ArgumentException("nonce must be 12 bytes");
        var total = LdfsFormat.BlockNonceLength + plaintextBlock.Length + LdfsFormat.GcmTagLength;
        if (dest.Length < total)
            throw new ArgumentException("dest is too small");

        // Layout is nonce, then ciphertext, then tag; for a 4096-byte block, ciphertext sits at
        // 12..4107 and the tag at 4108..4123.
        nonce.CopyTo(dest);
        var ct = dest.Slice(LdfsFormat.BlockNonceLength, plaintextBlock.Length);
        var tag = dest.Slice(LdfsFormat.BlockNonceLength + plaintextBlock.Length, LdfsFormat.GcmTagLength);
        // The block index is the AAD, so a block copied or swapped to another position fails
        // authentication instead of decrypting as that position's data.
        Span<byte> blockIndexAad = stackalloc byte[LdfsFormat.BlockAadLength];
        BinaryPrimitives.WriteUInt32BigEndian(blockIndexAad, blockIndex);
        _gcm.Encrypt(nonce, plaintextBlock, ct, tag, blockIndexAad);
        return total;
    }

    /// <summary>
    /// Decrypts a physical block directly into a caller-provided buffer, returning the plaintext
    /// length (physical length minus 28). <paramref name="dest"/> must be at least that large.
    /// Throws <c>LDFS_BLOCK_CORRUPT</c> on GCM authentication failure or a too-short block. Like
    /// <see cref="DecryptBlock"/>, this is not a secure erase of <paramref name="dest"/>.
    /// </summary>
    public int DecryptBlockInto(uint blockIndex, ReadOnlySpan<byte> physicalBlock, Span<byte> dest, string pathForError = "")
    {
        // Anything of 28 bytes or less cannot hold at least one plaintext byte, matching the
        // 1..4096 rule on encryption.
        if (physicalBlock.Length <= LdfsFormat.BlockOverhead)
            throw VelriDorException.LdfsBlockCorrupt(pathForError, blockIndex);

        var plaintextLen = physicalBlock.Length - LdfsFormat.BlockOverhead;
        if (dest.Length < plaintextLen)
            throw new ArgumentException("dest is too small");

        var nonce = physicalBlock.Slice(0, LdfsFormat.BlockNonceLength);
        var ct = physicalBlock.Slice(LdfsFormat.BlockNonceLength, plaintextLen);
        var tag = physicalBlock.Slice(LdfsFormat.BlockNonceLength + plaintextLen, LdfsFormat.GcmTagLength);

        Span<byte> blockIndexAad = stackalloc byte[LdfsFormat.BlockAadLength];
        BinaryPrimitives.WriteUInt32BigEndian(blockIndexAad, blockIndex);

        try
        {
            // Only the first plaintextLen bytes of dest are written; bytes beyond that keep
            // whatever they held before.
            _gcm.Decrypt(nonce, ct, tag, dest[..plaintextLen], blockIndexAad);
            return plaintextLen;
        }
        catch (AuthenticationTagMismatchException)
        {
            // A tag mismatch is reported as a corrupt block, with path and index, rather than as a
            // raw cryptographic exception.
            throw VelriDorException.LdfsBlockCorrupt(pathForError, blockIndex);
        }
    }

    /// <summary>
    /// Encrypts a plaintext block (1..4096 bytes) to its physical block:
    /// nonce(12) || ciphertext || tag(16). The block index is bound via AAD.
    /// </summary>
    public byte[] EncryptBlock(uint blockIndex, ReadOnlySpan<byte> plaintextBlock, byte[]? nonce = null)
    {
        // With no nonce supplied, a fresh random 12-byte nonce is drawn for this block.
        nonce ??= Randomness.Bytes(LdfsFormat.BlockNonceLength);
        var dest = new byte[LdfsFormat.BlockNonceLength + plaintextBlock.Length + LdfsFormat.GcmTagLength];
        EncryptBlockInto(blockIndex, plaintextBlock, nonce, dest);
        return dest;
    }

    /// <summary>
    /// Note: like the rest of the file content, a block's plaintext is surfaced in a
    /// regular (non-zeroed) byte[]. Secure erasure of short-lived plaintext is best-effort
    /// on managed .NET.
    /// </summary>
    public byte[] DecryptBlock(uint blockIndex, ReadOnlySpan<byte> physicalBlock, string pathForError = "")
    {
        // Clamped at zero so a short input reaches DecryptBlockInto and fails there as a corrupt
        // block instead of throwing on a negative array size.
        var ptBuf = new byte[Math.Max(0, physicalBlock.Length - LdfsFormat.BlockOverhead)];
        var n = DecryptBlockInto(blockIndex, physicalBlock, ptBuf, pathForError);
        return n == ptBuf.Length ? ptBuf : ptBuf.AsSpan(0, n).ToArray();
    }

    public void Dispose() => _gcm.Dispose();
}
