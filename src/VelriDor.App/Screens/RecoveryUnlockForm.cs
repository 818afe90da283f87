using System.Drawing;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows.Forms;
using VelriDor.App.Ui;
using VelriDor.Core;

namespace VelriDor.App.Screens;

/// <summary>
/// Unlocks the drive using the 24-word Recovery phrase that was written down at creation.
///
/// Every cell is the same password-masked ("dotted") field. Space moves on to the next box and
/// Backspace in an empty box moves back. Pasting a whole phrase into one box spreads the words
/// over that box and the ones after it.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class RecoveryUnlockForm
{
    /// <summary>
    /// Fixed length of a recovery phrase; sizes the field array, every loop over the grid and the
    /// bounds check in FocusField.
    /// </summary>
    private const int WordCount = 24;

    /// <summary>
    /// Prompts for all 24 words. <paramref name="verify"/> receives the normalized words;
    /// it returns true if the phrase unlocks the vault. Returns the words, or null if cancelled.
    /// </summary>
    public static string[]? Prompt(string? vaultLabel, System.Func<string[], bool> verify)
    {
        using var w = new AppWindow();
        var host = new WizardHost(w);
        host.Configure(IconKind.Key, Loc.T("Unlock CYDENIX Drive with recovery phrase"));

        // ---- content -------------------------------------------------------------------------
        const int innerWidth = 496;
        var col = new ContentColumn { BackColor = Theme.Bg };
        col.Controls.Add(Copy.Body(Loc.T("Enter the 24 recovery words you wrote down. You can paste the whole phrase into the first box."), muted: true));

        var fields = new DarkField[WordCount];
        var grid = new RecoveryInputGrid { Width = innerWidth, BackColor = Theme.Bg, Margin = new Padding(0, 12, 0, 0), Padding = Padding.Empty };
        for (int i = 0; i < WordCount; i++)
        {
            // Copy of the loop index so the GotFocus lambda scrolls to this cell, not to the value
            // i holds after the loop ends.
            int n = i;
            var num = new ThemedLabel { Muted = true, Text = $"{n + 1}.", ForeColor = Theme.Muted, Font = Theme.Body, AutoSize = false, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 4, 0) };
            // One cell = number label plus its field.
            var cell = new LabeledFieldRow(num, fields[n] = new DarkField(password: true) { TabIndex = 0, CenterRecoveryText = true });
            fields[n].Inner.Font = Theme.Mono;
            cell.TabIndex = n;
            cell.AutoSize = false;
            // Label width is set to the word count constant, 24, not to a measured text width.
            cell.LabelWidth = WordCount;
            grid.Controls.Add(cell);
            // Once a cell is the focus target its whole label+field row scrolls into view.
            fields[n].Inner.GotFocus += (_, _) => host.Body.ScrollControlIntoView(cell);
        }
        col.Controls.Add(grid);

        var err = new ErrorLabel { Margin = new Padding(0, 8, 0, 0) };
        col.Controls.Add(err);

        // Wire next-field focus after the controls exist. TextChanged catches typed spaces and
        // paste that did not go through KeyDown.
        for (int i = 0; i < WordCount; i++)
        {
            int idx = i;
            var tb = fields[i].Inner;
            tb.TextChanged += (_, _) =>
            {
                // Only text holding whitespace can be a multi-word paste; a single word typed into
                // a box is left alone.
                if (tb.Text.Any(char.IsWhiteSpace))
                {
                    var words = Bip39.ParsePhrase(tb.Text);
                    // One word means the text only gained stray spaces, so nothing is spread;
                    // PourPhrase rewrites this box too, which fires TextChanged again with text
                    // that has no spaces.
                    if (words.Length > 1)
                    {
                        // Words beyond the last box are dropped: pasting 5 words at box 22 fills
                        // boxes 22 and 23 (indexes) and discards the other 3.
                        int last = PourPhrase(idx, words);
                        if (last + 1 < WordCount) FocusField(last + 1);
                    }
                }
            };
            tb.KeyDown += (_, e) =>
            {
                // Ctrl+V and Shift+Insert are both caught so a multi-word clipboard never lands
                // whole in one masked box.
                if ((e.Control && e.KeyCode == Keys.V) || (e.Shift && e.KeyCode == Keys.Insert))
                {
                    // When the clipboard holds one word or none, the key is not suppressed and the
                    // box pastes normally.
                    if (TryPourClipboard(idx))
                    {
                        e.Handled = e.SuppressKeyPress = true;
                        return;
                    }
                }
                else if (e.KeyCode == Keys.Space)
                {
                    // The space is swallowed so it never enters the box; on the last box
                    // FocusField ignores index 24 and focus stays put.
                    e.Handled = e.SuppressKeyPress = true;
                    FocusField(idx + 1);
                }
                else if (e.KeyCode == Keys.Back && tb.TextLength == 0 && idx > 0)
                {
                    // Backspace is suppressed so it does not also delete a character from the
                    // previous word.
                    e.Handled = e.SuppressKeyPress = true;
                    FocusField(idx - 1);
                    // Caret goes to the end of the previous word, replacing the select-all that
                    // FocusField just applied.
                    fields[idx - 1].Inner.SelectionStart = fields[idx - 1].Value.Length;
                }
            };
        }
        col.Width = innerWidth;
        host.ShowContent(col);
        host.FitHeight(0);

        // ---- footer --------------------------------------------------------------------------
        string[]? result = null;
        var ok = new FlatButton(Loc.T("Unlock"), ButtonKind.Primary);
        // Every cell must hold a word before the phrase is checked.
        void TryUnlock()
        {
            err.Set(null);
            var normalized = new string[WordCount];
            for (int i = 0; i < WordCount; i++)
            {
                // Each box is parsed on its own; a box holding several words is joined with no
                // separator into one entry, so the count stays at 24.
                var words = Bip39.ParsePhrase(fields[i].Value);
                // Stops at the first empty box and focuses it; later boxes are not checked.
                if (words.Length == 0) { err.Set(Loc.T("Please enter all 24 words.")); FocusField(i); return; }
                normalized[i] = string.Join("", words);
            }
            // The window stays open on a wrong phrase so the user can correct single words.
            if (!verify(normalized)) { err.Set(Loc.T("Some words are incorrect. Please check again.")); return; }
            result = normalized;
            w.Close();
        }

        // Enter in any field presses Unlock.
        foreach (var f in fields)
            f.Inner.PreviewKeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) e.IsInputKey = true; };
        // PreviewKeyDown marks Enter as an input key so the box itself gets KeyDown for it, and
        // this handler can press Unlock.
        KeyEventHandler keys = (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; ok.PerformClick(); } };
        foreach (var f in fields)
            f.Inner.KeyDown += keys;

        var cancel = new FlatButton(Loc.T("Cancel"), ButtonKind.Secondary);
        var reveal = new FlatButton(Loc.T("Show words"), ButtonKind.Ghost);
        bool shown = false;
        void SetReveal(bool show)
        {
            shown = show;
            // One switch for every box; the boxes are never masked in some and shown in others.
            foreach (var f in fields) f.Inner.UseSystemPasswordChar = !show;
            // The button names the action it would take.
            reveal.Text = Loc.T(shown ? "Hide words" : "Show words");
            // The label length changes between states, so the button is resized to fit its new
            // text.
            reveal.Size = reveal.GetPreferredSize(Size.Empty);
            reveal.Invalidate();
        }
        EventHandler onReveal = (_, _) => SetReveal(!shown);
        reveal.Click += onReveal;
        // Esc cancels through a zero-size button.
        w.CancelButton = UnlockForm.DummyCancel(w);
        ok.Click += (_, _) => TryUnlock();
        cancel.Click += (_, _) => w.Close();

        host.SetFooter(ok, cancel, reveal);
        w.Shown += (_, _) => fields[0].Inner.Focus();

        w.ShowDialog();
        // Stays null unless verify accepted the phrase; closing by Cancel, Esc or the title bar
        // gives null.
        return result;

        // Fills the grid from `start`, one word per box, up to the fixed 24.
        int PourPhrase(int start, string[] words)
        {
            int lastFilled = start;
            for (int i = 0; i < words.Length && start + i < WordCount; i++)
            {
                lastFilled = start + i;
                fields[lastFilled].Value = words[i];
            }
            return lastFilled;
        }
        // Pastes a multi-word clipboard phrase across the grid, starting at the focused cell.
        bool TryPourClipboard(int idx)
        {
            // False here lets the keystroke fall through to the box's own paste.
            if (!Clipboard.ContainsText()) return false;
            var pieces = Bip39.ParsePhrase(Clipboard.GetText());
            // A single word is left to the normal paste.
            if (pieces.Length <= 1) return false;
            int last = PourPhrase(idx, pieces);
            // A paste replaces earlier input, so an old error no longer applies.
            err.Set(null);
            if (last + 1 < WordCount) FocusField(last + 1);
            else
            {
                // Last cell filled: put the caret after its word.
                fields[last].Inner.Focus();
                fields[last].Inner.SelectionStart = fields[last].Value.Length;
            }
            return true;
        }
        void FocusField(int i)
        {
            // Out-of-range indexes are ignored, so callers may pass idx+1 or idx-1 without
            // checking.
            if (i < 0 || i >= WordCount) return;
            fields[i].Inner.Focus();
            fields[i].Inner.SelectAll();
        }
    }
}
