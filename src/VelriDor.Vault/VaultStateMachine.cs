/*
 * Computes vault transitions as a pure function: given the current state, an incoming event and
 * the policy, it returns the next state and an ordered list of effects, and performs no I/O
 * itself. The effect arrays are listed in the order their actions are meant to run, so zeroizing
 * always comes before a failure or lock notice.
 */
using System;
using System.Collections.Generic;
using VelriDor.Core;

namespace VelriDor.Vault
{
    public static class VaultStateMachine
    {
        /// <summary>
        /// An event that the current kind does not handle breaks out of the switch to the final
        /// return, so Detached while Locked, for example, is ignored.
        /// </summary>
        public static (VaultState NewState, IReadOnlyList<VaultEffect> Effects) Reduce(VaultState state, VaultEvent evt, Policy policy)
        {
            switch (state.Kind)
            {
                case VaultStateKind.Locked:
                    // Either an explicit request or inserting the key starts an unlock, and the
                    // touch prompt is listed before key derivation.
                    if (evt is VaultEvent.UnlockRequested || evt is VaultEvent.KeyInserted)
                        return (VaultState.AwaitingTouch, new VaultEffect[] { new VaultEffect.Notify(new VaultNotice.AwaitingTouch()), new VaultEffect.DeriveAndUnwrap() });
                    // A decoy mount skips touch and mounting and goes straight to Unlocked, using
                    // the mount point the event carries.
                    if (evt is VaultEvent.DecoyMounted dm)
                        return (VaultState.Unlocked(dm.Mp), new VaultEffect[] { new VaultEffect.Notify(new VaultNotice.Unlocked()) });
                    break;

                case VaultStateKind.AwaitingTouch:
                    if (evt is VaultEvent.AssertionSucceeded) return (VaultState.Mounting, new VaultEffect[] { new VaultEffect.Mount() });
                    if (evt is VaultEvent.AssertionFailed af) return (VaultState.Locked, new VaultEffect[] { new VaultEffect.ZeroizeSecrets(), new VaultEffect.Notify(new VaultNotice.UnlockFailed(af.Error)) });
                    // Pulling the key mid-touch zeroizes without sending any notice.
                    if (evt is VaultEvent.KeyRemoved) return (VaultState.Locked, new VaultEffect[] { new VaultEffect.ZeroizeSecrets() });
                    break;

                case VaultStateKind.Mounting:
                    if (evt is VaultEvent.Mounted m) return (VaultState.Unlocked(m.Mp), new VaultEffect[] { new VaultEffect.Notify(new VaultNotice.Unlocked()) });
                    if (evt is VaultEvent.MountFailed mf) return (VaultState.Locked, new VaultEffect[] { new VaultEffect.ZeroizeSecrets(), new VaultEffect.Notify(new VaultNotice.UnlockFailed(mf.Error)) });
                    break;

                case VaultStateKind.Unlocked:
                    if (evt is VaultEvent.KeyRemoved)
                    {
                        // A GracePeriodSec of zero or less means no grace, so removal
                        // force-detaches at once; a value of 30 starts a 30-second timer and keeps
                        // the mount point.
                        if (policy.GracePeriodSec > 0)
                            return (VaultState.GracePeriod(state.MountPoint!), new VaultEffect[] { new VaultEffect.StartGraceTimer(policy.GracePeriodSec) });

                        return (VaultState.ForceDetaching, new VaultEffect[] { new VaultEffect.ForceDetach() });
                    }
                    
                    if (evt is VaultEvent.WillSleep)
                    {
                        if (policy.LockOnSleep)
                            return (VaultState.ForceDetaching, new VaultEffect[] { new VaultEffect.ForceDetach() });
                        
                        // With LockOnSleep off, sleep leaves the vault unlocked and returns the
                        // same state with no effects.
                        return (state, Array.Empty<VaultEffect>());
                    }
                    break;

                case VaultStateKind.GracePeriod:
                    // Reinserting the key during grace restores Unlocked on the held mount point
                    // and cancels the timer.
                    if (evt is VaultEvent.KeyInserted) return (VaultState.Unlocked(state.MountPoint!), new VaultEffect[] { new VaultEffect.CancelGraceTimer() });
                    if (evt is VaultEvent.GraceExpired) return (VaultState.ForceDetaching, new VaultEffect[] { new VaultEffect.ForceDetach() });
                    // Sleep during grace detaches whatever LockOnSleep says, cancelling the timer
                    // first.
                    if (evt is VaultEvent.WillSleep) return (VaultState.ForceDetaching, new VaultEffect[] { new VaultEffect.CancelGraceTimer(), new VaultEffect.ForceDetach() });
                    break;

                case VaultStateKind.ForceDetaching:
                    // Only a completed detach leaves this state; secrets are zeroized before the
                    // forced-lock notice.
                    if (evt is VaultEvent.Detached) return (VaultState.Locked, new VaultEffect[] { new VaultEffect.ZeroizeSecrets(), new VaultEffect.Notify(new VaultNotice.ForcedLock()) });
                    break;
            }

            return (state, Array.Empty<VaultEffect>());
        }
    }
}
