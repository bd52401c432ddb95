/*
 * Builds the statistics screen's figures: today's totals, a seven-day bar chart, a four-week
 * breakdown and long-run averages per active day and per active week. Refresh reads one year of
 * stored daily rows into a dictionary keyed by date. It then replaces today's row with the
 * engine's live counters and passes the same dictionary to each update step. UpdateLive can be
 * called between refreshes to move only today's work and pause texts. Two small row types for a
 * timeline track and an activity log sit alongside.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using DorteRia.Core.Models;
using DorteRia.Core.Services;
using DorteRia.Core.Storage;
using DorteRia.Core.Timing;
using DorteRia.Shared;

namespace DorteRia.App.ViewModels;

public partial class StatisticsViewModel : ViewModelBase
{
    /// <summary>
    /// Number of week rows built by UpdateWeeks; row 0 is the current week and each later row steps
    /// back seven days.
    /// </summary>
    private const int WeeksShown = 4;

    private readonly IDailyStatsStore _dailyStats;
    private readonly BreakEngine _engine;
    private readonly IClock _clock;

    [ObservableProperty] private int _todayBreaks;
    [ObservableProperty] private string _todayWork = "0s";
    [ObservableProperty] private string _todayPause = "0s";
    [ObservableProperty] private string _weekWork = "0s";
    [ObservableProperty] private string _weekPause = "0s";
    [ObservableProperty] private string _weekAvgPerDay = "0s";
    [ObservableProperty] private string _dailyAverage = "0s";
    [ObservableProperty] private string _dailyAverageScope = "no data yet";
    [ObservableProperty] private string _weeklyAverage = "0s";
    [ObservableProperty] private string _weeklyAverageScope = "no data yet";

    public ObservableCollection<DayStatRow> Days { get; } = new();
    public ObservableCollection<WeekStatRow> Weeks { get; } = new();

    public StatisticsViewModel(IDailyStatsStore dailyStats, BreakEngine engine, IClock clock)
    {
        _dailyStats = dailyStats;
        _engine = engine;
        _clock = clock;
    }

    /// <summary>Live engine state — drives today's work and pause cards.</summary>
    public void UpdateLive(RuntimeState state)
    {
        TodayWork = Display.Duration(TimeSpan.FromSeconds(state.TodayActiveSeconds));
        TodayPause = Display.Duration(TimeSpan.FromSeconds(state.TodayBreakSeconds));
    }

    public void Refresh()
    {
        var now = _clock.Now;
        var today = DateOnly.FromDateTime(now.Date);
        // Monday of the current week (weeks are Monday-based).
        var monday = today.AddDays(-((int)today.DayOfWeek + 6) % 7);

        // The window runs from one year before today up to today, so the averages below only see
        // this span. ToDictionary throws if the store returns two rows with the same date.
        var byDate = _dailyStats.GetRange(today.AddYears(-1), today)
            .ToDictionary(s => s.Date);

        // Overlay the live engine state onto today's row so the UI mirrors
        // the current totals rather than the last persisted ones.
        var state = _engine.State;
        // The overlay happens only when the engine's day matches the clock's day; otherwise the
        // stored row for today, if any, is left in place.
        if (state.TodayDate == today)
        {
            byDate.TryGetValue(today, out var persisted);
            // The live state supplies work and break seconds, but the completed-break count is
            // kept from the stored row, or 0 when there is none.
            byDate[today] = new DailyStat
            {
                Date = today,
                WorkSeconds = state.TodayActiveSeconds,
                BreakSeconds = state.TodayBreakSeconds,
                BreaksCompleted = persisted?.BreaksCompleted ?? 0,
            };
        }

        // UpdateToday overwrites whatever UpdateLive last set, using the merged row.
        UpdateToday(byDate, today);
        UpdateDays(byDate, today);
        UpdateWeeks(byDate, monday, today);
        UpdateAverages(byDate.Values);
    }

    private void UpdateToday(Dictionary<DateOnly, DailyStat> byDate, DateOnly today)
    {
        var row = byDate.GetValueOrDefault(today);
        TodayWork = Display.Duration(TimeSpan.FromSeconds(row?.WorkSeconds ?? 0));
        TodayPause = Display.Duration(TimeSpan.FromSeconds(row?.BreakSeconds ?? 0));
        TodayBreaks = row?.BreaksCompleted ?? 0;
    }

    private void UpdateDays(Dictionary<DateOnly, DailyStat> byDate, DateOnly today)
    {
        // Seven dates, oldest first, ending with today (offsets -6 through 0).
        var week = Enumerable.Range(0, 7).Select(i => today.AddDays(i - 6)).ToList();
        // Busiest day of the window anchors the bar scale; a fraction of zero
        // renders an empty track, never a broken layout.
        var max = Math.Max(1, week.Max(d => byDate.GetValueOrDefault(d)?.WorkSeconds ?? 0));

        Days.Clear();
        foreach (var date in week)
        {
            var stat = byDate.GetValueOrDefault(date);
            var work = stat?.WorkSeconds ?? 0;
            // Rows are rebuilt from scratch on each refresh because Days was cleared above. For
            // example, with a busiest day of 3600 s, a day with 1800 s gets a Fraction of 0.5.
            Days.Add(new DayStatRow
            {
                Label = date == today ? "Today" : date.ToString("ddd", CultureInfo.InvariantCulture),
                WorkText = Display.Duration(TimeSpan.FromSeconds(work)),
                PauseText = Display.Duration(TimeSpan.FromSeconds(stat?.BreakSeconds ?? 0)),
                Fraction = (double)work / max,
                IsToday = date == today,
            });
        }
    }

    private void UpdateWeeks(
        Dictionary<DateOnly, DailyStat> byDate, DateOnly monday, DateOnly today)
    {
        Weeks.Clear();
        for (var w = 0; w < WeeksShown; w++)
        {
            // Example: for w = 2 the row covers the Monday fourteen days before this week's Monday
            // through the Sunday six days after it.
            var start = monday.AddDays(-7 * w);
            var end = start.AddDays(6);

            // Dates with no stored row are dropped, so they add nothing to the sums and do not
            // count as days.
            var stats = Enumerable.Range(0, 7)
                .Select(d => byDate.GetValueOrDefault(start.AddDays(d)))
                .Where(s => s is not null)
                .Cast<DailyStat>()
                .ToList();

            var work = stats.Sum(s => s.WorkSeconds);
            var pause = stats.Sum(s => s.BreakSeconds);
            // Average per day divides by days with work, not by seven. For example, 7200 s and
            // 3600 s on two days, with one zero-work row, gives 5400 s.
            var activeDays = stats.Count(s => s.WorkSeconds > 0);

            Weeks.Add(new WeekStatRow
            {
                Label = w switch { 0 => "This week", 1 => "Last week", _ => $"{w} weeks ago" },
                RangeText = $"{start:MMM d} – {end:MMM d}",
                WorkText = Display.Duration(TimeSpan.FromSeconds(work)),
                PauseText = Display.Duration(TimeSpan.FromSeconds(pause)),
                AvgPerDayText = Display.Duration(TimeSpan.FromSeconds(
                    activeDays > 0 ? work / activeDays : 0)),
            });

            // The current week's figures also fill the summary cards.
            if (w == 0)
            {
                WeekWork = Display.Duration(TimeSpan.FromSeconds(work));
                WeekPause = Display.Duration(TimeSpan.FromSeconds(pause));
                WeekAvgPerDay = Display.Duration(TimeSpan.FromSeconds(
                    activeDays > 0 ? work / activeDays : 0));
            }
        }
    }

    /// <summary>Average work per active day over all recorded history, and
    /// that history expressed in week-units. Only days/weeks with non-zero
    /// work count, so idle days don't drag the personal baseline towards
    /// zero.</summary>
    private void UpdateAverages(IEnumerable<DailyStat> stats)
    {
        // Rows with zero or negative work are excluded from both averages.
        var active = stats.Where(s => s.WorkSeconds > 0).ToList();
        if (active.Count == 0)
        {
            DailyAverage = "0s";
            DailyAverageScope = "no data yet";
            WeeklyAverage = "0s";
            WeeklyAverageScope = "no data yet";
            return;
        }

        // Each value is widened to long before summing, and the division below is integer
        // division. For example, 7200 + 3600 + 1800 over 3 days gives 4200 s.
        var totalWork = active.Sum(s => (long)s.WorkSeconds);
        DailyAverage = Display.Duration(TimeSpan.FromSeconds(totalWork / active.Count));
        DailyAverageScope = $"over {active.Count} active day" +
                            (active.Count == 1 ? "" : "s");

        // Weeks are Monday-based, matching the weekly breakdown cards.
        var weeksWithWork = active
            .Select(s => s.Date.AddDays(-((int)s.Date.DayOfWeek + 6) % 7))
            .Distinct()
            .Count();
        // Each active day is mapped to its Monday, and distinct Mondays are counted. If the three
        // days above fall in two weeks, the result is 12600 / 2 = 6300 s.
        WeeklyAverage = Display.Duration(TimeSpan.FromSeconds(totalWork / weeksWithWork));
        WeeklyAverageScope = $"over {weeksWithWork} week" +
                             (weeksWithWork == 1 ? "" : "s");
    }
}

/// <summary>One mark on a day's timeline track: an hour tick, an activity bar or an emergency
/// unlock, placed by its offset and width in minutes.</summary>
public sealed class TimelineBar
{
    /// <summary>
    /// Used as a margin to place the mark along the track.
    /// </summary>
    public required Thickness Offset { get; init; }
    public required double Width { get; init; }
    /// <summary>
    /// Defaults to transparent, so a bar with no fill set is invisible.
    /// </summary>
    public IBrush Fill { get; init; } = Brushes.Transparent;
    /// <summary>Null for the hour ticks, which have nothing to say.</summary>
    public string? Tooltip { get; init; }
}

/// <summary>One row of the break activity log.</summary>
public sealed class TimelineRow
{
    /// <summary>
    /// Defaults are empty strings and a gray dot, so a row built with no values still renders.
    /// </summary>
    public string TimeText { get; init; } = "";
    public string Title { get; init; } = "";
    public string DurationText { get; init; } = "";
    public IBrush Dot { get; init; } = Brushes.Gray;
}
