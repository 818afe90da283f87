using System.ComponentModel;

namespace VelriDor.App.Ui;

/// <summary>
/// A panel that scrolls through a tall, touch-built layout and paints its own thin
/// scrollbar. Use it instead of enabling <see cref="Control.AutoScroll"/> on a panel -
/// that draws the <i>native</i> bar, the white one Windows Forms has no managed hook
/// for.
///
/// Scrolling is done by <i>translating the content</i> rather than through the
/// native scroll window, so the page stays exactly as laid out at 100% scale and
/// keeps its right inset clear of the overlay. Mouse-wheel scrolling and
/// keyboard-focus tracking are wired up here once, for every page.
/// </summary>
internal sealed class ScrollViewport : Panel, IThemeAware
{
    private int _offset;
    private int _contentHeight;
    private int _dragY;
    private int _dragOffset;
    private bool _dragging;
    private bool _hover;

    internal int ScrollbarWidth => Theme.Px(this, 16);
    /// <summary>
    /// Zero when the content fits, which also hides the thumb.
    /// </summary>
    private int MaxOffset => Math.Max(0, _contentHeight - ClientSize.Height);

    public ScrollViewport()
    {
        SetStyle(
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.UserPaint, true);
        base.AutoScroll = false;
    }

    /// <summary>The viewport draws its own bar - the Forms property must stay off.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public new bool AutoScroll
    {
        // Whatever value is assigned, the native bar is kept switched off.
        get => false;
        set => base.AutoScroll = false;
    }

    /// <summary>The full height of the content, from which the thumb is sized.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public new Size AutoScrollMinSize
    {
        get => new(0, _contentHeight);
        // Re-clamps the offset against the new content height.
        set { _contentHeight = value.Height; MoveTo(_offset); }
    }

    /// <summary>Where the content currently sits.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public new Point AutoScrollPosition
    {
        get => new(0, -_offset);
        // Abs accepts both the Forms negative convention and positive values: -120 and 120 both
        // scroll to 120.
        set => MoveTo(Math.Abs(value.Y));
    }

    /// <summary>
    /// Scrolls just far enough to bring <paramref name="control"/> fully into view -
    /// the stock-Forms behaviour, for focus and <c>Select()</c> calls.
    /// </summary>
    public new void ScrollControlIntoView(Control control)
    {
        // Map by screen, not by Parent: a focus target may be nested deeper
        // (e.g. a setting row inside its card).
        var rect = RectangleToClient(control.RectangleToScreen(control.ClientRectangle));
        // The bottom is checked first, so a control taller than the viewport ends up
        // bottom-aligned.
        if (rect.Bottom > ClientSize.Height)
            MoveTo(_offset + rect.Bottom - ClientSize.Height);
        else if (rect.Top < 0)
            MoveTo(_offset + rect.Top);
    }

    protected override void OnControlAdded(ControlEventArgs e)
    {
        base.OnControlAdded(e);
        if (e.Control is { } control) TrackFocus(control);
    }

    /// <summary>
    /// Scrolls to any control that gets keyboard focus, including controls added later.
    /// </summary>
    private void TrackFocus(Control control)
    {
        control.Enter += (_, _) =>
        {
            // A container fires Enter when focus lands anywhere inside it, so a
            // Tab into the first row would scroll to the card heading - the
            // section label - instead of that row. Only a control that can take
            // focus itself earns the scroll.
            if (control is not ContainerControl && control.CanSelect)
                ScrollControlIntoView(control);
        };
        foreach (Control child in control.Controls)
            TrackFocus(child);
        // Also covers controls added later. Every TrackFocus call adds another Enter handler.
        control.ControlAdded += (_, e) => { if (e.Control is { } child) TrackFocus(child); };
    }

    private void MoveTo(int value)
    {
        // The offset always stays in 0..MaxOffset for the current size.
        _offset = Math.Clamp(value, 0, MaxOffset);
        // The content host sits in Controls[0]; moving it in place scrolls the page
        // without touching any child's own layout.
        if (Controls.Count == 1) Controls[0].Top = -_offset;
        Invalidate();
    }

    /// <summary>The draggable thumb, or an empty rectangle when there is nothing to scroll.</summary>
    private Rectangle Thumb()
    {
        if (MaxOffset == 0 || Height <= 0) return Rectangle.Empty;
        // The thumb height is proportional to viewport/content, at least 32 scaled px and at most
        // the full height. Example: Height 400, content 1600 gives 100. The long math avoids
        // overflow.
        var size = Math.Min(Height, Math.Max(Theme.Px(this, 32), (int)((long)Height * Height / _contentHeight)));
        // The offset maps linearly onto the thumb's free travel.
        var y = (int)((long)_offset * (Height - size) / MaxOffset);
        // A 5px bar ending 4px from the right edge.
        return new Rectangle(Width - Theme.Px(this, 9), y, Theme.Px(this, 5), size);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var thumb = Thumb();
        if (thumb.IsEmpty) return;
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var path = Theme.RoundRect(thumb, Math.Max(1, thumb.Width / 2));
        using var brush = new SolidBrush(_hover || _dragging ? Theme.Muted : Theme.Border);
        e.Graphics.FillPath(brush, path);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // The user's own OS wheel setting, not a hard-coded lines-per-notch;
        // negative means "one screenful per notch".
        var lines = SystemInformation.MouseWheelScrollLines;
        // A notch reports Delta 120. Example: 3 lines at Px(20) = 20 moves 60px per notch,
        // downwards for a negative delta.
        var step = lines < 0 ? Height : Theme.Px(this, 20) * Math.Max(1, lines);
        MoveTo(_offset - e.Delta * step / 120);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Only left clicks in the rightmost ScrollbarWidth strip count, which is wider than the
        // drawn thumb.
        if (e.Button != MouseButtons.Left || MaxOffset == 0 || e.X < Width - ScrollbarWidth) return;
        if (Thumb().Contains(e.Location))
        {
            _dragY = e.Y;
            _dragOffset = _offset;
            _dragging = true;
            // Capture keeps drag moves arriving once the pointer leaves the panel.
            Capture = true;
        }
        else
        {
            // Paging on empty track - the OS scrollbar convention - is a pointer
            // shortcut, not a way to reach off-screen controls, so there is no
            // selection to restore.
            MoveTo(_offset + (e.Y < Thumb().Top ? -Height : Height));
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Hover uses the same strip as clicks, so the thumb brightens wherever a click would act.
        _hover = e.X >= Width - ScrollbarWidth;
        if (_dragging)
            MoveTo(_dragOffset + (int)((long)(e.Y - _dragY) * MaxOffset /
                Math.Max(1, Height - Thumb().Height)));
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _dragging = false;
        Capture = false;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = false;
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // A taller viewport shrinks MaxOffset, so the offset is re-clamped.
        MoveTo(_offset);
    }

    public void ApplyTheme()
    {
        BackColor = Theme.Bg;
        foreach (Control control in Controls) Theme.ApplyTo(control);
        Invalidate();
    }
}
