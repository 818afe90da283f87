using System.Runtime.Versioning;

namespace VelriDor.App.Ui;

/// <summary>
/// Rasterises the product mark to a notification-area icon (white on green when unlocked).
/// </summary>
[SupportedOSPlatform("windows")]
internal static class TrayGlyph
{
    /// <summary>
    /// Forwards to BrandIcons; the flag selects the unlocked variant.
    /// </summary>
    public static Icon Create(bool unlocked) => BrandIcons.CreateTrayIcon(unlocked);
}
