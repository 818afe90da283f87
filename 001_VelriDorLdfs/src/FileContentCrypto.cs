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
        if (fileId.Length != LdfsFormat.FileIdLength) throw new ArgumentException("file_id must be 16 bytes");
        var header = new byte[LdfsFormat.FileHeaderSize];
        LdfsFormat.Magic.CopyTo(header.AsSpan());
        // The header is the magic (3 bytes), then the flags byte, then the 16-byte file id.
        header[3] = flags;
        fileId.CopyTo(header.AsSpan(4));
        return header;
    }

    public static FileHeader ReadFileHeader(ReadOnlySpan<byte> cipherFile)
    {
        if (cipherFile.Length < LdfsFormat.FileHeaderSize)
            throw VelriDorException.HeaderCorrupt(false);
        // Only the magic is checked; the flags byte and file id are returned unchecked.
        if (!cipherFile[..3].SequenceEqual(LdfsFormat.Magic))
            throw VelriDorException.HeaderCorrupt(false);
        byte flags = cipherFile[3];
        byte[] fileId = cipherFile.Slice(4, LdfsFormat.FileIdLength).ToArray();
        return new FileHeader(flags, fileId);
    }

    public static long EncryptedSize(long plaintextSize)
    {
        if (plaintextSize < 0) throw new ArgumentOutOfRangeException(nameof(plaintextSize));
        if (plaintextSize == 0) return LdfsFormat.FileHeaderSize;
        // Blocks are rounded up. With 4096-byte blocks, 28 extra bytes per block and a 20-byte
        // header, 5000 bytes takes 2 blocks: 20 + 56 + 5000 = 5076.
        long blocks = (plaintextSize + LdfsFormat.PlainBlockSize - 1) / LdfsFormat.PlainBlockSize;
        return LdfsFormat.FileHeaderSize + blocks * (LdfsFormat.PhysicalNonceSize + LdfsFormat.TagSize) + plaintextSize;
    }

    public static long PlaintextSize(long encryptedSize)
    {
        // An empty file is the header alone.
        if (encryptedSize == LdfsFormat.FileHeaderSize) return 0;
        if (encryptedSize < LdfsFormat.FileHeaderSize) throw VelriDorException.HeaderCorrupt(false);
        long payload = encryptedSize - LdfsFormat.FileHeaderSize;
        long blocks = payload / LdfsFormat.PhysicalBlockSize;
        long rest = payload % LdfsFormat.PhysicalBlockSize;
        // This is the inverse of EncryptedSize. A remainder of zero means every block was full.
        if (rest == 0) return blocks * LdfsFormat.PlainBlockSize;
        long last = rest - (LdfsFormat.PhysicalNonceSize + LdfsFormat.TagSize);
        // A remainder holding no data beyond nonce and tag, or more than a full block, cannot come
        // from EncryptedSize.
        if (last <= 0 || last > LdfsFormat.PlainBlockSize) throw VelriDorException.HeaderCorrupt(false);
        return blocks * LdfsFormat.PlainBlockSize + last;
    }

    public static long BlockOffset(uint index) =>
        LdfsFormat.FileHeaderSize + index * (long)LdfsFormat.PhysicalBlockSize;

    public static byte[] EncryptBlock(SecureBytes contentMasterKey, ReadOnlySpan<byte> fileId, uint blockIndex, ReadOnlySpan<byte> plaintextBlock, byte[]? nonce = null)
    {
        // This builds a cipher per call. Whole-file paths reuse one cipher across all blocks.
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
        // The plaintext is a span of int length, so the whole file must fit in memory.
        var output = new byte[EncryptedSize(plaintext.Length)];
        var header = WriteFileHeader(fileId);
        header.CopyTo(output, 0);

        using var cipher = new LdfsContentCipher(contentMasterKey, fileId);
        int blocks = plaintext.Length == 0 ? 0 : (plaintext.Length + LdfsFormat.PlainBlockSize - 1) / LdfsFormat.PlainBlockSize;
        // When no factory is given, draw all nonces in one RNG call.
        byte[]? allNonces = nonceFactory is null && blocks > 0 ? Randomness.Bytes(blocks * LdfsFormat.PhysicalNonceSize) : null;

        int sourceOffset = 0;
        int writeOffset = LdfsFormat.FileHeaderSize;
        uint index = 0;
        while (sourceOffset < plaintext.Length)
        {
            int len = Math.Min(LdfsFormat.PlainBlockSize, plaintext.Length - sourceOffset);
            ReadOnlySpan<byte> nonce = nonceFactory is not null
                ? nonceFactory(index)!
                : allNonces.AsSpan((int)index * LdfsFormat.PhysicalNonceSize, LdfsFormat.PhysicalNonceSize);

            writeOffset += cipher.EncryptBlockInto(
                index,
                plaintext.Slice(sourceOffset, len),
                nonce,
                output.AsSpan(writeOffset));
            // Advancing a full block even after a short last block still ends the loop.
            sourceOffset += LdfsFormat.PlainBlockSize;
            index++;
        }
        return output;
    }

    public static byte[] DecryptFile(SecureBytes contentMasterKey, ReadOnlySpan<byte> cipherFile, string pathForError = "")
    {
        var header = ReadFileHeader(cipherFile);
        // The total length is validated before any block is decrypted, so the output size is fixed
        // up front.
        var output = new byte[PlaintextSize(cipherFile.Length)];

        using var cipher = new LdfsContentCipher(contentMasterKey, header.FileId);
        int writeOffset = 0;
        int readOffset = LdfsFormat.FileHeaderSize;
        uint index = 0;
        while (readOffset < cipherFile.Length)
        {
            // Only the last physical block may be shorter than a full one.
            int len = Math.Min(LdfsFormat.PhysicalBlockSize, cipherFile.Length - readOffset);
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
