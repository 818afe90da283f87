/*
 * Creates the locked or unlocked notification-area icon by passing only that flag to
 * BrandIcons.CreateTrayIcon.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.Versioning;

namespace VelriDor.App.Ui;

/// <summary>Notification-area icon: a CYDENIX keyhole shield.</summary>
public static class TrayGlyph
{
    [SupportedOSPlatform("windows")]
    public static Icon Create(bool unlocked)
        => BrandIcons.CreateTrayIcon(unlocked);
}
