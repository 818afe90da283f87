/*
 * Models outgoing vault notices as nested sealed records; only UnlockFailed carries data, the same
 * error kind that failing events carry.
 */
using VelriDor.Core;

namespace VelriDor.Vault;

public abstract record VaultNotice {
    public sealed record AwaitingTouch : VaultNotice;

    public sealed record Unlocked : VaultNotice;

    public sealed record UnlockFailed(VelriDorErrorKind Error) : VaultNotice;

    public sealed record ForcedLock : VaultNotice;

    public sealed record Relocked : VaultNotice;
}
