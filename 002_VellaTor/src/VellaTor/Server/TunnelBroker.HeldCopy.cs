/*
 * Brokers remote-access tunnels between devices of the same user over three WebSocket endpoints.
 * Each handler first checks the bearer token against the X-Device-Id header. It then accepts the
 * socket and wraps it in a TunnelConnectionLease, whose callback re-validates the identity and
 * whose Token ends the handler's waits and reads. HandleControlAsync registers one ControlChannel
 * per device in _controlChannels. HandleOpenAsync stores a PendingTunnel under a fresh id, sends a
 * Dial over the target's channel and waits on DataSocketReady. HandleDataAsync completes that
 * source with the target's socket and holds it open until Completed, while the OPEN handler runs
 * PumpAsync; sockets past authorization sit in _liveSockets until their handler ends.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Http;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.RemoteAccess;

namespace VellaTor.Server;

/// <summary>
/// Server-side remote-access tunnel broker. Routes a TCP pipe through
/// two outbound WebSockets (rendezvous NAT traversal — neither end ever listens):
///
/// - <b>Control</b> (<c>/tunneling/control</c>): each Desktop keeps a control channel open
///   while it is reachable for remote access. The device id is derived from the bearer
///   token, so a device can only ever become reachable as itself. The newer channel wins.
/// - <b>Open</b> (<c>/tunneling/open</c>): an initiator asks to reach a target on an
///   allowed port, the broker sends a dial over the target's control channel, and the
///   target dials back on <c>/tunneling/data?tunnelId=…</c>.
///
/// The initiator must have the same authenticated user id as the target's owner.
/// Control sockets that disconnect are removed from routing so the device reads as offline.
/// </summary>
internal sealed class TunnelBroker(TunnelBroker.ValidateTokenDelegate validateToken, TunnelBroker.ResolveDeviceOwnerDelegate resolveDeviceOwner, Action<string>? log = null, TunnelBroker.ValidateSessionDelegate? validateSession = null)
{
    /// <summary>
    /// Returns the token's validation, or null. AuthenticateAsync treats null, like a revoked
    /// device, as a failed login.
    /// </summary>
    public delegate Task<AuthAccessValidation?> ValidateTokenDelegate(string accessToken, DateTimeOffset nowUtc);

    /// <summary>
    /// Optional re-check used by StartAuthorizationAsync. When it is supplied, the lease calls it
    /// with the stored identity instead of re-validating the bearer token.
    /// </summary>
    public delegate Task<bool> ValidateSessionDelegate(
        AuthAccessValidation identity,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken);

    /// <summary>Resolve the owning user id of a device id, or null when unknown.</summary>
    public delegate Task<string?> ResolveDeviceOwnerDelegate(string deviceId);

    /// <summary>
    /// Null when no session validator was passed, which sends StartAuthorizationAsync down the
    /// token path.
    /// </summary>
    private readonly ValidateSessionDelegate? _validateSession = validateSession;
    private readonly ValidateTokenDelegate _validateToken = validateToken;
    private readonly ResolveDeviceOwnerDelegate _resolveDeviceOwner = resolveDeviceOwner;
    /// <summary>
    /// A missing logger becomes a no-op, so every _log call can skip a null check.
    /// </summary>
    private readonly Action<string> _log = log ?? (static _ => { });
    /// <summary>
    /// Device id mapped to its current control channel; presence here is what IsDeviceOnline
    /// reports. Replacement happens under _controlGate, and removal uses the key-value overload so
    /// only the exact channel instance is removed.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, ControlChannel> _controlChannels = new(StringComparer.Ordinal);
    /// <summary>
    /// Serializes the look-up-then-replace in HandleControlAsync, so two control connections for
    /// one device each see a consistent previous entry and exactly one of them ends up registered.
    /// </summary>
    private readonly object _controlGate = new();
    /// <summary>
    /// Tunnel id mapped to its pairing state: added by HandleOpenAsync before the Dial, looked up
    /// by HandleDataAsync, removed in HandleOpenAsync's finally.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, PendingTunnel> _pendingTunnels = new(StringComparer.Ordinal);
    /// <summary>
    /// Used as a concurrent set of accepted sockets; the byte value carries nothing.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<WebSocket, byte> _liveSockets = new();
    // How long an OPEN waits for the target to pair its DATA socket before the initiator is failed.
    private static readonly TimeSpan DialTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Caps a reassembled control text message at 64 KiB (65,536 bytes). CopyOneDirectionAsync also
    /// uses it as the size requested for its pooled copy buffer.
    /// </summary>
    internal const int MaxControlTextMessageBytes = 64 * 1024;

    /// <summary>
    /// Shared by both copy directions of one tunnel. Byte counters and timestamps are updated with
    /// Interlocked, the first-completion fields under _gate, and timestamp fields use 0 as "not
    /// yet".
    /// </summary>
    internal sealed class TunnelPumpReport
    {
        /// <summary>
        /// Stopwatch ticks, so Duration measures monotonic elapsed time rather than wall-clock
        /// time.
        /// </summary>
        private readonly long _startedTimestamp = Stopwatch.GetTimestamp();
        private readonly object _gate = new();
        /// <summary>
        /// Stays 0 until Complete runs.
        /// </summary>
        private long _completedTimestamp;
        /// <summary>
        /// DateTime.UtcNow ticks of the latest read and write; 0 means none yet.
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

        /// <summary>
        /// While the pump runs (completed still 0) this measures up to now; after Complete it is
        /// fixed at the completion time.
        /// </summary>
        public TimeSpan Duration
        {
            get
            {
                var started = _startedTimestamp;
                var completed = Volatile.Read(in _completedTimestamp);
                return Stopwatch.GetElapsedTime(started, completed == 0 ? Stopwatch.GetTimestamp() : completed);
            }
        }

        public DateTimeOffset? LastSuccessfulReadAtUtc => ReadTimestamp(Volatile.Read(in _lastSuccessfulReadUtcTicks));
        public DateTimeOffset? LastSuccessfulWriteAtUtc => ReadTimestamp(Volatile.Read(in _lastSuccessfulWriteUtcTicks));

        /// <summary>
        /// Only the exact string "initiator→target" counts toward InitiatorToTargetBytes; any other
        /// direction string, including a misspelling, is added to TargetToInitiatorBytes.
        /// </summary>
        public void AddBytes(string direction, int count)
        {
            if (string.Equals(direction, "initiator→target", StringComparison.Ordinal))
            {
                Interlocked.Add(ref InitiatorToTargetBytes, count);
                return;
            }
            Interlocked.Add(ref TargetToInitiatorBytes, count);
        }

        public void NoteSuccessfulRead()
        {
            Interlocked.Exchange(ref _lastSuccessfulReadUtcTicks, DateTime.UtcNow.Ticks);
        }

        public void NoteSuccessfulWrite()
        {
            Interlocked.Exchange(ref _lastSuccessfulWriteUtcTicks, DateTime.UtcNow.Ticks);
        }

        /// <summary>
        /// Only the first caller is recorded, so the report describes whichever direction ended
        /// first and why; the second direction's call returns without changing anything. Exception
        /// and close texts are passed through Telemetry.ScrubText before they are stored.
        /// </summary>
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
                if (FirstCompletionDirection is not null)
                {
                    return;
                }
                FirstCompletionDirection = direction;
                FirstCompletionSide = side;
                FirstCompletionKind = kind;
                ExceptionType = exception?.GetType().Name;
                ExceptionMessage = exception is null ? null : Telemetry.ScrubText(exception.Message);
                CloseStatus = closeStatus;
                CloseReason = Telemetry.ScrubText(closeReason);
            }
        }

        /// <summary>
        /// CompareExchange writes only while the field is still 0, so a second Complete call leaves
        /// the first end time in place.
        /// </summary>
        public void Complete()
        {
            Interlocked.CompareExchange(ref _completedTimestamp, Stopwatch.GetTimestamp(), 0);
        }

        /// <summary>
        /// Produces one key=value log line; missing values print as "unknown" or "none" so each key
        /// is always present.
        /// </summary>
        public override string ToString()
        {
            return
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
        }

        /// <summary>
        /// Maps the 0 sentinel to null; any other value is read back as UTC ticks.
        /// </summary>
        private static DateTimeOffset? ReadTimestamp(long ticks)
        {
            return ticks == 0 ? null : new DateTimeOffset(new DateTime(ticks, DateTimeKind.Utc));
        }

        private static string FormatTimestamp(DateTimeOffset? value)
        {
            // "O" is the round-trip ISO 8601 format, written with the invariant culture.
            return value?.ToString("O", CultureInfo.InvariantCulture) ?? "none";
        }
    }

    /// <summary>
    /// Reports only whether a control channel is registered for the id; it checks neither owner nor
    /// caller.
    /// </summary>
    public bool IsDeviceOnline(string deviceId) => _controlChannels.ContainsKey(deviceId);

    /// <summary>
    /// Gives 401 on failed auth and 400 on a blank target. It gives 404 both for an unknown device
    /// and for one owned by another user, so the two cases look the same to the caller.
    /// </summary>
    public async Task<IResult> GetTargetInfoAsync(HttpContext context, string target)
    {
        var auth = await AuthenticateAsync(context);
        if (!auth.HasValue)
        {
            return Results.Unauthorized();
        }

        if (string.IsNullOrWhiteSpace(target))
        {
            return Results.BadRequest();
        }

        var ownerId = await _resolveDeviceOwner(target);
        if (ownerId is null || !string.Equals(ownerId, auth.Value.UserId, StringComparison.Ordinal))
        {
            return Results.NotFound();
        }
        // Online only when a channel exists and was registered by the same user. SshUsername is
        // whatever the last Hello announced, and may be null.
        return _controlChannels.TryGetValue(target, out var channel) &&
               string.Equals(channel.UserId, auth.Value.UserId, StringComparison.Ordinal)
            ? Results.Ok(new { isOnline = true, sshUsername = channel.SshUsername })
            : Results.Ok(new { isOnline = false, sshUsername = (string?)null });
    }

    /// <summary>
    /// Graceful-shutdown helper: abort every control/data socket this broker has accepted
    /// so the peers see the connection drop right away instead of waiting for a timeout.
    /// Abort, not close: synchronous, and it tears down the TCP connection right now.
    /// Returns how many were aborted
    /// </summary>
    internal int AbortForShutdown()
    {
        // Counts only sockets whose Abort returned without an exception. ConcurrentDictionary.Keys
        // is a snapshot, so handlers untracking sockets during the loop do not disturb it.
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
                // Lost a race with the socket's own handler finishing - it's gone either way.
            }
        }
        return aborted;
    }

    /// <summary>Adds a just-upgraded socket to the shutdown abort list.</summary>
    internal void TrackForShutdown(WebSocket socket) => _liveSockets.TryAdd(socket, 0);

    private void UntrackForShutdown(WebSocket socket) => _liveSockets.TryRemove(socket, out _);

    /// <summary>
    /// A Desktop's lifetime control channel. The device id is derived from its valid
    /// bearer so a device can never claim another device's name.
    /// </summary>
    public async Task HandleControlAsync(HttpContext context)
    {
        // Authentication runs before the upgrade so a failure is a plain HTTP 401 and no socket is
        // accepted.
        var auth = await AuthenticateAsync(context);
        if (!auth.HasValue)
        {
            await RejectHandshakeAsync(context, StatusCodes.Status401Unauthorized);
            return;
        }

        // The device id comes from the validated token, which AuthenticateAsync has already
        // matched against the header.
        var (deviceId, callerUserId, identity) = auth.Value;
        // Disposed when this handler returns, after the finally below has unregistered it.
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        await using var authorization = await StartAuthorizationAsync(context, socket, identity);
        // A null lease means authorization could not start; the device is never registered.
        if (authorization is null)
        {
            return;
        }
        TrackForShutdown(socket);
        var channel = new ControlChannel(socket, callerUserId);
        ControlChannel? superseded = null;
        lock (_controlGate)
        {
            if (_controlChannels.TryGetValue(deviceId, out var existing))
            {
                // The new channel replaces the old one inside the lock. The old one is only
                // remembered here and closed below, because a lock body cannot await.
                _controlChannels[deviceId] = channel;
                superseded = existing;
            }
            else
            {
                _controlChannels.TryAdd(deviceId, channel);
            }
        }

        if (superseded is not null)
        {
            // A second control socket for the same device supersedes the first: its owner
            // was silently replaced, and without an explicit close the superseded client
            // never notices the swap.
            await CloseSupersededChannelAsync(superseded.Socket);
            _log($"CONTROL superseded: device {deviceId} had an older remote-access channel");
        }
        _log($"CONTROL up: device {deviceId} online for remote access (online devices: {_controlChannels.Count})");
        try
        {
            // Returns on a close frame, a WebSocket error or lease cancellation. Each of these
            // reaches the finally that takes the device offline.
            await RunControlReadLoopAsync(channel, authorization.Token);
        }
        finally
        {
            UntrackForShutdown(socket);
            // Removes the entry only if it still maps to this channel. When a newer connection has
            // superseded this one, the newer channel stays registered.
            _controlChannels.TryRemove(new KeyValuePair<string, ControlChannel>(deviceId, channel));
            // After this, a concurrent SendControlAsync on this channel fails with
            // ObjectDisposedException; HandleOpenAsync reports that as target_offline once the
            // control socket is no longer open.
            channel.SendLock.Dispose();
            _log($"CONTROL down: device {deviceId} offline for remote access (online devices: {_controlChannels.Count})");
        }
    }

    /// <summary>
    /// Closes a superseded control channel with an explicit WebSocket close frame.
    /// Defensive against the peer already being gone.
    /// </summary>
    internal static async Task CloseSupersededChannelAsync(WebSocket socket)
    {
        try
        {
            // A close frame can only be sent from Open or CloseReceived. CloseOutputAsync sends it
            // without waiting for the peer's reply.
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                await socket.CloseOutputAsync(
                    WebSocketCloseStatus.EndpointUnavailable,
                    "superseded by a newer control channel",
                    CancellationToken.None);
            }
        }
        catch (WebSocketException)
        {
            // Peer already gone.
        }
        catch (InvalidOperationException)
        {
            // Closed concurrently.
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Reads the control socket to notice it dropped, records the SSH username a hello
    /// announces and answers client pings with a pong.
    /// </summary>
    private static async Task RunControlReadLoopAsync(ControlChannel channel, CancellationToken cancellationToken)
    {
        var socket = channel.Socket;
        // The 8 KiB buffer only limits one receive. ReceiveTextFrameAsync joins fragments up to
        // MaxControlTextMessageBytes.
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(8192);
        try
        {
            // Ends once the state leaves Open, for example after an oversized message made
            // ReceiveTextFrameAsync send a close.
            while (socket.State == WebSocketState.Open)
            {
                var (closed, text) = await ReceiveTextFrameAsync(socket, buffer, cancellationToken);
                if (closed)
                {
                    break;
                }
                // A null text is a non-text message that was read and discarded.
                if (text is null)
                {
                    continue;
                }
                // Messages that fail to deserialize, and types other than Hello and Ping, are
                // ignored without closing the channel.
                var message = TunnelProtocol.Deserialize(text);
                if (message is not null &&
                    string.Equals(message.Type, "Hello", StringComparison.OrdinalIgnoreCase))
                {
                    // Each Hello overwrites the stored username with its normalized value.
                    channel.SshUsername = TunnelProtocol.NormalizeSshUsername(message.SshUsername);
                }
                else if (message is not null &&
                    string.Equals(message.Type, "Ping", StringComparison.OrdinalIgnoreCase))
                {
                    // Goes through SendLock, so a Pong can't interleave with a Dial that
                    // HandleOpenAsync sends on the same socket.
                    await SendControlAsync(channel, TunnelControlMessage.Pong(), cancellationToken);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Route is closing because auth/revocation/connection shutdown killed it.
        }
        catch (WebSocketException)
        {
            // Abrupt peer drop; finally removes the online mark.
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Pairs an initiator's <c>/tunneling/open</c> with a registered target, then bridges
    /// the two until either end closes.
    /// </summary>
    public async Task HandleOpenAsync(HttpContext context, string? target, int? port)
    {
        // Missing or bad credentials and a missing target or port are refused with plain HTTP
        // status codes before any upgrade.
        var auth = await AuthenticateAsync(context);
        if (!auth.HasValue)
        {
            await RejectHandshakeAsync(context, StatusCodes.Status401Unauthorized);
            return;
        }

        var (_, callerUserId, identity) = auth.Value;
        if (string.IsNullOrWhiteSpace(target) || port is null)
        {
            _log($"OPEN rejected: bad_request (target={target ?? "—"} port={port?.ToString() ?? "—"})");
            await RejectHandshakeAsync(context, StatusCodes.Status400BadRequest);
            return;
        }

        // From here on, failures accept the socket and close it with PolicyViolation, so the
        // client reads a reason string such as port_not_allowed.
        if (!TunnelProtocol.IsPortAllowed(port.Value))
        {
            _log($"OPEN rejected: port_not_allowed (caller={callerUserId} target={target} port={port})");
            await CloseAcceptedAsync(context, WebSocketCloseStatus.PolicyViolation, "port_not_allowed");
            return;
        }

        // Authorize before mutating pending-tunnel state: only same-user endpoints may
        // create a server route.
        var targetOwnerId = await _resolveDeviceOwner(target);
        if (targetOwnerId is null || !string.Equals(targetOwnerId, callerUserId, StringComparison.Ordinal))
        {
            _log($"OPEN rejected: device_ownership_mismatch (caller={callerUserId} target={target} targetOwner={targetOwnerId ?? "unknown"})");
            await CloseAcceptedAsync(context, WebSocketCloseStatus.PolicyViolation, "device_ownership_mismatch");
            return;
        }
        // The device counts as offline when no control channel is registered for it.
        if (!_controlChannels.TryGetValue(target, out var targetControl))
        {
            _log($"OPEN rejected: target_offline (caller={callerUserId} target={target} port={port}) — no control channel; the target's Remote access is OFF or its remote-listen daemon is not connected");
            await CloseAcceptedAsync(context, WebSocketCloseStatus.PolicyViolation, "target_offline");
            return;
        }
        // The owner lookup and the live channel are separate sources, so the user who registered
        // the channel is checked as well.
        if (!string.Equals(targetControl.UserId, callerUserId, StringComparison.Ordinal))
        {
            await CloseAcceptedAsync(context, WebSocketCloseStatus.PolicyViolation, "device_ownership_mismatch");
            return;
        }

        // "N" formats the Guid as 32 hex digits without hyphens, so the id fits the data
        // endpoint's query string as it is.
        var tunnelId = Guid.NewGuid().ToString("N");
        using var initiatorSocket = await context.WebSockets.AcceptWebSocketAsync();
        await using var authorization = await StartAuthorizationAsync(context, initiatorSocket, identity);
        if (authorization is null)
        {
            return;
        }
        TrackForShutdown(initiatorSocket);
        var pending = new PendingTunnel(target, callerUserId);
        // Registered before the Dial is sent, so a target that dials back at once already finds
        // the entry.
        _pendingTunnels[tunnelId] = pending;
        _log($"tunnel {tunnelId} OPEN created (caller={callerUserId} target={target} port={port})");
        try
        {
            try
            {
                // The Dial tells the target which tunnel id to connect back on and which local
                // port to reach.
                await SendControlAsync(targetControl, TunnelControlMessage.Dial(tunnelId, port.Value), authorization.Token);
                _log($"tunnel {tunnelId} dial sent to target {target}; awaiting data socket (timeout {DialTimeout.TotalSeconds:0}s)");

                // Linked to the lease token, so the wait ends on either lease cancellation or the
                // 15-second DialTimeout. The two catches below tell these cases apart by checking
                // the lease token.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(authorization.Token);
                timeout.CancelAfter(DialTimeout);
                WebSocket dataSocket;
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

                _log($"tunnel {tunnelId} DATA attached — bridging initiator ↔ target {target}:{port}");
                // The bridge runs under the lease token, so losing authorization on the initiator
                // side cancels both copy directions.
                var report = await PumpAsync(initiatorSocket, dataSocket, authorization.Token);
                _log($"tunnel {tunnelId} DATA session completed {report}");
            }
            catch (OperationCanceledException) when (authorization.Token.IsCancellationRequested)
            {
                // Route closed by auth revocation/timeout/connection loss. The bridge
                // already owns any client-facing close; avoid late writes to this socket.
            }
            catch (Exception ex)
                when (ex is WebSocketException or ObjectDisposedException &&
                      targetControl.Socket.State != WebSocketState.Open)
            {
                try
                {
                    // The close is sent on a best-effort basis. Abort in the finally then drops
                    // the connection whether or not the close frame got through.
                    await ForwardCloseAsync(initiatorSocket, WebSocketCloseStatus.EndpointUnavailable, "target_offline");
                }
                catch (Exception closeEx)
                    when (closeEx is WebSocketException or OperationCanceledException or InvalidOperationException)
                {
                }
                finally
                {
                    initiatorSocket.Abort();
                }
            }
        }
        finally
        {
            UntrackForShutdown(initiatorSocket);
            // Removing the entry first stops new DATA handlers from finding it. Cancelling
            // DataSocketReady makes a late TrySetResult fail, and completing Completed releases a
            // DATA handler that is holding its socket.
            _pendingTunnels.TryRemove(tunnelId, out _);
            pending.DataSocketReady.TrySetCanceled();
            pending.Completed.TrySetResult();
        }
    }

    /// <summary>The callee's half: validated WebSocket on the data endpoint of a dialed tunnel.</summary>
    public async Task HandleDataAsync(HttpContext context, string? tunnelId)
    {
        var auth = await AuthenticateAsync(context);
        if (!auth.HasValue)
        {
            await RejectHandshakeAsync(context, StatusCodes.Status401Unauthorized);
            return;
        }
        var (callerDeviceId,_, identity) = auth.Value;
        // An unknown id also covers an OPEN that already timed out and removed its entry.
        if (string.IsNullOrWhiteSpace(tunnelId) || !_pendingTunnels.TryGetValue(tunnelId, out var pending))
        {
            _log($"DATA rejected: unknown_tunnel (tunnelId={tunnelId ?? "—"} device={callerDeviceId}) — OPEN may have already timed out");
            await CloseAcceptedAsync(context, WebSocketCloseStatus.PolicyViolation, "unknown_tunnel");
            return;
        }
        // Both the dialing device and its user must match what the OPEN recorded, so only the
        // dialed target can attach to the tunnel.
        if (!string.Equals(callerDeviceId, pending.TargetDeviceId, StringComparison.Ordinal) ||
            !string.Equals(auth.Value.UserId, pending.UserId, StringComparison.Ordinal))
        {
            Telemetry.CaptureNotice("Remote-access DATA identity no longer matches its pending tunnel.", "server-remote-access", "tunnel-data-principal-mismatch");
            _log($"DATA rejected: device_ownership_mismatch (tunnelId={tunnelId} dialer={callerDeviceId} expected={pending.TargetDeviceId})");
            await CloseAcceptedAsync(context, WebSocketCloseStatus.PolicyViolation, "device_ownership_mismatch");
            return;
        }

        using var dataSocket = await context.WebSockets.AcceptWebSocketAsync();
        await using var authorization = await StartAuthorizationAsync(context, dataSocket, identity);
        if (authorization is null)
        {
            return;
        }
        TrackForShutdown(dataSocket);
        try
        {
            // Fails when the OPEN side has already cancelled the source, or when another DATA
            // socket was matched first.
            if (!pending.DataSocketReady.TrySetResult(dataSocket))
            {
                // OPEN already gone (dial_timeout) or another DATA matched first.
                _log($"tunnel {tunnelId} DATA arrived too late — OPEN already gone (dial_timeout/abort)");
                await CloseSocketAsync(dataSocket, WebSocketCloseStatus.EndpointUnavailable, "tunnel_gone");
                return;
            }
            _log($"tunnel {tunnelId} DATA socket matched from device {callerDeviceId}");
            // Bridge ownership stays with the OPEN handler; hold this accept task until
            // the OPEN side completes so the data socket stays alive.
            await pending.Completed.Task.WaitAsync(authorization.Token);
        }
        catch (OperationCanceledException revocation)
        {
            _log($"tunnel {tunnelId} DATA handler cancelled exception={revocation.GetType().Name}:{Telemetry.ScrubText(revocation.Message)}");
        }
        finally
        {
            UntrackForShutdown(dataSocket);
        }
    }

    /// <summary>Copies bytes between two open sockets until either closes or fails.</summary>
    internal static async Task<TunnelPumpReport> PumpAsync(WebSocket initiator, WebSocket target, CancellationToken cancellationToken)
    {
        // Linked to the caller's token. Either direction cancelling it in its finally also stops
        // the other direction's pending receive or send.
        using var pipeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var report = new TunnelPumpReport();
        try
        {
            var initiatorToTarget = CopyOneDirectionAsync(initiator, target, pipeCts, report, "initiator→target", "initiator");
            var targetToInitiator = CopyOneDirectionAsync(target, initiator, pipeCts, report, "target→initiator", "target");
            // Each direction catches its own exceptions and records them in the report, so this
            // completes once both directions have stopped.
            await Task.WhenAll(initiatorToTarget, targetToInitiator).ConfigureAwait(false);
        }
        finally
        {
            report.Complete();
        }
        return report;
    }

    private static async Task CopyOneDirectionAsync(
        WebSocket from,
        WebSocket to,
        CancellationTokenSource pipeCts,
        TunnelPumpReport report,
        string direction,
        string sourceSide)
    {
        // The whole rented array is used as the receive segment, so one receive can return up to
        // the array's length.
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(MaxControlTextMessageBytes);
        // Stays "cancelled" when the loop exits because another direction cancelled pipeCts.
        var completionKind = "cancelled";
        Exception? completionException = null;
        WebSocketCloseStatus? closeStatus = null;
        string? closeReason = null;
        try
        {
            while (!pipeCts.IsCancellationRequested)
            {
                // A receive may return only part of a message. Each piece is forwarded as it
                // arrives with its EndOfMessage flag kept, so message boundaries reach the other
                // side unchanged.
                var result = await from.ReceiveAsync(new ArraySegment<byte>(buffer), pipeCts.Token).ConfigureAwait(false);
                report.NoteSuccessfulRead();
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    completionKind = "websocket_close";
                    // Prefers the values in the receive result and falls back to the socket's own
                    // close properties.
                    closeStatus = result.CloseStatus ?? from.CloseStatus;
                    closeReason = result.CloseStatusDescription ?? from.CloseStatusDescription;
                    // Uses NormalClosure and "peer closed" when the sender gave no status or
                    // reason. If this forward throws, the catch below replaces the kind with
                    // "fault".
                    await ForwardCloseAsync(to, closeStatus ?? WebSocketCloseStatus.NormalClosure, closeReason ?? "peer closed").ConfigureAwait(false);
                    return; // one side closing ends the whole tunnel
                }
                // Text frames end the tunnel without a forwarded close; the pipeCts.Cancel in the
                // finally still stops the other direction.
                if (result.MessageType != WebSocketMessageType.Binary)
                {
                    completionKind = "invalid_frame_type";
                    completionException = new InvalidDataException($"DATA WebSocket received {result.MessageType}; only binary frames are allowed.");
                    return;
                }
                // Stops instead of sending into a socket that is already closing, and records that
                // socket's close status.
                if (to.State != WebSocketState.Open)
                {
                    completionKind = "destination_not_open";
                    closeStatus = to.CloseStatus;
                    closeReason = to.CloseStatusDescription;
                    return;
                }
                await to.SendAsync(
                    new ArraySegment<byte>(buffer, 0, result.Count),
                    WebSocketMessageType.Binary,
                    result.EndOfMessage,
                    pipeCts.Token).ConfigureAwait(false);
                report.NoteSuccessfulWrite();
                // Bytes are counted only after the send has returned.
                report.AddBytes(direction, result.Count);
            }
        }
        catch (OperationCanceledException ex)
        {
            // The kind keeps its earlier value, normally "cancelled", and the exception is stored.
            completionException = ex;
        }
        catch (Exception ex)
        {
            completionKind = "fault";
            completionException = ex;
        }
        finally
        {
            // Only the first direction to finish is recorded by the report. Close details fall
            // back to the source socket's properties.
            report.NoteCompletion(direction, sourceSide, completionKind, completionException, closeStatus ?? from.CloseStatus, closeReason ?? from.CloseStatusDescription);
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
            try
            {
                // Cancels the shared source so the other direction, which may be blocked in a
                // receive, stops too.
                pipeCts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Peer direction already finished and disposed the shared cancellation source.
            }
        }
    }

    /// <summary>
    /// Best-effort close of the opposite socket when one direction of the pump ends,
    /// so the peer unblocks instead of hanging until connection loss.
    /// </summary>
    private static async Task ForwardCloseAsync(WebSocket socket, WebSocketCloseStatus status, string reason)
    {
        // Only an Open socket gets a close frame. CloseReceived is skipped here, unlike in
        // CloseSocketAsync.
        if (socket.State != WebSocketState.Open)
        {
            return;
        }
        // Limits the close send to 2 seconds. Exceptions, including cancellation, go to the
        // caller.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        await socket.CloseOutputAsync(status, reason, timeout.Token).ConfigureAwait(false);
    }

    private Task<TunnelConnectionLease> StartAuthorizationAsync(
        HttpContext context,
        WebSocket socket,
        AuthAccessValidation identity)
    {
        // The bearer is read now and captured, because the callback runs later, whenever the lease
        // re-checks.
        var bearer = ReadBearerToken(context.Request);
        return TunnelConnectionLease.StartAsync(
            socket,
            async cancellationToken =>
            {
                if (_validateSession is not null)
                {
                    return await _validateSession(identity, DateTimeOffset.UtcNow, cancellationToken);
                }
                // Without a session validator the token is validated again. It must still be valid
                // and unrevoked and map to the same device, user and session as at connect time.
                var validation = await _validateToken(bearer!, DateTimeOffset.UtcNow).WaitAsync(cancellationToken);
                return validation is not null &&
                    !validation.DeviceRevoked &&
                    string.Equals(validation.DeviceId, identity.DeviceId, StringComparison.Ordinal) &&
                    string.Equals(validation.UserId, identity.UserId, StringComparison.Ordinal) &&
                    string.Equals(validation.SessionId, identity.SessionId, StringComparison.Ordinal);
            },
            context.RequestAborted);
    }

    /// <summary>
    /// Returns null for a missing bearer, a missing X-Device-Id, an invalid or revoked token, or a
    /// device mismatch. A valid token for device A sent with header "B" gives null.
    /// </summary>
    private async Task<(string DeviceId, string UserId, AuthAccessValidation Identity)?> AuthenticateAsync(HttpContext context)
    {
        var bearer = ReadBearerToken(context.Request);
        if (string.IsNullOrWhiteSpace(bearer))
        {
            return null;
        }

        // The X-Device-Id header must match the token's device, so a valid token can never connect as some other device.
        string? headerDeviceId = context.Request.Headers["X-Device-Id"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(headerDeviceId))
        {
            return null;
        }

        var validation = await _validateToken(bearer, DateTimeOffset.UtcNow);
        if (validation is null || validation.DeviceRevoked)
        {
            return null;
        }
        if (!string.Equals(validation.DeviceId, headerDeviceId, StringComparison.Ordinal))
        {
            return null;
        }
        // Returns the ids and the whole validation; StartAuthorizationAsync later compares against
        // that validation.
        return (validation.DeviceId, validation.UserId, validation);
    }

    private static string? ReadBearerToken(HttpRequest request)
    {
        var header = request.Headers.Authorization.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(header))
        {
            return null;
        }
        // The scheme match ignores case but needs a following space, so "bearer abc" passes and
        // "Bearer" alone gives null.
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // Trims what follows the scheme: "Bearer  abc " yields "abc".
        return header["Bearer ".Length..].Trim();
    }

    private static async Task SendControlAsync(ControlChannel channel, TunnelControlMessage message, CancellationToken cancellationToken)
    {
        // Serialized before taking the lock so the lock is held only for the send.
        var bytes = Encoding.UTF8.GetBytes(TunnelProtocol.Serialize(message));
        // WebSocket allows one send at a time; this lock serializes Dial and Pong sends on one
        // control socket.
        await channel.SendLock.WaitAsync(cancellationToken);
        try
        {
            // When the socket is not open the message is dropped without an error.
            if (channel.Socket.State == WebSocketState.Open)
            {
                await channel.Socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, cancellationToken);
            }
        }
        finally
        {
            channel.SendLock.Release();
        }
    }

    /// <summary>
    /// Receives one complete text frame (control messages are tiny JSON). Returns
    /// <c>Closed=true</c> on a close frame. Caller interprets the text.
    /// </summary>
    internal static async Task<(bool Closed, string? Text)> ReceiveTextFrameAsync(
        WebSocket socket, byte[] buffer, CancellationToken cancellationToken)
    {
        // Collects fragments until EndOfMessage, so a message split across several receives comes
        // back as one string.
        using var ms = new MemoryStream();
        WebSocketMessageType? messageType = null;
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return (Closed: true, Text: null);
            }
            // The first fragment's type decides the message type; fragments of other types are
            // read and discarded.
            messageType ??= result.MessageType;
            if (messageType == WebSocketMessageType.Text)
            {
                // Compares against the room left: with 60,000 bytes already buffered, only 5,536
                // fit, so an 8,192-byte fragment closes the socket with MessageTooBig and reports
                // Closed.
                if (result.Count > MaxControlTextMessageBytes - ms.Length)
                {
                    await CloseOversizedControlMessageAsync(socket);
                    return (Closed: true, Text: null);
                }
                ms.Write(buffer, 0, result.Count);
            }
        }
        while (!result.EndOfMessage);

        if (messageType != WebSocketMessageType.Text)
        {
            return (Closed: false, Text: null); // ignore binary/unknown frames
        }
        // GetBuffer avoids a copy; the decoded length is bounded by ms.Length, not by the buffer's
        // capacity.
        return (Closed: false, Text: Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length));
    }

    private static async Task CloseSocketAsync(WebSocket socket, WebSocketCloseStatus status, string reason)
    {
        if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
        {
            try
            {
                // CloseAsync runs the full close handshake and waits for the peer's reply; no
                // cancellation token bounds that wait.
                await socket.CloseAsync(status, reason, CancellationToken.None);
            }
            catch (WebSocketException)
            {
                // Peer already gone; nothing to close.
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    private static async Task CloseOversizedControlMessageAsync(WebSocket socket)
    {
        if (socket.State is not (WebSocketState.Open or WebSocketState.CloseReceived))
        {
            return;
        }
        try
        {
            // CloseOutputAsync moves the socket to CloseSent, which also ends
            // RunControlReadLoopAsync's state check.
            await socket.CloseOutputAsync(
                WebSocketCloseStatus.MessageTooBig,
                "control_message_too_large",
                CancellationToken.None);
        }
        catch (WebSocketException)
        {
            // The peer may already have closed its receive side.
        }
        catch (OperationCanceledException)
        {
            // Authorization teardown owns cancellation.
        }
    }

    /// <summary>Accepts the handshake, then closes immediately with the given status.</summary>
    private static async Task CloseAcceptedAsync(HttpContext context, WebSocketCloseStatus status, string reason)
    {
        // Accepting first lets the client read a WebSocket close status and reason instead of a
        // bare HTTP status.
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        await CloseSocketAsync(socket, status, reason);
    }

    /// <summary>Rejects the upgrade with a plain HTTP status code before the socket is accepted.</summary>
    private static Task RejectHandshakeAsync(HttpContext context, int statusCode)
    {
        // Only the status code is set and no body is written; the upgrade never happens because
        // the caller returns.
        context.Response.StatusCode = statusCode;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Holds the user id captured at registration, used for ownership checks. SshUsername is
    /// written by the read loop and read by GetTargetInfoAsync.
    /// </summary>
    private sealed class ControlChannel(WebSocket socket, string userId)
    {
        public string UserId { get; } = userId;
        public WebSocket Socket { get; } = socket;
        public SemaphoreSlim SendLock { get; } = new(1, 1);
        public string? SshUsername { get; set; }
    }

    private sealed class PendingTunnel
    {
        public PendingTunnel(string targetDeviceId, string userId)
        {
            TargetDeviceId = targetDeviceId;
            UserId = userId;
        }

        public string TargetDeviceId { get; }
        public string UserId { get; }
        /// <summary>
        /// RunContinuationsAsynchronously keeps the OPEN handler's continuation from running inline
        /// inside the DATA handler's TrySetResult, and likewise for Completed.
        /// </summary>
        public TaskCompletionSource<WebSocket> DataSocketReady { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Completed by HandleOpenAsync's finally; HandleDataAsync waits on it before releasing its
        /// socket.
        /// </summary>
        public TaskCompletionSource Completed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
