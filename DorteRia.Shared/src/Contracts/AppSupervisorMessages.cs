/*
 * Defines the messages between the app and its supervisor. The app sends heartbeats with its focus
 * state, enforcement mode, break end time and process id, and polls for commands through the
 * client interface.
 */
namespace DorteRia.Shared.Contracts;

public enum SupervisorCommandType
{
    None,
    StartOverlay,
    RestartOverlay,
    ReloadSettings,
    EnterLockedBreak,
}

public sealed class AppHeartbeat
{
    public DateTimeOffset Timestamp { get; set; }
    public FocusState State { get; set; }
    public EnforcementMode Mode { get; set; }
    public DateTimeOffset? BreakEndsAt { get; set; }
    public int ProcessId { get; set; }
}

public sealed record SupervisorCommand(
    SupervisorCommandType Type,
    DateTimeOffset IssuedAt);

public interface ISupervisorClient
{
    Task SendHeartbeatAsync(AppHeartbeat heartbeat, CancellationToken cancellationToken);
    /// <summary>
    /// The nullable result lets a read finish without any command.
    /// </summary>
    Task<SupervisorCommand?> ReadCommandAsync(CancellationToken cancellationToken);
}
