// Stands in for the WinForms members of .NET 6+ that net48 and Mono's WinForms lack. Compiled into
// the tray program (VelriDor.App), the only project with windows.
using System.Runtime.CompilerServices;

namespace System.Windows.Forms
{
    internal static class WinFormsCompat
    {
        private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

        extension(TextBox box)
        {
            /// <summary>Kept with the box; net48's TextBox draws no cue text.</summary>
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(box, out var text) ? text : "";
                set
                {
                    Placeholders.Remove(box);
                    Placeholders.Add(box, value ?? "");
                }
            }
        }

        extension(FolderBrowserDialog dialog)
        {
            /// <summary>net48's folder dialog always shows the description inside the dialog; it has no title of its own to set.</summary>
            public bool UseDescriptionForTitle
            {
                get => false;
                set { }
            }
        }
    }
}

namespace VelriDor.App
{
    /// <summary>What the .NET 6+ WinForms build generates for the project's settings.</summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
