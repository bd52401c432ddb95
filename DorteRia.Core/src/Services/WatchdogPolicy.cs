using System;
using DorteRia.Shared;

namespace DorteRia.Core.Services;

/// <summary>
/// Decides whether the watchdog should relaunch a crashed app instance. The session must be actively in its break window (<see cref="FocusState.LockedBreak"/> + a non-Notification enforcement mode + a break end still in the future); anything else (a missing <see cref="RuntimeState"/> or break end) is "do not relaunch", so a clean exit never turns the watchdog into a nag.
/// </summary>
public static class WatchdogPolicy
{
    public static bool ShouldRelaunch(RuntimeState? state, DateTimeOffset now)
    {
        if (state is null)
        {
            return false;
        }

        // Focus, then work, are not the break window, so a crash there is not relaunched.
        if (state.FocusState != FocusState.LockedBreak || state.EnforcementMode == EnforcementMode.Notification)
        {
            return false;
        }

        // Strictly before the end. At or after breakEndsAt the break is over, so there is no
        // relaunch.
        return state.BreakEndsAt is { } breakEndsAt && now < breakEndsAt;
    }
}
