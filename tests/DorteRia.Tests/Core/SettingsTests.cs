/*
 * Checks SettingsValidator and SettingsStore: Validate returns one message per broken rule, Clamp
 * pulls each field into range on its own, and the store reads back saved values and the setup
 * flag.
 */
using DorteRia.Core.Models;
using DorteRia.Core.Settings;
using DorteRia.Core.Storage;
using DorteRia.Shared;

namespace DorteRia.Tests.Core;

public sealed class SettingsTests
{
    private readonly SettingsValidator _validator = new();

    [Fact]
    public void Defaults_AreValid_AndEachOutOfRangeFieldIsReported()
    {
        Assert.Empty(_validator.Validate(new BurnoutSettings()));

        // 14 and 0 sit just below their bounds and 61 and 601 just above theirs, and each one
        // yields its own error.
        var errors = _validator.Validate(new BurnoutSettings
        {
            WorkSessionLimitMinutes = 14,
            BreakDurationMinutes = 61,
            WarningBeforeBreakMinutes = 0,
            IdleThresholdSeconds = 601,
        });

        Assert.Equal(4, errors.Count);
    }

    [Fact]
    public void WarningMustBeShorterThanTheLimit_ButClampOnlyBoundsEachField()
    {
        var settings = new BurnoutSettings { WorkSessionLimitMinutes = 15, WarningBeforeBreakMinutes = 15 };

        // A warning equal to the limit is rejected, but Clamp does not apply this cross-field
        // rule: it only moves 500 down to 180 and 1 up to 30.
        Assert.Equal(["Warning before break must be smaller than the work session limit."], _validator.Validate(settings));

        var clamped = _validator.Clamp(new BurnoutSettings { WorkSessionLimitMinutes = 500, IdleThresholdSeconds = 1 });
        Assert.Equal(180, clamped.WorkSessionLimitMinutes);
        Assert.Equal(30, clamped.IdleThresholdSeconds);
    }

    [Fact]
    public void Store_RoundTripsSettings_AndKeepsDefaultsForMalformedValues()
    {
        using var db = new TempDatabase();
        var store = new SettingsStore(db.Factory);
        Assert.Equal(EnforcementMode.PasswordLocked, store.Load().EnforcementMode);
        Assert.False(store.IsSetupComplete());

        store.Save(new BurnoutSettings { WorkSessionLimitMinutes = 45, EnforcementMode = EnforcementMode.NoWayOut });
        // The raw value 1,000 does not parse, so Load keeps the default of 10 for that field while
        // the other saved values survive.
        store.SetValue("BreakDurationMinutes", "1,000");
        store.SetSetupComplete(true);

        var loaded = new SettingsStore(db.Factory).Load();
        Assert.Equal(45, loaded.WorkSessionLimitMinutes);
        Assert.Equal(10, loaded.BreakDurationMinutes);
        Assert.Equal(EnforcementMode.NoWayOut, loaded.EnforcementMode);
        Assert.True(store.IsSetupComplete());
    }
}
