/*
 * Keeps track of whether a newer installer exists and brings it into the user's Downloads folder.
 * CheckAsync fetches the JSON manifest, Parse checks it, and the result sets Latest and Phase.
 * DownloadAsync then streams the installer to a ".part" file, moves it into place and checks its
 * size, SHA-256 and signature. Phase, Percent and DownloadedPath are written from thread-pool
 * continuations, and every change is posted to the creating thread through Changed. An optional
 * timer repeats the check.
 */
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace VelriDor.App;

/// <summary>
/// None: nothing newer. Available: a newer release is known. Downloading: a transfer is under way.
/// Ready: a verified installer is on disk.
/// </summary>
internal enum UpdatePhase { None, Available, Downloading, Ready }

/// <summary>
/// Unverified means the manifest arrived but could not be parsed or failed its checks.
/// </summary>
internal enum UpdateCheckOutcome { UpToDate, Available, NetworkError, Unverified }

internal enum UpdateDownloadFailure { Network, Verification, Disk }

/// <summary>A release the update feed offers: its version and its installer's address, size and SHA-256.</summary>
internal sealed record UpdateRelease(Version Version, Uri Url, long Size, string Sha256);

/// <summary>
/// Checks the update feed (a JSON manifest: version, url, size, sha256), downloads a newer
/// installer to the Downloads folder and verifies it; the user runs the installer. The feed is the
/// maker's address unless <see cref="FeedVariable"/> names another.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class UpdateService : IDisposable
{
    public const string FeedVariable = "CYDENIX_UPDATE_FEED";
    private const string DefaultFeed = "https://www.vendor.example/cydenix/update.json";
    /// <summary>
    /// The gap between timer checks; the first check runs at once.
    /// </summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(12);

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly Uri _feed;
    /// <summary>
    /// Captured when the service is built, so Changed always runs on that thread's context.
    /// </summary>
    private readonly SynchronizationContext _context = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
    private System.Threading.Timer? _timer;

    public UpdateService(bool autoCheck)
    {
        var feed = Environment.GetEnvironmentVariable(FeedVariable);
        // A value that is not an absolute URI makes the constructor throw.
        _feed = new Uri(string.IsNullOrEmpty(feed) ? DefaultFeed : feed);
        SetAutoCheck(autoCheck);
    }

    /// <summary>This build's version.</summary>
    public static Version Current { get; } = typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0);

    /// <summary>Raised on the thread that created the service.</summary>
    public event Action? Changed;

    public UpdatePhase Phase { get; private set; }
    public UpdateRelease? Latest { get; private set; }
    public int Percent { get; private set; }
    public string? DownloadedPath { get; private set; }

    /// <summary>While on, checks now and then every twelve hours.</summary>
    public void SetAutoCheck(bool enabled)
    {
        _timer?.Dispose();
        // Disposing first means toggling never leaves two timers running. The callback runs on a
        // thread-pool thread and discards the task.
        _timer = enabled ? new System.Threading.Timer(_ => _ = CheckAsync(), null, TimeSpan.Zero, CheckInterval) : null;
    }

    public async Task<UpdateCheckOutcome> CheckAsync()
    {
        // A download in progress or finished is not disturbed, and the check reports Available.
        if (Phase is UpdatePhase.Downloading or UpdatePhase.Ready) return UpdateCheckOutcome.Available;
        string text;
        // ConfigureAwait(false) lets the rest run on the pool; state changes reach the UI only
        // through Raise.
        try { text = await _http.GetStringAsync(_feed).ConfigureAwait(false); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or System.Net.WebException)
        {
            return UpdateCheckOutcome.NetworkError;
        }
        if (Parse(text) is not { } release) return UpdateCheckOutcome.Unverified;
        if (release.Version <= Current)
        {
            Latest = null;
            Set(UpdatePhase.None);
            return UpdateCheckOutcome.UpToDate;
        }
        Latest = release;
        // An installer already downloaded and intact is offered as it is.
        var path = TargetPath(release);
        // The whole file is hashed, so a stale or partial file of the same name is not offered.
        if (File.Exists(path) && Matches(path, release))
        {
            DownloadedPath = path;
            Set(UpdatePhase.Ready);
        }
        else Set(UpdatePhase.Available);
        return UpdateCheckOutcome.Available;
    }

    /// <summary>Null when the installer is in the Downloads folder and verified; its file is deleted when it fails verification.</summary>
    public async Task<UpdateDownloadFailure?> DownloadAsync()
    {
        if (Phase == UpdatePhase.Ready) return null;
        // Without a known release there is nothing to fetch, and this is reported as a network
        // failure.
        if (Latest is not { } release) return UpdateDownloadFailure.Network;
        var path = TargetPath(release);
        // Bytes land in the ".part" file, so the final name appears only after a complete
        // transfer.
        var part = path + ".part";
        Percent = 0;
        Set(UpdatePhase.Downloading);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using (var response = await _http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using var target = File.Create(part);
                var buffer = new byte[81920];
                long done = 0;
                int n;
                while ((n = await source.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer, 0, n).ConfigureAwait(false);
                    done += n;
                    // Capped at 99 until verification passes. Example: Size 1,000,000 and 500,000
                    // bytes read gives 50. A body longer than Size stays at 99.
                    var percent = (int)Math.Min(99, done * 100 / Math.Max(1, release.Size));
                    // Raising only on change limits the posts to about one per percent.
                    if (percent != Percent) { Percent = percent; Raise(); }
                }
            }
            // File.Move without overwrite fails on an existing target, so an old copy is removed
            // first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(part, path);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Net.WebException)
        {
            return Fail(UpdateDownloadFailure.Network, part);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Fail(UpdateDownloadFailure.Disk, part);
        }
        // Only a Failed Authenticode result rejects the file; any other result is accepted once
        // the hash matches.
        if (!Matches(path, release) || Authenticode.CheckInstaller(path) == Authenticode.Result.Failed)
            return Fail(UpdateDownloadFailure.Verification, path);
        DownloadedPath = path;
        Percent = 100;
        Set(UpdatePhase.Ready);
        return null;
    }

    /// <summary>Drops a finished download whose file is gone, so it can be fetched again.</summary>
    public void ForgetDownload()
    {
        DownloadedPath = null;
        Set(Latest is null ? UpdatePhase.None : UpdatePhase.Available);
    }

    private UpdateDownloadFailure Fail(UpdateDownloadFailure failure, string file)
    {
        // A failed delete is ignored so the original failure is still the one returned.
        try { if (File.Exists(file)) File.Delete(file); } catch { }
        // Back to Available so the user can retry.
        Set(UpdatePhase.Available);
        return failure;
    }

    /// <summary>Null when the manifest is unreadable or lacks what the check needs.</summary>
    private UpdateRelease? Parse(string text)
    {
        try
        {
            var root = JsonDocument.Parse(text).RootElement;
            var version = Version.Parse(root.GetProperty("version").GetString()!);
            // A relative url resolves against the feed address, so "setup.exe" lands beside the
            // manifest.
            var url = new Uri(_feed, root.GetProperty("url").GetString()!);
            var size = root.GetProperty("size").GetInt64();
            var sha = root.GetProperty("sha256").GetString()!;
            // Rejects a non-positive size, a hash that is not 64 hex digits and any scheme other
            // than http or https.
            if (size <= 0 || sha.Length != 64 || !sha.All(Uri.IsHexDigit) || url.Scheme is not ("https" or "http")) return null;
            return new UpdateRelease(version, url, size, sha.ToLowerInvariant());
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or ArgumentException or FormatException or OverflowException or UriFormatException)
        {
            return null;
        }
    }

    private static string TargetPath(UpdateRelease release) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", Path.GetFileName(release.Url.LocalPath));

    private static bool Matches(string path, UpdateRelease release)
    {
        using var file = File.OpenRead(path);
        // A size mismatch rejects the file before any hashing.
        if (file.Length != release.Size) return false;
        using var sha = SHA256.Create();
        // Convert.ToHexString returns uppercase, so the comparison ignores case.
        return Convert.ToHexString(sha.ComputeHash(file)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private void Set(UpdatePhase phase)
    {
        Phase = phase;
        Raise();
    }

    /// <summary>
    /// Post queues the call without waiting, so worker threads never block on the UI.
    /// </summary>
    private void Raise() => _context.Post(_ => Changed?.Invoke(), null);

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
        _http.Dispose();
    }
}
