using VelriDor.Core;

namespace VelriDor.App;

/// <summary>
/// Maps an error to the single user-facing string used consistently at every site
/// that shows it, so this is the only place these strings are decided.
/// </summary>
internal static class UserFacing
{
    /// <summary>The copy for "this key isn't genuine".</summary>
    public static string NotGenuineKeyMessage => Error(VelriDorErrorKind.KeyNotGenuine);

    /// <summary>
    /// Any kind without its own arm falls through to the generic line, so a newly added kind shows
    /// "Something went wrong" until a message is mapped here.
    /// </summary>
    public static string Error(VelriDorErrorKind kind) => kind switch
    {
        VelriDorErrorKind.NoKey => Loc.T("No key found. Please insert your key and try again."),
        VelriDorErrorKind.KeyNotRegistered => Loc.T("This key isn’t registered to this CYDENIX Drive. Use a registered key, or unlock with your recovery phrase."),
        VelriDorErrorKind.Timeout => Loc.T("Your key wasn’t confirmed. Try again and touch your key when it blinks."),
        VelriDorErrorKind.PinNeeded => Loc.T("CYDENIX Drive requires your PIN to unlock."),
        VelriDorErrorKind.PinWrong => Loc.T("Wrong PIN."),
        VelriDorErrorKind.PinBlocked => Loc.T("The PIN on this CYDENIX Key is locked.\n\nTo access this CYDENIX Drive, use your backup key or recovery phrase. You can also reset this CYDENIX Key and register it again later."),
        VelriDorErrorKind.UnwrapFailed => Loc.T("Couldn’t unlock your CYDENIX Drive with this key. The metadata may be corrupt, or the key misbehaved."),
        VelriDorErrorKind.BadMnemonic => Loc.T("That recovery phrase isn’t valid. Check the spelling and order of the 24 words."),
        VelriDorErrorKind.KeyNotGenuine => Loc.T("This key isn’t supported and can’t be used. Please use a supported key."),
        VelriDorErrorKind.DokanNotInstalled => Loc.T("Dokan isn’t installed. Please reinstall CYDENIX."),
        VelriDorErrorKind.MetaCorrupt => Loc.T("Both the CYDENIX Drive metadata and its backup are corrupt."),
        VelriDorErrorKind.UnsupportedVersion => Loc.T("This CYDENIX Drive’s format is newer than this app. Please update the app first."),
        VelriDorErrorKind.SlotsMinimum => Loc.T("Can’t remove this key: every CYDENIX Drive must keep at least two ways to unlock (including the recovery phrase)."),
        VelriDorErrorKind.NoFreeLetter => Loc.T("No drive letter is available."),
        VelriDorErrorKind.KeyRoleForbidden => Loc.T("This key can’t be used with CYDENIX Drive. If it’s a CYDENIX Key that was reset, set it up again with CYDENIX Key Manager or contact support."),
        VelriDorErrorKind.DuplicateEnrollment => Loc.T("This key has already been added to this CYDENIX Drive. Insert a different CYDENIX Key."),
        _ => GenericFailure(kind.ToString()),
    };

    /// <summary>
    /// Everything that doesn't map to a specific message: records the raw detail to
    /// the trace and shows one safe generic line.
    /// </summary>
    public static string GenericFailure(object detail)
    {
        // The raw detail goes only to the trace and never to the user, so type names, paths or
        // kind names stay out of the UI.
        System.Diagnostics.Trace.WriteLine($"[CYDENIX] unexpected error: {detail}");
        return Loc.T("Something went wrong. Please try again.");
    }

    /// <summary>Friendly text for any exception, keyed by VelriDor kind when there
    /// is one. A raw .NET exception is recorded to the trace and shown as the single
    /// safe generic line — never type names or paths.</summary>
    public static string From(Exception e) => e switch
    {
        IOException io when io.Message.StartsWith("A vault already exists here: ", StringComparison.Ordinal)
            => Loc.F("A CYDENIX Drive already exists here:\n{0}", io.Message["A vault already exists here: ".Length..]),
        VelriDorException x => x.Kind switch
        {
            VelriDorErrorKind.PinWrong when x.RetriesLeft is { } n => Loc.F("Wrong PIN. {0} attempt(s) left.", n),
            VelriDorErrorKind.MetaCorrupt when x.Recoverable => Loc.T("The CYDENIX Drive metadata was corrupt, so the backup was used. Please refresh your CYDENIX Drive soon."),
            VelriDorErrorKind.UnsupportedVersion when x.Version is { } v => Loc.F("This CYDENIX Drive’s format version ({0}) is newer than this app. Please update the app first.", v),
            VelriDorErrorKind.Fido2ApiTooOld when x.Version is { } v => Loc.F("This system’s webauthn.dll (version {0}) can’t unlock a security key.", v),
            VelriDorErrorKind.BlockIntegrity => Loc.F("Block {1} of “{0}” failed verification.", x.Path ?? "", x.BlockIndex ?? 0),
            _ => Error(x.Kind),
        },
        _ => GenericFailure(e),
    };
}
