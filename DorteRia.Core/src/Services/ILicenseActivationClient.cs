/*
 * Sends email, key and machine id for activation asynchronously, with optional cancellation.
 */
namespace DorteRia.Core.Services;

public interface ILicenseActivationClient
{
    Task<ActivationResult> ActivateAsync(
        string email,
        string key,
        string machineId,
        CancellationToken ct = default);
}
