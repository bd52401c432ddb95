/*
 * Exercises EmergencyUnlockService.TryUnlock with a real PBKDF2 hash of a known password, a fixed
 * time, and a break that began one minute ago and ends in four; Try uses that break unless it is
 * handed another state.
 */
using DorteRia.Core.Models;
using DorteRia.Core.Security;
using DorteRia.Core.Services;
using DorteRia.Shared;

namespace DorteRia.Tests.Core;

public sealed class EmergencyUnlockServiceTests
{
    private static readonly Pbkdf2SecretHasher Hasher = new();
    private static readonly string Hash = Hasher.Hash("open sesame");
    private readonly DateTimeOffset _now = new FakeClock().Now;

    private RuntimeState Break() => new()
    {
        FocusState = FocusState.LockedBreak,
        BreakStartedAt = _now.AddMinutes(-1),
        BreakEndsAt = _now.AddMinutes(4),
    };

    private EmergencyUnlockResult Try(EnforcementMode mode, string password, RuntimeState? state = null) =>
        new EmergencyUnlockService(Hasher).TryUnlock(state ?? Break(), new BurnoutSettings { EnforcementMode = mode }, password, Hash, _now);

    [Fact]
    public void RightPassword_UnlocksAPasswordLockedBreak()
    {
        var result = Try(EnforcementMode.PasswordLocked, "open sesame");

        Assert.True(result.Success);
        // BreakEndsAt is 4 minutes after now, so 4 × 60 = 240 s of break remain.
        Assert.Equal(240, result.Entry!.RemainingBreakSeconds);
        Assert.True(result.Entry.GuardianCodeUsed);
    }

    [Fact]
    public void Refusals_NameTheirReason()
    {
        // An empty password gets the same wrong-password message, while the mode and state
        // refusals carry their own text even when the password is right.
        Assert.Equal("Wrong password.", Try(EnforcementMode.PasswordLocked, "guess").Error);
        Assert.Equal("Wrong password.", Try(EnforcementMode.PasswordLocked, "").Error);
        Assert.StartsWith("No-way-out breaks cannot be unlocked", Try(EnforcementMode.NoWayOut, "open sesame").Error);
        Assert.Equal("There is nothing to unlock in this mode.", Try(EnforcementMode.Notification, "open sesame").Error);
        Assert.Equal("There is no active break to unlock.",
            Try(EnforcementMode.PasswordLocked, "open sesame", new RuntimeState { FocusState = FocusState.Working }).Error);
    }
}
