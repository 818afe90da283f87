using System.Drawing;
using System.Windows.Forms;
using VelriDor.Core;

namespace VelriDor.App.Ui;

/// <summary>
/// A shared wizard chrome: step dots, icon badge, title, body, footer. It makes `AppWindow` itself
/// hug the content — the content's height becomes the window's `ClientSize` — so every window
/// shares one look instead of hard-coded heights.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WizardHost
{
    /// <summary>
    /// Built from the constructor's parameters and never reassigned; callers change what they show
    /// rather than replacing them.
    /// </summary>
    public readonly StepDots Steps;
    public readonly IconBadge Badge;
    public readonly Label Heading;
    public readonly ScrollViewport Body;
    public readonly FlowLayoutPanel Footer;

    private readonly AppWindow _form;
    private bool _titleAbove;
    private bool _showSteps;
    private bool _layingOut;
    private bool _fitting;
    private bool _layingOutBody;

    /// <summary>
    /// The form has been loaded. Every layout pass is a silent no-op until then.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// The last height requested from FitHeight. Load, Shown and the window's content layout
    /// callback fit the window again with this floor.
    /// </summary>
    private int _bodyMinimum;

    /// <summary>
    /// Add order matters for the z-order: Footer, Body, the badge/title row, then the step dots,
    /// each added after the previous one.
    /// </summary>
    public WizardHost(AppWindow form)
    {
        Steps = new StepDots { Width = 200, Height = 8 };
        Badge = new IconBadge();
        Heading = Copy.Title("");
        Body = new ScrollViewport { BackColor = Theme.Bg };
        Footer = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, WrapContents = true, Height = 48, BackColor = Theme.Bg };

        _form = form;
        form.BackColor = Theme.Bg;

        // The badge/title row; Relayout finds it through Badge.Parent, so the badge has to stay a
        // child of this panel.
        var bottom = new Panel { Height = 60, BackColor = Theme.Bg };
        Badge.Location = new Point(0, 2);
        Heading.Location = new Point(70, 10);
        bottom.Controls.Add(Badge);
        bottom.Controls.Add(Heading);

        form.Controls.Add(Footer);
        form.Controls.Add(Body);
        form.Controls.Add(bottom);
        form.Controls.Add(Steps);

        // Each resize lays out again; the _layingOut guard stops the size changes made inside
        // Relayout from re-entering it.
        form.Resize += (_, _) => Relayout();
        // Layout passes before Load would run against the zero-size defaults from construction;
        // they are suppressed until the form has loaded.
        form.Load += (_, _) => { _loaded = true; FitHeight(_bodyMinimum); };
        form.Shown += (_, _) => FitHeight(_bodyMinimum);
        form.SetContentLayout(() => FitHeight(_bodyMinimum));
        Relayout();
    }

    /// <summary>
    /// Sets the badge icon, the title and, when both `step` and `total` are given, the step dots.
    /// `titleAbove` hides the badge and centres the title across the full width.
    /// </summary>
    public void Configure(IconKind icon, string title, int? step = null, int? total = null, bool titleAbove = false)
    {
        _titleAbove = titleAbove;
        Badge.Kind = icon;
        Badge.Visible = !titleAbove;
        Badge.Invalidate();
        Heading.Text = title;
        // The dots show only when both values are given; otherwise they are hidden and take no
        // vertical space.
        _showSteps = step.HasValue && total.HasValue;
        if (step is { } s && total is { } t) Steps.Set(s, t);
        Steps.Visible = _showSteps;
        Relayout();
    }

    /// <summary>Replaces the footer controls, laid out right to left along the bottom.</summary>
    public void SetFooter(params FlatButton[] buttons)
    {
        Footer.Controls.Clear();
        Footer.Visible = buttons.Length > 0;
        // Margins are scaled per call through Theme.Px, so buttons added later follow the form's
        // current scaling.
        foreach (var b in buttons) { b.Margin = new Padding(Theme.Px(_form, 8), 0, 0, Theme.Px(_form, 8)); Footer.Controls.Add(b); }
        Relayout();
    }

    public void ShowContent(Control content)
    {
        // A freshly shown page is scrolled to its top.
        Body.AutoScrollPosition = Point.Empty;
        Body.AutoScrollMinSize = Size.Empty;
        Body.BackColor = Theme.Bg;
        // The page it replaces is disposed, so its window handles don't pile up until the form
        // closes.
        var old = Body.Controls.Cast<Control>().ToList();
        Body.Controls.Clear();
        foreach (var c in old) c.Dispose();
        // Docking is cleared because LayoutBody sets the child's bounds itself; a Fill dock would
        // pin it to the viewport and it could never scroll.
        content.Dock = DockStyle.None;
        Body.Controls.Add(content);
        // Each content size change resizes the scroll area.
        content.SizeChanged += (_, _) => LayoutBody();
        Relayout();
    }

    public void ShowBusy(string text)
    {
        var busyPanel = new BusyPanel { Dock = DockStyle.Fill };
        busyPanel.SetText(text);
        ShowContent(busyPanel);
    }

    public void Relayout()
    {
        // Re-entry guard: Relayout changes sizes that raise Resize and SizeChanged, which would
        // call it again.
        if (_layingOut || !_loaded) return;
        _layingOut = true;
        try
        {
            EnsureFooterFits();

            var pad = Theme.Px(_form, 32);
            // The content layout below has to stay inside the window's client width.
            var innerWidth = Math.Max(1, _form.ClientSize.Width - pad * 2);
            Footer.Width = innerWidth;
            if (Footer.Controls.Count > 0)
                Footer.Height = Math.Max(Theme.Px(_form, 48), Footer.GetPreferredSize(new Size(innerWidth, 0)).Height);

            var y = Theme.Px(_form, 40);
            if (_showSteps) { Steps.Location = new Point(pad, y); Steps.Width = innerWidth; y += Steps.Height + Theme.Px(_form, 24); }
            if (Badge.Parent is { } row)
            {
                row.Location = new Point(pad, y);
                row.Width = innerWidth;
                if (_titleAbove)
                {
                    Heading.AutoSize = false;
                    Heading.TextAlign = ContentAlignment.MiddleCenter;
                    Heading.Location = new Point(0, 0);
                    Heading.MaximumSize = new Size(innerWidth, 0);
                    Heading.Width = innerWidth;
                    Heading.Height = Heading.GetPreferredSize(new Size(innerWidth, 0)).Height;
                    row.Height = Heading.Height + Theme.Px(_form, 8);
                }
                else
                {
                    Heading.AutoSize = true;
                    Heading.TextAlign = ContentAlignment.MiddleLeft;
                    var bs = Theme.Px(_form, 56);
                    var gap = Theme.Px(_form, 14);
                    Badge.Size = new Size(bs, bs);
                    // AutoSize is set back to false right after it is set to true; the explicit
                    // Size below is what ends up in force.
                    Heading.AutoSize = false;
                    Heading.Location = new Point(bs + gap, Theme.Px(_form, 10));
                    Heading.MaximumSize = new Size(Math.Max(1, innerWidth - bs - gap), 0);
                    Heading.Size = new Size(Math.Max(1, innerWidth - bs - gap),
                        Heading.GetPreferredSize(new Size(Math.Max(1, innerWidth - bs - gap), 0)).Height);
                    // The row is at least as tall as the badge plus 4, so a short title never cuts
                    // off the badge.
                    row.Height = Math.Max(bs + Theme.Px(_form, 4), Heading.Height + Theme.Px(_form, 10));
                }
                y += row.Height + Theme.Px(_form, 24);
            }
            // Re-anchored against the footer's actual height every pass, not a fixed constant.
            Footer.Location = new Point(pad, _form.ClientSize.Height - pad - Footer.Height);
            Footer.Width = innerWidth;
            Body.Location = new Point(pad, y);
            // Leaves a 16-pixel gap above the footer; the Max(1, …) keeps the height positive when
            // the window is too short.
            Body.Size = new Size(innerWidth, Math.Max(1, Footer.Top - Theme.Px(_form, 16) - y));
            LayoutBody();
        }
        finally
        {
            _layingOut = false;
        }
    }

    /// <summary>
    /// The single sizing path: fit the width to the footer's buttons, lay the content out at that
    /// width, then set the height to the taller of `bodyMin` and the content's preferred height,
    /// clamped to the working area. Width is computed first on purpose — a height measured at a
    /// width that is about to change would be stale.
    /// </summary>
    public void FitHeight(int bodyMin)
    {
        // Stored before the guard so a call made before Load is replayed later by the Load, Shown
        // and content-layout callbacks.
        _bodyMinimum = bodyMin;
        if (_fitting || !_loaded || _form.IsDisposed) return;
        _fitting = true;
        try
        {
            EnsureFooterFits();
            var pad = Theme.Px(_form, 32);
            var minWidth = Theme.Px(_form, 560);
            // Starts with both side margins; for example two buttons 120 wide with an 8 margin
            // each give 64 + 256 = 320, which is below the 560 minimum.
            var footerWidth = pad * 2; // margins included
            foreach (Control button in Footer.Controls)
                footerWidth += button.Width + button.Margin.Horizontal;
            var width = Math.Max(minWidth, footerWidth);

            // Never taller or wider than the space available on the window's screen.
            var workArea = _form.AvailableClientSize();
            // The working-area cap wins over the footer width, so on a narrow screen the buttons
            // wrap (WrapContents) instead of running past the edge.
            width = Math.Min(Math.Max(width, footerWidth), workArea.Width);
            _form.ClientSize = new Size(width, _form.ClientSize.Height);
            Relayout(); // re-wraps the content against the width just decided

            var badgeRowH = Badge.Parent?.Height ?? Theme.Px(_form, 56);
            var stepsBlock = _showSteps ? Steps.Height + Theme.Px(_form, 24) : 0;
            var innerWidth = Math.Max(1, width - pad * 2);
            var contentH = Body.Controls.Count == 1 ? MeasureContent(Body.Controls[0], innerWidth) : 0;
            var natural = Theme.Px(_form, 40) + stepsBlock + badgeRowH + Theme.Px(_form, 24)
                          + Math.Max(Theme.Px(_form, bodyMin), contentH) + Theme.Px(_form, 16)
                          + Footer.Height + pad;
            var targetH = Math.Min(natural, workArea.Height);
            _form.ClientSize = new Size(width, targetH);
            // A second pass is needed because the footer is anchored to the client height, which
            // has only just been set.
            Relayout(); // footer repositioned from the settled height, then KeepInWorkingArea.
            _form.KeepInWorkingArea();
        }
        finally { _fitting = false; }
    }

    /// <summary>
    /// Re-measures every footer button and grows the footer to at least the height of its
    /// tallest control; an empty footer collapses to zero height.
    /// </summary>
    private void EnsureFooterFits()
    {
        var maxH = 0;
        foreach (Control c in Footer.Controls)
        {
            if (c is FlatButton b)
            {
                // Re-measure before reading back, so a stale size is never used.
                var preferred = b.GetPreferredSize(Size.Empty);
                b.MinimumSize = Size.Empty;
                b.Size = preferred;
                maxH = Math.Max(maxH, preferred.Height);
            }
            else maxH = Math.Max(maxH, c.Height);
        }
        // An empty footer collapses to 0; a non-empty one is never shorter than 48 scaled pixels.
        Footer.Height = maxH > 0 ? Math.Max(Theme.Px(_form, 48), maxH) : 0;
    }

    // Sizes the body's only child to the viewport's width and lets the viewport scroll it.
    private void LayoutBody()
    {
        // The content sets SizeChanged from inside this method, so the flag stops it from
        // recursing.
        if (_layingOutBody || Body.Controls.Count != 1) return;
        _layingOutBody = true;
        try
        {
            var c = Body.Controls[0];
            var w = Math.Max(1, Body.Width);
            var h = MeasureContent(c, w);
            if (h > Body.ClientSize.Height)
            {
                // Overflows vertically: the scrollbar that appears will narrow the usable width by
                // its own thickness, so re-measure there before committing to this content height.
                w = Math.Max(1, w - Body.ScrollbarWidth);
                h = MeasureContent(c, w);
            }

            Body.AutoScroll = true;
            // Placed at the current scroll offset so relaying out keeps the user's scroll
            // position.
            c.SetBounds(0, Body.AutoScrollPosition.Y, w, h);
            Body.AutoScrollMinSize = new Size(0, h);
        }
        finally
        {
            _layingOutBody = false;
        }
    }

    /// <summary>
    /// A content control's preferred height at a fixed `width`, its child labels wrapped against
    /// it. Width is set before measuring.
    /// </summary>
    private static int MeasureContent(Control content, int width)
    {
        if (content is Label textLabel)
        {
            // A label's AutoSize would override the width set below, so it is turned off before
            // measuring.
            textLabel.AutoSize = false;
            textLabel.MaximumSize = Size.Empty;
        }
        content.Width = width;

        if (content is FlowLayoutPanel panel)
        {
            panel.MaximumSize = new Size(width, 0);
            foreach (Control c in panel.Controls)
                if (c is Label label) label.MaximumSize = new Size(Math.Max(1, width - c.Margin.Horizontal), 0);
        }

        content.PerformLayout();
        return content.GetPreferredSize(new Size(width, 0)).Height;
    }
}
