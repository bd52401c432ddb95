using DorteRia.App.Overlays;
using DorteRia.App.ViewModels;
using DorteRia.Core.Models;
using DorteRia.Core.Services;
using DorteRia.Core.Settings;
using DorteRia.Core.StateMachine;
using DorteRia.Core.Timing;
using DorteRia.Shared;

namespace DorteRia.App.Hosting;

/// <summary>
/// Reacts to engine events on the UI thread: shows/hides the fullscreen
/// overlay as the break state changes and pushes state to the tray icon.
/// </summary>
public sealed class UiBreakCoordinator
{
    private readonly IOverlayController _overlay;
    private readonly DashboardViewModel _dashboard;
    private readonly StatisticsViewModel _statistics;
    private readonly TimelineViewModel _timeline;
    private readonly TrayIconViewModel _tray;
    private readonly IClock _clock;

    public UiBreakCoordinator(
        IOverlayController overlay,
        DashboardViewModel dashboard,
        StatisticsViewModel statistics,
        TimelineViewModel timeline,
        TrayIconViewModel tray,
        IClock clock)
    {
        _overlay = overlay;
        _dashboard = dashboard;
        _statistics = statistics;
        _timeline = timeline;
        _tray = tray;
        _clock = clock;
    }

    public void Attach(BreakEngine engine)
    {
        // Posted to the UI thread because the engine loop is not on it. The handler's exceptions
        // are caught here because a posted delegate has no caller to observe them.
        engine.Advanced += (_, e) =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => { try { OnAdvanced(engine, e); } catch (Exception ex) { CrashLog.Write("coordinator.OnAdvanced", ex); } });
    }

    private void OnAdvanced(BreakEngine engine, EngineAdvancedEventArgs e)
    {
        // Events are handled in batch order, so a start followed by a completion in one batch
        // leaves the overlay hidden.
        foreach (var ev in e.Events)
        {
            if (ev == EngineEvent.BreakStarted)
            {
                _overlay.Show(engine.State, engine.Settings);
            }
            else if (ev is EngineEvent.BreakCompleted
                or EngineEvent.EmergencyUnlocked)
            {
                // A cancelled break is accounted on the dashboard too.
                _overlay.Hide();
                _dashboard.RefreshTotals();
                _statistics.Refresh();
            }
        }

        // Runs once per batch, not once per event.
        _timeline.NotifyEngineAdvanced();
    }

    /// <summary>Called every engine tick (also while an overlay is up).</summary>
    public void Refresh(RuntimeState state, BurnoutSettings settings, string? hold = null)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            try
            {
            _dashboard.UpdateLive(state, settings, hold);
            _statistics.UpdateLive(state);
            _timeline.TickLive();
            _tray.Update(state, settings, hold);
            _overlay.UpdateWarning(state, settings, hold);
            // A locked break must never lack its overlay. If it's missing
            // while one is due, put it back.
            if (state.FocusState == FocusState.LockedBreak
                && settings.EnforcementMode != EnforcementMode.Notification
                && !_overlay.IsActive)
            {
                CrashLog.Write("overlay: locked break with no overlay — restoring it");
                _overlay.Show(state, settings);
            }
            // Checked after the restore, so an overlay that was just put back gets its countdown
            // in the same pass.
            if (_overlay.IsActive)
            {
                    _overlay.UpdateCountdown(state, _clock.Now);
                }
            }
            catch (Exception ex)
            {
                // Refresh is posted to the UI thread every tick — a throw
                // here must not become an unobserved dispatcher exception.
                CrashLog.Write("coordinator.Refresh", ex);
            }
        });
    }
}
