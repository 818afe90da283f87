/*
 * Encrypts file contents as a plaintext header followed by independently sealed blocks, and
 * converts between plaintext sizes, encrypted sizes and block offsets. EncryptFile and DecryptFile
 * drive one LdfsContentCipher keyed by the master key and the header's file id. The block index,
 * counted from zero in file order, is passed with every block, so decryption has to walk blocks in
 * the same order encryption wrote them. The size functions are inverses for well-formed lengths,
 * and DecryptFile relies on PlaintextSize to reject malformed lengths before it decrypts anything.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using VelriDor.Core;

namespace VelriDor.Ldfs;

/// <summary>
/// Per-file content encryption: a 20-byte header with the file id, then blocks
/// of 4096B of data, each carrying 28 extra bytes (nonce + tag).
/// </summary>
public static class FileContentCrypto
{
    public readonly record struct FileHeader(byte Flags, byte[] FileId);

    public static byte[] NewFileId() => Randomness.Bytes(LdfsFormat.FileIdLength);

    public static byte[] WriteFileHeader(byte[] fileId, byte flags = 0)
    {
        // The id length is checked so the header always has a fixed size and ReadFileHeader can
        // slice it at fixed offsets.
        if (fileId.Length != LdfsFormat.FileIdLength) throw new ArgumentException("file_id must be 16 bytes");
        var header = new byte[LdfsFormat.FileHeaderLength];
        LdfsFormat.Magic.CopyTo(header.AsSpan());
        header[LdfsFormat.MagicLength] = flags;
        fileId.CopyTo(header.AsSpan(LdfsFormat.MagicLength + LdfsFormat.FlagsLength));
        return header;
    }

    public static FileHeader ReadFileHeader(ReadOnlySpan<byte> cipherFile)
    {
        if (cipherFile.Length < LdfsFormat.FileHeaderLength)
            throw VelriDorException.HeaderCorrupt(false);
        // Only the magic is validated here; flags and file id are returned as read.
        if (!cipherFile[..LdfsFormat.MagicLength].SequenceEqual(LdfsFormat.Magic))
            throw VelriDorException.HeaderCorrupt(false);
        byte flags = cipherFile[LdfsFormat.MagicLength];
        byte[] fileId = cipherFile.Slice(LdfsFormat.MagicLength + LdfsFormat.FlagsLength, LdfsFormat.FileIdLength).ToArray();
        return new FileHeader(flags, fileId);
    }

    public static long EncryptedSize(long plaintextSize)
    {
        if (plaintextSize < 0) throw new ArgumentOutOfRangeException(nameof(plaintextSize));
        if (plaintextSize == 0) return LdfsFormat.FileHeaderLength;
        // Rounds up to whole blocks; each block adds nonce plus tag. 5000 bytes with 4096-byte
        // blocks gives 2 blocks: header + 2 × overhead + 5000.
        long blocks = (plaintextSize + LdfsFormat.PlaintextBlockSize - 1) / LdfsFormat.PlaintextBlockSize;
        return LdfsFormat.FileHeaderLength + blocks * (LdfsFormat.BlockNonceLength + LdfsFormat.GcmTagLength) + plaintextSize;
    }

    public static long PlaintextSize(long encryptedSize)
    {
        // A header-only file means empty content. Anything shorter than the header throws.
        if (encryptedSize == LdfsFormat.FileHeaderLength) return 0;
        if (encryptedSize < LdfsFormat.FileHeaderLength) throw VelriDorException.HeaderCorrupt(false);
        long payload = encryptedSize - LdfsFormat.FileHeaderLength;
        long blocks = payload / LdfsFormat.PhysicalFullBlockSize;
        long rest = payload % LdfsFormat.PhysicalFullBlockSize;
        if (rest == 0) return blocks * LdfsFormat.PlaintextBlockSize;
        long last = rest - (LdfsFormat.BlockNonceLength + LdfsFormat.GcmTagLength);
        // A trailing partial block must hold 1 to PlaintextBlockSize bytes of data after its
        // overhead. A remainder equal to or smaller than the overhead alone is rejected as
        // corrupt.
        if (last <= 0 || last > LdfsFormat.PlaintextBlockSize) throw VelriDorException.HeaderCorrupt(false);
        return blocks * LdfsFormat.PlaintextBlockSize + last;
    }

    /// <summary>
    /// The index is widened to long before multiplying, so large indices cannot overflow 32-bit
    /// arithmetic.
    /// </summary>
    public static long BlockOffset(uint index) =>
        LdfsFormat.FileHeaderLength + index * (long)LdfsFormat.PhysicalFullBlockSize;

    public static byte[] EncryptBlock(SecureBytes contentMasterKey, ReadOnlySpan<byte> fileId, uint blockIndex, ReadOnlySpan<byte> plaintextBlock, byte[]? nonce = null)
    {
        // Builds a fresh cipher for every single-block call. EncryptFile and DecryptFile reuse one
        // cipher for all blocks instead.
        using var cipher = new LdfsContentCipher(contentMasterKey, fileId);
        return cipher.EncryptBlock(blockIndex, plaintextBlock, nonce);
    }

    public static byte[] DecryptBlock(SecureBytes contentMasterKey, ReadOnlySpan<byte> fileId, uint blockIndex, ReadOnlySpan<byte> physicalBlock, string pathForError = "")
    {
        using var cipher = new LdfsContentCipher(contentMasterKey, fileId);
        return cipher.DecryptBlock(blockIndex, physicalBlock, pathForError);
    }

    /// <summary>Encrypts a whole file in memory (used to commit staging to a blob).</summary>
    public static byte[] EncryptFile(SecureBytes contentMasterKey, byte[] fileId, ReadOnlySpan<byte> plaintext, Func<uint, byte[]?>? nonceFactory = null)
    {
        var output = new byte[EncryptedSize(plaintext.Length)];
        var header = WriteFileHeader(fileId);
        header.CopyTo(output, 0);

        using var cipher = new LdfsContentCipher(contentMasterKey, fileId);
        // Empty plaintext gives zero blocks, so the output is just the header and no random nonces
        // are drawn.
        int blocks = plaintext.Length == 0 ? 0 : (plaintext.Length + LdfsFormat.PlaintextBlockSize - 1) / LdfsFormat.PlaintextBlockSize;
        // When no factory is given, draw all nonces in one RNG call.
        byte[]? allNonces = nonceFactory is null && blocks > 0 ? Randomness.Bytes(blocks * LdfsFormat.BlockNonceLength) : null;

        int sourceOffset = 0;
        int writeOffset = LdfsFormat.FileHeaderLength;
        uint index = 0;
        while (sourceOffset < plaintext.Length)
        {
            int len = Math.Min(LdfsFormat.PlaintextBlockSize, plaintext.Length - sourceOffset);
            // A supplied factory is asked for a nonce for each block index. Without one, each
            // block takes the next nonce-sized slice of the single random buffer.
            ReadOnlySpan<byte> nonce = nonceFactory is not null
                ? nonceFactory(index)!
                : allNonces.AsSpan((int)index * LdfsFormat.BlockNonceLength, LdfsFormat.BlockNonceLength);

            // Writing advances by the bytes the cipher reports. The final short block makes the
            // output length match EncryptedSize.
            writeOffset += cipher.EncryptBlockInto(
                index,
                plaintext.Slice(sourceOffset, len),
                nonce,
                output.AsSpan(writeOffset));
            // Advancing by a full block size is safe on the last, shorter block, because it pushes
            // sourceOffset past the end and ends the loop.
            sourceOffset += LdfsFormat.PlaintextBlockSize;
            index++;
        }
        return output;
    }

    public static byte[] DecryptFile(SecureBytes contentMasterKey, ReadOnlySpan<byte> cipherFile, string pathForError = "")
    {
        var header = ReadFileHeader(cipherFile);
        // PlaintextSize throws on an impossible length before any block is decrypted, and it sizes
        // the output exactly.
        var output = new byte[PlaintextSize(cipherFile.Length)];

        using var cipher = new LdfsContentCipher(contentMasterKey, header.FileId);
        int writeOffset = 0;
        int readOffset = LdfsFormat.FileHeaderLength;
        uint index = 0;
        while (readOffset < cipherFile.Length)
        {
            // Every physical block is full-sized except possibly the last, which takes whatever
            // bytes remain.
            int len = Math.Min(LdfsFormat.PhysicalFullBlockSize, cipherFile.Length - readOffset);
            writeOffset += cipher.DecryptBlockInto(
                index,
                cipherFile.Slice(readOffset, len),
                output.AsSpan(writeOffset),
                pathForError);
            readOffset += len;
            index++;
        }
        return output;
    }
}
