/*
 * Sends the email, key and machine id as a JSON POST and turns the reply into an ActivationResult.
 * Only a success status with a non-empty token counts as activation; any other reply maps its
 * status code to an outcome and passes on the server's error text. Timeouts and transport failures
 * become NetworkError, and other exceptions become ServerError.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace DorteRia.Core.Services;

/// <summary>Result of a server-side activation round-trip.</summary>
public sealed record ActivationResult(ActivationOutcome Outcome, string? Token, string? Error);

/// <summary>
/// POSTs the supplied credential to the activation endpoint and maps the response to an outcome.
/// </summary>
public sealed class LicenseActivationClient : ILicenseActivationClient
{
    public const string ActivateUrl = "https://activation.example/api/activate";

    // One shared client: activation is a rare, user-initiated action, not a hot path.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public async Task<ActivationResult> ActivateAsync(string email, string key, string machineId, CancellationToken ct = default)
    {
        try
        {
            using HttpResponseMessage response = await Http.PostAsJsonAsync(ActivateUrl, new { email, key, machineId }, ct);
            // A JSON null body falls back to an all-null response. A body that is not JSON throws
            // and lands in the last catch as ServerError, even on a 403.
            ActivateResponse body = await response.Content.ReadFromJsonAsync<ActivateResponse>(cancellationToken: ct) ?? new ActivateResponse(null, null, null);

            // A success status without a token is not accepted as activation and falls through to
            // the status mapping.
            if (response.IsSuccessStatusCode && !string.IsNullOrEmpty(body.Token))
            {
                return new ActivationResult(ActivationOutcome.Success, body.Token, null);
            }

            // For example, 409 gives LimitReached, while 400 or 500 falls to ServerError.
            ActivationOutcome outcome = response.StatusCode switch
            {
                System.Net.HttpStatusCode.Forbidden => ActivationOutcome.InvalidKey,
                System.Net.HttpStatusCode.Conflict => ActivationOutcome.LimitReached,
                System.Net.HttpStatusCode.NotFound => ActivationOutcome.NotFound,
                _ => ActivationOutcome.ServerError,
            };
            return new ActivationResult(outcome, null, body.Error);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Timeout (not a user cancel) -> surface as a retryable network problem.
            return new ActivationResult(ActivationOutcome.NetworkError, null, null);
        }
        catch (HttpRequestException)
        {
            // Covers failed connections and DNS lookups.
            return new ActivationResult(ActivationOutcome.NetworkError, null, null);
        }
        catch (Exception)
        {
            return new ActivationResult(ActivationOutcome.ServerError, null, null);
        }
    }

    [SuppressMessage("Performance", "CA1812", Justification = "JSON deserialization target.")]
    private sealed record ActivateResponse([property: JsonPropertyName("token")] string? Token, [property: JsonPropertyName("error")] string? Error, [property: JsonPropertyName("code")] string? Code);
}
