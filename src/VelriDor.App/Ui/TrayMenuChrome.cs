/*
 * Styles ToolStrip drop-downs as themed popups. Apply sets the renderer, font, colours and
 * padding, then hooks the open and handle events so that each time the menu opens its width is
 * refitted and DWM is asked for rounded corners and dark or light mode. FitWidth sizes the panel
 * from the scaled minimum and the widest row, and fixes it there. The remaining helpers wrap DWM
 * and user32 calls that read a window's visible and full rectangles and move it without resizing,
 * for use by nested submenus.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace VelriDor.App.Ui;

/// <summary>
/// Applies the same chrome used by the Cursor tray menu to every low-level
/// drop-down in the storage manager: rounded/shadowed Win11 popup frame,
/// flat row rendering, consistent metrics and automatic width fitting.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class TrayMenuChrome
{
    /// <summary>
    /// The Win32 attribute ids and SetWindowPos flags used by the calls below.
    /// </summary>
    private const int DwmwaWindowCornerPreference = 33;
    private const int DwmwaUseImmersiveDarkMode = 20;
    private const int DwmwaExtendedFrameBounds = 9;
    private const int DwmWcpRound = 2;
    private const uint SwpNosize = 0x0001;
    private const uint SwpNozorder = 0x0004;
    private const uint SwpNoactivate = 0x0010;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(
        nint hwnd,
        int attr,
        ref RECT rect,
        int size);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out RECT lpRect);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(
        nint hwnd,
        nint insertAfter,
        int x,
        int y,
        int cx,
        int cy,
        uint flags);

    public static ToolStripDropDownMenu CreateNested()
    {
        var menu = new NestedTrayDropDown();
        Apply(menu);
        return menu;
    }

    public static void Apply(ToolStripDropDown drop)
    {
        drop.Renderer = new CursorMenuRenderer();
        drop.Font = Theme.Menu;
        drop.ForeColor = Theme.Text;
        drop.BackColor = Theme.MenuBg;
        drop.Padding = new Padding(6, 6, 6, 6);
        drop.DropShadowEnabled = false;
        if (drop is ToolStripDropDownMenu menu)
            menu.ShowImageMargin = false;

        // The minimum width is read before any fit happens, because FitWidth overwrites
        // MinimumSize. Reusing the original value keeps each later open from starting at the last
        // fitted width.
        var baseMinWidth = drop.MinimumSize.Width;
        // The width is fitted both before showing and after opening, since items may change in
        // between.
        drop.Opening += (_, e) => FitWidth(drop, baseMinWidth);
        drop.HandleCreated += (_, _) => ApplyWindowFrame();
        drop.Opened += (_, _) =>
        {
            FitWidth(drop, baseMinWidth);
            ApplyWindowFrame();
        };
        drop.SizeChanged += (_, _) => ApplyWindowFrame();
        if (drop.IsHandleCreated) ApplyWindowFrame();

        return;

        void ApplyWindowFrame()
        {
            // Nothing is applied until a real window of at least 16×16 exists. The frame
            // attributes are applied again after size changes and opens.
            if (!drop.IsHandleCreated || drop.Width < 16 || drop.Height < 16) return;
            var corner = DwmWcpRound;
            DwmSetWindowAttribute(drop.Handle, DwmwaWindowCornerPreference, ref corner, sizeof(int));
            var dark = Theme.IsDark ? 1 : 0;
            DwmSetWindowAttribute(drop.Handle, DwmwaUseImmersiveDarkMode, ref dark, sizeof(int));
        }
    }

    /// <summary>
    /// Keeps menu panel width at least as wide as its deepest row.
    /// Preserves the existing minimum width as the lower bound.
    /// </summary>
    public static void FitWidth(ToolStripDropDown drop, int minWidth)
    {
        var metrics = TrayMenuMetrics.For(drop);
        // The lower bound is the preserved minimum, or 160 when there is none, scaled by the
        // metrics. The widest row from the metrics' column sum wins if it is larger.
        var fitted = Math.Max(
            metrics.Px(minWidth is > 0 ? minWidth : 160),
            metrics.Columns(drop).Width);
        drop.SuspendLayout();
        try
        {
            drop.Font = metrics.TextFont;
            drop.Padding = new Padding(0, metrics.Px(4), 0, metrics.Px(4));
            // Setting both MinimumSize and MaximumSize to the fitted width locks the panel to it,
            // and the 0 heights leave the height free. This padding replaces the one set in Apply.
            drop.MaximumSize = new Size(fitted, 0);
            drop.MinimumSize = new Size(fitted, 0);
            drop.Width = fitted;
            // Header items are resized to the fitted width so they span the whole panel.
            foreach (var header in drop.Items.OfType<MenuHeaderItem>())
                header.Size = header.GetPreferredSize(new Size(fitted, 0));
        }
        finally
        {
            drop.ResumeLayout(true);
        }

        drop.PerformLayout();
    }

    internal static Rectangle VisualBounds(nint hwnd)
    {
        var rect = new RECT();
        // DwmGetWindowAttribute returns 0 (S_OK) on success. Any other result yields an empty
        // rectangle, which callers check for.
        return DwmGetWindowAttribute(hwnd, DwmwaExtendedFrameBounds, ref rect,
            Marshal.SizeOf<RECT>()) == 0
            ? Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom)
            : Rectangle.Empty;
    }

    internal static Rectangle WindowRect(nint hwnd)
    {
        GetWindowRect(hwnd, out var rect);
        return Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
    }

    internal static void MoveWindow(nint hwnd, int x, int y)
    {
        // Moves the window only: the flags keep its size and z-order and do not activate it, so
        // the open menu keeps its focus.
        SetWindowPos(hwnd, 0, x, y, 0, 0, SwpNosize | SwpNozorder | SwpNoactivate);
    }

    /// <summary>
    /// Matches the Win32 RECT layout of four consecutive ints, which the interop calls fill in.
    /// </summary>
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
