using System.Net.Http.Json;

namespace VellaTor.Agent;

/// <summary>
/// Tells the relay how far this device has read its change log (POST /changelog/ack), so the relay
/// can trim what every device has seen. An acknowledgement that fails is only logged: the cursor
/// stays stored locally and the next cycle acknowledges it again, so sync never waits on it.
/// </summary>
internal static class ChangeCursorAcknowledger
{
    private sealed record ChangeAckPayload(string DeviceId, long Cursor);

    /// <summary>One acknowledgement request for <paramref name="cursor" /> on behalf of <paramref name="deviceId" />.</summary>
    internal static Task<HttpResponseMessage> SendAsync(
        HttpClient httpClient,
        string serverUrl,
        string deviceId,
        long cursor,
        CancellationToken cancellationToken)
        => httpClient.PostAsJsonAsync(
            serverUrl.TrimEnd('/') + "/changelog/ack",
            new ChangeAckPayload(deviceId, cursor),
            cancellationToken);

    /// <summary>
    /// Sends the acknowledgement through <paramref name="send" /> (which may retry) and tells whether
    /// the relay accepted it. Refusals and network failures are logged and give false; cancellation
    /// of <paramref name="cancellationToken" /> is not swallowed.
    /// </summary>
    internal static async Task<bool> TryAcknowledgeAsync(
        Func<CancellationToken, Task<HttpResponseMessage>> send,
        Action<string> log,
        CancellationToken cancellationToken)
    {
        try
        {
            using var response = await send(cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
                return true;
            log($"[sync][ACK] Change cursor acknowledgement refused: HTTP {(int)response.StatusCode}; retrying next cycle.");
            return false;
        }
        catch (Exception exception) when (
            exception is HttpRequestException or IOException
            || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            log($"[sync][ACK] Change cursor acknowledgement failed ({exception.GetType().Name}); retrying next cycle.");
            return false;
        }
    }
}
