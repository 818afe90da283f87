/*
 * Paints themed tool-strip drop-down menus on top of ToolStripProfessionalRenderer: one flat panel
 * fill, a rounded hover pill per item, a drawn check or action glyph in the left icon column,
 * caption and shortcut text, inset separators and a drawn chevron for submenus. All geometry comes
 * from TrayMenuMetrics.For on the item's owner, so the icon, caption and trailing areas line up
 * across the overrides. The nested colour table hands the same theme colours to whatever the base
 * renderer still paints itself. Checks are drawn during the item background pass, which is why the
 * base check pass does nothing.
 */
using System.Runtime.Versioning;

namespace VelriDor.App.Ui;

/// <summary>
/// Renders the tray/checklist context menu the way the Cursor editor does:
/// a flat dark panel, a muted accent-tinted hover pill, a single accent check
/// for checkable items and a chevron for submenus. Every state colour (panel,
/// selection, border, separator, text) is emitted too, so the non-visual parts
/// are themed as well.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class CursorMenuRenderer : ToolStripProfessionalRenderer
{
    /// <summary>
    /// The custom colour table is passed to the base class so that any part it still paints uses
    /// theme colours, and RoundedEdges is turned off so the base class adds no rounded corners.
    /// </summary>
    public CursorMenuRenderer() : base(new Table())
    {
        RoundedEdges = false;
    }

    /// <summary>
    /// The whole affected area gets one solid fill, with no gradient from the base renderer.
    /// </summary>
    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        using var fill = new SolidBrush(Theme.MenuBg);
        e.Graphics.FillRectangle(fill, e.AffectedBounds);
    }

    /// <summary>No 1px ring: the window's own corner mask provides the edge.</summary>
    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
    }

    /// <summary>
    /// Paints the hover pill first and then the check or action glyph, so the glyph always sits on
    /// top of the pill.
    /// </summary>
    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        // Only an item that is both hovered and enabled gets a pill, so a disabled row never looks
        // clickable.
        if (e.Item.Selected && e.Item.Enabled)
        {
            var g = e.Graphics;
            var metrics = TrayMenuMetrics.For(e.Item.Owner);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var left = metrics.Px(4);
            var top = metrics.Px(2);
            var right = e.Item.Width - metrics.Px(4);
            var bottom = e.Item.Height - metrics.Px(2);
            if (e.Item.Owner is { } owner)
            {
                // The item's own inset is measured in item coordinates. Clamping it against the
                // owner's client area keeps a 4px gap from the panel edges even when the item is
                // offset or wider than the panel. For example, at 1:1 scale, with an item at x=10,
                // 200 wide, in a 200-wide panel, left stays 4 and right becomes min(196, 186) =
                // 186.
                left = Math.Max(left, metrics.Px(4) - e.Item.Bounds.Left);
                right = Math.Min(right, owner.ClientSize.Width - metrics.Px(4) - e.Item.Bounds.Left);
            }
            var pill = Rectangle.FromLTRB(left, top, right, bottom);
            // A pill smaller than 12px in either direction is not drawn at all, which avoids
            // drawing a shape too small for its corner radius.
            if (pill.Width < 12 || pill.Height < 12) return;
            using var path = Theme.RoundRect(pill, metrics.Px(6));
            // An action item with the trash glyph hovers in the danger colour. The glyph and text
            // branches below switch to white for that case so they stay readable on it.
            using var fill = new SolidBrush(e.Item is MenuActionItem { Glyph: MenuActionGlyph.Trash }
                ? Theme.Danger
                : Theme.MenuHover);
            g.FillPath(fill, path);
        }

        // A checked menu item shows only the check. An action item shows only its glyph, whose
        // colour follows the same disabled, hovered and normal order as the caption.
        if (e.Item is ToolStripMenuItem { Checked: true })
            DrawCheck(e.Graphics, e.Item);
        else if (e.Item is MenuActionItem open)
        {
            var color = !open.Enabled ? Theme.MenuMuted
                : open.Selected ? Theme.MenuHoverText : Theme.Text;
            if (open.Glyph == MenuActionGlyph.Trash && open.Enabled)
                color = open.Selected ? Color.White : Theme.Danger;
            MenuActionGlyphs.Draw(e.Graphics, open.Glyph, ActionIconBounds(open), color);
        }
    }

    private static Rectangle ActionIconBounds(ToolStripItem item) =>
        TrayMenuMetrics.For(item.Owner).IconBounds(item);

    /// <summary>
    /// Draws the caption, and the shortcut text when there is one, inside the metrics' caption and
    /// trailing bounds.
    /// </summary>
    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // A call whose text is not the item's own caption is ignored, because the shortcut is
        // drawn here by this method and must not be painted twice.
        if (e.Item is ToolStripMenuItem labeled && e.Text != labeled.Text)
            return;

        var metrics = TrayMenuMetrics.For(e.Item.Owner);
        var bounds = metrics.CaptionBounds(e.Item);
        var color = !e.Item.Enabled ? Theme.MenuMuted
            : e.Item.Selected ? Theme.MenuHoverText : Theme.Text;
        if (e.Item is MenuActionItem
            {
                Glyph: MenuActionGlyph.Trash
            } trash
            && trash.Enabled)
            color = e.Item.Selected ? Color.White : Theme.Danger;

        TextRenderer.DrawText(e.Graphics, e.Text, metrics.TextFont, bounds, color,
            TextFormatFlags.VerticalCenter | TextFormatFlags.Left |
            TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding |
            TextFormatFlags.PreserveGraphicsClipping);
        // The shortcut is right-aligned in the trailing column, and only when the metrics give it
        // a non-zero width.
        if (e.Item is ToolStripMenuItem item && metrics.ShortcutWidth(item) > 0)
            TextRenderer.DrawText(e.Graphics, item.ShortcutKeyDisplayString, metrics.TextFont,
                metrics.TrailingBounds(item), e.Item.Selected ? Theme.MenuHoverText : Theme.MenuMuted,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Right |
                TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding |
                TextFormatFlags.PreserveGraphicsClipping);
    }

    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
    {
        // Left column is reserved for the one accent check; nothing else paints there.
    }

    /// <summary>A single 2px accent check, centred in the left gutter.</summary>
    private static void DrawCheck(Graphics g, ToolStripItem item)
    {
        // The graphics state is saved and the clip is reset so the check can extend past the
        // item's clip. Restore then puts back the clip and the smoothing mode for the rest of the
        // paint.
        var state = g.Save();
        g.ResetClip();
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var metrics = TrayMenuMetrics.For(item.Owner);
        var icon = metrics.IconBounds(item);
        var cx = icon.X + icon.Width / 2f;
        var cy = item.Height / 2f;
        // The check is laid out on a 24-unit grid and scaled to the icon width. For a 16px icon, k
        // is about 0.67, so the stroke runs from 4.7px left of centre down to the knee and up to
        // 4.7px right. Its vertical centre is the item's middle, not the icon's.
        var k = icon.Width / 24f;
        using var pen = new Pen(!item.Enabled ? Theme.MenuMuted
            : item.Selected ? Theme.MenuHoverText : Theme.Accent, metrics.Stroke)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round
        };
        g.DrawLines(pen, [
            new PointF(cx - 7 * k, cy),
            new PointF(cx - 2 * k, cy + 5 * k),
            new PointF(cx + 7 * k, cy - 5 * k)
        ]);
        g.Restore(state);
    }

    private static int TextLeft(ToolStripItem item) =>
        TrayMenuMetrics.For(item.Owner).CaptionBounds(item).Left;

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        using var pen = new Pen(Theme.MenuSep);
        var y = e.Item.Height / 2;
        var left = TrayMenuMetrics.For(e.Item.Owner).Left;
        // The separator is inset by the same margin on both sides.
        e.Graphics.DrawLine(pen, left, y, e.Item.Width - left, y);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        if (e.Item is not null)
        {
            var color = !e.Item.Enabled ? Theme.MenuMuted
                : e.Item.Selected ? Theme.MenuHoverText : Theme.Text;
            var metrics = TrayMenuMetrics.For(e.Item.Owner);
            // Centres the chevron in the trailing arrow column, then draws a right-pointing stroke
            // 4 scaled pixels wide and 8 tall. An arrow without an item falls back to the base
            // renderer.
            var x = e.Item.Width - metrics.Right - metrics.ArrowWidth / 2f;
            var y = e.Item.Height / 2f;
            var state = e.Graphics.Save();
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var pen = new Pen(color, metrics.Stroke)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round,
                LineJoin = System.Drawing.Drawing2D.LineJoin.Round
            };
            e.Graphics.DrawLines(pen, [
                new PointF(x - metrics.Px(2), y - metrics.Px(4)),
                new PointF(x + metrics.Px(2), y),
                new PointF(x - metrics.Px(2), y + metrics.Px(4))
            ]);
            e.Graphics.Restore(state);
            return;
        }
        base.OnRenderArrow(e);
    }

    protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
    {
        // Flat: no separate image gutter tint - the panel is one colour.
        using var fill = new SolidBrush(Theme.MenuBg);
        e.Graphics.FillRectangle(fill, e.AffectedBounds);
    }

    /// <summary>
    /// These colours cover what the base renderer still paints. Every border, margin, check
    /// background and selection entry maps to the panel, hover or separator colour, so no default
    /// colour shows through.
    /// </summary>
    private sealed class Table : ProfessionalColorTable
    {
        public override Color MenuBorder => Theme.MenuBg;
        public override Color MenuItemBorder => Color.Transparent;
        public override Color MenuItemSelected => Theme.MenuHover;
        public override Color ToolStripDropDownBackground => Theme.MenuBg;
        public override Color ImageMarginGradientBegin => Theme.MenuBg;
        public override Color ImageMarginGradientMiddle => Theme.MenuBg;
        public override Color ImageMarginGradientEnd => Theme.MenuBg;
        public override Color SeparatorDark => Theme.MenuSep;
        public override Color SeparatorLight => Theme.MenuSep;
        public override Color CheckBackground => Theme.MenuBg;
        public override Color MenuItemSelectedGradientBegin => Theme.MenuHover;
        public override Color MenuItemSelectedGradientEnd => Theme.MenuHover;
    }
}
