/*
 * Runs backup-key registration as a small state machine. Render rebuilds the whole screen for one
 * Phase, and button handlers move it through Intro, WorkingCurrent, InsertBackup, WorkingBackup
 * and Done, with Failed reachable from the policy check or either registry call. AddKeyEnrollAsync
 * is passed no entry and is only reached from the InsertBackup screen, which appears after
 * AddKeyUnlockAsync succeeds. Closing the window at any point calls AddKeyCancel. A nested label
 * draws the backup instruction with a bold lead phrase by measuring and painting word runs itself.
 */
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using static VelriDor.App.Ui.Theme;
using VelriDor.App.Ui;
using VelriDor.Core;
using VelriDor.Fido;

namespace VelriDor.App.Screens;

/// <summary>
/// Backup-key registration: two steps, in order — the already-registered key proves
/// possession first, then a fresh backup key is enrolled and registered.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class AddKeyForm : AppWindow
{
    private readonly WizardHost _host;
    private readonly AppRegistry _registry;
    private readonly VaultEntry _entry;
    /// <summary>
    /// Current touch number shown as "touch {0} of 2". It is reset to 1 at each enroll attempt and
    /// then updated by the enrollment progress callback.
    /// </summary>
    private int _touchStep = 1;

    public AddKeyForm(AppRegistry registry, VaultEntry entry)
    {
        _registry = registry;
        _entry = entry;
        _host = new WizardHost(this);
        // Closing this dialog (✕ / red X) cancels the registration touch rather than leaving
        // it pending for whatever key the user plugs in next.
        FormClosed += (_, _) => _registry.AddKeyCancel();
        Render(Phase.Intro);
    }

    /// <summary>
    /// Each call swaps the body content, replaces the footer buttons and refits the height. The
    /// step dots read 1/3 for the current-key phases, 2/3 for the backup phases and 3/3 on Done,
    /// while Failed shows no dots. A non-null note adds a smaller caption under the error.
    /// </summary>
    private void Render(Phase phase, string? error = null, string? note = null)
    {
        switch (phase)
        {
            case Phase.Intro:
                _host.Configure(IconKind.Key, Loc.T("Add a backup key"), 1, 3, titleAbove: true);
                var registeredKeys = _entry.FidoKeyCount;
                var col = Col();
                // Picks the singular text for exactly one key and the formatted plural for every
                // other count, including zero.
                col.Controls.Add(Copy.Body(registeredKeys == 1 ? Loc.T("1 key registered") : Loc.F("{0} keys registered", registeredKeys), muted: true));
                var tip = Copy.Body(Loc.T("Add a backup key in case you lose your primary key."), muted: true);
                tip.Margin = new Padding(0, 8, 0, 8);
                col.Controls.Add(tip);
                col.Controls.Add(Copy.Body(Loc.T("Plug in your registered key, then click Continue.")));
                _host.ShowContent(col);
                var cont = new FlatButton(Loc.T("Continue"), ButtonKind.Primary);
                var cancel = new FlatButton(Loc.T("Cancel"), ButtonKind.Secondary);
                // The async handler can't let exceptions escape, because UnlockCurrent catches
                // every failure and turns it into the Failed screen.
                cont.Click += async (_, _) => await UnlockCurrent();
                cancel.Click += (_, _) => Close();
                _host.SetFooter(cont, cancel);
                _host.FitHeight(160);
                break;

            case Phase.WorkingCurrent:
                _host.Configure(IconKind.UsbKey, Loc.T("Add a backup key"), 1, 3, titleAbove: true);
                _host.ShowBusy(Loc.T("Touch your current key"));
                // With no buttons the footer is hidden, so during the touch the only way out is
                // closing the window, which triggers AddKeyCancel.
                _host.SetFooter();
                _host.FitHeight(150);
                break;

            case Phase.InsertBackup:
                _host.Configure(IconKind.Key, Loc.T("Add a backup key"), 2, 3, titleAbove: true);
                _host.ShowContent(new BackupInstructionLabel());
                var cont2 = new FlatButton(Loc.T("Continue"), ButtonKind.Primary);
                var cancel2 = new FlatButton(Loc.T("Cancel"), ButtonKind.Secondary);
                cont2.Click += async (_, _) => await EnrollBackup();
                cancel2.Click += (_, _) => Close();
                _host.SetFooter(cont2, cancel2);
                _host.FitHeight(120);
                break;

            case Phase.WorkingBackup:
                _host.Configure(IconKind.UsbKey, Loc.T("Add a backup key"), 2, 3, titleAbove: true);
                var col3 = Col();
                var busy = new BusyPanel { Height = 128, Width = Inner() };
                // The text is fixed when the panel is built, so each progress report renders the
                // phase again to show the new touch number.
                busy.SetText(Loc.F("Touch your key when it blinks (touch {0} of 2)", _touchStep));
                col3.Controls.Add(busy);
                var note2 = Copy.Body(Loc.T("Touch your key twice during setup — once each time it blinks."), muted: true);
                note2.TextAlign = ContentAlignment.MiddleCenter;
                note2.Margin = new Padding(0, 4, 0, 0);
                col3.Controls.Add(note2);
                _host.ShowContent(col3);
                _host.SetFooter();
                _host.FitHeight(180);
                break;

            case Phase.Done:
                _host.Configure(IconKind.Check, Loc.T("Backup key added successfully"), 3, 3, titleAbove: true);
                _host.ShowContent(Copy.Body(Loc.T("Backup key added. Either key can now unlock CYDENIX Drive.")));
                var doneButton = new FlatButton(Loc.T("Done"), ButtonKind.Primary);
                doneButton.Click += (_, _) => Close();
                _host.SetFooter(doneButton);
                _host.FitHeight(120);
                break;

            case Phase.Failed:
                _host.Configure(IconKind.Warn, Loc.T("Couldn’t add key"), titleAbove: true);
                if (note is null) _host.ShowContent(Copy.Body(error ?? Loc.T("Failed")));
                else
                {
                    var col4 = Col();
                    col4.Controls.Add(Copy.Body(error ?? Loc.T("Failed")));
                    var noteLabel = Copy.Body(note, muted: true);
                    noteLabel.Font = Theme.Caption;
                    noteLabel.Margin = new Padding(0, 10, 0, 0);
                    col4.Controls.Add(noteLabel);
                    _host.ShowContent(col4);
                }
                var okButton = new FlatButton(Loc.T("OK"), ButtonKind.Primary);
                okButton.Click += (_, _) => Close();
                _host.SetFooter(okButton);
                _host.FitHeight(120);
                break;
        }
    }

    private async Task UnlockCurrent()
    {
        // The device policy is checked before any touch is requested; when it blocks, the registry
        // is never called.
        if (TelletiaKeyDevicePolicy.IsBlocked())
        {
            Render(Phase.Failed, UserFacing.NotGenuineKeyMessage);
            return;
        }
        Render(Phase.WorkingCurrent);
        try
        {
            await _registry.AddKeyUnlockAsync(_entry);
            Render(Phase.InsertBackup);
        }
        catch (VelriDorException e) when (e.Kind == VelriDorErrorKind.InvalidCredential)
        {
            // An InvalidCredential error gets the specific wrong-key message plus a caption about
            // the recovery-phrase route. Any other exception is turned into text by
            // UserFacing.From.
            Render(Phase.Failed,
                Loc.T("This key isn’t registered to this CYDENIX Drive. Connect a registered key to continue."),
                Loc.T("No registered key available? You can still access your files with your Recovery Phrase, but cannot add a new key. To use a key again, create a new CYDENIX Drive and copy your files into it."));
        }
        catch (Exception e) { Render(Phase.Failed, UserFacing.From(e)); }
    }

    private async Task EnrollBackup()
    {
        if (TelletiaKeyDevicePolicy.IsBlocked())
        {
            Render(Phase.Failed, UserFacing.NotGenuineKeyMessage);
            return;
        }
        // Resetting here makes a retried enrollment start again at touch 1 instead of keeping the
        // previous attempt's count.
        _touchStep = 1;
        Render(Phase.WorkingBackup);
        try
        {
            await _registry.AddKeyEnrollAsync(n =>
            {
                _touchStep = n;
                // The progress callback renders at once on the UI thread, so that a refusal rendered
                // after it stays; off the UI thread it marshals through BeginInvoke. It is skipped
                // when there is no handle, for example after the window has closed.
                if (!IsHandleCreated) return;
                if (InvokeRequired) BeginInvoke(() => Render(Phase.WorkingBackup));
                else Render(Phase.WorkingBackup);
            });
            // Reached only when AddKeyEnrollAsync completes without throwing.
            Render(Phase.Done);
        }
        catch (Exception e) { Render(Phase.Failed, UserFacing.From(e)); }
    }

    /// <summary>A content column on the window's background colour.</summary>
    private static ContentColumn Col() => new ContentColumn { BackColor = Bg };
    private static int Inner() => 496; // 560 window − 2×32 margins

    /// <summary>
    /// The backup-key instruction, with its leading "Unplug your registered key," set in bold:
    /// one explicit DrawText run per word, wrapped by hand to the label's width.
    /// </summary>
    private sealed class BackupInstructionLabel : AlignedLabel, IThemeAware
    {
        /// <summary>
        /// SingleLine and NoPadding make each run's measured width exactly what it occupies, so
        /// adjacent runs sum without gaps. NoPrefix keeps an ampersand literal instead of turning
        /// it into a mnemonic.
        /// </summary>
        private const TextFormatFlags RunFlags =
            TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;

        // The leading phrase is bold; `GetPreferredSize` and `OnPaint` share `LayoutRuns`, so the
        // measured height always matches what is painted.
        private readonly string _lead = Loc.T("Unplug your registered key,");

        public BackupInstructionLabel()
        {
            Text = Loc.T("Unplug your registered key, plug in your backup key, then click Continue.");
            Font = Theme.Body;
            AutoSize = true;
            Margin = Padding.Empty;
            ApplyTheme();
        }

        public void ApplyTheme()
        {
            ForeColor = Theme.Text;
            BackColor = Theme.Bg;
            Invalidate();
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            // A proposed width of 0 means unbounded, so the current Width is used instead. The
            // floor of 1 keeps the wrap test working with a positive limit.
            var width = Math.Max(1, proposedSize.Width > 0 ? proposedSize.Width : Width);
            return new Size(width, LayoutRuns(width, null));
        }

        /// <summary>
        /// Painting reuses the same layout pass, now with a Graphics, so lines break exactly where
        /// the height was measured.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) => LayoutRuns(Width, e.Graphics);

        private int LayoutRuns(int width, Graphics? graphics)
        {
            using var bold = new Font(Font, Font.Style | FontStyle.Bold);
            // Line pitch is the taller of the regular and bold "Ag" heights, so a line mixing both
            // fonts never clips.
            var lineH = Math.Max(
                TextRenderer.MeasureText("Ag", Font, Size.Empty, RunFlags).Height,
                TextRenderer.MeasureText("Ag", bold, Size.Empty, RunFlags).Height);

            var x = 0;
            var y = 0;

            // If the localized Text doesn't begin with the localized lead phrase, leadEnd stays 0
            // and nothing is bold.
            var leadEnd = _lead is not null && Text.StartsWith(_lead, StringComparison.Ordinal) ? _lead.Length : 0;

            // Word-by-word GDI runs instead of one string with a mid-string font switch:
            // MeasureText has no per-range font API, so each word is measured and drawn with
            // its own font.
            foreach (Match m in Regex.Matches(Text, @"\S+|\s+"))
            {
                // The regex splits the text into alternating word and whitespace runs, for example
                // "Unplug your" becomes "Unplug", " ", "your".
                var isSpace = char.IsWhiteSpace(m.Value[0]);
                // A run is bold when it starts inside the lead. For example, "key," ends exactly
                // at leadEnd and is bold, while the space after it starts at leadEnd and uses the
                // regular font.
                var font = m.Index < leadEnd ? bold : Font;
                var w = TextRenderer.MeasureText(m.Value, font, Size.Empty, RunFlags).Width;
                // A word wraps only if it would cross the width and isn't already first on its
                // line. A single word wider than the label therefore stays on its own line and
                // overflows.
                if (!isSpace && x > 0 && x + w > width) { x = 0; y += lineH; }
                // Whitespace at the start of a line is dropped so wrapped lines aren't indented.
                // Spaces elsewhere advance x but are never drawn.
                if (isSpace && x == 0) continue;
                // In the measuring pass (graphics null) only positions are computed.
                if (!isSpace && graphics is not null)
                    TextRenderer.DrawText(graphics, m.Value, font, new Point(x, y), ForeColor, RunFlags);
                x += w;
            }

            // y is the top of the last line, so adding lineH counts it. Two wraps give y = 2×lineH
            // and a height of three lines.
            return y + lineH;
        }
    }

    /// <summary>
    /// Declared in the order the flow normally advances; Failed can be entered from any step that
    /// calls the registry.
    /// </summary>
    private enum Phase
    {
        Intro,
        WorkingCurrent,
        InsertBackup,
        WorkingBackup,
        Done,
        Failed
    }
}
