/*
 * Closed set of actions that the vault reducer hands back for its caller to carry out; each nested
 * record is one kind of request.
 */
namespace VelriDor.Vault
{
    public abstract record VaultEffect
    {
        public sealed record DeriveAndUnwrap : VaultEffect;

        public sealed record Mount : VaultEffect;

        public sealed record StartGraceTimer(int Seconds) : VaultEffect;

        public sealed record CancelGraceTimer : VaultEffect;

        public sealed record ForceDetach : VaultEffect;

        public sealed record ZeroizeSecrets : VaultEffect;

        public sealed record Notify(VaultNotice Notice) : VaultEffect;
    }
}
