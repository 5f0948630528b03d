using System.Net;
using System.Net.Http;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Core.Transfers;

/// <summary>
/// Client watchdog that converts a silently stalled transfer into a classifiable error.
/// The deadline resets whenever request bytes move, so a large, healthy upload never times out
/// merely because its total duration is long; once a received response is idle past the bound,
/// its body is cancelled instead of pinning the caller forever.
/// </summary>
/// <remarks>
/// Streaming bodies cannot be safely buffered, so total request time is intentionally not capped.
/// The inner operation deadline is infinite and this decorator owns the active safety net.
/// </remarks>
public sealed class TransferProgressDeadlineHandler : DelegatingHandler
{
    private static readonly HttpRequestOptionsKey<Action> BeatKey =
        new("VellaTor.transfer-progress");

    /// <summary>
    /// Carries the handler's idle bound on the request while it is in flight, so consumers can
    /// read it through <see cref="IdleBound"/>.
    /// </summary>
    private static readonly HttpRequestOptionsKey<TimeSpan> IdleKey =
        new("VellaTor.transfer-progress-idle");

    public TransferProgressDeadlineHandler(HttpMessageHandler inner, TimeSpan idleTimeout, bool ownsInner = true)
        : base(inner)
    {
        // Accepts any positive span, or exactly InfiniteTimeSpan, which disables the deadline.
        // Zero and all other negative spans are rejected.
        if (idleTimeout <= TimeSpan.Zero && idleTimeout != Timeout.InfiniteTimeSpan)
            throw new ArgumentOutOfRangeException(nameof(idleTimeout));
        IdleTimeout = idleTimeout;
        _ownsInner = ownsInner;
    }

    public TimeSpan IdleTimeout { get; }

    private readonly bool _ownsInner;

    /// <summary>
    /// The per-request idle bound, or null when the request does not carry one. Consumers use it to
    /// keep their own stall budget aligned with the watchdog.
    /// </summary>
    public static TimeSpan? IdleBound(HttpRequestMessage? request)
        => request != null && request.Options.TryGetValue(IdleKey, out var bound) ? bound : (TimeSpan?)null;

    /// <summary>
    /// The transport the service uses for transfers: progress-deadline guarded, client-version
    /// guarded, relay-fallback equipped, and — load-bearing — an infinite operation timeout, because
    /// the guard owns the stall bound. Centralizing the stack here keeps every consumer routing
    /// through relays and returning stalled bodies instead of re-assembling it and drifting.
    /// </summary>
    public static HttpClient CreateGuardedClient(HttpMessageHandler inner, TimeSpan idleTimeout, bool ownsInner = true)
    {
        // The watchdog is outermost, so time spent in the version guard and relay fallback counts
        // against the idle bound. The client disposes the guard; ownsInner decides whether that
        // disposal reaches the rest of the chain.
        var client = new HttpClient(
            new TransferProgressDeadlineHandler(
                new ClientVersionGuardHandler(
                    new VellaTor.Core.NetworkFallback.RelayFallbackHandler(inner),
                    ClientBlockState.Instance),
                idleTimeout,
                ownsInner),
            true)
        {
            // HttpClient's default total timeout would otherwise cut off long but healthy
            // transfers.
            Timeout = Timeout.InfiniteTimeSpan
        };
        ClientVersionInfo.Stamp(client);
        return client;
    }

    /// <summary>
    /// Re-arms the idle deadline of the handler guarding this request, if any. Callers use it to
    /// report progress the handler cannot observe itself.
    /// </summary>
    public static void Beat(HttpRequestMessage? request)
    {
        if (request != null && request.Options.TryGetValue(BeatKey, out var beat))
            beat();
    }

    /// <summary>
    /// Wraps a stream so that every read returning bytes counts as progress for the request's
    /// idle deadline.
    /// </summary>
    public static Stream BeatOnRead(Stream inner, HttpRequestMessage request)
        => new BeatReadStream(inner, request);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Re-armed on every sign of progress; fires only after IdleTimeout of silence.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // CancelAfter restarts the countdown from now. ObjectDisposedException is swallowed
        // because Beat and piece callbacks can arrive after SendAsync returns and the linked
        // source is disposed; such a late beat then does nothing.
        void Rearm() { try { deadline.CancelAfter(IdleTimeout); } catch (ObjectDisposedException) { } }
        // Once the whole body has been written, the remaining wait is for the server to finish the
        // last step. When pieces have been acknowledged, or the transport budget is active for this
        // route, that wait gets the post-body allowance sized from the body length; otherwise it
        // keeps the idle bound.
        bool piecesAcknowledged = false;
        // Read from the caller's content before it is wrapped. ProgressContent copies the headers,
        // so the length is the same either way.
        var postBodyWait = PostBodyWait(request.Content, IdleTimeout);
        void RearmAfterBody()
        {
            // Read volatile because the acknowledgement callback can run on a transport thread
            // while the body writer runs elsewhere.
            var wait = Volatile.Read(ref piecesAcknowledged)
                || VellaTor.Core.NetworkFallback.TspuTransportBudget.IsActiveFor(request.RequestUri)
                ? postBodyWait
                : IdleTimeout;
            try { deadline.CancelAfter(wait); } catch (ObjectDisposedException) { }
        }
        // Armed before the callbacks are published, so the bound also covers the time before any
        // body byte moves.
        Rearm();
        request.Options.Set(BeatKey, Rearm);
        request.Options.Set(IdleKey, IdleTimeout);

        var callerContent = request.Content;
        ProgressContent? progress = null;
        if (callerContent != null)
            request.Content = progress = new ProgressContent(callerContent, Rearm, IdleTimeout, RearmAfterBody);
        // Piece acknowledgements from the transport count as progress too; once the body has been
        // fully written they switch to the post-body wait. A caller's own callback is chained and
        // restored afterwards.
        var pieceOption = VellaTor.Core.NetworkFallback.TspuTransportBudget.PieceAcknowledgedOption;
        // Captured before our callback overwrites the option, so it can be chained and later
        // restored.
        var hadPieceCallback = request.Options.TryGetValue(pieceOption, out var callerPieceCallback);
        void PieceAcknowledged()
        {
            Volatile.Write(ref piecesAcknowledged, true);
            // Before the body is fully written, an acknowledgement restarts the plain idle bound;
            // after that, the longer post-body wait applies.
            if (progress != null && progress.Finished) RearmAfterBody();
            else Rearm();
            callerPieceCallback?.Invoke();
        }
        request.Options.Set(pieceOption, PieceAcknowledged);

        HttpResponseMessage response;
        try
        {
            // The deadline token goes down the chain, so a stall surfaces there as cancellation.
            // The catch below rewrites it only when the deadline fired and the caller did not
            // cancel, so caller cancellations pass through unchanged.
            response = await base.SendAsync(request, deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested && deadline.IsCancellationRequested)
        {
            // "upload" means the body began but never finished writing. A stall before the body
            // starts, or after it finished while waiting for headers, counts as "response".
            var phase = progress != null && progress.Started && !progress.Finished ? "upload" : "response";
            var idleMessage = $"Transfer request {request.Method} {RouteLabel(request.RequestUri)} made no progress for {IdleTimeout.TotalSeconds:0.#} s ({phase}).";
            ReportIdle(idleMessage, phase);
            // A TaskCanceledException wrapping a TimeoutException has the same shape HttpClient
            // gives its own timeouts, so callers can classify both the same way.
            throw new TaskCanceledException(idleMessage, new TimeoutException(idleMessage, ex));
        }
        finally
        {
            // Only the wrapper this call installed is swapped back, so a replacement set further
            // down the chain is kept. The wrapper is not disposed, because its Dispose would also
            // dispose the caller's content.
            if (progress != null && ReferenceEquals(request.Content, progress))
                request.Content = callerContent;
            ((IDictionary<string, object?>)request.Options).Remove(BeatKey.Key);
            ((IDictionary<string, object?>)request.Options).Remove(IdleKey.Key);
            // Puts the options back as the caller had them, so a resend of this request carries
            // none of this call's callbacks.
            if (hadPieceCallback)
                request.Options.Set(pieceOption, callerPieceCallback);
            else
                ((IDictionary<string, object?>)request.Options).Remove(pieceOption.Key);
        }

        var content = response.Content;
        // With an infinite bound the body is returned unwrapped. Otherwise each body read is
        // bounded, since SendAsync returns as soon as headers arrive.
        if (content != null && IdleTimeout != Timeout.InfiniteTimeSpan)
            response.Content = new IdleResponseContent(content, IdleTimeout, RouteLabel(request.RequestUri));
        return response;
    }

    protected override void Dispose(bool disposing)
    {
        // DelegatingHandler.Dispose disposes the inner handler, so it is skipped entirely when the
        // inner chain belongs to someone else.
        if (_ownsInner)
            base.Dispose(disposing);
    }

    // Bodies within these bounds get a post-body allowance of three commit-chunk timeouts plus two
    // seconds, never less than the idle bound; smaller and larger bodies keep the idle bound.
    private const long PostBodySmall = 12_288;
    private const long PostBodyLarge = 20L * 1024 * 1024;

    private static TimeSpan PostBodyWait(HttpContent? content, TimeSpan idle)
    {
        // Example: with a 30 s idle bound and a 1 MiB body, if ComputeCommitChunkTimeout gives 10
        // s, the wait is 3 × 10 + 2 = 32 s. With a 60 s bound it stays 60 s. An unknown length,
        // 12,288 bytes or fewer, or more than 20 MiB keeps the idle bound.
        if (idle == Timeout.InfiniteTimeSpan || content?.Headers.ContentLength is not { } length || length <= PostBodySmall || length > PostBodyLarge)
            return idle;
        var wait = 3 * VellaTor.Core.NetworkFallback.TspuTransportBudget.ComputeCommitChunkTimeout(length)
            + TimeSpan.FromSeconds(2);
        return wait > idle ? wait : idle;
    }

    private static void ReportIdle(string message, string phase)
    {
        // Notices go through TransferNoticeGate, keyed per phase. The caller throws its timeout
        // exception whether or not a notice is sent.
        if (TransferNoticeGate.TryEnter("transfer-progress-idle/" + phase))
            Telemetry.CaptureNotice(message, "transfer-timeout", new[] { "transfer-progress-idle", phase });
    }

    /// <summary>
    /// Telemetry needs a coarse route shape, not request identifiers: the first path segment is
    /// enough to separate chunk uploads from session and download calls without attaching secrets.
    /// </summary>
    internal static string RouteLabel(Uri? uri)
    {
        if (uri is null || !uri.IsAbsoluteUri)
            return "(unknown)";
        var path = uri.AbsolutePath.TrimStart('/');
        var slash = path.IndexOf('/');
        return "/" + (slash < 0 ? path : path[..slash]);
    }

    private sealed class ProgressContent : HttpContent
    {
        private readonly HttpContent _inner;
        private readonly Action _rearm;
        private readonly TimeSpan _idle;
        private readonly Action _afterBody;

        internal ProgressContent(HttpContent inner, Action rearm, TimeSpan idle, Action afterBody)
        {
            _inner = inner;
            _rearm = rearm;
            _idle = idle;
            _afterBody = afterBody;
            foreach (var header in inner.Headers)
                Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        internal bool Started { get; private set; }
        internal bool Finished { get; private set; }

        /// <summary>The wrapped body's length, when it knows it; otherwise the body is chunked.</summary>
        protected override bool TryComputeLength(out long length)
        {
            var known = _inner.Headers.ContentLength;
            length = known ?? 0;
            return known.HasValue;
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            => SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
        {
            Started = true;
            // Restarts the countdown when serialization begins.
            _rearm();
            // Disposing this wrapper leaves the transport stream open for the transport to close.
            await using var writes = new WriteProgressStream(stream, _rearm, _idle);
            await _inner.CopyToAsync(writes, context, cancellationToken).ConfigureAwait(false);
            // Set only after the whole copy succeeds. A failed copy leaves Finished false, so a
            // later timeout is labelled "upload".
            Finished = true;
            _afterBody();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _inner.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Beats after every slice that reaches the transport. Each asynchronous slice write is bounded
    /// by the idle timeout; synchronous writes are not bounded.
    /// </summary>
    private sealed class WriteProgressStream : Stream
    {
        private readonly Stream _inner;
        private readonly Action _rearm;
        private readonly TimeSpan _idle;

        public WriteProgressStream(Stream inner, Action rearm, TimeSpan idle)
        {
            _inner = inner;
            _rearm = rearm;
            _idle = idle;
        }

        /// <summary>
        /// Largest slice handed to the transport in one write, so a large buffer becomes several
        /// bounded rounds, each of which counts as progress once it completes.
        /// </summary>
        internal const int MaxWriteSliceBytes = 64 * 1024;

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            while (!buffer.IsEmpty)
            {
                var slice = buffer[..Math.Min(buffer.Length, MaxWriteSliceBytes)];
                using (var writeDeadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    // Each slice also has its own deadline. A stuck write is therefore cancelled
                    // after the idle bound even while piece acknowledgements keep re-arming the
                    // request deadline.
                    writeDeadline.CancelAfter(_idle);
                    try
                    {
                        await _inner.WriteAsync(slice, writeDeadline.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested && writeDeadline.IsCancellationRequested)
                    {
                        var message = $"Transfer request body write made no progress for {_idle.TotalSeconds:0.#} s (upload).";
                        ReportIdle(message, "upload");
                        throw new TaskCanceledException(message, new TimeoutException(message, ex));
                    }
                }
                // Progress counts only once a slice has completed.
                _rearm();
                buffer = buffer[slice.Length..];
            }
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override void Write(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                var slice = Math.Min(count, MaxWriteSliceBytes);
                // The synchronous path has no per-slice deadline; only the request deadline
                // applies.
                _inner.Write(buffer, offset, slice);
                _rearm();
                offset += slice;
                count -= slice;
            }
        }

        public override Task FlushAsync(CancellationToken cancellationToken) => _inner.FlushAsync(cancellationToken);
        public override void Flush() => _inner.Flush();

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        /// <summary>
        /// Disposal leaves the wrapped stream open for its owner to close.
        /// </summary>
        public override ValueTask DisposeAsync() => ValueTask.CompletedTask;
        protected override void Dispose(bool disposing) { }
    }

    private sealed class BeatReadStream : Stream
    {
        private readonly Stream _inner;
        private readonly HttpRequestMessage _request;

        public BeatReadStream(Stream inner, HttpRequestMessage request)
        {
            _inner = inner;
            _request = request;
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            var bytesRead = await _inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            // A zero-byte read means end of stream and does not count as progress.
            if (bytesRead > 0)
                Beat(_request);
            return bytesRead;
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override int Read(byte[] buffer, int offset, int count)
        {
            var bytesRead = _inner.Read(buffer, offset, count);
            if (bytesRead > 0)
                Beat(_request);
            return bytesRead;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => _inner.Length;
        public override long Position
        {
            get => _inner.Position;
            set => throw new NotSupportedException();
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override ValueTask DisposeAsync() => ValueTask.CompletedTask;
        protected override void Dispose(bool disposing) { }
    }

    /// <summary>
    /// Distinguishes a healthy large success from a response body that silently stops mid-stream.
    /// SendAsync legitimately returns after headers, so this decorator owns the remaining timeout
    /// until the caller disposes the response or the body reaches EOF.
    /// </summary>
    private sealed class IdleResponseContent : HttpContent
    {
        private readonly HttpContent _inner;
        private readonly TimeSpan _idle;
        private readonly string _route;

        internal IdleResponseContent(HttpContent inner, TimeSpan idle, string route)
        {
            _inner = inner;
            _idle = idle;
            _route = route;
            foreach (var header in inner.Headers)
                Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        protected override async Task<Stream> CreateContentReadStreamAsync(CancellationToken cancellationToken)
        {
            var raw = await _inner.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            return new IdleReadStream(raw, _idle, _route);
        }

        protected override Task<Stream> CreateContentReadStreamAsync()
            => CreateContentReadStreamAsync(CancellationToken.None);

        /// <summary>The wrapped body's length, when it knows it; otherwise the body is chunked.</summary>
        protected override bool TryComputeLength(out long length)
        {
            var known = _inner.Headers.ContentLength;
            length = known ?? 0;
            return known.HasValue;
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            => SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
        {
            // Only JSON control bodies are bounded end to end. Other bodies are bounded per read by
            // IdleReadStream, so a large download that is slow but alive is not cut off.
            var controlBody = (Headers.ContentType?.MediaType ?? "")
                .Contains("json", StringComparison.OrdinalIgnoreCase);
            // Always linked, so a caller's cancellation still stops the copy. The timer is armed
            // only for JSON bodies.
            using var total = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            if (controlBody)
                total.CancelAfter(_idle);
            try
            {
                // This is an IdleReadStream, so bodies that are not JSON still get a per-read
                // bound.
                await using var source = await CreateContentReadStreamAsync(total.Token).ConfigureAwait(false);
                await source.CopyToAsync(stream, total.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex) when (controlBody && !cancellationToken.IsCancellationRequested && total.IsCancellationRequested)
            {
                var message = $"Transfer response {_route} did not finish its body within {_idle.TotalSeconds:0.#} s.";
                ReportIdle(message, "response-body");
                // Body failures surface as IOException with an inner TimeoutException, because the
                // response has already been handed to the caller.
                throw new IOException(message, new TimeoutException(message, ex));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _inner.Dispose();
            base.Dispose(disposing);
        }
    }

    private sealed class IdleReadStream : Stream
    {
        private readonly Stream _inner;
        private readonly TimeSpan _idle;
        private readonly string _route;

        public IdleReadStream(Stream inner, TimeSpan idle, string route)
        {
            _inner = inner;
            _idle = idle;
            _route = route;
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            using var readDeadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Each read gets a fresh deadline. A slow but steady download never times out, while a
            // single read that waits past the bound fails.
            readDeadline.CancelAfter(_idle);
            try
            {
                return await _inner.ReadAsync(buffer, readDeadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested && readDeadline.IsCancellationRequested)
            {
                var message = $"Transfer response {_route} delivered no bytes for {_idle.TotalSeconds:0.#} s.";
                ReportIdle(message, "download");
                throw new IOException(message, new TimeoutException(message, ex));
            }
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        /// <summary>
        /// Bounded exactly like ReadAsync, so synchronous consumers cannot hang on a response that
        /// stopped sending.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
            => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override bool CanRead => true;
        public override bool CanSeek => _inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => _inner.Length;
        public override long Position
        {
            get => _inner.Position;
            set => _inner.Position = value;
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _inner.Dispose();
            base.Dispose(disposing);
        }
        /// <summary>
        /// Unlike the write and beat wrappers, this stream closes the response stream when
        /// disposed.
        /// </summary>
        public override ValueTask DisposeAsync() => _inner.DisposeAsync();
    }
}
