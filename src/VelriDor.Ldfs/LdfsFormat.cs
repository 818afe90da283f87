using System;

namespace VelriDor.Ldfs;

/// <summary>
/// On-disk format constants for LDFS v1.
/// </summary>
public static class LdfsFormat
{
    /// <summary>Magic bytes at the start of every LDFS file ciphertext file ("LD1").</summary>
    public static ReadOnlySpan<byte> Magic => "LD1"u8;

    /// <summary>HKDF info label for the content master key derivation.</summary>
    public const string ContentInfo = "LDFS-v1-content";
    /// <summary>
    /// Each info label gives a key independent of the others, even when they come from the same
    /// input key material.
    /// </summary>
    public const string FileKeyInfo = "LDFS-v1-file";
    public const string NameInfo = "LDFS-v1-name";

    public const int ContentKeyLength = 32;
    public const int FileKeyLength = 32;
    /// <summary>
    /// The name key is 64 bytes, twice the content key length.
    /// </summary>
    public const int NameKeyLength = 64;

    public const int MagicLength = 3;
    public const int FlagsLength = 1;
    public const int FileIdLength = 16;
    /// <summary>
    /// The header is 20 bytes, so block i starts at 20 + i * 4124.
    /// </summary>
    public const int FileHeaderLength = MagicLength + FlagsLength + FileIdLength; // 20

    public const int PlaintextBlockSize = 4096;
    public const int BlockNonceLength = 12;
    public const int GcmTagLength = 16;
    /// <summary>
    /// The tag in bits, 128, for APIs that take the tag size in bits rather than bytes.
    /// </summary>
    public const int GcmTagBits = GcmTagLength * 8; // 128
    public const int BlockOverhead = BlockNonceLength + GcmTagLength; // 28
    public const int PhysicalFullBlockSize = PlaintextBlockSize + BlockOverhead; // 4124

    /// <summary>
    /// Four bytes limit a file to 2^32 blocks of 4096 bytes each, 16 TiB of plaintext.
    /// </summary>
    public const int BlockAadLength = 4; // u32 big-endian block index

    public const int DirIdLength = 16;
    public const int SivLength = 16;
    public const int MaxPhysicalNameBytes = 255;

    /// <summary>Prefix for sharded long physical names.</summary>
    public const string LongNamePrefix = ".ldfs.name.";

    /// <summary>Per-directory identity file name.</summary>
    public const string DirIdFileName = ".ldfs.dir";

    /// <summary>Hidden per-vault file holding the logical→physical name map of over-limit names.</summary>
    public const string LongNamesFileName = ".ldfs.longnames";
}
