/*
 * Timestamped, init-only events for work, idle, breaks, unlocks, suspend and resume, tracking loss
 * and mode changes, each with optional free-text Detail.
 */
namespace DorteRia.Core.Models;

public enum TimelineEventKind
{
    WorkStarted,
    WentIdle,
    BreakStarted,
    BreakCompleted,
    EmergencyUnlocked,
    Suspended,
    Resumed,
    TrackingLost,
    TrackingResumed,
    ModeChanged,
}

public sealed class TimelineEvent
{
    public long Id { get; init; }
    public DateTimeOffset At { get; init; }
    public TimelineEventKind Kind { get; init; }

    public string? Detail { get; init; }
}
