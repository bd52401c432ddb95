/*
 * Keeps the license fields together as one record, plus a first-run time that GetOrInitFirstRunAt
 * sets to the given time when none is stored yet.
 */
namespace DorteRia.Core.Storage;

public sealed record StoredLicense(
    string? LicenseKey,
    string? LicensedEmail,
    DateTimeOffset? ActivatedAt,
    DateTimeOffset? LastOnlineValidatedAt,
    string? LastValidationToken);

public interface ILicenseStore
{
    StoredLicense GetLicense();
    void SetLicense(StoredLicense license);

    DateTimeOffset GetOrInitFirstRunAt(DateTimeOffset now);
}
