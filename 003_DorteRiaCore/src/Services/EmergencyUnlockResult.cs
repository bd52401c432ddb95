namespace DorteRia.Core.Services;

public sealed record EmergencyUnlockResult(
    bool Success,
    bool RequiresGuardianConfirmation,
    bool AlreadyLoggedThisBreak,
    string? Message);
