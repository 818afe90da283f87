/*
 * Tests VaultStateMachine.Reduce as a pure function with no I/O. Each case passes a state and an
 * event, plus a Policy built from the grace seconds and LockOnSleep. It then compares both the
 * next state and the exact list of effects. The Expect overloads use a grace of 0 and LockOnSleep
 * true unless a case sets otherwise.
 */
using VelriDor.Core;
using VelriDor.Vault;

namespace VelriDor.Tests;

public class VaultStateMachineTests
{
    private static readonly MountPoint Mp = new("X:\\");

    /// <summary>
    /// Because lockOnSleep defaults to true, WillSleep detaches an unlocked vault unless a case
    /// passes false.
    /// </summary>
    private static (VaultState, IReadOnlyList<VaultEffect>) Reduce(VaultState s, VaultEvent e, int grace = 0, bool lockOnSleep = true) =>
        VaultStateMachine.Reduce(s, e, new Policy { GracePeriodSec = grace, LockOnSleep = lockOnSleep });

    private static void Expect(VaultState from, VaultEvent evt, VaultState to, params VaultEffect[] effects) => Expect(from, evt, 0, to, effects);

    private static void Expect(VaultState from, VaultEvent evt, int grace, VaultState to, params VaultEffect[] effects)
    {
        var (next, fx) = Reduce(from, evt, grace);
        Assert.Equal(to, next);
        // Assert.Equal compares the arrays element by element, so effect order counts. For
        // example, ZeroizeSecrets must come before Notify.
        Assert.Equal(effects, fx);
    }

    [Fact]
    public void UnlockRunsFromTouchThroughMountToUnlocked()
    {
        // UnlockRequested and KeyInserted from Locked produce the same state and the same two
        // effects.
        Expect(VaultState.Locked, new VaultEvent.UnlockRequested(), VaultState.AwaitingTouch,
            new VaultEffect.Notify(new VaultNotice.AwaitingTouch()), new VaultEffect.DeriveAndUnwrap());
        Expect(VaultState.Locked, new VaultEvent.KeyInserted(), VaultState.AwaitingTouch,
            new VaultEffect.Notify(new VaultNotice.AwaitingTouch()), new VaultEffect.DeriveAndUnwrap());
        Expect(VaultState.AwaitingTouch, new VaultEvent.AssertionSucceeded(), VaultState.Mounting, new VaultEffect.Mount());
        Expect(VaultState.Mounting, new VaultEvent.Mounted(Mp), VaultState.Unlocked(Mp), new VaultEffect.Notify(new VaultNotice.Unlocked()));
        // A decoy mount goes from Locked straight to Unlocked, skipping touch and mount.
        Expect(VaultState.Locked, new VaultEvent.DecoyMounted(Mp), VaultState.Unlocked(Mp), new VaultEffect.Notify(new VaultNotice.Unlocked()));
    }

    [Fact]
    public void FailuresReturnToLockedAndWipeSecrets()
    {
        Expect(VaultState.AwaitingTouch, new VaultEvent.AssertionFailed(VelriDorErrorKind.Timeout), VaultState.Locked,
            new VaultEffect.ZeroizeSecrets(), new VaultEffect.Notify(new VaultNotice.UnlockFailed(VelriDorErrorKind.Timeout)));
        // Removing the key during a touch wipes secrets but sends no notice, unlike a timeout.
        Expect(VaultState.AwaitingTouch, new VaultEvent.KeyRemoved(), VaultState.Locked, new VaultEffect.ZeroizeSecrets());
        Expect(VaultState.Mounting, new VaultEvent.MountFailed(VelriDorErrorKind.NoFreeLetter), VaultState.Locked,
            new VaultEffect.ZeroizeSecrets(), new VaultEffect.Notify(new VaultNotice.UnlockFailed(VelriDorErrorKind.NoFreeLetter)));
    }

    [Fact]
    public void KeyRemovalSleepAndGraceLeadToDetach()
    {
        // A grace of 0 detaches at once, while a grace of 30 enters GracePeriod and starts a
        // 30-second timer.
        Expect(VaultState.Unlocked(Mp), new VaultEvent.KeyRemoved(), VaultState.ForceDetaching, new VaultEffect.ForceDetach());
        Expect(VaultState.Unlocked(Mp), new VaultEvent.KeyRemoved(), 30, VaultState.GracePeriod(Mp), new VaultEffect.StartGraceTimer(30));
        Expect(VaultState.Unlocked(Mp), new VaultEvent.WillSleep(), VaultState.ForceDetaching, new VaultEffect.ForceDetach());
        var (kept, none) = Reduce(VaultState.Unlocked(Mp), new VaultEvent.WillSleep(), lockOnSleep: false);
        Assert.Equal(VaultState.Unlocked(Mp), kept);
        Assert.Empty(none);

        Expect(VaultState.GracePeriod(Mp), new VaultEvent.KeyInserted(), VaultState.Unlocked(Mp), new VaultEffect.CancelGraceTimer());
        Expect(VaultState.GracePeriod(Mp), new VaultEvent.GraceExpired(), VaultState.ForceDetaching, new VaultEffect.ForceDetach());
        // Sleeping during grace cancels the timer before the forced detach.
        Expect(VaultState.GracePeriod(Mp), new VaultEvent.WillSleep(), VaultState.ForceDetaching, new VaultEffect.CancelGraceTimer(), new VaultEffect.ForceDetach());
        Expect(VaultState.ForceDetaching, new VaultEvent.Detached(), VaultState.Locked,
            new VaultEffect.ZeroizeSecrets(), new VaultEffect.Notify(new VaultNotice.ForcedLock()));
    }

    [Fact]
    public void UnhandledEventsLeaveTheStateAlone()
    {
        // An event with no handling returns the same state with no effects, since params receives
        // an empty array.
        Expect(VaultState.Locked, new VaultEvent.KeyRemoved(), VaultState.Locked);
        Expect(VaultState.ForceDetaching, new VaultEvent.UnlockRequested(), VaultState.ForceDetaching);
        Expect(VaultState.Unlocked(Mp), new VaultEvent.UnlockRequested(), VaultState.Unlocked(Mp));
    }
}
