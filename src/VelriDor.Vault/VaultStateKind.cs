/*
 * The six vault phases that the reducer's switch dispatches on.
 */
namespace VelriDor.Vault
{
    public enum VaultStateKind
    {
        Locked,
        AwaitingTouch,
        Mounting,
        Unlocked,
        GracePeriod,
        ForceDetaching
    }
}
