using DorteRia.Shared;

namespace DorteRia.Core.StateMachine;

/// <summary>The result of one engine step: the new state plus what happened.</summary>
public sealed record AdvanceResult(RuntimeState State, IReadOnlyList<EngineEvent> Events);
