using DorteRia.Core.Models;
using DorteRia.Core.Security;
using DorteRia.Core.StateMachine;
using DorteRia.Shared;

namespace DorteRia.Core.Services;

public sealed record EmergencyUnlockResult(bool Success, EmergencyUnlockEntry? Entry, string? Error);

/// <summary>
/// Verifies the guardian code for an active break and produces the emergency unlock entry. Last resort, not a feature the user is meant to minimize.
/// </summary>
public sealed class EmergencyUnlockService : IEmergencyUnlockService
{
    private readonly ISecretHasher _hasher;

    /// <param name="hasher">Verifies the typed password against its stored hash.</param>
    public EmergencyUnlockService(ISecretHasher hasher) => _hasher = hasher;

    public EmergencyUnlockResult TryUnlock(RuntimeState state, BurnoutSettings settings, string? password, string? passwordHash, DateTimeOffset now)
    {
        // NoWayOut is checked before the generic mode test so it gets its own message.
        if (settings.EnforcementMode == EnforcementMode.NoWayOut)
            return Fail("No-way-out breaks cannot be unlocked. The break ends when the timer runs out.");

        if (settings.EnforcementMode != EnforcementMode.PasswordLocked)
            return Fail("There is nothing to unlock in this mode.");

        // Checked before the password so a wrong-password reply only ever comes for a real break.
        if (state.FocusState != FocusState.LockedBreak)
            return Fail("There is no active break to unlock.");

        if (!PasswordValid(password, passwordHash))
            return Fail("Wrong password.");

        EmergencyUnlockEntry entry = new()
        {
            CreatedAt = now,
            Mode = settings.EnforcementMode,
            RemainingBreakSeconds = (int)FocusStateMachine.BreakRemaining(state, now).TotalSeconds,
            GuardianCodeUsed = true,
        };
        return new EmergencyUnlockResult(true, entry, null);
    }

    /// <summary>
    /// An empty password or hash fails without calling the hasher.
    /// </summary>
    private bool PasswordValid(string? password, string? hash) => !string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(hash) && _hasher.Verify(password, hash);

    private static EmergencyUnlockResult Fail(string error) => new(false, null, error);
}
