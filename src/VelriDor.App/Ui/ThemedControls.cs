/*
 * Custom WinForms controls that paint themselves from the shared Theme colours and fonts: a
 * rounded input field around a borderless TextBox, a step indicator, icon badges drawn from GDI+
 * primitives, a busy panel, word chips, labels, and tray menu items. Most of them implement
 * IThemeAware, so ApplyTheme re-reads Theme colours and invalidates after a theme change. Sizes
 * pass through Theme.Px(this, n) rather than being used raw. IconMark.DrawBadge is the drawing
 * routine shared by IconBadge and BusyPanel. Copy builds preset ThemedLabels capped at 496 pixels
 * wide, and the menu items take their row sizes from TrayMenuMetrics.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace VelriDor.App.Ui;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class DarkField : Panel, IThemeAware
{
    /// <summary>
    /// Set and cleared by the inner TextBox's focus events; OnPaint reads it to choose the border
    /// colour and pen width.
    /// </summary>
    private bool _focused;
    public TextBox Inner { get; }
    /// <summary>
    /// Inner is not docked, so OnLayout places it by hand inside the rounded frame; password true
    /// turns on UseSystemPasswordChar.
    /// </summary>
    public DarkField(bool password = false)
    {
        // The panel paints its whole surface itself in OnPaint, and double buffering keeps the
        // redraw on focus changes from flickering.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Height = 40;
        Padding = Padding.Empty;
        BackColor = Theme.Bg;
        Inner = new TextBox { BorderStyle = BorderStyle.None, AutoSize = false, BackColor = Theme.Input, ForeColor = Theme.Text, Font = Theme.Body, Dock = DockStyle.None, UseSystemPasswordChar = password };
        Controls.Add(Inner);
        // A font change changes the scaled height, so it recomputes the metrics.
        Inner.FontChanged += (_, _) => RefreshMetrics();
        // A focus change alters only the border, so a repaint is enough and no layout pass runs.
        Inner.GotFocus += (_, _) => { _focused = true; Invalidate(); };
        Inner.LostFocus += (_, _) => { _focused = false; Invalidate(); };
    }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool CenterRecoveryText { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Value { get => Inner.Text; set => Inner.Text = value ?? ""; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Placeholder { get => Inner.PlaceholderText; set => Inner.PlaceholderText = value; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Multiline { get => Inner.Multiline; set { Inner.Multiline = value; RefreshMetrics(); } }
    /// <summary>
    /// Width is the proposed width, or the current width when none is proposed, and never below 1.
    /// Height is 40 while Inner is still null, 88 when multiline, and otherwise the larger of 40
    /// and the TextBox's PreferredHeight plus 16; with unscaled values, PreferredHeight 20 gives 40
    /// and PreferredHeight 30 gives 46.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize) => new(Math.Max(1, proposedSize.Width > 0 ? proposedSize.Width : Width), Inner is null ? Theme.Px(this, 40) : Inner.Multiline ? Theme.Px(this, 88) : Math.Max(Theme.Px(this, 40), Inner.PreferredHeight + Theme.Px(this, 16)));
    /// <summary>
    /// MinimumSize pins the preferred height; Height is set directly only when the field is not
    /// docked to the top. PerformLayout then reruns OnLayout to reposition Inner.
    /// </summary>
    private void RefreshMetrics() { MinimumSize = new Size(0, GetPreferredSize(Size.Empty).Height); if (Dock != DockStyle.Top) Height = MinimumSize.Height; PerformLayout(); }
    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // Layout can run while Inner is still null, so nothing is placed until it exists.
        if (Inner is null) return;
        var pad = Theme.Px(this, 10);
        // Multiline boxes fill the height less 16. Single-line boxes use the larger of
        // PreferredHeight and the height of a sample with tall and descending letters, plus 4, so
        // descenders are not clipped.
        var h = Inner.Multiline ? Math.Max(1, Height - Theme.Px(this, 16)) : Math.Max(Inner.PreferredHeight, TextRenderer.MeasureText("Agjyp", Inner.Font).Height) + Theme.Px(this, 4);
        var textHeight = TextRenderer.MeasureText("Agjyp", Inner.Font).Height;
        // For example, Height 40 and h 24 give a top of 8. With CenterRecoveryText, the text
        // height replaces h, so the glyphs rather than the box are centred.
        var centeredY = CenterRecoveryText && !Inner.Multiline ? (Height - textHeight) / 2 : (Height - h) / 2;
        // The top is kept at least Px(4) below the frame, and the width leaves pad on both sides,
        // never below 1.
        Inner.SetBounds(pad, Math.Max(Theme.Px(this, 4), centeredY), Math.Max(1, Width - pad * 2), h);
    }
    /// <summary>
    /// Child controls are also recoloured to the input background so none keeps an old theme
    /// colour.
    /// </summary>
    public void ApplyTheme() { BackColor = Theme.Bg; Inner.BackColor = Theme.Input; Inner.ForeColor = Theme.Text; foreach (Control child in Controls) child.BackColor = Theme.Input; Invalidate(); }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Clearing to the parent's colour makes the corners outside the rounded path blend with
        // whatever lies behind the field.
        g.Clear(Parent?.BackColor ?? Theme.Bg);
        // The rectangle is inset by 1, and its size is reduced by 3, so a 2-pixel focus pen stays
        // inside the control; the minimum of 2 avoids a degenerate path when the control is tiny.
        using var path = Theme.RoundRect(new Rectangle(1, 1, Math.Max(2, Width - 3), Math.Max(2, Height - 3)), 8);
        using var b = new SolidBrush(Theme.Input);
        g.FillPath(b, path);
        using var pen = new Pen(_focused ? Theme.BorderFocus : Theme.Border, _focused ? 2f : 1f);
        g.DrawPath(pen, path);
    }
}

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class StepDots : Control, IThemeAware
{
    /// <summary>
    /// Current is a 1-based step index, and Total is the number of segments drawn.
    /// </summary>
    public int Current { get; private set; } = 1;
    public int Total { get; private set; } = 3;
    public StepDots() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); Height = 8; TabStop = false; BackColor = Theme.Bg; }
    public void ApplyTheme() { BackColor = Theme.Bg; Invalidate(); }
    /// <summary>
    /// Total is clamped to at least 1, but Current is not. A Current of 0 draws every segment as
    /// inactive, and a Current above Total draws them all in accent with none widened.
    /// </summary>
    public void Set(int current, int total) { Current = current; Total = Math.Max(1, total); Visible = true; Invalidate(); }
    /// <summary>
    /// Segments are laid out left to right: the current one is 22 wide, the others 7, with gaps of
    /// 6, and every step up to and including Current uses Accent. Unscaled, Current 2 of 3 draws
    /// segments at x 0, 13 and 41, the first two in accent.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Theme.Bg);
        var x = 0;
        for (var i = 1; i <= Total; i++)
        {
            var w = Theme.Px(this, i == Current ? 22 : 7);
            using var b = new SolidBrush(i <= Current ? Theme.Accent : Theme.StepInactive);
            g.FillRectangle(b, x, Theme.Px(this, 1), w, Theme.Px(this, 5)); x += w + Theme.Px(this, 6);
        }
    }
}

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class IconBadge : Control, IThemeAware
{
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IconKind Kind { get; set; } = IconKind.Brand;
    public IconBadge() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); Size = new Size(56, 56); TabStop = false; BackColor = Theme.Bg; }
    public void ApplyTheme() { BackColor = Theme.Bg; Invalidate(); }
    /// <summary>
    /// The badge rectangle is inset by 2 and shrunk by 5 so antialiased strokes at the edges are
    /// not clipped.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) { var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Theme.Bg); IconMark.DrawBadge(g, Kind, new Rectangle(2, 2, Width - 5, Height - 5)); }
}

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class MutedLabel : AlignedLabel, IThemeAware
{
    /// <summary>
    /// MaximumSize is set while AutoSize is off, so the 496 cap is already in place when AutoSize
    /// turns on; AlignedLabel then wraps text at that width.
    /// </summary>
    public MutedLabel() { ForeColor = Theme.Muted; Font = Theme.Body; AutoSize = false; MaximumSize = new Size(496, 0); AutoSize = true; }
    public MutedLabel(string text) : this() { Text = text; }
    public void ApplyTheme() { ForeColor = Theme.Muted; BackColor = Theme.Bg; }
}

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class ErrorLabel : AlignedLabel, IThemeAware
{
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int ReservedLines { get; set; }
    /// <summary>
    /// Height becomes the largest of the base size, ReservedText wrapped at the current width, and
    /// Font.Height times ReservedLines; with Font.Height 15 and two reserved lines, it is at least
    /// 30.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
        var size = base.GetPreferredSize(proposedSize);
        if (ReservedLines == 0) return size;
        var width = proposedSize.Width > 0 ? proposedSize.Width : Math.Max(1, Width);
        var reserved = TextRenderer.MeasureText(ReservedText, Font, new Size(width, 0), TextFormatFlags.NoPadding | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
        size.Height = Math.Max(size.Height, Math.Max(reserved.Height, Font.Height * ReservedLines));
        return size;
    }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string ReservedText { get; set; } = "";
    public ErrorLabel() { ForeColor = Theme.Danger; Font = Theme.Caption; AutoSize = true; MaximumSize = new Size(496, 0); Visible = false; }
    public void ApplyTheme() { ForeColor = Theme.Danger; BackColor = Theme.Bg; }
    /// <summary>
    /// Null becomes empty text. The label hides only when it reserves no lines and has nothing to
    /// show.
    /// </summary>
    public void Set(string text) { Text = text ?? ""; Visible = ReservedLines > 0 || !string.IsNullOrEmpty(text); }
}

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class IconMark
{
    /// <summary>
    /// Shapes are laid out on a 48-unit grid scaled by u, the shorter side divided by 48. An
    /// 80-pixel badge gives u of about 1.67, so Plus arms of 7u reach about 11.7 pixels from the
    /// centre.
    /// </summary>
    public static void DrawBadge(Graphics g, IconKind kind, Rectangle r)
    {
        // Rectangles under 8 pixels on a side draw nothing.
        if (r.Width < 8 || r.Height < 8) return;
        var u = Math.Min(r.Width, r.Height) / 48f;
        var cx = r.X + r.Width / 2f; var cy = r.Y + r.Height / 2f;
        var fg = Color.Black;
        var indigo = Theme.BrandAccent;
        // Brand is drawn entirely by BrandIcons and returns. Check draws its ring and tick here
        // and then reaches the switch, which has no case for it.
        if (kind == IconKind.Brand) { BrandIcons.DrawMain(g, r); return; }
        else if (kind == IconKind.Check)
        {
            using var pen = new Pen(Theme.Success, Math.Max(2f, 2.5f * u)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            var rr = Math.Min(r.Width, r.Height) * .32f;
            g.DrawEllipse(pen, cx - rr, cy - rr, rr * 2, rr * 2);
            g.DrawLines(pen, new[] { new PointF(cx - 7f * u, cy), new PointF(cx - 1f * u, cy + 6f * u), new PointF(cx + 8f * u, cy - 6f * u) });
        }
        else if (kind == IconKind.Password || kind == IconKind.RecoveryKey)
        {
            // Password and RecoveryKey share two concentric rings around a filled core, all sized
            // as fractions of the shorter side.
            var s = Math.Min(r.Width, r.Height);
            var core = s * .28f; var mid = s * .34f; var outer = s * .47f;
            using var vault = new Pen(Theme.Accent, Math.Max(1.7f, 1.7f * u));
            g.DrawEllipse(vault, cx - outer, cy - outer, outer * 2, outer * 2);
            g.DrawEllipse(vault, cx - mid, cy - mid, mid * 2, mid * 2);
            using var core_b = new SolidBrush(Theme.Accent);
            g.FillEllipse(core_b, cx - core, cy - core, core * 2, core * 2);
            fg = Color.White;
        }
        else
        { using var b = new SolidBrush(indigo); using var rounded = Theme.RoundRect(r, Math.Max(8, (int)(12f * u))); g.FillPath(b, rounded); }
        // Every kind not handled above has already had a rounded BrandAccent square filled behind
        // it, and the switch strokes its glyph over that in fg.
        using var p = new Pen(fg, Math.Max(1.4f, 1.8f * u)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        switch (kind)
        {
            case IconKind.Plus:
                g.DrawLine(p, cx - 7f * u, cy, cx + 7f * u, cy); g.DrawLine(p, cx, cy - 7f * u, cx, cy + 7f * u); break;
            case IconKind.Tap:
                g.DrawEllipse(p, cx - 3f * u, cy - 8f * u, 6f * u, 6f * u); g.DrawLine(p, cx, cy - 2f * u, cx, cy + 8f * u); g.DrawLine(p, cx, cy + 2f * u, cx - 5f * u, cy + 6f * u); g.DrawLine(p, cx, cy + 2f * u, cx + 5f * u, cy + 6f * u); break;
            // The key body and plug use OnAccent, and the Bg-coloured hole is painted over the
            // body last so it shows through.
            case IconKind.UsbKey:
            {
                // USB key with a Bg-coloured aperture.
                var key = Rectangle.Round(new RectangleF(cx - 11f * u, cy - 6f * u, 20f * u, 12f * u));
                using var keyBrush = new SolidBrush(Theme.OnAccent);
                using (var keyPath = Theme.RoundRect(key, Math.Max(2, (int)(3f * u)))) { g.FillPath(keyBrush, keyPath); }
                g.FillRectangle(keyBrush, cx - 14f * u, cy - 3f * u, 5f * u, 6f * u);
                using var hole = new SolidBrush(Theme.Bg);
                g.FillEllipse(hole, cx + 4f * u, cy - 2.2f * u, 4.4f * u, 4.4f * u);
                break;
            }
            // Key uses its own thicker pen: a ring on the left, a shaft to the right, and two
            // teeth of different lengths.
            case IconKind.Key: using (var keyPen = new Pen(fg, Math.Max(2f, 2.4f * u)) { StartCap = LineCap.Round, EndCap = LineCap.Round }) { g.DrawEllipse(keyPen, cx - 15f * u, cy - 6f * u, 12f * u, 12f * u); g.DrawLine(keyPen, cx - 3f * u, cy, cx + 15f * u, cy); g.DrawLine(keyPen, cx + 8f * u, cy, cx + 8f * u, cy + 6f * u); g.DrawLine(keyPen, cx + 13f * u, cy, cx + 13f * u, cy + 4f * u); } break;
            case IconKind.Warn: g.DrawLines(p, new[] { new PointF(cx, cy - 8f * u), new PointF(cx + 8f * u, cy + 7f * u), new PointF(cx - 8f * u, cy + 7f * u), new PointF(cx, cy - 8f * u) }); break;
            case IconKind.Trash:
            {
                // The lid and handle get a heavier pen than the bin outline and ribs drawn with p.
                using var lid = new Pen(fg, Math.Max(1.5f, 2f * u)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                g.DrawLine(lid, cx - 8f * u, cy - 7f * u, cx + 8f * u, cy - 7f * u);
                g.DrawLine(lid, cx - 4f * u, cy - 10f * u, cx + 4f * u, cy - 10f * u);
                g.DrawLine(p, cx - 6f * u, cy - 5f * u, cx - 5f * u, cy + 8f * u);
                g.DrawLine(p, cx + 6f * u, cy - 5f * u, cx + 5f * u, cy + 8f * u);
                g.DrawLine(p, cx - 5f * u, cy + 8f * u, cx + 5f * u, cy + 8f * u);
                g.DrawLine(p, cx - 2f * u, cy - 3f * u, cx - 2f * u, cy + 5f * u);
                g.DrawLine(p, cx + 2f * u, cy - 3f * u, cx + 2f * u, cy + 5f * u);
                break;
            }
            case IconKind.Masks: g.DrawEllipse(p, cx - 9f * u, cy - 5f * u, 9f * u, 10f * u); g.DrawEllipse(p, cx, cy - 5f * u, 9f * u, 10f * u); break;
            case IconKind.Shield: g.DrawLines(p, new[] { new PointF(cx, cy - 9f * u), new PointF(cx + 8f * u, cy - 5f * u), new PointF(cx + 7f * u, cy + 3f * u), new PointF(cx, cy + 9f * u), new PointF(cx - 7f * u, cy + 3f * u), new PointF(cx - 8f * u, cy - 5f * u), new PointF(cx, cy - 9f * u) }); break;
        }
    }
}

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class BusyPanel : Control, IThemeAware
{
    /// <summary>
    /// The caption is drawn under the glyph and measured both when painting and when computing the
    /// preferred size.
    /// </summary>
    private string _text = "";
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IconKind Glyph { get; set; } = IconKind.UsbKey;
    public BusyPanel() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); Height = 168; BackColor = Theme.Bg; TabStop = false; }
    public void SetText(string text) { _text = text; Invalidate(); }
    public void ApplyTheme() { BackColor = Theme.Bg; Invalidate(); }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Theme.Bg);
        // Text is wrapped to the width less 16, and its band is at least 40 tall so a short
        // caption still gets a steady position.
        var textHeight = Math.Max(Theme.Px(this, 40), TextRenderer.MeasureText(_text, Font, new Size(Math.Max(1, Width - Theme.Px(this, 16)), 0), TextFormatFlags.WordBreak).Height);
        var cx = Width / 2f;
        var size = Theme.Px(this, 80);
        // The icon is centred in the space above the text band. Unscaled, Height 168 and
        // textHeight 40 give cy 58 and an icon top of 18. The lower bound of size keeps the icon
        // from rising off the top when the text is tall.
        var cy = Math.Max(size, Height - textHeight - Theme.Px(this, 12)) / 2f;
        var ir = new Rectangle((int)cx - (size / 2), (int)cy - (size / 2), size, size);
        IconMark.DrawBadge(g, Glyph, ir);
        // The caption fills the bottom band with fixed 8-pixel side margins, centred both ways.
        TextRenderer.DrawText(g, _text, Font, new Rectangle(8, Height - textHeight, Math.Max(8, Width - 16), textHeight), Theme.Muted, TextFormatFlags.WordBreak | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
    }
    /// <summary>
    /// Height is 104 plus the wrapped text height, never below 168, using the proposed width when
    /// there is one.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize) => new(proposedSize.Width > 0 ? proposedSize.Width : Width, Math.Max(Theme.Px(this, 168), Theme.Px(this, 104) + TextRenderer.MeasureText(_text, Font, new Size(Math.Max(1, proposedSize.Width > 0 ? proposedSize.Width : Width), 0), TextFormatFlags.WordBreak).Height));
}

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WordChip : Control, IThemeAware
{
    public WordChip(string text)
    {
        Text = text; Font = Theme.Mono; ForeColor = Theme.Text; Height = 26; TabStop = false;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Margin = new Padding(2, 2, 6, 2);
    }
    public void ApplyTheme() { ForeColor = Theme.Text; Invalidate(); }
    /// <summary>
    /// Width is the unpadded text width plus 20, which matches the 10-pixel inset used in OnPaint;
    /// height is at least 26.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
        var text = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.TextBoxControl);
        return new Size(text.Width + Theme.Px(this, 20), Math.Max(Theme.Px(this, 26), text.Height + Theme.Px(this, 8)));
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        // The path spans Width-1 by Height-1 so its right and bottom edges stay inside the
        // control.
        var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; using var path = Theme.RoundRect(new Rectangle(0, 0, Width - 1, Height - 1), 8);
        using var b = new SolidBrush(Theme.SurfaceHover); g.FillPath(b, path);
        TextRenderer.DrawText(g, Text, Font, new Rectangle(Theme.Px(this, 10), 0, Math.Max(8, Width - Theme.Px(this, 20)), Height), ForeColor, TextFormatFlags.NoPadding | TextFormatFlags.TextBoxControl | TextFormatFlags.VerticalCenter);
    }
}

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal class AlignedLabel : Label
{
    /// <summary>
    /// Measurement and painting share these flags, so wrapping in GetPreferredSize matches what
    /// OnPaint draws; EndEllipsis is added only when AutoEllipsis is on.
    /// </summary>
    private TextFormatFlags Flags => TextFormatFlags.NoPadding | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | (AutoEllipsis ? TextFormatFlags.EndEllipsis : 0);
    public override Size GetPreferredSize(Size proposedSize)
    {
        // The wrap width is the proposed width, else MaximumSize.Width, else short.MaxValue, which
        // in effect means no wrapping.
        var constrained = proposedSize.Width > 0 ? proposedSize.Width : MaximumSize.Width > 0 ? MaximumSize.Width : short.MaxValue;
        // Empty text is measured as a single space so an empty label still reserves one line of
        // height.
        var measured = TextRenderer.MeasureText(Text.Length == 0 ? " " : Text, Font, new Size(Math.Max(1, constrained - Padding.Horizontal), 0), Flags);
        return new Size(measured.Width + Padding.Horizontal, measured.Height + Padding.Vertical);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        var flags = Flags;
        // TextAlign is mapped onto TextFormatFlags. Left and top need no flag because they are
        // TextRenderer's defaults.
        if (TextAlign is ContentAlignment.TopCenter or ContentAlignment.MiddleCenter or ContentAlignment.BottomCenter) flags |= TextFormatFlags.HorizontalCenter;
        else if (TextAlign is ContentAlignment.TopRight or ContentAlignment.MiddleRight or ContentAlignment.BottomRight) flags |= TextFormatFlags.Right;
        if (TextAlign is ContentAlignment.MiddleLeft or ContentAlignment.MiddleCenter or ContentAlignment.MiddleRight) flags |= TextFormatFlags.VerticalCenter;
        else if (TextAlign is ContentAlignment.BottomLeft or ContentAlignment.BottomCenter or ContentAlignment.BottomRight) flags |= TextFormatFlags.Bottom;
        TextRenderer.DrawText(
            e.Graphics,
            Text,
            Font,
            new Rectangle(Padding.Left, Padding.Top, Math.Max(1, Width - Padding.Horizontal), Math.Max(1, Height - Padding.Vertical)),
            ForeColor,
            flags);
    }
}

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class ThemedLabel : AlignedLabel, IThemeAware
{
    /// <summary>
    /// ApplyTheme uses this to decide between the muted and normal text colour, so it must agree
    /// with the colour first assigned.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Muted { get; set; }
    public void ApplyTheme() { ForeColor = Muted ? Theme.Muted : Theme.Text; BackColor = Theme.Bg; }
}

internal static class Copy
{
    /// <summary>
    /// Each factory makes an auto-sized ThemedLabel wrapped at 496; Body also sets Muted so a later
    /// theme change keeps the same colour role.
    /// </summary>
    public static ThemedLabel Title(string text) => new() { Text = text, Font = Theme.Title, ForeColor = Theme.Text, AutoSize = true, MaximumSize = new Size(496, 0) };
    public static ThemedLabel LargeTitle(string text) => new() { Text = text, Font = Theme.LargeTitle, ForeColor = Theme.Text, AutoSize = true, MaximumSize = new Size(496, 0) };
    public static ThemedLabel SectionTitle(string text) => new() { Text = text, Font = Theme.SectionTitle, ForeColor = Theme.Text, AutoSize = true, MaximumSize = new Size(496, 0) };
    public static ThemedLabel Body(string text, bool muted = true) => new() { Text = text, Font = Theme.Body, ForeColor = muted ? Theme.Muted : Theme.Text, Muted = muted, AutoSize = true, MaximumSize = new Size(496, 0) };
}

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class MenuStatusItem : MenuActionItem
{
    /// <summary>
    /// A disabled item with no glyph, so it shows text in the menu but cannot be clicked.
    /// </summary>
    public MenuStatusItem(string text) : base(text, MenuActionGlyph.None)
    {
        Enabled = false;
        Padding = Padding.Empty;
    }
}

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal class MenuActionItem : ToolStripMenuItem
{
    public MenuActionGlyph Glyph { get; }

    public MenuActionItem(string text, MenuActionGlyph glyph) : base(text)
    {
        Glyph = glyph;
        Padding = Padding.Empty;
        Margin = Padding.Empty;
    }

    /// <summary>
    /// When owned, every row reports the larger of the owner's third Columns value and its minimum
    /// width, so all rows share one width. An unowned item falls back to ItemWidth. Height is
    /// always the metrics' RowHeight.
    /// </summary>
    public override Size GetPreferredSize(Size constrainingSize)
    {
        var metrics = TrayMenuMetrics.For(Owner);
        var owner = Owner;
        return new Size(owner is not null ? Math.Max(metrics.Columns(owner).Item3, owner.MinimumSize.Width) : metrics.ItemWidth(this), metrics.RowHeight);
    }

    /// <summary>
    /// Inside a drop-down, each item is forced to start at x 0, span the menu's client width, and
    /// use the fixed row height, whatever bounds the layout engine proposed.
    /// </summary>
    protected override void SetBounds(Rectangle bounds)
    {
        if (Owner is ToolStripDropDown menu)
        {
            bounds.X = 0;
            bounds.Width = Math.Max(1, menu.ClientSize.Width);
            bounds.Height = TrayMenuMetrics.For(menu).RowHeight;
        }
        base.SetBounds(bounds);
    }
}
