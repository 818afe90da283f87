using System;

namespace VelriDor.Ldfs;

/// <summary>A directory entry returned by an LDFS <c>ReadDir</c>: the plaintext name plus whether it is a directory (size 0) or a file (the plaintext size per its length).</summary>
public readonly record struct LdfsEntry(string Name, bool IsDirectory, long Size);

/// <summary>File metadata returned by an LDFS <c>GetInfo</c>: the content plaintext size (per the encrypted file's length), timestamps from the underlying filesystem, and a directory flag.</summary>
public readonly record struct LdfsStat(
    bool IsDirectory,
    long Size,
    DateTime CreationTimeUtc,
    DateTime LastAccessTimeUtc,
    DateTime LastWriteTimeUtc);
