using DorteRia.Core.Models;
using DorteRia.Core.StateMachine;
using DorteRia.Core.Storage;
using DorteRia.Core.Timing;
using DorteRia.Shared;

namespace DorteRia.Core.Services;

/// <summary>
/// Serialized engine host. Owns the low-level activity read, calls the deterministic state machine, then persists state and
/// reacts to emitted events. Single writer for the current runtime snapshot.
/// </summary>
public sealed class BreakEngine
{
    /// <summary>A heartbeat gap at least this long is recorded in the timeline as a tracking gap.</summary>
    public static readonly TimeSpan TrackingGapThreshold = TimeSpan.FromSeconds(60);

    private readonly IClock _clock;
    private readonly IUserActivityService _activity;
    private readonly IRuntimeStateStore _stateStore;
    private readonly ISettingsStore _settingsStore;
    private readonly ISessionLogStore _sessionLog;
    private readonly IDailyStatsStore _dailyStats;
    private readonly ITimelineStore _timeline;
    private readonly IBreakHoldSource? _holdSource;

    private readonly FocusStateMachine _machine = new();
    private readonly object _gate = new();

    private int _workSecondsAtBreakStart;
    private DateTimeOffset? _sessionStartedAt;
    private DateOnly? _statsWrittenDate;                 // skip re-writing the same counters every tick
    /// <summary>
    /// -1 never equals a real counter, so the first WriteDailyStats after start always writes.
    /// </summary>
    private int _statsWrittenWork = -1, _statsWrittenBreak = -1;
    private bool _timelineReopenPending;                  // recovery: reopen a timeline segment after a restart
    private DateTimeOffset _lastRecordedAt;               // timeline rows are append-only; never let one predate the last

    public RuntimeState State { get; private set; } = new();
    public BurnoutSettings Settings { get; private set; } = new();

    public BreakEngine(IClock clock, IUserActivityService activity, IRuntimeStateStore stateStore, ISettingsStore settingsStore,
                       ISessionLogStore sessionLog, IDailyStatsStore dailyStats, ITimelineStore timeline, IBreakHoldSource? holdSource = null)
    {
        _clock = clock;
        _activity = activity;
        _stateStore = stateStore;
        _settingsStore = settingsStore;
        _sessionLog = sessionLog;
        _dailyStats = dailyStats;
        _timeline = timeline;
        _holdSource = holdSource;
    }

    public TimeSpan LastIdle { get; private set; }
    public bool LastLocked { get; private set; }
    /// <summary>Hold reported by the hold source while the user is working or idle; null otherwise.</summary>
    public string? CurrentHold { get; private set; }
    /// <summary>Human-readable label of the last reliable input (keyboard / mouse ...) for the health/diagnostics card. Best-effort.</summary>
    public string LastInputSource { get; private set; } = "n/a";

    public event EventHandler<EngineAdvancedEventArgs>? Advanced;

    public void Load()
    {
        lock (_gate)
        {
            Settings = _settingsStore.Load();
            RuntimeState? existing = _stateStore.Load();
            State = existing ?? fresh();
            // Settings win over the mode stored in the runtime state, so a mode changed while the
            // app was stopped applies at once.
            State.EnforcementMode = Settings.EnforcementMode;

            // After a restart the first tick reopens a timeline segment.
            _timelineReopenPending = true;

            // Timeline writes are wall-clock and append-only; seed the floor from the newest stored row so a clock
            // step-back can never leave the timeline with a negative-duration segment.
            _lastRecordedAt = _timeline.GetForDay(DateOnly.FromDateTime(_clock.Now.LocalDateTime)).Select(e => e.At).DefaultIfEmpty(DateTimeOffset.MinValue).Max();

            // Reads Settings, so it must only run after settings are loaded above.
            RuntimeState fresh() => new()
            {
                // A fresh install stays not set up until setup is complete.
                FocusState = _settingsStore.IsSetupComplete() ? FocusState.Idle : FocusState.SetupRequired,
                EnforcementMode = Settings.EnforcementMode,
                LastHeartbeatAt = _clock.Now,
                UpdatedAt = _clock.Now,
            };
        }
    }

    /// <summary>Advances the state machine one tick.</summary>
    public void Tick()
    {
        lock (_gate)
        {
            // All inputs are read under the same lock as the advance, so the machine sees one
            // consistent snapshot.
            LastIdle = _activity.GetIdleTime();
            LastLocked = _activity.IsSessionLocked();
            LastInputSource = _activity.DescribeLastInput();
            // The hold source is only asked while working or idle; in every other state the
            // machine gets null.
            CurrentHold = State.FocusState is FocusState.Working or FocusState.PreBreakWarning or FocusState.Idle ? SafeHold() : null;
            // LastIdle also backdates the WentIdle timeline row in RecordTimeline, so it must be
            // set before Apply.
            Apply(_machine.Advance(State, Settings, new EngineInputs(_clock.Now, LastIdle, LastLocked, CurrentHold)));
        }
    }

    private string? SafeHold()
    {
        // A failing hold source must not be able to take down the engine.
        try { return _holdSource?.CurrentHold(); } catch { return null; }
    }

    public void CompleteSetup()
    {
        lock (_gate)
        {
            Apply(_machine.CompleteSetup(State, _clock.Now));
        }
    }

    public void ForceBreakNow()
    {
        lock (_gate)
        {
            Apply(_machine.ForceBreakNow(State, Settings, _clock.Now));
        }
    }

    /// <summary>Pauses the break-timer countdown.</summary>
    public void Suspend()
    {
        lock (_gate)
        {
            Apply(_machine.Suspend(State, _clock.Now));
        }
    }

    public void Resume()
    {
        lock (_gate)
        {
            Apply(_machine.Resume(State, _clock.Now));
        }
    }

    // The guardian code is verified before this is called.
    public void EmergencyUnlock()
    {
        lock (_gate)
        {
            // Any mode other than PasswordLocked returns silently and leaves state unchanged.
            if (Settings.EnforcementMode != EnforcementMode.PasswordLocked)
                return; // also enforced in the UI; here for direct callers

            Apply(_machine.EmergencyUnlock(State, _clock.Now));
        }
    }

    public void ReloadSettings()
    {
        lock (_gate)
        {
            EnforcementMode oldMode = Settings.EnforcementMode;
            Settings = _settingsStore.Load();

            // A mode change before setup is not drawn, matching RecordTimeline, which records
            // nothing in SetupRequired.
            if (Settings.EnforcementMode != oldMode && State.FocusState != FocusState.SetupRequired)
            {
                Record(TimelineEventKind.ModeChanged, _clock.Now, Settings.EnforcementMode.ToString());
            }

            State.EnforcementMode = Settings.EnforcementMode;
            // No Apply runs here, so the new mode is persisted directly.
            _stateStore.Save(State);
        }
    }

    private void Apply(AdvanceResult result)
    {
        // Kept so BreakStarted reads work seconds from the state before this advance and the
        // timeline can compare old and new states.
        RuntimeState previous = State;
        State = result.State;
        // Whatever mode the machine returned, the loaded settings decide it.
        State.EnforcementMode = Settings.EnforcementMode;

        State.AppPid = Environment.ProcessId;

        foreach (EngineEvent engineEvent in result.Events)
        {
            switch (engineEvent)
            {
                // LogSession clears _sessionStartedAt, so events are handled in the order the
                // machine emitted them.
                case EngineEvent.WorkStarted: _sessionStartedAt = _clock.Now; break;
                case EngineEvent.BreakStarted:
                    _workSecondsAtBreakStart = previous.AccumulatedActiveSeconds;
                    break;
                case EngineEvent.BreakCompleted:
                    LogSession(true, false); break;
                case EngineEvent.EmergencyUnlocked:
                    LogSession(false, true); break;
            }
        }

        // State is persisted before stats, timeline and Advanced, so handlers never see an unsaved
        // state.
        _stateStore.Save(State);
        WriteDailyStats(result.Events);
        RecordTimeline(previous);
        if (result.Events.Count > 0)
        {
            // Handlers run while _gate is held; the same thread may call back in, since the lock
            // is reentrant, but other threads wait until handlers return.
            Advanced?.Invoke(this, new EngineAdvancedEventArgs(result.Events, State));
        }
    }

    /// <summary>
    /// Writes today's counters. Skipped when the date and values are unchanged and no break completed, so it never repeats on an idle tick.
    /// </summary>
    private void WriteDailyStats(IReadOnlyList<EngineEvent> events)
    {
        // Before the machine sets a date nothing is written.
        if (State.TodayDate is not { } day)
            return;

        // Counts completions in this advance only, not a daily total.
        int completed = events.Count(e => e == EngineEvent.BreakCompleted);
        // A completed break forces a write even when both counters are unchanged.
        bool unchanged = _statsWrittenDate == day && State.TodayActiveSeconds == _statsWrittenWork
                         && State.TodayBreakSeconds == _statsWrittenBreak && completed == 0;
        if (unchanged)
            return;

        _dailyStats.Upsert(day, State.TodayActiveSeconds, State.TodayBreakSeconds, completed, _clock.Now);
        _statsWrittenDate = day;
        _statsWrittenWork = State.TodayActiveSeconds;
        _statsWrittenBreak = State.TodayBreakSeconds;
    }

    private void LogSession(bool completedNormally, bool emergency)
    {
        DateTimeOffset ended = _clock.Now;
        // The cast truncates: 299.9 s logs as 299. A clock step-back gives a negative value,
        // clamped to 0 below.
        int breakSeconds = State.BreakStartedAt is { } start ? (int)(ended - start).TotalSeconds : 0;
        // StartedAt falls back to the persisted WorkSessionStartedAt after a restart, then to the
        // end time.
        _sessionLog.Append(new SessionLogEntry
        {
            StartedAt = _sessionStartedAt ?? State.WorkSessionStartedAt ?? ended,
            EndedAt = ended,
            WorkSeconds = _workSecondsAtBreakStart,
            BreakSeconds = Math.Max(0, breakSeconds),
            CompletedNormally = completedNormally,
            EmergencyUnlocked = emergency,
            Mode = Settings.EnforcementMode,
        });
        // Cleared so the next session cannot reuse this start.
        _sessionStartedAt = null;
    }

    /// <summary>
    /// Records what just changed. Only a real transition, a tracking gap or a restart reopen is recorded, so nothing here fires every tick.
    /// </summary>
    private void RecordTimeline(RuntimeState previous)
    {
        FocusState was = previous.FocusState;
        FocusState now = State.FocusState;
        if (now == FocusState.SetupRequired)
            return; // nothing meaningful to draw before setup is done

        DateTimeOffset at = _clock.Now;
        // Example: heartbeat 10:00:00, tick 10:01:30 gives 90 s, which is at least 60 s, so a gap.
        // Leaving SetupRequired never counts as a gap.
        bool gap = was != FocusState.SetupRequired && previous.LastHeartbeatAt is { } hb && at - hb >= TrackingGapThreshold;
        if (gap)
        {
            // The heartbeat stopped for a while: mark where tracking stopped and where it resumed.
            Record(TimelineEventKind.TrackingLost, previous.LastHeartbeatAt!.Value);
            Record(TimelineEventKind.TrackingResumed, at);
        }

        // Consumed only after the SetupRequired return, so a restart before setup keeps the reopen
        // pending until the first tick after setup.
        bool reopened = _timelineReopenPending;
        _timelineReopenPending = false;

        if (now != was)
        {
            bool wasWorking = was is FocusState.Working or FocusState.PreBreakWarning;

            switch (now)
            {
                case FocusState.Working:
                case FocusState.PreBreakWarning:
                    if (!wasWorking)
                        Record(TimelineEventKind.WorkStarted, at);
                    break;
                case FocusState.Idle:
                    // Backdated to when input stopped: a tick at 10:05:00 with 3 min idle writes
                    // 10:02:00. Skipped on a gap, whose rows already mark the stop.
                    if (wasWorking && !gap)
                        Record(TimelineEventKind.WentIdle, at - LastIdle);
                    else if (was == FocusState.Suspended)
                        Record(TimelineEventKind.Resumed, at);
                    break;
                case FocusState.LockedBreak:
                    Record(TimelineEventKind.BreakStarted, at, Settings.EnforcementMode.ToString());
                    break;
                case FocusState.BreakCompleted: Record(TimelineEventKind.BreakCompleted, at); break;
                case FocusState.EmergencyUnlocked: Record(TimelineEventKind.EmergencyUnlocked, at); break;
                case FocusState.Suspended: Record(TimelineEventKind.Suspended, at); break;
            }
        }
        else if ((gap || reopened) && now is FocusState.Working or FocusState.PreBreakWarning)
        {
            // A long gap during active work, or a pending restart-reopen: no transition happened but a row should start.
            Record(TimelineEventKind.WorkStarted, at);
        }
        else if ((gap || reopened) && now == FocusState.LockedBreak)
        {
            Record(TimelineEventKind.BreakStarted, at, Settings.EnforcementMode.ToString());
        }
    }

    private void Record(TimelineEventKind kind, DateTimeOffset at, string? detail = null)
    {
        // Example: last row 10:02:00, a clock step back to 10:01:00 writes 10:02:00 instead.
        if (at < _lastRecordedAt)
            at = _lastRecordedAt; // never write a timestamp older than a row already stored (append-only floor)
        _lastRecordedAt = at;
        _timeline.Append(new TimelineEvent { At = at, Kind = kind, Detail = detail });
    }
}
