/*
 * Checks the rule that decides whether the break overlay must be relaunched: only a locked break
 * in one of the two protected modes with time still left qualifies.
 */
using DorteRia.Core.Services;
using DorteRia.Shared;

namespace DorteRia.Tests.Core;

public sealed class WatchdogPolicyTests
{
    private static readonly DateTimeOffset Now = new FakeClock().Now;

    /// <summary>
    /// Builds a state whose break ends the given number of seconds after the shared fixed instant,
    /// so 0 means the break ends exactly now.
    /// </summary>
    private static RuntimeState State(FocusState focus, EnforcementMode mode, int endsInSeconds) => new()
    {
        FocusState = focus,
        EnforcementMode = mode,
        BreakEndsAt = Now.AddSeconds(endsInSeconds),
    };

    [Fact]
    public void Relaunches_OnlyDuringAProtectedBreakThatHasTimeLeft()
    {
        Assert.True(WatchdogPolicy.ShouldRelaunch(State(FocusState.LockedBreak, EnforcementMode.PasswordLocked, 60), Now));
        Assert.True(WatchdogPolicy.ShouldRelaunch(State(FocusState.LockedBreak, EnforcementMode.NoWayOut, 1), Now));

        Assert.False(WatchdogPolicy.ShouldRelaunch(State(FocusState.LockedBreak, EnforcementMode.Notification, 60), Now));
        // A break that ends exactly at now counts as over, so a zero-second remainder gives no
        // relaunch.
        Assert.False(WatchdogPolicy.ShouldRelaunch(State(FocusState.LockedBreak, EnforcementMode.PasswordLocked, 0), Now));
        Assert.False(WatchdogPolicy.ShouldRelaunch(State(FocusState.Working, EnforcementMode.PasswordLocked, 60), Now));
        Assert.False(WatchdogPolicy.ShouldRelaunch(new RuntimeState { FocusState = FocusState.LockedBreak }, Now));
        Assert.False(WatchdogPolicy.ShouldRelaunch(null, Now));
    }
}
