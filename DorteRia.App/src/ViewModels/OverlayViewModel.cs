/*
 * Drives the break overlay. Begin loads a real break's state, settings and quote pool, and Update
 * is then called with the current time to refresh the countdown, the rotating quote and whether
 * the emergency-unlock button shows. BeginPreview fills the same properties with fixed values and
 * no runtime state. The unlock commands open and close a password panel; ConfirmUnlock passes the
 * password and the stored guardian hash to the emergency service, which decides the outcome.
 */
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorteRia.App.Overlays;
using DorteRia.Core.Models;
using DorteRia.Core.Services;
using DorteRia.Core.StateMachine;
using DorteRia.Core.Storage;
using DorteRia.Core.Timing;
using DorteRia.Shared;

namespace DorteRia.App.ViewModels;

public partial class OverlayViewModel : ViewModelBase
{
    /// <summary>
    /// Seconds into the break before the unlock button can appear: at 29.9 s elapsed it stays
    /// hidden, and at 30 s it shows.
    /// </summary>
    private const int UnlockRevealDelaySeconds = 30;

    private readonly BreakEngine _engine;
    private readonly IEmergencyUnlockService _emergency;
    private readonly ISettingsStore _settingsStore;
    private readonly IEmergencyUnlockLogStore _emergencyLog;
    private readonly IClock _clock;
    private readonly ICustomizationStore _customization;
    private readonly Random _random = new();
    /// <summary>
    /// Random offset chosen once per break, so each break's quote rotation starts at a different
    /// point; it is passed with elapsed seconds to QuotePool.For.
    /// </summary>
    private int _quoteStart;
    /// <summary>
    /// Set by Begin and forced false by BeginPreview; Update reads it to gate the unlock button.
    /// </summary>
    private bool _unlockEligible;
    /// <summary>
    /// Default instances let Update and ConfirmUnlock run without null checks before Begin has
    /// supplied real values.
    /// </summary>
    private RuntimeState _state = new();
    private BurnoutSettings _settings = new();
    private QuotePool _quotes = QuotePool.Build(BreakQuotes.All, Array.Empty<string>(), QuoteSource.BuiltIn);

    [ObservableProperty]
    private string _countdown = "00:00";

    [ObservableProperty]
    private string _reason = string.Empty;

    [ObservableProperty]
    private string _suggestion = "Stand up, stretch, look away from the screen, and drink some water.";

    [ObservableProperty]
    private string _quote = string.Empty;

    [ObservableProperty]
    private string _modeName = string.Empty;

    [ObservableProperty]
    private bool _showUnlockButton;

    [ObservableProperty]
    private bool _showNoWayOutNote;

    [ObservableProperty]
    private bool _unlockPanelOpen;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private string _unlockError = string.Empty;

    [ObservableProperty]
    private bool _isPreview;

    [ObservableProperty]
    private bool _allowClose;

    public OverlayViewModel(
        BreakEngine engine,
        IEmergencyUnlockService emergency,
        ISettingsStore settingsStore,
        IEmergencyUnlockLogStore emergencyLog,
        IClock clock,
        ICustomizationStore customization)
    {
        _engine = engine;
        _emergency = emergency;
        _settingsStore = settingsStore;
        _emergencyLog = emergencyLog;
        _clock = clock;
        _customization = customization;
    }

    public void Begin(RuntimeState state, BurnoutSettings settings)
    {
        _state = state;
        _settings = settings;
        AllowClose = false;
        IsPreview = false;
        UnlockPanelOpen = false;
        UnlockError = string.Empty;
        Password = string.Empty;
        ModeName = Display.Mode(settings.EnforcementMode);
        Reason = $"You worked for {settings.WorkSessionLimitMinutes} minutes.";
        // Only PasswordLocked offers an emergency unlock; every other mode keeps the button hidden
        // for the whole break.
        _unlockEligible = settings.EnforcementMode == EnforcementMode.PasswordLocked;
        ShowUnlockButton = false;
        ShowNoWayOutNote = settings.EnforcementMode == EnforcementMode.NoWayOut;

        // If customization cannot be loaded, the error is logged and the built-in quotes are used,
        // so the overlay still opens.
        try
        {
            var c = _customization.Load();
            _quotes = QuotePool.Build(BreakQuotes.All, c.CustomQuotes, c.QuoteSource);
        }
        catch (Exception ex)
        {
            CrashLog.Write("overlay.quotes", ex);
            _quotes = QuotePool.Build(BreakQuotes.All, Array.Empty<string>(), QuoteSource.BuiltIn);
        }
        // A new start offset is drawn for every break, not once per view model.
        _quoteStart = _quotes.RandomStart(_random);
        // Runs Update at once so the countdown and quote are filled before the first outside
        // update.
        Update(state, _clock.Now);
    }

    public void BeginPreview(BurnoutSettings settings, BreakCustomization customization)
    {
        _settings = settings;
        IsPreview = true;
        UnlockPanelOpen = false;
        UnlockError = string.Empty;
        Password = string.Empty;
        _unlockEligible = false;
        ShowUnlockButton = false;
        ShowNoWayOutNote = settings.EnforcementMode == EnforcementMode.NoWayOut;
        ModeName = Display.Mode(settings.EnforcementMode);
        Reason = $"You worked for {settings.WorkSessionLimitMinutes} minutes.";
        // The preview shows the full break length as a fixed countdown, because there is no
        // running break to count down from.
        Countdown = Display.Clock(TimeSpan.FromMinutes(settings.BreakDurationMinutes));
        _quotes = QuotePool.Build(BreakQuotes.All, customization.CustomQuotes, customization.QuoteSource);
        // The preview picks its own random start with elapsed 0, so it shows one fixed quote and
        // leaves _quoteStart unchanged.
        Quote = _quotes.For(_quotes.RandomStart(_random), 0);
    }

    public void Update(RuntimeState state, DateTimeOffset now)
    {
        _state = state;
        Countdown = Display.Clock(FocusStateMachine.BreakRemaining(state, now));
        // With no BreakStartedAt, elapsed is 0, so the quote stays at its start and the unlock
        // button stays hidden.
        var elapsed = (now - (state.BreakStartedAt ?? now)).TotalSeconds;
        Quote = _quotes.For(_quoteStart, elapsed);
        // The button is hidden while the panel is open, and is also hidden in preview or
        // non-PasswordLocked modes.
        ShowUnlockButton = _unlockEligible && !UnlockPanelOpen && elapsed >= UnlockRevealDelaySeconds;
    }

    [RelayCommand]
    private void OpenUnlock()
    {
        UnlockPanelOpen = true;
        UnlockError = string.Empty;
        // Re-runs Update so the unlock button hides as soon as the panel opens.
        Update(_state, _clock.Now);
    }

    [RelayCommand]
    private void CancelUnlock()
    {
        UnlockPanelOpen = false;
        Password = string.Empty;
        UnlockError = string.Empty;
    }

    [RelayCommand]
    private void ConfirmUnlock()
    {
        // The service receives the runtime state, the settings, the typed password, the stored
        // guardian hash and the current time, and judges the attempt.
        var result = _emergency.TryUnlock(_state, _settings, Password, _settingsStore.GetGuardianSecretHash(), _clock.Now);
        if (result.Success)
        {
            // On success the entry is written to the log before the engine is told to end the
            // break.
            _emergencyLog.Append(result.Entry!);
            _engine.EmergencyUnlock();
        }
        else
        {
            // On failure the panel stays open and the typed password is kept; a generic message is
            // used when the service gives no error text.
            UnlockError = result.Error ?? "Unlock failed.";
        }
    }
}
