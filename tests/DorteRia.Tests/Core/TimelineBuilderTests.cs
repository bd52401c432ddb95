/*
 * Checks TimelineBuilder. Build folds a day's timeline events into back-to-back segments from
 * midnight, starting with a carried-in kind and ending at now. CarryOut gives the kind to carry
 * into the next day, and CollapseBriefPauses merges short gaps.
 */
using DorteRia.Core.Models;
using DorteRia.Core.Services;

namespace DorteRia.Tests.Core;

public sealed class TimelineBuilderTests
{
    private static readonly DateOnly Day = new(2026, 3, 2);

    private static DateTimeOffset At(int hour, int minute = 0) => new(Day.ToDateTime(new TimeOnly(hour, minute)));

    private static TimelineEvent Event(TimelineEventKind kind, DateTimeOffset at, long id = 0) => new() { Kind = kind, At = at, Id = id };

    [Fact]
    public void Build_FoldsEventsIntoSegments_FromTheCarryInToNow()
    {
        var events = new[]
        {
            Event(TimelineEventKind.BreakStarted, At(10)),
            Event(TimelineEventKind.ModeChanged, At(10, 5)),
            Event(TimelineEventKind.BreakCompleted, At(10, 10)),
            Event(TimelineEventKind.TrackingLost, At(11)),
        };

        // The Work carry-in fills midnight to 10:00, and ModeChanged does not split the break.
        // After BreakCompleted the time counts as Idle, and TrackingLost turns it Off until now at
        // 12:00.
        var segments = TimelineBuilder.Build(Day, events, TimelineSegmentKind.Work, At(12));

        Assert.Equal(
            [(At(0), At(10), TimelineSegmentKind.Work), (At(10), At(10, 10), TimelineSegmentKind.Break),
             (At(10, 10), At(11), TimelineSegmentKind.Idle), (At(11), At(12), TimelineSegmentKind.Off)],
            segments.Select(s => (s.Start, s.End, s.Kind)));
        Assert.Equal(TimelineSegmentKind.Off, TimelineBuilder.CarryOut(events));
        // For the next day, now lies before that day's midnight, so no segments are built.
        Assert.Empty(TimelineBuilder.Build(Day.AddDays(1), events, TimelineSegmentKind.Work, At(12)));
    }

    [Fact]
    public void Build_PinsEarlierEventsToMidnight_AndOrdersTiesById()
    {
        var events = new[]
        {
            Event(TimelineEventKind.WentIdle, At(9), id: 2),
            Event(TimelineEventKind.WorkStarted, At(9), id: 1),
            Event(TimelineEventKind.WorkStarted, At(0).AddHours(-2)),
        };

        // The event from two hours before midnight is pinned to midnight and replaces the Off
        // carry-in. The tied 9:00 events run by Id, WorkStarted before WentIdle, so Work ends at
        // 9:00 and Idle runs to 10:00.
        var segments = TimelineBuilder.Build(Day, events, TimelineSegmentKind.Off, At(10));

        Assert.Equal([TimelineSegmentKind.Work, TimelineSegmentKind.Idle], segments.Select(s => s.Kind));
        Assert.Equal(At(9), segments[0].End);
    }

    [Fact]
    public void CollapseBriefPauses_AbsorbsShortGapsBetweenLikeStretchesOnly()
    {
        TimelineSegment Seg(int fromMinute, int toMinute, TimelineSegmentKind kind) =>
            new(At(9).AddMinutes(fromMinute), At(9).AddMinutes(toMinute), kind);
        var segments = new[]
        {
            Seg(0, 60, TimelineSegmentKind.Work), Seg(60, 62, TimelineSegmentKind.Idle), Seg(62, 63, TimelineSegmentKind.Off),
            Seg(63, 120, TimelineSegmentKind.Work), Seg(120, 122, TimelineSegmentKind.Idle), Seg(122, 130, TimelineSegmentKind.Break),
        };

        // The 2 min Idle and 1 min Off between two Work stretches add up to 3 min, under the 5 min
        // limit, and join them into 0–120; the Idle before the Break stays, because its neighbours
        // differ.
        var collapsed = TimelineBuilder.CollapseBriefPauses(segments, TimeSpan.FromMinutes(5));

        Assert.Equal(
            [(0, 120, TimelineSegmentKind.Work), (120, 122, TimelineSegmentKind.Idle), (122, 130, TimelineSegmentKind.Break)],
            collapsed.Select(s => ((int)(s.Start - At(9)).TotalMinutes, (int)(s.End - At(9)).TotalMinutes, s.Kind)));
    }
}
