/*
 * Collects a decoy password twice, checks it, and hands it to AppRegistry.SetDecoyPassword for
 * this vault entry. The same WizardHost is reconfigured through four views: the form, a busy view
 * while the call runs on a background task, and then a done view or a failure view. Once Save
 * passes validation, the fields are cleared and the footer is emptied, so the password is held
 * only in a local variable until the task completes. If the window is closed during the task, the
 * result view is not shown.
 */
using System;
using System.Drawing;
using System.Runtime.Versioning;
using System.Windows.Forms;
using VelriDor.App.Ui;
using VelriDor.Ldfs;

namespace VelriDor.App.Screens;

/// <summary>
/// Sets the per-vault decoy password. Unlocking with it leads to a second, decoy vault
/// instead of the drive.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class SetDecoyPasswordForm : AppWindow
{
    private readonly WizardHost _host;
    private readonly VaultEntry _entry;
    private readonly AppRegistry _registry;

    public SetDecoyPasswordForm(AppRegistry registry, VaultEntry entry)
    {
        _registry = registry;
        _entry = entry;
        _host = new WizardHost(this);
        ShowForm();
        FormClosed += (_, _) => { };
    }

    private void ShowForm()
    {
        _host.Configure(IconKind.Masks, Loc.T("Set decoy password"));
        var content = Column();

        content.Controls.Add(Copy.Body(Loc.T(
            "CYDENIX lets you create a decoy drive in case you’re forced to unlock your CYDENIX Drive against your wishes. You can open the decoy drive instead, which contains decoy files."), muted: true));

        var p1 = new DarkField(password: true) { Width = InnerWidth() - 4, Margin = new Padding(0, 12, 0, 8) };
        var p2 = new DarkField(password: true) { Width = InnerWidth() - 4 };
        // Placeholders, not sibling labels: the field is one bordered box (see DarkField).
        p1.Placeholder = Loc.T("Decoy drive password");
        p2.Placeholder = Loc.T("Confirm password");
        // The numbers in the hint are passed as literals, separately from the
        // DecoyVault.IsAcceptablePassword check that Save runs.
        Label hint = new()
        {
            Text = Loc.F(
                "Your password must be at least {0} characters long. We recommend using {1} characters for better security. Don’t reuse your PIN for the real drive.",
                4, 8)
                + " " + Loc.T("Setting a new password will erase all files on your decoy drive."),
            ForeColor = Theme.Muted,
            Font = Theme.Caption,
            AutoSize = true,
            MaximumSize = new Size(InnerWidth(), 0),
            Margin = new Padding(0, 8, 0, 0),
        };
        var err = new ErrorLabel();

        content.Controls.Add(p1);
        content.Controls.Add(p2);
        content.Controls.Add(hint);
        content.Controls.Add(err);
        _host.ShowContent(content);
        _host.FitHeight(bodyMin: 250);

        var save = new FlatButton(Loc.T("Save"), ButtonKind.Primary);
        var cancel = new FlatButton(Loc.T("Cancel"), ButtonKind.Secondary);
        cancel.Click += (_, _) => Close();
        save.Click += async (_, _) =>
        {
            // Length is checked before the match, so a short pair that also differs reports only
            // the length error.
            if (!DecoyVault.IsAcceptablePassword(p1.Value))
            {
                err.Set(Loc.F("At least {0} characters.", 4));
                return;
            }
            if (p1.Value != p2.Value)
            {
                err.Set(Loc.T("The two passwords don’t match."));
                return;
            }
            // The password is copied to a local and both fields are emptied before the busy view
            // replaces them, so the text no longer sits in the controls while the work runs.
            var pwd = p1.Value;
            p1.Value = p2.Value = "";
            // The busy view is shown before the call, and SetDecoyPassword runs on a background task
            // so the view paints; a window closed meanwhile shows nothing more.
            ShowWorking();
            try
            {
                // The await resumes on the UI thread, so the views shown after it can touch
                // controls directly.
                await Task.Run(() => _registry.SetDecoyPassword(_entry, pwd));
                // IsDisposed covers the case where the window was closed while the task ran.
                if (!IsDisposed) ShowDone();
            }
            catch (Exception ex)
            {
                if (!IsDisposed) ShowFailed(UserFacing.From(ex));
            }
        };

        // Esc closes through the zero-size cancel button.
        CancelButton = UnlockForm.DummyCancel(this);
        _host.SetFooter(save, cancel);
        Shown += (_, _) => p1.Inner.Focus();
    }

    private void ShowWorking()
    {
        _host.Configure(IconKind.Masks, Loc.T("Set decoy password"));
        _host.ShowBusy(Loc.T("Preparing the decoy drive…"));
        // The footer is set with no buttons, so there is no Save or Cancel to press while the task
        // runs.
        _host.SetFooter();
        _host.FitHeight(bodyMin: 150);
    }

    private void ShowDone()
    {
        _host.Configure(IconKind.Check, Loc.T("Decoy drive ready"));
        var content = Column();
        content.Controls.Add(Copy.Body(Loc.T("Use the decoy password to unlock the decoy drive, and your real password to unlock your CYDENIX Drive."), muted: false));
        var list = Copy.Body(Loc.T("Your decoy drive password is linked to this CYDENIX Drive.\n\nSet it once and use it with any key registered to this drive to access your decoy drive."), muted: false);
        list.Margin = new Padding(0, 8, 0, 0);
        content.Controls.Add(list);
        var fill = Copy.Body(Loc.T("Put some believable files on it now. An empty decoy drive isn’t convincing."), muted: true);
        fill.Margin = new Padding(0, 8, 0, 0);
        content.Controls.Add(fill);
        _host.ShowContent(content);

        var done = new FlatButton(Loc.T("Done"), ButtonKind.Primary);
        done.Click += (_, _) => Close();
        _host.SetFooter(done);
        _host.FitHeight(bodyMin: 200);
    }

    private void ShowFailed(string message)
    {
        _host.Configure(IconKind.Warn, Loc.T("Couldn’t set decoy password"));
        _host.ShowContent(Copy.Body(message, muted: false));
        var ok = new FlatButton(Loc.T("OK"), ButtonKind.Primary);
        ok.Click += (_, _) => Close();
        _host.SetFooter(ok);
        _host.FitHeight(bodyMin: 120);
    }

    /// <summary>
    /// Top-down, non-wrapping and auto-sized, so each added control stacks under the last at its
    /// own height.
    /// </summary>
    private static FlowLayoutPanel Column() => new()
    {
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoSize = true,
        BackColor = Theme.Bg,
    };

    /// <summary>
    /// Fixed content width, used for the fields (less 4) and as the hint's wrap limit.
    /// </summary>
    private static int InnerWidth() => 496;
}
