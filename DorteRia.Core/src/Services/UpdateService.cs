/*
 * Keeps the latest version check's result for the UI: CheckAsync passes through Checking to an
 * outcome state, raising Changed twice per check, and IsUpdateAvailable hides a newer version the
 * user has dismissed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DorteRia.Core.Storage;

namespace DorteRia.Core.Services;

/// <summary>
/// Implements <see cref="IUpdateService"/>: checks via <see cref="IUpdateCheckClient"/>; Changed raised on every state change; the dismissed version is the single persisted value, and only <see cref="DismissCurrent"/> touches it.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    private const string DismissedKey = "UpdateDismissedVersion";
    private readonly IUpdateCheckClient _client;
    private readonly ISettingsStore _store;

    public UpdateService(IUpdateCheckClient client, ISettingsStore store)
    {
        _client = client;
        _store = store;
        // Loaded once here, so a dismissal survives restarts and stays in force until a different
        // LatestVersion arrives.
        DismissedVersion = _store.GetValue(DismissedKey);
    }

    public UpdateStatus Status { get; private set; }

    public string? LatestVersion { get; private set; }

    public string? DownloadUrl { get; private set; }

    public string? ReleaseNotesUrl { get; private set; }

    public string? DismissedVersion { get; private set; }

    /// <summary>
    /// Exact ordinal match: dismissing "1.2.0" still lets "1.2.1" show as available.
    /// </summary>
    public bool IsUpdateAvailable =>
        Status == UpdateStatus.Available
        && !string.IsNullOrEmpty(LatestVersion)
        && !string.Equals(DismissedVersion, LatestVersion, StringComparison.Ordinal);

    public event Action? Changed;

    public async Task CheckAsync(CancellationToken ct = default)
    {
        Status = UpdateStatus.Checking;
        Changed?.Invoke();
        var result = await _client.FetchLatestAsync(ct);
        switch (result.Outcome)
        {
            case VersionCheckOutcome.Success:
                // Failure outcomes leave the previous LatestVersion and URLs in place; only Status
                // changes.
                LatestVersion = result.Version;
                DownloadUrl = result.DownloadUrl;
                ReleaseNotesUrl = result.ReleaseNotesUrl;
                // The check client reports Success only with a non-blank, trimmed version, which
                // the null-forgiving access relies on.
                Status = AppVersion.IsNewerThanCurrent(AppVersion.Parse(result.Version!))
                    ? UpdateStatus.Available
                    : UpdateStatus.UpToDate;
                break;
            case VersionCheckOutcome.NetworkError:
                Status = UpdateStatus.NetworkError;
                break;
            default:
                Status = UpdateStatus.ServerError;
                break;
        }

        Changed?.Invoke();
    }

    public void DismissCurrent()
    {
        // Before any successful check there is nothing to dismiss, so nothing is stored and
        // Changed is not raised.
        if (string.IsNullOrEmpty(LatestVersion))
        {
            return;
        }

        DismissedVersion = LatestVersion;
        _store.SetValue(DismissedKey, LatestVersion);
        Changed?.Invoke();
    }
}
