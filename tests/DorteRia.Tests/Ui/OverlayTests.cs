/*
 * Drives the break overlay on Avalonia's headless platform. It covers the overlay view model's
 * unlock rules in each protected mode, the overlay manager's full-screen windows and toasts, and
 * the coordinator that joins the engine to the overlay and dashboard. Tests that open windows
 * collect them through a class handler and run the dispatcher's queued jobs before asserting. With
 * default settings a forced break lasts 10 minutes, and the countdowns below follow that.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Platform;
using Avalonia.Threading;
using DorteRia.App.Hosting;
using DorteRia.App.Overlays;
using DorteRia.App.ViewModels;
using DorteRia.Core.Models;
using DorteRia.Shared;

namespace DorteRia.Tests.Ui;

public sealed class OverlayTests
{
    /// <summary>Collects every window of the type that opens from now on.</summary>
    private static List<T> Opened<T>() where T : Window
    {
        var opened = new List<T>();
        // The handler is registered on the class, not on one window, so it also catches windows
        // created inside the code under test.
        Window.WindowOpenedEvent.AddClassHandler<T>((window, _) => opened.Add(window));
        return opened;
    }

    private static UiBreakCoordinator Coordinate(AppGraph app, IOverlayController overlay, DashboardViewModel dashboard)
    {
        // The tests below rely on Attach to turn a break started from the dashboard into an open
        // overlay.
        var coordinator = new UiBreakCoordinator(overlay, dashboard, app.NewStatistics(), app.NewTimeline(), new TrayIconViewModel(), app.Clock);
        coordinator.Attach(app.Engine);
        return coordinator;
    }

    [Fact]
    public void PasswordLocked_OffersUnlockAfter30Seconds_AndOnlyThePasswordEndsTheBreak()
    {
        using var app = new AppGraph();
        app.Engine.ForceBreakNow();
        var model = app.NewOverlayModel();
        model.Begin(app.Engine.State, app.Engine.Settings);
        // The unlock button is held back at the start of the break; after 30 seconds it appears,
        // and the countdown reads 09:30 of the 10-minute break.
        Assert.False(model.ShowUnlockButton);

        app.Clock.Advance(TimeSpan.FromSeconds(30));
        model.Update(app.Engine.State, app.Clock.Now);
        Assert.True(model.ShowUnlockButton);
        Assert.Equal("09:30", model.Countdown);

        // Opening the unlock form hides the button; a wrong password only sets an error and leaves
        // the break locked.
        model.OpenUnlockCommand.Execute(null);
        Assert.False(model.ShowUnlockButton);
        model.Password = "guess";
        model.ConfirmUnlockCommand.Execute(null);
        Assert.Equal("Wrong password.", model.UnlockError);
        Assert.Equal(FocusState.LockedBreak, app.Engine.State.FocusState);

        model.Password = AppGraph.Password;
        model.ConfirmUnlockCommand.Execute(null);
        // The right password ends the break as an emergency unlock, and exactly one unlock is
        // logged.
        Assert.Equal(FocusState.EmergencyUnlocked, app.Engine.State.FocusState);
        Assert.Equal(1, app.Unlocks.TotalCount());
    }

    [Fact]
    public void NoWayOut_ShowsItsNote_AndNeverOffersUnlock()
    {
        using var app = new AppGraph(EnforcementMode.NoWayOut);
        app.Engine.ForceBreakNow();
        var model = app.NewOverlayModel();
        model.Begin(app.Engine.State, app.Engine.Settings);

        // Even five minutes in, when password-locked mode would already offer unlock, no way out
        // shows only its note.
        app.Clock.Advance(TimeSpan.FromMinutes(5));
        model.Update(app.Engine.State, app.Clock.Now);

        Assert.True(model.ShowNoWayOutNote);
        Assert.False(model.ShowUnlockButton);
        Assert.Equal("No way out", model.ModeName);
    }

    [AvaloniaFact]
    public void StartBreakNow_CoversTheScreenWithWindowsThatRefuseToClose_UntilTheBreakEnds()
    {
        using var app = new AppGraph();
        // The dashboard counts the breaks of the real today.
        app.Clock.Now = new DateTimeOffset(DateTime.Today.AddHours(9));
        var overlay = app.NewOverlayManager();
        var dashboard = app.NewDashboard();
        var coordinator = Coordinate(app, overlay, dashboard);
        var windows = Opened<OverlayWindow>();

        dashboard.StartBreakNowCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();

        Assert.True(overlay.IsActive);
        var window = Assert.Single(windows);
        // Close is refused: the overlay window stays visible and on top while the break runs.
        window.Close();
        Assert.True(window.IsVisible);
        Assert.True(window.Topmost);

        // Advancing the full 10 minutes and ticking ends the break; Refresh hands the new state to
        // the coordinator, which hides the overlay and counts one break today.
        app.Clock.Advance(TimeSpan.FromMinutes(10));
        app.Engine.Tick();
        coordinator.Refresh(app.Engine.State, app.Engine.Settings);
        Dispatcher.UIThread.RunJobs();

        Assert.False(overlay.IsActive);
        Assert.False(window.IsVisible);
        Assert.Equal(1, dashboard.TodayBreaks);
    }

    [AvaloniaFact]
    public void AMonitorChangeJustBeforeTheBreakEnds_LeavesNoOverlayUp()
    {
        using var app = new AppGraph();
        var overlay = app.NewOverlayManager();
        var windows = Opened<OverlayWindow>();
        app.Engine.ForceBreakNow();
        overlay.Show(app.Engine.State, app.Engine.Settings);

        // The break ends right at a layout change, before the rebuild that the change queues has
        // run. The headless screens raise a change only through OnChanged, which Avalonia's
        // compile-time API leaves out.
        windows[0].Screens.Changed += (_, _) => overlay.Hide();
        // Reaches the headless screen implementation and calls its OnChanged by reflection, which
        // raises Screens.Changed; the handler above hides the overlay before the queued rebuild
        // runs.
        var screens = windows[0].PlatformImpl!.TryGetFeature<IScreenImpl>()!;
        screens.GetType().GetMethod("OnChanged")!.Invoke(screens, null);
        Dispatcher.UIThread.RunJobs();

        Assert.False(overlay.IsActive);
        // After the queued rebuild has run, no overlay window may have come back.
        Assert.DoesNotContain(windows, w => w.IsVisible);
    }

    [AvaloniaFact]
    public void NotificationMode_ShowsTheCornerToastInstead()
    {
        using var app = new AppGraph(EnforcementMode.Notification);
        var overlay = app.NewOverlayManager();
        var dashboard = app.NewDashboard();
        Coordinate(app, overlay, dashboard);
        var toasts = Opened<NotificationWindow>();
        var windows = Opened<OverlayWindow>();

        dashboard.StartBreakNowCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();

        var toast = Assert.Single(toasts);
        Assert.Equal("Time for a break", ((ToastViewModel)toast.DataContext!).Title);
        // Notification mode opens a toast with the break title and no full-screen window, yet the
        // overlay still counts as active.
        Assert.Empty(windows);
        Assert.True(overlay.IsActive);
    }

    [AvaloniaFact]
    public void WarningToast_OpensOnlyInTheWarningBand_AndAHoldClosesIt()
    {
        using var app = new AppGraph();
        var overlay = app.NewOverlayManager();
        var toasts = Opened<NotificationWindow>();
        // 3300 active seconds leave 5 minutes of a 60-minute session, inside the default 5-minute
        // warning, yet a Working state opens no toast; only PreBreakWarning does.
        var state = new RuntimeState { FocusState = FocusState.Working, AccumulatedActiveSeconds = 3300 };

        overlay.UpdateWarning(state, app.Engine.Settings);
        Assert.Empty(toasts);

        state.FocusState = FocusState.PreBreakWarning;
        overlay.UpdateWarning(state, app.Engine.Settings);
        var toast = Assert.Single(toasts);
        Assert.Equal("05:00", ((ToastViewModel)toast.DataContext!).Countdown);

        // Passing a running pause app's name puts the break on hold, which hides the warning
        // toast.
        overlay.UpdateWarning(state, app.Engine.Settings, "The Game");
        Assert.False(toast.IsVisible);
    }

    [AvaloniaFact]
    public void Preview_ShowsTheOnScreenCustomization_AndGivesWayToARealBreak()
    {
        using var app = new AppGraph();
        var overlay = app.NewOverlayManager();
        var customize = app.NewCustomize(overlay);
        customize.Load();
        customize.QuotesText = "Only this one.";
        customize.QuoteSourceIndex = 1;
        var windows = Opened<OverlayWindow>();

        // The preview shows the unsaved edits, with a full 10:00 countdown.
        customize.PreviewBreakCommand.Execute(null);

        var preview = Assert.Single(windows);
        var model = (OverlayViewModel)preview.DataContext!;
        Assert.True(model.IsPreview);
        Assert.Equal("Only this one.", model.Quote);
        Assert.Equal("10:00", model.Countdown);

        app.Engine.ForceBreakNow();
        // A real break hides the preview window and takes its view model out of preview mode.
        overlay.Show(app.Engine.State, app.Engine.Settings);
        Assert.False(preview.IsVisible);
        Assert.False(model.IsPreview);
        Assert.True(overlay.IsActive);
    }
}
