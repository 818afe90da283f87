using System.Drawing.Drawing2D;
using System.Runtime.Versioning;

namespace VelriDor.App.Ui;

internal enum ButtonKind { Primary, Secondary, Danger, Ghost }

internal enum ButtonGlyph { None, RecoveryCopy }

/// <summary>A flat, rounded, themed push button.</summary>
[SupportedOSPlatform("windows")]
internal sealed class FlatButton : Button, IThemeAware
{
    private readonly ButtonKind _kind;
    private readonly ButtonGlyph _glyph;
    private bool _hover;

    public FlatButton(string text, ButtonKind kind, ButtonGlyph glyph = ButtonGlyph.None)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        _kind = kind;
        _glyph = glyph;
        Text = text;
        AccessibleName = text;
        Font = kind == ButtonKind.Primary ? Theme.BodyBold : Theme.Body;
        FlatStyle = FlatStyle.Flat;
        Cursor = Cursors.Hand;
        Size = GetPreferredSize(Size.Empty);
    }

    private int GlyphWidth => _glyph == ButtonGlyph.None ? 0 : Theme.Px(22);

    public override Size GetPreferredSize(Size proposedSize)
    {
        var text = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPadding);
        return new Size(Math.Max(Theme.Px(88), text.Width + GlyphWidth + Theme.Px(36)), Math.Max(Theme.Px(36), text.Height + Theme.Px(16)));
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    public void ApplyTheme() => Invalidate();

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Bg);
        var (fill, text, border) = _kind switch
        {
            ButtonKind.Primary => (Theme.Accent, Theme.OnAccent, Color.Empty),
            ButtonKind.Danger => (Theme.Danger, Color.White, Color.Empty),
            ButtonKind.Ghost => (_hover ? Theme.SurfaceHover : Color.Empty, Theme.Accent, Color.Empty),
            _ => (_hover ? Theme.Border : Theme.SurfaceHover, Theme.Text, Theme.Border),
        };
        if (!Enabled) text = Theme.Muted;
        else if (_hover && _kind is ButtonKind.Primary or ButtonKind.Danger) fill = ControlPaint.Light(fill, 0.2f);
        using var path = Theme.RoundRect(new Rectangle(0, 0, Width - 1, Height - 1), Theme.Px(8));
        if (!fill.IsEmpty) { using var b = new SolidBrush(fill); g.FillPath(b, path); }
        if (!border.IsEmpty) { using var p = new Pen(border); g.DrawPath(p, path); }
        if (Focused && ShowFocusCues) { using var p = new Pen(Theme.BorderFocus, 2f); g.DrawPath(p, path); }

        var textBounds = ClientRectangle;
        if (_glyph == ButtonGlyph.RecoveryCopy)
        {
            var size = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPadding);
            var left = (Width - size.Width - GlyphWidth) / 2;
            var s = Theme.Px(9);
            var y = (Height - s) / 2;
            using var pen = new Pen(text, 1.5f);
            using (var back = Theme.RoundRect(new Rectangle(left + 3, y - 3, s, s), 2)) g.DrawPath(pen, back);
            using (var front = Theme.RoundRect(new Rectangle(left, y, s, s), 2)) g.DrawPath(pen, front);
            textBounds = new Rectangle(left + GlyphWidth, 0, size.Width + 2, Height);
        }
        TextRenderer.DrawText(g, Text, Font, textBounds, text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    }
}
