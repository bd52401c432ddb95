namespace DorteRia.Core.StateMachine;

/// <summary>
/// Conditions passed to the engine for one step.
/// </summary>
public readonly record struct EngineInputs(
    DateTimeOffset Now,
    TimeSpan IdleTime,
    bool IsSessionLocked,
    string? HeldBy = null);
