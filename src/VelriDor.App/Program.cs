using System.Runtime.Versioning;
using VelriDor.App.Screens;

namespace VelriDor.App;

[SupportedOSPlatform("windows")]
static class Program
{
    [STAThread]
    static void Main()
    {
        // WinForms baseline font + DPI awareness.
        ApplicationConfiguration.Initialize();
        // Settings load before the single-instance check, so a second copy can still theme its
        // "already running" dialog.
        var settings = AppSettings.Load();
        Loc.Init();
        // Window chrome per the saved theme, before any screen exists.
        Ui.Theme.Apply(Ui.Theme.Parse(settings.Appearance), false);
        // The "Local\" prefix scopes the mutex to this session, so each signed-in user can run one
        // copy. The using keeps it owned until Run returns.
        using var mutex = new Mutex(true, "Local\\CYDENIX-SingleInstance", out bool first);
        if (!first)
        {
            ConfirmDialog.Info("CYDENIX", Loc.T("CYDENIX is already running. Open it from the system tray."));
            return;
        }
        Application.Run(new TrayContext());
    }
}
