namespace VelriDor.Vault;

/// <summary>Where a drive is mounted, e.g. <c>X:\</c>.</summary>
public sealed record MountPoint(string Path);

/// <summary>
/// The vault's state; records compare by value, so a state carrying the same mount point is the
/// same state.
/// </summary>
public sealed record VaultState(VaultStateKind Kind, MountPoint? MountPoint = null)
{
    public static VaultState Locked { get; } = new(VaultStateKind.Locked);
    public static VaultState AwaitingTouch { get; } = new(VaultStateKind.AwaitingTouch);
    public static VaultState Mounting { get; } = new(VaultStateKind.Mounting);
    public static VaultState ForceDetaching { get; } = new(VaultStateKind.ForceDetaching);

    public static VaultState Unlocked(MountPoint mp) => new(VaultStateKind.Unlocked, mp);
    public static VaultState GracePeriod(MountPoint mp) => new(VaultStateKind.GracePeriod, mp);
}
