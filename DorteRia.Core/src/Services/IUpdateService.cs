/*
 * Tracks update-check status and the latest version with its download and notes links; CheckAsync
 * refreshes them, DismissCurrent records a dismissed version, and Changed fires on change.
 */
namespace DorteRia.Core.Services;

public interface IUpdateService
{
    UpdateStatus Status { get; }

    string? LatestVersion { get; }
    string? DownloadUrl { get; }
    string? ReleaseNotesUrl { get; }

    bool IsUpdateAvailable { get; }

    string? DismissedVersion { get; }

    Task CheckAsync(CancellationToken ct = default);
    void DismissCurrent();

    event Action? Changed;
}
