/*
 * Tests the statistics, timeline and tray view models against the shared stores and the fixed
 * clock.
 */
using Avalonia.Headless.XUnit;
using DorteRia.App.ViewModels;
using DorteRia.Core.Models;
using DorteRia.Shared;

namespace DorteRia.Tests.Ui;

public sealed class StatsTimelineTrayTests
{
    [Fact]
    public void Statistics_ShowStoredDaysAndLiveToday()
    {
        using var app = new AppGraph();
        var today = DateOnly.FromDateTime(app.Clock.Now.LocalDateTime);
        // Yesterday holds 7200 seconds, the week's largest, so its bar fraction is 1.0; the two
        // stored days average (7200 + 100) / 2 = 3650 seconds, shown as 1h 00m over 2 active days.
        app.Stats.Upsert(today.AddDays(-1), 7200, 600, 2, app.Clock.Now);
        app.Stats.Upsert(today, 100, 0, 1, app.Clock.Now);
        var statistics = app.NewStatistics();

        statistics.Refresh();

        Assert.Equal(1, statistics.TodayBreaks);
        // The seven days end with today, so [^2] is yesterday.
        Assert.Equal(7, statistics.Days.Count);
        Assert.Equal("2h 00m", statistics.Days[^2].WorkText);
        Assert.Equal(1.0, statistics.Days[^2].Fraction);
        Assert.True(statistics.Days[^1].IsToday);
        Assert.Equal("1h 00m", statistics.DailyAverage);
        Assert.Equal("over 2 active days", statistics.DailyAverageScope);

        // Live state replaces today's stored work: 5400 seconds show as 1h 30m.
        statistics.UpdateLive(new RuntimeState { TodayActiveSeconds = 5400 });
        Assert.Equal("1h 30m", statistics.TodayWork);
    }

    [AvaloniaFact]
    public void Timeline_DrawsTheDayFromItsEvents()
    {
        using var app = new AppGraph();
        var nine = app.Clock.Now;
        app.Clock.Now = nine.AddHours(3);
        // With the clock at 12:00, the day reads as work from 9:00 to 10:00, a break from 10:00
        // until the unlock at 10:02, then idle until 12:00, giving 1h 00m, 2m and 1h 58m.
        app.Timeline.Append(new TimelineEvent { At = nine, Kind = TimelineEventKind.WorkStarted });
        app.Timeline.Append(new TimelineEvent { At = nine.AddHours(1), Kind = TimelineEventKind.BreakStarted });
        app.Timeline.Append(new TimelineEvent { At = nine.AddMinutes(62), Kind = TimelineEventKind.EmergencyUnlocked });
        app.Timeline.Append(new TimelineEvent { At = nine.AddMinutes(63), Kind = TimelineEventKind.ModeChanged, Detail = "NoWayOut" });
        var timeline = app.NewTimeline();

        timeline.Refresh();

        Assert.True(timeline.HasData);
        Assert.Equal("Work 1h 00m  ·  Breaks 2m  ·  Idle 1h 58m", timeline.SummaryText);
        Assert.Contains(timeline.Rows, r => r.Title == "Emergency unlock — break ended early");
        // Rows come newest first, so the mode change is at the top, and no next day is offered
        // while today is shown.
        Assert.Equal("Mode changed to No way out", timeline.Rows[0].Title);
        Assert.False(timeline.NextDayCommand.CanExecute(null));

        timeline.PreviousDayCommand.Execute(null);
        Assert.Equal("Yesterday", timeline.DayTitle);
        Assert.False(timeline.HasData);
    }

    [Fact]
    public void TrayLabels_FollowTheState_AndQuitIsBlockedDuringABreak()
    {
        var tray = new TrayIconViewModel();
        var settings = new BurnoutSettings { EnforcementMode = EnforcementMode.NoWayOut };

        // 600 active seconds of the 60-minute default leave 50 minutes.
        tray.Update(new RuntimeState { FocusState = FocusState.Idle, AccumulatedActiveSeconds = 600 }, settings);
        Assert.Equal("Break in 50m", tray.TimeUntilBreakLabel);
        Assert.Equal("Mode: No way out", tray.ModeLabel);
        Assert.True(tray.CanQuit);

        tray.Update(new RuntimeState { FocusState = FocusState.PreBreakWarning }, settings, "The Game");
        Assert.Equal("Break on hold — The Game is running", tray.TimeUntilBreakLabel);

        // During a locked break the label reads On break whatever app is running, and quitting is
        // blocked.
        tray.Update(new RuntimeState { FocusState = FocusState.LockedBreak }, settings, "The Game");
        Assert.Equal("On break", tray.TimeUntilBreakLabel);
        Assert.Equal("DorteRia — On break", tray.ToolTip);
        Assert.False(tray.CanQuit);
    }
}
