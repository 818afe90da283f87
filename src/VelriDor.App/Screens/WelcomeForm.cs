using VelriDor.App.Ui;

namespace VelriDor.App.Screens;

/// <summary>The first-run window: create a new CYDENIX Drive or add one that already exists.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WelcomeForm : AppWindow
{
    public WelcomeForm(Action onCreate, Action onAddExisting)
    {
        var host = new WizardHost(this);
        host.Configure(IconKind.Brand, Loc.F("Welcome to {0}", AppName));
        var content = new ContentColumn { ItemSpacing = 8 };
        content.Controls.Add(Copy.Body(Loc.T("CYDENIX keeps your files in an encrypted drive that opens with your CYDENIX Key."), muted: false));
        content.Controls.Add(Copy.Body(Loc.T("Create a new CYDENIX Drive, or add one you already have. CYDENIX keeps running in the system tray.")));
        host.ShowContent(content);

        // The window closes first, so the next screen opens on its own.
        var create = new FlatButton(Loc.T("Create new CYDENIX Drive"), ButtonKind.Primary);
        create.Click += (_, _) => { Close(); onCreate(); };
        var add = new FlatButton(Loc.T("Add existing CYDENIX Drive"), ButtonKind.Secondary);
        add.Click += (_, _) => { Close(); onAddExisting(); };
        host.SetFooter(create, add);
        host.FitHeight(120);
    }
}
