using System.Runtime.Versioning;

namespace VelriDor.App.Ui;

/// <summary>
/// The base window of every screen: themed, fixed-size chrome sized by its content (see
/// <see cref="WizardHost"/>), kept inside the screen's working area.
/// </summary>
[SupportedOSPlatform("windows")]
internal class AppWindow : Form
{
    private Action? _contentLayout;

    public static string AppName => Loc.BrandName;

    public AppWindow()
    {
        Text = AppName;
        Icon = BrandIcons.CreateMainIcon();
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        Font = Theme.Body;
        Theme.Changed += OnThemeChanged;
    }

    /// <summary>Called again whenever the content may need another size, e.g. after a theme change.</summary>
    public void SetContentLayout(Action relayout) => _contentLayout = relayout;

    /// <summary>Shows the window centred on the screen's working area and brings it to the front.</summary>
    public void ShowCentered()
    {
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        StartPosition = FormStartPosition.Manual;
        Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
        Show();
        Activate();
    }

    /// <summary>The largest client area that fits the working area of this window's screen.</summary>
    public Size AvailableClientSize()
    {
        var area = Screen.FromControl(this).WorkingArea;
        var chrome = Size - ClientSize;
        return new Size(Math.Max(1, area.Width - chrome.Width), Math.Max(1, area.Height - chrome.Height));
    }

    /// <summary>Moves the window back inside the working area when a resize pushed it past an edge.</summary>
    public void KeepInWorkingArea()
    {
        var area = Screen.FromControl(this).WorkingArea;
        var x = Math.Max(area.Left, Math.Min(Left, area.Right - Width));
        var y = Math.Max(area.Top, Math.Min(Top, area.Bottom - Height));
        if (x != Left || y != Top) Location = new Point(x, y);
    }

    private void OnThemeChanged()
    {
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(() =>
        {
            if (IsDisposed) return;
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Theme.ApplyTo(this);
            _contentLayout?.Invoke();
            Invalidate(true);
        });
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) Theme.Changed -= OnThemeChanged;
        base.Dispose(disposing);
    }
}
