/*
 * Tests the first-run wizard, which moves from a rhythm step through a protection step to a ready
 * step and checks each step before moving on. Finishing saves the choices, registers startup and
 * brings the engine out of setup.
 */
using DorteRia.Shared;

namespace DorteRia.Tests.Ui;

public sealed class SetupWizardTests
{
    [Fact]
    public void Finishing_SavesTheChoices_AndStartsTracking()
    {
        using var app = new AppGraph(setUp: false);
        Assert.Equal(FocusState.SetupRequired, app.Engine.State.FocusState);
        var wizard = app.NewWizard();
        var completed = false;
        wizard.Completed += () => completed = true;

        wizard.WorkSessionLimitMinutes = 50;
        // The rhythm step accepts 50 minutes; with the default mode still chosen, the protection
        // step asks for a password.
        wizard.NextCommand.Execute(null);
        Assert.True(wizard.IsProtectionStep);
        wizard.GuardianPassword = wizard.GuardianPasswordConfirm = "abcd";
        wizard.NextCommand.Execute(null);
        Assert.Equal("Password-locked", wizard.SummaryMode);
        wizard.FinishCommand.Execute(null);

        // Finishing raises Completed, marks setup done, stores the limit and the password hash,
        // and moves the engine from setup-required to Idle with the new limit.
        Assert.True(completed);
        Assert.True(app.Settings.IsSetupComplete());
        Assert.Equal(50, app.Settings.Load().WorkSessionLimitMinutes);
        Assert.True(app.Hasher.Verify("abcd", app.Settings.GetGuardianSecretHash()!));
        Assert.True(app.Startup.Registered);
        Assert.Equal(FocusState.Idle, app.Engine.State.FocusState);
        Assert.Equal(50, app.Engine.Settings.WorkSessionLimitMinutes);
    }

    [Fact]
    public void Steps_RefuseAnOutOfRangeRhythmAndAWeakOrMismatchedPassword()
    {
        using var app = new AppGraph(setUp: false);
        var wizard = app.NewWizard();

        // A 2-minute break is out of range, so Next stays on the rhythm step and shows an error.
        wizard.BreakDurationMinutes = 2;
        wizard.NextCommand.Execute(null);
        Assert.True(wizard.IsRhythmStep);
        Assert.StartsWith("Break duration must be between", wizard.Error);

        wizard.BreakDurationMinutes = 10;
        wizard.NextCommand.Execute(null);
        // Length is checked before the match: a 3-character password gets the length error even
        // though both fields agree.
        wizard.GuardianPassword = wizard.GuardianPasswordConfirm = "abc";
        wizard.NextCommand.Execute(null);
        Assert.Equal("The guardian password needs at least 4 characters.", wizard.Error);
        wizard.GuardianPasswordConfirm = "abcd";
        wizard.GuardianPassword = "abce";
        wizard.NextCommand.Execute(null);
        Assert.Equal("The passwords don't match.", wizard.Error);

        // Notification mode needs no password at all.
        wizard.SelectedMode = wizard.ModeOptions[0];
        wizard.NextCommand.Execute(null);
        Assert.True(wizard.IsReadyStep);
        wizard.FinishCommand.Execute(null);
        Assert.Equal(EnforcementMode.Notification, app.Settings.Load().EnforcementMode);
        Assert.Null(app.Settings.GetGuardianSecretHash());
    }
}
