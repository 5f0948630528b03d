/*
 * Posts an empty JSON object to the account reset endpoint with a bearer token and maps the reply
 * to an AccountResetOutcome, returning rather than throwing on failure. The constructor fixes the
 * API base URL once, and each ResetAsync call builds and disposes its own HTTP client with the
 * given timeout.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Core;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Authenticated full reset that resolves every failure to one safe outcome.
/// </summary>
public sealed class AccountResetClient
{
    private readonly string _serverUrl;

    public AccountResetClient(string serverUrl)
    {
        // Whitespace and trailing slashes are removed before the URL is handed to the resolver.
        _serverUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl.Trim().TrimEnd('/'));
    }

    public async Task<AccountResetOutcome> ResetAsync(
        string accessToken, TimeSpan timeout, CancellationToken ct = default)
    {
        try
        {
            using var client = ClientVersionInfo.CreateGuardedClient();
            client.Timeout = timeout;
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", accessToken);
            var response = await client.PostAsJsonAsync(_serverUrl + "/account/reset", new { }, ct);
            // Only 204 counts as success. Any 5xx maps to ServerUnreachable, and other unlisted
            // codes, including 200, map to Error.
            return response.StatusCode switch
            {
                HttpStatusCode.NoContent => AccountResetOutcome.Ok,
                HttpStatusCode.Unauthorized => AccountResetOutcome.Unauthorized,
                HttpStatusCode.Forbidden => AccountResetOutcome.DeviceRevoked,
                HttpStatusCode.Conflict => AccountResetOutcome.OwnershipTransferRequired,
                HttpStatusCode.Gone => AccountResetOutcome.AlreadyDeleted,
                HttpStatusCode.NotFound => AccountResetOutcome.UnknownAccount,
                HttpStatusCode.BadRequest => AccountResetOutcome.InvalidSession,
                >= HttpStatusCode.InternalServerError => AccountResetOutcome.ServerUnreachable,
                _ => AccountResetOutcome.Error,
            };
        }
        // HttpClient cancellation is deliberately reported as a timeout only when it
        // was not the caller's own cancellation.
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // The HttpClient.Timeout elapsing surfaces as TaskCanceledException while ct itself is
            // still uncancelled.
            return AccountResetOutcome.TimedOut;
        }
        catch (Exception)
        {
            // Network failures end here, and so does a cancellation requested through ct; both are
            // reported as ServerUnreachable rather than thrown.
            return AccountResetOutcome.ServerUnreachable;
        }
    }
}
