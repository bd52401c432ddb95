using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace DorteRia.Core.Services;

/// <summary>
/// One-shot GET of the version endpoint, using one shared static HttpClient. Every outcome is returned, never thrown, including exceptions escaping the JSON decode. The body shape is {"version","downloadUrl","releaseNotesUrl"}; a 200 with a missing/empty version maps to ServerError.
/// </summary>
public sealed class UpdateCheckClient : IUpdateCheckClient
{
    public const string VersionUrl = "https://vendor.example/api/version";
    /// <summary>
    /// One client is reused across all calls. When the 10-second timeout expires, it surfaces as
    /// OperationCanceledException without the caller's token being cancelled.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly string _url;

    /// <summary>
    /// The URL is a setting, so a check can be pointed at another version server.
    /// </summary>
    public UpdateCheckClient(string url = VersionUrl)
    {
        _url = url;
    }

    public async Task<VersionCheckResult> FetchLatestAsync(CancellationToken ct = default)
    {
        try
        {
            using var response = await Http.GetAsync(_url, ct);
            // The body is decoded even on a non-success status. A body that is not JSON throws and
            // is mapped to ServerError by the last catch. A JSON null becomes an all-null
            // response.
            var body = await response.Content.ReadFromJsonAsync<VersionResponse>(ct)
                ?? new VersionResponse(null, null, null);
            if (response.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(body.Version))
            {
                // The version is trimmed. The URLs are passed through as received.
                return new VersionCheckResult(VersionCheckOutcome.Success, body.Version.Trim(), body.DownloadUrl, body.ReleaseNotesUrl);
            }

            return new VersionCheckResult(VersionCheckOutcome.ServerError, null, null, null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The caller's token was not cancelled here, so this is the HttpClient timeout,
            // reported as NetworkError.
            return new VersionCheckResult(VersionCheckOutcome.NetworkError, null, null, null);
        }
        catch (HttpRequestException)
        {
            return new VersionCheckResult(VersionCheckOutcome.NetworkError, null, null, null);
        }
        catch (Exception)
        {
            return new VersionCheckResult(VersionCheckOutcome.ServerError, null, null, null);
        }
    }

    private sealed record VersionResponse(
        [property: JsonPropertyName("version")] string? Version,
        [property: JsonPropertyName("downloadUrl")] string? DownloadUrl,
        [property: JsonPropertyName("releaseNotesUrl")] string? ReleaseNotesUrl);
}
