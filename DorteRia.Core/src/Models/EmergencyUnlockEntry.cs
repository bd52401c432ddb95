/*
 * One emergency-unlock record: time, mode, break seconds still left, optional reason and
 * guardian-code flag; each new instance gets a fresh Guid Id.
 */
using DorteRia.Shared;

namespace DorteRia.Core.Models;

public sealed class EmergencyUnlockEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTimeOffset CreatedAt { get; set; }
    public EnforcementMode Mode { get; set; }
    public int RemainingBreakSeconds { get; set; }
    public string? Reason { get; set; }
    public bool GuardianCodeUsed { get; set; }
}
