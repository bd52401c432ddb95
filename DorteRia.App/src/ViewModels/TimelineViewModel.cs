/*
 * Builds one day's timeline for display. Refresh reads the selected day's events, plus what
 * TimelineBuilder.CarryOut derives from the previous day's events, and turns them into segments.
 * From those same segments it rebuilds the bar strip, the newest-first list and the totals line.
 * Bar offsets and widths are in minutes from the selected day's local midnight. Changing
 * SelectedDay, TickLive and NotifyEngineAdvanced all lead to Refresh; the last two act only while
 * the tab is visible and today is selected.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorteRia.Core.Models;
using DorteRia.Core.Services;
using DorteRia.Core.Storage;
using DorteRia.Core.Timing;
using DorteRia.Shared;

namespace DorteRia.App.ViewModels;

/// <summary>
/// Backs the Timeline tab: one day's bar and its list of stretches and events.
/// Today's view refreshes itself while the tab is visible.
/// </summary>
public partial class TimelineViewModel : ViewModelBase
{
    private readonly ITimelineStore _store;
    private readonly IClock _clock;
    /// <summary>
    /// Clock time taken at the start of the last Refresh. TickLive compares against it to refresh
    /// at most once per AutoRefreshEvery.
    /// </summary>
    private DateTimeOffset _lastRefresh;

    public TimelineViewModel(ITimelineStore store, IClock clock)
    {
        _store = store;
        _clock = clock;
        // Assigning the field skips OnSelectedDayChanged, so nothing is loaded until a caller runs
        // Refresh or changes the day.
        _selectedDay = Today;
    }

    public ObservableCollection<TimelineBar> Bars { get; } = new();

    public ObservableCollection<TimelineRow> Rows { get; } = new();

    [ObservableProperty] private DateOnly _selectedDay;

    partial void OnSelectedDayChanged(DateOnly value)
    {
        // NextDay's availability depends on SelectedDay, so it is re-queried before the day is
        // rebuilt.
        NextDayCommand.NotifyCanExecuteChanged();
        Refresh();
    }

    [ObservableProperty] private string _dayTitle = "Today";
    [ObservableProperty] private string _daySubtitle = "";
    [ObservableProperty] private string _summaryText = "";
    [ObservableProperty] private bool _hasData;
    [ObservableProperty] private bool _isTodaySelected = true;
    [ObservableProperty] private Thickness _nowOffset;
    public bool IsTabVisible { get; set; }

    private DateOnly Today => DateOnly.FromDateTime(_clock.Now.Date);

    [RelayCommand]
    private void PreviousDay() => SelectedDay = SelectedDay.AddDays(-1);

    [RelayCommand(CanExecute = nameof(CanGoForward))]
    private void NextDay() => SelectedDay = SelectedDay.AddDays(1);

    /// <summary>
    /// Forward navigation stops at today; days after today can never be selected.
    /// </summary>
    private bool CanGoForward() => SelectedDay < Today;

    /// <summary>Periodic tick while the tab is showing; day rolls over without a click.</summary>
    public void TickLive()
    {
        // IsTodaySelected was set by the last Refresh, so it stays true just after midnight. That
        // lets the rollover check below still run.
        if (!IsTabVisible || !IsTodaySelected)
        {
            return;
        }

        // The clock has crossed midnight since the last Refresh while today was shown.
        if (SelectedDay != Today)
        {
            SelectedDay = Today;    // its change handler refreshes
            return;
        }

        // With a 15-second interval: last refresh at 10:00:00, a tick at 10:00:14 does nothing,
        // and a tick at 10:00:15 refreshes.
        if (_clock.Now - _lastRefresh >= AutoRefreshEvery)
        {
            Refresh();
        }
    }

    /// <summary>The engine saw new state — catch today's bar up when it changes.</summary>
    public void NotifyEngineAdvanced()
    {
        if (IsTabVisible && IsTodaySelected)
        {
            Refresh();
        }
    }

    public void Refresh()
    {
        var now = _clock.Now;
        var today = Today;
        IsTodaySelected = SelectedDay == today;
        NextDayCommand.NotifyCanExecuteChanged();

        // Uses invariant-culture names. Two or more days back shows the English weekday, such as
        // "Monday".
        DayTitle = SelectedDay == today
            ? "Today"
            : SelectedDay == today.AddDays(-1) ? "Yesterday"
            : SelectedDay.ToString("dddd", System.Globalization.CultureInfo.InvariantCulture);
        DaySubtitle = SelectedDay.ToString("MMMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);

        var events = _store.GetForDay(SelectedDay);
        // Previous day's events are reduced by CarryOut and handed to Build alongside this day's
        // events.
        var carried = TimelineBuilder.CarryOut(_store.GetForDay(SelectedDay.AddDays(-1)));
        var segments = TimelineBuilder.Build(SelectedDay, events, carried, now);

        // Off or Idle segments alone do not count as data; an event or a Work/Break segment is
        // needed.
        HasData = events.Count > 0 || segments.Any(s => s.Kind is TimelineSegmentKind.Work or TimelineSegmentKind.Break);
        BuildBars(segments, events, now);
        // The list gets segments with pauses shorter than MinListedPause collapsed, while the bar
        // drew the uncollapsed segments.
        BuildRows(TimelineBuilder.CollapseBriefPauses(segments, MinListedPause), events);
        BuildSummary(segments);
        // Stamped with the time read at the start, not after the rebuild.
        _lastRefresh = now;
    }

    /// <summary>
    /// Every activity is a bar; <see cref="TimelineSegmentKind.Off"/> stays unpainted.
    /// Faint white ticks every 3h divide the day, and emergency unlocks are drawn on top.
    /// </summary>
    private void BuildBars(
        IReadOnlyList<TimelineSegment> segments, IReadOnlyList<TimelineEvent> events, DateTimeOffset now)
    {
        // A DateTimeOffset built from an unspecified-kind DateTime takes the local offset, so this
        // is local midnight of SelectedDay.
        var dayStart = new DateTimeOffset(SelectedDay.ToDateTime(TimeOnly.MinValue));
        Bars.Clear();

        // Faint ticks dividing off the day in 3-hour chunks (03 … 21).
        for (var hour = 3; hour < 24; hour += 3)
        {
            // Seven ticks, at minutes 180, 360, … 1260.
            Bars.Add(new TimelineBar { Offset = AtMinute(hour * 60), Width = 1.5, Fill = TickBrush });
        }

        foreach (var segment in segments)
        {
            if (segment.Kind == TimelineSegmentKind.Off)
            {
                continue;
            }

            // A segment starting before midnight gives a negative offset, which AtMinute clamps to
            // 0.
            var offset = (segment.Start - dayStart).TotalMinutes;
            var minutes = segment.Duration.TotalMinutes;
            // Work and Break are drawn at least 6 minutes wide so short stretches stay visible.
            // For example, a 2-minute break is drawn 6 wide, while Idle may shrink to nothing.
            var minimumWidth = segment.Kind == TimelineSegmentKind.Idle ? 0.0 : 6.0;
            Bars.Add(new TimelineBar
            {
                Offset = AtMinute(offset),
                Width = Math.Max(minutes, minimumWidth),
                Fill = BrushFor(segment.Kind),
                Tooltip = $"{TitleFor(segment.Kind)} · {Range(segment)} ({Display.Duration(segment.Duration)})",
            });
        }

        // Emergency unlocks stay as a thin red tick on top — they're rare and worth a glance.
        foreach (var unlock in events.Where(e => e.Kind == TimelineEventKind.EmergencyUnlocked))
        {
            Bars.Add(new TimelineBar
            {
                Offset = AtMinute((unlock.At - dayStart).TotalMinutes - 1.5),
                Width = 3,
                Fill = AlertBrush,
                Tooltip = "Emergency unlock · " + Clock(unlock.At),
            });
        }

        // For past days now is more than 1440 minutes after dayStart, so the marker is pinned at
        // 1438.5, the last stretch of the bar.
        NowOffset = AtMinute(Math.Min(1438.5, (now - dayStart).TotalMinutes));
    }

    private void BuildRows(IReadOnlyList<TimelineSegment> segments, IReadOnlyList<TimelineEvent> events)
    {
        var dayStart = new DateTimeOffset(SelectedDay.ToDateTime(TimeOnly.MinValue));
        var rows = new List<(DateTimeOffset When, TimelineRow Row)>();

        for (var i = 0; i < segments.Count; i++)
        {
            var segment = segments[i];
            // On today, the last segment is still in progress and is labelled "now".
            var openEnded = IsTodaySelected && i == segments.Count - 1;
            if (segment.Kind is TimelineSegmentKind.Off or TimelineSegmentKind.Idle)
            {
                // Off and idle stretches get a row only when they last a while; the one
                // the day opens with and the one still in progress are left out.
                if (segment.Start == dayStart || segment.Duration < MinListedPause || openEnded)
                {
                    continue;
                }
            }
            else if (segment.Duration < TimeSpan.FromSeconds(5))
            {
                // Work and Break stretches under 5 seconds get no row, though the bar still draws
                // them.
                continue;
            }

            // Each row is keyed by its start time so segment rows and event rows can be merged
            // chronologically below.
            rows.Add((segment.Start, new TimelineRow
            {
                TimeText = Clock(segment.Start),
                Title = openEnded ? TitleFor(segment.Kind) + " · now" : TitleFor(segment.Kind),
                DurationText = Display.Duration(segment.Duration),
                Dot = BrushFor(segment.Kind),
            }));
        }

        foreach (var item in events)
        {
            // Only these four event kinds become rows; any other kind yields null and is skipped.
            // ModeChanged parses its mode from Detail.
            TimelineRow? row = item.Kind switch
            {
                TimelineEventKind.EmergencyUnlocked => new TimelineRow
                {
                    TimeText = Clock(item.At), Title = "Emergency unlock — break ended early", Dot = AlertBrush,
                },
                TimelineEventKind.ModeChanged => new TimelineRow
                {
                    TimeText = Clock(item.At), Title = "Mode changed to " + Display.Mode(EnforcementModes.Parse(item.Detail)), Dot = InfoBrush,
                },
                TimelineEventKind.Suspended => new TimelineRow { TimeText = Clock(item.At), Title = "Enforcement paused", Dot = InfoBrush },
                TimelineEventKind.Resumed => new TimelineRow { TimeText = Clock(item.At), Title = "Enforcement resumed", Dot = InfoBrush },
                _ => null,
            };
            if (row is not null)
            {
                rows.Add((item.At, row));
            }
        }

        Rows.Clear();
        // Newest first. OrderByDescending is stable, so on equal times segment rows stay ahead of
        // event rows.
        foreach (var row in rows.OrderByDescending(r => r.When).Select(r => r.Row))
        {
            Rows.Add(row);
        }
    }

    private void BuildSummary(IReadOnlyList<TimelineSegment> segments)
    {
        if (!HasData)
        {
            // Cleared rather than showing all-zero totals when the day has no data.
            SummaryText = "";
            return;
        }

        var work = TotalOf(segments, TimelineSegmentKind.Work);
        var breaks = TotalOf(segments, TimelineSegmentKind.Break);
        var idle = TotalOf(segments, TimelineSegmentKind.Idle);
        SummaryText = $"Work {Display.Duration(work)}  ·  Breaks {Display.Duration(breaks)}  ·  Idle {Display.Duration(idle)}";
    }

    private static TimeSpan TotalOf(IReadOnlyList<TimelineSegment> segments, TimelineSegmentKind kind) =>
        TimeSpan.FromSeconds(segments.Where(s => s.Kind == kind).Sum(s => s.Duration.TotalSeconds));

    /// <summary>
    /// Negative minutes are clamped to 0, so nothing is placed left of the bar's start.
    /// </summary>
    private static Thickness AtMinute(double x) => new(Math.Max(0, x), 0, 0, 0);

    private static string Clock(DateTimeOffset at) =>
        at.LocalDateTime.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    private static string Range(TimelineSegment segment) =>
        Clock(segment.Start) + " – " + Clock(segment.End);

    /// <summary>
    /// Off and any kind not listed share OffBrush.
    /// </summary>
    private static IBrush BrushFor(TimelineSegmentKind kind) => kind switch
    {
        TimelineSegmentKind.Work => WorkBrush,
        TimelineSegmentKind.Break => BreakBrush,
        TimelineSegmentKind.Idle => IdleBrush,
        _ => OffBrush,
    };

    /// <summary>
    /// Off and any kind not listed are titled "Not tracked".
    /// </summary>
    private static string TitleFor(TimelineSegmentKind kind) => kind switch
    {
        TimelineSegmentKind.Work => "Working",
        TimelineSegmentKind.Break => "Break",
        TimelineSegmentKind.Idle => "Idle",
        _ => "Not tracked",
    };

    private static readonly IBrush WorkBrush = new SolidColorBrush(Color.Parse("#14B8A6"));
    private static readonly IBrush BreakBrush = new SolidColorBrush(Color.Parse("#E8A33D"));
    private static readonly IBrush IdleBrush = new SolidColorBrush(Color.Parse("#38455A"));
    private static readonly IBrush OffBrush = new SolidColorBrush(Color.Parse("#5A6472"));
    private static readonly IBrush AlertBrush = new SolidColorBrush(Color.Parse("#F87171"));
    private static readonly IBrush InfoBrush = new SolidColorBrush(Color.Parse("#8B94A7"));
    /// <summary>
    /// White at 0.07 opacity, so the 3-hour ticks stay faint over the bar.
    /// </summary>
    private static readonly IBrush TickBrush = new SolidColorBrush(Color.Parse("#FFFFFF"), 0.07);
    private static readonly TimeSpan AutoRefreshEvery = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Off/Idle stretches shorter than this get no list row and are merged away by
    /// CollapseBriefPauses.
    /// </summary>
    private static readonly TimeSpan MinListedPause = TimeSpan.FromSeconds(90);
}
