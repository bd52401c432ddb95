/*
 * Tests the dashboard view model: live figures taken from a runtime state, the suspend and resume
 * commands that only notification mode offers, and the update banner fed by the update service.
 */
using DorteRia.Core.Models;
using DorteRia.Core.Services;
using DorteRia.Shared;

namespace DorteRia.Tests.Ui;

public sealed class DashboardTests
{
    [Fact]
    public void UpdateLive_ShowsTheCountdownRingTotalsAndHold()
    {
        using var app = new AppGraph();
        var dashboard = app.NewDashboard();
        var state = new RuntimeState { FocusState = FocusState.Working, AccumulatedActiveSeconds = 900, TodayActiveSeconds = 7620 };

        // Default settings give a 60-minute work session, so 900 active seconds (15 minutes) leave
        // 45:00 and a ring fraction of 45/60 = 0.75; 7620 seconds today show as 2h 07m.
        dashboard.UpdateLive(state, new BurnoutSettings());

        Assert.Equal("Working", dashboard.State);
        Assert.Equal("Password-locked", dashboard.Mode);
        Assert.Equal("45:00", dashboard.Countdown);
        Assert.Equal(0.75, dashboard.RingFraction);
        Assert.Equal("45m", dashboard.TimeUntilBreak);
        Assert.Equal("2h 07m", dashboard.TodayWorkTime);
        Assert.False(dashboard.IsHeld);

        // Passing a running pause app's name puts the break on hold; a fresh license store counts
        // as a trial with 14 days left.
        dashboard.UpdateLive(state, new BurnoutSettings(), "The Game");
        Assert.Equal("Break on hold while The Game is running", dashboard.HoldText);
        Assert.Equal("Free trial — 14 days left", dashboard.LicenseBannerTitle);
    }

    [Fact]
    public void PauseEnforcement_IsOfferedInNotificationMode_AndResumeSwitchesItBackOn()
    {
        using var app = new AppGraph(EnforcementMode.Notification);
        var dashboard = app.NewDashboard();
        dashboard.UpdateLive(app.Engine.State, app.Engine.Settings);
        Assert.True(dashboard.CanSuspend);
        Assert.False(dashboard.CanResume);

        dashboard.SuspendCommand.Execute(null);
        dashboard.UpdateLive(app.Engine.State, app.Engine.Settings);
        Assert.Equal(FocusState.Suspended, app.Engine.State.FocusState);
        Assert.False(dashboard.CanSuspend);
        Assert.True(dashboard.CanResume);

        dashboard.ResumeCommand.Execute(null);
        // Resuming returns the engine to Idle, and both steps are written to today's timeline in
        // order.
        Assert.Equal(FocusState.Idle, app.Engine.State.FocusState);
        Assert.Equal(
            [TimelineEventKind.Suspended, TimelineEventKind.Resumed],
            app.Timeline.GetForDay(DateOnly.FromDateTime(app.Clock.Now.LocalDateTime)).Select(e => e.Kind));
    }

    [Fact]
    public void PauseEnforcement_IsNotOfferedInProtectedModes()
    {
        using var app = new AppGraph(EnforcementMode.PasswordLocked);
        var dashboard = app.NewDashboard();
        dashboard.UpdateLive(app.Engine.State, app.Engine.Settings);

        // In a protected mode the command does nothing: the engine stays Idle and suspending is
        // not offered.
        dashboard.SuspendCommand.Execute(null);

        Assert.False(dashboard.CanSuspend);
        Assert.Equal(FocusState.Idle, app.Engine.State.FocusState);
    }

    [Fact]
    public async Task UpdateBanner_ShowsANewerVersion_AndLaterHidesIt()
    {
        using var app = new AppGraph();
        var dashboard = app.NewDashboard();
        app.UpdateCheck.Result = new VersionCheckResult(VersionCheckOutcome.Success, "999.1.0", "http://127.0.0.1/dl", null);

        // The dashboard is not refreshed here, so the banner must follow the update service's
        // result by itself; 999.1.0 counts as newer than the running version.
        await app.Updates.CheckAsync();

        Assert.True(dashboard.UpdateBannerVisible);
        Assert.Equal("Version 999.1.0 is available", dashboard.UpdateBannerTitle);
        dashboard.DismissUpdateCommand.Execute(null);
        Assert.False(dashboard.UpdateBannerVisible);
    }
}
