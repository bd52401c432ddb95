/*
 * Engine transitions: work start, warning, break start and end, emergency unlock, suspend, resume.
 */
namespace DorteRia.Core.StateMachine;

public enum EngineEvent
{
    WorkStarted,
    EnteredWarning,
    BreakStarted,
    BreakCompleted,
    EmergencyUnlocked,
    Suspended,
    Resumed,
}
