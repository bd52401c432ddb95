/*
 * Enums for the focus cycle and the mutable RuntimeState record, which tracks the work session,
 * unconfirmed and daily totals, break timing and the app's last heartbeat and process id.
 */
namespace DorteRia.Shared;

public enum FocusState
{
    SetupRequired,
    Idle,
    Working,
    PreBreakWarning,
    LockedBreak,
    BreakCompleted,
    EmergencyUnlocked,
    Suspended,
}

public enum EnforcementMode
{
    Notification,
    PasswordLocked,
    NoWayOut,
}

public sealed class RuntimeState
{
    /// <summary>
    /// Defaults to SetupRequired, the first enum value.
    /// </summary>
    public FocusState FocusState { get; set; }
    /// <summary>
    /// New states start in PasswordLocked, the same mode Parse returns for unknown text.
    /// </summary>
    public EnforcementMode EnforcementMode { get; set; } = EnforcementMode.PasswordLocked;
    public DateTimeOffset? WorkSessionStartedAt { get; set; }
    public int AccumulatedActiveSeconds { get; set; }
    public int UnconfirmedActiveSeconds { get; set; }
    public DateOnly? TodayDate { get; set; }
    public int TodayActiveSeconds { get; set; }
    public int TodayBreakSeconds { get; set; }
    public DateTimeOffset? BreakStartedAt { get; set; }
    public DateTimeOffset? BreakEndsAt { get; set; }
    public DateTimeOffset? LastHeartbeatAt { get; set; }
    public int? AppPid { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    public RuntimeState Clone()
    {
        // The copy is shallow, but every member is a value type or a nullable value type, so it
        // shares no mutable data with the original.
        return (RuntimeState)MemberwiseClone();
    }
}
