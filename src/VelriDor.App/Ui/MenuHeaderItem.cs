using System.Drawing.Drawing2D;
using System.Runtime.Versioning;

namespace VelriDor.App.Ui;

/// <summary>
/// The tray menu's first row: the brand mark and name, the drive's state and a status dot
/// (green open, grey locked, accent while changing).
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class MenuHeaderItem : ToolStripItem
{
    private readonly string _brand;
    private readonly string _state;
    private readonly bool? _open;

    public MenuHeaderItem(string brand, string state, bool? open)
    {
        _brand = brand;
        _state = state;
        _open = open;
        Text = brand;
        Margin = Padding.Empty;
        Padding = Padding.Empty;
    }

    public override bool CanSelect => false;

    private int Mark => Theme.Px(28);

    public int NaturalWidth
    {
        get
        {
            var brand = TextRenderer.MeasureText(_brand, Theme.SectionTitle, Size.Empty, TextFormatFlags.NoPadding).Width;
            var state = TextRenderer.MeasureText(_state, Theme.Menu, Size.Empty, TextFormatFlags.NoPadding).Width;
            return Theme.Px(12) + Mark + Theme.Px(10) + Math.Max(brand, state + Theme.Px(14)) + Theme.Px(16);
        }
    }

    public override Size GetPreferredSize(Size constrainingSize) =>
        new(Math.Max(NaturalWidth, constrainingSize.Width), Theme.Px(52));

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var left = Theme.Px(12);
        BrandIcons.DrawMain(g, new Rectangle(left, (Height - Mark) / 2, Mark, Mark));
        var textLeft = left + Mark + Theme.Px(10);
        var half = Height / 2;
        TextRenderer.DrawText(g, _brand, Theme.SectionTitle, new Rectangle(textLeft, 0, Width - textLeft, half + Theme.Px(2)), Theme.Text,
            TextFormatFlags.Bottom | TextFormatFlags.Left | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
        var dot = Theme.Px(7);
        var color = _open switch { true => Theme.Success, false => Theme.MenuMuted, null => Theme.Accent };
        using (var b = new SolidBrush(color)) g.FillEllipse(b, textLeft, half + Theme.Px(6), dot, dot);
        TextRenderer.DrawText(g, _state, Theme.Menu, new Rectangle(textLeft + dot + Theme.Px(7), half + Theme.Px(2), Width - textLeft, half - Theme.Px(2)), Theme.MenuMuted,
            TextFormatFlags.Top | TextFormatFlags.Left | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
}
