/*
 * One work-session record: start and optional end time, work and break seconds, whether it ended
 * normally or by emergency unlock, and the mode; Id defaults to a new Guid.
 */
using DorteRia.Shared;

namespace DorteRia.Core.Models;

public sealed class SessionLogEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    public int WorkSeconds { get; set; }
    public int BreakSeconds { get; set; }
    public bool CompletedNormally { get; set; }
    public bool EmergencyUnlocked { get; set; }
    public EnforcementMode Mode { get; set; }
}
