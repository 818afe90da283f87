/*
 * Computes where each part of a tray menu row is drawn and how wide rows must be, with every
 * length passed through Theme.Px. One shared instance serves every menu. IconBounds, CaptionBounds
 * and TrailingBounds lay out a single item inside its current size. ItemWidth and Columns measure
 * text to find the width a row or a whole menu needs. The caption column takes whatever width is
 * left once the fixed margins, the icon and any shortcut are placed.
 */
using System.Runtime.Versioning;

namespace VelriDor.App.Ui;

/// <summary>
/// The tray menu's row geometry: left margin, icon column, caption, optional shortcut, submenu
/// arrow and right margin, all scaled from 96-dpi units.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class TrayMenuMetrics
{
    private static readonly TrayMenuMetrics Shared = new();

    /// <summary>
    /// The owner is ignored, so every menu gets the same metrics.
    /// </summary>
    public static TrayMenuMetrics For(ToolStrip? owner) => Shared;

    public int Px(int value) => Theme.Px(value);

    public Font TextFont => Theme.Menu;
    public int RowHeight => Px(32);
    public int Left => Px(12);
    public int Right => Px(10);
    public int ArrowWidth => Px(12);
    /// <summary>
    /// Never thinner than 1.5, and grows with Theme.Scale above 1.
    /// </summary>
    public float Stroke => Math.Max(1.5f, 1.5f * Theme.Scale);
    private int IconSize => Px(16);
    private int IconGap => Px(10);
    private int ShortcutGap => Px(24);

    /// <summary>
    /// Vertically centred in the row; for example, a 32-high row with a 16 icon gives a top of 8.
    /// </summary>
    public Rectangle IconBounds(ToolStripItem item) => new(Left, (item.Height - IconSize) / 2, IconSize, IconSize);

    public int ShortcutWidth(ToolStripMenuItem item) =>
        string.IsNullOrEmpty(item.ShortcutKeyDisplayString) ? 0 : TextRenderer.MeasureText(item.ShortcutKeyDisplayString, TextFont, Size.Empty, TextFormatFlags.NoPadding).Width;

    /// <summary>
    /// NoPrefix measures an '&amp;' as a visible character rather than a mnemonic marker; a null
    /// Text measures as empty.
    /// </summary>
    private int CaptionWidth(ToolStripItem item) => TextRenderer.MeasureText(item.Text ?? "", TextFont, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;

    /// <summary>The shortcut column at the trailing edge, before the arrow column.</summary>
    public Rectangle TrailingBounds(ToolStripMenuItem item)
    {
        var width = ShortcutWidth(item);
        // The column ends where the arrow column starts, just before the right margin.
        return new Rectangle(item.Width - Right - ArrowWidth - width, 0, width, item.Height);
    }

    public Rectangle CaptionBounds(ToolStripItem item)
    {
        var left = Left + IconSize + IconGap;
        // The gap is added only when there is shortcut text, so rows without one give the caption
        // that space.
        var shortcut = item is ToolStripMenuItem m && ShortcutWidth(m) > 0 ? ShortcutWidth(m) + ShortcutGap : 0;
        // Max keeps the width at least 1 on a narrow item. Unscaled example: width 200 with a
        // 40-wide shortcut gives left 38 and width 200-38-10-12-(40+24) = 76.
        return new Rectangle(left, 0, Math.Max(1, item.Width - left - Right - ArrowWidth - shortcut), item.Height);
    }

    public int ItemWidth(ToolStripItem item)
    {
        var shortcut = item is ToolStripMenuItem m && ShortcutWidth(m) > 0 ? ShortcutWidth(m) + ShortcutGap : 0;
        // The extra Px(16) is slack between the caption and the trailing columns, matching
        // Columns.
        return Left + IconSize + IconGap + CaptionWidth(item) + shortcut + Px(16) + ArrowWidth + Right;
    }

    /// <summary>The widest caption and shortcut among the menu's rows, and the row width they need.</summary>
    public (int Caption, int Shortcut, int Width) Columns(ToolStrip owner)
    {
        int caption = 0, shortcut = 0, headers = 0;
        foreach (ToolStripItem item in owner.Items)
        {
            // Headers only set a lower bound on the width and add nothing to the caption or
            // shortcut columns.
            if (item is MenuHeaderItem header) { headers = Math.Max(headers, header.NaturalWidth); continue; }
            if (item is ToolStripSeparator) continue;
            caption = Math.Max(caption, CaptionWidth(item));
            if (item is ToolStripMenuItem m) shortcut = Math.Max(shortcut, ShortcutWidth(m));
        }
        // With no items this is just the fixed margins, icon, gap, slack and arrow.
        var width = Left + IconSize + IconGap + caption + (shortcut > 0 ? shortcut + ShortcutGap : 0) + Px(16) + ArrowWidth + Right;
        return (caption, shortcut, Math.Max(width, headers));
    }
}
