/*
 * Keeps the app's notification-area icon and its context menu in step with the vault registry, and
 * turns menu clicks into registry calls, dialogs and update actions. Registry, notice,
 * unlock-failure and theme events are posted back through a captured synchronization context
 * before they touch the icon or menu. The menu is cleared and rebuilt each time it opens. A
 * snapshot of each vault's state taken at that moment lets a later registry change close a menu
 * that has gone stale. The icon is one of four images, chosen by whether any vault is open and
 * whether an update is pending.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Windows.Forms;
using VelriDor.App.Screens;
using VelriDor.App.Ui;
using VelriDor.Core;
using VelriDor.Vault;

namespace VelriDor.App;

/// <summary>
/// Windows-only because it relies on WinForms tray, menu and icon types.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class TrayContext : ApplicationContext
{
    private readonly NotifyIcon _tray;
    private readonly AppRegistry _registry = new();
    /// <summary>
    /// Handlers for registry and theme events post through this context, so their work runs on the
    /// thread whose message loop owns the tray and menu.
    /// </summary>
    private readonly System.Threading.SynchronizationContext _ui;
    /// <summary>
    /// UpdateTray picks among these four images: the plain pair when no update phase is active, and
    /// the badge pair otherwise.
    /// </summary>
    private readonly Icon _iconLocked, _iconUnlocked;
    private readonly Icon _iconLockedBadge, _iconUnlockedBadge;
    /// <summary>32×32 icon sample for balloon tips and dialogs — avoids Windows shrinking a 16×16 <see cref="Icon"/>.</summary>
    private readonly Icon _notificationIcon;
    private readonly UpdateService _updates;

    /// <summary>
    /// Each field holds the currently open instance of that form, or null. Opening one closes any
    /// earlier instance first, and the FormClosed handler clears the field again.
    /// </summary>
    private Screens.WelcomeForm? _welcome;
    private Screens.CreateVaultForm? _create;
    private Screens.AddKeyForm? _addKey;
    private Screens.RemoveKeyForm? _removeKey;
    private Screens.SetDecoyPasswordForm? _decoy;
    private Screens.AboutForm? _about;
    /// <summary>
    /// Null when the global lock shortcut could not be registered; Lock menu items then omit the
    /// shortcut hint.
    /// </summary>
    private GlobalHotKey? _panicHotKey;
    /// <summary>
    /// Minimum menu width in pixels, applied at creation and on every rebuild, and passed to
    /// FitWidth.
    /// </summary>
    private const int MenuMinWidth = 220;
    private const string PanicShortcut = GlobalHotKey.PanicDisplay;

    public TrayContext()
    {
        // When no WinForms context is installed yet, Current is null and a new
        // WindowsFormsSynchronizationContext is created, so posted work still runs on this
        // thread's message loop.
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        _iconLocked = TrayGlyph.Create(false);
        _iconUnlocked = TrayGlyph.Create(true);
        _iconLockedBadge = BrandIcons.CreateTrayIcon(false, update: true);
        _iconUnlockedBadge = BrandIcons.CreateTrayIcon(true, update: true);
        _notificationIcon = BrandIcons.CreateMainIcon();
        // The auto-check setting is read once here; later toggles reach the service through
        // SetAutoCheck.
        _updates = new UpdateService(_registry.Settings.AutoCheckUpdates);
        _updates.Changed += UpdateTray;

        var menu = new ContextMenuStrip { ShowImageMargin = false, Font = Theme.Menu, MinimumSize = new System.Drawing.Size(MenuMinWidth, 0) };
        TrayMenuChrome.Apply(menu);
        // Rebuilding on every Opening means the items always reflect vault and update state at the
        // moment the menu appears.
        menu.Opening += (_, _) => RebuildMenu();
        _tray = new NotifyIcon { Icon = _notificationIcon, Text = Loc.BrandName, Visible = true, ContextMenuStrip = menu };
        // Starts with the locked look; the UpdateTray call at the end of the constructor sets the
        // real state.
        _tray.Icon = _iconLocked;
        // Only the right button opens the menu here; other buttons are ignored.
        _tray.MouseUp += (_, e) =>
        {
            if (e.Button == MouseButtons.Right)
                ShowTrayMenu();
        };

        // On any registry change the icon is refreshed. If the menu is showing and the (vault,
        // state) pairs no longer match the snapshot from its last rebuild, it is closed so that
        // the next opening rebuilds it. SequenceEqual compares pair by pair in order, so an added,
        // removed or reordered vault, or any state change, counts as a difference.
        _registry.Changed += () => _ui.Post(_ =>
        {
            UpdateTray();
            var current = _registry.Vaults.Select(v => (v, v.State.Kind)).ToArray();
            if (_tray.ContextMenuStrip is { Visible: true } menu && !current.SequenceEqual(_menuStates))
                menu.Close();
        }, null);
        // Registry notices appear as a three-second balloon with the larger notification icon.
        _registry.Notice += text => _ui.Post(_ => BrandNotifications.Show(_tray, _notificationIcon, 3000, Loc.BrandName, text), null);
        _registry.UnlockFailedDialog += (entry, kind, message) =>
            _ui.Post(_ => ShowUnlockFailed(entry, kind, message), null);
        // Recolours the existing menu in place when the theme changes, without rebuilding its
        // items.
        Theme.Changed += () => _ui.Post(_ =>
        {
            if (_tray.ContextMenuStrip is { } menu)
            {
                menu.ForeColor = Theme.Text;
                menu.BackColor = Theme.MenuBg;
            }
        }, null);
        // The registry is started only after every handler above is attached, so any events it
        // raises while starting reach them.
        _registry.Start();

        // The callback locks every mounted vault. Panic returns null when the shortcut is taken,
        // which leads to a five-second warning balloon.
        _panicHotKey = GlobalHotKey.Panic(_registry.LockAllMounted);
        if (_panicHotKey is null)
            BrandNotifications.Show(_tray, _notificationIcon, 5000, Loc.BrandName,
                Loc.F("The lock shortcut {0} is already used by another app.", PanicShortcut));

        RebuildMenu();
        UpdateTray();

        // The flag is saved before the form is shown, so the welcome appears only once, even if
        // the app ends while it is open.
        if (!_registry.Settings.WelcomeShown)
        {
            _registry.Settings.WelcomeShown = true;
            _registry.Settings.Save();
            ShowWelcome();
        }
    }

    /// <summary>
    /// Releases the hotkey, update service, tray icon, registry and all five icons when disposing
    /// is true.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _panicHotKey?.Dispose();
            _updates.Dispose();
            _tray.Dispose();
            _registry.Dispose();
            _iconLocked.Dispose();
            _iconUnlocked.Dispose();
            _iconLockedBadge.Dispose();
            _iconUnlockedBadge.Dispose();
            _notificationIcon.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Example: one vault Unlocked with an update Available gives the unlocked badge icon and the
    /// "Unlocked" tooltip. All vaults Locked with phase None gives the plain locked icon and the
    /// "Locked" tooltip.
    /// </summary>
    private void UpdateTray()
    {
        // GracePeriod counts as open because the key was removed but the drive has not yet locked.
        var mounted = _registry.Vaults.Count(v => v.State.Kind is VaultStateKind.Unlocked or VaultStateKind.GracePeriod);
        // A vault in ForceDetaching still counts as open for the icon, and it switches the tooltip
        // to "Locking…" ahead of the open count.
        var locking = _registry.Vaults.Any(v => v.State.Kind == VaultStateKind.ForceDetaching);
        var anyMounted = mounted > 0 || locking;
        // Any phase other than None (available, downloading or ready) shows the badge.
        var update = _updates.Phase != UpdatePhase.None;
        _tray.Icon = anyMounted && update ? _iconUnlockedBadge
                   : anyMounted ? _iconUnlocked
                   : update ? _iconLockedBadge
                   : _iconLocked;
        _tray.Text = locking ? Loc.F("{0} — {1}", Loc.BrandName, Loc.T("Locking…"))
                           : mounted > 0 ? Loc.F("{0} — Unlocked", Loc.BrandName) : Loc.F("{0} — Locked", Loc.BrandName);
    }

    /// <summary>
    /// Calls NotifyIcon's non-public ShowContextMenu through reflection. If that method is not
    /// found, the null-conditional makes this a no-op.
    /// </summary>
    private void ShowTrayMenu()
    {
        typeof(NotifyIcon).GetMethod("ShowContextMenu",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.Invoke(_tray, null);
    }

    /// <summary>
    /// Vault and state pairs recorded at the last rebuild, compared by the registry Changed handler
    /// to decide whether an open menu is out of date.
    /// </summary>
    private (VaultEntry, VaultStateKind)[] _menuStates = Array.Empty<(VaultEntry, VaultStateKind)>();

    private void RebuildMenu()
    {
        var menu = _tray.ContextMenuStrip!;
        // The snapshot is taken from the same registry read that the rebuild uses, so it matches
        // what the menu shows.
        _menuStates = _registry.Vaults.Select(v => (v, v.State.Kind)).ToArray();
        menu.SuspendLayout();
        try
        {
            menu.MinimumSize = new System.Drawing.Size(MenuMinWidth, 0);
            // The items are copied before Clear so that each detached item can then be disposed
            // explicitly.
            var oldItems = menu.Items.Cast<ToolStripItem>().ToArray();
            menu.Items.Clear();
            foreach (ToolStripItem item in oldItems)
                item.Dispose();
            var vaults = _registry.Vaults;
            // Zero vaults give a single status line. One vault is laid out flat with a header. Two
            // or more each get their own submenu.
            switch (vaults.Count)
            {
                case 0:
                    menu.Items.Add(new MenuStatusItem(Loc.T("No CYDENIX Drive")));
                    break;
                case 1:
                    BuildFlatVault(menu, vaults[0]);
                    break;
                default:
                    foreach (var v in vaults)
                        menu.Items.Add(MakeVaultItem(v));
                    break;
            }

            // With several vaults the update item goes to the top, followed by a separator.
            // Otherwise index 1 places it right after the status line or vault header, and ahead
            // of the separator that BuildFlatVault adds after the header.
            var updateItem = UpdateMenuItem();
            if (updateItem is not null)
            {
                if (vaults.Count > 1)
                {
                    menu.Items.Insert(0, updateItem);
                    menu.Items.Insert(1, Sep());
                }
                else
                {
                    menu.Items.Insert(1, updateItem);
                }
            }

            // The create and add entries appear only while the registry reports that another vault
            // can be added.
            if (_registry.CanAddVault)
            {
                menu.Items.Add(Sep());
                menu.Items.Add(Item(Loc.T("Create new CYDENIX Drive"), OpenCreate, MenuActionGlyph.NewDrive));
                menu.Items.Add(Item(Loc.T("Add existing CYDENIX Drive"), AddExisting, MenuActionGlyph.Import));
            }

            // The registry's last error message is shown as a disabled, non-clickable line.
            if (!string.IsNullOrEmpty(_registry.LastError))
            {
                menu.Items.Add(Sep());
                menu.Items.Add(Disabled(_registry.LastError!));
            }

            menu.Items.Add(Sep());
            menu.Items.Add(SettingsItem());
            menu.Items.Add(Item(Loc.F("Quit {0}", Loc.BrandName), ExitApp, MenuActionGlyph.Quit));
        }
        finally
        {
            menu.ResumeLayout(performLayout: true);
        }
        // Width fitting runs after layout resumes, with the final item set in place.
        TrayMenuChrome.FitWidth(menu, MenuMinWidth);
    }

    /// <summary>
    /// While a vault is touching, mounting or force-detaching, only its header is shown, with no
    /// actions, separator or Manage submenu.
    /// </summary>
    private void BuildFlatVault(ContextMenuStrip menu, VaultEntry v)
    {
        menu.Items.Add(Header(v));
        if (IsWorking(v.State.Kind))
            return;

        menu.Items.Add(Sep());
        foreach (var item in PrimaryActions(v))
            menu.Items.Add(item);
        menu.Items.Add(ManageItem(v));
    }

    private ToolStripMenuItem MakeVaultItem(VaultEntry v)
    {
        // The label pairs the display name with the localized state text, for example "Work  —
        // Unlocked".
        var parent = new MenuActionItem($"{v.DisplayName}  —  {StateText(v.State)}", MenuActionGlyph.Drive);
        ApplyNested(parent);

        foreach (var item in PrimaryActions(v))
            parent.DropDownItems.Add(item);
        parent.DropDownItems.Add(Sep());
        parent.DropDownItems.Add(ManageItem(v));

        return parent;
    }

    /// <summary>
    /// Locked vaults offer Unlock. Unlocked and GracePeriod vaults offer Open and Lock. Every other
    /// state yields no primary actions.
    /// </summary>
    private ToolStripItem[] PrimaryActions(VaultEntry v) => v.State.Kind switch
    {
        VaultStateKind.Locked => new[] { Item(Loc.T("Unlock CYDENIX Drive"), () => _registry.Unlock(v), MenuActionGlyph.Unlock) },
        VaultStateKind.Unlocked or VaultStateKind.GracePeriod => new[]
        {
            Item(Loc.T("Open CYDENIX Drive"), () => OpenDrive(v), MenuActionGlyph.Open),
            LockNowItem(v),
        },
        _ => Array.Empty<ToolStripItem>(),
    };

    private ToolStripMenuItem LockNowItem(VaultEntry v)
    {
        var item = Item(Loc.T("Lock CYDENIX Drive"), () => _registry.Lock(v), MenuActionGlyph.Lock);
        // The shortcut string is only a hint; the hotkey itself locks all mounted vaults, not just
        // this one.
        if (_panicHotKey is not null)
            item.ShortcutKeyDisplayString = PanicShortcut;
        return item;
    }

    private ToolStripMenuItem ManageItem(VaultEntry v)
    {
        var parent = new MenuActionItem(Loc.T("Manage"), MenuActionGlyph.Manage);
        ApplyNested(parent);
        // Removing a key is offered only while the vault is open. The recovery-phrase unlock is
        // offered only while it is Locked. The other entries are always present.
        var canRemove = v.State.Kind is VaultStateKind.Unlocked or VaultStateKind.GracePeriod;

        parent.DropDownItems.Add(Item(Loc.T("Add a key"), () => OpenAddKey(v), MenuActionGlyph.AddKey));
        if (canRemove)
            parent.DropDownItems.Add(Item(Loc.T("Remove a key"), () => OpenRemoveKey(v), MenuActionGlyph.RemoveKey));
        if (v.State.Kind == VaultStateKind.Locked)
            parent.DropDownItems.Add(Item(Loc.T("Unlock with recovery phrase"), () => UnlockWithRecovery(v), MenuActionGlyph.Key));

        parent.DropDownItems.Add(Item(Loc.T("CYDENIX Key Support"), ShowKeySupport, MenuActionGlyph.Info));
        parent.DropDownItems.Add(Sep());
        parent.DropDownItems.Add(Item(Loc.T("Delete CYDENIX Drive"), () => ConfirmRemove(v), MenuActionGlyph.Trash));
        return parent;
    }

    /// <summary>
    /// Check marks are read from current settings and autostart state each time the menu is
    /// rebuilt.
    /// </summary>
    private ToolStripMenuItem SettingsItem()
    {
        var parent = new MenuActionItem(Loc.T("Settings"), MenuActionGlyph.Settings);
        ApplyNested(parent);

        parent.DropDownItems.Add(AppearanceItem());
        parent.DropDownItems.Add(AutoLockItem());
        parent.DropDownItems.Add(Sep());

        var startup = Item(Loc.T("Open at login"), ToggleAutoStart, MenuActionGlyph.Startup);
        startup.Checked = AutoStart.IsEnabled();
        parent.DropDownItems.Add(startup);

        var usb = Item(Loc.T("Unlock when a key is inserted"), ToggleUnlockOnInsert, MenuActionGlyph.Usb);
        usb.Checked = _registry.Settings.UnlockOnInsert;
        parent.DropDownItems.Add(usb);

        parent.DropDownItems.Add(Sep());

        var autoUpdate = Item(Loc.T("Automatically check for updates"), ToggleAutoCheckUpdates, MenuActionGlyph.AutoUpdate);
        autoUpdate.Checked = _registry.Settings.AutoCheckUpdates;
        parent.DropDownItems.Add(autoUpdate);
        parent.DropDownItems.Add(Item(Loc.T("Check for updates…"), CheckForUpdatesNow, MenuActionGlyph.Download));

        parent.DropDownItems.Add(Sep());
        parent.DropDownItems.Add(Item(Loc.F("About {0}", Loc.BrandName), ShowAbout, MenuActionGlyph.Info));
        return parent;
    }

    private ToolStripMenuItem AppearanceItem()
    {
        var parent = new MenuActionItem(Loc.T("Appearance"), MenuActionGlyph.Appearance);
        ApplyNested(parent);
        var current = Theme.Appearance;
        foreach (var (text, kind) in new[] { (Loc.T("Dark"), UiAppearance.Dark), (Loc.T("Light"), UiAppearance.Light), (Loc.T("System"), UiAppearance.System) })
        {
            var glyph = kind switch
            {
                UiAppearance.Dark => MenuActionGlyph.Dark,
                UiAppearance.Light => MenuActionGlyph.Light,
                _ => MenuActionGlyph.System,
            };
            var item = Item(text, () =>
            {
                // Close the open menu first so the theme change rebuilds it cleanly.
                _tray.ContextMenuStrip?.Close(ToolStripDropDownCloseReason.ItemClicked);
                // Posting defers SetAppearance until the click handler and menu close have
                // finished running.
                _ui.Post(_ => _registry.SetAppearance(kind), null);
            }, glyph);
            item.Checked = current == kind;
            parent.DropDownItems.Add(item);
        }
        return parent;
    }

    private ToolStripMenuItem AutoLockItem()
    {
        var parent = new MenuActionItem(Loc.T("Auto-lock"), MenuActionGlyph.Clock);
        ApplyNested(parent);
        // Zero means auto-lock is off. A stored value that is not 0, 5, 15 or 30 leaves no item
        // checked.
        var current = _registry.Settings.IdleLockMinutes;
        foreach (var (text, mins) in new[]
                 {
                     (Loc.T("Off"), 0),
                     (Loc.F("{0} min", 5), 5),
                     (Loc.F("{0} min", 15), 15),
                     (Loc.F("{0} min", 30), 30),
                 })
        {
            var item = Item(text, () => _registry.SetIdleLockMinutes(mins), MenuActionGlyph.Clock);
            item.Checked = current == mins;
            parent.DropDownItems.Add(item);
        }
        return parent;
    }

    private void UnlockWithRecovery(VaultEntry v)
    {
        // The prompt validates words through CheckRecovery before it returns them; null means the
        // user cancelled.
        var words = RecoveryUnlockForm.Prompt(v.DisplayName, w => AppRegistry.CheckRecovery(v, w));
        if (words == null) return;
        _registry.UnlockWithRecovery(v, words);
    }

    private void OnDecoyClosed(object? s, FormClosedEventArgs e) => _decoy = null;

    private void OpenDecoy(VaultEntry v)
    {
    }

    private void OpenAddKey(VaultEntry v)
    {
        _addKey?.Close();
        _addKey = new AddKeyForm(_registry, v);
        _addKey.FormClosed += (_, _) => _addKey = null;
        _addKey.ShowCentered();
    }

    private void OpenRemoveKey(VaultEntry v)
    {
        _removeKey?.Close();
        _removeKey = new RemoveKeyForm(_registry, v);
        _removeKey.FormClosed += (_, _) => _removeKey = null;
        _removeKey.ShowCentered();
    }

    private static void OpenDrive(VaultEntry v)
    {
        // A null mount point does nothing. Otherwise the trailing backslash makes the shell open
        // the drive root, for example "E:" becomes "E:\".
        var path = v.State.MountPoint?.Path;
        try
        {
            if (path != null)
                System.Diagnostics.Process.Start(new ProcessStartInfo(path + "\\") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ConfirmDialog.Info(Loc.BrandName, UserFacing.GenericFailure(ex));
        }
    }

    /// <summary>
    /// Checks CanAddVault again because the welcome form can call this directly, not only the menu.
    /// A null folder means the picker was cancelled; a non-null result from AddExisting is an error
    /// message to show.
    /// </summary>
    private void AddExisting()
    {
        if (!_registry.CanAddVault) return;
        var folder = AddExistingForm.PickFolder();
        if (folder is null) return;
        var err = _registry.AddExisting(folder);
        if (err is not null) ConfirmDialog.Info(Loc.BrandName, err);
    }

    private void OpenCreate()
    {
        // Same capacity check as AddExisting, since the welcome form can also call this.
        if (!_registry.CanAddVault) return;
        _create?.Close();
        _create = new CreateVaultForm(_registry);
        _create.FormClosed += (_, _) => _create = null;
        _create.ShowCentered();
    }

    private void ShowWelcome()
    {
        _welcome?.Close();
        // The welcome form receives the create and add-existing actions so its buttons follow the
        // same paths as the menu.
        _welcome = new WelcomeForm(OpenCreate, AddExisting);
        _welcome.FormClosed += (_, _) => _welcome = null;
        _welcome.ShowCentered();
    }

    private void ShowAbout()
    {
        _about?.Close();
        _about = new AboutForm();
        _about.FormClosed += (_, _) => _about = null;
        _about.ShowCentered();
    }

    /// <summary>
    /// Opened from both the key-support dialog and the PIN-blocked dialog.
    /// </summary>
    private const string KeySupportUrl = "https://www.vendor.example/pages/key-manager";

    /// <summary>
    /// Any failure to launch the browser is swallowed.
    /// </summary>
    private static void OpenKeySupportPage()
    {
        try
        {
            Process.Start(new ProcessStartInfo(KeySupportUrl) { UseShellExecute = true });
        }
        catch
        {
            // Browser unavailable; stay silent.
        }
    }

    /// <summary>
    /// Only PinBlocked gets the rich dialog; every other kind shows a plain message. Rich returns
    /// the index of the chosen button in the order given: 0 is the recovery phrase, 1 is "Not now"
    /// (no action), and 2 is reset, which opens the support page.
    /// </summary>
    private void ShowUnlockFailed(VaultEntry? entry, VelriDor.Core.VelriDorErrorKind kind, string message)
    {
        if (kind != VelriDor.Core.VelriDorErrorKind.PinBlocked)
        {
            ConfirmDialog.Info(Loc.T("Unlock failed"), message);
            return;
        }

        switch (ConfirmDialog.Rich(
                   Loc.T("Unlock failed"),
                   IconKind.Warn,
                   new (ConfirmDialog.Style S, string T)[]
                   {
                       (ConfirmDialog.Style.Bold, Loc.T("The PIN on this CYDENIX Key is locked.")),
                       (ConfirmDialog.Style.Body,
                        Loc.T("To access this CYDENIX Drive, use your backup key or recovery phrase. You can also reset this CYDENIX Key and register it again later.")),
                   },
                   (Loc.T("Unlock with recovery phrase"), ButtonKind.Primary),
                   (Loc.T("Not now"), ButtonKind.Secondary),
                   (Loc.T("Reset this key"), ButtonKind.Ghost)))
        {
            case 0:
                // The entry may be null, or removed from the registry while the dialog was open,
                // so recovery is attempted only for a vault that is still listed.
                if (entry is { } e && _registry.Vaults.Contains(e))
                    UnlockWithRecovery(e);
                break;
            case 2:
                OpenKeySupportPage();
                break;
        }
    }

    private static void ShowKeySupport()
    {
        var choice = ConfirmDialog.Rich(
            Loc.T("Manage your CYDENIX Key"),
            IconKind.Key,
            new (ConfirmDialog.Style S, string T)[]
            {
                (ConfirmDialog.Style.Heading, Loc.T("1. Unlock a locked CYDENIX Key")),
                (ConfirmDialog.Style.Body, Loc.T("If your CYDENIX Key is locked, you can restore access by performing a factory reset using CYDENIX Key Manager.")),
                (ConfirmDialog.Style.Note, Loc.T("Please note: A factory reset will erase all registrations stored on your CYDENIX Key.")),
                (ConfirmDialog.Style.Heading, Loc.T("2. Add or change your PIN")),
                (ConfirmDialog.Style.Body, Loc.T("To set a new PIN or change your existing PIN, use CYDENIX Key Manager.")),
                (ConfirmDialog.Style.Heading, Loc.T("3. CYDENIX Key not recognized")),
                (ConfirmDialog.Style.Body, Loc.T("If your CYDENIX Key is not recognized by CYDENIX, please visit our website for troubleshooting steps.")),
            },
            (Loc.T("CYDENIX Key Support"), ButtonKind.Primary),
            (Loc.T("Close"), ButtonKind.Secondary));

        // Button 0 is the support button; Close or dismissal does nothing.
        if (choice == 0)
            OpenKeySupportPage();
    }

    private void ConfirmRemove(VaultEntry v)
    {
        // KeepFiles only drops the vault from the registry. DeleteFiles needs a second destructive
        // confirmation before the folder is deleted. Any other choice does nothing.
        switch (ConfirmDialog.RemoveVault(Loc.T("Delete CYDENIX Drive")))
        {
            case VelriDor.App.Screens.ConfirmDialog.RemoveChoice.KeepFiles:
                _registry.Remove(v);
                break;
            case VelriDor.App.Screens.ConfirmDialog.RemoveChoice.DeleteFiles:
                if (ConfirmDialog.Destructive(
                        Loc.T("Permanently delete CYDENIX Drive?"),
                        Loc.T("This deletes the entire encrypted folder. The data inside cannot be recovered. If it’s currently mounted, it will be unmounted first."),
                        Loc.T("Delete Permanently")))
                    DeleteVaultAsync(v);
                break;
        }
    }

    private async Task DeleteVaultAsync(VaultEntry v)
    {
        // A non-null result is an error message shown to the user.
        var err = await _registry.DeleteVaultAsync(v);
        if (err is not null) ConfirmDialog.Info(Loc.BrandName, err);
    }

    private void ToggleAutoStart()
    {
        // The current state is read fresh from AutoStart rather than from the menu check mark, so
        // the toggle inverts whatever is actually set.
        try { AutoStart.Set(!AutoStart.IsEnabled()); }
        catch (Exception ex) { ConfirmDialog.Info(Loc.T("Open at login"), UserFacing.GenericFailure(ex)); }
    }

    private void ToggleUnlockOnInsert() => _registry.SetUnlockOnInsert(!_registry.Settings.UnlockOnInsert);

    private ToolStripItem? UpdateMenuItem()
    {
        // ToString(3) gives major.minor.build, for example 2.1.0; it is null when no latest
        // release is known.
        var version = _updates.Latest?.Version.ToString(3);
        // Available offers a download, Downloading shows a disabled progress line, Ready reveals
        // the file, and None gives null, so no item is added.
        return _updates.Phase switch
        {
            UpdatePhase.Available => Item(
                Loc.F("Download update {0}", version),
                StartUpdateDownload,
                MenuActionGlyph.Download),
            UpdatePhase.Downloading => new MenuActionItem(Loc.F("Downloading update… {0}%", _updates.Percent), MenuActionGlyph.Download)
            {
                Enabled = false,
            },
            UpdatePhase.Ready => Item(
                Loc.F("Show downloaded update {0}", version),
                ShowDownloadedUpdate,
                MenuActionGlyph.Download),
            _ => null,
        };
    }

    private void ToggleAutoCheckUpdates()
    {
        // The setting is saved before the service is told, so the persisted and running values
        // agree.
        var enabled = !_registry.Settings.AutoCheckUpdates;
        _registry.Settings.AutoCheckUpdates = enabled;
        _registry.Settings.Save();
        _updates.SetAutoCheck(enabled);
    }

    private async void CheckForUpdatesNow()
    {
        // While downloading, or once a file is ready, no network check is made.
        switch (_updates.Phase)
        {
            case UpdatePhase.Downloading:
                ConfirmDialog.Info(Loc.T("Downloading update"), Loc.T("The update is already downloading. You can follow its progress in the CYDENIX menu."));
                return;
            case UpdatePhase.Ready:
                ShowDownloadedUpdate();
                return;
        }

        var current = UpdateService.Current.ToString(3);
        switch (await _updates.CheckAsync())
        {
            case UpdateCheckOutcome.UpToDate:
                ConfirmDialog.Info(Loc.T("CYDENIX is up to date"), Loc.F("You’re using the latest version ({0}).", current));
                break;
            case UpdateCheckOutcome.Available:
                // After a check reports Available, the phase may already be Ready because the file
                // was downloaded before; in that case the file is revealed instead of asking to
                // download.
                if (_updates.Phase == UpdatePhase.Ready)
                    ShowDownloadedUpdate();
                else if (_updates.Phase == UpdatePhase.Available && _updates.Latest is { } latest)
                    if (ConfirmDialog.Confirm(
                            Loc.F("CYDENIX {0} is available", latest.Version.ToString(3)),
                            Loc.F("You’re using version {0}. Download the installer now? You’ll run it yourself after it downloads.", current),
                            Loc.T("Download"),
                            Loc.T("Not Now")))
                        StartUpdateDownload();
                break;
            case UpdateCheckOutcome.NetworkError:
                ConfirmDialog.Info(Loc.T("Couldn’t check for updates"), Loc.T("Check your internet connection and try again."));
                break;
            case UpdateCheckOutcome.Unverified:
                ConfirmDialog.Info(Loc.T("Couldn’t check for updates"), Loc.T("CYDENIX couldn’t verify the update information. Try again later."));
                break;
        }
    }

    private async void StartUpdateDownload()
    {
        // The version is captured before downloading for use in the success message.
        var version = _updates.Latest?.Version.ToString(3);
        var failure = await _updates.DownloadAsync();
        // A null failure means success. The dialog and Explorer reveal happen only if the service
        // reports Ready with a path.
        if (failure is null)
        {
            // Reveal in Explorer rather than launching it — you run the installer yourself.
            if (_updates.Phase == UpdatePhase.Ready && _updates.DownloadedPath is { } path)
            {
                ConfirmDialog.Info(
                    Loc.T("Update downloaded"),
                    Loc.F("CYDENIX {0} was saved to your Downloads folder. Before you run the installer, lock your CYDENIX Drive and quit CYDENIX.", version));
                RevealInExplorer(path);
            }
            return;
        }

        var title = Loc.T("Couldn’t download the update");
        // Verification and Disk failures get their own messages; every other failure falls back to
        // the connection message.
        var text = failure switch
        {
            UpdateDownloadFailure.Verification => Loc.T("The downloaded file didn’t pass CYDENIX’s security check, so it was deleted. Try again later."),
            UpdateDownloadFailure.Disk => Loc.T("CYDENIX couldn’t save the file to your Downloads folder. Make sure there’s enough free space, then try again."),
            _ => Loc.T("Check your internet connection and try again."),
        };
        ConfirmDialog.Info(title, text);
    }

    private void ShowDownloadedUpdate()
    {
        if (_updates.DownloadedPath is not { } path)
            return;

        // If the downloaded file has since disappeared, the stale path is forgotten and the
        // download starts again.
        if (!File.Exists(path))
        {
            _updates.ForgetDownload();
            StartUpdateDownload();
            return;
        }
        RevealInExplorer(path);
    }

    private static void RevealInExplorer(string path)
    {
        try
        {
            // Never "/select,filename" — Explorer parses & and other characters as CLI options (#340).
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = false });
        }
        catch (Exception ex)
        {
            ConfirmDialog.Info(Loc.BrandName, UserFacing.GenericFailure(ex));
        }
    }

    /// <summary>
    /// Hides the icon first so it leaves the notification area before teardown, then releases
    /// resources and ends the message loop through ExitThread.
    /// </summary>
    private void ExitApp()
    {
        _tray.Visible = false;
        _panicHotKey?.Dispose();
        _updates.Dispose();
        _registry.Dispose();
        _tray.Dispose();
        _iconLocked.Dispose();
        _iconUnlocked.Dispose();
        _iconLockedBadge.Dispose();
        _iconUnlockedBadge.Dispose();
        _notificationIcon.Dispose();
        ExitThread();
    }

    /// <summary>
    /// States in which the vault is busy; the flat layout shows no actions for them.
    /// </summary>
    private static bool IsWorking(VaultStateKind k) =>
        k is VaultStateKind.AwaitingTouch or VaultStateKind.Mounting or VaultStateKind.ForceDetaching;

    /// <summary>
    /// Unknown kinds fall back to the enum member's name.
    /// </summary>
    private static string StateText(VaultState s) => s.Kind switch
    {
        VaultStateKind.Locked => Loc.T("Locked"),
        VaultStateKind.AwaitingTouch => Loc.T("Touch your key"),
        VaultStateKind.Mounting => Loc.T("Mounting…"),
        VaultStateKind.Unlocked => Loc.T("Unlocked"),
        VaultStateKind.GracePeriod => Loc.T("Key removed — locking soon…"),
        VaultStateKind.ForceDetaching => Loc.T("Locking…"),
        _ => s.Kind.ToString(),
    };

    /// <summary>
    /// The third argument is false for Locked, true for Unlocked or GracePeriod, and null for every
    /// busy state.
    /// </summary>
    private static ToolStripItem Header(VaultEntry v) =>
        new MenuHeaderItem("CYDENIX", StateText(v.State),
            v.State.Kind is VaultStateKind.Locked ? false :
            v.State.Kind is VaultStateKind.Unlocked or VaultStateKind.GracePeriod ? true :
            default(bool?));
    /// <summary>
    /// Zero margin keeps separators flush with the menu chrome.
    /// </summary>
    private static ToolStripSeparator Sep() => new() { Margin = Padding.Empty };
    /// <summary>
    /// Wraps a plain Action as the click handler of a glyph-bearing menu item.
    /// </summary>
    private static ToolStripMenuItem Item(string title, Action onClick, MenuActionGlyph glyph = MenuActionGlyph.None)
    {
        var item = new MenuActionItem(title, glyph);
        item.Click += (_, _) => onClick();
        return item;
    }
    /// <summary>
    /// Used for the error line; it uses the theme's item padding to align with the other items.
    /// </summary>
    private static ToolStripMenuItem Disabled(string title) => new(title) { Enabled = false, Padding = Theme.MenuItemPadding };

    /// <summary>
    /// Gives each submenu the themed nested drop-down instead of the default one.
    /// </summary>
    private static void ApplyNested(ToolStripMenuItem item) => item.DropDown = TrayMenuChrome.CreateNested();
}
