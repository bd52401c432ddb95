/*
 * Turns each runtime state snapshot and the current settings into display strings, flags and
 * colors for a dashboard view. It also exposes commands that pass user actions to the break
 * engine, the license service and the update service. UpdateLive is called from outside with every
 * new state. RefreshTotals reads today's completed breaks and emergency unlocks from the log
 * stores and redraws both banners. The banners are also redrawn whenever a service raises Changed.
 * Suspend and Resume depend on the CanSuspend and CanResume values left by the most recent
 * UpdateLive call.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Diagnostics;
using DorteRia.Core.Services;
using DorteRia.Core.StateMachine;
using DorteRia.Core.Storage;
using DorteRia.Shared;

namespace DorteRia.App.ViewModels;

public partial class DashboardViewModel : ViewModelBase
{
    private readonly ISessionLogStore _sessionLog;
    private readonly IEmergencyUnlockLogStore _emergencyLog;
    private readonly BreakEngine _engine;
    private readonly ILicenseService _license;
    private readonly IUpdateService _updates;

    /// <summary>
    /// Raised only by the EnterLicense command; this class opens no license screen itself, so
    /// nothing happens unless a subscriber handles it.
    /// </summary>
    public event Action? EnterLicenseRequested;

    [ObservableProperty] private string _mode = "Password-locked";
    [ObservableProperty] private string _state = "Idle";
    [ObservableProperty] private string _holdText = string.Empty;
    [ObservableProperty] private bool _isHeld;
    [ObservableProperty] private string _statusColor = "#A78BFA";

    // Ring: remaining fraction of the work cycle, 1 = fresh, 0 = break due.
    [ObservableProperty] private double _ringFraction = 1;
    [ObservableProperty] private string _countdown = "00:00";
    [ObservableProperty] private string _limitText = "of 60 min";

    [ObservableProperty] private string _workThisSession = "00:00";
    [ObservableProperty] private string _timeUntilBreak = "—";
    [ObservableProperty] private string _workTimeUsed = "0s";
    [ObservableProperty] private string _todayWorkTime = "0s";
    [ObservableProperty] private int _todayBreaks;
    [ObservableProperty] private int _emergencyUnlockCount;

    [ObservableProperty] private bool _isOnBreak;
    [ObservableProperty] private bool _canSuspend;
    [ObservableProperty] private bool _canResume;

    // License / update banners
    [ObservableProperty] private bool _licenseBannerVisible;
    [ObservableProperty] private string _licenseBannerTitle = string.Empty;
    [ObservableProperty] private string _licenseBannerDetail = string.Empty;
    [ObservableProperty] private string _licenseBannerColor = "#2DD4BF";

    [ObservableProperty] private bool _updateBannerVisible;
    [ObservableProperty] private string _updateBannerTitle = string.Empty;
    [ObservableProperty] private string _updateBannerDetail = string.Empty;

    public DashboardViewModel(ISessionLogStore sessionLog, IEmergencyUnlockLogStore emergencyLog,
        BreakEngine engine, ILicenseService license, IUpdateService updates)
    {
        _sessionLog = sessionLog;
        _emergencyLog = emergencyLog;
        _engine = engine;
        _license = license;
        _updates = updates;
        // The handlers are subscribed here and never removed, so both services keep this instance
        // alive for as long as they exist.
        _license.Changed += RefreshLicense;
        _updates.Changed += RefreshUpdate;
        // Fills the daily counts and both banners during construction, so the view has values
        // before the first UpdateLive arrives.
        RefreshTotals();
    }

    public void UpdateLive(RuntimeState state, Core.Models.BurnoutSettings settings, string? hold = null)
    {
        Mode = Display.Mode(settings.EnforcementMode);
        // A hold only counts while Working, Idle or PreBreakWarning. In any other state the hold
        // name is ignored and no hold text is shown.
        bool held = hold is not null
                    && state.FocusState is FocusState.Working or FocusState.Idle
                    or FocusState.PreBreakWarning;
        State = Display.State(state.FocusState);
        IsHeld = held;
        HoldText = held ? $"Break on hold while {hold} is running" : string.Empty;
        // Idle takes the Working color while a hold is active, so a held idle period looks like
        // work. Suspended and any unlisted state use the grey default.
        StatusColor = state.FocusState switch
        {
            FocusState.Working => "#34D399",
            FocusState.Idle => held ? "#34D399" : "#F6C453",
            FocusState.PreBreakWarning => "#F87171",
            FocusState.LockedBreak => "#F87171",
            _ => "#6B7280"
        };
        IsOnBreak = state.FocusState == FocusState.LockedBreak;
        CanSuspend = settings.EnforcementMode == EnforcementMode.Notification
                     && state.FocusState != FocusState.Suspended;
        CanResume = state.FocusState == FocusState.Suspended;

        TimeSpan until = FocusStateMachine.TimeUntilBreak(state, settings);
        int limitSeconds = settings.WorkSessionLimitMinutes * 60;
        // With a 60-minute limit (3600 s) and 900 s until the break, the ring shows 0.25. A zero
        // or negative limit gives 0 instead of dividing by zero. The clamp keeps the result
        // between 0 and 1 if the remaining time goes negative or exceeds the limit.
        RingFraction = limitSeconds > 0 ? Math.Clamp(until.TotalSeconds / limitSeconds, 0, 1) : 0;
        Countdown = Display.Clock(until);
        LimitText = $"of {settings.WorkSessionLimitMinutes} min";
        // WorkThisSession and WorkTimeUsed both come from AccumulatedActiveSeconds, shown once as
        // a clock and once as a duration.
        WorkThisSession = Display.Clock(TimeSpan.FromSeconds(state.AccumulatedActiveSeconds));
        TimeUntilBreak = Display.Duration(until);
        WorkTimeUsed = Display.Duration(TimeSpan.FromSeconds(state.AccumulatedActiveSeconds));
        TodayWorkTime = Display.Duration(TimeSpan.FromSeconds(state.TodayActiveSeconds));
    }

    public void RefreshTotals()
    {
        // Uses the local date, so the daily totals roll over at the machine's local midnight.
        var today = DateOnly.FromDateTime(DateTime.Now);
        // Only sessions flagged CompletedNormally count as breaks; every other entry in the day's
        // log is ignored.
        TodayBreaks = _sessionLog.GetForDay(today).Count(s => s.CompletedNormally);
        EmergencyUnlockCount = _emergencyLog.CountForDay(today);
        RefreshLicense();
        RefreshUpdate();
    }

    private void RefreshLicense()
    {
        LicenseStatus status = _license.Status;
        // Every status other than Licensed shows the banner. Only Trial and TrialExpired set its text
        // here.
        LicenseBannerVisible = status != LicenseStatus.Licensed;
        // For any other non-Licensed status the banner shows whatever title, detail and color were
        // set before, which start out empty.
        switch (status)
        {
            case LicenseStatus.Trial:
                int days = _license.TrialDaysLeft;
                // One day gives "1 day left"; 0 or 3 give "0 days left" and "3 days left".
                LicenseBannerTitle = $"Free trial — {days} day{(days == 1 ? "" : "s")} left";
                LicenseBannerDetail = "One lifetime license covers 2 machines.";
                LicenseBannerColor = "#2DD4BF";
                break;
            case LicenseStatus.TrialExpired:
                LicenseBannerTitle = "Trial expired";
                LicenseBannerDetail = "Enforcement is paused until you activate a license.";
                LicenseBannerColor = "#F6C453";
                break;
        }
    }

    private void RefreshUpdate()
    {
        UpdateBannerVisible = _updates.IsUpdateAvailable;
        // The title and detail are never cleared. If LatestVersion is null, a visible banner keeps
        // its earlier text or stays empty.
        if (UpdateBannerVisible)
        {
            string? version = _updates.LatestVersion;
            if (version is not null)
            {
                UpdateBannerTitle = $"Version {version} is available";
                UpdateBannerDetail = $"You're on {AppVersion.CurrentString}. Download the new zip and replace this folder.";
            }
        }
    }

    [RelayCommand]
    private void EnterLicense() => EnterLicenseRequested?.Invoke();

    [RelayCommand]
    private void DownloadUpdate()
    {
        try
        {
            // UseShellExecute passes the address to the system's default handler. A fixed download
            // page is used when the service supplies no URL.
            Process.Start(new ProcessStartInfo(_updates.DownloadUrl ?? "https://downloads.example/download")
                { UseShellExecute = true });
        }
        catch { /* nothing to open */ }
    }

    [RelayCommand]
    private void DismissUpdate() => _updates.DismissCurrent();

    // Manual action: starts a break right away.
    [RelayCommand]
    private void StartBreakNow() => _engine.ForceBreakNow();

    [RelayCommand]
    private void Suspend()
    {
        // Checked again because the command can be invoked without the view honouring CanSuspend.
        // Only Notification mode allows suspending, and never while already Suspended.
        if (CanSuspend)
            _engine.Suspend();
    }

    // Without this, enforcement paused from the dashboard could never be switched back on.
    [RelayCommand]
    private void Resume()
    {
        // CanResume reflects the state seen by the last UpdateLive call, so this check is only as
        // current as that snapshot.
        if (CanResume)
            _engine.Resume();
    }
}
