namespace DorteRia.Core.Services;

public enum LicenseStatus
{
    Licensed,
    Trial,
    TrialExpired,
}

public interface ILicenseService
{
    LicenseStatus Status { get; }

    string? LicensedEmail { get; }

    // Whole days remaining in the trial; 0 when expired.
    int TrialDaysLeft { get; }

    /// <summary>
    /// Takes no machine ID from the caller, unlike the activation client's method.
    /// </summary>
    Task<ActivationResult> ActivateAsync(string email, string key, CancellationToken ct = default);

    event Action? Changed;
}
