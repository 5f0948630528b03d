using System.Net.WebSockets;

namespace VellaTor.Server;

// Wraps the initiator WebSocket so an interactive negotiation can observe whether
// the initiator disappears before the host is ready, while keeping the bytes it sent.
sealed class RemoteDesktopInitiatorWatch : WebSocket
{
    // Bounds memory in the early-observation pipe while preserving the exact
    // bytes that arrived before the host was committed.
    internal const int MaxBufferedBytes = 1024 * 1024;

    readonly WebSocket _inner;
    /// <summary>
    /// At most one receive on the inner socket is pending at a time; race detection and
    /// ReceiveAsync share it.
    /// </summary>
    Task<WebSocketReceiveResult>? _outstanding;
    readonly System.Collections.Generic.Queue<BufferedFrame> _buffered = new();
    int _bufferedBytes;
    /// <summary>
    /// Every receive the wrapper starts lands in this one buffer, so each result is copied out
    /// before the next receive starts.
    /// </summary>
    readonly byte[] _receiveBuffer = new byte[64 * 1024];

    /// <summary>
    /// Offset counts the bytes of this frame already handed to callers.
    /// </summary>
    sealed class BufferedFrame(byte[] bytes, WebSocketMessageType type, bool endOfMessage)
    {
        public byte[] Bytes { get; } = bytes;
        public WebSocketMessageType Type { get; } = type;
        public bool EndOfMessage { get; } = endOfMessage;
        public int Offset { get; set; }
    }

    internal RemoteDesktopInitiatorWatch(WebSocket inner) => _inner = inner;
    public override WebSocketCloseStatus? CloseStatus => _inner.CloseStatus;
    public override string? CloseStatusDescription => _inner.CloseStatusDescription;
    public override WebSocketState State => _inner.State;
    public override string? SubProtocol => _inner.SubProtocol;

    // Resolves true when the initiator closes or errors before the host has completed;
    // resolves false once the host completes or the bounded early-observation buffer
    // is exceeded. The interactive serializer continues to read from this wrapper
    // after host commit, so already-received frames are relayed unchanged.
    internal async Task<bool> InitiatorLeftBeforeAsync(Task ready)
    {
        // Keep every byte already observed up to this explicit bound and replay it
        // to the serializer only after commit.
        while (_bufferedBytes <= MaxBufferedBytes)
        {
            // A receive left pending by an earlier call is reused rather than doubled. The bound
            // is checked before each receive, so the queue can overshoot by one receive: at most
            // 1,048,576 + 65,536 = 1,114,112 bytes.
            _outstanding ??= StartReceive();
            var winner = await Task.WhenAny(_outstanding, ready).ConfigureAwait(false);
            // A receive still pending when ready wins stays in _outstanding for ReceiveAsync to
            // join.
            if (winner == ready) return false;
            WebSocketReceiveResult result;
            try { result = await _outstanding.ConfigureAwait(false); }
            catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or ObjectDisposedException or System.IO.IOException)
            { return true; }
            finally { if (_outstanding.IsCompleted) _outstanding = null; }
            // The close result is not queued.
            if (result.MessageType == WebSocketMessageType.Close) return true;
            // ToArray copies the bytes because the next receive reuses _receiveBuffer.
            _buffered.Enqueue(new BufferedFrame(_receiveBuffer.AsSpan(0, result.Count).ToArray(), result.MessageType, result.EndOfMessage));
            _bufferedBytes += result.Count;
        }
        // Past the bound, the queued frames stay for the serializer.
        return false;
    }

    // If the caller's buffer is smaller than a buffered continuation frame, deliver
    // the remainder on subsequent zero-cost polls instead of dropping it. Close frames
    // remain close frames, so framing and shutdown semantics are not changed. Every
    // read path joins any unresolved, already-started race-detection receive so the
    // host and interactive serializer never have two outstanding reads on one socket.
    public override async Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken)
    {
        // Queued bytes go out first, in arrival order, without touching the socket or the token.
        if (_buffered.Count > 0) return Deliver(buffer);
        if (_outstanding is not null)
        {
            // Cancelling here abandons only the wait; _outstanding stays set and the receive keeps
            // running.
            var received = await _outstanding.WaitAsync(cancellationToken).ConfigureAwait(false);
            _outstanding = null;
            if (received.MessageType == WebSocketMessageType.Close) return received;
            // The result is queued rather than copied directly, so a chunk larger than the
            // caller's buffer is split across calls.
            _buffered.Enqueue(new BufferedFrame(_receiveBuffer.AsSpan(0, received.Count).ToArray(), received.MessageType, received.EndOfMessage));
            return Deliver(buffer);
        }
        return await _inner.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
    }

    // The continuation observes a faulted receive, so it never surfaces as an
    // unobserved task exception on process shutdown.
    Task<WebSocketReceiveResult> StartReceive()
    {
        // CancellationToken.None is used because this receive can outlive any one caller's token.
        var receive = _inner.ReceiveAsync(new ArraySegment<byte>(_receiveBuffer), CancellationToken.None);
        _ = receive.ContinueWith(task => task.Exception,
            CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        return receive;
    }

    /// <summary>
    /// Requires a non-empty queue. A 100-byte frame read with a 40-byte buffer returns 40, 40, then
    /// 20 bytes, and only the last read carries the frame's end-of-message flag.
    /// </summary>
    WebSocketReceiveResult Deliver(ArraySegment<byte> buffer)
    {
        var frame = _buffered.Peek();
        var count = Math.Min(buffer.Count, frame.Bytes.Length - frame.Offset);
        frame.Bytes.AsSpan(frame.Offset, count).CopyTo(buffer.AsSpan());
        frame.Offset += count;
        // The byte count drops only when a whole frame is consumed; a zero-length frame is
        // dequeued on its first delivery.
        var endOfFrame = frame.Offset == frame.Bytes.Length;
        if (endOfFrame)
        {
            _buffered.Dequeue();
            _bufferedBytes -= frame.Bytes.Length;
        }
        // An empty caller buffer returns count 0 and makes no progress.
        return new WebSocketReceiveResult(count, frame.Type, endOfFrame && frame.EndOfMessage);
    }
    public override Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken)
        => _inner.SendAsync(buffer, messageType, endOfMessage, cancellationToken);
    public override Task CloseAsync(WebSocketCloseStatus closeStatus, string? statusDescription, CancellationToken cancellationToken)
        => _inner.CloseAsync(closeStatus, statusDescription, cancellationToken);
    public override Task CloseOutputAsync(WebSocketCloseStatus closeStatus, string? statusDescription, CancellationToken cancellationToken)
        => _inner.CloseOutputAsync(closeStatus, statusDescription, cancellationToken);
    public override void Abort() => _inner.Abort();
    // The caller owns the inner socket; disposing its wrapper must not abort it.
    public override void Dispose() { }
}
