/*
 * Runs a three-step first-launch wizard, numbered 0 to 2, that collects work and break minutes, a
 * protection mode and, for protected modes, a guardian password. Next checks only the current step
 * before moving on. Finish builds the settings and runs the full settings validator, then writes
 * in order: password hash, settings, setup-complete flag and optional start-on-login. Only after
 * that does it refresh the engine and raise Completed. The computed step, guardian and summary
 * properties are not observable on their own, so the generated change hooks raise notifications
 * for them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorteRia.Core.Models;
using DorteRia.Core.Security;
using DorteRia.Core.Services;
using DorteRia.Core.Settings;
using DorteRia.Core.Storage;
using DorteRia.Shared;

namespace DorteRia.App.ViewModels;

/// <summary>One selectable break-mode option on the protection step.</summary>
public sealed class ModeOption
{
    public EnforcementMode Mode { get; init; }

    public string Title { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    /// <summary>Short recommendation marker shown next to a mode ("" = none).</summary>
    public string Badge { get; init; } = string.Empty;

    /// <summary>
    /// An empty Badge means no marker, so the Notification option reports false here.
    /// </summary>
    public bool HasBadge => Badge.Length > 0;

    /// <summary>True for modes that require setting a guardian password.</summary>
    public bool NeedsGuardian => EnforcementModes.IsProtected(Mode);
}

/// <summary>
/// State machine for the first-launch setup wizard: Rhythm → Protection → Ready.
/// On finish it validates, persists settings + guardian secret, marks setup
/// complete, optionally registers start-on-login, and publishes settings to
/// the engine.
/// </summary>
public partial class SetupWizardViewModel : ViewModelBase
{
    /// <summary>
    /// Steps are zero-based, so 2 gives three steps, and StepLabel reads "Step 3 of 3" on the last
    /// one.
    /// </summary>
    private const int LastStep = 2;
    /// <summary>
    /// Enforced only on step 1, and only when the selected mode needs a guardian password.
    /// </summary>
    private const int MinPasswordLength = 4;

    private readonly ISettingsStore _store;
    private readonly ISettingsValidator _validator;
    private readonly ISecretHasher _hasher;
    private readonly IStartupService _startup;
    private readonly BreakEngine _engine;

    public SetupWizardViewModel(
        ISettingsStore store,
        ISettingsValidator validator,
        ISecretHasher hasher,
        IStartupService startup,
        BreakEngine engine)
    {
        _store = store;
        _validator = validator;
        _hasher = hasher;
        _startup = startup;
        _engine = engine;

        // Field initializers run before the constructor body, so ModeOptions is already filled
        // here. First throws if no PasswordLocked entry exists; PasswordLocked is the option carrying the
        // Recommended badge.
        SelectedMode = ModeOptions.First(m => m.Mode == EnforcementMode.PasswordLocked);
    }

    /// <summary>Protection-mode options for the wizard's choice step.</summary>
    public ModeOption[] ModeOptions { get; } =
    [
        new()
        {
            Mode = EnforcementMode.Notification,
            Title = "Notification",
            Description = "A corner notification announces each break. Nothing blocks "
                        + "your screen — stopping is up to you.",
        },
        new()
        {
            Mode = EnforcementMode.PasswordLocked,
            Title = "Password-locked",
            Badge = "Recommended",
            Description = "A full-screen overlay enforces the break. Ending it early — "
                        + "or changing settings — requires your password.",
        },
        new()
        {
            Mode = EnforcementMode.NoWayOut,
            Title = "No way out",
            Badge = "Hardcore",
            Description = "A full-screen overlay enforces the break and nothing ends "
                        + "it early — not even the password. The password still guards "
                        + "settings.",
        },
    ];

    /// <summary>Raised when the wizard completes successfully (setup is saved).</summary>
    public event Action? Completed;

    /// <summary>
    /// Backs the generated Step property; each change runs OnStepChanged, which refreshes all
    /// step-dependent bindings.
    /// </summary>
    [ObservableProperty]
    private int _step;

    /// <summary>
    /// These defaults, 60 and 10, are what step 0 validates if the user changes nothing.
    /// </summary>
    [ObservableProperty]
    private int _workSessionLimitMinutes = 60;

    [ObservableProperty]
    private int _breakDurationMinutes = 10;

    /// <summary>
    /// Set in the constructor to the Password-locked option, so it is non-null once construction
    /// finishes.
    /// </summary>
    [ObservableProperty]
    private ModeOption _selectedMode;

    [ObservableProperty]
    private string _guardianPassword = string.Empty;

    [ObservableProperty]
    private string _guardianPasswordConfirm = string.Empty;

    [ObservableProperty]
    private bool _startOnLogin = true;

    /// <summary>
    /// A single message line for the current step; several validator messages are joined with
    /// spaces.
    /// </summary>
    [ObservableProperty]
    private string _error = string.Empty;

    // ---- Step visibility / navigation ------------------------------------

    public bool IsRhythmStep => Step == 0;

    public bool IsProtectionStep => Step == 1;

    public bool IsReadyStep => Step == LastStep;

    public bool CanGoBack => Step > 0;

    public bool CanGoNext => Step < LastStep;

    /// <summary>
    /// Example: with Step at 1 this gives "Step 2 of 3".
    /// </summary>
    public string StepLabel => $"Step {Step + 1} of {LastStep + 1}";

    /// <summary>Guardian-password fields only exist for protected modes.</summary>
    public bool NeedsGuardian => SelectedMode?.NeedsGuardian ?? false;

    /// <summary>True for the harshest mode — the wizard warns before confirming.</summary>
    public bool NoWayOutSelected => SelectedMode?.Mode == EnforcementMode.NoWayOut;

    // ---- Ready-step summary ----------------------------------------------

    public string SummaryRhythm => $"{WorkSessionLimitMinutes} min of work, then a {BreakDurationMinutes} min break";

    public string SummaryMode => SelectedMode?.Title ?? string.Empty;

    /// <summary>
    /// A null SelectedMode makes the switch input null, which falls to the default arm and returns
    /// an empty string.
    /// </summary>
    public string SummaryUnlock => SelectedMode?.Mode switch
    {
        EnforcementMode.Notification => "Breaks arrive as notifications — whether you stop is up to you.",
        EnforcementMode.PasswordLocked => "Breaks unlock early only with your password.",
        EnforcementMode.NoWayOut => "Breaks can never be ended early — choose your rhythm wisely.",
        _ => string.Empty,
    };

    /// <summary>
    /// The summary texts are refreshed here, not when the minutes or mode change. This still works
    /// because the Ready step is only reached through a Step change made after those values are
    /// entered.
    /// </summary>
    partial void OnStepChanged(int value)
    {
        OnPropertyChanged(nameof(IsRhythmStep));
        OnPropertyChanged(nameof(IsProtectionStep));
        OnPropertyChanged(nameof(IsReadyStep));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(StepLabel));
        OnPropertyChanged(nameof(SummaryRhythm));
        OnPropertyChanged(nameof(SummaryMode));
        OnPropertyChanged(nameof(SummaryUnlock));
    }

    /// <summary>
    /// Clearing Error stops a password message from a protected mode staying on screen after
    /// switching to Notification.
    /// </summary>
    partial void OnSelectedModeChanged(ModeOption value)
    {
        OnPropertyChanged(nameof(NeedsGuardian));
        OnPropertyChanged(nameof(NoWayOutSelected));
        Error = string.Empty;
    }

    [RelayCommand]
    private void Back()
    {
        Error = string.Empty;
        if (Step > 0)
        {
            Step--;
        }
    }

    [RelayCommand]
    private void Next()
    {
        // ValidateStep sets Error itself, so a failed check just stays on the current step.
        if (!ValidateStep())
        {
            return;
        }

        Error = string.Empty;
        if (Step < LastStep)
        {
            Step++;
        }
    }

    [RelayCommand]
    private void Finish()
    {
        // On the Ready step ValidateStep always passes, so the full validator below is what
        // actually gates saving.
        if (!ValidateStep())
        {
            return;
        }

        var settings = BuildSettings();
        var errors = _validator.Validate(settings);
        if (errors.Count > 0)
        {
            Error = string.Join(" ", errors);
            return;
        }

        // Notification mode writes no hash here; only protected modes get a guardian secret.
        if (NeedsGuardian)
        {
            // Only the hasher's output is stored, never the plain password.
            _store.SetGuardianSecretHash(_hasher.Hash(GuardianPassword));
        }

        _store.Save(settings);
        // Setup is marked complete only after the settings were saved.
        _store.SetSetupComplete(true);

        if (StartOnLogin)
        {
            _startup.Register();
        }

        // Publish settings to the engine and complete setup.
        _engine.ReloadSettings();
        _engine.CompleteSetup();

        // Any validation failure above returns early, so Completed never fires for an unsaved
        // setup.
        Completed?.Invoke();
    }

    private bool ValidateStep()
    {
        switch (Step)
        {
            case 0:
                // Step 0 checks the rhythm by validating a full settings object, which includes
                // the current mode. An empty error list sets Error to an empty string.
                var errors = _validator.Validate(BuildSettings());
                Error = string.Join(" ", errors);
                return errors.Count == 0;

            // For Notification mode this case does not match, so step 1 falls through to the final
            // return true.
            case 1 when NeedsGuardian:
                if (GuardianPassword.Length < MinPasswordLength)
                {
                    Error = $"The guardian password needs at least {MinPasswordLength} characters.";
                    return false;
                }

                // Plain string equality, so "Abcd" and "abcd" count as different passwords.
                if (GuardianPassword != GuardianPasswordConfirm)
                {
                    Error = "The passwords don't match.";
                    return false;
                }

                return true;
        }

        return true;
    }

    /// <summary>
    /// Falls back to PasswordLocked when no mode is selected, which matches the constructor's
    /// default choice.
    /// </summary>
    private BurnoutSettings BuildSettings() => new()
    {
        WorkSessionLimitMinutes = WorkSessionLimitMinutes,
        BreakDurationMinutes = BreakDurationMinutes,
        EnforcementMode = SelectedMode?.Mode ?? EnforcementMode.PasswordLocked,
    };
}
