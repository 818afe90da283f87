using System.Runtime.Versioning;
using VelriDor.App.Ui;

namespace VelriDor.App.Screens;

// In-app confirmation dialogs. Built on the same
// themed AppWindow as the wizards, with a Cancel button bound to Escape.
[SupportedOSPlatform("windows")]
internal static class ConfirmDialog
{
    public static bool Destructive(string title, string message, string confirmTitle)
    {
        using var w = new AppWindow();
        var host = Chrome(w, title, message, IconKind.Trash);
        var confirmed = false;
        var confirm = new FlatButton(confirmTitle, ButtonKind.Danger);
        var cancel = new FlatButton(Loc.T("Cancel"), ButtonKind.Secondary);
        confirm.Click += (_, _) => { confirmed = true; w.Close(); };
        cancel.Click += (_, _) => w.Close();
        BindEscape(w);
        host.SetFooter(confirm, cancel);
        w.ShowDialog();
        // Only the confirm button sets this, so Escape, Cancel and closing the window all return
        // false.
        return confirmed;
    }

    /// <summary>
    /// Cancel also covers an Escape close, not just the Cancel button.
    /// </summary>
    public enum RemoveChoice { KeepFiles, DeleteFiles, Cancel }

    // Remove Drive's three-way dialog: keep the files, cancel, or delete them.
    public static RemoveChoice RemoveVault(string title) => Rich(title, IconKind.Trash,
        new[]
        {
            (Style.Heading, Loc.T("Keep files")),
            (Style.Body, Loc.T("Removes this drive from CYDENIX but keeps the encrypted folder. Registered CYDENIX Keys remain intact. To use it again, select Add existing CYDENIX Drive.")),
            (Style.Heading, Loc.T("Delete files")),
            (Style.Body, Loc.T("Permanently deletes the encrypted folder.")),
        },
        (Loc.T("Keep Files"), ButtonKind.Primary),
        (Loc.T("Cancel"), ButtonKind.Secondary),
        (Loc.T("Delete Files"), ButtonKind.Danger)) switch
    {
        0 => RemoveChoice.KeepFiles,
        2 => RemoveChoice.DeleteFiles,
        _ => RemoveChoice.Cancel,
    };

    public static bool Confirm(string title, string message, string confirmTitle, string cancelTitle)
    {
        using var w = new AppWindow();
        var host = Chrome(w, title, message, IconKind.Brand);
        var confirmed = false;
        var confirm = new FlatButton(confirmTitle, ButtonKind.Primary);
        var cancel = new FlatButton(cancelTitle, ButtonKind.Secondary);
        confirm.Click += (_, _) => { confirmed = true; w.Close(); };
        cancel.Click += (_, _) => w.Close();
        BindEscape(w);
        host.SetFooter(confirm, cancel);
        w.ShowDialog();
        return confirmed;
    }

    public static void Info(string title, string message)
    {
        using var w = new AppWindow();
        var host = Chrome(w, title, message, IconKind.Brand);
        var ok = new FlatButton(Loc.T("OK"), ButtonKind.Primary);
        ok.Click += (_, _) => w.Close();
        BindEscape(w);
        host.SetFooter(ok);
        w.ShowDialog();
    }

    public enum Style { Heading, Body, Note, Bold }

    // Multi-line body: one label per block, styled by its kind.
    // Returns the index of the button clicked (Escape closes without a pick → -1).
    public static int Rich(string title, IconKind icon,
        (Style Style, string Text)[] blocks, params (string Label, ButtonKind Kind)[] buttons)
    {
        using var w = new AppWindow();
        var host = new WizardHost(w);
        host.Configure(icon, title);
        var content = new ContentColumn { Width = 496 };
        var first = true;
        foreach (var (style, text) in blocks)
        {
            var lbl = Copy.Body(text, muted: style == Style.Note);
            lbl.Font = style switch
            {
                Style.Heading or Style.Bold => Theme.BodyBold,
                Style.Note => Theme.Caption,
                _ => Theme.Body,
            };
            // The first block gets no top gap; headings and bold blocks get 14 px above them and
            // other blocks 6 px, so sections read as groups.
            lbl.Margin = new Padding(0, first ? 0 : (style is Style.Heading or Style.Bold ? 14 : 6), 0, 0);
            content.Controls.Add(lbl);
            first = false;
        }
        host.ShowContent(content);
        host.FitHeight(0);

        // Stays -1 when the window closes by Escape or the title bar, so callers must treat any
        // unmatched index as no choice.
        var picked = -1;
        var actions = new FlatButton[buttons.Length];
        for (var i = 0; i < buttons.Length; i++)
        {
            var idx = i;
            actions[i] = new FlatButton(buttons[i].Label, buttons[i].Kind);
            // Each lambda captures idx, a per-iteration copy; capturing i directly would make
            // every button report buttons.Length.
            actions[i].Click += (_, _) => { picked = idx; w.Close(); };
        }
        BindEscape(w);
        host.SetFooter(actions);
        w.ShowDialog();
        return picked;
    }

    private static WizardHost Chrome(AppWindow w, string title, string message, IconKind icon)
    {
        var host = new WizardHost(w);
        host.Configure(icon, title);
        var content = Copy.Body(message);
        host.ShowContent(content);
        // Reserves at least 100 px of body so a one-line message doesn't collapse the window;
        // taller text uses its preferred height.
        host.FitHeight(Math.Max(100, content.PreferredSize.Height));
        return host;
    }

    private static void BindEscape(Form w)
    {
        // The zero-size button exists only to give the form a CancelButton, so Escape closes it
        // with DialogResult.Cancel and no Click handler runs; callers then see their "not picked"
        // value. It stays visible, out of the tab order, because a hidden button ignores Escape.
        var esc = new Button { DialogResult = DialogResult.Cancel, Size = Size.Empty, TabStop = false };
        w.CancelButton = esc;
        w.Controls.Add(esc);
    }
}
