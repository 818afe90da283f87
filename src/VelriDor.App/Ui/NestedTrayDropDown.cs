/*
 * A submenu that lines up with its parent menu. Its top is pinned to the row that opened it, and
 * once it has opened it is moved sideways so its edge touches the parent's visible edge. Either
 * the DWM frame bounds are used, or the Forms bounds when DWM reports nothing.
 */
using System.Runtime.Versioning;

namespace VelriDor.App.Ui;

/// <summary>A submenu opened from the app tray menu.</summary>
[SupportedOSPlatform("windows")]
internal sealed class NestedTrayDropDown : ToolStripDropDownMenu
{
    public NestedTrayDropDown()
    {
        ShowImageMargin = false;
        DropShadowEnabled = false;
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        SnapToParent();
        // The snap runs again on the next message-loop pass, in case the window is moved once more
        // after Opened.
        BeginInvoke(new Action(SnapToParent));
    }

    protected override void SetBoundsCore(
        int x,
        int y,
        int width,
        int height,
        BoundsSpecified specified)
    {
        if (OwnerItem?.Owner is { IsHandleCreated: true } owner)
        {
            // Puts the first row level with the owner row, in screen coordinates.
            y = owner.RectangleToScreen(OwnerItem.Bounds).Y - Padding.Top;
            specified |= BoundsSpecified.Y;
        }

        base.SetBoundsCore(x, y, width, height, specified);
    }

    private void SnapToParent()
    {
        if (IsDisposed || !IsHandleCreated || OwnerItem?.Owner is not { IsHandleCreated: true } owner)
            return;

        var parent = TrayMenuChrome.VisualBounds(owner.Handle);
        var child = TrayMenuChrome.VisualBounds(Handle);
        if (parent.IsEmpty || child.IsEmpty)
        {
            parent = new Rectangle(owner.PointToScreen(Point.Empty), owner.Size);
            child = new Rectangle(PointToScreen(Point.Empty), Size);
        }

        // A child whose left edge lies in the parent's right half opened to the right, so it snaps
        // to the parent's right edge; otherwise it snaps to the left edge. For example, with a
        // parent spanning 100–300 and a child left at 305, delta is −5.
        var delta = child.Left >= parent.Left + parent.Width / 2
            ? parent.Right - child.Left
            : parent.Left - child.Right;
        if (delta == 0) return;

        var actual = TrayMenuChrome.WindowRect(Handle);
        TrayMenuChrome.MoveWindow(Handle, actual.X + delta, actual.Y);
    }
}
