// Stands in for a Windows named mutex seen by every process of the session, which Mono keeps
// within one process: the name becomes a lock file in the temp folder, held with flock until
// disposed. The tray program aliases it as Mutex.
using System.Runtime.InteropServices;

namespace System.Threading;

internal sealed class ProcessMutex : IDisposable
{
    private const int LockExclusive = 2, LockNonBlocking = 4;
    private readonly FileStream _file;

    public ProcessMutex(bool initiallyOwned, string name, out bool createdNew)
    {
        var path = Path.Combine(Path.GetTempPath(), $"{Environment.UserName}-{name.Replace('\\', '-')}.lock");
        _file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        createdNew = flock((int)_file.SafeFileHandle.DangerousGetHandle(), LockExclusive | LockNonBlocking) == 0;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int flock(int fd, int operation);

    /// <summary>Closing the file releases the lock.</summary>
    public void Dispose() => _file.Dispose();
}
