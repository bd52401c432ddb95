using DorteRia.Core.StateMachine;
using DorteRia.Shared;

namespace DorteRia.Core.Services;

/// <summary>
/// Carries the events and the resulting state of an engine tick to
/// in-process subscribers.
/// </summary>
public sealed class EngineAdvancedEventArgs : EventArgs
{
    /// <summary>
    /// Events may be empty when a tick changed state without raising any.
    /// </summary>
    public EngineAdvancedEventArgs(IReadOnlyList<EngineEvent> events, RuntimeState state)
    {
        Events = events;
        State = state;
    }

    public IReadOnlyList<EngineEvent> Events { get; }
    public RuntimeState State { get; }
}
