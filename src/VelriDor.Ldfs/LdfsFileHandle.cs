using System;
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using VelriDor.Core;

namespace VelriDor.Ldfs;

/// <summary>
/// A positional-I/O handle for one LDFS file. The plaintext length follows from the
/// ciphertext file length (see <see cref="FileContentCrypto"/>), so reads/writes at an arbitrary
/// offset only decrypt/re-encrypt the touched blocks. Holds the open per-file stream and content
/// cipher; <see cref="Dispose"/> the handle to release them.
/// </summary>
public sealed class LdfsFileHandle : IDisposable
{
    private readonly FileStream _fs;
    private readonly LdfsContentCipher _cipher;
    private readonly string _path;

    /// <summary>Instrumentation only (diagnostics): cumulative write-path counters.</summary>
    public static long DiagWriteCalls, DiagWriteBytes, DiagWriteMinSize = long.MaxValue, DiagWriteMaxSize, DiagWriteTicks, DiagCryptoTicks, DiagBackingTicks, DiagReadCalls, DiagReadBytes;

    /// <summary>Instrumentation only (diagnostics). Resets the write/read counters.</summary>
    public static void DiagReset()
    {
        DiagWriteCalls = DiagWriteBytes = DiagWriteMinSize = DiagWriteMaxSize = DiagWriteTicks = DiagCryptoTicks = DiagBackingTicks = DiagReadCalls = DiagReadBytes = 0;
        DiagWriteMinSize = long.MaxValue;
    }

    internal LdfsFileHandle(FileStream fs, LdfsContentCipher cipher, string path)
    {
        _fs = fs;
        _cipher = cipher;
        _path = path;
    }

    /// <summary>Current plaintext length (O(1) from the ciphertext file length).</summary>
    public long PlaintextSize => FileContentCrypto.PlaintextSize(_fs.Length);

    /// <summary>File metadata reflecting the logical plaintext size and the underlying file's timestamps.</summary>
    public LdfsStat Stat()
    {
        var fi = new FileInfo(_fs.Name);
        return new LdfsStat(false, FileContentCrypto.PlaintextSize(fi.Length),
            fi.CreationTimeUtc, fi.LastAccessTimeUtc, fi.LastWriteTimeUtc);
    }

    /// <summary>
    /// Reads up to <paramref name="count"/> plaintext bytes at <paramref name="offset"/>.
    /// Returns fewer bytes at (or past) EOF. Convenience wrapper over <see cref="ReadRangeInto"/>.
    /// </summary>
    public byte[] ReadRange(long offset, int count)
    {
        if (offset < 0 || count <= 0) return Array.Empty<byte>();
        // Sized to what is left before EOF; offset 5000 with 6000 bytes of plaintext and count
        // 4096 gives a 1000-byte buffer.
        var buf = new byte[(int)Math.Min(count, Math.Max(0, PlaintextSize - offset))];
        var n = ReadRangeInto(offset, buf);
        return n == buf.Length ? buf : buf.AsSpan(0, n).ToArray();
    }

    /// <summary>
    /// Reads plaintext at <paramref name="offset"/> directly into the caller-provided buffer and
    /// returns the number of bytes written (0 at/past EOF). The ciphertext is read through a single
    /// contiguous block-run buffer in one read and decrypted into <paramref name="dest"/> — no
    /// per-block concatenation.
    /// </summary>
    public int ReadRangeInto(long offset, Span<byte> dest)
    {
        if (offset < 0 || dest.Length == 0) return 0;
        var phys = _fs.Length;
        var size = FileContentCrypto.PlaintextSize(phys);
        if (offset >= size) return 0;

        var end = Math.Min(offset + dest.Length, size);
        // Blocks covering the half-open range offset..end; offset 4000 and end 4200 touch blocks 0
        // and 1.
        var first = (uint)(offset / LdfsFormat.PlaintextBlockSize);
        var last = (uint)((end - 1) / LdfsFormat.PlaintextBlockSize);

        // Read the whole covering block run (blocks are physically contiguous) in one syscall.
        var base0 = FileContentCrypto.BlockOffset(first);
        // Capped at the file's physical end because the final block may be shorter than 4124
        // bytes.
        var runLen = (int)Math.Min((last - first + 1) * (long)LdfsFormat.PhysicalFullBlockSize, phys - base0);
        var run = new byte[runLen];
        _fs.Seek(base0, SeekOrigin.Begin);
        ReadFully(_fs, run, runLen);

        var plainScratch = new byte[LdfsFormat.PlaintextBlockSize];
        var written = 0;
        try
        {
            for (var idx = first; idx <= last; idx++)
            {
                var o = (idx - first) * (long)LdfsFormat.PhysicalFullBlockSize;
                var len = (int)Math.Min(LdfsFormat.PhysicalFullBlockSize, runLen - o);
                // A run that ends inside a block's overhead means a truncated file, so it is
                // reported as corrupt before decryption.
                if (len <= LdfsFormat.BlockOverhead)
                    throw VelriDorException.LdfsBlockCorrupt(_path, idx);

                var pln = _cipher.DecryptBlockInto(idx, run.AsSpan((int)o, len), plainScratch, _path);

                // Copy the needed slice of this plaintext block straight into the caller's buffer.
                var blockStart = idx * (long)LdfsFormat.PlaintextBlockSize;
                // Only the first block can start before offset and only the last can reach past
                // end, so lo is nonzero at most once and hi is trimmed at most once.
                var lo = (int)Math.Max(0, offset - blockStart);
                var hi = (int)Math.Min(pln, offset + dest.Length - blockStart);
                if (hi > lo)
                {
                    plainScratch.AsSpan(lo, hi - lo).CopyTo(dest[written..]);
                    written += hi - lo;
                }
            }
        }
        finally
        {
            // The scratch buffer last held decrypted plaintext, so it is wiped even if decryption
            // throws mid-run.
            CryptographicOperations.ZeroMemory(plainScratch);
        }
        return written;
    }

    /// <summary>
    /// Writes <paramref name="data"/> at <paramref name="offset"/> (extending the file with zeros
    /// if needed). Returns the new plaintext size.
    /// </summary>
    public long WriteRange(long offset, ReadOnlySpan<byte> data)
    {
        if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
        var inPhys = _fs.Length;
        var inSize = FileContentCrypto.PlaintextSize(inPhys);
        if (data.Length == 0) return inSize;
        var t0 = Stopwatch.GetTimestamp();
        // Diagnostics only.
        DiagWriteCalls++; DiagWriteBytes += data.Length;
        if (data.Length < DiagWriteMinSize) DiagWriteMinSize = data.Length;
        if (data.Length > DiagWriteMaxSize) DiagWriteMaxSize = data.Length;
        var end = offset + data.Length;
        var newSize = Math.Max(inSize, end);

        var oldBlocks = (uint)((inSize + LdfsFormat.PlaintextBlockSize - 1) / LdfsFormat.PlaintextBlockSize);
        // Starting at the old EOF block when offset lies beyond it makes the gap blocks get
        // rewritten as zeros, since every block is encrypted whole.
        var firstIdx = (uint)(Math.Min(offset, inSize) / LdfsFormat.PlaintextBlockSize);
        var lastIdx = (uint)((end - 1) / LdfsFormat.PlaintextBlockSize);
        // Offset 0 with 10000 bytes into an empty file gives blocks 0..2, that is 3 nonces and up
        // to 12372 output bytes.
        var blockCount = lastIdx - firstIdx + 1;

        // One CSPRNG draw covers every block's nonce in this call, instead of a separate
        // 12-byte draw per block. The physical output of all blocks goes into one pooled
        // buffer that EncryptBlockInto writes straight into, for one contiguous write.
        var nonceBatch = Randomness.Bytes((int)blockCount * LdfsFormat.BlockNonceLength);
        var outLen = (int)Math.Min((long)blockCount * LdfsFormat.PhysicalFullBlockSize, int.MaxValue);
        var outBuf = ArrayPool<byte>.Shared.Rent(outLen);
        byte[]? scratch = null, fullRead = null;
        try
        {
            var tCrypto = Stopwatch.GetTimestamp();
            var consumed = 0;
            for (var idx = firstIdx; idx <= lastIdx; idx++)
            {
                var blockStart = idx * (long)LdfsFormat.PlaintextBlockSize;
                // Every block but the last is 4096 bytes; the last holds what remains, so a
                // 10000-byte file ends with a 1808-byte block.
                var blockLen = (int)Math.Min(LdfsFormat.PlaintextBlockSize, newSize - blockStart);
                var nonce = nonceBatch.AsSpan((int)(idx - firstIdx) * LdfsFormat.BlockNonceLength, LdfsFormat.BlockNonceLength);

                // A block fully covered by the write never needs the old contents decrypted.
                if (offset <= blockStart && end >= blockStart + blockLen)
                {
                    // This write fully supplies the whole block: encrypt it directly from
                    // the caller's buffer with no intermediate plaintext copy.
                    consumed += _cipher.EncryptBlockInto(idx, data.Slice((int)(blockStart - offset), blockLen), nonce, outBuf.AsSpan(consumed));
                    continue;
                }

                // Partial coverage: read-modify-write this one block, zero-filled first so
                // bytes neither read back nor supplied by the caller land as zeros.
                scratch ??= new byte[LdfsFormat.PlaintextBlockSize];
                // Only the first blockLen bytes are cleared, because only they get encrypted.
                Array.Clear(scratch, 0, blockLen);
                // Blocks at or past the old block count have no ciphertext yet; they stay
                // zero-filled apart from the bytes being written.
                if (idx < oldBlocks)
                {
                    fullRead ??= new byte[LdfsFormat.PhysicalFullBlockSize];
                    // A partial old last block that now grows longer is read at its old short
                    // length; the cleared tail beyond it becomes zeros.
                    ReadBlockInto(idx, inPhys, fullRead, scratch);
                }
                var ls = Math.Max(offset, blockStart);
                var hs = Math.Min(end, blockStart + blockLen);
                if (hs > ls) data.Slice((int)(ls - offset), (int)(hs - ls)).CopyTo(scratch.AsSpan((int)(ls - blockStart)));
                consumed += _cipher.EncryptBlockInto(idx, scratch.AsSpan(0, blockLen), nonce, outBuf.AsSpan(consumed));
            }
            var tBacking = Stopwatch.GetTimestamp();
            DiagCryptoTicks += tBacking - tCrypto;
            // The touched blocks are contiguous and all their encrypted forms are packed in
            // outBuf, so a single seek and write replaces them.
            _fs.Seek(FileContentCrypto.BlockOffset(firstIdx), SeekOrigin.Begin);
            _fs.Write(outBuf, 0, consumed);
            // No-op when the writes stayed within the current end of file.
            _fs.SetLength(FileContentCrypto.EncryptedSize(newSize));
            DiagBackingTicks += Stopwatch.GetTimestamp() - tBacking;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(outBuf);
            if (scratch != null) CryptographicOperations.ZeroMemory(scratch);
        }
        DiagWriteTicks += Stopwatch.GetTimestamp() - t0;
        return newSize;
    }

    /// <summary>Sets the plaintext size, truncating or zero-extending the tail. On shrink the new
    /// last block is re-encrypted under a fresh nonce and the file length is truncated.</summary>
    public void SetSize(long newSize)
    {
        if (newSize < 0) throw new ArgumentOutOfRangeException(nameof(newSize));
        var cur = PlaintextSize;
        if (newSize == cur) return;
        if (newSize == 0)
        {
            // Truncating to the bare header leaves zero blocks, which the size formula reads as
            // plaintext size 0.
            _fs.SetLength(LdfsFormat.FileHeaderLength);
            return;
        }
        if (newSize > cur)
        {
            // zero-extend = a write at the end: the WriteRange zero-fill covers the gap,
            // and the touched blocks go out in one contiguous write.
            WriteRange(newSize - 1, [0x00]);
            return;
        }

        // shrink: keep the leading bytes of the new last block, re-encrypted as the final
        // short block, and drop everything after it.
        var inPhys = _fs.Length;
        var lastIdx = (uint)((newSize - 1) / LdfsFormat.PlaintextBlockSize);
        var blockStart = lastIdx * (long)LdfsFormat.PlaintextBlockSize;
        // newSize 5000 gives block 1 starting at 4096, with 904 bytes kept.
        var keep = (int)(newSize - blockStart);
        var physBuf = new byte[LdfsFormat.PhysicalFullBlockSize];
        var ptBuf = new byte[LdfsFormat.PlaintextBlockSize];
        try
        {
            ReadBlockInto(lastIdx, inPhys, physBuf, ptBuf);
            // The shortened block gets a fresh nonce, so the key never encrypts different
            // plaintext under a reused nonce.
            var nonce = Randomness.Bytes(LdfsFormat.BlockNonceLength);
            var len = _cipher.EncryptBlockInto(lastIdx, ptBuf.AsSpan(0, keep), nonce, physBuf);
            _fs.Seek(FileContentCrypto.BlockOffset(lastIdx), SeekOrigin.Begin);
            _fs.Write(physBuf, 0, len);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(ptBuf);
        }
        // Everything past the rewritten last block is cut off; the rewritten block is the final
        // one.
        _fs.SetLength(FileContentCrypto.EncryptedSize(newSize));
    }

    public void Flush() => _fs.Flush(false);
    public void Dispose()
    {
        // The cipher is disposed before the stream.
        _cipher.Dispose();
        _fs.Dispose();
    }

    /// <summary>Reads and decrypts one block (of physLen determined by its position) into caller-provided buffers, returning the decrypted length; <paramref name="physScratch"/> must be at least <c>LdfsFormat.PhysicalFullBlockSize</c>.</summary>
    private int ReadBlockInto(uint index, long physLen, byte[] physScratch, Span<byte> ptDest)
    {
        var start = FileContentCrypto.BlockOffset(index);
        // The block length comes from the file length passed in, so only the final block can be
        // shorter than 4124 bytes.
        var bLen = (int)Math.Min(LdfsFormat.PhysicalFullBlockSize, physLen - start);
        if (bLen <= LdfsFormat.BlockOverhead) throw VelriDorException.LdfsBlockCorrupt(_path, index);
        _fs.Seek(start, SeekOrigin.Begin);
        ReadFully(_fs, physScratch, bLen);
        return _cipher.DecryptBlockInto(index, physScratch.AsSpan(0, bLen), ptDest, _path);
    }

    /// <summary>Reads exactly count bytes from the stream (throws otherwise).</summary>
    private static void ReadFully(FileStream fs, byte[] buf, int count)
    {
        var done = 0;
        while (done < count)
        {
            var r = fs.Read(buf, done, count - done);
            // A zero-byte read means the file ends before the length it reports, so the error is
            // raised here rather than passing on a half-filled buffer.
            if (r == 0) throw new EndOfStreamException();
            done += r;
        }
    }
}
