/*
 * Backs the settings screen. Load copies the stored preferences, the start-up registration, the
 * licence state and the update state into observable properties. Save validates the edited values,
 * checks the passwords, writes the settings and tells the break engine to reload. Two modes are
 * kept side by side: the edited EnforcementMode and _savedMode, the one last loaded or saved, and
 * the password flags and checks depend on both. Update text refreshes on load and whenever the
 * update service raises Changed, and licence text refreshes on load and after a successful
 * activation.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorteRia.Core.Models;
using DorteRia.Core.Security;
using DorteRia.Core.Services;
using DorteRia.Core.Settings;
using DorteRia.Core.Storage;
using DorteRia.Shared;

namespace DorteRia.App.ViewModels;

/// <summary>
/// Editable preferences, plus the licence and update sections.
///
/// The password only has to be typed to change settings while the saved enforcement mode
/// is a protected one.
/// </summary>
public partial class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Applied only when a new password is being set: "abc" is rejected, while "abcd" passes.
    /// </summary>
    private const int MinPasswordLength = 4;

    private readonly ISettingsStore _store;
    private readonly ISettingsValidator _validator;
    private readonly ISecretHasher _hasher;
    private readonly IStartupService _startup;
    private readonly BreakEngine _engine;
    private readonly ILicenseService _license;
    private readonly IUpdateService _updates;

    // ── start with Windows ────────────────────────────────────────────────
    [ObservableProperty] private bool _startOnLogin;

    // ── gating ────────────────────────────────────────────────────────────
    [ObservableProperty] private bool _currentPasswordRequired;
    [ObservableProperty] private bool _newPasswordRequired;
    [ObservableProperty] private bool _revealPassword;

    // ── license ───────────────────────────────────────────────────────────
    [ObservableProperty] private bool _isLicensed;

    // ── updates ───────────────────────────────────────────────────────────
    [ObservableProperty] private bool _isCheckingForUpdates;

    [ObservableProperty] private bool _isUpdateAvailable;

    /// <summary>
    /// Integer view of EnforcementMode. Out-of-range input is clamped, so 5 selects mode 2 and -1
    /// selects mode 0. The equality check avoids raising change notifications when the same mode is
    /// picked again.
    /// </summary>
    public int EnforcementModeIndex
    {
        get => (int)EnforcementMode;
        set
        {
            var mode = (EnforcementMode)Math.Clamp(value, 0, 2);
            if (EnforcementMode != mode)
            {
                EnforcementMode = mode;
            }
        }
    }

    public string EnforcementModeName => Display.Mode(EnforcementMode);

    public string EnforcementModeDescription => EnforcementMode switch
    {
        EnforcementMode.Notification => "A corner notification announces each break — nothing blocks your screen.",
        EnforcementMode.PasswordLocked => "Full-screen break overlay. The password ends a break early and guards these settings.",
        _ => "Full-screen break overlay with no way out — only the timer ends a break. The password still guards these settings.",
    };

    /// <summary>
    /// The mode last loaded from or saved to the store, as opposed to the one being edited;
    /// RefreshPasswordFlags compares the two. Its initial value matches the EnforcementMode field
    /// default.
    /// </summary>
    private EnforcementMode _savedMode = EnforcementMode.PasswordLocked;

    /// <summary>Changing the mode only changes which password fields are in play.</summary>
    partial void OnEnforcementModeChanged(EnforcementMode value)
    {
        // The index, name and description are computed from EnforcementMode, so they need explicit
        // notifications whenever it changes.
        OnPropertyChanged(nameof(EnforcementModeIndex));
        OnPropertyChanged(nameof(EnforcementModeName));
        OnPropertyChanged(nameof(EnforcementModeDescription));
        RefreshPasswordFlags();
    }

    // ── values ────────────────────────────────────────────────────────────
    [ObservableProperty] private int _workSessionLimitMinutes = 60;
    [ObservableProperty] private int _breakDurationMinutes = 10;
    [ObservableProperty] private int _warningBeforeBreakMinutes = 5;
    [ObservableProperty] private int _idleThresholdSeconds = 120;

    [ObservableProperty] private EnforcementMode _enforcementMode = EnforcementMode.PasswordLocked;

    // ── password ──────────────────────────────────────────────────────────
    [ObservableProperty] private string _currentPassword = string.Empty;
    [ObservableProperty] private string _newPassword = string.Empty;
    [ObservableProperty] private string _newPasswordConfirm = string.Empty;

    [ObservableProperty] private string _statusMessage = string.Empty;

    [ObservableProperty] private string _licenseEmail = string.Empty;
    [ObservableProperty] private string _licenseKeyInput = string.Empty;
    [ObservableProperty] private string _licenseStatusText = string.Empty;
    [ObservableProperty] private string _licenseMessage = string.Empty;

    [ObservableProperty] private string _appVersionText = string.Empty;

    [ObservableProperty] private string _updateStatusText = string.Empty;

    [ObservableProperty] private bool _canCheckForUpdates = true;

    public SettingsViewModel(
        ISettingsStore store,
        ISettingsValidator validator,
        ISecretHasher hasher,
        IStartupService startup,
        BreakEngine engine,
        ILicenseService license,
        IUpdateService updates)
    {
        _store = store;
        _validator = validator;
        _hasher = hasher;
        _startup = startup;
        _engine = engine;
        _license = license;
        _updates = updates;
        // Keeps the update section in step with every check the service runs; the handler reads
        // its state straight from the service.
        _updates.Changed += RefreshUpdateState;

        // Populates every property so the view shows stored values from the start.
        Load();
    }

    /// <summary>Re-reads everything from the settings store.</summary>
    public void Load()
    {
        var loaded = _store.Load();

        WorkSessionLimitMinutes = loaded.WorkSessionLimitMinutes;
        BreakDurationMinutes = loaded.BreakDurationMinutes;
        WarningBeforeBreakMinutes = loaded.WarningBeforeBreakMinutes;
        IdleThresholdSeconds = loaded.IdleThresholdSeconds;

        // _savedMode is set before EnforcementMode so the change handler's RefreshPasswordFlags
        // already sees the stored mode.
        _savedMode = loaded.EnforcementMode;
        EnforcementMode = loaded.EnforcementMode;

        StartOnLogin = _startup.IsRegistered();

        // Typed passwords never survive a reload.
        CurrentPassword = NewPassword = NewPasswordConfirm = string.Empty;
        StatusMessage = string.Empty;

        // Called explicitly because the generated setter skips the change handler when the loaded
        // mode equals the current one, which would leave the flags based on an old _savedMode.
        RefreshPasswordFlags();
        RefreshLicenseState();
        AppVersionText = $"Version {AppVersion.CurrentString}";
        RefreshUpdateState();
    }

    /// <summary>
    /// The current password is consulted while the saved mode is already protected. A new
    /// one is set when switching from an unprotected mode into a protected one.
    /// </summary>
    private void RefreshPasswordFlags()
    {
        // For example, a saved unprotected mode with a protected edited mode requires only a new
        // password. A saved protected mode requires only the current one, whatever the edited
        // mode, so an existing password is never replaced here.
        CurrentPasswordRequired = EnforcementModes.IsProtected(_savedMode);
        NewPasswordRequired = !EnforcementModes.IsProtected(_savedMode) && EnforcementModes.IsProtected(EnforcementMode);
    }

    /// <summary>Reads the trial/licence state so the Licence section can show where it stands.</summary>
    private void RefreshLicenseState()
    {
        IsLicensed = _license.Status == LicenseStatus.Licensed;
        // Plural suffix: 1 gives "1 day left", but 3 or 0 give "days". Any status other than
        // Licensed or Trial is shown as expired.
        LicenseStatusText = _license.Status switch
        {
            LicenseStatus.Licensed => $"Licensed to {_license.LicensedEmail} — thank you!",
            LicenseStatus.Trial => $"Free trial — {_license.TrialDaysLeft} day{(_license.TrialDaysLeft == 1 ? "" : "s")} left.",
            _ => "Trial expired — enforcement is paused until you enter a license.",
        };
    }

    /// <summary>
    /// Reads the update availability so the About section can show it.
    /// </summary>
    private void RefreshUpdateState()
    {
        // Both flags come from the same status, so the check button is disabled exactly while a
        // check runs.
        IsCheckingForUpdates = _updates.Status == UpdateStatus.Checking;
        CanCheckForUpdates = _updates.Status != UpdateStatus.Checking;
        IsUpdateAvailable = _updates.IsUpdateAvailable;

        // An Available status with IsUpdateAvailable false is still shown as up to date, and
        // unlisted statuses clear the text.
        UpdateStatusText = _updates.Status switch
        {
            UpdateStatus.Checking => "Checking…",
            UpdateStatus.UpToDate => "You're up to date.",
            UpdateStatus.Available => _updates.IsUpdateAvailable
                ? $"Version {_updates.LatestVersion} is available."
                : "You're up to date.",
            UpdateStatus.NetworkError => "Couldn't reach vendor.example.",
            UpdateStatus.ServerError => "Couldn't check for updates right now.",
            _ => string.Empty,
        };
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        // No cancellation is passed, and the resulting state reaches the view through the Changed
        // event rather than through this call.
        await _updates.CheckAsync(default(CancellationToken));
    }

    [RelayCommand]
    private void DownloadUpdate()
    {
        try
        {
            // UseShellExecute lets the shell open the address with its default handler, and a null
            // DownloadUrl falls back to a fixed download page.
            Process.Start(new ProcessStartInfo(_updates.DownloadUrl ?? "https://vendor.example/download")
            {
                UseShellExecute = true,
            });
        }
        catch
        {
            // Launch failures are swallowed, and the same address is shown so the user can open it
            // by hand.
            UpdateStatusText = "Couldn't open the browser — visit " + (_updates.DownloadUrl ?? "https://vendor.example/download");
        }
    }

    [RelayCommand]
    private void ViewReleaseNotes()
    {
        try
        {
            // Same pattern as DownloadUpdate, with its own fallback page.
            Process.Start(new ProcessStartInfo(_updates.ReleaseNotesUrl ?? "https://vendor.example/releases/")
            {
                UseShellExecute = true,
            });
        }
        catch
        {
            UpdateStatusText = "Couldn't open the browser — visit " + (_updates.ReleaseNotesUrl ?? "https://vendor.example/releases/");
        }
    }

    [RelayCommand]
    private async Task ActivateLicenseAsync()
    {
        // Shown while the activation call is pending.
        LicenseMessage = "Activating…";
        var result = await _license.ActivateAsync(LicenseEmail, LicenseKeyInput, default(CancellationToken));
        switch (result.Outcome)
        {
            case ActivationOutcome.Success:
                LicenseMessage = "License activated on this machine — enjoy your breaks.";
                // On success only the key is cleared; the email stays, and the licence status text
                // is read again.
                LicenseKeyInput = string.Empty;
                RefreshLicenseState();
                break;
            // InvalidKey and NetworkError always use fixed text, while LimitReached, NotFound and
            // the default case prefer the service's Error message when it is non-null.
            case ActivationOutcome.InvalidKey:
                LicenseMessage = "That email + key combination isn't valid. The key starts with SB2- and belongs to the email you bought with.";
                break;
            case ActivationOutcome.LimitReached:
                LicenseMessage = result.Error
                    ?? "This key is already active on 2 machines. Contact hello@vendor.example to move it.";
                break;
            case ActivationOutcome.NotFound:
                LicenseMessage = result.Error
                    ?? "We couldn't find that purchase. If you bought moments ago, wait a minute and try again — otherwise contact hello@vendor.example.";
                break;
            case ActivationOutcome.NetworkError:
                LicenseMessage = "Couldn't reach vendor.example — activation is the one step that needs internet. Check your connection and try again.";
                break;
            // Covers every outcome not listed above.
            default:
                LicenseMessage = result.Error ?? "Activation failed on the server. Please try again in a minute.";
                break;
        }
    }

    [RelayCommand]
    private void BuyLicense()
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://vendor.example/#pricing") { UseShellExecute = true });
        }
        catch
        {
            // Shows the pricing address when no browser could be started.
            LicenseMessage = "Couldn't open the browser — visit https://vendor.example/#pricing";
        }
    }

    [RelayCommand]
    private void Save()
    {
        // Snapshot of the edited values. Only these five fields are validated and stored;
        // StartOnLogin is applied separately after the save.
        var candidate = new BurnoutSettings
        {
            WorkSessionLimitMinutes = WorkSessionLimitMinutes,
            BreakDurationMinutes = BreakDurationMinutes,
            WarningBeforeBreakMinutes = WarningBeforeBreakMinutes,
            IdleThresholdSeconds = IdleThresholdSeconds,
            EnforcementMode = EnforcementMode,
        };

        var errors = _validator.Validate(candidate);
        if (errors.Count > 0)
        {
            // All validation messages are joined into one line, and nothing is stored.
            StatusMessage = string.Join(" ", errors);
            return;
        }

        // Protection is judged from the store rather than from _savedMode, so the password check
        // follows what is actually persisted.
        var stored = _store.Load();
        if (EnforcementModes.IsProtected(stored.EnforcementMode))
        {
            // Currently protected — every change needs a matching password.
            var storedHash = _store.GetGuardianSecretHash();
            // A missing stored hash counts as a wrong password, so a protected stored mode with no
            // hash refuses every save.
            if (storedHash is null || !_hasher.Verify(CurrentPassword, storedHash))
            {
                StatusMessage = "Wrong password — nothing was changed.";
                return;
            }
        }

        // Only the move from unprotected to protected sets a password. Staying protected, or
        // leaving protection, keeps the existing hash.
        if (EnforcementModes.IsProtected(candidate.EnforcementMode) && !EnforcementModes.IsProtected(stored.EnforcementMode))
        {
            // Moving INTO an enforcing mode — establish the password that will guard it from now on.
            if (NewPassword.Length < MinPasswordLength)
            {
                StatusMessage = $"Set a password with at least {MinPasswordLength} characters to enable this mode.";
                return;
            }
            if (NewPassword != NewPasswordConfirm)
            {
                StatusMessage = "The passwords don't match.";
                return;
            }

            // The hash is written before the settings, so by the time a protected mode is saved
            // its hash is already in the store.
            _store.SetGuardianSecretHash(_hasher.Hash(NewPassword));
        }

        _store.Save(candidate);

        // The engine re-reads its settings only after the candidate has been written.
        _engine.ReloadSettings();
        // Start-up registration changes only on a successful save, not when the checkbox is
        // toggled.
        ApplyStartupToggle();

        // The edited mode becomes the saved one, so the next save asks for the current password if
        // this mode is protected.
        _savedMode = candidate.EnforcementMode;
        CurrentPassword = NewPassword = NewPasswordConfirm = string.Empty;
        RefreshPasswordFlags();
        StatusMessage = "Saved.";
    }

    [RelayCommand]
    private void ToggleReveal()
    {
        RevealPassword = !RevealPassword;
    }

    /// <summary>A no-op when the registration already matches the toggle.</summary>
    private void ApplyStartupToggle()
    {
        if (StartOnLogin && !_startup.IsRegistered())
        {
            _startup.Register();
        }
        else if (!StartOnLogin && _startup.IsRegistered())
        {
            _startup.Unregister();
        }
    }
}
