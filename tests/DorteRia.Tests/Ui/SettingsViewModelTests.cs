/*
 * Tests the settings screen's save rules. Validation runs before any password check, a protected
 * mode needs the current password, and moving into a protected mode needs a new one. A successful
 * save reloads the engine and registers start-on-login. The update check messages and license
 * activation are covered too.
 */
using DorteRia.Core.Services;
using DorteRia.Shared;

namespace DorteRia.Tests.Ui;

public sealed class SettingsViewModelTests
{
    [Fact]
    public void ProtectedMode_NeedsTheCurrentPassword_ThenSavesAndReloadsTheEngine()
    {
        using var app = new AppGraph();
        var settings = app.NewSettings();
        Assert.True(settings.CurrentPasswordRequired);

        settings.WorkSessionLimitMinutes = 45;
        settings.StartOnLogin = true;
        settings.CurrentPassword = "guess";
        settings.SaveCommand.Execute(null);
        Assert.Equal("Wrong password — nothing was changed.", settings.StatusMessage);
        // A wrong password saves nothing, so the stored limit stays at its default of 60 minutes.
        Assert.Equal(60, app.Settings.Load().WorkSessionLimitMinutes);

        settings.CurrentPassword = AppGraph.Password;
        settings.SaveCommand.Execute(null);
        Assert.Equal("Saved.", settings.StatusMessage);
        // The engine already uses the new limit, and StartOnLogin has reached the startup service.
        Assert.Equal(45, app.Engine.Settings.WorkSessionLimitMinutes);
        Assert.True(app.Startup.Registered);
    }

    [Fact]
    public void InvalidValues_AreRefusedBeforeAnyPasswordCheck()
    {
        using var app = new AppGraph();
        var settings = app.NewSettings();

        // The default warning is 5 minutes and valid values run from 1 to 15, so 20 is refused
        // with no password entered and nothing is saved.
        settings.WarningBeforeBreakMinutes = 20;
        settings.SaveCommand.Execute(null);

        Assert.StartsWith("Warning before break must be between 1 and 15 minutes.", settings.StatusMessage);
        Assert.Equal(5, app.Settings.Load().WarningBeforeBreakMinutes);
    }

    [Fact]
    public void MovingIntoAProtectedMode_SetsANewPassword()
    {
        using var app = new AppGraph(EnforcementMode.Notification);
        var settings = app.NewSettings();
        // Index 2 is the third mode option, No way out; coming from notification mode there is no
        // password yet, so a new one is asked for.
        settings.EnforcementModeIndex = 2;
        Assert.Equal("No way out", settings.EnforcementModeName);
        Assert.True(settings.NewPasswordRequired);

        // Checks come in order: at least 4 characters first, then a matching confirmation.
        settings.NewPassword = settings.NewPasswordConfirm = "abc";
        settings.SaveCommand.Execute(null);
        Assert.Equal("Set a password with at least 4 characters to enable this mode.", settings.StatusMessage);
        settings.NewPassword = "abcd";
        settings.SaveCommand.Execute(null);
        Assert.Equal("The passwords don't match.", settings.StatusMessage);

        settings.NewPasswordConfirm = "abcd";
        settings.SaveCommand.Execute(null);
        Assert.Equal("Saved.", settings.StatusMessage);
        Assert.Equal(EnforcementMode.NoWayOut, app.Engine.Settings.EnforcementMode);
        // The new password is stored as a hash that verifies, and later saves now need it as the
        // current password.
        Assert.True(app.Hasher.Verify("abcd", app.Settings.GetGuardianSecretHash()!));
        Assert.True(settings.CurrentPasswordRequired);
    }

    [Fact]
    public async Task CheckForUpdates_ReportsWhatTheCheckFound()
    {
        using var app = new AppGraph();
        var settings = app.NewSettings();

        // 999.0.0 counts as newer, the running version's own string counts as up to date, and a
        // network error gets its own message.
        app.UpdateCheck.Result = new VersionCheckResult(VersionCheckOutcome.Success, "999.0.0", null, null);
        await settings.CheckForUpdatesCommand.ExecuteAsync(null);
        Assert.Equal("Version 999.0.0 is available.", settings.UpdateStatusText);
        Assert.True(settings.IsUpdateAvailable);

        app.UpdateCheck.Result = new VersionCheckResult(VersionCheckOutcome.Success, AppVersion.CurrentString, null, null);
        await settings.CheckForUpdatesCommand.ExecuteAsync(null);
        Assert.Equal("You're up to date.", settings.UpdateStatusText);

        app.UpdateCheck.Result = new VersionCheckResult(VersionCheckOutcome.NetworkError, null, null, null);
        await settings.CheckForUpdatesCommand.ExecuteAsync(null);
        Assert.Equal("Couldn't reach vendor.example.", settings.UpdateStatusText);
    }

    [Fact]
    public async Task ActivatingAKeyThatFailsTheOfflineCheck_SaysSoAndStaysATrial()
    {
        using var app = new AppGraph();
        var settings = app.NewSettings();
        Assert.Equal("Free trial — 14 days left.", settings.LicenseStatusText);

        settings.LicenseEmail = "me@example.com";
        // A key that fails the offline check leaves the trial in place and keeps the typed key in
        // the field.
        settings.LicenseKeyInput = "SB2-not-a-signature";
        await settings.ActivateLicenseCommand.ExecuteAsync(null);

        Assert.StartsWith("That email + key combination isn't valid.", settings.LicenseMessage);
        Assert.Equal("SB2-not-a-signature", settings.LicenseKeyInput);
        Assert.False(settings.IsLicensed);
    }
}
