using System.Windows.Forms;

namespace VelriDor.App.Screens;

/// <summary>
/// "Connect existing <c>.cydenix</c>": a plain folder picker starting in the default vault
/// directory.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class AddExistingForm
{
    /// <summary>Returns the chosen folder, or null if the user cancelled.</summary>
    public static string? PickFolder()
    {
        // `using` disposes the dialog after it returns, on both OK and cancel.
        using var dialog = new FolderBrowserDialog
        {
            Description = Loc.T("Choose a .cydenix folder"),
            SelectedPath = AppRegistry.DefaultVaultDirectory(),
            UseDescriptionForTitle = true
        };
        // Any result other than OK, including closing the dialog, counts as a cancel and returns
        // null.
        return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : null;
    }
}
