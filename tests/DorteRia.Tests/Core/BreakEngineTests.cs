/*
 * Drives BreakEngine end to end against a temporary database, a fake clock and fake activity, with
 * a two-minute work limit, a one-minute warning and a one-minute password-locked break, so a whole
 * cycle fits in a few dozen five-second ticks. Each test builds engines through NewEngine, which
 * loads stored state and appends every raised engine event to _events. The tests then read back
 * the session log, daily stats, timeline and runtime state through fresh stores. The last test
 * calls FocusStateMachine.Advance directly to check the idle refund without an engine.
 */
using DorteRia.Core.Models;
using DorteRia.Core.Services;
using DorteRia.Core.StateMachine;
using DorteRia.Core.Storage;
using DorteRia.Shared;

namespace DorteRia.Tests.Core;

public sealed class BreakEngineTests : IDisposable
{
    private readonly TempDatabase _db = new();
    private readonly FakeClock _clock = new();
    private readonly FakeActivity _activity = new();
    private readonly SettingsStore _settings;
    /// <summary>
    /// Shared by every engine NewEngine builds, including ones made only to reload state, in the
    /// order the events are raised.
    /// </summary>
    private readonly List<EngineEvent> _events = [];

    public BreakEngineTests()
    {
        _settings = new SettingsStore(_db.Factory);
        // With these values a cycle is 120 s of work, the warning from 60 s on, then 60 s of
        // break.
        _settings.Save(new BurnoutSettings
        {
            WorkSessionLimitMinutes = 2,
            WarningBeforeBreakMinutes = 1,
            BreakDurationMinutes = 1,
            EnforcementMode = EnforcementMode.PasswordLocked,
        });
        _settings.SetSetupComplete(true);
    }

    public void Dispose() => _db.Dispose();

    private DateOnly Today => DateOnly.FromDateTime(_clock.Now.LocalDateTime);

    private BreakEngine NewEngine(IBreakHoldSource? hold = null)
    {
        var engine = new BreakEngine(_clock, _activity, new RuntimeStateStore(_db.Factory), _settings,
            new SessionLogStore(_db.Factory), new DailyStatsStore(_db.Factory), new TimelineStore(_db.Factory), hold);
        // Load runs before the handler is attached, so nothing raised while loading stored state
        // reaches _events.
        engine.Load();
        engine.Advanced += (_, e) => _events.AddRange(e.Events);
        return engine;
    }

    /// <summary>Ticks every 5 s with fresh input until the state is reached; false if it never is.</summary>
    private bool TickUntil(BreakEngine engine, FocusState wanted, int maxTicks = 100)
    {
        // The state is checked before each tick and the clock moves after it, so the default 100
        // ticks span at most 500 s of fake time.
        for (var i = 0; i < maxTicks && engine.State.FocusState != wanted; i++)
        {
            engine.Tick();
            _clock.Advance(TimeSpan.FromSeconds(5));
        }
        return engine.State.FocusState == wanted;
    }

    [Fact]
    public void WorkWarningBreakAndCompletion_AreLoggedCountedAndDrawn()
    {
        var engine = NewEngine();

        Assert.True(TickUntil(engine, FocusState.LockedBreak));
        // Reaching the break must raise exactly these three events, in this order and with nothing
        // in between.
        Assert.Equal([EngineEvent.WorkStarted, EngineEvent.EnteredWarning, EngineEvent.BreakStarted], _events);

        // A restarted process sees the locked break, and so does the watchdog reading the file.
        Assert.Equal(FocusState.LockedBreak, NewEngine().State.FocusState);
        // A separate read-only connection plays the watchdog, which must ask for a relaunch while
        // a locked break is stored.
        var stored = new RuntimeStateStore(new SqliteConnectionFactory(_db.Path, readOnly: true)).Load();
        Assert.True(WatchdogPolicy.ShouldRelaunch(stored, _clock.Now));

        Assert.True(TickUntil(engine, FocusState.BreakCompleted));
        var session = Assert.Single(new SessionLogStore(_db.Factory).GetForDay(Today));
        Assert.True(session.CompletedNormally);
        // The logged work may fall up to one 5 s tick short of the 120 s limit, while the day's
        // total is expected at exactly 120.
        Assert.InRange(session.WorkSeconds, 115, 120);
        Assert.Equal(60, session.BreakSeconds);
        var day = Assert.Single(new DailyStatsStore(_db.Factory).GetRange(Today, Today));
        Assert.Equal(1, day.BreaksCompleted);
        Assert.Equal(120, day.WorkSeconds);
        Assert.Equal(
            [TimelineEventKind.WorkStarted, TimelineEventKind.BreakStarted, TimelineEventKind.BreakCompleted],
            new TimelineStore(_db.Factory).GetForDay(Today).Select(e => e.Kind));
        // Once the break has completed, the stored state no longer asks for a relaunch.
        Assert.False(WatchdogPolicy.ShouldRelaunch(new RuntimeStateStore(_db.Factory).Load(), _clock.Now));

        // The next tick with input starts a fresh session.
        engine.Tick();
        Assert.Equal(FocusState.Working, engine.State.FocusState);
        // The new session counts from zero, not from the finished session's total.
        Assert.Equal(0, engine.State.AccumulatedActiveSeconds);
    }

    [Fact]
    public void RunningPauseApp_HoldsTheBreakUntilItCloses()
    {
        var customization = new CustomizationStore(_db.Factory);
        customization.Save(new BreakCustomization
        {
            PauseAppsEnabled = true,
            PauseApps = [new PauseApp { ExeName = "game", DisplayName = "The Game" }],
        });
        // Names is settable so the test can close the game partway through.
        var running = new RunningApps { Names = ["game"] };
        var engine = NewEngine(new PauseAppHoldSource(running, customization));

        // 60 ticks cover 300 s, far past the 120 s limit, yet the break never starts; the hold is
        // labelled with the pause app's DisplayName and the credit stops at the hold ceiling for a
        // 120 s limit.
        Assert.False(TickUntil(engine, FocusState.LockedBreak, maxTicks: 60));
        Assert.Equal("The Game", engine.CurrentHold);
        Assert.Equal(FocusStateMachine.HoldCeilingSeconds(120), engine.State.AccumulatedActiveSeconds);

        running.Names = [];
        // Once no pause app runs, the held credit lets the break arrive within 20 ticks, that is
        // 100 s.
        Assert.True(TickUntil(engine, FocusState.LockedBreak, maxTicks: 20));
    }

    [Fact]
    public void HeartbeatGap_TakesTheGapOffTheWorkAndMarksTrackingLost()
    {
        var engine = NewEngine();
        Assert.True(TickUntil(engine, FocusState.PreBreakWarning));
        var lastBeat = engine.State.LastHeartbeatAt!.Value;

        // A 10-minute jump with no tick in between makes the heartbeat gap.
        _clock.Advance(TimeSpan.FromMinutes(10));
        engine.Tick();

        // The gap is not counted as work: the session drops to Idle with zero credit, TrackingLost
        // is stamped at the last heartbeat rather than the current time, and the newest row is
        // TrackingResumed.
        Assert.Equal(FocusState.Idle, engine.State.FocusState);
        Assert.Equal(0, engine.State.AccumulatedActiveSeconds);
        var rows = new TimelineStore(_db.Factory).GetForDay(Today);
        Assert.Contains(rows, r => r.Kind == TimelineEventKind.TrackingLost && r.At == lastBeat);
        Assert.Equal(TimelineEventKind.TrackingResumed, rows[^1].Kind);
    }

    [Fact]
    public void EmergencyUnlock_EndsOnlyPasswordLockedBreaks()
    {
        var engine = NewEngine();
        engine.ForceBreakNow();

        // The engine's EmergencyUnlock takes no password, so whether it ends the break depends
        // only on the mode in force after ReloadSettings.
        _settings.Save(new BurnoutSettings { EnforcementMode = EnforcementMode.NoWayOut });
        engine.ReloadSettings();
        engine.EmergencyUnlock();
        Assert.Equal(FocusState.LockedBreak, engine.State.FocusState);

        _settings.Save(new BurnoutSettings { EnforcementMode = EnforcementMode.PasswordLocked });
        engine.ReloadSettings();
        engine.EmergencyUnlock();
        Assert.Equal(FocusState.EmergencyUnlocked, engine.State.FocusState);
        var session = Assert.Single(new SessionLogStore(_db.Factory).GetForDay(Today));
        Assert.True(session.EmergencyUnlocked);
        Assert.False(session.CompletedNormally);
        // The earlier reload to NoWayOut is logged as a ModeChanged row carrying the mode name.
        Assert.Contains(new TimelineStore(_db.Factory).GetForDay(Today), r => r.Kind == TimelineEventKind.ModeChanged && r.Detail == "NoWayOut");
    }

    [Fact]
    public void GoingIdle_RefundsUnconfirmedCreditOnce()
    {
        var machine = new FocusStateMachine();
        var settings = new BurnoutSettings();
        var start = _clock.Now;
        var state = new RuntimeState { FocusState = FocusState.Working, AccumulatedActiveSeconds = 100, LastHeartbeatAt = start, WorkSessionStartedAt = start };

        // No input during the tick, but still under the idle threshold: the credit is unconfirmed.
        state = machine.Advance(state, settings, new EngineInputs(start.AddSeconds(5), TimeSpan.FromSeconds(10), false)).State;
        Assert.Equal(105, state.AccumulatedActiveSeconds);

        // Going idle takes back only the 5 s credited on the previous tick, leaving 100 s, not the
        // whole session.
        state = machine.Advance(state, settings, new EngineInputs(start.AddSeconds(10), TimeSpan.FromSeconds(130), false)).State;
        Assert.Equal(FocusState.Idle, state.FocusState);
        Assert.Equal(100, state.AccumulatedActiveSeconds);
    }

    private sealed class RunningApps : IRunningAppsService
    {
        public IReadOnlyCollection<string> Names { get; set; } = [];
        public IReadOnlyCollection<string> RunningExeNames => Names;
    }
}
