/*
 * Tests UpdateService against a local feed server. Service() starts a Python script that serves
 * files from a temporary folder, and the feed URL reaches the service through the environment
 * variable named by FeedVariable. Tests write installer files into that folder, then check for
 * updates, download into the user's Downloads folder, and detect a file that does not match the
 * manifest. Dispose clears the variable, kills the server if it is still running, and deletes the
 * folder and the downloaded 99.1.0 installer.
 */
using System.Diagnostics;
using VelriDor.App;

namespace VelriDor.Tests;

/// <summary>UpdateService against the stand-in update feed (stubs/update-feed), started here.</summary>
[Collection("key bus")]
public class UpdateTests : IDisposable
{
    /// <summary>
    /// The path climbs five directory levels from the test output folder to the repository's stubs
    /// directory, so it relies on that output depth.
    /// </summary>
    private static readonly string Feed = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/update-feed/feed.py"));
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "velridor-feed-" + Guid.NewGuid().ToString("N"));
    private static readonly string Downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    private Process? _server;

    public UpdateTests()
    {
        Directory.CreateDirectory(_folder);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(UpdateService.FeedVariable, null);
        if (_server is { HasExited: false }) _server.Kill();
        Directory.Delete(_folder, true);
        File.Delete(Path.Combine(Downloads, "CYDENIX-99.1.0.exe"));
    }

    /// <summary>
    /// When no feed is given, this starts python3 with the script and folder and reads the first
    /// line the server prints as the feed URL. ReadLine blocks until that line arrives. Because
    /// autoCheck is false, checks happen only when a test calls CheckAsync.
    /// </summary>
    private UpdateService Service(string? feed = null)
    {
        if (feed is null)
        {
            _server = Process.Start(new ProcessStartInfo("python3", $"\"{Feed}\" \"{_folder}\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
            feed = _server.StandardOutput.ReadLine();
        }
        Environment.SetEnvironmentVariable(UpdateService.FeedVariable, feed);
        return new UpdateService(autoCheck: false);
    }

    private string Installer(string version, string text = "installer")
    {
        var path = Path.Combine(_folder, $"CYDENIX-{version}.exe");
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task ANewerInstallerIsDownloadedVerifiedAndKept()
    {
        // Of the two installers the newer one, 99.1.0, is expected. Its 200,000 bytes are checked
        // again after download.
        Installer("0.9.0");
        Installer("99.1.0", new string('x', 200_000));
        using var updates = Service();
        Assert.Equal(UpdateCheckOutcome.Available, await updates.CheckAsync());
        Assert.Equal(new Version(99, 1, 0), updates.Latest!.Version);
        Assert.Equal(UpdatePhase.Available, updates.Phase);

        Assert.Null(await updates.DownloadAsync());
        Assert.Equal(UpdatePhase.Ready, updates.Phase);
        Assert.Equal(Path.Combine(Downloads, "CYDENIX-99.1.0.exe"), updates.DownloadedPath);
        Assert.Equal(200_000, new FileInfo(updates.DownloadedPath!).Length);

        // A file that has gone is forgotten and can be fetched again.
        File.Delete(updates.DownloadedPath!);
        // ForgetDownload takes the phase from Ready back to Available once the file is gone.
        updates.ForgetDownload();
        Assert.Equal(UpdatePhase.Available, updates.Phase);
    }

    [Fact]
    public async Task AnInstallerThatDoesNotMatchTheManifestIsDeleted()
    {
        var path = Installer("99.1.0");
        using var updates = Service();
        Assert.Equal(UpdateCheckOutcome.Available, await updates.CheckAsync());
        // The installer is changed after CheckAsync has read the feed, so the downloaded bytes
        // fail verification. The file is removed and the phase stays Available.
        File.WriteAllText(path, "tampered!");
        Assert.Equal(UpdateDownloadFailure.Verification, await updates.DownloadAsync());
        Assert.False(File.Exists(Path.Combine(Downloads, "CYDENIX-99.1.0.exe")));
        Assert.Equal(UpdatePhase.Available, updates.Phase);
    }

    [Fact]
    public async Task CheckTellsUpToDateUnreachableAndUnreadable()
    {
        // An installer whose three-part version equals Current gives UpToDate and phase None. A
        // manifest holding only a version gives Unverified, and loopback port 1 gives
        // NetworkError.
        Installer(UpdateService.Current.ToString(3));
        using (var updates = Service())
        {
            Assert.Equal(UpdateCheckOutcome.UpToDate, await updates.CheckAsync());
            Assert.Equal(UpdatePhase.None, updates.Phase);
            File.WriteAllText(Path.Combine(_folder, "manifest.json"), "{ \"version\": \"99.0.0\" }");
            Assert.Equal(UpdateCheckOutcome.Unverified, await updates.CheckAsync());
        }
        using var offline = Service("http://127.0.0.1:1/update.json");
        Assert.Equal(UpdateCheckOutcome.NetworkError, await offline.CheckAsync());
    }
}
