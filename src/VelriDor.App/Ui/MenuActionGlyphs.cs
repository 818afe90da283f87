using System.Drawing.Drawing2D;
using System.Runtime.Versioning;

namespace VelriDor.App.Ui;

internal enum MenuActionGlyph
{
    None, Drive, NewDrive, Import, Unlock, Lock, Open, Manage, AddKey, RemoveKey, Key, Info, Trash,
    Settings, Appearance, Dark, Light, System, Clock, Startup, Usb, AutoUpdate, Download, Quit,
}

/// <summary>The small line icons in the leading column of the tray menu, on a 16-unit grid.</summary>
[SupportedOSPlatform("windows")]
internal static class MenuActionGlyphs
{
    public static void Draw(Graphics g, MenuActionGlyph glyph, Rectangle r, Color color)
    {
        if (glyph == MenuActionGlyph.None || r.Width < 4) return;
        var state = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var k = r.Width / 16f;
        using var pen = new Pen(color, Math.Max(1.2f, 1.3f * k)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using var brush = new SolidBrush(color);
        PointF P(float px, float py) => new(r.X + px * k, r.Y + py * k);
        void Line(float x1, float y1, float x2, float y2) => g.DrawLine(pen, P(x1, y1), P(x2, y2));
        void Box(float bx, float by, float bw, float bh) => g.DrawRectangle(pen, r.X + bx * k, r.Y + by * k, bw * k, bh * k);
        void Circle(float cx, float cy, float rad) => g.DrawEllipse(pen, r.X + (cx - rad) * k, r.Y + (cy - rad) * k, rad * 2 * k, rad * 2 * k);
        void Dot(float cx, float cy, float rad) => g.FillEllipse(brush, r.X + (cx - rad) * k, r.Y + (cy - rad) * k, rad * 2 * k, rad * 2 * k);
        void Padlock(bool open) { Box(3, 7, 10, 7); g.DrawArc(pen, r.X + 5 * k, r.Y + (open ? 1 : 2) * k, 6 * k, 9 * k, 180, open ? 150 : 180); }
        void KeyShape() { Circle(5, 8, 3); Line(8, 8, 15, 8); Line(12, 8, 12, 11); Line(14.5f, 8, 14.5f, 10); }

        switch (glyph)
        {
            case MenuActionGlyph.Drive: Box(1.5f, 4, 13, 8); Dot(12, 8, 1); break;
            case MenuActionGlyph.NewDrive: Box(1.5f, 4, 13, 8); Line(8, 6, 8, 10); Line(6, 8, 10, 8); break;
            case MenuActionGlyph.Import: Box(1.5f, 7, 13, 7); Line(8, 1.5f, 8, 10); Line(5, 7, 8, 10); Line(11, 7, 8, 10); break;
            case MenuActionGlyph.Unlock: Padlock(true); break;
            case MenuActionGlyph.Lock: Padlock(false); break;
            case MenuActionGlyph.Open: g.DrawLines(pen, new[] { P(1.5f, 13), P(1.5f, 3), P(6, 3), P(7.5f, 5), P(14.5f, 5), P(14.5f, 13), P(1.5f, 13) }); break;
            case MenuActionGlyph.Manage: Line(2, 4, 14, 4); Line(2, 8, 14, 8); Line(2, 12, 14, 12); Dot(5, 4, 1.4f); Dot(11, 8, 1.4f); Dot(7, 12, 1.4f); break;
            case MenuActionGlyph.AddKey: KeyShape(); Line(4, 1, 4, 4); Line(2.5f, 2.5f, 5.5f, 2.5f); break;
            case MenuActionGlyph.RemoveKey: KeyShape(); Line(2.5f, 2.5f, 5.5f, 2.5f); break;
            case MenuActionGlyph.Key: KeyShape(); break;
            case MenuActionGlyph.Info: Circle(8, 8, 6.5f); Line(8, 7, 8, 11.5f); Dot(8, 4.8f, 0.9f); break;
            case MenuActionGlyph.Trash: Line(2.5f, 4, 13.5f, 4); Line(6, 2, 10, 2); g.DrawLines(pen, new[] { P(4, 4), P(4.8f, 14), P(11.2f, 14), P(12, 4) }); break;
            case MenuActionGlyph.Settings: Circle(8, 8, 2.5f); for (var a = 0; a < 8; a++) { var t = a * Math.PI / 4; Line(8 + 4.5f * (float)Math.Cos(t), 8 + 4.5f * (float)Math.Sin(t), 8 + 6.5f * (float)Math.Cos(t), 8 + 6.5f * (float)Math.Sin(t)); } break;
            case MenuActionGlyph.Appearance: Circle(8, 8, 6.5f); g.FillPie(brush, r.X + 1.5f * k, r.Y + 1.5f * k, 13 * k, 13 * k, 90, 180); break;
            case MenuActionGlyph.Dark: g.DrawArc(pen, r.X + 2 * k, r.Y + 2 * k, 12 * k, 12 * k, 60, 270); g.DrawArc(pen, r.X + 6 * k, r.Y + 1 * k, 8 * k, 8 * k, 110, 130); break;
            case MenuActionGlyph.Light: Circle(8, 8, 3); for (var a = 0; a < 8; a++) { var t = a * Math.PI / 4; Line(8 + 5 * (float)Math.Cos(t), 8 + 5 * (float)Math.Sin(t), 8 + 6.8f * (float)Math.Cos(t), 8 + 6.8f * (float)Math.Sin(t)); } break;
            case MenuActionGlyph.System: Box(1.5f, 2.5f, 13, 9); Line(5, 14, 11, 14); Line(8, 11.5f, 8, 14); break;
            case MenuActionGlyph.Clock: Circle(8, 8, 6.5f); Line(8, 4, 8, 8); Line(8, 8, 11, 10); break;
            case MenuActionGlyph.Startup: Line(8, 1.5f, 8, 8); g.DrawArc(pen, r.X + 2 * k, r.Y + 3 * k, 12 * k, 12 * k, -50, 280); break;
            case MenuActionGlyph.Usb: Line(8, 1.5f, 8, 14); Line(8, 6, 4, 4); Line(8, 9, 12, 7); Dot(8, 14, 1.6f); Box(3, 2.5f, 2, 2); Dot(12, 6.5f, 1.2f); break;
            case MenuActionGlyph.AutoUpdate: g.DrawArc(pen, r.X + 2 * k, r.Y + 2 * k, 12 * k, 12 * k, 20, 300); Line(14, 3, 14, 7); Line(14, 7, 10, 7); break;
            case MenuActionGlyph.Download: Line(8, 1.5f, 8, 10); Line(4.5f, 6.5f, 8, 10); Line(11.5f, 6.5f, 8, 10); Line(2, 14, 14, 14); break;
            case MenuActionGlyph.Quit: g.DrawLines(pen, new[] { P(7, 2), P(2, 2), P(2, 14), P(7, 14) }); Line(6, 8, 14.5f, 8); Line(11.5f, 5, 14.5f, 8); Line(11.5f, 11, 14.5f, 8); break;
        }
        g.Restore(state);
    }
}
