/*
 * Brokers Remote Desktop sessions through one info query and three WebSocket endpoints, all keyed
 * by device id and all gated by the same bearer-token and X-Device-Id check. HandleControlAsync
 * registers a target's control channel in _controlChannels. HandleOpenAsync vets the viewer's
 * offer, stores a PendingSession under its session id, sends the offer down that channel and waits
 * on the session's Dialed task. HandleDataAsync completes Dialed with the target's data socket,
 * then waits on Finished until the viewer's pump ends. Every accepted socket is also listed in
 * _liveSockets so revocation and shutdown can abort it, and used session ids stay in _sessions for
 * a retention period.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using VellaTor.Core.Auth;
using VellaTor.Core.RemoteAccess;

namespace VellaTor.Server;

/// <summary>
/// Relays managed Remote Desktop sessions between a viewer and a target device of the same
/// account. The target holds a control channel and advertises its capability there; a viewer opens
/// a session with a sealed <see cref="RemoteDesktopOffer"/>, which is forwarded to the target; the
/// target dials back a data socket for that session id and the broker pumps the (end-to-end
/// encrypted) bytes both ways. The broker never sees the session key.
/// </summary>
internal sealed class RemoteDesktopSessionBroker
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive JSON for control messages in both directions.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>How long an opened session waits for the target to dial back its data socket.</summary>
    private static readonly TimeSpan DialTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Turns a bearer token and the current time into the caller's access record, or null when the
    /// token is refused.
    /// </summary>
    private readonly TunnelBroker.ValidateTokenDelegate _validateToken;
    /// <summary>
    /// Looks up a device record by id, with null meaning unknown; it is used for targets and for
    /// the caller's own device.
    /// </summary>
    private readonly Func<string, Task<RemoteDesktopDeviceRecord?>> _resolveDevice;
    /// <summary>
    /// One control channel per target device id; a newer connection from the same device replaces
    /// the older one.
    /// </summary>
    private readonly ConcurrentDictionary<string, ControlChannel> _controlChannels = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps session ids to pending sessions and holds both live and recently ended sessions until
    /// ForgetLaterAsync removes them.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingSession> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each accepted socket to the device ids it concerns: one id for control and data
    /// sockets, the viewer and target ids for a viewer socket. Only the two abort methods read it.
    /// </summary>
    private readonly ConcurrentDictionary<WebSocket, string[]> _liveSockets = new();

    public RemoteDesktopSessionBroker(
        TunnelBroker.ValidateTokenDelegate validateToken,
        Func<string, Task<RemoteDesktopDeviceRecord?>> resolveDevice)
    {
        _validateToken = validateToken;
        _resolveDevice = resolveDevice;
    }

    /// <summary>Diagnostic log line sink; silent until the start sets it.</summary>
    public Action<string> Log { get; set; } = _ => { };

    /// <summary>Re-checks at accept whether the caller's session is still current; unset means every validated token is.</summary>
    public TunnelBroker.ValidateSessionDelegate? IsCurrentAsync { get; set; }

    /// <summary>
    /// What a viewer needs before it mints an offer: the target's advertised capability (disabled
    /// while its control channel is down) and both devices' public keys. Another account's device
    /// and an unknown one both answer NotFound.
    /// </summary>
    public async Task<IResult> GetInfoAsync(HttpContext context, string target)
    {
        // Authentication comes before any device lookup.
        var auth = await AuthenticateAsync(context);
        if (auth is null) return Results.Unauthorized();
        if (string.IsNullOrWhiteSpace(target)) return Results.BadRequest();
        var device = await _resolveDevice(target);
        if (device is null || !string.Equals(device.UserId, auth.UserId, StringComparison.Ordinal)) return Results.NotFound();
        // The initiator lookup may return null, in which case its key is sent as an empty string
        // rather than failing the request.
        var initiator = await _resolveDevice(auth.DeviceId);
        // Precedence: revoked wins. Otherwise a channel owned by this account reports its last
        // advertised capability, or TargetNotReady if none has arrived yet. No channel, or one
        // held under another account, reads as TargetOffline.
        var capability = device.Revoked
            ? RemoteDesktopCapability.Disabled(RemoteDesktopReason.DeviceRevoked)
            : _controlChannels.TryGetValue(target, out var channel) && string.Equals(channel.UserId, auth.UserId, StringComparison.Ordinal)
                ? channel.Capability ?? RemoteDesktopCapability.Disabled(RemoteDesktopReason.TargetNotReady)
                : RemoteDesktopCapability.Disabled(RemoteDesktopReason.TargetOffline);
        return Results.Ok(new
        {
            capability,
            targetPublicKeyBase64 = device.E2ePublicKey,
            initiatorPublicKeyBase64 = initiator?.E2ePublicKey ?? string.Empty,
        });
    }

    /// <summary>The target's control channel: capability updates, leases, rejects and pings.</summary>
    public async Task HandleControlAsync(HttpContext context)
    {
        // Authentication happens before the upgrade, so a refused caller gets a plain 401
        // response.
        var auth = await AuthenticateAsync(context);
        if (auth is null) { context.Response.StatusCode = StatusCodes.Status401Unauthorized; return; }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var channel = new ControlChannel(socket, auth.UserId);
        // Listed under the device id only, so revoking the device aborts its control channel.
        _liveSockets.TryAdd(socket, [auth.DeviceId]);
        // A second control connection from the same device aborts the older socket. The older
        // handler's finally removes only its own entry, so this new channel stays registered
        // whichever runs first.
        if (_controlChannels.TryGetValue(auth.DeviceId, out var superseded))
        {
            superseded.Socket.Abort();
        }
        _controlChannels[auth.DeviceId] = channel;
        Log($"CONTROL up: device {auth.DeviceId}");
        try
        {
            // The buffer is sized to the largest control text message and reused for every frame
            // on this channel.
            var buffer = new byte[TunnelBroker.MaxControlTextMessageBytes];
            while (socket.State == WebSocketState.Open)
            {
                var (closed, text) = await TunnelBroker.ReceiveTextFrameAsync(socket, buffer, context.RequestAborted);
                if (closed) break;
                // A null text is skipped without ending the loop; only a close ends it.
                if (text is null) continue;
                RemoteDesktopControlMessage? message;
                // Malformed JSON is ignored rather than closing the channel, so one bad message
                // does not take the target offline.
                try { message = JsonSerializer.Deserialize<RemoteDesktopControlMessage>(text, Json); }
                catch (JsonException) { message = null; }
                if (message is null) continue;

                if (message.Is(RemoteDesktopControlMessageType.Capability) && message.Capability is not null)
                {
                    // Overwrites the previous capability. GetInfoAsync and HandleOpenAsync read
                    // the latest value from here.
                    channel.Capability = message.Capability;
                }
                else if (message.Is(RemoteDesktopControlMessageType.Ping))
                {
                    // The pong goes through SendAsync so it cannot interleave with an offer or
                    // abort that a viewer's handler writes on the same socket.
                    await SendAsync(channel, RemoteDesktopControlMessage.Pong(), context.RequestAborted);
                }
                else if ((message.Is(RemoteDesktopControlMessageType.Reject) || message.Is(RemoteDesktopControlMessageType.Error))
                         && message.SessionId is { } rejected
                         && _sessions.TryGetValue(rejected, out var pending)
                         && string.Equals(pending.TargetDeviceId, auth.DeviceId, StringComparison.Ordinal))
                {
                    // A reject or error counts only for a session whose entry names this device as
                    // target, so one device cannot fail another device's session. Faulting Dialed
                    // wakes the waiting viewer with the reason, which defaults to OfferRejected;
                    // TrySet does nothing once the session was already dialed or ended.
                    pending.Dialed.TrySetException(new RemoteDesktopRejectedException(message.Reason ?? RemoteDesktopReason.OfferRejected));
                }
            }
        }
        catch (WebSocketException)
        {
            // The target dropped its channel; the finally below takes it offline.
        }
        finally
        {
            // Runs on normal close, socket errors and cancellation alike.
            _liveSockets.TryRemove(socket, out _);
            // This KeyValuePair overload removes the entry only while it still maps to this
            // channel, so a replacement channel registered meanwhile is kept.
            _controlChannels.TryRemove(new KeyValuePair<string, ControlChannel>(auth.DeviceId, channel));
            Log($"CONTROL down: device {auth.DeviceId}");
        }
    }

    /// <summary>
    /// A viewer opens a session: its first text frame is the offer, which must name this account,
    /// the caller's device and <paramref name="target"/>, carry a fresh, unused session id and be
    /// inside its lifetime. Refusals travel as the close reason.
    /// </summary>
    public async Task HandleOpenAsync(HttpContext context, string target)
    {
        var auth = await AuthenticateAsync(context);
        if (auth is null) { context.Response.StatusCode = StatusCodes.Status401Unauthorized; return; }
        if (string.IsNullOrWhiteSpace(target)) { context.Response.StatusCode = StatusCodes.Status400BadRequest; return; }
        using var viewer = await context.WebSockets.AcceptWebSocketAsync();
        // Listed under both device ids, so revoking either the viewer's device or the target
        // aborts the viewer side.
        _liveSockets.TryAdd(viewer, [auth.DeviceId, target]);
        try
        {
            // The upgrade has already happened, so every refusal is a close with a reason rather
            // than an HTTP status. The gates run in order: ownership, revoked, online, ready.
            var device = await _resolveDevice(target);
            if (device is null || !string.Equals(device.UserId, auth.UserId, StringComparison.Ordinal))
            {
                await CloseAsync(viewer, RemoteDesktopReason.OwnershipMismatch);
                return;
            }
            if (device.Revoked)
            {
                await CloseAsync(viewer, RemoteDesktopReason.DeviceRevoked);
                return;
            }
            // The channel must also belong to this account, the same rule GetInfoAsync applies.
            if (!_controlChannels.TryGetValue(target, out var channel) || !string.Equals(channel.UserId, auth.UserId, StringComparison.Ordinal))
            {
                await CloseAsync(viewer, RemoteDesktopReason.TargetOffline);
                return;
            }
            if (channel.Capability is not { IsReady: true })
            {
                await CloseAsync(viewer, RemoteDesktopReason.TargetNotReady);
                return;
            }

            // Only the first text frame is read, and it must fit the control message size limit.
            var (closed, text) = await TunnelBroker.ReceiveTextFrameAsync(viewer, new byte[TunnelBroker.MaxControlTextMessageBytes], context.RequestAborted);
            if (closed) return;
            var offer = ParseOffer(text);
            var nowUtc = DateTimeOffset.UtcNow;
            // The first matching refusal wins, in this order: malformed, protocol version,
            // identity fields (session id format, account, initiator, target), expired, then
            // issued too far ahead. An offer issued slightly ahead of the server clock is still
            // accepted unless IssuedAtUtc lies beyond now plus EstablishmentTtl.
            var refusal = offer is null ? RemoteDesktopReason.OfferMalformed
                : !RemoteDesktopProtocol.IsProtocolVersionSupported(offer.ProtocolVersion) ? RemoteDesktopReason.ProtocolVersionMismatch
                : !RemoteDesktopProtocol.IsValidSessionId(offer.SessionId)
                  || !string.Equals(offer.AccountId, auth.UserId, StringComparison.Ordinal)
                  || !string.Equals(offer.InitiatorDeviceId, auth.DeviceId, StringComparison.Ordinal)
                  || !string.Equals(offer.TargetDeviceId, target, StringComparison.Ordinal) ? RemoteDesktopReason.OfferRejected
                : offer.ExpiresAtUtc <= nowUtc ? RemoteDesktopReason.OfferExpired
                : offer.IssuedAtUtc > nowUtc + RemoteDesktopProtocol.EstablishmentTtl ? RemoteDesktopReason.OfferFutureDated
                : null;
            if (refusal is not null)
            {
                await CloseAsync(viewer, refusal);
                return;
            }

            var pending = new PendingSession(target);
            // TryAdd is the replay guard: an id already present, whether live or kept after use,
            // is refused with SessionInUse.
            if (!_sessions.TryAdd(offer!.SessionId, pending))
            {
                await CloseAsync(viewer, RemoteDesktopReason.SessionInUse);
                return;
            }
            try
            {
                // The target receives the offer on its control channel and then dials
                // HandleDataAsync with this session id.
                await SendAsync(channel, RemoteDesktopControlMessage.OfferTo(offer), context.RequestAborted);
                WebSocket targetData;
                try
                {
                    // Waits at most DialTimeout for the data socket. A request abort throws
                    // OperationCanceledException, which is not caught here and unwinds through the
                    // finally blocks.
                    targetData = await pending.Dialed.Task.WaitAsync(DialTimeout, context.RequestAborted);
                }
                catch (TimeoutException)
                {
                    // Uses CancellationToken.None so the abort still reaches the target after the
                    // wait has ended.
                    await SendAsync(channel, RemoteDesktopControlMessage.Abort(offer.SessionId, RemoteDesktopReason.DialTimeout), CancellationToken.None);
                    await CloseAsync(viewer, RemoteDesktopReason.DialTimeout);
                    return;
                }
                catch (RemoteDesktopRejectedException rejected)
                {
                    // The target's reject reason becomes the viewer's close reason.
                    await CloseAsync(viewer, rejected.Reason);
                    return;
                }

                Log($"SESSION up: {offer.SessionId} {auth.DeviceId} -> {target}");
                try
                {
                    // Relays between the viewer and the target's data socket until the pump
                    // returns; its report is only logged.
                    var report = await TunnelBroker.PumpAsync(viewer, targetData, context.RequestAborted);
                    Log($"SESSION down: {offer.SessionId} {report}");
                }
                finally
                {
                    // Releases HandleDataAsync, which keeps the target's data socket open while
                    // the pump uses it. This runs even when the pump throws.
                    pending.Finished.TrySetResult();
                }
            }
            finally
            {
                // A consumed id stays taken for the replay window, so the same offer cannot open twice.
                pending.Dialed.TrySetCanceled();
                // Dialed is cancelled first so a late dial-back finds it completed and gets 404.
                // The removal runs in the background, so this handler returns at once.
                _ = ForgetLaterAsync(offer.SessionId, pending);
            }
        }
        finally
        {
            // Removed last, so abort calls can reach the viewer socket until the handler ends.
            _liveSockets.TryRemove(viewer, out _);
        }
    }

    /// <summary>The target dials back the data socket of a session it leased; it lives until the pump ends.</summary>
    public async Task HandleDataAsync(HttpContext context, string session)
    {
        var auth = await AuthenticateAsync(context);
        if (auth is null) { context.Response.StatusCode = StatusCodes.Status401Unauthorized; return; }
        // Any mismatch returns 404 before the upgrade: a bad id format, an unknown or already
        // forgotten session, a session leased to another device, or one already dialed, rejected,
        // timed out or ended.
        if (!RemoteDesktopProtocol.IsValidSessionId(session)
            || !_sessions.TryGetValue(session, out var pending)
            || !string.Equals(pending.TargetDeviceId, auth.DeviceId, StringComparison.Ordinal)
            || pending.Dialed.Task.IsCompleted)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        _liveSockets.TryAdd(socket, [auth.DeviceId]);
        try
        {
            // Two dial-backs can both pass the IsCompleted check before either upgrades. Only the
            // first TrySetResult wins, and the other socket is closed with SessionInUse.
            if (!pending.Dialed.TrySetResult(socket))
            {
                await CloseAsync(socket, RemoteDesktopReason.SessionInUse);
                return;
            }
            // The handler must stay alive while the pump uses this socket, since returning ends
            // the request and the using disposes the socket.
            await pending.Finished.Task.WaitAsync(context.RequestAborted);
        }
        catch (OperationCanceledException)
        {
            // The target went away; the viewer's pump sees the socket end.
        }
        finally
        {
            _liveSockets.TryRemove(socket, out _);
        }
    }

    /// <summary>Aborts every live socket that involves the device (revoke); returns how many.</summary>
    public int AbortSessionsFor(string deviceId, string reason)
    {
        // A blank id aborts nothing. The id is trimmed and matched ordinally against each socket's
        // device list.
        if (string.IsNullOrWhiteSpace(deviceId)) return 0;
        var id = deviceId.Trim();
        var aborted = 0;
        // ToArray takes a snapshot, so handlers removing their sockets concurrently do not disturb
        // the loop. A socket already disposed by its handler is skipped and not counted.
        foreach (var (socket, devices) in _liveSockets.ToArray())
        {
            if (!devices.Contains(id, StringComparer.Ordinal)) continue;
            try { socket.Abort(); aborted++; }
            catch (ObjectDisposedException) { }
        }
        if (aborted > 0) Log($"aborted {aborted} remote desktop socket(s): {reason}");
        return aborted;
    }

    /// <summary>Aborts every live socket at process shutdown; returns how many.</summary>
    internal int AbortForShutdown()
    {
        var aborted = 0;
        // Keys returns a snapshot. Nothing is removed here; each handler's finally does that once
        // its socket fails.
        foreach (var socket in _liveSockets.Keys)
        {
            try { socket.Abort(); aborted++; }
            catch (ObjectDisposedException) { }
        }
        return aborted;
    }

    private async Task ForgetLaterAsync(string sessionId, PendingSession pending)
    {
        // Starts only after the session ends, so the id stays blocked for ReplayCacheRetention
        // measured from the end, not from the offer.
        await Task.Delay(RemoteDesktopProtocol.ReplayCacheRetention);
        _sessions.TryRemove(new KeyValuePair<string, PendingSession>(sessionId, pending));
    }

    private static RemoteDesktopOffer? ParseOffer(string? text)
    {
        // Blank text, invalid JSON, a non-offer message type and an offer message without an offer
        // all yield null, which the caller reports as OfferMalformed.
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            var message = JsonSerializer.Deserialize<RemoteDesktopControlMessage>(text, Json);
            return message is not null && message.Is(RemoteDesktopControlMessageType.Offer) ? message.Offer : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private async Task<Caller?> AuthenticateAsync(HttpContext context)
    {
        // Needs a Bearer token, with the prefix matched ignoring case, and an X-Device-Id header.
        // The token's device must equal the header exactly and must not be revoked. When
        // IsCurrentAsync is set, it gets the same timestamp and can still refuse. Any failure
        // returns null, which callers answer with 401.
        var header = context.Request.Headers.Authorization.FirstOrDefault();
        const string prefix = "Bearer ";
        if (string.IsNullOrWhiteSpace(header) || !header.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
        var headerDeviceId = context.Request.Headers["X-Device-Id"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(headerDeviceId)) return null;
        var nowUtc = DateTimeOffset.UtcNow;
        var access = await _validateToken(header[prefix.Length..].Trim(), nowUtc);
        if (access is null || access.DeviceRevoked || !string.Equals(access.DeviceId, headerDeviceId, StringComparison.Ordinal)) return null;
        if (IsCurrentAsync is { } isCurrent && !await isCurrent(access, nowUtc, context.RequestAborted)) return null;
        return new Caller(access.DeviceId, access.UserId);
    }

    private static async Task SendAsync(ControlChannel channel, RemoteDesktopControlMessage message, CancellationToken cancellationToken)
    {
        // Serializes before taking the lock so the lock covers only the send. A WebSocket allows
        // one send at a time, and the per-channel lock keeps concurrent writers from overlapping.
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message, Json));
        await channel.SendLock.WaitAsync(cancellationToken);
        try
        {
            // On a channel that is no longer open, the send is silently skipped and the caller is
            // not told.
            if (channel.Socket.State == WebSocketState.Open)
                await channel.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken);
        }
        finally
        {
            channel.SendLock.Release();
        }
    }

    private static async Task CloseAsync(WebSocket socket, string reason)
    {
        // Closes with PolicyViolation and the refusal reason as close text. A socket no longer
        // open, or a close that throws, is left as it is.
        if (socket.State != WebSocketState.Open) return;
        try { await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, reason, CancellationToken.None); }
        catch (WebSocketException) { }
    }

    private sealed record Caller(string DeviceId, string UserId);

    private sealed class ControlChannel(WebSocket socket, string userId)
    {
        public WebSocket Socket { get; } = socket;
        public string UserId { get; } = userId;
        /// <summary>
        /// Serializes sends on this socket across the control loop and every viewer handler.
        /// </summary>
        public SemaphoreSlim SendLock { get; } = new(1, 1);
        /// <summary>
        /// Null until the target's first capability message.
        /// </summary>
        public RemoteDesktopCapability? Capability { get; set; }
    }

    private sealed class PendingSession(string targetDeviceId)
    {
        public string TargetDeviceId { get; } = targetDeviceId;
        /// <summary>
        /// RunContinuationsAsynchronously keeps the data or control handler that completes this
        /// from running the viewer's continuation inline on its own thread.
        /// </summary>
        public TaskCompletionSource<WebSocket> Dialed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Completed by the viewer once the pump ends; HandleDataAsync waits on it.
        /// </summary>
        public TaskCompletionSource Finished { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Carries a target's reject reason from the control loop to the waiting viewer through Dialed.
    /// </summary>
    private sealed class RemoteDesktopRejectedException(string reason) : Exception(reason)
    {
        public string Reason { get; } = reason;
    }
}
