using DorteRia.Core.Models;
using DorteRia.Core.Security;

namespace DorteRia.Core.Services;

/// <summary>
/// The current time is passed in as now, so callers and tests control the clock.
/// </summary>
public interface IEmergencyUnlockService
{
    // password (clear input) vs passwordHash (already-stored salted hash).
    EmergencyUnlockResult TryUnlock(
        Shared.RuntimeState state,
        BurnoutSettings settings,
        string password,
        string? passwordHash,
        DateTimeOffset now);
}
