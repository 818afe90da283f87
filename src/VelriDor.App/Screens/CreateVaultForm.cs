/*
 * Runs a three-step wizard that creates a vault. Step 1 checks a device policy and asks the
 * registry to prepare a vault in a chosen folder. Step 3 shows the recovery words, checks one
 * randomly chosen word, and asks for a save confirmation before committing. The prepared vault
 * sits in _pending from preparation until commit, and closing the window discards it, after one
 * warning if the user closes during that time. Each step rebuilds the host's content and footer
 * and replaces the _showCreateError / _showRecoveryError delegates, so later messages update the
 * live step in place instead of rebuilding it.
 */
using System.Drawing;
using VelriDor.App.Ui;
using ErrorLabel = VelriDor.App.Ui.ErrorLabel;
using FlatButton = VelriDor.App.Ui.FlatButton;
using DarkField = VelriDor.App.Ui.DarkField;
using ThemedLabel = VelriDor.App.Ui.ThemedLabel;
using WizardHost = VelriDor.App.Ui.WizardHost;
using ContentColumn = VelriDor.App.Ui.ContentColumn;

namespace VelriDor.App.Screens;

/// <summary>
/// Create the CYDENIX Drive: a CYDENIX Key touch, then the recovery-phrase step (copy, check
/// one word challenge, a mandatory save confirmation before the drive is created).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class CreateVaultForm : AppWindow
{
    /// <summary>
    /// Sets the length of _challengeIndices and _answers, and how many indices are drawn when a
    /// vault is prepared.
    /// </summary>
    private const int ChallengeCount = 1;
    /// <summary>
    /// This value and RecommendedPinLength only feed the guidance text in step 1; nothing here
    /// checks a PIN against them.
    /// </summary>
    private const int MinPinLength = 4;
    private const int RecommendedPinLength = 8;

    private readonly WizardHost _host;
    private readonly AppRegistry _registry;
    /// <summary>
    /// Invoked once, after a successful commit and just before the window closes.
    /// </summary>
    private readonly Action? _onCreated;
    /// <summary>
    /// Starts at the registry default and is replaced whenever the folder picker returns OK;
    /// StartCreate reads it when preparing the vault.
    /// </summary>
    private string _directory;
    /// <summary>The prepared-but-not-yet-committed vault; null once committed or discarded.</summary>
    private AppRegistry.PendingVault? _pending;
    /// <summary>
    /// Set by the first blocked user close so that the second close goes through; StartCreate
    /// resets it for each newly prepared vault.
    /// </summary>
    private bool _closeWarned;
    /// <summary>
    /// Non-null only while step 1's controls are live, so ShowForm can change the message without
    /// rebuilding; ShowWorking and ShowRecovery clear it.
    /// </summary>
    private Action<string>? _showCreateError;
    /// <summary>
    /// Points at the recovery step's SetStatus while that step is shown; ShowForm and ShowWorking
    /// clear it so the close warning never writes into discarded controls.
    /// </summary>
    private Action<string>? _showRecoveryError;
    private string[] _words = Array.Empty<string>();
    private int[] _challengeIndices = Array.Empty<int>();
    private string[] _answers = Array.Empty<string>();

    /// <summary>
    /// The closing handlers are attached before the first step is built; FormClosed always calls
    /// DiscardPending, which does nothing after a commit because _pending is cleared first.
    /// </summary>
    public CreateVaultForm(AppRegistry registry, Action? onCreated = null)
    {
        _registry = registry;
        _onCreated = onCreated;
        _directory = AppRegistry.DefaultVaultDirectory();
        _host = new WizardHost(this);
        FormClosing += OnClosingWhilePending;
        FormClosed += (_, _) => DiscardPending();
        ShowForm();
    }

    private void OnClosingWhilePending(object? sender, FormClosingEventArgs e)
    {
        // Only the first user-initiated close is held back while a vault is pending; closes for
        // any other reason pass straight through, and FormClosed then discards. Example: the user
        // clicks X on step 3, the close is cancelled and the warning shown, then a second X closes
        // and discards.
        if (_pending is null || _closeWarned || e.CloseReason != CloseReason.UserClosing)
        {
            return;
        }
        // Setting Cancel keeps the form open; the warning text goes through the recovery step's
        // status slot.
        e.Cancel = true;
        _closeWarned = true;
        _showRecoveryError?.Invoke(
            Loc.T("Your CYDENIX Drive isn’t created until you verify the recovery phrase. Close again to cancel and discard it."));
    }

    /// <summary>
    /// Clearing _pending after the discard makes repeat calls harmless, for example StartCreate's
    /// own discard followed by FormClosed.
    /// </summary>
    private void DiscardPending()
    {
        if (_pending is null)
        {
            return;
        }
        AppRegistry.DiscardCreate(_pending);
        _pending = null;
    }

    // ── Step 1: the CYDENIX Key touch (plus location) ────────────────────────

    private void ShowForm(string? error = null)
    {
        // When step 1 is already on screen, only the message changes, and null clears it. After
        // ShowWorking has cleared this updater, a later call rebuilds step 1 from scratch.
        if (_showCreateError is { } updateError)
        {
            updateError(error ?? "");
            return;
        }

        _showRecoveryError = null;
        // Step 1 of 3 in the wizard header.
        _host.Configure(IconKind.Plus, Loc.T("Create a CYDENIX Drive"), 1, 3);

        var stack = Col();
        stack.Controls.Add(Copy.Body(Loc.F(
            "Insert your CYDENIX Key and touch it when it blinks. Your key must have a PIN — you’ll enter it once. If it has no PIN yet, the system dialog will help you set one (at least {0} characters; {1} or more recommended).",
            MinPinLength, RecommendedPinLength), muted: true));

        var err = new ErrorLabel { Margin = new Padding(0, 8, 0, 0) };
        err.Set(error);
        stack.Controls.Add(err);
        // Layout is suspended around the label change so the column and form relayout once.
        // Afterwards the scroll is reset to the top. A non-empty message is scrolled into view
        // through BeginInvoke, after layout has settled, and only once a window handle exists.
        _showCreateError = message =>
        {
            SuspendLayout();
            stack.SuspendLayout();
            try
            {
                err.Set(message);
            }
            finally
            {
                stack.ResumeLayout(performLayout: true);
                ResumeLayout(performLayout: false);
            }
            // Keep the top of the column visible after an error message is added or removed.
            _host.Body.AutoScrollPosition = Point.Empty;
            // Re-fits the window height because the error label can change the column's height.
            _host.FitHeight(220);
            if (message.Length > 0 && IsHandleCreated)
            {
                BeginInvoke(() =>
                {
                    if (!err.IsDisposed)
                    {
                        _host.Body.ScrollControlIntoView(err);
                    }
                });
            }
        };

        // vault location
        var locLabel = new ThemedLabel
        {
            Text = Loc.T("Location"),
            Muted = true,
            ForeColor = Theme.Muted,
            Font = Theme.Caption,
            AutoSize = true,
            Margin = new Padding(0, 16, 0, 4),
        };
        var locPath = new ThemedLabel { Text = _directory, Muted = true, Font = Theme.Caption, AutoEllipsis = true, AutoSize = false, Dock = DockStyle.None, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(0, 0, 10, 0), Margin = Padding.Empty };
        var locChange = new FlatButton(Loc.T("Change"), ButtonKind.Secondary) { AutoSize = true, Margin = Padding.Empty };
        // Choosing a folder updates the shown path and clears any error from a previous attempt.
        locChange.Click += (_, _) =>
        {
            using var dlg = new FolderBrowserDialog
            {
                Description = Loc.T("Choose where to create your CYDENIX Drive"),
                SelectedPath = _directory,
            };
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                _directory = dlg.SelectedPath;
                locPath.Text = _directory;
                // Invoked with an empty string, which clears the error label.
                _showCreateError?.Invoke("");
            }
        };

        var locRow = new LocationActionRow(locPath, locChange);

        void FitLocationRow()
        {
            // Before the column has been laid out its client width can be 0, so the fixed column
            // width is used instead.
            int w = stack.ClientSize.Width;
            locRow.Width = w > 0 ? w : Inner();
        }

        // Stretch the location row to the column's full width so the Change button ends
        // flush with the other rows' right edge. Text still left-aligns; only the button
        // hugs the right edge.
        stack.SizeChanged += (_, _) => FitLocationRow();

        stack.Controls.Add(locLabel);
        stack.Controls.Add(locRow);

        _host.ShowContent(stack);

        var create = new FlatButton(Loc.T("Create"), ButtonKind.Primary);
        var cancel = new FlatButton(Loc.T("Cancel"), ButtonKind.Secondary);
        // The async handler awaits StartCreate, which catches its own exceptions and reports them
        // back on step 1.
        create.Click += async (_, _) => await StartCreate();
        // At this step no vault is pending, so OnClosingWhilePending lets the close through.
        cancel.Click += (_, _) => Close();
        _host.SetFooter(create, cancel);
        _host.FitHeight(220);
        // Called after ShowContent so the column already has a width to copy.
        FitLocationRow();
    }

    /// <summary>
    /// The compact action row under the location path: path on the left (truncated), Change
    /// pinned to the right. Sized from its own parent's width; the caller keeps it at least as
    /// wide as the column so the right edge stays honest.
    /// </summary>
    private sealed class LocationActionRow : Panel
    {
        private readonly Label _path;
        private readonly FlatButton _change;

        public LocationActionRow(Label path, FlatButton change)
        {
            _path = path;
            _change = change;
            AutoSize = true;
            BackColor = Theme.Bg;
            Margin = Padding.Empty;
            Padding = Padding.Empty;
            SetStyle(
                ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint,
                value: true);
            Controls.AddRange(new Control[] { path, change });
        }

        /// <summary>
        /// Height follows the Change button's preferred height. Width takes the proposed width when
        /// positive, otherwise the current width, and is never below 1.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize)
        {
            int height = _change.GetPreferredSize(Size.Empty).Height;
            return new Size(Math.Max(1, proposedSize.Width > 0 ? proposedSize.Width : Width), height);
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Guards layout passes that run before the constructor has assigned the fields.
            if (_change is null)
            {
                return;
            }
            var buttonSize = _change.GetPreferredSize(Size.Empty);
            // Never let the button shrink below its preferred size.
            if (_change.MinimumSize != buttonSize)
            {
                _change.MinimumSize = buttonSize;
            }
            // The button is pinned to the right and centred vertically, and the path takes what is
            // left minus a DPI-scaled gap. Example: width 496 and a button 90 wide give the button
            // x=406, and with a 12 gap the path is 394 wide.
            _change.SetBounds(Math.Max(0, Width - buttonSize.Width), (Height - buttonSize.Height) / 2, buttonSize.Width, buttonSize.Height);
            int gap = Theme.Px(this, 12);
            _path.SetBounds(0, 0, Math.Max(1, _change.Left - gap), Height);
        }
    }

    private async Task StartCreate()
    {
        // The policy check runs before any call to the registry; a blocked result returns to step
        // 1 with a message and starts no work.
        if (VelriDor.Fido.TelletiaKeyDevicePolicy.IsBlocked())
        {
            ShowForm(UserFacing.NotGenuineKeyMessage);
            return;
        }
        try
        {
            var pendingTask = _registry.CreateAsync(_directory, AppName);
            // The working screen appears only if preparation has not already finished, so an
            // immediate result goes straight to the recovery step.
            if (!pendingTask.IsCompleted)
            {
                ShowWorking();
            }
            var pending = await pendingTask;
            // If the window was disposed during the await, the prepared vault is discarded here,
            // because FormClosed has already run.
            if (IsDisposed)
            {
                // Window closed during setup: discard the prepared vault.
                AppRegistry.DiscardCreate(pending);
                return;
            }
            _pending = pending;
            _closeWarned = false;
            _words = pending.Words;
            // Orders the word positions by random keys, takes ChallengeCount of them, and sorts
            // them ascending. Example: with 12 words and a count of 1, this yields a single index
            // from 0 to 11.
            _challengeIndices = Enumerable.Range(0, _words.Length)
                .OrderBy(_ => Random.Shared.Next())
                .Take(ChallengeCount)
                .OrderBy(i => i)
                .ToArray();
            _answers = new string[ChallengeCount];
            ShowRecovery(wrong: false, closeWarning: false);
        }
        catch (Exception ex)
        {
            // Every failure, including a failed CreateAsync, comes back to step 1. Since
            // ShowWorking cleared the create updater, this call rebuilds the whole step with the
            // message.
            ShowForm(UserFacing.From(ex));
        }
    }

    private void ShowWorking()
    {
        // Clearing both updaters stops later messages from reaching controls that ShowContent is
        // about to replace.
        _showCreateError = null;
        _showRecoveryError = null;
        // Step 2 of 3; the footer is emptied below so no button can start another attempt while
        // the device prompts are pending.
        _host.Configure(IconKind.UsbKey, Loc.T("Creating CYDENIX Drive"), 2, 3);
        var stack = Col();
        var note = Copy.Body(Loc.T("Touch your key twice during setup — once each time it blinks."), muted: true);
        note.Margin = new Padding(0, 0, 0, 8);
        note.TextAlign = ContentAlignment.MiddleCenter;
        // Wrap the note to the column width.
        note.MaximumSize = new Size(Inner(), 0);
        note.Width = Inner();
        stack.Controls.Add(note);
        var busyPanel = new BusyPanel { Height = 168, Width = Inner(), Glyph = IconKind.UsbKey };
        busyPanel.SetText(Loc.T("Touch your key when it blinks (twice)"));
        stack.Controls.Add(busyPanel);
        _host.ShowContent(stack);
        _host.SetFooter();
        // Keep the setup panel title + touch prompt fully visible.
        _host.FitHeight(240);
    }

    // ── Step 2: recovery phrase (copy + one challenge + save confirm) ──────

    private void ShowRecovery(bool wrong = false, bool closeWarning = false)
    {
        // Step 1's updater is dropped because its controls are gone; a later ShowForm would
        // rebuild step 1.
        _showCreateError = null;

        // Step 3 of 3. The initial message depends on the flags: an incorrect word takes
        // precedence over the close warning.
        _host.Configure(IconKind.Key, Loc.T("Write down your recovery phrase"), 3, 3);
        DarkField? answer = null;
        LabeledFieldRow? answerRow = null;

        var stack = Col();
        stack.ItemSpacing = 16;

        stack.Controls.Add(Copy.Body(
            Loc.T("This is the only way to unlock if you lose your CYDENIX Key. Write it on paper and keep it offline — don’t store it on your computer or photograph it."),
            muted: true));

        var grid = new RecoveryWordGrid(_words)
        {
            Width = Inner(),
            BackColor = Theme.Bg,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
        };
        stack.Controls.Add(grid);

        var copy = new FlatButton(Loc.T("Copy to Clipboard"), ButtonKind.Secondary, ButtonGlyph.RecoveryCopy)
        {
            Margin = Padding.Empty,
        };
        // The button is fixed at its preferred size. The layout handler below re-applies that size
        // whenever the text switches between the copy label and "Copied".
        copy.Size = copy.GetPreferredSize(Size.Empty);
        copy.MinimumSize = copy.Size;
        var copyRow = new FlowLayoutPanel
        {
            Width = Inner(),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            BackColor = Theme.Bg,
            Margin = Padding.Empty,
        };
        copyRow.Layout += (_, _) =>
        {
            var ps = copy.GetPreferredSize(Size.Empty);
            if (copy.MinimumSize != ps) copy.MinimumSize = ps;
            if (copy.Size != ps) copy.Size = ps;
        };
        copy.Location = new Point(0, 0);
        // Reverts the button text after 2000 ms; each click stops and restarts the timer, so
        // repeated clicks extend the "Copied" state. The timer is disposed along with the button.
        var copiedTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        copiedTimer.Tick += (_, _) =>
        {
            copiedTimer.Stop();
            copy.Text = Loc.T("Copy to Clipboard");
            copy.AccessibleName = copy.Text;
        };
        copy.Disposed += (_, _) => copiedTimer?.Dispose();
        copy.Click += (_, _) =>
        {
            // Each line is the 1-based position, a dot, then the word, joined with newlines.
            // Example: "1. alpha\n2. beta".
            Clipboard.SetText(string.Join("\n", _words.Select((w, i) => $"{i + 1}. {w}")));
            copy.Text = Loc.T("Copied");
            copy.AccessibleName = copy.Text;
            copiedTimer.Stop();
            copiedTimer.Start();
        };
        copyRow.Controls.Add(copy);
        stack.Controls.Add(copyRow);

        stack.Controls.Add(new ThemedLabel
        {
            Text = Loc.T("Verify: enter the word below"),
            Font = new Font(Theme.Body, FontStyle.Bold),
            ForeColor = Theme.Text,
            AutoSize = true,
            Margin = Padding.Empty,
        });

        // Only the first challenge index is asked for; index 0 is the fallback when no indices
        // were drawn.
        int idx = _challengeIndices.Length != 0 ? _challengeIndices[0] : 0;
        var lbl = new ThemedLabel
        {
            Text = Loc.F("Word #{0}:", idx + 1),
            ForeColor = Theme.Text,
            Font = Theme.Body,
            AutoSize = false,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 0, Theme.Px(this, 12), 0),
            TextAlign = ContentAlignment.MiddleLeft,
        };
        // The label width is measured from its text plus 12 while AutoSize is off, and AutoSize is
        // then switched on.
        int labelW = TextRenderer.MeasureText(lbl.Text, lbl.Font).Width + 12;
        lbl.Width = labelW;
        lbl.AutoSize = true;
        answer = new DarkField(password: false) { Dock = DockStyle.Fill, Margin = Padding.Empty, CenterRecoveryText = true };
        answerRow = new LabeledFieldRow(lbl, answer) { BackColor = Theme.Bg, Margin = Padding.Empty, Padding = Padding.Empty };
        stack.Controls.Add(answerRow);
        void ScrollAnswerToVisible()
        {
            // Scrolls only while the answer box has focus, so typing keeps the row visible without
            // pulling the view when focus is elsewhere.
            if (answer is not null && !answer.IsDisposed && answer.Inner.Focused)
            {
                _host.Body.ScrollControlIntoView(answerRow!);
            }
        }
        void ScrollAnswerAfterLayout()
        {
            if (IsHandleCreated)
            {
                // Deferred so the scroll uses the layout that follows the focus or text change.
                BeginInvoke((Action)ScrollAnswerToVisible);
            }
        }
        answer.Inner.GotFocus += (_, _) => ScrollAnswerAfterLayout();
        answer.Inner.TextChanged += (_, _) => ScrollAnswerAfterLayout();

        // The status slot reserves room for its longest notice so the layout stays put.
        var err = new ErrorLabel { ReservedLines = 2, ReservedText = Loc.T("Your CYDENIX Drive isn’t created until you verify the recovery phrase. Close again to cancel and discard it.") };
        // The status slot starts empty, then one initial message is chosen from the flags.
        err.Set(null);
        if (wrong)
        {
            err.Set(Loc.T("The word is incorrect. Please check again."));
        }
        else if (closeWarning)
        {
            err.Set(Loc.T("Your CYDENIX Drive isn’t created until you verify the recovery phrase. Close again to cancel and discard it."));
        }
        err.Margin = new Padding(0, 6, 0, 0);
        stack.Controls.Add(err);

        void SetStatus(string message)
        {
            // Shared by the wrong-word path, commit failures and the close warning. The answer is
            // refocused with its text selected so the user can retype straight away, and the
            // scroll to the message is deferred until after relayout.
            err.Set(message);
            _host.Relayout();
            answer!.Inner.Focus();
            answer.Inner.SelectAll();
            if (IsHandleCreated)
            {
                BeginInvoke(() =>
                {
                    if (!err.IsDisposed)
                    {
                        _host.Body.ScrollControlIntoView(err);
                    }
                });
            }
        }

        _showRecoveryError = SetStatus;

        stack.Width = Inner();
        _host.ShowContent(stack);

        var finish = new FlatButton(Loc.T("Finish"), ButtonKind.Primary);
        finish.Click += (_, _) =>
        {
            // The check ignores surrounding spaces and letter case. Example: " Apple " is accepted
            // for the stored word "apple".
            string entered = answer.Value.Trim().ToLowerInvariant();
            string expectedWord = _words[idx].ToLowerInvariant();
            if (entered == expectedWord)
            {
                // Declining the confirmation leaves the vault pending and the step unchanged.
                if (!ConfirmRecoverySaved())
                {
                    return;
                }
                var pending = _pending;
                _pending = null;  // committing (or handing back on failure) owns it now
                if (pending is not null)
                {
                    try
                    {
                        _registry.CommitCreate(pending);
                    }
                    catch (Exception ex)
                    {
                        // On failure the vault goes back into _pending, so a later close still
                        // warns and then discards it.
                        _pending = pending;
                        SetStatus(UserFacing.From(ex));
                        return;
                    }
                }
                // _pending is already null here, so the discard triggered by Close does nothing
                // and the committed vault stays.
                _onCreated?.Invoke();
                Close();
            }
            else
            {
                SetStatus(Loc.T("The word is incorrect. Please check again."));
            }
        };
        _host.SetFooter(finish);
        // Keep the recovery phrase grid and instruction block fully visible.
        _host.FitHeight(0);
        // Once a handle exists, focus and scrolling are deferred until after layout. Otherwise
        // they wait for the first Shown event, and the handler unsubscribes itself so it runs only
        // once.
        if (IsHandleCreated)
        {
            BeginInvoke((Action)(() =>
            {
                if (finish.IsDisposed)
                {
                    return;
                }
                finish.Focus();
                _host.Body.AutoScrollPosition = Point.Empty;
                // Scrolls to the status message only when a message was shown on entry.
                if (wrong || closeWarning)
                {
                    _host.Body.ScrollControlIntoView(err);
                }
            }));
        }
        else
        {
            EventHandler? onShown = null;
            onShown = (_, _) =>
            {
                Shown -= onShown!;
                BeginInvoke((Action)(() =>
                {
                    if (finish.IsDisposed)
                    {
                        return;
                    }
                    finish.Focus();
                    _host.Body.AutoScrollPosition = Point.Empty;
                    if (wrong || closeWarning)
                    {
                        _host.Body.ScrollControlIntoView(err);
                    }
                }));
            };
            Shown += onShown;
        }
        // Enter in the answer field triggers Finish.
        answer.Inner.PreviewKeyDown += (_, e) =>
        {
            // Marking Enter as an input key ensures the KeyDown handler below receives it.
            if (e.KeyCode == Keys.Enter)
            {
                e.IsInputKey = true;
            }
        };
        answer.Inner.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.Handled = true;
                // Suppressing the key press stops Enter from also reaching the text box as a
                // character before Finish runs.
                e.SuppressKeyPress = true;
                finish.PerformClick();
            }
        };

        void FitWordCheckInputs()
        {
            int w = stack.ClientSize.Width;
            // Uses the fixed column width until the column has a real client width, so the answer
            // row spans the column.
            answerRow!.Width = w > 0 ? w : Inner();
        }

        stack.SizeChanged += (_, _) => FitWordCheckInputs();
        FitWordCheckInputs();
    }

    // ── The save confirmation (dark wizard dialog) ──────────────────────────

    /// <summary>
    /// Asks whether the recovery phrase has been saved — mandatory before the
    /// drive is created. "Done" confirms and enables the drive.
    /// </summary>
    private static bool ConfirmRecoverySaved() =>
        ConfirmDialog.Rich(
            Loc.T("Save your recovery phrase"),
            IconKind.Key,
            new[]
            {
                (ConfirmDialog.Style.Note, Loc.T("Your Recovery Phrase is the only way to unlock your CYDENIX Drive if you lose your CYDENIX Key.")),
                (ConfirmDialog.Style.Body, Loc.T("This is the only time your recovery phrase will be shown.")),
                (ConfirmDialog.Style.Bold, Loc.T("Have you saved your recovery phrase?")),
            },
            new[]
            {
                (Loc.T("Done"), ButtonKind.Primary),
                (Loc.T("Not yet"), ButtonKind.Secondary),
            }) == 0;


    /// <summary>
    /// Each step gets a fresh column on the theme background, which ShowContent then displays.
    /// </summary>
    private static ContentColumn Col() => new() { BackColor = Theme.Bg };

    // The content column width.
    private static int Inner() => 496;
}
