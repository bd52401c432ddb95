using System;
using System.Threading;
using System.Threading.Tasks;
using DorteRia.Core.Security;
using DorteRia.Core.Storage;
using DorteRia.Core.Timing;

namespace DorteRia.Core.Services;

/// <summary>
/// LicenseService decides between the 14-day trial and the licensed state. It is the single decision point for "may this activation run?" The service does not read UI state. The first-run anchor is read (or initialized) once at construction, and trial elapsed days are computed from it and the clock.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    /// <summary>Functional 14-day trial length.</summary>
    public const int TrialDays = 14;

    /// <summary>Number of devices one license key covers.</summary>
    public const int MachineLimit = 2;

    /// <summary>Public buy/pricing page opened by "Buy license" and the trial dialog's "See pricing". Not a secret — a plain link.</summary>
    public const string BuyUrl = "https://vendor.example/#pricing";

    private readonly ILicenseStore _store;
    private readonly IClock _clock;
    private readonly IMachineIdProvider _machine;
    private readonly ILicenseActivationClient _activation;

    // The first-run anchor is fixed at construction and never re-read, so the trial count cannot drift between refreshes.
    private readonly DateTimeOffset _firstRunAt;

    // The cached license. Read once at construction and replaced on a successful ActivateAsync. It counts only when its activation token verifies for this machine; any other state is a trial state.
    private StoredLicense? _license;

    /// <summary>
    /// Raised after a successful activation, once the new license is in place.
    /// </summary>
    public event Action? Changed;

    public LicenseService(ILicenseStore store, IClock clock, IMachineIdProvider machine, ILicenseActivationClient activation)
    {
        _store = store;
        _clock = clock;
        _machine = machine;
        _activation = activation;
        // The store returns the saved first-run time, and the current time is passed in for when
        // none has been saved yet. Either way the value is fixed for this instance.
        _firstRunAt = store.GetOrInitFirstRunAt(clock.Now);
        _license = store.GetLicense();
    }

    /// <summary>
    /// Licensed when there is a cached license whose activation token verifies for its email and this machine id. Everything else is a trial state: Trial while trial days remain, TrialExpired once they run out.
    /// </summary>
    public LicenseStatus Status =>
        _license is { } license
        && LicenseValidator.IsActivationValid(license.LicensedEmail ?? string.Empty, _machine.MachineId, license.LastValidationToken)
            ? LicenseStatus.Licensed
            : (TrialDaysLeft <= 0 ? LicenseStatus.TrialExpired : LicenseStatus.Trial);

    /// <summary>
    /// Normalized email for the tray's "Licensed to: &lt;email&gt;" info line. Returns null in any non-licensed state.
    /// </summary>
    public string? LicensedEmail =>
        Status != LicenseStatus.Licensed ? null : LicenseValidator.NormalizeEmail(_license!.LicensedEmail);

    /// <summary>Trial days remaining, clamped to [0, 14], floored. Derived from the first-run anchor and the clock.</summary>
    public int TrialDaysLeft
    {
        get
        {
            var elapsed = _clock.Now - _firstRunAt;
            // Floor counts only whole days. For example, 2.9 elapsed days gives 2, so 12 days are
            // left. 14.0 gives 14, so 0 are left and the status is TrialExpired.
            var days = (int)Math.Floor(elapsed.TotalDays);
            // If the clock moves back before the anchor, elapsed is negative. For example, -0.5
            // floors to -1, giving 15, which the clamp caps at 14.
            return Math.Clamp(TrialDays - days, 0, TrialDays);
        }
    }

    /// <summary>
    /// Activation decision point. Format-invalid pairs return InvalidKey without any network round trip. Otherwise the client is asked; only a Success response whose token verifies for this machine is persisted (email, key, and token) and flips the status. Every other outcome leaves the cached license untouched. On success exactly one Changed is raised.
    /// </summary>
    public async Task<ActivationResult> ActivateAsync(string email, string key, CancellationToken ct = default)
    {
        // A pair with a bad format never reaches the activation client.
        if (!LicenseValidator.IsValid(email, key))
        {
            return new ActivationResult(ActivationOutcome.InvalidKey, null, null);
        }

        // The normalized email and trimmed key are what get sent and stored. Status later
        // re-verifies the token against this same stored email.
        var normalizedEmail = LicenseValidator.NormalizeEmail(email);
        var trimmedKey = key.Trim();
        var result = await _activation.ActivateAsync(normalizedEmail, trimmedKey, _machine.MachineId, ct);

        if (result.Outcome != ActivationOutcome.Success)
        {
            // Every outcome other than Success is returned exactly as the client reported it.
            return result;
        }

        // A Success response whose token does not validate for this machine + email is a bad response, not an activation.
        if (!LicenseValidator.IsActivationValid(normalizedEmail, _machine.MachineId, result.Token))
        {
            return new ActivationResult(ActivationOutcome.ServerError, null, null);
        }

        var license = new StoredLicense(trimmedKey, normalizedEmail, _clock.Now, _clock.Now, result.Token!.Trim());
        // Persist before caching. If SetLicense throws, the cached license stays unchanged and
        // Changed is not raised.
        _store.SetLicense(license);
        // Assigned BEFORE Changed, so handlers observe the new Status.
        _license = license;
        Changed?.Invoke();

        return result;
    }
}
