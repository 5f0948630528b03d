/*
 * Posts the two account-deletion requests to the resolved relay API base and turns every result
 * into an AccountDeleteOutcome instead of throwing. Each call builds its own HTTP client with the
 * given timeout. A cancellation not caused by the caller's token is reported as TimedOut. Caller
 * cancellation and every other exception become ServerUnreachable.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Thin client for the email-OTP delete endpoints. The server only ever answers 204 for a
/// syntactically valid email (an unknown email returns the same 204 with no mail), so
/// <see cref="RequestOtpAsync"/> carries no enumeration signal. <see cref="ConfirmAsync"/>
/// permanently deletes the account and its data when the code checks out.
/// </summary>
public sealed class AccountDeleteClient
{
    /// <summary>
    /// Case-insensitive binding lets a lowercase "error" field fill ErrorDto.Error.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly string _serverUrl;

    public AccountDeleteClient(string serverUrl)
    {
        // Trimming the trailing slash keeps the appended "/account/..." paths from doubling it.
        _serverUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl.Trim().TrimEnd('/'));
    }

    public async Task<AccountDeleteOutcome> RequestOtpAsync(string email, TimeSpan timeout,
        CancellationToken ct = default)
    {
        try
        {
            using var http = ClientVersionInfo.CreateStrictPooledRelayClient();
            http.Timeout = timeout;
            var response = await http.PostAsJsonAsync(
                _serverUrl + "/account/delete/request-otp", new { email }, ct);
            // Any 2xx counts as success here; failures are mapped from the status alone because
            // the body is never read.
            return response.IsSuccessStatusCode ? AccountDeleteOutcome.Ok : MapError(response.StatusCode, null);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return AccountDeleteOutcome.TimedOut;
        }
        catch (Exception)
        {
            return AccountDeleteOutcome.ServerUnreachable;
        }
    }

    public async Task<AccountDeleteOutcome> ConfirmAsync(string email, string code, TimeSpan timeout,
        CancellationToken ct = default)
    {
        try
        {
            using var http = ClientVersionInfo.CreateStrictPooledRelayClient();
            http.Timeout = timeout;
            using var response = await http.PostAsJsonAsync(_serverUrl + "/account/delete/confirm",
                new { email, code }, ct);
            // Only 204 is success for confirm; another 2xx such as 200 without a known code maps
            // to Error.
            if (response.StatusCode == HttpStatusCode.NoContent) return AccountDeleteOutcome.Ok;
            // A recognized body error code takes priority over the status in MapError.
            var errorCode = await TryReadErrorCodeAsync(response, ct);
            return MapError(response.StatusCode, errorCode);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return AccountDeleteOutcome.TimedOut;
        }
        catch (Exception)
        {
            return AccountDeleteOutcome.ServerUnreachable;
        }
    }

    private static async Task<string?> TryReadErrorCodeAsync(HttpResponseMessage response,
        CancellationToken ct)
    {
        try
        {
            // A missing or non-JSON body yields null, so mapping falls back to the status.
            var dto = await response.Content.ReadFromJsonAsync<ErrorDto>(JsonOptions, ct);
            return dto?.Error;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private sealed record ErrorDto(string? Error, string? Message);

    /// <summary>
    /// For example, 400 with "code_expired" gives CodeExpired, 400 without a code gives
    /// InvalidCode, 503 gives ServerUnreachable, and 404 gives Error.
    /// </summary>
    private static AccountDeleteOutcome MapError(HttpStatusCode status, string? errorCode) => errorCode switch
    {
        "invalid_code" => AccountDeleteOutcome.InvalidCode,
        "code_expired" => AccountDeleteOutcome.CodeExpired,
        "too_many_attempts" => AccountDeleteOutcome.TooManyAttempts,
        "ownership_transfer_required" => AccountDeleteOutcome.OwnershipTransferRequired,
        _ => status switch
        {
            HttpStatusCode.BadRequest => AccountDeleteOutcome.InvalidCode,
            HttpStatusCode.Gone => AccountDeleteOutcome.CodeExpired,
            HttpStatusCode.TooManyRequests => AccountDeleteOutcome.TooManyAttempts,
            >= HttpStatusCode.InternalServerError => AccountDeleteOutcome.ServerUnreachable,
            _ => AccountDeleteOutcome.Error,
        },
    };
}
