/*
 * Drives page navigation for the main window: five boolean flags work as a radio group, and the
 * matching page view model is shown through CurrentPage. A Show command sets its flag true, and
 * the generated change handler clears the other four flags, refreshes or loads the target page,
 * then assigns it to CurrentPage. Clearing a flag re-enters that flag's handler with false, which
 * returns early, so the chain stops after one level. The toolkit only raises change callbacks when
 * a value differs, so showing the page that is already active does not refresh it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorteRia.Core.Services;

namespace DorteRia.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private readonly DashboardViewModel _dashboard;
    private readonly StatisticsViewModel _statistics;
    private readonly TimelineViewModel _timeline;
    private readonly CustomizeViewModel _customize;
    private readonly SettingsViewModel _settings;

    /// <summary>
    /// Starts true to match the page set in the constructor; field initializers bypass the change
    /// handler, so RefreshTotals is not run at startup.
    /// </summary>
    [ObservableProperty] private bool _isDashboardActive = true;
    [ObservableProperty] private bool _isStatisticsActive;
    [ObservableProperty] private bool _isTimelineActive;
    [ObservableProperty] private bool _isCustomizeActive;
    [ObservableProperty] private bool _isSettingsActive;

    [ObservableProperty] private ViewModelBase _currentPage;

    public string WindowTitle { get; } = $"DorteRia {AppVersion.CurrentString}";
    public string AppVersionText { get; } = AppVersion.CurrentString;

    public MainWindowViewModel(
        DashboardViewModel dashboard,
        StatisticsViewModel statistics,
        TimelineViewModel timeline,
        CustomizeViewModel customize,
        SettingsViewModel settings)
    {
        _dashboard = dashboard;
        _statistics = statistics;
        _timeline = timeline;
        _customize = customize;
        _settings = settings;
        // Assigned to the field rather than the property, so no change notification fires during
        // construction.
        _currentPage = dashboard;

        // Lets the dashboard request the settings page; the handler takes the same path as the
        // settings command.
        dashboard.EnterLicenseRequested += ShowSettings;
    }

    [RelayCommand] public void ShowDashboard() => IsDashboardActive = true;
    [RelayCommand] public void ShowStatistics() => IsStatisticsActive = true;
    [RelayCommand] public void ShowTimeline() => IsTimelineActive = true;
    [RelayCommand] public void ShowCustomize() => IsCustomizeActive = true;
    [RelayCommand] public void ShowSettings() => IsSettingsActive = true;

    partial void OnIsDashboardActiveChanged(bool value)
    {
        // A false value means another page turned this flag off, so there is nothing to do.
        if (!value) return;
        IsStatisticsActive = false;
        IsTimelineActive = false;
        IsCustomizeActive = false;
        IsSettingsActive = false;
        _dashboard.RefreshTotals();
        CurrentPage = _dashboard;
    }

    partial void OnIsStatisticsActiveChanged(bool value)
    {
        if (!value) return;
        IsDashboardActive = false;
        IsTimelineActive = false;
        IsCustomizeActive = false;
        IsSettingsActive = false;
        _statistics.Refresh();
        CurrentPage = _statistics;
    }

    partial void OnIsTimelineActiveChanged(bool value)
    {
        // Set before the early return so the timeline learns both when it is shown and when
        // another page hides it.
        _timeline.IsTabVisible = value;
        if (!value) return;

        IsDashboardActive = false;
        IsStatisticsActive = false;
        IsCustomizeActive = false;
        IsSettingsActive = false;
        _timeline.Refresh();
        CurrentPage = _timeline;
    }

    partial void OnIsCustomizeActiveChanged(bool value)
    {
        if (!value) return;
        IsDashboardActive = false;
        IsStatisticsActive = false;
        IsTimelineActive = false;
        IsSettingsActive = false;
        _customize.Load();
        CurrentPage = _customize;
    }

    partial void OnIsSettingsActiveChanged(bool value)
    {
        if (!value) return;
        IsDashboardActive = false;
        IsStatisticsActive = false;
        IsTimelineActive = false;
        IsCustomizeActive = false;
        _settings.Load();
        CurrentPage = _settings;
    }
}
