/*
 * Builds the About window. A WizardHost supplies the brand header and footer, and a top-down,
 * auto-sized column carries the version line and two muted notes. ShowContent and SetFooter come
 * before FitHeight, because FitHeight measures the single body child for the height and sums the
 * footer buttons for the width.
 */
using System.Windows.Forms;
using VelriDor.App.Ui;

namespace VelriDor.App.Screens;

/// <summary>
/// A plain message window: the program's name, version and brief description, over the shared
/// wizard chrome so its size is content-driven like every other window.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class AboutForm : AppWindow
{
    public AboutForm()
    {
        var host = new WizardHost(this);
        host.Configure(IconKind.Brand, AppName);

        var versionText = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        var content = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            BackColor = Theme.Bg
        };
        content.Controls.Add(Copy.Body(Loc.F("Windows version {0}", versionText)));
        var info = Copy.Body(Loc.T("An encrypted virtual drive unlocked with your CYDENIX Key."), muted: true);
        // The top margins separate the notes: 8 under the version line, 16 before the library
        // credit, and 4 between that credit and the line under it.
        info.Margin = new Padding(0, 8, 0, 0);
        content.Controls.Add(info);
        var appRev = Copy.Body(Loc.T("Drive mounting uses Dokan (Dokany), Copyright (c) 2007 Kenji Morita"), muted: true);
        appRev.Margin = new Padding(0, 16, 0, 0);
        content.Controls.Add(appRev);
        var appRevUrl = Copy.Body("https://github.com/dokan-dev/dokany", muted: true);
        appRevUrl.Margin = new Padding(0, 4, 0, 0);
        content.Controls.Add(appRevUrl);

        host.ShowContent(content);
        var close = new FlatButton(Loc.T("Close"), ButtonKind.Primary);
        close.Click += (_, _) => Close();
        host.SetFooter(close);
        // 200 is only a floor for the body; the host grows the window when the column's measured
        // height is larger.
        host.FitHeight(200);
    }
}
