/*
 * Sorts failures into kinds and carries the details a caller needs. Several names alias one value,
 * so a check on Kind treats them as the same failure. Static factories fix each failure's kind and
 * message. Each one also sets any optional details that apply: a path, block index, format version
 * or the recoverable flag. Properties a factory leaves unset stay null or false.
 */
namespace VelriDor.Core;

/// <summary>
/// What went wrong, for callers and <c>UserFacing</c>. Names that stand for the same failure share
/// one value.
/// </summary>
public enum VelriDorErrorKind
{
    NoKey,
    KeyNotRegistered,
    /// <summary>
    /// These aliases equal KeyNotRegistered, so a switch on Kind cannot tell them apart, and
    /// ToString of that value gives just one of the names.
    /// </summary>
    CredentialNotOnThisKey = KeyNotRegistered,
    InvalidCredential = KeyNotRegistered,
    AllAttemptsFailed = KeyNotRegistered,
    /// <summary>
    /// It follows the aliases, so it takes KeyNotRegistered + 1: NoKey 0, KeyNotRegistered 1,
    /// Timeout 2, and the values stay gapless.
    /// </summary>
    Timeout,
    PinNeeded,
    PinWrong,
    PinBlocked,
    UnwrapFailed,
    BadMnemonic,
    KeyNotGenuine,
    /// <summary>
    /// The same value as KeyNotGenuine; KeyRoleForbidden then takes KeyNotGenuine + 1.
    /// </summary>
    DeviceNotAllowed = KeyNotGenuine,
    KeyRoleForbidden,
    DuplicateEnrollment,
    DokanNotInstalled,
    DokanMountFailed,
    NoFreeLetter,
    MetaCorrupt,
    UnsupportedVersion,
    SlotsMinimum,
    /// <summary>
    /// This alias makes WouldLeaveTooFewUnlockers() report Kind SlotsMinimum.
    /// </summary>
    WouldLeaveTooFewUnlockers = SlotsMinimum,
    BlockIntegrity,
    Fido2ApiTooOld,
    VolumeLocked,
}

public sealed class VelriDorException : Exception
{
    public VelriDorErrorKind Kind { get; }
    /// <summary>
    /// Optional details are set only by the factories that know them; init-only, so they cannot
    /// change afterwards.
    /// </summary>
    public string? Path { get; private init; }
    public uint? BlockIndex { get; private init; }
    public int? Version { get; private init; }
    /// <summary>
    /// No factory shown sets this, so it stays null for them.
    /// </summary>
    public int? RetriesLeft { get; private init; }
    /// <summary>MetaCorrupt only: the backup header could still be used.</summary>
    public bool Recoverable { get; private init; }

    /// <summary>
    /// With no message, the text is the kind's name.
    /// </summary>
    public VelriDorException(VelriDorErrorKind kind, string? message = null) : base(message ?? kind.ToString()) => Kind = kind;

    public static VelriDorException NoAuthenticatorPresent() => new(VelriDorErrorKind.NoKey, "No security key is present");
    /// <summary>
    /// Kind here reads as KeyNotRegistered, since the two names share a value.
    /// </summary>
    public static VelriDorException CredentialNotOnThisKey() => new(VelriDorErrorKind.CredentialNotOnThisKey, "The credential is not on this key");
    public static VelriDorException TouchTimeout() => new(VelriDorErrorKind.Timeout, "The key was not touched in time");
    public static VelriDorException PinRequired() => new(VelriDorErrorKind.PinNeeded, "The key needs its PIN");
    public static VelriDorException UnwrapFailed() => new(VelriDorErrorKind.UnwrapFailed, "The key could not be unwrapped");
    public static VelriDorException InvalidRecoveryPhrase() => new(VelriDorErrorKind.BadMnemonic, "The recovery phrase is not valid");
    public static VelriDorException NotGenuineKey() => new(VelriDorErrorKind.KeyNotGenuine, "This key is not an allowed device");
    public static VelriDorException NotCydenixKey() => new(VelriDorErrorKind.KeyRoleForbidden, "This key is not a CYDENIX Key");
    public static VelriDorException KeyAlreadyAdded() => new(VelriDorErrorKind.DuplicateEnrollment, "This key is already added");
    public static VelriDorException WouldLeaveTooFewUnlockers() => new(VelriDorErrorKind.WouldLeaveTooFewUnlockers, "At least two ways to unlock must remain");
    public static VelriDorException NoFreeLetter() => new(VelriDorErrorKind.NoFreeLetter, "No drive letter is free");
    public static VelriDorException DokanNotInstalled() => new(VelriDorErrorKind.DokanNotInstalled, "The Dokan driver is not installed");

    /// <summary>
    /// Defaults to not recoverable, as HeaderStore.Load uses it when neither copy reads.
    /// </summary>
    public static VelriDorException HeaderCorrupt(bool recoverable = false) =>
        new(VelriDorErrorKind.MetaCorrupt, "The metadata is corrupt") { Recoverable = recoverable };

    public static VelriDorException UnsupportedVersion(int version) =>
        new(VelriDorErrorKind.UnsupportedVersion, $"Format version {version} is newer than this app") { Version = version };

    /// <summary>
    /// Records which file and block failed, for callers that report or skip it.
    /// </summary>
    public static VelriDorException LdfsBlockCorrupt(string path, uint blockIndex) =>
        new(VelriDorErrorKind.BlockIntegrity, $"Block {blockIndex} of {path} failed verification") { Path = path, BlockIndex = blockIndex };
}
