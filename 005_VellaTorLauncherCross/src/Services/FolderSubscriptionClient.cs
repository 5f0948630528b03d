/*
 * Fetches one folder's device subscription roster from the relay and turns every result into a
 * (SubscriptionOutcome, FolderSubscriptions?) pair. The constructor normalizes the base URL once.
 * GetSubscriptionsAsync builds the request, maps non-success statuses through OutcomeFor, and
 * deserializes a success body into the private RosterResponse and RosterDevice records. Those
 * records are then projected into FolderSubDevice entries and a FolderSubscriptions value. One
 * shared case-insensitive JsonSerializerOptions lets differently cased property names bind to
 * those records.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using VellaTor.Core;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The relay's folder subscription roster (<c>GET /folders/{folderId}/subscriptions</c>): which of
/// the caller's devices take part in a folder, as the relay's folder-subscriptions handler answers it.
/// </summary>
public sealed partial class FolderSubscriptionClient
{
    /// <summary>
    /// Created once and shared by all instances; case-insensitive binding means a body key spelled
    /// "devices" still fills the Devices parameter.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly string _baseUrl;

    public FolderSubscriptionClient(string baseUrl)
    {
        // Null becomes empty and trailing slashes are dropped, so a base ending in "/" never
        // produces a double slash in the path below; an empty result makes every call return
        // BadRequest.
        _baseUrl = (baseUrl ?? string.Empty).Trim().TrimEnd('/');
    }

    /// <summary>
    /// Reads the folder's subscription roster with a bearer token. Every failure is an outcome,
    /// never an exception, except the caller's own cancellation.
    /// </summary>
    public async Task<(SubscriptionOutcome Outcome, FolderSubscriptions? Subscriptions)> GetSubscriptionsAsync(
        string token,
        string folderId,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        // Checked before any network work: a blank base URL or folder id returns BadRequest
        // without sending a request.
        if (string.IsNullOrWhiteSpace(_baseUrl) || string.IsNullOrWhiteSpace(folderId))
            return (SubscriptionOutcome.BadRequest, null);
        // The linked source fires on either the caller's token or the timeout; the catch filters
        // below tell the two apart by looking at the caller's token alone.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        try
        {
            using var client = ClientVersionInfo.CreateGuardedClient();
            // With the client's own timeout disabled, timeoutSource is the single deadline
            // covering send, body read and deserialization.
            client.Timeout = Timeout.InfiniteTimeSpan;
            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                $"{_baseUrl}/folders/{Uri.EscapeDataString(folderId.Trim())}/subscriptions");
            // A blank token sends the request with no Authorization header at all.
            if (!string.IsNullOrWhiteSpace(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
            using var response = await client.SendAsync(request, timeoutSource.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return (OutcomeFor(response.StatusCode), null);
            await using var stream = await response.Content.ReadAsStreamAsync(timeoutSource.Token).ConfigureAwait(false);
            var body = await JsonSerializer.DeserializeAsync<RosterResponse>(stream, Json, timeoutSource.Token)
                .ConfigureAwait(false);
            if (body is null)
                return (SubscriptionOutcome.Error, null);
            // Devices without an id are dropped; missing names and platforms become empty, a
            // missing SupportsFullFolderSync counts as true, and a blank mode falls back to
            // FolderSubDevice.StoredMode.
            var devices = (body.Devices ?? new List<RosterDevice>())
                .Where(device => !string.IsNullOrWhiteSpace(device.DeviceId))
                .Select(device => new FolderSubDevice(
                    device.DeviceId!,
                    device.DeviceName ?? string.Empty,
                    device.Platform ?? string.Empty,
                    device.IsSubscribed,
                    device.SupportsFullFolderSync ?? true,
                    string.IsNullOrWhiteSpace(device.Mode) ? FolderSubDevice.StoredMode : device.Mode.Trim()))
                .ToList();
            return (SubscriptionOutcome.Ok, new FolderSubscriptions(
                body.DefaultScope ?? string.Empty,
                body.CanManage,
                body.DefaultTargetDeviceId ?? string.Empty,
                body.DefaultTargetDeviceRecorded,
                devices));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Caller cancellation propagates; only a cancellation caused by the timeout falls
            // through to RequestTimedOut.
            throw;
        }
        catch (OperationCanceledException)
        {
            return (SubscriptionOutcome.RequestTimedOut, null);
        }
        catch (HttpRequestException)
        {
            return (SubscriptionOutcome.ServerUnreachable, null);
        }
        catch (JsonException)
        {
            return (SubscriptionOutcome.Error, null);
        }
    }

    /// <summary>
    /// Any status not listed, such as 500, collapses to Error; 429 and 503 stay apart as Busy and
    /// ServerBusy.
    /// </summary>
    private static SubscriptionOutcome OutcomeFor(HttpStatusCode status) => status switch
    {
        HttpStatusCode.NotFound => SubscriptionOutcome.NotFound,
        HttpStatusCode.Forbidden => SubscriptionOutcome.Denied,
        HttpStatusCode.Unauthorized => SubscriptionOutcome.Unauthorized,
        HttpStatusCode.BadRequest => SubscriptionOutcome.BadRequest,
        HttpStatusCode.Conflict => SubscriptionOutcome.Conflict,
        HttpStatusCode.TooManyRequests => SubscriptionOutcome.Busy,
        HttpStatusCode.ServiceUnavailable => SubscriptionOutcome.ServerBusy,
        HttpStatusCode.Gone => SubscriptionOutcome.Gone,
        _ => SubscriptionOutcome.Error,
    };

    private sealed record RosterResponse(
        string? DefaultScope,
        string? DefaultTargetDeviceId,
        bool DefaultTargetDeviceRecorded,
        bool CanManage,
        List<RosterDevice>? Devices);

    /// <summary>
    /// SupportsFullFolderSync is nullable so an absent value can be told apart from an explicit
    /// false.
    /// </summary>
    private sealed record RosterDevice(
        string? DeviceId,
        string? DeviceName,
        string? Platform,
        bool IsSubscribed,
        bool? SupportsFullFolderSync,
        string? Mode = null);
}
