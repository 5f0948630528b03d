using System.Net;
using System.Net.Http;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Sends one manual-transfer relay request with the account session, and when the relay answers
/// 401 refreshes the session once and sends again. The currency check runs after every await, so a
/// request that outlived its account never hands back a response.
/// </summary>
internal static class ManualTransferAccountSessionRecovery
{
    internal static async Task<HttpResponseMessage> SendHttpAsync(
        Func<Task<string>> tokenProvider,
        Func<CancellationToken, Task<string?>>? refreshTokenProvider,
        Func<string, HttpClient> clientFactory,
        Func<HttpClient, CancellationToken, Task<HttpResponseMessage>> send,
        Func<CancellationToken, Task> checkCurrent,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        string token = await tokenProvider().ConfigureAwait(false);
        await checkCurrent(ct).ConfigureAwait(false);
        HttpResponseMessage response = await SendOnceAsync(token, clientFactory, send, checkCurrent, ct).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.Unauthorized || refreshTokenProvider is null)
        {
            return response;
        }

        // One refresh, one resend. No token, or the same token again, keeps the 401 answer.
        string? refreshed = await refreshTokenProvider(ct).ConfigureAwait(false);
        await checkCurrent(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(refreshed) || string.Equals(refreshed, token, StringComparison.Ordinal))
        {
            return response;
        }
        response.Dispose();
        return await SendOnceAsync(refreshed, clientFactory, send, checkCurrent, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The client is made for this token and disposed after the buffered response arrives; a
    /// response that came back for a context that is no longer current is disposed, not returned.
    /// </summary>
    private static async Task<HttpResponseMessage> SendOnceAsync(
        string token,
        Func<string, HttpClient> clientFactory,
        Func<HttpClient, CancellationToken, Task<HttpResponseMessage>> send,
        Func<CancellationToken, Task> checkCurrent,
        CancellationToken ct)
    {
        using HttpClient client = clientFactory(token);
        HttpResponseMessage response = await send(client, ct).ConfigureAwait(false);
        try
        {
            await checkCurrent(ct).ConfigureAwait(false);
            return response;
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }
}
