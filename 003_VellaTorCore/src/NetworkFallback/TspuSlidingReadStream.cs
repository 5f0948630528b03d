namespace VellaTor.Core.NetworkFallback;

/// <summary>
/// A read-only response body whose reads fail with an <see cref="IOException"/> once no byte has
/// arrived for the idle window, instead of hanging on a path that silently stopped forwarding.
/// A stall can latch the cautious (chunked) transport for the origin it came from, so the next
/// requests there take the fallback path.
/// </summary>
public sealed class TspuSlidingReadStream : Stream
{
    private readonly Stream _inner;
    private readonly TimeSpan _idleTimeout;
    private readonly TimeSpan _bulkIdleTimeout;
    private readonly bool _liveness;
    private readonly Uri? _rerouteOrigin;
    private readonly bool _rerouteEnabled;
    private bool _receivedAny;

    /// <param name="inner">The raw body stream; disposed with this one.</param>
    /// <param name="idleTimeout">How long a read may wait for its first byte.</param>
    /// <param name="liveness">
    /// Whether a stall also counts as evidence against the path in general: with no origin to
    /// latch, it arms the global cautious-transport latch.
    /// </param>
    /// <param name="rerouteOrigin">The origin whose transport latch a stall records, if any.</param>
    /// <param name="rerouteEnabled">Whether a stall records the latch for <paramref name="rerouteOrigin"/>.</param>
    /// <param name="bulkIdleTimeout">The window once data flows, for large bodies; defaults to <paramref name="idleTimeout"/>.</param>
    public TspuSlidingReadStream(Stream inner, TimeSpan idleTimeout, bool liveness, Uri? rerouteOrigin,
        bool rerouteEnabled, TimeSpan? bulkIdleTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(inner);
        if (idleTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(idleTimeout));
        _inner = inner;
        _idleTimeout = idleTimeout;
        _bulkIdleTimeout = bulkIdleTimeout is { } bulk && bulk > TimeSpan.Zero ? bulk : idleTimeout;
        _liveness = liveness;
        _rerouteOrigin = rerouteOrigin;
        _rerouteEnabled = rerouteEnabled;
    }

    /// <summary>The response handler's form: a stall of <paramref name="responseUri"/> latches it when <paramref name="failCloseWallIdle"/> is set.</summary>
    public TspuSlidingReadStream(Stream inner, TimeSpan idleTimeout, bool overrideWallIdle, Uri? responseUri,
        bool failCloseWallIdle)
        : this(inner, idleTimeout, liveness: overrideWallIdle, rerouteOrigin: responseUri,
            rerouteEnabled: failCloseWallIdle, bulkIdleTimeout: null)
    {
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        // The window restarts with every read, so a slow but live body is never cut off.
        var window = _receivedAny ? _bulkIdleTimeout : _idleTimeout;
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        idle.CancelAfter(window);
        try
        {
            var read = await _inner.ReadAsync(buffer, idle.Token).ConfigureAwait(false);
            if (read > 0) _receivedAny = true;
            return read;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && idle.IsCancellationRequested)
        {
            throw Stalled();
        }
    }

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) _inner.Dispose();
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        await _inner.DisposeAsync().ConfigureAwait(false);
        await base.DisposeAsync().ConfigureAwait(false);
    }

    private IOException Stalled()
    {
        if (_rerouteEnabled && _rerouteOrigin is not null)
            TspuTransportBudget.RecordStreamStall(_rerouteOrigin);
        else if (_liveness)
            TspuTransportBudget.RecordStreamStall();
        return new IOException("The response body stalled: no data arrived within the idle window.");
    }
}
