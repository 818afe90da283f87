using System.Runtime.Versioning;

namespace VelriDor.App;

/// <summary>Balloon notifications from the tray icon.</summary>
[SupportedOSPlatform("windows")]
internal static class BrandNotifications
{
    /// <summary>
    /// Shows a balloon tip for <paramref name="ms"/> milliseconds. WinForms' balloon tips take only
    /// the standard tip icons, so the brand <paramref name="icon"/> is not drawn in the tip itself.
    /// </summary>
    public static void Show(NotifyIcon tray, Icon icon, int ms, string title, string text)
    {
        if (tray.Visible) tray.ShowBalloonTip(ms, title, text, ToolTipIcon.None);
    }
}
