using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Security.Claims;
using System.Text;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.RemoteAccess;
using VellaTor.Server.Data;
using Microsoft.AspNetCore.Http.Features;

namespace VellaTor.Server;

/// <summary>
/// Remote-access rendezvous: WSS control/data relay between account-scoped target daemons and clients.
/// </summary>
internal sealed class TunnelBroker
{
    private TunnelBroker.ValidateSessionDelegate? _validateSession;
    private readonly TunnelBroker.ValidateTokenDelegate _validateToken;
    private readonly TunnelBroker.ResolveDeviceOwnerDelegate _resolveDeviceOwner;
    private Action<string> _log;
    private readonly TunnelLimits _limits;
    private readonly TunnelLeaseTiming _leaseTiming;
    /// <summary>
    /// Read and written only under _tunnelCountGate.
    /// </summary>
    private int _tunnelsGlobal;

    /// <summary>
    /// Live control channels, one per device id. A reconnecting device replaces its older channel.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, TunnelBroker.ControlChannel> _controlChannels =
        new(System.StringComparer.Ordinal);
    /// <summary>
    /// Serializes the replace-or-add of a device's control channel; the removal in
    /// HandleControlAsync's finally needs no lock because it is a single compare-and-remove.
    /// </summary>
    private readonly object _controlGate = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, TunnelBroker.PendingTunnel> _pendingTunnels =
        new(System.StringComparer.Ordinal);
    /// <summary>Live sockets → the credential they were authenticated under, maintained by <see cref="TrackForShutdown(WebSocket)"/>;
    /// owner metadata allows the device-revoke path to abort just that device without touching the rest.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<WebSocket, SocketOwner> _liveSockets = new();

    /// <summary>
    /// Open tunnels per owning account, reserved before an OPEN is accepted and released in a <c>finally</c>.
    /// </summary>
    private readonly Dictionary<string, int> _tunnelsPerAccount = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Guards _tunnelsGlobal and _tunnelsPerAccount together; the plain Dictionary is never touched
    /// outside this lock.
    /// </summary>
    private readonly object _tunnelCountGate = new();

    /// <summary>
    /// Also sizes the byte pump's per-direction buffer in CopyOneDirectionAsync.
    /// </summary>
    internal const int MaxControlTextMessageBytes = 64 * 1024;

    /// <summary>How long an OPEN waits for the target daemon to dial back with its data socket.</summary>
    private static readonly TimeSpan DialTimeout = TimeSpan.FromSeconds(15);

    /// <param name="validateToken">Returns the live identity or <see langword="null"/> for an unknown/expired/revoked
    /// credential.</param>
    /// <param name="resolveDeviceOwner">Returns the device's <c>UserId</c>, or <see langword="null"/> when the
    /// device does not exist.</param>
    /// <param name="validateSession">Optional validator for established-session checks. When present it is preferred
    /// over re-validating the bearer token.</param>
    /// <param name="limits">Server-side bounds on concurrent tunnels and per-account tunnel count.</param>
    /// <param name="leaseTiming">Optional session-poll timing. Production callers omit it.</param>
    public TunnelBroker(
        TunnelBroker.ValidateTokenDelegate validateToken,
        TunnelBroker.ResolveDeviceOwnerDelegate resolveDeviceOwner,
        Action<string>? log = null,
        TunnelBroker.ValidateSessionDelegate? validateSession = null,
        TunnelLimits? limits = null,
        TunnelLeaseTiming? leaseTiming = null)
    {
        _limits = limits ?? TunnelLimits.Default;
        _leaseTiming = leaseTiming ?? TunnelLeaseTiming.Legacy;
        _validateSession = validateSession;
        _validateToken = validateToken;
        _resolveDeviceOwner = resolveDeviceOwner;
        _log = log ?? (_ => { });
    }

    /// <summary>Diagnostic log line sink; the start points it at the host logger.</summary>
    internal Action<string> Log { get => _log; set => _log = value ?? (_ => { }); }

    /// <summary>Re-checks a bound session identity at accept and during an accepted session (the start sets it).</summary>
    internal TunnelBroker.ValidateSessionDelegate? IsCurrentAsync { get => _validateSession; set => _validateSession = value; }

    /// <summary>
    /// Whether a remote-access control channel for the device is currently connected.
    /// </summary>
    public bool IsDeviceOnline(string deviceId) => _controlChannels.ContainsKey(deviceId);

    /// <summary>Looks up a device's advertised SSH account on its live control channel.</summary>
    /// <remarks>
    /// Answering is authenticated AND OWNERSHIP-scoped: the caller's bearer identity must own the device before its
    /// live account is disclosed.
    /// </remarks>
    public async Task<IResult> GetTargetInfoAsync(HttpContext context, string target)
    {
        var auth = await AuthenticateAsync(context);
        if (auth is null) return Results.Unauthorized();
        if (string.IsNullOrWhiteSpace(target)) return Results.BadRequest();

        var owner = await _resolveDeviceOwner(target);
        // An unknown device and another account's device both answer NotFound.
        if (owner is null || !string.Equals(owner, auth.Value.UserId, StringComparison.Ordinal)) return Results.NotFound();
        // The channel's UserId is the account the daemon authenticated under when it connected. It
        // is compared too, so a channel opened under another account is reported offline even when
        // the device's current owner matches.
        return _controlChannels.TryGetValue(target, out var channel)
            && string.Equals(channel.UserId, auth.Value.UserId, StringComparison.Ordinal)
            ? Results.Ok(new { isOnline = true, sshUsername = channel.SshUsername })
            : Results.Ok(new { isOnline = false, sshUsername = (string?)null });
    }

    /// <summary>
    /// Test-only aborter for the same live-socket registry used by explicit device revoke.
    /// </summary>
    internal int AbortForShutdown()
    {
        var aborted = 0;
        foreach (var socket in _liveSockets.Keys)
        {
            try
            {
                socket.Abort();
                aborted++;
            }
            catch (ObjectDisposedException)
            {
                // The handler unwound between the snapshot and the abort — its own cleanup already freed it.
            }
        }

        return aborted;
    }

    /// <summary>Registers a freshly accepted remote-access socket for explicit test teardown.</summary>
    internal void TrackForShutdown(WebSocket socket) => _liveSockets.TryAdd(socket, SocketOwner.None);

    /// <summary>
    /// Registers a caller-owned control or data WebSocket for revoke-driven abort.
    /// </summary>
    private void TrackForShutdown(WebSocket socket, string userId, params string[] deviceIds) =>
        _liveSockets.TryAdd(socket, new SocketOwner(userId, deviceIds));

    /// <summary>Aborts live sockets explicitly owned by a deleted device; a missing device is a safe no-op.</summary>
    public int AbortSessionsFor(string deviceId, string reason)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return 0;
        // Only the argument is trimmed; stored device ids are compared exactly as recorded.
        return Abort(owner => owner.DeviceIds.Contains(deviceId.Trim(), StringComparer.Ordinal), reason);
    }

    /// <summary>Aborts every live socket explicitly owned by a deleted account.</summary>
    public int AbortSessionsForUser(string userId, string reason)
    {
        if (string.IsNullOrWhiteSpace(userId)) return 0;
        return Abort(owner => string.Equals(owner.UserId, userId, StringComparison.Ordinal), reason);
    }

    private int Abort(Func<SocketOwner, bool> matches, string reason)
    {
        var aborted = 0;
        // The snapshot lets sockets be untracked by their handlers while this loop runs. Abort
        // does not remove them; each handler's finally does.
        foreach (var (socket, owner) in _liveSockets.ToArray())
        {
            if (!matches(owner)) continue;
            try { socket.Abort(); aborted++; }
            catch (ObjectDisposedException) { }
        }
        if (aborted > 0) _log($"aborted {aborted} remote-access socket(s): {reason}");
        return aborted;
    }

    /// <summary>Removes a socket from the live-socket registry.</summary>
    private void UntrackForShutdown(WebSocket socket) => _liveSockets.TryRemove(socket, out _);

    private sealed record SocketOwner(string? UserId, string[] DeviceIds)
    {
        public static SocketOwner None { get; } = new(null, []);
    }

    /// <summary>The daemon's outbound control channel: a long-lived round-trip the daemon holds while remote access is on.</summary>
    public async Task HandleControlAsync(HttpContext context)
    {
        var auth = await AuthenticateAsync(context);
        // Authentication runs before the upgrade, so a bad credential gets a plain 401 and no
        // socket is created.
        if (auth is null) { await RejectHandshakeAsync(context, StatusCodes.Status401Unauthorized); return; }

        var deviceId = auth.Value.DeviceId;
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        await using var authorization = await StartAuthorizationAsync(context, socket, auth.Value.Identity);
        if (authorization is null) return;
        // Tracking starts only after the lease accepted the identity, so a socket rejected there
        // is never registered.
        TrackForShutdown(socket, auth.Value.UserId, deviceId);
        // One control channel per device: a reconnect replaces the older channel, which is then closed.
        var channel = new ControlChannel(socket, auth.Value.UserId);
        ControlChannel? superseded = null;
        // The lookup and the store happen under one lock, so two concurrent reconnects of the same
        // device each see the exact channel they replaced. No older channel is left registered and
        // unclosed.
        lock (_controlGate)
        {
            if (_controlChannels.TryGetValue(deviceId, out superseded))
            {
                _controlChannels[deviceId] = channel;
            }
            else
            {
                _controlChannels.TryAdd(deviceId, channel);
            }
        }
        if (superseded is not null)
        {
            // The close is started after the lock is released and not awaited, so an old peer that
            // never answers cannot hold up this channel's read loop. The superseded handler's read loop
            // then sees the close, and its own finally leaves this new channel in place.
            _ = CloseSupersededChannelAsync(superseded.Socket);
            _log("CONTROL superseded: device " + deviceId + " had an older remote-access channel");
        }
        _log($"CONTROL up: device {deviceId} online for remote access (online devices: {_controlChannels.Count})");
        try
        {
            await RunControlReadLoopAsync(channel, authorization.Token);
        }
        finally
        {
            UntrackForShutdown(socket);
            // Remove ONLY if the slot still holds THIS channel — a replacement may have taken the device over and must stay.
            _controlChannels.TryRemove(new KeyValuePair<string, ControlChannel>(deviceId, channel));
            _log($"CONTROL down: device {deviceId} offline for remote access (online devices: {_controlChannels.Count})");
        }
    }

    /// <summary>
    /// Closes a superseded channel's socket. No-op when the old socket is already down.
    /// </summary>
    internal static async Task CloseSupersededChannelAsync(WebSocket socket)
    {
        try
        {
            // CloseAsync is attempted only in these two states; any other state means the old
            // socket is already closing or gone.
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                await socket.CloseAsync(
                    WebSocketCloseStatus.EndpointUnavailable,
                    "superseded by a newer control channel",
                    CancellationToken.None);
            }
        }
        catch (WebSocketException) { /* already gone */ }
        catch (InvalidOperationException) { /* already closing */ }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Reads the daemon's control messages until the control channel closes. Only <c>Hello</c> and
    /// <c>Ping</c> are acted on; any other type is ignored.
    /// </summary>
    private static async Task RunControlReadLoopAsync(ControlChannel channel, CancellationToken cancellationToken)
    {
        var socket = channel.Socket;
        // The buffer is only a receive chunk. Control messages up to MaxControlTextMessageBytes
        // are reassembled across several 8 KiB reads in ReceiveTextFrameAsync.
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(8192);
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var (closed, text) = await ReceiveTextFrameAsync(socket, buffer, cancellationToken);
                if (closed) break;
                if (text is null) continue;
                var message = TunnelProtocol.Deserialize(text);
                if (message is not null && string.Equals(message.Type, "Hello", StringComparison.OrdinalIgnoreCase))
                {
                    // Each Hello overwrites the account, so the most recent Hello wins. Until one
                    // arrives the value stays null.
                    channel.SshUsername = TunnelProtocol.NormalizeSshUsername(message.SshUsername);
                }
                else if (message is not null && string.Equals(message.Type, "Ping", StringComparison.OrdinalIgnoreCase))
                {
                    // The Pong goes through SendLock, so it can never interleave with a Dial sent
                    // concurrently by an OPEN handler on the same socket.
                    await SendControlAsync(
                        channel,
                        TunnelControlMessage.Pong(),
                        cancellationToken);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the loop.
        }
        catch (WebSocketException)
        {
            // Abrupt drop — same as a clean close from the daemon's side.
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// The client (initiator) asks to dial a target port through the rendezvous. Authenticates the caller,
    /// vets the target (must be a _live_ target daemon bound to the same user), reserves a tunnel slot, then runs
    /// the tunnel until either side closes.
    /// </summary>
    public async Task HandleOpenAsync(HttpContext context, string? target, int? port)
    {
        // Authenticate BEFORE accepting the upgrade so an auth failure is an HTTP 401 (a clean client signal), exactly
        // like the control channel.
        var auth = await AuthenticateAsync(context);
        if (auth is null)
        {
            await RejectHandshakeAsync(context, StatusCodes.Status401Unauthorized);
            return;
        }
        var callerUserId = auth.Value.UserId;

        // A missing target or port is the last plain-HTTP rejection. Every later refusal accepts
        // the upgrade so the client receives a reason string in the close frame.
        if (string.IsNullOrWhiteSpace(target) || port is null)
        {
            _log($"OPEN rejected: bad_request (target={target ?? "—"} port={port?.ToString() ?? "—"})");
            await RejectHandshakeAsync(context, StatusCodes.Status400BadRequest);
            return;
        }

        // The port is checked before the owner lookup, so a disallowed port costs no device-owner
        // resolution.
        if (!TunnelProtocol.IsPortAllowed(port.Value))
        {
            _log($"OPEN rejected: port_not_allowed (caller={callerUserId} target={target} port={port})");
            await CloseAcceptedAsync(context, WebSocketCloseStatus.PolicyViolation, "port_not_allowed");
            return;
        }

        // A foreign or unknown device answers PolicyViolation BEFORE any bytes move.
        var targetOwner = await _resolveDeviceOwner(target);
        // The ownership check runs before the online check, so a device of another account answers
        // device_ownership_mismatch rather than revealing whether it is online.
        if (targetOwner is null || !string.Equals(targetOwner, callerUserId, StringComparison.Ordinal))
        {
            _log($"OPEN rejected: device_ownership_mismatch (caller={callerUserId} target={target} targetOwner={targetOwner ?? "unknown"})");
            await CloseAcceptedAsync(context, WebSocketCloseStatus.PolicyViolation, "device_ownership_mismatch");
            return;
        }

        if (!_controlChannels.TryGetValue(target, out var targetControl))
        {
            _log($"OPEN rejected: target_offline (caller={callerUserId} target={target} port={port}) — no control channel; the target's Remote access is OFF or its remote-listen daemon is not connected");
            await CloseAcceptedAsync(context, WebSocketCloseStatus.PolicyViolation, "target_offline");
            return;
        }

        // The resolved owner and the account the control channel authenticated under can differ,
        // for example after the device changed owner while connected; both must equal the caller.
        if (!string.Equals(targetControl.UserId, callerUserId, StringComparison.Ordinal))
        {
            await CloseAcceptedAsync(context, WebSocketCloseStatus.PolicyViolation, "device_ownership_mismatch");
            return;
        }

        // The slot is reserved only after every other check passes, so a rejected OPEN never holds
        // one. Each successful reserve is paired with exactly one ReleaseTunnel in the finally
        // below.
        var reserveFailure = TryReserveTunnel(callerUserId);
        if (reserveFailure is not null)
        {
            Telemetry.CaptureNotice(
                "Remote-access OPEN refused: " + reserveFailure + ".",
                "server-remote-access",
                ["tunnel-" + reserveFailure]);
            _log($"OPEN rejected: {reserveFailure} (caller={callerUserId} target={target})");
            await CloseAcceptedAsync(context, WebSocketCloseStatus.PolicyViolation, reserveFailure);
            return;
        }

        try
        {
            await RunOpenAsync(context, auth.Value.Identity, callerUserId, target, port.Value, targetControl);
        }
        finally
        {
            ReleaseTunnel(callerUserId);
        }
    }

    /// <summary>
    /// Accepts the initiator, asks the target to dial back, parks until the matching
    /// <c>/v1/tunnel/data/{tunnelId}</c> connect arrives, and byte-pumps the two until either side closes.
    /// </summary>
    private async Task RunOpenAsync(
        HttpContext context,
        AuthAccessValidation identity,
        string callerUserId,
        string target,
        int port,
        ControlChannel targetControl)
    {
        // The "N" format gives 32 hex digits without dashes, which fits as a single path segment
        // in the data URL.
        var tunnelId = Guid.NewGuid().ToString("N");
        using var initiatorSocket = await context.WebSockets.AcceptWebSocketAsync();
        await using var authorization = await StartAuthorizationAsync(context, initiatorSocket, identity);
        if (authorization is null) return;
        // The OPEN socket is tracked under both the caller's device and the target, so revoking
        // either aborts it.
        TrackForShutdown(initiatorSocket, callerUserId, identity.DeviceId, target);
        var pending = new PendingTunnel(target, callerUserId, identity.DeviceId);
        // The entry is registered before the Dial is sent, so a target that dials back immediately
        // still finds it in HandleDataAsync.
        _pendingTunnels[tunnelId] = pending;
        // One line per OPEN so the relay is visible end-to-end (caller → target → tunnel id).
        _log($"tunnel {tunnelId} OPEN created (caller={callerUserId} target={target} port={port})");
        try
        {
            try
            {
                // 1) Dial the target. If the control channel dies between the check above and here, the send throws and we
                //    fail the OPEN cleanly instead of hanging it.
                await SendControlAsync(
                    targetControl,
                    TunnelControlMessage.Dial(tunnelId, port),
                    authorization.Token);
                _log($"tunnel {tunnelId} dial sent to target {target}; awaiting data socket (timeout {DialTimeout.TotalSeconds:0}s)");

                // 2) Wait for the target to dial back, bounded (a daemon that never dials back must not hang this OPEN).
                WebSocket dataSocket;
                // Linked to the lease token, so either lease cancellation or the 15 s DialTimeout
                // ends the wait.
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(authorization.Token))
                {
                    timeout.CancelAfter(DialTimeout);
                    try
                    {
                        dataSocket = await pending.DataSocketReady.Task.WaitAsync(timeout.Token);
                    }
                    catch (OperationCanceledException) when (authorization.Token.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        _log($"tunnel {tunnelId} dial_timeout — target {target} never dialed back within {DialTimeout.TotalSeconds:0}s (remote-listen got the dial but its local connect to 127.0.0.1:{port} or data dial failed)");
                        await CloseSocketAsync(initiatorSocket, WebSocketCloseStatus.EndpointUnavailable, "dial_timeout");
                        return;
                    }
                }

                _log($"tunnel {tunnelId} DATA attached — bridging initiator ↔ target {target}:{port}");

                // 3) Bridge the two sockets until either closes, propagating the close to the peer.
                var report = await PumpAsync(initiatorSocket, dataSocket, authorization.Token, _limits.IdleTimeout);
                _log($"tunnel {tunnelId} DATA session completed {report}");
            }
            catch (OperationCanceledException) when (authorization.Token.IsCancellationRequested)
            {
            }
            catch (Exception ex) when ((ex is WebSocketException or ObjectDisposedException) && targetControl.Socket.State != WebSocketState.Open)
            {
                // The target daemon's control socket has already gone away; tell the initiator instead of
                // dropping it without a close frame.
                try
                {
                    await ForwardCloseAsync(initiatorSocket, WebSocketCloseStatus.EndpointUnavailable, "target_offline");
                }
                catch (Exception ex2) when (ex2 is WebSocketException or OperationCanceledException or InvalidOperationException)
                {
                    // A racing close is normal.
                }
                finally
                {
                    // The abort runs whether or not the close frame went out, so the initiator
                    // socket never lingers half-closed.
                    initiatorSocket.Abort();
                }
            }
        }
        finally
        {
            // Every exit path — success, timeout, or error — frees the pending entry and the client's socket.
            UntrackForShutdown(initiatorSocket);
            // The pending entry is removed before DataSocketReady is cancelled, so a DATA connect
            // arriving after this point either misses the lookup (unknown_tunnel) or loses the
            // TrySetResult race (tunnel_gone). It never attaches to an OPEN that has already
            // ended.
            _pendingTunnels.TryRemove(tunnelId, out _);
            pending.DataSocketReady.TrySetCanceled();
            pending.Completed.TrySetResult();
        }
    }

    /// <summary>The data leg: a target daemon dials back to a pending tunnel to become the byte-pump's far end.</summary>
    public async Task HandleDataAsync(HttpContext context, string? tunnelId)
    {
        var auth = await AuthenticateAsync(context);
        if (auth is null)
        {
            await RejectHandshakeAsync(context, StatusCodes.Status401Unauthorized);
            return;
        }
        var callerDeviceId = auth.Value.DeviceId;

        if (string.IsNullOrWhiteSpace(tunnelId) || !_pendingTunnels.TryGetValue(tunnelId, out var pending))
        {
            // Most common cause: the OPEN already timed out (dial_timeout) before the target produced a data socket.
            _log($"DATA rejected: unknown_tunnel (tunnelId={tunnelId ?? "—"} device={callerDeviceId}) — OPEN may have already timed out");
            await CloseAcceptedAsync(context, WebSocketCloseStatus.PolicyViolation, "unknown_tunnel");
            return;
        }

        // The dialer must be the pending TARGET device AND the same account as the initiator.
        if (!string.Equals(callerDeviceId, pending.TargetDeviceId, StringComparison.Ordinal)
            || !string.Equals(auth.Value.UserId, pending.UserId, StringComparison.Ordinal))
        {
            Telemetry.CaptureNotice(
                "Remote-access DATA identity no longer matches its pending tunnel.",
                "server-remote-access",
                ["tunnel-data-principal-mismatch"]);
            _log($"DATA rejected: device_ownership_mismatch (tunnelId={tunnelId} dialer={callerDeviceId} expected={pending.TargetDeviceId})");
            await CloseAcceptedAsync(context, WebSocketCloseStatus.PolicyViolation, "device_ownership_mismatch");
            return;
        }

        using var dataSocket = await context.WebSockets.AcceptWebSocketAsync();
        await using var authorization = await StartAuthorizationAsync(context, dataSocket, auth.Value.Identity);
        if (authorization is null) return;
        // The DATA socket is tracked under the dialer and the initiator's device, mirroring the
        // OPEN socket's owners.
        TrackForShutdown(dataSocket, auth.Value.UserId, callerDeviceId, pending.InitiatorDeviceId);
        try
        {
            // Only the first successful TrySetResult attaches. It fails when the OPEN handler
            // already cancelled the source on exit, or when another DATA connect for the same
            // tunnel id attached first; either way this socket gets tunnel_gone.
            if (!pending.DataSocketReady.TrySetResult(dataSocket))
            {
                _log($"tunnel {tunnelId} DATA arrived too late — OPEN already gone (dial_timeout/abort)");
                await CloseSocketAsync(dataSocket, WebSocketCloseStatus.EndpointUnavailable, "tunnel_gone");
                return;
            }
            _log($"tunnel {tunnelId} DATA socket matched from device {callerDeviceId}");
            // The pump in the OPEN handler closes both sockets and sets Completed when it ends — wait here so the accepted
            // DATA socket stays owned by this handler for the tunnel's full life.
            await pending.Completed.Task.WaitAsync(authorization.Token);
        }
        catch (OperationCanceledException cancelled)
        {
            _log($"tunnel {tunnelId} DATA handler cancelled exception={cancelled.GetType().Name}:{Core.Diagnostics.Telemetry.ScrubText(cancelled.Message)}");
        }
        finally
        {
            UntrackForShutdown(dataSocket);
        }
    }

    /// <summary>
    /// Receives one complete WebSocket <b>text</b> message (reassembled across <c>EndOfMessage</c> frames) as a string.
    /// Sets <c>closed</c> when the peer sends a Close frame.
    /// </summary>
    /// <remarks>
    /// A complete 64 KiB text message is accepted, while the first fragment or byte beyond it closes with MessageTooBig.
    /// </remarks>
    internal static async Task<(bool Closed, string? Text)> ReceiveTextFrameAsync(
        WebSocket socket, byte[] buffer, CancellationToken cancellationToken)
    {
        using var ms = new MemoryStream();
        WebSocketMessageType? messageType = null;
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close) return (true, null);
            // The message type is fixed by the first frame. Continuation frames of a binary
            // message are drained until EndOfMessage but never buffered.
            messageType ??= result.MessageType;
            if (messageType == WebSocketMessageType.Text)
            {
                // Written as a subtraction against what is already buffered. Example: with 61,440
                // bytes buffered, the room left is 4,096, so a further 8,192-byte read closes the
                // channel, while a message totalling exactly 65,536 bytes is accepted.
                if (result.Count > MaxControlTextMessageBytes - ms.Length)
                {
                    await CloseOversizedControlMessageAsync(socket);
                    // Reported as closed so the read loop stops; the MessageTooBig close frame has
                    // already been sent.
                    return (true, null);
                }
                ms.Write(buffer, 0, result.Count);
            }
        } while (!result.EndOfMessage);

        // A non-text message on the control channel is ignored (the caller keeps reading); signal "not closed, no text".
        if (messageType != WebSocketMessageType.Text) return (false, null);
        // GetBuffer avoids a copy, and only Length bytes are decoded because the buffer's capacity
        // can exceed them. Invalid UTF-8 decodes to replacement characters rather than throwing.
        return (false, Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length));
    }

    /// <summary>
    /// Atomically reserves one global and one per-account tunnel slot; returns the refusal reason, or
    /// <see langword="null"/> when reserved.
    /// </summary>
    private string? TryReserveTunnel(string userId)
    {
        lock (_tunnelCountGate)
        {
            // The global limit is checked first, so when both limits are reached the refusal
            // reason is tunnel_limit_global.
            if (_tunnelsGlobal >= _limits.MaxTunnelsGlobal) return "tunnel_limit_global";
            _tunnelsPerAccount.TryGetValue(userId, out var accountTunnels);
            if (accountTunnels >= _limits.MaxTunnelsPerAccount) return "tunnel_limit_account";
            // Both counters change only after both checks pass, so a refusal leaves them
            // untouched.
            _tunnelsPerAccount[userId] = accountTunnels + 1;
            _tunnelsGlobal++;
            return null;
        }
    }

    /// <summary>Releases one reserved tunnel slot once its OPEN has finished.</summary>
    private void ReleaseTunnel(string userId)
    {
        lock (_tunnelCountGate)
        {
            _tunnelsGlobal--;
            // Example: a count of 2 becomes 1, while a count of 1 removes the entry, so the
            // dictionary holds only accounts with open tunnels.
            if (_tunnelsPerAccount.TryGetValue(userId, out var accountTunnels) && accountTunnels > 1)
            {
                _tunnelsPerAccount[userId] = accountTunnels - 1;
            }
            else
            {
                _tunnelsPerAccount.Remove(userId);
            }
        }
    }

    /// <summary>
    /// Copies WebSocket messages in one direction and records the first true completion so the report never
    /// describes a losing side after the other has already finished.
    /// </summary>
    private static async Task CopyOneDirectionAsync(
        WebSocket from,
        WebSocket to,
        CancellationTokenSource pipeCts,
        TunnelPumpReport report,
        string direction,
        string sourceSide)
    {
        // The pump buffer reuses the 64 KiB control limit. A larger message is forwarded in
        // pieces, and each piece carries its own EndOfMessage, so message boundaries are preserved
        // on the far side.
        var buffer = ArrayPool<byte>.Shared.Rent(MaxControlTextMessageBytes);
        // Stays "cancelled" when the loop exits because the other direction or the idle watch
        // cancelled the pipe.
        var completionKind = "cancelled";
        Exception? completionException = null;
        var closeStatus = default(WebSocketCloseStatus?);
        string? closeReason = null;
        try
        {
            while (!pipeCts.IsCancellationRequested)
            {
                var result = await from.ReceiveAsync(new ArraySegment<byte>(buffer), pipeCts.Token)
                    .ConfigureAwait(false);
                // Close frames also count as reads, so the idle watch measures any inbound
                // activity.
                report.NoteSuccessfulRead();
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    completionKind = "websocket_close";
                    closeStatus = result.CloseStatus ?? from.CloseStatus;
                    closeReason = result.CloseStatusDescription ?? from.CloseStatusDescription;
                    await ForwardCloseAsync(
                        to,
                        closeStatus ?? WebSocketCloseStatus.NormalClosure,
                        closeReason ?? "peer closed").ConfigureAwait(false);
                    return;
                }
                // A text frame ends this direction without being forwarded. The finally then
                // cancels the pipe, which ends the opposite direction too.
                if (result.MessageType != WebSocketMessageType.Binary)
                {
                    // Only binary frames are relayed; SSH bytes remain opaque to the broker.
                    completionKind = "invalid_frame_type";
                    completionException = new InvalidDataException(
                        $"DATA WebSocket received {result.MessageType}; only binary frames are allowed.");
                    return;
                }
                if (to.State != WebSocketState.Open)
                {
                    completionKind = "destination_not_open";
                    closeStatus = to.CloseStatus;
                    closeReason = to.CloseStatusDescription;
                    return;
                }
                // Only the received bytes are forwarded, never the rest of the pooled buffer.
                await to.SendAsync(
                    new ArraySegment<byte>(buffer, 0, result.Count),
                    WebSocketMessageType.Binary,
                    result.EndOfMessage,
                    pipeCts.Token).ConfigureAwait(false);
                report.NoteSuccessfulWrite();
                report.AddBytes(direction, result.Count);
            }
        }
        catch (OperationCanceledException ex)
        {
            completionException = ex;
        }
        catch (Exception ex)
        {
            completionKind = "fault";
            completionException = ex;
        }
        finally
        {
            // NoteCompletion is first-wins, so the direction that finishes first is recorded. The
            // other direction's later "cancelled" result is ignored.
            report.NoteCompletion(
                direction,
                sourceSide,
                completionKind,
                completionException,
                closeStatus ?? from.CloseStatus,
                closeReason ?? from.CloseStatusDescription);
            ArrayPool<byte>.Shared.Return(buffer);
            try
            {
                // Cancelling here is what stops the opposite direction and the idle watch once one
                // side ends.
                pipeCts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The complete pump normally cancels after recording this side's result.
            }
        }
    }

    /// <summary>Attempts a bounded close-frame handoff.</summary>
    private static async Task ForwardCloseAsync(
        WebSocket socket, WebSocketCloseStatus status, string reason)
    {
        // Only an Open socket gets a close frame; a CloseReceived or closed socket is left alone.
        // CloseOutputAsync does not wait for the peer's reply, and the 2 s timeout bounds a
        // stalled send.
        if (socket.State != WebSocketState.Open) return;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        await socket.CloseOutputAsync(status, reason, timeout.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts the connection lease that keeps re-validating the accepted WebSocket's principal. Uses the session
    /// validator when configured, otherwise re-validates the bearer token against the original identity.
    /// </summary>
    private Task<TunnelConnectionLease> StartAuthorizationAsync(
        HttpContext context,
        WebSocket socket,
        AuthAccessValidation identity)
    {
        // The bearer is captured at accept time. When no session validator is configured, every
        // lease check re-validates this same token.
        var bearer = ReadBearerToken(context.Request);
        return TunnelConnectionLease.StartAsync(
            socket,
            async cancellationToken =>
            {
                if (_validateSession is not null)
                {
                    return await _validateSession(identity, DateTimeOffset.UtcNow, cancellationToken);
                }
                // Every caller reaches this point only after AuthenticateAsync accepted a
                // non-blank bearer. The validator takes no token, so WaitAsync stops the wait but
                // not the validation call itself.
                var revalidated = await _validateToken(bearer!, DateTimeOffset.UtcNow).WaitAsync(cancellationToken);
                // A still-valid token now bound to a different device, user or session fails the
                // lease, not just an expired or revoked one.
                return revalidated is not null
                    && !revalidated.DeviceRevoked
                    && string.Equals(revalidated.DeviceId, identity.DeviceId, StringComparison.Ordinal)
                    && string.Equals(revalidated.UserId, identity.UserId, StringComparison.Ordinal)
                    && string.Equals(revalidated.SessionId, identity.SessionId, StringComparison.Ordinal);
            },
            context.RequestAborted,
            _leaseTiming);
    }

    /// <summary>
    /// Authenticate a tunnel caller: a live bearer access token whose device matches the <c>X-Device-Id</c> header.
    /// Returns the live device identifiers when the credential is valid, otherwise <c>null</c>.
    /// </summary>
    private async Task<(string DeviceId, string UserId, AuthAccessValidation Identity)?> AuthenticateAsync(HttpContext context)
    {
        var raw = ReadBearerToken(context.Request);
        if (string.IsNullOrWhiteSpace(raw)) return null;

        // Only the first X-Device-Id value is used. It must match the token's device exactly
        // (ordinal comparison).
        var headerDeviceId = context.Request.Headers["X-Device-Id"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(headerDeviceId)) return null;

        var access = await _validateToken(raw, DateTimeOffset.UtcNow);
        if (access is null || access.DeviceRevoked)
        {
            return null;
        }

        return string.Equals(access.DeviceId, headerDeviceId, StringComparison.Ordinal)
            ? (DeviceId: access.DeviceId, UserId: access.UserId, Identity: access)
            : null;
    }

    /// <summary>Extracts the bearer token from the <c>Authorization: Bearer &lt;token&gt;</c> header, if present.</summary>
    private static string? ReadBearerToken(HttpRequest request)
    {
        var header = request.Headers.Authorization.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(header)) return null;
        const string prefix = "Bearer ";
        // The scheme match ignores case but needs a single space after "Bearer". "Bearer" followed
        // only by whitespace yields an empty string, which AuthenticateAsync rejects.
        return !header.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? null
            : header[prefix.Length..].Trim();
    }

    /// <summary>Serializes and sends one control message to a daemon's control channel, under the SendLock.</summary>
    private static async Task SendControlAsync(
        ControlChannel channel,
        TunnelControlMessage message,
        CancellationToken cancellationToken)
    {
        // Serialization happens before the lock is taken, so the lock is held only for the send
        // itself.
        var json = TunnelProtocol.Serialize(message);
        var bytes = Encoding.UTF8.GetBytes(json);
        // A SemaphoreSlim is used because the send is awaited. A WebSocket allows only one
        // outstanding send, and several OPEN handlers plus the Pong reply can target one channel.
        await channel.SendLock.WaitAsync(cancellationToken);
        try
        {
            // When the socket is not Open the message is skipped without an error. A socket that
            // fails during the send still throws.
            if (channel.Socket.State == WebSocketState.Open)
            {
                await channel.Socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellationToken);
            }
        }
        finally
        {
            channel.SendLock.Release();
        }
    }

    /// <summary>Bridges bytes both ways until either WebSocket closes, then propagates a graceful close to the other.</summary>
    internal static async Task<TunnelPumpReport> PumpAsync(
        WebSocket initiator,
        WebSocket target,
        CancellationToken cancellationToken,
        TimeSpan? idleTimeout = null)
    {
        using var pipeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var report = new TunnelPumpReport();
        // A null, zero or negative idle timeout disables the watch.
        var idleWatch = idleTimeout is { } idle && idle > TimeSpan.Zero
            ? WatchIdleAsync(report, pipeCts, idle)
            : Task.CompletedTask;
        try
        {
            var initiatorToTarget = CopyOneDirectionAsync(
                initiator, target, pipeCts, report, "initiator→target", "initiator");
            var targetToInitiator = CopyOneDirectionAsync(
                target, initiator, pipeCts, report, "target→initiator", "target");
            // CopyOneDirectionAsync catches every exception itself, so this WhenAll completes once
            // both directions have recorded their outcome.
            await Task.WhenAll(initiatorToTarget, targetToInitiator).ConfigureAwait(false);
        }
        finally
        {
            try
            {
                pipeCts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Already finished; keep the original completion report.
            }
            // The idle watch is awaited before Complete, so the duration covers its final tick as
            // well.
            await idleWatch.ConfigureAwait(false);
            report.Complete();
        }
        return report;
    }

    /// <summary>Cancels the bridge once no message has been read for the idle period.</summary>
    private static async Task WatchIdleAsync(
        TunnelPumpReport report, CancellationTokenSource pipeCts, TimeSpan idle)
    {
        var startedAt = DateTimeOffset.UtcNow;
        // Check a quarter of the idle period, bounded to 50 ms .. 30 s.
        var tick = TimeSpan.FromTicks(Math.Clamp(
            idle.Ticks / 4, TimeSpan.FromMilliseconds(50).Ticks, TimeSpan.FromSeconds(30).Ticks));
        try
        {
            while (!pipeCts.IsCancellationRequested)
            {
                await Task.Delay(tick, pipeCts.Token).ConfigureAwait(false);
                // Before the first read, idleness is counted from when the watch started.
                var lastSuccessfulRead = report.LastSuccessfulReadAtUtc ?? startedAt;
                if (DateTimeOffset.UtcNow - lastSuccessfulRead < idle) continue;

                // Recorded before cancelling, so idle_timeout wins the first-completion record
                // over the directions' resulting "cancelled" results.
                report.NoteCompletion("both", "relay", "idle_timeout", null, null, null);
                pipeCts.Cancel();
                return;
            }
        }
        catch (OperationCanceledException)
        {
            // Either side finished first; no idle condition to report.
        }
        catch (ObjectDisposedException)
        {
            // The linked token source already finished; no separate cancellation is needed.
        }
    }

    /// <summary>Closes a socket gracefully (Close frame), ignoring an already-closing/closed socket.</summary>
    private static async Task CloseSocketAsync(WebSocket socket, WebSocketCloseStatus status, string reason)
    {
        if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
        {
            try { await socket.CloseAsync(status, reason, CancellationToken.None); }
            catch (WebSocketException) { }
            catch (OperationCanceledException) { }
        }
    }

    /// <summary>
    /// Closes with MessageTooBig for a too-large control message, without echoing any of the peer's data.
    /// </summary>
    private static async Task CloseOversizedControlMessageAsync(WebSocket socket)
    {
        // The close carries only a fixed description, and CloseOutputAsync does not wait for the
        // peer's own close frame.
        if (socket.State is not (WebSocketState.Open or WebSocketState.CloseReceived)) return;
        try
        {
            await socket.CloseOutputAsync(
                WebSocketCloseStatus.MessageTooBig,
                "control_message_too_large",
                CancellationToken.None);
        }
        catch (WebSocketException) { }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Accepts the WebSocket upgrade (so a clean Close frame can be sent) and immediately closes with the given
    /// status. Used when the handshake itself is well-formed HTTP but the request is not authorized for a tunnel.
    /// </summary>
    private static async Task CloseAcceptedAsync(HttpContext context, WebSocketCloseStatus status, string reason)
    {
        // The upgrade is accepted only so the reason string can travel in a close frame; the
        // socket is disposed right after.
        var socket = await context.WebSockets.AcceptWebSocketAsync();
        using (socket)
        {
            await CloseSocketAsync(socket, status, reason);
        }
    }

    /// <summary>Responds to a tunnel endpoint request with a plain HTTP status (401/400).</summary>
    private static Task RejectHandshakeAsync(HttpContext context, int statusCode)
    {
        // Only the status code is set. The upgrade is never accepted, so the client sees an
        // ordinary HTTP response.
        context.Response.StatusCode = statusCode;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Outcome of one bridged tunnel: byte counts per direction, the first side to finish and why, and timings.
    /// </summary>
    internal sealed class TunnelPumpReport
    {
        private readonly long _startedTimestamp = Stopwatch.GetTimestamp();
        private readonly object _gate = new();
        private long _completedTimestamp;
        /// <summary>
        /// Zero means "never"; ReadTimestamp maps it to null, and no real UtcNow reading has zero
        /// ticks.
        /// </summary>
        private long _lastSuccessfulReadUtcTicks;
        private long _lastSuccessfulWriteUtcTicks;

        /// <summary>
        /// Public fields rather than properties so Interlocked.Add can take them by ref.
        /// </summary>
        public long InitiatorToTargetBytes;
        public long TargetToInitiatorBytes;

        public string? FirstCompletionDirection { get; private set; }

        public string? FirstCompletionSide { get; private set; }

        public string? FirstCompletionKind { get; private set; }

        public string? ExceptionType { get; private set; }

        public string? ExceptionMessage { get; private set; }

        public WebSocketCloseStatus? CloseStatus { get; private set; }

        public string? CloseReason { get; private set; }

        public TimeSpan Duration
        {
            get
            {
                var completed = Volatile.Read(ref _completedTimestamp);
                // Before Complete is called, the duration runs up to now.
                return Stopwatch.GetElapsedTime(_startedTimestamp, completed != 0 ? completed : Stopwatch.GetTimestamp());
            }
        }

        public DateTimeOffset? LastSuccessfulReadAtUtc => ReadTimestamp(Volatile.Read(ref _lastSuccessfulReadUtcTicks));

        public DateTimeOffset? LastSuccessfulWriteAtUtc => ReadTimestamp(Volatile.Read(ref _lastSuccessfulWriteUtcTicks));

        public void AddBytes(string direction, int count)
        {
            // Any direction string other than exactly "initiator→target" is counted as
            // target→initiator.
            if (string.Equals(direction, "initiator→target", StringComparison.Ordinal))
            {
                Interlocked.Add(ref InitiatorToTargetBytes, count);
                return;
            }
            Interlocked.Add(ref TargetToInitiatorBytes, count);
        }

        public void NoteSuccessfulRead() =>
            Interlocked.Exchange(ref _lastSuccessfulReadUtcTicks, DateTime.UtcNow.Ticks);

        public void NoteSuccessfulWrite() =>
            Interlocked.Exchange(ref _lastSuccessfulWriteUtcTicks, DateTime.UtcNow.Ticks);

        /// <summary>Records the first completion only; later calls are ignored.</summary>
        public void NoteCompletion(
            string direction,
            string side,
            string kind,
            Exception? exception,
            WebSocketCloseStatus? closeStatus,
            string? closeReason)
        {
            lock (_gate)
            {
                if (FirstCompletionDirection is not null) return;
                FirstCompletionDirection = direction;
                FirstCompletionSide = side;
                FirstCompletionKind = kind;
                ExceptionType = exception?.GetType().Name;
                ExceptionMessage = exception is null ? null : Telemetry.ScrubText(exception.Message);
                CloseStatus = closeStatus;
                CloseReason = Telemetry.ScrubText(closeReason);
            }
        }

        public void Complete() =>
            Interlocked.CompareExchange(ref _completedTimestamp, Stopwatch.GetTimestamp(), 0);

        public override string ToString() =>
            $"durationMs={Duration.TotalMilliseconds:0} " +
            $"initiator→target={InitiatorToTargetBytes}B target→initiator={TargetToInitiatorBytes}B " +
            $"firstSide={FirstCompletionSide ?? "unknown"} " +
            $"firstDirection={FirstCompletionDirection ?? "unknown"} " +
            $"firstKind={FirstCompletionKind ?? "unknown"} " +
            $"exceptionType={ExceptionType ?? "none"} " +
            $"exceptionMessage=\"{ExceptionMessage ?? "none"}\" " +
            $"closeStatus={CloseStatus?.ToString() ?? "none"} " +
            $"closeReason=\"{CloseReason ?? "none"}\" " +
            $"lastReadUtc={FormatTimestamp(LastSuccessfulReadAtUtc)} " +
            $"lastWriteUtc={FormatTimestamp(LastSuccessfulWriteAtUtc)}";

        private static DateTimeOffset? ReadTimestamp(long ticks) =>
            ticks != 0 ? new DateTimeOffset(new DateTime(ticks, DateTimeKind.Utc)) : null;

        private static string FormatTimestamp(DateTimeOffset? value) =>
            value?.ToString("O", CultureInfo.InvariantCulture) ?? "none";
    }

    /// <summary>The daemon's outbound control channel.</summary>
    private sealed class ControlChannel
    {
        public ControlChannel(WebSocket socket, string userId)
        {
            UserId = userId;
            Socket = socket;
            // One permit, so only one send runs on this socket at a time.
            SendLock = new SemaphoreSlim(1, 1);
        }

        /// <summary>Owning user id. Targets match on this.</summary>
        public string UserId { get; }

        public WebSocket Socket { get; }

        public SemaphoreSlim SendLock { get; }

        /// <summary>
        /// The daemon's advertised SSH account, set by the channel's <c>Hello</c> (null until that arrives).
        /// </summary>
        public string? SshUsername { get; set; }
    }

    /// <summary>
    /// A tunnel the broker has accepted from a client but not yet matched to its target's data connection.
    /// The OPEN socket parks on <see cref="DataSocketReady"/> until the target dials back to attach.
    /// </summary>
    private sealed class PendingTunnel
    {
        public PendingTunnel(string targetDeviceId, string userId, string initiatorDeviceId)
        {
            TargetDeviceId = targetDeviceId;
            UserId = userId;
            InitiatorDeviceId = initiatorDeviceId;
        }

        public string TargetDeviceId { get; }

        public string InitiatorDeviceId { get; }

        /// <summary>Credential owner used for both the dial target and later DATA attach.</summary>
        public string UserId { get; }

        /// <summary>Resolved by the matching data connect and awaited by the OPEN handler.</summary>
        public TaskCompletionSource<WebSocket> DataSocketReady { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>Set when the byte-pump ends so the DATA handler can return and release its socket.</summary>
        public TaskCompletionSource Completed { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>Resolves a device id → its owner's <c>UserId</c>, or <c>null</c> when the device does not exist.</summary>
    public delegate Task<string?> ResolveDeviceOwnerDelegate(string deviceId);

    /// <summary>Validates a raw bearer credential to its live device/principal identity, or <c>null</c> if invalid.</summary>
    public delegate Task<AuthAccessValidation?> ValidateTokenDelegate(string accessToken, DateTimeOffset nowUtc);

    /// <summary>
    /// Re-validates a bound access/session identity at accept and during an accepted session.
    /// </summary>
    public delegate Task<bool> ValidateSessionDelegate(
        AuthAccessValidation identity,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken);
}
