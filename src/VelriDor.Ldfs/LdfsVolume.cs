/*
 * Maps plaintext paths onto an on-disk tree where each name is encrypted with the name key and the
 * dir-id of its parent folder, and file contents are encrypted with the content key. Resolution
 * walks from the data root: for each component it encrypts the name under the current dir-id,
 * turns it into a physical name, and reads that child's marker file to get the next dir-id. When a
 * physical name is in long-name form, the encrypted name is kept in a JSON sidecar map in the
 * parent folder, and List reads that map to recover it. CreateDirectory, WriteAllBytes, Delete and
 * Rename each update the sidecar after the disk change. Ranged reads and writes go through a
 * handle whose cipher is keyed by the file-id read from the file's header.
 */
using System.Text.Json;
using VelriDor.Core;

namespace VelriDor.Ldfs;

/// <summary>
/// Handle to an encrypted volume.
/// Because names are encrypted, folders carry a random dir-id:
/// plaintext names plus the id of the containing folder decide a child’s
/// position in cloud storage.
/// </summary>
public sealed class LdfsVolume
{
    private const int DirIdLength = LdfsFormat.DirIdLength;
    private const int FileHeaderLength = LdfsFormat.FileHeaderLength;
    private const string MarkerFile = LdfsFormat.DirIdFileName;
    private const string LongNameMap = LdfsFormat.LongNamesFileName;

    private readonly string _dataRoot;
    private readonly LdfsKeys _keys;
    /// <summary>
    /// Dir-id of the data root itself, matching the root marker file; it seeds every resolution
    /// walk, and RootDirId hands out copies so callers can't alter it.
    /// </summary>
    private readonly byte[] _rootDirId;

    private LdfsVolume(string dataRoot, LdfsKeys keys, byte[] rootDirId)
    {
        // Normalised once, so every physical path built by Path.Combine during a walk is absolute.
        _dataRoot = Path.GetFullPath(dataRoot);
        _keys = keys;
        _rootDirId = rootDirId;
    }

    /// <summary>Root folder id (store it in the encrypted config).</summary>
    public byte[] RootDirId => (byte[])_rootDirId.Clone();

    /// <summary>New volume: the data folder must be empty.</summary>
    public static LdfsVolume Create(string dataRoot, LdfsKeys keys, byte[]? rootDirId = null)
    {
        Directory.CreateDirectory(dataRoot);
        // Directory.CreateDirectory does nothing if the folder already exists, so this emptiness
        // check is what refuses to overwrite an existing volume.
        if (Directory.EnumerateFileSystemEntries(dataRoot).Any())
            throw new IOException($"The data folder isn’t empty, so a new volume can’t be created: {dataRoot}");
        // A supplied id is length-checked before anything is written, so a wrong-sized id leaves
        // the folder empty.
        rootDirId ??= Randomness.Bytes(DirIdLength);
        if (rootDirId.Length != DirIdLength)
            throw new ArgumentException($"rootDirId must be {DirIdLength} bytes");
        File.WriteAllBytes(Path.Combine(dataRoot, MarkerFile), rootDirId);
        return new LdfsVolume(dataRoot, keys, rootDirId);
    }

    public static LdfsVolume Open(string dataRoot, LdfsKeys keys, byte[] rootDirId)
    {
        // A missing or wrong-length marker and a mismatch with the caller's id raise the same
        // HeaderCorrupt error, so a wrong config and a damaged folder look alike to the caller.
        var onDisk = ReadDirIdFile(dataRoot);
        if (!onDisk.AsSpan().SequenceEqual(rootDirId))
            throw VelriDorException.HeaderCorrupt(false);
        return new LdfsVolume(dataRoot, keys, rootDirId);
    }

    // ---------- Folders ----------

    /// <summary>Creates the folder; its parent must already exist.</summary>
    public void CreateDirectory(string path)
    {
        var comps = Split(path);
        // No components means the root, which already exists.
        if (comps.Count == 0) return;
        // Resolving the parent throws DirectoryNotFoundException on a missing ancestor; no
        // intermediate folders are created.
        var (parentPhys, parentDirId) = ResolveDir(comps.Take(comps.Count - 1));
        var (childPhys, encName) = ChildPhysical(parentPhys, parentDirId, comps[^1]);
        // A file and a folder with the same plaintext name in one folder map to the same physical
        // path, so both kinds are checked.
        if (Directory.Exists(childPhys) || File.Exists(childPhys))
            throw new IOException($"Already exists: {path}");
        Directory.CreateDirectory(childPhys);
        // Every new folder gets its own random dir-id, so equal names in different folders encrypt
        // differently.
        File.WriteAllBytes(Path.Combine(childPhys, MarkerFile),
            Randomness.Bytes(DirIdLength));
        // Runs only after the folder exists, so the sidecar never lists an entry that failed to be
        // created.
        RecordLongNameIfNeeded(parentPhys, childPhys, encName);
    }

    public bool Exists(string path)
    {
        var comps = Split(path);
        if (comps.Count == 0) return true;
        return TryResolve(comps, out var phys) && (File.Exists(phys) || Directory.Exists(phys));
    }

    public bool DirectoryExists(string path)
    {
        var comps = Split(path);
        if (comps.Count == 0) return true;
        return TryResolve(comps, out var phys) && Directory.Exists(phys);
    }

    // ---------- Reading and writing ----------

    /// <summary>
    /// Writes the whole file.
    /// Replacing the file mints a fresh file-id.
    /// </summary>
    public void WriteAllBytes(string path, ReadOnlySpan<byte> data)
    {
        var comps = Split(path);
        if (comps.Count == 0) throw new ArgumentException("Path must not be the root");
        var (parentPhys, parentDirId) = ResolveDir(comps.Take(comps.Count - 1));
        var (childPhys, encName) = ChildPhysical(parentPhys, parentDirId, comps[^1]);
        // An existing file is overwritten below; only a folder at that name is refused.
        if (Directory.Exists(childPhys)) throw new IOException($"Target is a folder: {path}");
        // Handles opened before this write still hold a cipher built from the old file-id.
        var fileId = FileContentCrypto.NewFileId();
        var file = FileContentCrypto.EncryptFile(_keys.ContentKey, fileId, data, null);
        File.WriteAllBytes(childPhys, file);
        RecordLongNameIfNeeded(parentPhys, childPhys, encName);
    }

    /// <summary>Reads and decrypts the whole file.</summary>
    public byte[] ReadAllBytes(string path)
    {
        var file = File.ReadAllBytes(ResolveExistingFile(path));
        return FileContentCrypto.DecryptFile(_keys.ContentKey, file, path);
    }

    public long GetSize(string path)
    {
        var comps = Split(path);
        // The root and, below, any folder report size 0.
        if (comps.Count == 0) return 0;
        if (!TryResolve(comps, out var phys)) throw new FileNotFoundException(path);
        if (Directory.Exists(phys)) return 0;
        // Converts the ciphertext length on disk to a plaintext length without opening or
        // decrypting the file.
        return FileContentCrypto.PlaintextSize(new FileInfo(phys).Length);
    }

    // ---------- Metadata and timestamps ----------

    /// <summary>
    /// File or folder info obtained in one resolution pass.
    /// </summary>
    public LdfsStat Stat(string path)
    {
        var comps = Split(path);
        if (comps.Count == 0)
        {
            // The root's times are those of the data folder itself.
            var root = new DirectoryInfo(_dataRoot);
            return new LdfsStat(true, 0, root.CreationTimeUtc, root.LastAccessTimeUtc, root.LastWriteTimeUtc);
        }
        if (!TryResolve(comps, out var phys)) throw new FileNotFoundException(path);
        if (Directory.Exists(phys))
        {
            var di = new DirectoryInfo(phys);
            return new LdfsStat(true, 0, di.CreationTimeUtc, di.LastAccessTimeUtc, di.LastWriteTimeUtc);
        }
        var fi = new FileInfo(phys);
        return new LdfsStat(false, FileContentCrypto.PlaintextSize(fi.Length),
            fi.CreationTimeUtc, fi.LastAccessTimeUtc, fi.LastWriteTimeUtc);
    }

    /// <summary>
    /// Updates a file or folder's timestamps (null = keep the current value).
    /// </summary>
    public void SetTimes(string path, DateTime? creationUtc, DateTime? lastAccessUtc, DateTime? lastWriteUtc)
    {
        var comps = Split(path);
        var target = _dataRoot;
        // With no components TryResolve is skipped and target stays the data root.
        if (comps.Count != 0 && !TryResolve(comps, out target)) throw new FileNotFoundException(path);
        // A folder's times go through DirectoryInfo, since the file setters can't open a folder on
        // Windows.
        FileSystemInfo info = Directory.Exists(target) ? new DirectoryInfo(target) : new FileInfo(target);
        if (creationUtc is { } c) info.CreationTimeUtc = c;
        if (lastAccessUtc is { } a) info.LastAccessTimeUtc = a;
        if (lastWriteUtc is { } w) info.LastWriteTimeUtc = w;
    }

    // ---------- Convenience ----------

    /// <summary>Creates the file empty, replacing any existing content.</summary>
    public void CreateEmptyFile(string path) => WriteAllBytes(path, ReadOnlySpan<byte>.Empty);

    /// <summary>Resizes to exactly <paramref name="newSize"/> bytes.</summary>
    public void Truncate(string path, long newSize)
    {
        using var h = OpenFile(path);
        // The resize goes through the handle, so it works on the encrypted file with that file's
        // cipher.
        h.SetSize(newSize);
    }

    public LdfsFileHandle OpenFile(string path)
    {
        // Sharing includes Delete, so other handles, deletes and moves of the same file are not
        // blocked while this one is open.
        var fs = new FileStream(ResolveExistingFile(path), FileMode.Open, FileAccess.ReadWrite,
            FileShare.ReadWrite | FileShare.Delete);
        try
        {
            // The file-id stored in the header keys the content cipher for this file.
            var fileId = ReadFileId(fs);
            var cipher = new LdfsContentCipher(_keys.ContentKey, fileId);
            return new LdfsFileHandle(fs, cipher, path);
        }
        catch
        {
            // The handle never took ownership of the stream, so it is closed here before
            // rethrowing.
            fs.Dispose();
            throw;
        }
    }

    /// <summary>Reads up to <paramref name="count"/> bytes starting at <paramref name="offset"/>.</summary>
    public byte[] ReadRange(string path, long offset, int count)
    {
        using var h = OpenFile(path);
        return h.ReadRange(offset, count);
    }

    /// <summary>
    /// Writes <paramref name="data"/> at <paramref name="offset"/>.
    /// Returns the resulting file size.
    /// </summary>
    public long WriteRange(string path, long offset, ReadOnlySpan<byte> data)
    {
        using var h = OpenFile(path);
        return h.WriteRange(offset, data);
    }

    private static byte[] ReadFileId(FileStream fs)
    {
        // The header sits at offset zero, whatever position the stream had.
        fs.Seek(0, SeekOrigin.Begin);
        var hdr = new byte[FileHeaderLength];
        ReadFully(fs, hdr, hdr.Length);
        return FileContentCrypto.ReadFileHeader(hdr).FileId;
    }

    private static void ReadFully(FileStream fs, byte[] buf, int count)
    {
        int off = 0;
        while (off < count)
        {
            // Read may return fewer bytes than asked, so it loops; a return of 0 means the file is
            // shorter than the header and raises EndOfStreamException.
            int n = fs.Read(buf, off, count - off);
            if (n == 0) throw new EndOfStreamException();
            off += n;
        }
    }

    /// <summary>
    /// Folder listing with plaintext names; service files and entries whose
    /// names can't be decrypted are skipped.
    /// </summary>
    public IReadOnlyList<LdfsEntry> List(string dirPath)
    {
        // Throws DirectoryNotFoundException if the folder or any ancestor is missing.
        var (physDir, dirId) = ResolveDir(Split(dirPath));
        // The sidecar is read once per listing, not per entry.
        var longNames = LoadLongNames(physDir);
        var list = new List<LdfsEntry>();
        foreach (var physFull in Directory.EnumerateFileSystemEntries(physDir))
        {
            var physName = Path.GetFileName(physFull);
            if (physName is MarkerFile or LongNameMap) continue;
            string encName;
            if (FileNameCrypto.IsLongNamePhysical(physName))
            {
                // A long physical name with no sidecar entry has no recoverable encrypted name and
                // is skipped.
                if (!longNames.TryGetValue(physName, out var n)) continue;
                encName = n;
            }
            else encName = physName;
            string plain;
            try
            {
                // Decryption uses this folder's dir-id, so an entry whose name was encrypted under
                // another folder's id fails and is skipped.
                plain = FileNameCrypto.DecryptName(_keys.NameKey, dirId, encName);
            }
            catch (VelriDorException)
            {
                continue; // stray/tampered entries
            }
            var isDir = Directory.Exists(physFull);
            var size = isDir ? 0L : FileContentCrypto.PlaintextSize(new FileInfo(physFull).Length);
            list.Add(new LdfsEntry(plain, isDir, size));
        }
        return list;
    }

    // ---------- Deletion and movement ----------

    public void Delete(string path)
    {
        var comps = Split(path);
        if (comps.Count == 0) throw new IOException("The root can’t be deleted");
        var (parentPhys, parentDirId) = ResolveDir(comps.Take(comps.Count - 1));
        var (childPhys, _) = ChildPhysical(parentPhys, parentDirId, comps[^1]);
        if (Directory.Exists(childPhys))
        {
            // Service files don't count as contents; a folder holding only its marker and sidecar
            // is empty.
            bool hasChildren = Directory.EnumerateFileSystemEntries(childPhys)
                .Select(Path.GetFileName)
                .Where(n => n is not (MarkerFile or LongNameMap))
                .Any();
            if (hasChildren) throw new IOException($"Folder isn’t empty: {path}");
            // Recursive deletion is needed because the marker, and possibly the sidecar, are still
            // inside.
            Directory.Delete(childPhys, recursive: true);
        }
        else if (File.Exists(childPhys))
        {
            File.Delete(childPhys);
        }
        else
        {
            throw new FileNotFoundException(path);
        }
        // Uses the physical name, which is the sidecar's key.
        RemoveLongNameIfNeeded(parentPhys, Path.GetFileName(childPhys));
    }

    /// <summary>
    /// Moves across folders — only the encrypted <b>name</b> changes with the
    /// destination’s dir-id (file-id and content are untouched).
    /// Fails if the destination already exists.
    /// </summary>
    public void Rename(string fromPath, string toPath)
    {
        var fromComps = Split(fromPath);
        var toComps = Split(toPath);
        if (fromComps.Count == 0 || toComps.Count == 0)
            throw new IOException("The root can’t be moved");
        var (fromParentPhys, fromParentDirId) = ResolveDir(fromComps.Take(fromComps.Count - 1));
        var (fromChildPhys, _) = ChildPhysical(fromParentPhys, fromParentDirId, fromComps[^1]);
        if (!File.Exists(fromChildPhys) && !Directory.Exists(fromChildPhys))
            throw new FileNotFoundException(fromPath);
        // Recorded before the move, when the source path still exists.
        bool isDir = Directory.Exists(fromChildPhys);

        var (toParentPhys, toParentDirId) = ResolveDir(toComps.Take(toComps.Count - 1));
        var (toChildPhys, toEncName) = ChildPhysical(toParentPhys, toParentDirId, toComps[^1]);
        if (File.Exists(toChildPhys) || Directory.Exists(toChildPhys))
            throw new IOException($"Target already exists: {toPath}");
        // A moved folder keeps its marker file, so its dir-id and every descendant's encrypted
        // name stay valid; only its own name is re-encrypted under the new parent.
        if (isDir) Directory.Move(fromChildPhys, toChildPhys);
        else File.Move(fromChildPhys, toChildPhys);
        // Old entry removed before the new one is added; when both parents are the same folder,
        // the two calls update one sidecar in turn.
        RemoveLongNameIfNeeded(fromParentPhys, Path.GetFileName(fromChildPhys));
        RecordLongNameIfNeeded(toParentPhys, toChildPhys, toEncName);
    }

    // ---------- Internal ----------

    private static List<string> Split(string path)
    {
        var list = new List<string>();
        // Both separators split, and empty parts from leading, trailing or doubled separators are
        // dropped, so "/a//b/" gives ["a", "b"]; null gives the root.
        foreach (var part in (path ?? "").Split('/', '\\'))
        {
            if (part.Length == 0) continue;
            // Dot components are rejected rather than normalised, so a path cannot climb above the
            // data root.
            if (part is "." or "..")
                throw new ArgumentException($"Path must not contain '.' or '..': {path}");
            list.Add(part);
        }
        return list;
    }

    private (string phys, byte[] dirId) ResolveDir(IEnumerable<string> comps)
    {
        string phys = _dataRoot;
        var dirId = _rootDirId;
        foreach (var comp in comps)
        {
            var (child, _) = ChildPhysical(phys, dirId, comp);
            // Each step needs the child to be a folder, and its marker supplies the dir-id for the
            // next step.
            if (!Directory.Exists(child)) throw new DirectoryNotFoundException(comp);
            phys = child;
            dirId = ReadDirIdFile(phys);
        }
        return (phys, dirId);
    }

    /// <summary>Resolves the whole path; true if its last component exists.</summary>
    private bool TryResolve(List<string> comps, out string phys)
    {
        phys = _dataRoot;
        var dirId = _rootDirId;
        for (int i = 0; i < comps.Count; i++)
        {
            var (child, _) = ChildPhysical(phys, dirId, comps[i]);
            // The last component may be a file or a folder; only intermediate ones must be
            // folders.
            if (i == comps.Count - 1)
            {
                phys = child;
                return File.Exists(child) || Directory.Exists(child);
            }
            // On failure phys holds the unresolved physical path, which callers ignore.
            if (!Directory.Exists(child)) { phys = child; return false; }
            phys = child;
            dirId = ReadDirIdFile(phys);
        }
        // Reached only with no components, meaning the root.
        return true;
    }

    private string ResolveExistingFile(string path)
    {
        var comps = Split(path);
        if (comps.Count == 0) throw new UnauthorizedAccessException("The root isn’t a file");
        if (!TryResolve(comps, out var phys) || !File.Exists(phys))
            throw new FileNotFoundException(path);
        return phys;
    }

    private (string phys, string encName) ChildPhysical(string parentPhys, byte[] parentDirId, string name)
    {
        // Lookups recompute this name from key, parent dir-id and plaintext name and expect it to
        // match the physical name made when the entry was created.
        var encName = FileNameCrypto.EncryptName(_keys.NameKey, parentDirId, name);
        // The physical name may differ from the encrypted one; the encrypted form is returned so
        // callers can record it in the sidecar.
        var physName = FileNameCrypto.PhysicalName(encName);
        return (Path.Combine(parentPhys, physName), encName);
    }

    private static byte[] ReadDirIdFile(string physDir)
    {
        var path = Path.Combine(physDir, MarkerFile);
        if (!File.Exists(path)) throw VelriDorException.HeaderCorrupt(false);
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length != DirIdLength) throw VelriDorException.HeaderCorrupt(false);
        return bytes;
    }

    // ---------- Long-name sidecar (.ldfs.longnames, inside each folder) ----------

    private static Dictionary<string, string> LoadLongNames(string physDir)
    {
        var path = Path.Combine(physDir, LongNameMap);
        // A folder without a sidecar has no long names; ordinal comparison matches the exact
        // physical names.
        if (!File.Exists(path)) return new Dictionary<string, string>(StringComparer.Ordinal);
        return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
               ?? new Dictionary<string, string>(StringComparer.Ordinal);
    }

    private static void SaveLongNames(string physDir, Dictionary<string, string> map)
    {
        var path = Path.Combine(physDir, LongNameMap);
        // An empty map removes the sidecar instead of leaving an empty file behind.
        if (map.Count == 0)
        {
            if (File.Exists(path)) File.Delete(path);
            return;
        }
        var json = JsonSerializer.Serialize(map, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(path, json);
    }

    private static void RecordLongNameIfNeeded(string parentPhys, string childPhys, string encName)
    {
        var physName = Path.GetFileName(childPhys);
        // Physical names that aren't in long-name form can be decrypted directly and need no
        // sidecar entry.
        if (!FileNameCrypto.IsLongNamePhysical(physName)) return;
        var map = LoadLongNames(parentPhys);
        map[physName] = encName;
        SaveLongNames(parentPhys, map);
    }

    private static void RemoveLongNameIfNeeded(string parentPhys, string physName)
    {
        if (!FileNameCrypto.IsLongNamePhysical(physName)) return;
        var map = LoadLongNames(parentPhys);
        // Rewrites the sidecar only if the name was actually listed.
        if (map.Remove(physName)) SaveLongNames(parentPhys, map);
    }
}
