using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using DorteRia.App.ViewModels;
using DorteRia.Core.Models;
using DorteRia.Core.Services;
using DorteRia.Core.StateMachine;
using DorteRia.Core.Storage;
using DorteRia.Shared;

namespace DorteRia.App.Overlays;

/// <summary>
/// Presents the focus state: a fullscreen break overlay spanning every monitor,
/// or a small countdown notification window for Notification mode.
/// The focus coordinator owns the lifecycle (Show on work end, Hide on break end).
/// </summary>
public sealed class OverlayManager : IOverlayController
{
    public static readonly TimeSpan PreviewDuration = TimeSpan.FromSeconds(20);

    private readonly OverlayViewModel _viewModel;
    private readonly List<OverlayWindow> _windows = [];
    private readonly ToastViewModel _toastModel = new();
    private readonly ToastViewModel _warningModel = new();
    private readonly VirtualDesktopGuard _desktopGuard = new();
    private NotificationWindow? _toast;
    private NotificationWindow? _warning;
    private bool _warningDismissed;
    private Screens? _screens;
    private readonly IBreakKeyBlocker _keyBlocker;
    private readonly ICustomizationStore _customization;
    private BreakBackgrounds? _backgrounds;
    private DispatcherTimer? _previewTimer;
    private bool _previewing;

    public OverlayManager(
        OverlayViewModel viewModel,
        IBreakKeyBlocker keyBlocker,
        ICustomizationStore customization)
    {
        _viewModel = viewModel;
        _keyBlocker = keyBlocker;
        _customization = customization;
    }

    public bool IsActive => _windows.Count > 0 || _toast is not null;

    public void Show(RuntimeState state, BurnoutSettings settings)
    {
        // Stops a running preview timer so its tick cannot close the real break's windows, and
        // closes the preview windows, which a Notification-mode break would otherwise leave up.
        EndPreview(closeWindows: true);
        CloseWarning();
        _viewModel.Begin(state, settings);

        if (settings.EnforcementMode == EnforcementMode.Notification)
        {
            _toastModel.Title = "Time for a break";
            _toastModel.Message =
                $"You worked for {settings.WorkSessionLimitMinutes} minutes — " +
                "step away from the screen until this runs out.";
            ShowToast();
            return;
        }

        // The previous set is disposed before a new one is created.
        _backgrounds?.Dispose();
        try
        {
            _backgrounds = BreakBackgrounds.Create(_customization.Load());
        }
        catch (Exception ex)
        {
            // A broken customization still gives a break screen, just without backgrounds.
            CrashLog.Write("overlay.backgrounds", ex);
            _backgrounds = null;
        }

        BuildWindows();

        // Strict mode also blocks the keyboard until the break ends.
        if (settings.EnforcementMode == EnforcementMode.NoWayOut &&
            state.BreakEndsAt is { } breakEnd)
        {
            _keyBlocker.Start(breakEnd);
        }
    }

    public void UpdateCountdown(RuntimeState state, DateTimeOffset now)
    {
        if (_previewing)
        {
            return; // the preview model is static and end-dated; never touch it
        }

        _viewModel.Update(state, now);
        if (_toast is not null)
        {
            _toastModel.Countdown = Display.Clock(
                FocusStateMachine.BreakRemaining(state, now));
        }

        EnsureOnCurrentDesktop();
        EnsureCoverage();
    }

    /// <summary>
    /// The warning toast: shown while work runs and a break is pending. Shows
    /// a "break coming up" card with a live countdown to the break, so there's
    /// a grace window to finish before the break starts. Outside of running
    /// work, or when <paramref name="hold"/> is given, the warning is closed and
    /// re-armed. Dismissing a warning keeps it closed until it is re-armed.
    /// </summary>
    public void UpdateWarning(RuntimeState state, BurnoutSettings settings, string? hold = null)
    {
        if (state.FocusState != FocusState.PreBreakWarning || hold is not null)
        {
            CloseWarning();
            // Re-arms the warning so the next work session shows it again even if this one was
            // dismissed.
            _warningDismissed = false;
            return;
        }

        _warningModel.Title = "Break coming up";
        _warningModel.Countdown = Display.Clock(FocusStateMachine.TimeUntilBreak(state, settings));
        _warningModel.Message = WarningMessage(settings.EnforcementMode);

        // The model keeps updating while the toast is hidden. A dismissed warning stays closed
        // until it is re-armed.
        if (_warning is null && !_warningDismissed)
        {
            ShowWarning();
        }
    }

    private static string WarningMessage(EnforcementMode mode) => mode switch
    {
        // Notification mode genuinely lets the user keep working past the break —
        // the toast says so plainly rather than implying a lock is coming.
        EnforcementMode.Notification => "of work left before your break. Nothing will block your screen — it's on you to stop.",
        EnforcementMode.NoWayOut => "of work left before your break. Your screen then locks and cannot be unlocked early — wrap up now.",
        _ => "of work left before your break. Your screen then locks — find a good place to stop.",
    };

    /// <summary>
    /// After a switch to another Windows virtual desktop the overlay windows
    /// are no longer in view. If none of them is on the current desktop while a
    /// break is on, rebuild the windows so they appear on the current desktop.
    /// </summary>
    private void EnsureOnCurrentDesktop()
    {
        if (_windows.Count == 0)
        {
            return;
        }

        try
        {
            // A window without a platform handle is passed as 0.
            var handles = _windows.Select(w => w.TryGetPlatformHandle()?.Handle ?? 0).ToList();
            if (!_desktopGuard.IsAnyOnCurrentDesktop(handles))
            {
                CrashLog.Write("overlay: virtual desktop switched — re-showing on current desktop");
                BuildWindows();
            }
        }
        catch (Exception ex)
        {
            CrashLog.Write("overlay.EnsureOnCurrentDesktop", ex);
        }
    }

    /// <summary>
    /// Shows the break overlay as a preview with the given customization. It
    /// closes on its own after <see cref="PreviewDuration"/>, or earlier through
    /// <see cref="ClosePreview"/>. A real break is never replaced by a preview.
    /// </summary>
    public void ShowPreview(BurnoutSettings settings, BreakCustomization customization)
    {
        // IsActive is also true while a preview's windows are up, so a preview may replace a
        // preview but never a real break.
        if (IsActive && !_previewing)
        {
            return; // a real break beats a preview
        }

        EndPreview(closeWindows: true);

        _backgrounds = BreakBackgrounds.Create(customization);
        _viewModel.BeginPreview(settings, customization);
        _previewing = true;
        BuildWindows();

        _viewModel.AllowClose = true;
        _previewTimer = new DispatcherTimer { Interval = PreviewDuration };
        // EndPreview stops and drops the timer, so it fires only once.
        _previewTimer.Tick += (_, _) => EndPreview(closeWindows: true);
        _previewTimer.Start();

        CrashLog.Write("overlay: preview shown");
    }

    /// <summary>
    /// Closes a shown preview.
    /// </summary>
    public void ClosePreview() => EndPreview(closeWindows: true);

    private void EndPreview(bool closeWindows)
    {
        // The timer is stopped even when no preview is on, so a stale tick can never fire.
        _previewTimer?.Stop();
        _previewTimer = null;
        if (!_previewing)
        {
            return;
        }

        // Cleared before CloseWindows, which resets AllowClose from this flag, so closing does not
        // leave it true.
        _previewing = false;
        _viewModel.IsPreview = false;
        if (closeWindows)
        {
            UnhookScreens();
            CloseWindows();
        }
        _backgrounds?.Dispose();
        _backgrounds = null;
    }

    public void Hide()
    {
        // Keys are released first, before any window is touched.
        _keyBlocker.Stop();
        // Unhooking before closing keeps a monitor change from queueing a rebuild of the windows
        // just closed.
        UnhookScreens();
        CloseWindows();
        CloseToast();
        CloseWarning();
        _backgrounds?.Dispose();
        _backgrounds = null;
    }

    private void ShowToast()
    {
        CloseToast();
        var toast = new NotificationWindow { DataContext = _toastModel };
        toast.Closed += (_, _) =>
        {
            // A replaced toast may close after its successor is set. It must not clear the newer
            // one.
            if (ReferenceEquals(_toast, toast))
            {
                _toast = null;
            }
        };
        _toast = toast;
        toast.Show();
    }

    private void CloseToast()
    {
        var toast = _toast;
        _toast = null;
        try
        {
            toast?.Close();
        }
        catch
        {
            // best effort
        }
    }

    private void ShowWarning()
    {
        CloseWarning();
        var warning = new NotificationWindow { DataContext = _warningModel };
        warning.Closed += (_, _) =>
        {
            if (!ReferenceEquals(_warning, warning))
            {
                return;
            }

            _warning = null;
            // Only a close not started here counts as a dismissal, for example the Dismiss button.
            // CloseWarning clears the field first, so its own closes skip this.
            _warningDismissed = true;
        };

        _warning = warning;
        warning.Show();
        CrashLog.Write("warning toast: shown");
    }

    private void CloseWarning()
    {
        var warning = _warning;
        _warning = null;
        try
        {
            warning?.Close();
        }
        catch
        {
            // best effort
        }
    }

    private void BuildWindows()
    {
        CloseWindows();

        var primary = new OverlayWindow
        {
            DataContext = _viewModel,
            ClosePreviewRequested = ClosePreview,
        };
        // The first window is shown before the others because the Screens list is read from it.
        primary.Show();
        _windows.Add(primary);

        var screens = primary.Screens;
        if (screens is null)
        {
            // With no screen information, only this one unpositioned window covers the break.
            return;
        }

        var primaryScreen = screens.Primary ?? (screens.All.Count > 0 ? screens.All[0] : null);
        // Distinct merges mirrored monitors with identical bounds. Sorting descending on "is
        // primary" puts the primary monitor first, so the reused first window lands on it.
        var bounds = screens.All
            .Select(s => s.Bounds)
            .Distinct()
            .OrderByDescending(b => b == primaryScreen?.Bounds)
            .ToList();

        CrashLog.Write($"overlay: covering {bounds.Count} monitor(s): {string.Join(" | ", bounds)}");

        // Makes sure a background exists for each index that PathFor is asked for below.
        _backgrounds?.EnsurePicked(bounds.Count);

        for (var i = 0; i < bounds.Count; i++)
        {
            var window = primary;
            if (i > 0)
            {
                window = new OverlayWindow
                {
                    DataContext = _viewModel,
                    ClosePreviewRequested = ClosePreview,
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Position = bounds[i].Position,
                };
                window.Show();
                _windows.Add(window);
            }
            else
            {
                window.Position = bounds[i].Position;
            }

            window.TargetBounds = bounds[i];
            window.EnsurePinned();

            if (_backgrounds is not null)
            {
                window.ShowBackground(_backgrounds, _backgrounds.PathFor(i), bounds[i].Width);
            }
        }

        // Replaces any earlier subscription, so each rebuild leaves exactly one handler attached.
        HookScreens(screens);
    }

    private void EnsureCoverage()
    {
        foreach (var window in _windows)
        {
            try
            {
                window.EnsurePinned();
            }
            catch (Exception ex)
            {
                CrashLog.Write("overlay.EnsureCoverage", ex);
            }
        }
    }

    private void CloseWindows()
    {
        // Forced on so the overlay windows accept Close. It is then restored so that only preview
        // windows stay closable.
        _viewModel.AllowClose = true; // let the windows close

        foreach (var window in _windows.ToList())
        {
            try
            {
                window.Close();
            }
            catch
            {
                // closing is best effort
            }
        }

        _windows.Clear();
        _viewModel.AllowClose = _previewing;
    }

    private void HookScreens(Screens screens)
    {
        UnhookScreens();
        _screens = screens;
        _screens.Changed += OnScreensChanged;
    }

    private void UnhookScreens()
    {
        if (_screens is not null)
        {
            try
            {
                _screens.Changed -= OnScreensChanged;
            }
            catch
            {
                // best effort
            }

            _screens = null;
        }
    }

    // Monitor layout changed while a break overlay is up: rebuild the
    // windows so they cover the new layout, on the UI thread.
    private void OnScreensChanged(object? sender, EventArgs e)
    {
        if (_windows.Count > 0)
        {
            // Posting runs the rebuild after the current change notification has returned. The
            // windows are counted again then, because a Hide in between has closed them for good.
            Dispatcher.UIThread.Post(() =>
            {
                if (_windows.Count > 0)
                {
                    BuildWindows();
                }
            });
        }
    }
}
