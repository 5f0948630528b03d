using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using VellaTor.Core;
using VellaTor.Core.Crypto;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;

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

    /// <summary>
    /// A relay client for <paramref name="service"/>'s device carrying <paramref name="token"/>.
    /// With <paramref name="checkCurrent"/> every request made through it first rechecks that the
    /// operation that built it is still current, so a client kept past an account switch sends
    /// nothing.
    /// </summary>
    internal static HttpClient CreateBoundClient(
        ManualTransferE2eClient service,
        string token,
        TimeSpan timeout,
        Action<CancellationToken>? checkCurrent,
        CancellationToken ct)
    {
        checkCurrent?.Invoke(ct);
        service.CheckCurrent(ct);
        HttpMessageHandler handler = new ManualTransferE2eHttpHandler(service, null, ObservePayloadFailure);
        if (checkCurrent is not null)
        {
            handler = new CurrencyCheckingHandler(checkCurrent, ct) { InnerHandler = handler };
        }
        var client = ClientVersionInfo.CreateGuardedClient(handler);
        client.Timeout = timeout;
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token ?? "");
        client.DefaultRequestHeaders.Add("X-Device-Id", service.DeviceId);
        return client;
    }

    /// <summary>
    /// Refuses a prepared client that no longer belongs to the participant, device and relay the
    /// preparation resolved: such a client would encrypt for another identity.
    /// </summary>
    internal static void RequirePreparedClient(
        ManualTransferE2eClient service,
        Guid ownParticipant,
        string device,
        string server,
        CancellationToken ct)
    {
        service.CheckCurrent(ct);
        if (ownParticipant == Guid.Empty ||
            !string.Equals(service.Participant, ownParticipant.ToString("D"), StringComparison.Ordinal) ||
            !string.Equals(service.DeviceId, device, StringComparison.Ordinal) ||
            !string.Equals(
                service.Relay,
                ContactClipboardCanonical.NormalizeRelayOrigin(server),
                StringComparison.Ordinal))
        {
            throw new ManualTransferE2eException("manual_e2e_session_changed");
        }
    }

    /// <summary>
    /// Reads the device key pair. A protected store that is unavailable or holds an unreadable key
    /// is a storage refusal, not a sign-in problem; the key itself is never replaced here.
    /// </summary>
    internal static DeviceKeyPair ReadDeviceKey(Func<DeviceKeyPair> read)
    {
        try
        {
            return read();
        }
        catch (SecureStoreException ex)
        {
            throw new ManualTransferE2eException(
                "manual_e2e_protected_storage_unavailable", ex.State.ToString(), inner: ex);
        }
    }

    /// <summary>Logs where an encrypted payload failed; only the stage and kind, never content.</summary>
    internal static void ObservePayloadFailure(ManualTransferPayloadDiagnostic diagnostic)
    {
        DiagLog.Warn("MANUAL-E2E",
            $"payload-failure stage={diagnostic.Stage} kind={diagnostic.Kind}");
    }

    /// <summary>Runs the currency check before each request leaves.</summary>
    private sealed class CurrencyCheckingHandler(Action<CancellationToken> checkCurrent, CancellationToken operation)
        : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            checkCurrent(operation);
            return base.SendAsync(request, cancellationToken);
        }
    }
}
