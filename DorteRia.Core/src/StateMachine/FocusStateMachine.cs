using DorteRia.Core.Models;
using DorteRia.Shared;

namespace DorteRia.Core.StateMachine;

/// <summary>
/// Transition rules for the focus timer. Each public method applies them to current.Clone() and
/// returns that state with the events raised, so callers keep the result rather than the argument.
/// </summary>
public sealed class FocusStateMachine
{
    /// <summary>
    /// Any heartbeat gap larger than this is treated as downtime or a
    /// suspend/resume: elapsed time does not count as work, pending
    /// unconfirmed credit is refunded, the gap's seconds are taken back off
    /// the accumulated work and the state returns to Idle.
    /// </summary>
    public static readonly TimeSpan DowntimeGapThreshold = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Upper bound on the elapsed wall-clock time a single Advance tick is
    /// allowed to credit as active work. Gaps longer than
    /// <see cref="DowntimeGapThreshold"/> are treated as downtime
    /// by <see cref="Advance"/> instead.
    /// </summary>
    public static readonly TimeSpan MaxWorkCreditPerTick = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Seconds kept back from the work session limit while a hold is
    /// active.
    /// </summary>
    public const int HoldReleaseGraceSeconds = 60;

    /// <summary>
    /// Defensive ceiling while held: AccumulatedActiveSeconds must never
    /// reach the LockedBreak threshold during a hold, so a hold can never
    /// bleed into a break.
    /// </summary>
    public static int HoldCeilingSeconds(int limitSeconds) =>
        Math.Max(0, limitSeconds - Math.Min(HoldReleaseGraceSeconds, limitSeconds));

    public AdvanceResult Advance(RuntimeState current, BurnoutSettings settings, EngineInputs inputs)
    {
        var state = current.Clone();
        var events = new List<EngineEvent>();
        var now = inputs.Now;

        // The first tick has no heartbeat and credits nothing. A clock that moved backwards also
        // gives zero, never negative credit.
        var elapsed = state.LastHeartbeatAt is { } last ? now - last : TimeSpan.Zero;
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }

        // Deliberately capped (rather than crediting the raw elapsed time):
        // see MaxWorkCreditPerTick for the rationale.
        var workDelta = (int)Math.Round(Math.Min(elapsed.TotalSeconds, MaxWorkCreditPerTick.TotalSeconds));
        // True when input arrived during this tick, e.g. a 3 s tick with 1 s idle. Only such ticks
        // confirm credit and may start a break.
        var userActive = inputs.IdleTime < elapsed;
        // Still counts as working while idle stays under the threshold, e.g. 90 s idle with a 120
        // s threshold; that credit stays unconfirmed until input returns.
        var workingInput = inputs.IdleTime.TotalSeconds < settings.IdleThresholdSeconds && !inputs.IsSessionLocked;
        // Minutes to seconds: a 50 minute limit gives 3000 s.
        var limitSeconds = settings.WorkSessionLimitMinutes * 60;
        var warningSeconds = settings.WarningBeforeBreakMinutes * 60;
        var held = inputs.HeldBy is not null;

        // Today's counters reset before this tick's credit, so a tick across midnight books into
        // the new day. The day follows the offset carried by now.
        var date = DateOnly.FromDateTime(now.Date);
        if (state.TodayDate != date)
        {
            state.TodayDate = date;
            state.TodayActiveSeconds = 0;
            state.TodayBreakSeconds = 0;
        }

        // LockedBreak and the other states skip this branch, so a long gap never cancels a break; the
        // break still ends by BreakEndsAt below.
        if (elapsed > DowntimeGapThreshold
            && state.FocusState is FocusState.Idle or FocusState.Working or FocusState.PreBreakWarning)
        {
            // Laptop slept / heavy load / long outage: the elapsed time is
            // not attributable to work. Refund any unconfirmed credit and
            // take the gap's seconds back off the accumulated work.
            RefundUnconfirmedCredit(state);
            // A 10 minute sleep removes 600 s, as if the time were rest.
            var downtimeSeconds = (int)Math.Round(elapsed.TotalSeconds);
            state.AccumulatedActiveSeconds = Math.Max(0, state.AccumulatedActiveSeconds - downtimeSeconds);
            // The session start is kept while any work remains, so resuming continues the same
            // session.
            if (state.AccumulatedActiveSeconds == 0)
            {
                state.WorkSessionStartedAt = null;
            }
            state.FocusState = FocusState.Idle;
            state.LastHeartbeatAt = now;
            state.UpdatedAt = now;
            return new AdvanceResult(state, events);
        }

        switch (state.FocusState)
        {
            case FocusState.Idle:
            {
                if (workingInput)
                {
                    EnterWorking(state, settings, now, events, held);
                }
                else
                {
                    // Not working: drop the unconfirmed balance, let the
                    // accumulated work decay by this tick's credit and reset
                    // the work-session start once it reaches zero.
                    state.UnconfirmedActiveSeconds = 0;
                    // Idle ticks drain the session by at most 5 s each, matching the credit cap.
                    state.AccumulatedActiveSeconds = Math.Max(0, state.AccumulatedActiveSeconds - workDelta);
                    if (state.AccumulatedActiveSeconds == 0)
                    {
                        state.WorkSessionStartedAt = null;
                    }
                }
                break;
            }
            case FocusState.Working:
            case FocusState.PreBreakWarning:
            {
                // Work requires recent user input AND an unlocked session;
                // otherwise unconfirmed credit is refunded and the stretch
                // ends in Idle.
                if (!workingInput)
                {
                    // The refund already comes off the accumulated work, so it is not subtracted again.
                    RefundUnconfirmedCredit(state);
                    if (state.AccumulatedActiveSeconds == 0)
                    {
                        state.WorkSessionStartedAt = null;
                    }
                    state.FocusState = FocusState.Idle;
                }
                else
                {
                    state.AccumulatedActiveSeconds += workDelta;
                    state.TodayActiveSeconds += workDelta;
                    // Credit earned without input in the tick is remembered so it can be refunded
                    // if the idle threshold is then crossed.
                    state.UnconfirmedActiveSeconds = userActive ? 0 : state.UnconfirmedActiveSeconds + workDelta;
                    state.WorkSessionStartedAt ??= now;

                    // Requiring fresh input keeps a break from starting while the user may have
                    // walked away; until then the else branch holds the work at the limit.
                    if (!held && state.AccumulatedActiveSeconds >= limitSeconds && userActive)
                    {
                        // While held the limit cannot trigger a break; the
                        // work is clamped below the hold ceiling instead.
                        StartBreak(state, settings, now, events);
                    }
                    else
                    {
                        // With a 3000 s limit, work stops at 3000 s when not held and at 2940 s
                        // while held.
                        state.AccumulatedActiveSeconds = Math.Min(state.AccumulatedActiveSeconds,
                            held ? HoldCeilingSeconds(limitSeconds) : limitSeconds);
                        // With a 3000 s limit and a 5 minute warning, the warning starts at 2700
                        // s.
                        var nextState = limitSeconds - state.AccumulatedActiveSeconds <= warningSeconds
                            ? FocusState.PreBreakWarning
                            : FocusState.Working;
                        // The event fires only on entering the warning, not on every warning tick.
                        if (nextState == FocusState.PreBreakWarning && state.FocusState != FocusState.PreBreakWarning)
                        {
                            events.Add(EngineEvent.EnteredWarning);
                        }
                        state.FocusState = nextState;
                    }
                }
                break;
            }
            case FocusState.LockedBreak:
            {
                // Break time is credited per tick whatever the input, capped like work credit.
                state.TodayBreakSeconds += workDelta;
                // The break ends by wall clock, so ticks missed during the break do not extend it.
                if (state.BreakEndsAt is { } ends && now >= ends)
                {
                    CompleteBreak(state, events);
                }
                break;
            }
            case FocusState.BreakCompleted:
            case FocusState.EmergencyUnlocked:
            {
                // A finished or skipped break wipes the accumulated work and
                // starts a fresh session as soon as the user is working.
                ResetForNextSession(state);
                if (workingInput)
                {
                    state.WorkSessionStartedAt = now;
                    // PreBreakWarning here only when the warning is at least the limit, which
                    // Validate rejects but Clamp alone permits.
                    state.FocusState = limitSeconds <= warningSeconds ? FocusState.PreBreakWarning : FocusState.Working;
                    events.Add(EngineEvent.WorkStarted);
                }
                else
                {
                    state.FocusState = FocusState.Idle;
                }
                break;
            }
            default:
                break;
        }

        // Every tick stamps the heartbeat, so the next elapsed time is measured from here.
        state.LastHeartbeatAt = now;
        state.UpdatedAt = now;
        return new AdvanceResult(state, events);
    }

    public AdvanceResult CompleteSetup(RuntimeState current, DateTimeOffset now)
    {
        var state = current.Clone();
        // Any other state is only restamped.
        if (state.FocusState == FocusState.SetupRequired)
        {
            state.FocusState = FocusState.Idle;
        }
        return Stamp(state, now);
    }

    public AdvanceResult Suspend(RuntimeState current, DateTimeOffset now)
    {
        var state = current.Clone();
        // Allowed from any state, including LockedBreak; the break times are left as they are.
        state.FocusState = FocusState.Suspended;
        return Stamp(state, now, EngineEvent.Suspended);
    }

    public AdvanceResult Resume(RuntimeState current, DateTimeOffset now)
    {
        var state = current.Clone();
        if (state.FocusState == FocusState.Suspended)
        {
            // Restamping the heartbeat keeps the suspended time from counting as a downtime gap on
            // the next tick. Resumed is raised even when the state was not Suspended.
            state.FocusState = FocusState.Idle;
        }
        return Stamp(state, now, EngineEvent.Resumed);
    }

    public AdvanceResult ForceBreakNow(RuntimeState current, BurnoutSettings settings, DateTimeOffset now)
    {
        var state = current.Clone();
        var events = new List<EngineEvent>();
        // A hold does not stop a forced break. LockedBreak, Suspended, first-run and finished-break
        // states are left as they are.
        if (state.FocusState is FocusState.Idle or FocusState.Working or FocusState.PreBreakWarning)
        {
            StartBreak(state, settings, now, events);
        }
        state.LastHeartbeatAt = now;
        state.UpdatedAt = now;
        return new AdvanceResult(state, events);
    }

    public AdvanceResult EmergencyUnlock(RuntimeState current, DateTimeOffset now)
    {
        var state = current.Clone();
        var events = new List<EngineEvent>();
        if (state.FocusState == FocusState.LockedBreak)
        {
            // A skipped break is then handled like a completed one: the next tick resets the
            // session.
            state.FocusState = FocusState.EmergencyUnlocked;
            events.Add(EngineEvent.EmergencyUnlocked);
        }
        state.LastHeartbeatAt = now;
        state.UpdatedAt = now;
        return new AdvanceResult(state, events);
    }

    public static TimeSpan TimeUntilBreak(RuntimeState state, BurnoutSettings settings)
    {
        // The pattern always matches; outside the work states the result is zero. E.g. a 3000 s
        // limit with 2820 s worked gives 180 s.
        return state.FocusState is FocusState.Idle or FocusState.Working or FocusState.PreBreakWarning
               && settings.WorkSessionLimitMinutes * 60 - state.AccumulatedActiveSeconds is var seconds
            ? TimeSpan.FromSeconds(Math.Max(0, seconds))
            : TimeSpan.Zero;
    }

    public static TimeSpan BreakRemaining(RuntimeState state, DateTimeOffset now)
    {
        // Zero once the end has passed, even before the next tick completes the break.
        if (state.FocusState == FocusState.LockedBreak && state.BreakEndsAt is { } ends && ends > now)
        {
            return ends - now;
        }
        return TimeSpan.Zero;
    }

    /// <summary>
    /// Refunds credited-but-unconfirmed seconds from the accumulated and
    /// today's active time and returns the number of seconds refunded.
    /// </summary>
    /// <remarks>
    /// Zeroes the counter, so the same credit is never refunded twice.
    /// </remarks>
    private static int RefundUnconfirmedCredit(RuntimeState state)
    {
        var refunded = state.UnconfirmedActiveSeconds;
        state.UnconfirmedActiveSeconds = 0;
        // A zero or negative balance refunds nothing.
        if (refunded <= 0)
        {
            return 0;
        }
        state.AccumulatedActiveSeconds = Math.Max(0, state.AccumulatedActiveSeconds - refunded);
        state.TodayActiveSeconds = Math.Max(0, state.TodayActiveSeconds - refunded);
        return refunded;
    }

    /// <summary>
    /// Resumes work on the existing timer rather than restarting from zero.
    /// While held, work is clamped below the hold ceiling; otherwise a
    /// reached limit starts a break straight away.
    /// </summary>
    private static void EnterWorking(RuntimeState state, BurnoutSettings settings, DateTimeOffset now, List<EngineEvent> events, bool held)
    {
        state.UnconfirmedActiveSeconds = 0;
        // WorkStarted is raised only for a new session, not when resuming work that had not fully
        // decayed.
        var fresh = state.WorkSessionStartedAt is null;
        state.WorkSessionStartedAt ??= now;
        var limitSeconds = settings.WorkSessionLimitMinutes * 60;
        if (held)
        {
            // A held session is only clamped here, never sent to a break.
            state.AccumulatedActiveSeconds = Math.Min(state.AccumulatedActiveSeconds, HoldCeilingSeconds(limitSeconds));
        }
        else if (state.AccumulatedActiveSeconds >= limitSeconds)
        {
            // Work already at the limit with no hold, e.g. just after a hold ends, goes straight
            // to a break.
            StartBreak(state, settings, now, events);
            return;
        }
        var warningSeconds = settings.WarningBeforeBreakMinutes * 60;
        var remaining = limitSeconds - state.AccumulatedActiveSeconds;
        state.FocusState = remaining <= warningSeconds ? FocusState.PreBreakWarning : FocusState.Working;
        if (fresh)
        {
            events.Add(EngineEvent.WorkStarted);
        }
    }

    private static void StartBreak(RuntimeState state, BurnoutSettings settings, DateTimeOffset now, List<EngineEvent> events)
    {
        // Clearing without a refund keeps the credit that reached the limit.
        state.UnconfirmedActiveSeconds = 0;
        state.FocusState = FocusState.LockedBreak;
        state.BreakStartedAt = now;
        state.BreakEndsAt = now.AddMinutes(settings.BreakDurationMinutes);
        events.Add(EngineEvent.BreakStarted);
    }

    private static void CompleteBreak(RuntimeState state, List<EngineEvent> events)
    {
        // Accumulated work is kept here and cleared by the next tick in BreakCompleted.
        state.FocusState = FocusState.BreakCompleted;
        events.Add(EngineEvent.BreakCompleted);
    }

    private static void ResetForNextSession(RuntimeState state)
    {
        // Today's totals survive the reset; only the session is cleared.
        state.AccumulatedActiveSeconds = 0;
        state.UnconfirmedActiveSeconds = 0;
        state.WorkSessionStartedAt = null;
        state.BreakStartedAt = null;
        state.BreakEndsAt = null;
    }

    private static AdvanceResult Stamp(RuntimeState state, DateTimeOffset now, params EngineEvent[] events)
    {
        state.LastHeartbeatAt = now;
        state.UpdatedAt = now;
        return new AdvanceResult(state, events);
    }
}
