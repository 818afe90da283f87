using System;
using System.Drawing;
using System.Runtime.Versioning;
using System.Windows.Forms;
using VelriDor.App.Ui;

namespace VelriDor.App.Screens;

/// <summary>
/// Helpers for the unlock and settings windows.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class UnlockForm
{
    /// <summary>
    /// Zero-size button for a form's AcceptButton; clicking it runs <paramref name="onEnter"/>.
    /// The visible buttons of each form are custom footer buttons, not this one.
    /// </summary>
    internal static IButtonControl DummyAccept(Form w, Action onEnter)
    {
        // Zero-sized and out of the tab order, so it never shows up in layout or takes focus. It
        // stays visible, because PerformClick through AcceptButton ignores a hidden button.
        var b = new Button { Size = Size.Empty, TabStop = false };
        b.Click += (_, _) => onEnter();
        // Added to the form so it is disposed with it.
        w.Controls.Add(b);
        return b;
    }

    internal static Button DummyCancel(Form w)
    {
        // Zero-sized cancel button: carries DialogResult.Cancel so Esc closes the dialog. It stays
        // visible, because PerformClick through CancelButton ignores a hidden button.
        var b = new Button { DialogResult = DialogResult.Cancel, Size = Size.Empty, TabStop = false };
        // Added to the form so it is disposed with it.
        w.Controls.Add(b);
        return b;
    }
}
