using System.Runtime.Versioning;
using DokanNet;
using DokanNet.Logging;
using VelriDor.Core;

namespace VelriDor.Ldfs.Mount;

/// <summary>
/// Mounts an <see cref="LdfsFileSystem"/> as a drive letter through Dokan. Disposing unmounts, then
/// disposes the keys it was handed.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class LdfsMountHost : IDisposable
{
    private readonly LdfsFileSystem _fs;
    private readonly IDisposable? _ownedKeys;
    private Dokan? _dokan;
    private DokanInstance? _instance;
    private string? _mountPoint;

    public LdfsMountHost(LdfsFileSystem fs, IDisposable? ownedKeys = null)
    {
        _fs = fs;
        _ownedKeys = ownedKeys;
    }

    /// <summary>The mounted root, e.g. <c>X:\</c>.</summary>
    public string MountPoint => _mountPoint ?? throw new InvalidOperationException("The drive isn’t mounted");

    /// <summary>Mounts at <paramref name="drive"/> ("X", "X:" or "X:\"), or at the first free letter when null.</summary>
    public void Mount(string? drive)
    {
        var letters = drive is null
            ? Enumerable.Range('D', 'Z' - 'D' + 1).Select(c => (char)c).Where(IsFree).ToList()
            : new List<char> { char.ToUpperInvariant(drive[0]) };
        try
        {
            _dokan ??= new Dokan(new NullLogger());
            foreach (var letter in letters)
            {
                var mountPoint = $"{letter}:\\";
                try
                {
                    _instance = new DokanInstanceBuilder(_dokan)
                        .ConfigureOptions(o =>
                        {
                            o.MountPoint = mountPoint;
                            o.Options = DokanOptions.RemovableDrive;
                        })
                        .Build(_fs);
                    _mountPoint = mountPoint;
                    return;
                }
                // A letter taken meanwhile: try the next one, unless this one was asked for.
                catch (DokanException e) when (e.ErrorStatus == DokanStatus.MountError && drive is null)
                {
                }
                catch (DokanException e) when (e.ErrorStatus == DokanStatus.DriverInstallError)
                {
                    throw VelriDorException.DokanNotInstalled();
                }
            }
            throw VelriDorException.NoFreeLetter();
        }
        catch (DllNotFoundException)
        {
            throw VelriDorException.DokanNotInstalled();
        }
    }

    private static bool IsFree(char letter) =>
        !Environment.GetLogicalDrives().Any(d => d.StartsWith(letter + ":", StringComparison.OrdinalIgnoreCase));

    public void Dispose()
    {
        if (_mountPoint is { } mp) _dokan?.RemoveMountPoint(mp);
        _instance?.Dispose();
        _instance = null;
        _mountPoint = null;
        _dokan?.Dispose();
        _dokan = null;
        _ownedKeys?.Dispose();
    }
}
