/*
 * The four kinds a stretch of timeline can have: off, idle, work, break.
 */
namespace DorteRia.Core.Services;

public enum TimelineSegmentKind
{
    Off,
    Idle,
    Work,
    Break,
}
