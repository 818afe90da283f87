using System.Globalization;

namespace VelriDor.App;

/// <summary>
/// Localization seam. The product is English only for now: every string is routed
/// through this class, so a later language is a resource-only change with no
/// call-site edits.
///
/// Convention: UI strings call <see cref="T"/> (identity today) so the literal sites
/// stay greppable; <see cref="F"/> for formatted strings. The current culture is
/// pinned to en-US at startup so a non-English Windows host can't shift dotted
/// versions or dates.
/// </summary>
internal static class Loc
{
    /// <summary>
    /// Formatting uses this culture explicitly, so F gives the same output even on threads whose
    /// culture was changed.
    /// </summary>
    private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en-US");

    /// <summary>The product name shown in the tray, titles and notifications.</summary>
    internal const string BrandName = "CYDENIX";

    /// <summary>Pin the process to English for both new threads and the main thread.</summary>
    internal static void Init()
    {
        // The defaults cover threads created later; the current settings cover the thread already
        // running.
        CultureInfo.DefaultThreadCurrentCulture = English;
        CultureInfo.DefaultThreadCurrentUICulture = English;
        CultureInfo.CurrentCulture = English;
        CultureInfo.CurrentUICulture = English;
    }

    /// <summary>Translate an English string (English-only: the literal itself).</summary>
    internal static string T(string key) => key;

    /// <summary>Translate + format (format placeholders survive translation).</summary>
    internal static string F(string key, params object[] args)
        => string.Format(English, key, args);
}
