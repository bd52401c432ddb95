using System;
using System.Collections.Generic;
using System.Linq;
using DorteRia.Core.Models;

namespace DorteRia.Core.Services;

public sealed record TimelineSegment(DateTimeOffset Start, DateTimeOffset End, TimelineSegmentKind Kind)
{
    public TimeSpan Duration => End - Start;
}

/// <summary>
/// Implements the day-bar fold: converts a day's ordered raw events into the
/// segment list the timeline renders. Kept pure (events in, segments out — no
/// DI, no clock), so the carry-out and the brief-pause collapse are
/// deterministically unit-testable.
/// </summary>
public static class TimelineBuilder
{
    /// <summary>
    /// The state the day ended in — the state carried into the next day's build
    /// as its pre-midnight state.
    /// </summary>
    public static TimelineSegmentKind CarryOut(IEnumerable<TimelineEvent> dayEvents)
    {
        // This starts from Off rather than any carry-in. So a day with no events, or only unmapped
        // kinds, carries out Off.
        var state = TimelineSegmentKind.Off;
        foreach (var timelineEvent in Ordered(dayEvents))
        {
            state = KindAfter(timelineEvent.Kind, state);
        }

        return state;
    }

    /// <summary>
    /// Folds one local day into segments, clamped to the day and to
    /// <paramref name="now"/>.
    /// </summary>
    public static IReadOnlyList<TimelineSegment> Build(
        DateOnly day,
        IEnumerable<TimelineEvent> dayEvents,
        TimelineSegmentKind carryIn,
        DateTimeOffset now)
    {
        // A DateTime with unspecified kind takes the local offset, so the day's bounds are local
        // midnights.
        var dayStart = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue));
        var nextDayStart = new DateTimeOffset(day.AddDays(1).ToDateTime(TimeOnly.MinValue));
        // For today the bar stops at now. A future day gives dayEnd <= dayStart and returns no
        // segments.
        var dayEnd = now < nextDayStart ? now : nextDayStart;
        var segments = new List<TimelineSegment>();
        if (dayEnd <= dayStart)
        {
            return segments;
        }

        var state = carryIn;
        var segmentStart = dayStart;
        foreach (var timelineEvent in Ordered(dayEvents))
        {
            // Events outside the day are pinned to its edges. An earlier event still sets the
            // starting state without producing a segment.
            var eventAt = Clamp(timelineEvent.At, dayStart, dayEnd);
            var next = KindAfter(timelineEvent.Kind, state);
            // Events that leave the state unchanged never split a segment.
            if (next == state)
            {
                continue;
            }

            // Several state changes at the same instant would give zero-length segments, so those
            // are dropped.
            if (eventAt > segmentStart)
            {
                segments.Add(new TimelineSegment(segmentStart, eventAt, state));
            }

            state = next;
            segmentStart = eventAt;
        }

        if (dayEnd > segmentStart)
        {
            segments.Add(new TimelineSegment(segmentStart, dayEnd, state));
        }

        return segments;
    }

    /// <summary>
    /// Absorbs every pause (Off or Idle) shorter than <paramref name="minPause"/>
    /// that sits between two stretches of the same actual-work kind (Work or
    /// Break) into the preceding stretch; longer pauses stay a bar gap. A chain
    /// of brief pauses is looked through in one pass.
    /// </summary>
    public static IReadOnlyList<TimelineSegment> CollapseBriefPauses(
        IReadOnlyList<TimelineSegment> segments,
        TimeSpan minPause)
    {
        var result = new List<TimelineSegment>(segments.Count);
        var i = 0;
        while (i < segments.Count)
        {
            var segment = segments[i];
            // Only a pause that follows Work or Break qualifies. A pause at the very start is
            // always kept.
            var isBriefPause = segment.Kind is TimelineSegmentKind.Off or TimelineSegmentKind.Idle
                && segment.Duration < minPause && result.Count > 0
                && result[^1].Kind is TimelineSegmentKind.Work or TimelineSegmentKind.Break;
            if (isBriefPause)
            {
                // Look ahead to the next work stretch through any further brief
                // pauses, so a chain of Break→pause flickers collapses in one pass.
                var lookAhead = i + 1;
                while (lookAhead < segments.Count
                    && segments[lookAhead].Kind is TimelineSegmentKind.Off or TimelineSegmentKind.Idle
                    && segments[lookAhead].Duration < minPause)
                {
                    lookAhead++;
                }

                // Example with minPause 5 min: Work 9:00–10:00, Idle 2 min, Off 1 min, Work
                // 10:03–11:00 becomes one Work 9:00–11:00. If the next stretch differs or is
                // absent, the first pause is kept. The pauses after it are then kept as well,
                // since result[^1] is now a pause.
                if (lookAhead < segments.Count && segments[lookAhead].Kind == result[^1].Kind)
                {
                    // Extend the prior work stretch across the whole pause and the
                    // absorbed work stretch — widening the bar, never shortening it.
                    result[^1] = result[^1] with { End = segments[lookAhead].End };
                    // The absorbed work stretch is skipped too, because its end is already folded
                    // in.
                    i = lookAhead + 1;
                    continue;
                }
            }

            result.Add(segment);
            i++;
        }

        return result;
    }

    /// <summary>
    /// Event kinds not listed keep the current state.
    /// </summary>
    public static TimelineSegmentKind KindAfter(TimelineEventKind kind, TimelineSegmentKind current) => kind switch
    {
        TimelineEventKind.WorkStarted => TimelineSegmentKind.Work,
        TimelineEventKind.WentIdle => TimelineSegmentKind.Idle,
        TimelineEventKind.BreakStarted => TimelineSegmentKind.Break,
        TimelineEventKind.BreakCompleted => TimelineSegmentKind.Idle,
        TimelineEventKind.EmergencyUnlocked => TimelineSegmentKind.Idle,
        TimelineEventKind.Suspended => TimelineSegmentKind.Idle,
        TimelineEventKind.Resumed => TimelineSegmentKind.Idle,
        TimelineEventKind.TrackingLost => TimelineSegmentKind.Off,
        TimelineEventKind.TrackingResumed => TimelineSegmentKind.Idle,
        _ => current,
    };

    /// <summary>
    /// Id breaks ties between events with equal timestamps, so same-instant events fold in a stable
    /// order.
    /// </summary>
    private static IEnumerable<TimelineEvent> Ordered(IEnumerable<TimelineEvent> events) =>
        events.OrderBy(e => e.At).ThenBy(e => e.Id);

    private static DateTimeOffset Clamp(DateTimeOffset value, DateTimeOffset min, DateTimeOffset max) =>
        value < min ? min : (value > max ? max : value);
}
