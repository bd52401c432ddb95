/*
 * Fetches the latest version information asynchronously, with optional cancellation.
 */
namespace DorteRia.Core.Services;

public interface IUpdateCheckClient
{
    Task<VersionCheckResult> FetchLatestAsync(CancellationToken ct = default);
}
