/*
 * Implements Dokan's callbacks over whichever LdfsVolume is set, and SetVolume can swap it at any
 * time. Each callback reads _volume once and works on that snapshot; with none set, it behaves as
 * a locked drive. Files are opened lazily: the first read, write or resize opens a handle and
 * keeps it in Dokan's per-open Context with the volume it came from. Cleanup and CloseFile release
 * it. Exceptions from the volume become NT status codes through Run.
 */
using System.Security.AccessControl;
using DokanNet;
using VelriDor.Core;
using FileAccess = DokanNet.FileAccess;

namespace VelriDor.Ldfs.Mount;

/// <summary>
/// Serves an <see cref="LdfsVolume"/> to Dokan. With no volume set (before unlock, after lock) it
/// serves an empty, read-only root, so the drive never shows plaintext while locked.
/// </summary>
public sealed class LdfsFileSystem : IDokanOperations
{
    private readonly string _dataDriveRoot;
    /// <summary>
    /// Volatile so a swap from SetVolume is seen at once by Dokan's worker threads.
    /// </summary>
    private volatile LdfsVolume? _volume;

    /// <summary>An open file: its handle belongs to the volume it was opened on.</summary>
    private sealed record OpenFile(LdfsVolume Volume, LdfsFileHandle Handle);

    public LdfsFileSystem(LdfsVolume? volume, string dataDriveRoot)
    {
        _volume = volume;
        _dataDriveRoot = dataDriveRoot;
    }

    /// <summary>
    /// Handles opened on an earlier volume are noticed and replaced in Handle, not closed here.
    /// </summary>
    public void SetVolume(LdfsVolume? volume) => _volume = volume;

    /// <summary>
    /// Zero passes Dokan no listing timeout-reset interval.
    /// </summary>
    public int DirectoryListingTimeoutResetIntervalMs => 0;

    /// <summary>
    /// Empty, "\", "/" and runs of separators all count as the root.
    /// </summary>
    private static bool IsRoot(string fileName) => fileName.Trim('\\', '/').Length == 0;

    /// <summary>Maps the volume's exceptions to NT status codes.</summary>
    private static NtStatus Run(Func<NtStatus> op)
    {
        try { return op(); }
        catch (FileNotFoundException) { return DokanResult.FileNotFound; }
        catch (DirectoryNotFoundException) { return DokanResult.PathNotFound; }
        catch (UnauthorizedAccessException) { return DokanResult.AccessDenied; }
        catch (ArgumentException) { return DokanResult.InvalidName; }
        catch (VelriDorException) { return DokanResult.InternalError; }
        catch (IOException) { return DokanResult.AccessDenied; }
    }

    public NtStatus CreateFile(string fileName, FileAccess access, FileShare share, FileMode mode,
        FileOptions options, FileAttributes attributes, IDokanFileInfo info) => Run(() =>
    {
        // One read of the volume, so a lock part-way through cannot mix two states.
        var volume = _volume;
        if (IsRoot(fileName))
        {
            info.IsDirectory = true;
            // The root exists even while locked, so creating it anew reports FileExists.
            return mode == FileMode.CreateNew ? DokanResult.FileExists : DokanResult.Success;
        }
        if (volume is null)
            return mode is FileMode.Open or FileMode.Truncate ? DokanResult.FileNotFound : DokanResult.AccessDenied;

        if (volume.DirectoryExists(fileName))
        {
            info.IsDirectory = true;
            return mode switch
            {
                FileMode.CreateNew => DokanResult.FileExists,
                FileMode.Create or FileMode.Truncate => DokanResult.AccessDenied,
                _ => DokanResult.Success,
            };
        }
        var exists = volume.Exists(fileName);
        // Dokan sets IsDirectory when the caller asked for a directory.
        if (info.IsDirectory)
        {
            // A file opened as a directory gives NotADirectory.
            if (exists) return mode == FileMode.CreateNew ? DokanResult.FileExists : DokanResult.NotADirectory;
            if (mode is not (FileMode.CreateNew or FileMode.OpenOrCreate)) return DokanResult.PathNotFound;
            volume.CreateDirectory(fileName);
            return DokanResult.Success;
        }
        // Guarded cases come first. Create on an existing file truncates it and returns
        // AlreadyExists, as Windows expects for an overwrite. New names fall to default, which
        // makes an empty file.
        switch (mode)
        {
            case FileMode.CreateNew when exists:
                return DokanResult.FileExists;
            case FileMode.Open or FileMode.Truncate when !exists:
                return DokanResult.FileNotFound;
            case FileMode.Create or FileMode.Truncate when exists:
                volume.Truncate(fileName, 0);
                return mode == FileMode.Create ? DokanResult.AlreadyExists : DokanResult.Success;
            case FileMode.OpenOrCreate or FileMode.Append when exists:
                return DokanResult.AlreadyExists;
            // An existing file opens without opening a handle; Handle does that on first use.
            case FileMode.Open:
                return DokanResult.Success;
            default:
                volume.CreateEmptyFile(fileName);
                return DokanResult.Success;
        }
    });

    /// <summary>The open handle for this request, opened on first use; null while locked or after a lock.</summary>
    private LdfsFileHandle? Handle(string fileName, IDokanFileInfo info)
    {
        var volume = _volume;
        if (volume is null) return null;
        // Context is Dokan's per-open slot, shared by every call on one open.
        if (info.Context is OpenFile open)
        {
            if (open.Volume == volume) return open.Handle;
            // A handle from a volume that was since swapped out is disposed and reopened on the
            // current one.
            open.Handle.Dispose();
            info.Context = null;
        }
        var handle = volume.OpenFile(fileName);
        info.Context = new OpenFile(volume, handle);
        return handle;
    }

    private static void Release(IDokanFileInfo info)
    {
        if (info.Context is OpenFile open) open.Handle.Dispose();
        info.Context = null;
    }

    public void Cleanup(string fileName, IDokanFileInfo info)
    {
        Release(info);
        // The handle is released first, so no open handle remains when the file is deleted. A
        // failed delete is swallowed because Cleanup returns nothing.
        if (info.DeletePending && _volume is { } volume) Run(() => { volume.Delete(fileName); return DokanResult.Success; });
    }

    public void CloseFile(string fileName, IDokanFileInfo info) => Release(info);

    public NtStatus ReadFile(string fileName, byte[] buffer, out int bytesRead, long offset, IDokanFileInfo info)
    {
        var read = 0;
        // The count comes out through a local because a lambda cannot capture an out parameter.
        var status = Run(() =>
        {
            if (Handle(fileName, info) is not { } handle) return DokanResult.AccessDenied;
            read = handle.ReadRangeInto(offset, buffer);
            return DokanResult.Success;
        });
        bytesRead = read;
        return status;
    }

    public NtStatus WriteFile(string fileName, byte[] buffer, out int bytesWritten, long offset, IDokanFileInfo info)
    {
        var written = 0;
        var status = Run(() =>
        {
            if (Handle(fileName, info) is not { } handle) return DokanResult.AccessDenied;
            // For an append-style write, the file's current size is used as the offset instead of
            // the one given.
            handle.WriteRange(info.WriteToEndOfFile ? handle.PlaintextSize : offset, buffer);
            // A write that does not throw reports the whole buffer as written.
            written = buffer.Length;
            return DokanResult.Success;
        });
        bytesWritten = written;
        return status;
    }

    public NtStatus FlushFileBuffers(string fileName, IDokanFileInfo info)
    {
        // With no handle opened yet, nothing is buffered, so success is returned.
        if (info.Context is OpenFile open) open.Handle.Flush();
        return DokanResult.Success;
    }

    /// <summary>
    /// The volume keeps times in UTC; Dokan is given local times.
    /// </summary>
    private static FileInformation Describe(string name, LdfsStat stat) => new()
    {
        FileName = name,
        Attributes = stat.IsDirectory ? FileAttributes.Directory : FileAttributes.Normal,
        CreationTime = stat.CreationTimeUtc.ToLocalTime(),
        LastAccessTime = stat.LastAccessTimeUtc.ToLocalTime(),
        LastWriteTime = stat.LastWriteTimeUtc.ToLocalTime(),
        Length = stat.Size,
    };

    public NtStatus GetFileInformation(string fileName, out FileInformation fileInfo, IDokanFileInfo info)
    {
        FileInformation result = default;
        var status = Run(() =>
        {
            var volume = _volume;
            if (volume is null)
            {
                if (!IsRoot(fileName)) return DokanResult.FileNotFound;
                var now = DateTime.Now;
                // A locked drive shows only an empty, read-only root stamped with the current
                // time.
                result = new FileInformation { FileName = "", Attributes = FileAttributes.Directory | FileAttributes.ReadOnly, CreationTime = now, LastAccessTime = now, LastWriteTime = now };
                return DokanResult.Success;
            }
            // TrimEnd makes a trailing backslash still yield the last name segment.
            result = Describe(Path.GetFileName(fileName.TrimEnd('\\')), volume.Stat(fileName));
            return DokanResult.Success;
        });
        fileInfo = result;
        return status;
    }

    public NtStatus FindFiles(string fileName, out IList<FileInformation> files, IDokanFileInfo info)
    {
        var list = new List<FileInformation>();
        var status = Run(() =>
        {
            if (_volume is not { } volume) return IsRoot(fileName) ? DokanResult.Success : DokanResult.PathNotFound;
            foreach (var entry in volume.List(fileName))
                list.Add(Describe(entry.Name, volume.Stat(Path.Combine(fileName, entry.Name))));
            return DokanResult.Success;
        });
        files = list;
        return status;
    }

    /// <summary>Not served: Dokan then lists with <see cref="FindFiles"/> and matches the pattern itself.</summary>
    public NtStatus FindFilesWithPattern(string fileName, string searchPattern, out IList<FileInformation> files, IDokanFileInfo info)
    {
        files = new List<FileInformation>();
        return DokanResult.NotImplemented;
    }

    public NtStatus SetFileAttributes(string fileName, FileAttributes attributes, IDokanFileInfo info) =>
        _volume is null ? DokanResult.AccessDenied : DokanResult.Success;

    public NtStatus SetFileTime(string fileName, DateTime? creationTime, DateTime? lastAccessTime, DateTime? lastWriteTime, IDokanFileInfo info) => Run(() =>
    {
        if (_volume is not { } volume) return DokanResult.AccessDenied;
        // Times go back to UTC to match what Stat returns.
        volume.SetTimes(fileName, creationTime?.ToUniversalTime(), lastAccessTime?.ToUniversalTime(), lastWriteTime?.ToUniversalTime());
        return DokanResult.Success;
    });

    /// <summary>Only checks; the file goes in <see cref="Cleanup"/> once Dokan marks it delete-pending.</summary>
    public NtStatus DeleteFile(string fileName, IDokanFileInfo info) => Run(() =>
    {
        if (_volume is not { } volume) return DokanResult.AccessDenied;
        // Directories are refused here; they go through DeleteDirectory.
        if (volume.DirectoryExists(fileName)) return DokanResult.AccessDenied;
        return volume.Exists(fileName) ? DokanResult.Success : DokanResult.FileNotFound;
    });

    public NtStatus DeleteDirectory(string fileName, IDokanFileInfo info) => Run(() =>
    {
        if (_volume is not { } volume || IsRoot(fileName)) return DokanResult.AccessDenied;
        if (!volume.DirectoryExists(fileName)) return DokanResult.PathNotFound;
        // Only an empty directory may be removed, and the removal itself happens in Cleanup.
        return volume.List(fileName).Count == 0 ? DokanResult.Success : DokanResult.DirectoryNotEmpty;
    });

    public NtStatus MoveFile(string oldName, string newName, bool replace, IDokanFileInfo info) => Run(() =>
    {
        if (_volume is not { } volume) return DokanResult.AccessDenied;
        if (volume.Exists(newName))
        {
            // An existing file target is deleted only when replacing is allowed; a directory
            // target is never replaced.
            if (!replace || volume.DirectoryExists(newName)) return DokanResult.FileExists;
            volume.Delete(newName);
        }
        // The old name's handle is closed before the rename, and later calls open the file again.
        Release(info);
        volume.Rename(oldName, newName);
        return DokanResult.Success;
    });

    public NtStatus SetEndOfFile(string fileName, long length, IDokanFileInfo info) => Run(() =>
    {
        if (Handle(fileName, info) is not { } handle) return DokanResult.AccessDenied;
        handle.SetSize(length);
        return DokanResult.Success;
    });

    /// <summary>Space is not reserved ahead; only a shrink takes effect.</summary>
    public NtStatus SetAllocationSize(string fileName, long length, IDokanFileInfo info) => Run(() =>
    {
        if (Handle(fileName, info) is not { } handle) return DokanResult.AccessDenied;
        // Example: 100 on a 250-byte file shrinks it to 100; 4096 leaves it at 250.
        if (length < handle.PlaintextSize) handle.SetSize(length);
        return DokanResult.Success;
    });

    /// <summary>
    /// Byte-range locks are accepted but not enforced.
    /// </summary>
    public NtStatus LockFile(string fileName, long offset, long length, IDokanFileInfo info) => DokanResult.Success;

    public NtStatus UnlockFile(string fileName, long offset, long length, IDokanFileInfo info) => DokanResult.Success;

    /// <summary>The space of the drive that holds the encrypted data.</summary>
    public NtStatus GetDiskFreeSpace(out long freeBytesAvailable, out long totalNumberOfBytes, out long totalNumberOfFreeBytes, IDokanFileInfo info)
    {
        // Free and total space come from the drive holding the encrypted files.
        var drive = new DriveInfo(_dataDriveRoot);
        freeBytesAvailable = drive.AvailableFreeSpace;
        totalNumberOfBytes = drive.TotalSize;
        totalNumberOfFreeBytes = drive.TotalFreeSpace;
        return DokanResult.Success;
    }

    public NtStatus GetVolumeInformation(out string volumeLabel, out FileSystemFeatures features, out string fileSystemName,
        out uint maximumComponentLength, IDokanFileInfo info)
    {
        volumeLabel = "CYDENIX";
        // Reports case-preserved names and Unicode storage.
        features = FileSystemFeatures.CasePreservedNames | FileSystemFeatures.UnicodeOnDisk;
        fileSystemName = "LDFS";
        maximumComponentLength = 255;
        return DokanResult.Success;
    }

    public NtStatus GetFileSecurity(string fileName, out FileSystemSecurity? security, AccessControlSections sections, IDokanFileInfo info)
    {
        security = null;
        // NotImplemented lets Dokan apply its own default security.
        return DokanResult.NotImplemented;
    }

    public NtStatus SetFileSecurity(string fileName, FileSystemSecurity security, AccessControlSections sections, IDokanFileInfo info) =>
        DokanResult.NotImplemented;

    public NtStatus Mounted(string mountPoint, IDokanFileInfo info) => DokanResult.Success;

    public NtStatus Unmounted(IDokanFileInfo info) => DokanResult.Success;

    public NtStatus FindStreams(string fileName, out IList<FileInformation> streams, IDokanFileInfo info)
    {
        // No alternate data streams are listed.
        streams = new List<FileInformation>();
        return DokanResult.NotImplemented;
    }
}
