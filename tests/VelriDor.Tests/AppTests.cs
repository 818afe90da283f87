using System.Windows.Forms;
using VelriDor.App;
using VelriDor.App.Screens;
using VelriDor.App.Ui;
using VelriDor.Core;
using VelriDor.Fido;
using VelriDor.Ldfs.Mount;
using VelriDor.Vault;

namespace VelriDor.Tests;

/// <summary>The tray program's jobs through <see cref="AppRegistry"/>, as TrayContext drives them, on the stand-in key bus.</summary>
[Collection("key bus")]
public class AppTests : IDisposable
{
    /// <summary>
    /// A new GUID per test instance, so no two tests and no earlier run share a drives folder;
    /// Dispose deletes it.
    /// </summary>
    private readonly string _drives = Path.Combine(Path.GetTempPath(), "velridor-app-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Deleting ConfigHome here means no vaults.json or settings.json survives from an earlier
    /// test; the default-settings test depends on this to read 15 idle minutes.
    /// </summary>
    public AppTests()
    {
        KeyBus.Clear();
        if (Directory.Exists(KeyBus.ConfigHome)) Directory.Delete(KeyBus.ConfigHome, true);
        Directory.CreateDirectory(_drives);
    }

    /// <summary>
    /// ConfigHome is left in place here and removed by the next test's constructor.
    /// </summary>
    public void Dispose()
    {
        KeyBus.Clear();
        if (Directory.Exists(_drives)) Directory.Delete(_drives, true);
    }

    /// <summary>
    /// Start is called before the tests use the registry; the settings test builds one without
    /// Start, because it only saves settings.
    /// </summary>
    private static AppRegistry Started()
    {
        var registry = new AppRegistry();
        registry.Start();
        return registry;
    }

    /// <summary>
    /// The state is reached after Lock returns, so the helper polls for Locked and fails the test
    /// if it never comes.
    /// </summary>
    private static void Lock(AppRegistry registry, VaultEntry entry)
    {
        registry.Lock(entry);
        Assert.True(KeyBus.Until(() => entry.State.Kind == VaultStateKind.Locked));
    }

    /// <summary>
    /// A drive made behind the key-marker check through the test's own binding policy (the WebAuthn
    /// provider over an NFC stand-in key), found by the registry as the program finds one, and
    /// unlocked with its key.
    /// </summary>
    private async Task<(AppRegistry Registry, string[] Words)> AddedAndUnlocked()
    {
        // The key named "card" becomes the drive's only enrolled key; later tests remove it to
        // present a different key.
        KeyBus.Plug("add", "card", "nfc");
        var root = Path.Combine(_drives, AppRegistry.FixedVaultName);
        var created = await VaultService.CreateAsync(root, AppRegistry.FixedVaultName, 1024, new WebAuthnFidoProvider(),
            "First key", bindingPolicy: new VaultBinding.Policy(false, Array.Empty<byte[]>()));
        var registry = Started();
        // AddExisting returns null on success and a message otherwise, as the duplicate and folder
        // checks below show.
        Assert.Null(registry.AddExisting(root));
        var entry = registry.Vaults.Single();
        registry.Unlock(entry);
        Assert.True(KeyBus.Until(() => entry.State.Kind == VaultStateKind.Unlocked));
        return (registry, created.RecoveryWords);
    }

    [Fact]
    public async Task AddedDriveUnlocksWithItsKeyAndIsListedAgainAtTheNextStart()
    {
        var (registry, _) = await AddedAndUnlocked();
        using (registry)
        {
            var entry = registry.Vaults.Single();
            Assert.Equal(entry.Coordinator.MountPoint, entry.State.MountPoint!.Path);
            Assert.Equal("A CYDENIX Drive already exists.", registry.AddExisting(entry.Layout.Root));
            // The JSON writer escapes backslashes, so a root such as C:\v is stored as C:\\v;
            // halving them lets the plain root match.
            Assert.Contains(entry.Layout.Root, File.ReadAllText(Path.Combine(KeyBus.ConfigHome, "CYDENIX", "vaults.json")).Replace("\\\\", "\\"));
            Lock(registry, entry);
        }
        // The next start finds the drive again, locked.
        using var again = Started();
        Assert.Equal(VaultStateKind.Locked, again.Vaults.Single().State.Kind);
    }

    [Fact]
    public async Task ThePanicHotKeyLocksTheOpenDriveAndIsHeldOnce()
    {
        var (registry, _) = await AddedAndUnlocked();
        using (registry)
        using (var panic = GlobalHotKey.Panic(registry.LockAllMounted))
        {
            Assert.NotNull(panic);
            // While the first hot key is held, a second registration returns null.
            Assert.Null(GlobalHotKey.Panic(() => { }));
            // xdotool sends the key combination through the X server; Pumped lets the resulting
            // message reach the handler before each state check.
            System.Diagnostics.Process.Start("xdotool", "key ctrl+alt+shift+l")!.WaitForExit();
            Assert.True(KeyBus.Until(() => Pumped(() => registry.Vaults.Single().State.Kind == VaultStateKind.Locked)));
        }
    }

    [Fact]
    public async Task TheKeyMarkerCheckRefusesCreateAndAddAKeyAndLeavesNothing()
    {
        using (var registry = Started())
        {
            // No key is plugged yet, so creating waits and ends with a Timeout error.
            var error = await Assert.ThrowsAsync<VelriDorException>(() => registry.CreateAsync(_drives, "CYDENIX"));
            Assert.Equal(VelriDorErrorKind.Timeout, error.Kind);

            KeyBus.Plug("add", "card", "nfc");
            var touches = new List<int>();
            // touches.Add records each touch prompt; exactly one prompt, numbered 1, comes before
            // the marker check refuses the key.
            error = await Assert.ThrowsAsync<VelriDorException>(() => registry.CreateAsync(_drives, "CYDENIX", touches.Add));
            Assert.Equal(new[] { 1 }, touches);
            Assert.StartsWith("This key can’t be used with CYDENIX Drive.", UserFacing.From(error));
            // A refused create leaves the drives folder empty and registers nothing.
            Assert.Empty(Directory.EnumerateFileSystemEntries(_drives));
            Assert.Empty(registry.Vaults);
        }

        var (added, _) = await AddedAndUnlocked();
        // Add a key runs through its window, on a UI thread as in the tray program.
        var context = SynchronizationContext.Current;
        // With this context, continuations of the form's async work are posted back to this thread
        // and run only when Pumped calls Application.DoEvents.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try
        {
            using (added)
            using (var form = new AddKeyForm(added, added.Vaults.Single()))
            {
                var entry = added.Vaults.Single();
                // Read before the attempt, so the check after the refusal proves the header file
                // was not rewritten.
                var header = File.ReadAllText(entry.Layout.HeaderPath);
                form.Show();
                Button(form, "Continue")!.PerformClick();
                Assert.True(KeyBus.Until(() => Pumped(() => Button(form, "Continue") != null)));
                // After the first Continue the form waits for the new key: the enrolled card is
                // swapped for a spare that the marker check refuses.
                KeyBus.Plug("remove", "card");
                KeyBus.Plug("add", "spare", "nfc");
                Button(form, "Continue")!.PerformClick();
                Assert.True(KeyBus.Until(() => Pumped(() => Button(form, "OK") != null)));
                // The refusal stays on screen: no queued prompt replaces it.
                for (var i = 0; i < 50; i++) Pumped(() => true);
                Assert.NotNull(Button(form, "OK"));
                Assert.Equal(header, File.ReadAllText(entry.Layout.HeaderPath));
                // The refused key left the drive with its single enrolled key.
                Assert.Equal(1, entry.FidoKeyCount);
            }
        }
        finally { SynchronizationContext.SetSynchronizationContext(context); }
    }

    /// <summary>
    /// Searches the child controls depth first and returns the first FlatButton whose text matches,
    /// or null when there is none.
    /// </summary>
    private static FlatButton? Button(Control parent, string text) =>
        parent.Controls.Cast<Control>().Select(c => c is FlatButton b && b.Text == text ? b : Button(c, text)).FirstOrDefault(b => b != null);

    /// <summary>Handles the waiting window messages, then checks the condition.</summary>
    private static bool Pumped(Func<bool> condition)
    {
        // DoEvents runs the waiting messages and posted continuations; the sleep keeps successive
        // checks at least 10 ms apart.
        Application.DoEvents();
        Thread.Sleep(10);
        return condition();
    }

    /// <summary>Presses Escape in the window that <paramref name="show"/> opens; false when it stays open.</summary>
    private static bool EscapeCloses(Action show)
    {
        // ticks counts only ticks on which a window is open: Escape goes on the sixth such tick,
        // about 300 ms in at 50 ms each, and on the forty-first, about two seconds in, the window
        // is closed by force and the result is false.
        var ticks = 0;
        var stayedOpen = false;
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // The last open form is taken as the one show opened.
            if (Application.OpenForms.Cast<Form>().LastOrDefault() is not { } window) return;
            if (ticks++ == 5)
            {
                // WM_KEYDOWN, handed to the window as its message loop hands it a key press.
                var escape = Message.Create(window.Handle, 0x100, (IntPtr)Keys.Escape, IntPtr.Zero);
                // PreProcessMessage gives the form's key handling the chance to act on Escape, as
                // it would for a real key press.
                window.PreProcessMessage(ref escape);
            }
            else if (ticks > 40) { stayedOpen = true; window.Close(); }
        };
        timer.Start();
        // The window installs its own synchronization context on this thread; the test's awaits go
        // on without it.
        var context = SynchronizationContext.Current;
        try { show(); }
        finally { SynchronizationContext.SetSynchronizationContext(context); }
        // True only when the Escape press closed the window before the forced close.
        return !stayedOpen;
    }

    [Fact]
    public async Task RecoveryWordsUnlockTheDrive()
    {
        var (registry, words) = await AddedAndUnlocked();
        using (registry)
        {
            var entry = registry.Vaults.Single();
            Lock(registry, entry);
            // Swapping the first two words keeps every word valid but breaks their order, which
            // CheckRecovery must refuse.
            var wrong = (string[])words.Clone();
            (wrong[0], wrong[1]) = (wrong[1], wrong[0]);
            Assert.False(AppRegistry.CheckRecovery(entry, wrong));
            Assert.True(AppRegistry.CheckRecovery(entry, words));
            // The recovery prompt, opened with a check that tests the words against this drive,
            // closes on Escape.
            Assert.True(EscapeCloses(() => RecoveryUnlockForm.Prompt(entry.DisplayName, w => AppRegistry.CheckRecovery(entry, w))));
            registry.UnlockWithRecovery(entry, words);
            Assert.True(KeyBus.Until(() => entry.State.Kind == VaultStateKind.Unlocked));
        }
    }

    [Fact]
    public async Task AddingAKeyNeedsAnEnrolledKeyFirstAndTheLastKeyStays()
    {
        var (registry, _) = await AddedAndUnlocked();
        using (registry)
        {
            var entry = registry.Vaults.Single();
            var first = entry.Header.FidoUnlockers.Single().Id;
            // Revoking the only enrolled key throws SlotsMinimum, and the stored header still
            // lists one key unlocker.
            Assert.Equal(VelriDorErrorKind.SlotsMinimum, Assert.Throws<VelriDorException>(() => registry.RevokeKey(entry, first)).Kind);
            Assert.Equal(1, HeaderStore.Load(entry.Layout).Header.FidoUnlockers.Count());

            KeyBus.Plug("remove", "card");
            KeyBus.Plug("add", "stranger", "nfc");
            // A key that is not enrolled on the drive cannot start adding a key: the unlock step
            // fails with InvalidCredential.
            var e = await Assert.ThrowsAsync<VelriDorException>(() => registry.AddKeyUnlockAsync(entry));
            Assert.Equal(VelriDorErrorKind.InvalidCredential, e.Kind);
            // With the unlock step refused, the enroll step has nothing to use and fails with
            // UnwrapFailed.
            Assert.Equal(VelriDorErrorKind.UnwrapFailed, (await Assert.ThrowsAsync<VelriDorException>(() => registry.AddKeyEnrollAsync())).Kind);
        }
    }

    [Fact]
    public async Task DeletingKeepsOrRemovesTheFiles()
    {
        var (registry, _) = await AddedAndUnlocked();
        using (registry)
        {
            var entry = registry.Vaults.Single();
            var layout = entry.Layout;
            // The delete confirmation closes on Escape.
            Assert.True(EscapeCloses(() => ConfirmDialog.RemoveVault("Delete CYDENIX Drive")));
            // Remove only takes the drive off the list: its header file stays on disk, and a new
            // drive can be added again.
            registry.Remove(entry);
            Assert.True(File.Exists(layout.HeaderPath));
            Assert.True(registry.CanAddVault);

            // The drives folder is not a drive root, so adding it fails with a load message.
            Assert.StartsWith("Couldn’t load CYDENIX Drive", registry.AddExisting(_drives));
            Assert.Null(registry.AddExisting(layout.Root));
            entry = registry.Vaults.Single();
            registry.Unlock(entry);
            Assert.True(KeyBus.Until(() => entry.State.Kind == VaultStateKind.Unlocked));
            // DeleteVaultAsync returns null on success and removes the drive's whole folder.
            Assert.Null(await registry.DeleteVaultAsync(entry));
            Assert.False(Directory.Exists(layout.Root));
            Assert.Empty(registry.Vaults);
        }
    }

    [Fact]
    public void SettingsAreSavedAsTheyChange()
    {
        // No Start here; each setter saves at once, so the file is complete when the registry is
        // disposed.
        using (var registry = new AppRegistry())
        {
            registry.SetIdleLockMinutes(5);
            registry.SetUnlockOnInsert(false);
            registry.SetAppearance(UiAppearance.Light);
        }
        var text = File.ReadAllText(Path.Combine(KeyBus.ConfigHome, "CYDENIX", "settings.json"));
        Assert.Contains("\"IdleLockMinutes\": 5", text);
        Assert.Contains("\"UnlockOnInsert\": false", text);
        Assert.Contains("\"Appearance\": \"light\"", text);
        // SetAppearance also applies the theme, which is shared by all tests, so it is set back to
        // Dark afterwards.
        Assert.Equal(UiAppearance.Light, Theme.Appearance);
        Theme.Apply(UiAppearance.Dark, false);
    }

    [Fact]
    public async Task OnlyAUserStartedFailureReachesTheDialog()
    {
        var (registry, _) = await AddedAndUnlocked();
        using (registry)
        {
            var entry = registry.Vaults.Single();
            Lock(registry, entry);
            var dialogs = new List<VelriDorErrorKind>();
            var notices = new List<string>();
            registry.UnlockFailedDialog += (_, kind, _) => { lock (dialogs) dialogs.Add(kind); };
            registry.Notice += text => { lock (notices) notices.Add(text); };

            // A key that isn't this drive's, inserted in the background: nothing is shown.
            KeyBus.Plug("remove", "card");
            KeyBus.Plug("add", "stranger", "nfc");
            // Stands in for a key inserted in the background: the failure must produce only the
            // touch notice, not a dialog.
            entry.Coordinator.RequestUnlockOnInsert();
            Assert.True(KeyBus.Until(() => notices.Count >= 1));
            // Gives a late dialog time to arrive before checking that none did.
            Thread.Sleep(300);
            Assert.Equal(new[] { "Touch your key to unlock" }, notices);
            Assert.Empty(dialogs);

            // The same failure from the Unlock item goes to the dialog.
            registry.Unlock(entry);
            Assert.True(KeyBus.Until(() => dialogs.Count == 1));
            Assert.Equal(VelriDorErrorKind.KeyNotRegistered, dialogs.Single());
        }
    }

    [Fact]
    public void UserFacingTextFollowsTheErrorKind()
    {
        Assert.Equal(UserFacing.Error(VelriDorErrorKind.KeyNotRegistered), UserFacing.From(VelriDorException.CredentialNotOnThisKey()));
        Assert.Contains("isn’t supported", UserFacing.NotGenuineKeyMessage);
        Assert.Contains("two ways to unlock", UserFacing.From(VelriDorException.WouldLeaveTooFewUnlockers()));
        Assert.Contains("backup was used", UserFacing.From(VelriDorException.HeaderCorrupt(true)));
        Assert.Contains("and its backup are corrupt", UserFacing.From(VelriDorException.HeaderCorrupt()));
        Assert.Contains("version (7)", UserFacing.From(VelriDorException.UnsupportedVersion(7)));
        Assert.Equal("Block 3 of “a.txt” failed verification.", UserFacing.From(VelriDorException.LdfsBlockCorrupt("a.txt", 3)));
        // An IOException about an existing vault is reworded for the user, with the path moved to
        // a line of its own.
        Assert.Equal("A CYDENIX Drive already exists here:\n/x", UserFacing.From(new IOException("A vault already exists here: /x")));
        // Anything else shows one safe line, never its detail.
        Assert.Equal("Something went wrong. Please try again.", UserFacing.From(new InvalidOperationException("/secret/path")));
        // Error kinds without their own text, DokanMountFailed here, also get the generic line.
        Assert.Equal("Something went wrong. Please try again.", UserFacing.Error(VelriDorErrorKind.DokanMountFailed));
    }

    [Fact]
    public void AppearanceTextRoundTrips()
    {
        foreach (var appearance in new[] { UiAppearance.Dark, UiAppearance.Light, UiAppearance.System })
            Assert.Equal(appearance, Theme.Parse(Theme.Persist(appearance)));
        // Unknown text and null both fall back to Dark.
        Assert.Equal(UiAppearance.Dark, Theme.Parse("purple"));
        Assert.Equal(UiAppearance.Dark, Theme.Parse(null));
    }

    [Fact]
    public void SettingsLoadDefaultsForWhatIsMissingOrUnreadable()
    {
        var path = Path.Combine(KeyBus.ConfigHome, "CYDENIX", "settings.json");
        // With no file, every setting takes its default, 15 idle minutes among them.
        Assert.Equal(15, AppSettings.Load().IdleLockMinutes);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Unreadable JSON gives all defaults, the dark appearance among them, rather than an
        // error.
        File.WriteAllText(path, "{ not json");
        Assert.Equal("dark", AppSettings.Load().Appearance);
        // A file with only some keys keeps those values and fills in the rest: UnlockOnInsert
        // true, WelcomeShown false.
        File.WriteAllText(path, "{ \"IdleLockMinutes\": 30 }");
        var partial = AppSettings.Load();
        Assert.Equal(30, partial.IdleLockMinutes);
        Assert.True(partial.UnlockOnInsert);
        Assert.False(partial.WelcomeShown);
    }
}
