/*
 * Models vault inputs as sealed records nested in one abstract base, so handlers can switch on the
 * concrete type; records compare by value, so two parameterless cases of the same kind are equal.
 */
using VelriDor.Core;

namespace VelriDor.Vault;

public abstract record VaultEvent {
    public sealed record UnlockRequested : VaultEvent;

    public sealed record KeyInserted : VaultEvent;

    public sealed record KeyRemoved : VaultEvent;

    public sealed record AssertionSucceeded : VaultEvent;

    public sealed record AssertionFailed(VelriDorErrorKind Error) : VaultEvent;

    /// <summary>
    /// Both success mounts carry the resulting mount point.
    /// </summary>
    public sealed record Mounted(MountPoint Mp) : VaultEvent;

    public sealed record MountFailed(VelriDorErrorKind Error) : VaultEvent;

    public sealed record DecoyMounted(MountPoint Mp) : VaultEvent;

    public sealed record GraceExpired : VaultEvent;

    public sealed record WillSleep : VaultEvent;

    public sealed record Detached : VaultEvent;
}
