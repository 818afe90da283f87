/*
 * Lists a drive's unlock factors, other than the recovery phrase, and revokes the one the user
 * picks. Render reads the header through HeaderStore on each call and rebuilds the whole view, so
 * after a revoke, or a failed revoke, the list matches the stored state. A header that can't be
 * read replaces the list with a failure view. Each row is a KeyListRow whose Remove button exists
 * only when VaultCrypto.CanRevoke allows that key, and clicking it goes through a destructive
 * confirmation before AppRegistry.RevokeKey runs.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows.Forms;
using VelriDor.App.Ui;
using VelriDor.Core;

namespace VelriDor.App.Screens;

/// <summary>
/// Removes an unlock factor from a drive. Keys that can't be revoked yet get no Remove button,
/// and the recovery phrase is not listed.
/// Shaped as a dark-titlebar <see cref="AppWindow"/> + <see cref="WizardHost"/>.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class RemoveKeyForm : AppWindow
{
    /// <summary>
    /// Shared host that every view of this window (the list and the failure view) reconfigures in
    /// place.
    /// </summary>
    private readonly WizardHost _host;

    /// <summary>
    /// The fields must be assigned before Render, which reads _entry and _registry straight away.
    /// </summary>
    public RemoveKeyForm(AppRegistry registry, VaultEntry entry)
    {
        _registry = registry;
        _entry = entry;
        _host = new WizardHost(this);
        Render();
    }

    private readonly AppRegistry _registry;
    private readonly VaultEntry _entry;

    /// <summary>
    /// Builds the list view. error, when given, is a message from a failed revoke, shown under the
    /// rows in the danger colour.
    /// </summary>
    private void Render(string? error = null)
    {
        _host.Configure(IconKind.Key, Loc.T("Remove a key"));

        // If the header can't be loaded, the render stops here and the failure view is shown
        // instead of an empty list.
        Header header; try { header = HeaderStore.Load(_entry.Layout).Header; }
        catch (Exception ex) { ShowFailed(UserFacing.From(ex)); return; }

        var content = Col();
        var prompt = Copy.Body(Loc.T("Remove a lost key or one you no longer want to use with this CYDENIX Drive. Once removed, the key can no longer unlock the CYDENIX Drive."), muted: true);
        prompt.Margin = new Padding(0, 0, 0, 12);
        content.Controls.Add(prompt);

        bool blocked = false;
        // Recovery-type unlockers are skipped, so the recovery phrase never gets a row here and
        // can't be removed from this window.
        foreach (var u in header.Unlockers.Where(u => u.Type != VaultCrypto.RecoveryType))
        {
            bool allow = VaultCrypto.CanRevoke(header, u.Id);
            // blocked turns true as soon as one listed key is not revocable, and that brings up
            // the note below.
            blocked |= !allow;
            content.Controls.Add(Row(u, allow));
        }
        if (blocked || error is not null)
        {
            // Without an error the note is the muted add-another-key hint. With an error the
            // second argument is false, so the message is shown unmuted.
            var note = Copy.Body(error
                ?? Loc.T("Add another key before you can remove this one."), error is null);
            if (error is not null) note.ForeColor = Theme.Danger;
            note.Margin = new Padding(0, 8, 0, 0);
            content.Controls.Add(note);
        }
        _host.ShowContent(content);

        var close = new FlatButton(Loc.T("Close"), ButtonKind.Primary);
        close.Click += (_, _) => Close();
        _host.SetFooter(close);
        _host.FitHeight(120);
    }

    /// <summary>
    /// A null action makes KeyListRow leave out its Remove button.
    /// </summary>
    private Control Row(Unlocker u, bool canRemove) =>
        new KeyListRow(DisplayLabel(u), Detail(u), canRemove ? () => ConfirmRevoke(u) : null);

    private void ConfirmRevoke(Unlocker u)
    {
        if (!ConfirmDialog.Destructive(
            Loc.F("Remove “{0}” ({1})?", DisplayLabel(u), u.Id),
            Loc.T("This key will no longer unlock your CYDENIX Drive. To use it again, you’ll need to add it back."),
            Loc.T("Remove Key")))
            return;
        // On success Render runs without an error, so the removed key drops out of the reloaded
        // list. On failure the list is redrawn with the message under it.
        try { _registry.RevokeKey(_entry, u.Id); Render(); }
        catch (Exception ex) { Render(UserFacing.From(ex)); }
    }

    private void ShowFailed(string message)
    {
        _host.Configure(IconKind.Warn, Loc.T("Couldn’t remove key"));
        _host.ShowContent(Copy.Body(message, muted: false));
        var ok = new FlatButton(Loc.T("OK"), ButtonKind.Primary);
        ok.Click += (_, _) => Close();
        _host.SetFooter(ok);
        _host.FitHeight(120);
    }

    /// <summary>
    /// An empty label falls back to the id, and the stored label "First key" is shown as the
    /// localized "Primary key". Any other label goes through Loc.T.
    /// </summary>
    private static string DisplayLabel(Unlocker u) =>
        string.IsNullOrEmpty(u.Label) ? u.Id :
        u.Label == "First key" ? Loc.T("Primary key") : Loc.T(u.Label);

    private static string Detail(Unlocker u)
    {
        // CreatedAt is parsed with the invariant culture and read as UTC when it has no offset,
        // then shown as a local calendar date. A timestamp near midnight UTC can therefore show
        // the neighbouring day. A missing or unparsable value leaves only the id.
        if (u.CreatedAt is not null && DateTimeOffset.TryParse(u.CreatedAt,
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var when))
            return u.Id + " · " + Loc.F("Added {0}", when.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        return u.Id;
    }

    private static ContentColumn Col() => new() { BackColor = Theme.Bg };

    private sealed class KeyListRow : Panel, IThemeAware
    {
        private readonly Label _name;
        private readonly Label _detail;
        private readonly FlatButton? _remove;

        public KeyListRow(string name, string detail, Action? remove)
        {
            AutoSize = true;
            Margin = Padding.Empty;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);

            _name = Copy.Body(name, muted: false);
            _detail = Copy.Body(detail, muted: true);
            _detail.Font = Theme.Caption;
            _name.AutoSize = _detail.AutoSize = false;
            Controls.AddRange(new Control[] { _name, _detail });

            if (remove is not null)
            {
                _remove = new FlatButton(Loc.T("Remove"), ButtonKind.Secondary);
                _remove.Click += (_, _) => remove();
                _remove.Enter += (_, _) =>
                {
                    // Keyboard focus should show the complete row, not land on a clipped ghost button.
                    for (Control? p = Parent; p is not null; p = p.Parent)
                        if (p is ScrollViewport s) { s.ScrollControlIntoView(this); break; }
                };
                Controls.Add(_remove);
            }
        }

        /// <summary>
        /// Works out the text column width and the text heights for a given row width. Both sides
        /// lose 12 units through Theme.Px, and the button plus a 12-unit gap also comes off when a
        /// button is present. If Theme.Px leaves 12 as 12, a 500-wide row with an 80-wide button
        /// leaves 500 − 24 − 92 = 384 for text. The width never drops below 1.
        /// </summary>
        private (int Width, int NameHeight, int DetailHeight, Size RemoveSize) Metrics(int width)
        {
            int horizontal = Theme.Px(this, 12);
            int buttonGap = Theme.Px(this, 12);
            var removeSize = _remove?.GetPreferredSize(Size.Empty) ?? Size.Empty;
            int textWidth = Math.Max(1, width - horizontal * 2 - (removeSize.Width > 0 ? removeSize.Width + buttonGap : 0));
            return (textWidth,
                _name.GetPreferredSize(new Size(textWidth, 0)).Height,
                _detail.GetPreferredSize(new Size(textWidth, 0)).Height,
                removeSize);
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            int width = Math.Max(1, proposedSize.Width > 0 ? proposedSize.Width : Width);
            var m = Metrics(width);
            // Height is 24 units of padding plus the taller of the text stack (name, 4-unit gap,
            // detail) and the button.
            return new Size(width, Theme.Px(this, 24) + Math.Max(m.NameHeight + Theme.Px(this, 4) + m.DetailHeight, m.RemoveSize.Height));
        }

        protected override void OnLayout(LayoutEventArgs? e)
        {
            base.OnLayout(e);
            // Layout can run from the constructor's AutoSize and SetStyle calls before the labels
            // are created, so it is skipped until they exist.
            if (_name is null) return;
            var m = Metrics(Width);
            int horizontal = Theme.Px(this, 12);
            int vertical = Theme.Px(this, 12);
            int gap = Theme.Px(this, 4);
            // The text block is centred vertically but never starts above the 12-unit top padding.
            int top = Math.Max(vertical, (Height - m.NameHeight - gap - m.DetailHeight) / 2);
            _name.SetBounds(horizontal, top, m.Width, m.NameHeight);
            _detail.SetBounds(horizontal, top + m.NameHeight + gap, m.Width, m.DetailHeight);
            if (_remove is not null)
            {
                // MinimumSize pins the button to its preferred size so the row layout can't
                // squeeze it.
                _remove.MinimumSize = m.RemoveSize;
                _remove.SetBounds(Width - horizontal - m.RemoveSize.Width,
                    Math.Max(0, (Height - m.RemoveSize.Height) / 2), m.RemoveSize.Width, m.RemoveSize.Height);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using var pen = new Pen(Theme.Border);
            // A bottom divider, inset 12 units from both edges, separates consecutive rows.
            e.Graphics.DrawLine(pen, Theme.Px(this, 12), Height - 1, Width - Theme.Px(this, 12), Height - 1);
        }

        public void ApplyTheme()
        {
            BackColor = Theme.Bg;
            Invalidate();
        }
    }
}
