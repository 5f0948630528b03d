/*
 * Carries remote desktop frames over an HTTP relay. SendFrameAsync pushes frames into a bounded
 * outbound queue, and four upload workers drain it in size-capped batches POSTed to the frames
 * endpoint. ReceiveFrameAsync starts a single poll worker that GETs frames from the next expected
 * sequence, reports the cumulative acknowledgement, and feeds replies through a reorder buffer
 * into a ready queue. When a reply advertises frames further ahead, up to four prefetch tasks
 * fetch single followers through the same ingest path. Two locks guard the queues and cursors, a
 * shared cancellation source stops every worker, and the first terminal failure records a reason
 * and completes both halves.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.NetworkFallback;

namespace VellaTor.Core.RemoteAccess;

/// <summary>
/// Remote Desktop client transport for the chunked HTTPS longpoll relay.
///
/// The receive half must preserve sequence order while exploiting latency.
/// A single consumer loop drains a bounded ready queue. An inline poll worker
/// owns cumulative acknowledgement and fills the frames the consumer will
/// request next. Bounded speculative workers may fetch nearby follower ranges;
/// every frame a response carries is cached rather than discarded.
/// Out-of-order frames are retained in a small reorder buffer until the expected
/// sequence arrives.
/// </summary>
public sealed class RemoteDesktopChunkedHttpTransport
    : IRemoteDesktopRelayTransport, IAsyncDisposable
{
    // Do not let a media callback block on the server longpoll.
    public const int OutboundQueueCapacity = 96;

    /// <summary>
    /// Number of upload tasks started together on the first send; each takes batches from the
    /// shared queue independently, so their POSTs run concurrently and complete in no fixed order.
    /// </summary>
    public const int ParallelUploadWorkers = 4;
    /// <summary>
    /// Ceiling on concurrently running speculative single-frame fetches, checked against
    /// _activePrefetchCount.
    /// </summary>
    public const int ParallelPrefetchWorkers = 4;
    /// <summary>
    /// Width of the follower window: with _nextExpectedSeq at 100, prefetches target 101 through
    /// 115 (100 + 16 - 1), further capped by the advertised watermark.
    /// </summary>
    public const int MaxPrefetchAhead = 16;
    /// <summary>
    /// Backpressure threshold: once this many in-order frames wait for the consumer, the poll
    /// worker stops fetching and no new prefetches start.
    /// </summary>
    public const int MaxReadyQueueFrames = 128;
    /// <summary>
    /// The reorder buffer holds at most 144 entries (16 + 128), and IngestFrames treats any frame
    /// at or beyond _nextExpectedSeq + 144 as a protocol failure.
    /// </summary>
    public const int MaxReorderFrames = MaxPrefetchAhead + MaxReadyQueueFrames;
    /// <summary>
    /// Attempt budget shared by upload retries, fetch retries and the poll worker's streak of
    /// consecutive TransientError outcomes.
    /// </summary>
    public const int MaxRetryAttempts = 4;

    private static readonly TimeSpan PerAttemptTimeout = TimeSpan.FromSeconds(22);
    /// <summary>
    /// Used when the constructor receives no pollWait; the value is converted to milliseconds and
    /// clamped to 0..10000.
    /// </summary>
    private static readonly TimeSpan DefaultPollWait = TimeSpan.FromSeconds(5);
    // A stalled path must not hold the session open; the Close flush is
    // best-effort by design.
    private static readonly TimeSpan CloseFlushTimeout = TimeSpan.FromSeconds(3);
    // Budget for the best-effort close notification POST. Kept short so the
    // caller is not delayed by a non-responding relay.
    private static readonly TimeSpan NotifyCloseTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Built from the authority of the base URI plus a fixed path, so any path or query in baseUri
    /// is dropped.
    /// </summary>
    private readonly Uri _framesUri;
    private readonly string _sessionId;
    /// <summary>
    /// Invoked before every request so a rotated bearer is picked up; a blank result makes uploads
    /// throw and fetches return Terminal.
    /// </summary>
    private readonly Func<string> _accessToken;
    private readonly string _deviceId;
    private readonly bool _forceConnectionClose;
    /// <summary>
    /// Long-poll wait sent with primary polls; zero leaves the wait parameter out of the query.
    /// </summary>
    private readonly int _pollWaitMs;
    /// <summary>
    /// Created with an infinite timeout, so each request is bounded only by the cancellation token
    /// passed to it.
    /// </summary>
    private readonly HttpClient _http;
    // Set once a Close frame has entered the outbound queue.
    private int _closeFrameSent;
    // Idempotency for the close notification POST.
    private int _closeNotified;
    /// <summary>
    /// Success covers both a frame batch and an empty 204 reply, TransientError means network
    /// exceptions used up every attempt, and Terminal means the transport has failed or no access
    /// token was available.
    /// </summary>
    private enum FetchOutcome
    {
        Success,
        TransientError,
        Terminal,
    }

    /// <summary>
    /// Cancelled by CancelTransport on failure or disposal; every worker, delay and request
    /// observes its token.
    /// </summary>
    private readonly CancellationTokenSource _transportCts = new();
    /// <summary>
    /// Guards the outbound queue, its completion flag, both outbound signals and the creation of
    /// the worker array.
    /// </summary>
    private readonly object _outboundGate = new();
    private readonly Queue<byte[]> _outboundQueue = new();
    /// <summary>
    /// Once true, later SendFrameAsync calls return without queuing, and workers exit as soon as
    /// the queue is empty.
    /// </summary>
    private bool _outboundInputCompleted;
    /// <summary>
    /// Pulsed when frames are queued or input completes; idle upload workers wait on it.
    /// </summary>
    private TaskCompletionSource _outboundDataSignal = NewSignal();
    /// <summary>
    /// Pulsed when a worker removes a batch; senders blocked on a full queue wait on it.
    /// </summary>
    private TaskCompletionSource _outboundSpaceSignal = NewSignal();
    private Task[]? _uploadWorkers;

    /// <summary>
    /// Guards every inbound field below, including the prefetch bookkeeping.
    /// </summary>
    private readonly object _inboundGate = new();
    private readonly Queue<byte[]> _readyFrames = new();
    /// <summary>
    /// Frames that arrived ahead of _nextExpectedSeq, keyed by sequence, waiting to be drained
    /// contiguously into _readyFrames.
    /// </summary>
    private readonly Dictionary<ulong, byte[]> _reorderBuffer = new();
    /// <summary>
    /// Sequences a prefetch is currently fetching, so no sequence is requested twice at once.
    /// </summary>
    private readonly HashSet<ulong> _inFlightPrefetches = new();
    private readonly List<Task> _prefetchTasks = new();
    /// <summary>
    /// Next sequence to hand to the ready queue; only IngestFrames advances it.
    /// </summary>
    private ulong _nextExpectedSeq;
    /// <summary>
    /// Acknowledgement sent on later requests; after each ingest it equals _nextExpectedSeq, one
    /// past the last frame moved to the ready queue.
    /// </summary>
    private ulong _ackedSeq;
    /// <summary>
    /// Highest sequence a relay reply advertised as available, or null when unknown; a value at or
    /// above the cursor makes the next poll skip the long-poll wait and allows prefetching.
    /// </summary>
    private ulong? _knownAvailableUntil;
    /// <summary>
    /// Running prefetch count, incremented when one starts and decremented in its finally block.
    /// </summary>
    private int _activePrefetchCount;
    /// <summary>
    /// Set by a delivered Close frame, a failure or disposal; it stops the poll worker and makes
    /// ReceiveFrameAsync return null once the ready queue is empty.
    /// </summary>
    private bool _inboundCompleted;
    private Task? _pollWorker;
    /// <summary>
    /// Pulsed when frames join the ready queue or the inbound side completes; ReceiveFrameAsync
    /// waits on it.
    /// </summary>
    private TaskCompletionSource _readyFrameSignal = NewSignal();
    /// <summary>
    /// Pulsed on consumer dequeue, prefetch completion and ingest progress; the poll worker waits
    /// on it while backpressured or while a prefetch holds the expected sequence.
    /// </summary>
    private TaskCompletionSource _inboundStateSignal = NewSignal();
    /// <summary>
    /// Holds the first failure reason only; later failures do not overwrite it.
    /// </summary>
    private string? _terminalReasonCode;
    private int _disposed;

    /// <summary>
    /// Validates its inputs, derives the frames endpoint, seeds both inbound cursors with
    /// initialInboundSequence and builds the HTTP client. A caller-supplied handler is not disposed
    /// with the client. Otherwise the client creates and owns its own handler chain.
    /// </summary>
    public RemoteDesktopChunkedHttpTransport(
        Uri baseUri,
        string sessionId,
        Func<string> accessToken,
        string deviceId,
        ulong initialInboundSequence,
        HttpMessageHandler? customHandler = null,
        bool forceConnectionClose = false,
        TimeSpan? pollWait = null)
    {
        ArgumentNullException.ThrowIfNull(baseUri);
        if (!baseUri.IsAbsoluteUri)
            throw new ArgumentException("Base URI must be absolute.", nameof(baseUri));
        if (!RemoteDesktopProtocol.IsValidSessionId(sessionId))
            throw new ArgumentException("Session id is malformed.", nameof(sessionId));
        ArgumentNullException.ThrowIfNull(accessToken);
        if (string.IsNullOrWhiteSpace(deviceId))
            throw new ArgumentException("Device id is required.", nameof(deviceId));

        _framesUri = new Uri(baseUri.GetLeftPart(UriPartial.Authority) + "/remote-desktop/frames");
        _sessionId = sessionId;
        _accessToken = accessToken;
        _deviceId = deviceId;
        _forceConnectionClose = forceConnectionClose;
        _nextExpectedSeq = initialInboundSequence;
        _ackedSeq = initialInboundSequence;
        var requestedPollWait = pollWait ?? DefaultPollWait;
        // Example: a 7.4 ms request rounds to 7, a 30 s request clamps to 10000, and a negative
        // one becomes 0.
        _pollWaitMs = Math.Clamp((int)Math.Round(requestedPollWait.TotalMilliseconds), 0, 10_000);
        if (customHandler is not null)
        {
            _http = new HttpClient(customHandler, disposeHandler: false)
            {
                Timeout = Timeout.InfiniteTimeSpan
            };
            return;
        }

        // Without a custom handler, the handler from TspuTransportBudget is wrapped in
        // TspuAwareHttpHandler, and the client owns the outer handler.
        var transportBudget = TspuTransportBudget.CreateWanAwareSocketsHttpHandler(null, 131072);
        var tspuAwareHandler = new TspuAwareHttpHandler(transportBudget, null);
        _http = new HttpClient(tspuAwareHandler, disposeHandler: true)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    /// <summary>
    /// Fixed slice size exposed to callers; this class does not check frame sizes against it.
    /// </summary>
    public int MaxPlaintextSliceBytes => 12288;

    /// <summary>
    /// Null while the transport is healthy; FailTransport sets it once.
    /// </summary>
    public string? TerminalReasonCode => Volatile.Read(ref _terminalReasonCode);

    /// <summary>
    /// True once a Close frame has been accepted into the outbound queue, whether or not it has
    /// been uploaded yet.
    /// </summary>
    public bool HasSentCloseFrame => Volatile.Read(ref _closeFrameSent) != 0;

    /// <summary>
    /// Highest cumulative acknowledgement recorded by the poll worker.
    /// </summary>
    public ulong AckedSequence
    {
        get
        {
            // Read under the lock because IngestFrames updates this 64-bit field on another
            // thread.
            lock (_inboundGate) { return _ackedSeq; }
        }
    }

    /// <summary>
    /// Copies the frame and queues it, waiting while OutboundQueueCapacity frames are already
    /// queued. A Close frame skips the capacity check and completes outbound input. It then waits
    /// up to CloseFlushTimeout for the upload workers to drain the queue and exit.
    /// </summary>
    public async Task SendFrameAsync(ReadOnlyMemory<byte> wire, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // Copied because the caller's memory may be reused after this call returns, while the
        // frame may still be sitting in the queue.
        var frameBytes = wire.ToArray();
        var isClose = RemoteDesktopFrameBatch.ReadFrameType(frameBytes) == RemoteDesktopFrameType.Close;
        EnsureUploadWorkersStarted();

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A failed or disposed transport rejects new frames with an exception instead of
            // queuing them where no worker will send them.
            if (_transportCts.IsCancellationRequested)
                throw new HttpRequestException("Remote desktop chunk transport terminated.");

            Task spaceTask;
            lock (_outboundGate)
            {
                // After a Close frame or a failure, later frames are silently dropped.
                if (_outboundInputCompleted)
                    return;
                // Close is always admitted, so shutdown cannot be blocked by a full queue.
                if (_outboundQueue.Count < OutboundQueueCapacity || isClose)
                {
                    _outboundQueue.Enqueue(frameBytes);
                    if (isClose)
                    {
                        _outboundInputCompleted = true;
                        Interlocked.Exchange(ref _closeFrameSent, 1);
                    }
                    PulseSignal(ref _outboundDataSignal);
                    break;
                }

                // Captured inside the lock so a pulse between unlocking and awaiting still
                // completes this task.
                spaceTask = _outboundSpaceSignal.Task;
            }

            await spaceTask.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        if (isClose)
        {
            // Upload workers return only once input is complete and the queue is empty, so waiting
            // on all of them measures the flush.
            var workers = _uploadWorkers;
            if (workers is not null)
            {
                try
                {
                    await Task.WhenAll(workers).WaitAsync(CloseFlushTimeout, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    // Best-effort close: abandon the flush rather than hang on a
                    // stalled upload.
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                }
            }
        }
    }

    /// <summary>
    /// Returns the next in-order frame, waiting when none is ready. Null means the inbound side
    /// completed or the transport was cancelled, and only after every frame already in the ready
    /// queue has been returned.
    /// </summary>
    public async Task<byte[]?> ReceiveFrameAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // The first receive starts polling; no inbound fetch happens before it.
        EnsurePollWorkerStarted();

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            Task stateTask;
            lock (_inboundGate)
            {
                if (_readyFrames.Count > 0)
                {
                    // Example: with 128 frames ready, the poll worker is parked; this removal
                    // leaves 127, and the pulse lets it fetch again.
                    var frame = _readyFrames.Dequeue();
                    // The poll worker may be parked on a full ready queue rather than
                    // on the original empty queue. Any consumer removal must cancel
                    // that backpressure wait; otherwise the worker stops making
                    // network progress even though the queue has space.
                    PulseSignal(ref _inboundStateSignal);
                    return frame;
                }

                if (_inboundCompleted || _transportCts.IsCancellationRequested)
                    return null;

                // Captured under the lock for the same lost-wakeup reason as on the send side.
                stateTask = _readyFrameSignal.Task;
            }

            await stateTask.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// POSTs an empty body with close=1 to tell the relay the session is ending. It runs at most
    /// once per instance, makes no retries and has a two-second budget linked to the caller's
    /// token. A blank access token skips the request.
    /// </summary>
    public async Task NotifyCloseAsync(CancellationToken cancellationToken = default)
    {
        // The flag is set before the token check, so a blank token also uses up the single
        // attempt.
        if (Interlocked.Exchange(ref _closeNotified, 1) != 0)
            return;

        var token = _accessToken();
        if (string.IsNullOrWhiteSpace(token))
            return;

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(NotifyCloseTimeout);
            var uri = new Uri($"{_framesUri}?session={_sessionId}&close=1");
            using var request = CreateRequest(HttpMethod.Post, uri, token);
            var content = new ByteArrayContent(Array.Empty<byte>());
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            content.Headers.ContentLength = 0;
            request.Content = content;
            using var response = await _http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                .ConfigureAwait(false);
            // Best-effort: a non-2xx (e.g. the session already closed) is ignored.
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
                                       or OperationCanceledException or ObjectDisposedException)
        {
            // Best-effort: failures are ignored.
        }
    }

    /// <summary>
    /// Teardown runs in order: a best-effort close notification, cancellation, then completion of
    /// both queues with every signal pulsed so parked waiters wake. It then waits up to three
    /// seconds for workers and prefetches before disposing the client and the token source.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Only the first call runs teardown; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Notifies the relay only when neither a Close frame nor a terminal failure already ended
        // the session.
        if (!HasSentCloseFrame && TerminalReasonCode is null)
        {
            await NotifyCloseAsync().ConfigureAwait(false);
        }

        // Cancelling first stops workers blocked in requests or delays instead of letting them run
        // on.
        CancelTransport();

        lock (_outboundGate)
        {
            _outboundInputCompleted = true;
            PulseSignal(ref _outboundDataSignal);
            PulseSignal(ref _outboundSpaceSignal);
        }

        lock (_inboundGate)
        {
            _inboundCompleted = true;
            PulseSignal(ref _readyFrameSignal);
            PulseSignal(ref _inboundStateSignal);
        }

        var tasks = new List<Task>();
        if (_uploadWorkers is not null)
            tasks.AddRange(_uploadWorkers);
        if (_pollWorker is not null)
            tasks.Add(_pollWorker);
        // Copied under the lock because TryStartPrefetchesLocked changes this list from prefetch
        // completions.
        lock (_inboundGate)
        {
            tasks.AddRange(_prefetchTasks);
        }

        if (tasks.Count > 0)
        {
            try
            {
                // Faults and the timeout are swallowed so disposal proceeds even if a worker does
                // not stop.
                await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
            }
            catch
            {
                // Cancellation and disposal are both acceptable during teardown.
            }
        }

        // With a caller-supplied handler, only the client is disposed and the handler stays
        // usable.
        _http.Dispose();
        _transportCts.Dispose();
    }

    /// <summary>
    /// Double-checked start: the volatile read avoids the lock on every send, and the re-check
    /// under the lock creates the workers once.
    /// </summary>
    private void EnsureUploadWorkersStarted()
    {
        if (Volatile.Read(ref _uploadWorkers) is not null)
            return;

        lock (_outboundGate)
        {
            if (_uploadWorkers is not null)
                return;

            var workers = new Task[ParallelUploadWorkers];
            for (var i = 0; i < workers.Length; i++)
                workers[i] = Task.Run(RunUploadWorkerAsync);
            // Published only after every task has been created, so readers never see a partly
            // filled array.
            Volatile.Write(ref _uploadWorkers, workers);
        }
    }

    /// <summary>
    /// Same double-checked pattern as the upload workers, guarded by the inbound lock instead.
    /// </summary>
    private void EnsurePollWorkerStarted()
    {
        if (Volatile.Read(ref _pollWorker) is not null)
            return;

        lock (_inboundGate)
        {
            _pollWorker ??= Task.Run(RunPollWorkerAsync);
        }
    }

    /// <summary>
    /// Takes batches and uploads them until input completes with an empty queue or the transport is
    /// cancelled. Any other exception, including the missing-token error from UploadBatchAsync,
    /// fails the whole transport with relay_dropped.
    /// </summary>
    private async Task RunUploadWorkerAsync()
    {
        var token = _transportCts.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                var batch = await DequeueOutboundBatchAsync(token).ConfigureAwait(false);
                if (batch is null)
                    return;
                await UploadBatchAsync(batch, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError("[remote-desktop] chunked transport upload worker failed", ex);
            FailTransport("relay_dropped", clearReadyFrames: false);
        }
    }

    /// <summary>
    /// Removes the oldest frame plus as many following frames as fit a 14336-byte encoded budget
    /// measured with EncodedFrameLength. The first frame is taken even if it alone exceeds the
    /// budget. Returns null only when input has completed and the queue is empty.
    /// </summary>
    private async Task<List<byte[]>?> DequeueOutboundBatchAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            Task dataTask;
            lock (_outboundGate)
            {
                if (_outboundQueue.Count > 0)
                {
                    var batch = new List<byte[]>();
                    var first = _outboundQueue.Dequeue();
                    batch.Add(first);
                    // Batch by the actual wire encoding length.
                    var bodyBytes = RemoteDesktopFrameBatch.EncodedFrameLength(first.Length);

                    while (_outboundQueue.Count > 0)
                    {
                        var next = RemoteDesktopFrameBatch.EncodedFrameLength(_outboundQueue.Peek().Length);
                        // Example: with encoded lengths 9000 then 6000, the sum 15000 exceeds the
                        // cap, so the second frame stays queued for the next batch.
                        if (bodyBytes + next > 14336)
                            break;
                        batch.Add(_outboundQueue.Dequeue());
                        bodyBytes += next;
                    }

                    // At least one slot opened, so blocked senders are released.
                    PulseSignal(ref _outboundSpaceSignal);
                    // Wakes any worker parked on the data signal when frames remain or input has
                    // completed, so leftover frames are taken and idle workers can exit.
                    if (_outboundQueue.Count > 0 || _outboundInputCompleted)
                        PulseSignal(ref _outboundDataSignal);
                    return batch;
                }

                if (_outboundInputCompleted)
                    return null;

                dataTask = _outboundDataSignal.Task;
            }

            await dataTask.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// POSTs the encoded batch within MaxRetryAttempts. A 2xx ends it, while 408, 429 and 5xx back
    /// off and retry. A 401 retries immediately if the bearer changed in the meantime. Any other
    /// status fails the transport with the reason from the response. Network exceptions retry with
    /// a growing delay.
    /// </summary>
    private async Task UploadBatchAsync(List<byte[]> batch, CancellationToken cancellationToken)
    {
        var uri = _framesUri;
        for (var attempt = 0; attempt < MaxRetryAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var token = _accessToken();
            if (string.IsNullOrWhiteSpace(token))
                throw new InvalidOperationException("Remote desktop chunk transport has no access token.");

            try
            {
                using var request = CreateRequest(HttpMethod.Post, uri, token);
                // Encoded again on each attempt because the request and its content are disposed
                // after every try.
                request.Content = new ByteArrayContent(RemoteDesktopFrameBatch.Encode(batch));
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                    return;

                var transient = response.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests ||
                                (int)response.StatusCode >= 500;
                if (!transient)
                {
                    // A rotated token gets another attempt without delay, still counted against
                    // the budget.
                    if (BearerRotatedSince(token, response))
                        continue;

                    FailTransport(ExtractTerminalReason(response, response.StatusCode), clearReadyFrames: false);
                    return;
                }

                // Example: attempt 1 waits 300 ms, or longer up to 1500 ms when Retry-After asks
                // for it.
                await DelayRetryAsync(attempt, response, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or TimeoutException)
            {
                // Transient transport failures share the same attempt budget as transient HTTP status.
                if (attempt + 1 >= MaxRetryAttempts)
                    break;
                await Task.Delay(TimeSpan.FromMilliseconds(150 * (attempt + 1)), cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        // Reached when the attempt budget runs out without a success or a non-retryable status.
        FailTransport("relay_dropped", clearReadyFrames: false);
    }

    /// <summary>
    /// The single loop that owns the expected sequence. On each pass, under the lock, it either
    /// parks or snapshots the cursor and acknowledgement and issues a fetch with no limit. It parks
    /// when the ready queue is full or a prefetch is fetching the expected sequence. It ends on a
    /// Terminal outcome, completion or cancellation, or after more than MaxRetryAttempts
    /// consecutive TransientError outcomes.
    /// </summary>
    private async Task RunPollWorkerAsync()
    {
        var token = _transportCts.Token;
        var consecutiveTransientErrors = 0;

        try
        {
            while (!token.IsCancellationRequested)
            {
                ulong fromSeq;
                ulong ackSeq;
                int waitMs;
                Task? stateTask = null;

                lock (_inboundGate)
                {
                    if (_inboundCompleted)
                        return;
                    // Backpressure: nothing is fetched while the consumer lags by
                    // MaxReadyQueueFrames frames.
                    if (_readyFrames.Count >= MaxReadyQueueFrames)
                    {
                        stateTask = _inboundStateSignal.Task;
                        fromSeq = 0;
                        ackSeq = 0;
                        waitMs = 0;
                    }
                    else if (_inFlightPrefetches.Contains(_nextExpectedSeq))
                    {
                        // After the cursor advances, a prefetch started earlier for a follower can
                        // be fetching the expected sequence itself; waiting avoids a duplicate
                        // request.
                        stateTask = _inboundStateSignal.Task;
                        fromSeq = 0;
                        ackSeq = 0;
                        waitMs = 0;
                    }
                    else
                    {
                        fromSeq = _nextExpectedSeq;
                        ackSeq = _ackedSeq;
                        var known = _knownAvailableUntil;
                        // Example: cursor 50 with watermark 55 polls with wait 0; with watermark
                        // 49 or none it long-polls for _pollWaitMs.
                        waitMs = known is not null && known.Value >= fromSeq ? 0 : _pollWaitMs;
                    }
                }

                if (stateTask is not null)
                {
                    try
                    {
                        // Re-check acknowledgement and cancellation below. The timeout
                        // bounds the lost-wakeup window without introducing a fixed
                        // poll cadence.
                        await stateTask.WaitAsync(TimeSpan.FromMilliseconds(100), token).ConfigureAwait(false);
                        continue;
                    }
                    catch (TimeoutException)
                    {
                        continue;
                    }
                }

                var outcome = await FetchRangeAsync(
                    fromSeq,
                    ackSeq,
                    limit: null,
                    waitMs,
                    token).ConfigureAwait(false);

                if (outcome == FetchOutcome.TransientError)
                {
                    consecutiveTransientErrors++;
                    // Example: the fifth consecutive TransientError fails the transport; the
                    // earlier ones wait 150, 300, 450 and 600 ms. Each of them already spent
                    // MaxRetryAttempts inside FetchRangeAsync.
                    if (consecutiveTransientErrors > MaxRetryAttempts)
                    {
                        FailTransport("relay_dropped", clearReadyFrames: false);
                        return;
                    }

                    await Task.Delay(
                        TimeSpan.FromMilliseconds(150 * consecutiveTransientErrors),
                        token).ConfigureAwait(false);
                    continue;
                }

                // Any Success resets the streak, an empty 204 included.
                consecutiveTransientErrors = 0;
                // Terminal means FailTransport already ran or no token was available, so the
                // worker just exits.
                if (outcome == FetchOutcome.Terminal)
                    return;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (InvalidDataException)
        {
            // An oversized response body or a reorder-buffer overflow ends here as
            // protocol_failure.
            FailTransport("protocol_failure", clearReadyFrames: false);
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError("[remote-desktop] chunked transport poll worker failed", ex);
            FailTransport("relay_dropped", clearReadyFrames: false);
        }
    }

    /// <summary>
    /// Shared by the poll worker and prefetch tasks to GET frames from fromSeq with the given
    /// acknowledgement, optional limit and wait. A 204 only updates the watermark, and a 2xx body
    /// is decoded and ingested. Statuses are classified as in UploadBatchAsync. Network exceptions
    /// back off and yield TransientError on the last attempt, without failing the transport.
    /// </summary>
    private async Task<FetchOutcome> FetchRangeAsync(
        ulong fromSeq,
        ulong ackSeq,
        int? limit,
        int waitMs,
        CancellationToken cancellationToken)
    {
        var uri = new Uri($"{_framesUri}?{RemoteDesktopProtocol.SessionQueryParameter}={_sessionId}" +
                          $"&{RemoteDesktopProtocol.FromSeqQueryParameter}={fromSeq.ToString(CultureInfo.InvariantCulture)}" +
                          $"&{RemoteDesktopProtocol.AckSeqQueryParameter}={ackSeq.ToString(CultureInfo.InvariantCulture)}" +
                          (limit is null ? "" : $"&{RemoteDesktopProtocol.LimitQueryParameter}={limit.Value.ToString(CultureInfo.InvariantCulture)}") +
                          (waitMs <= 0 ? "" : $"&{RemoteDesktopProtocol.WaitQueryParameter}={waitMs.ToString(CultureInfo.InvariantCulture)}"));
        // Decide once whether transient failures must wait out a conditional probe.
        var forceConnectionClose = _forceConnectionClose ||
                                   (!uri.IsLoopback && TspuTransportBudget.IsActiveFor(uri));
        // Marks the poll worker's long-polling request: prefetches send limit 1. A primary poll
        // sent with wait 0 because availability was known does not count, unless _pollWaitMs
        // itself is 0.
        var isPrimaryPoll = limit is null && waitMs == _pollWaitMs;

        for (var attempt = 0; attempt < MaxRetryAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var token = _accessToken();
            if (string.IsNullOrWhiteSpace(token))
                return FetchOutcome.Terminal;

            try
            {
                using var request = CreateRequest(HttpMethod.Get, uri, token);
                request.Headers.Accept.ParseAdd("application/octet-stream");
                using var response = await _http
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false);

                // An empty reply counts as success; only the availability watermark changes.
                if (response.StatusCode == HttpStatusCode.NoContent)
                {
                    ObserveNoContentResponse(response, fromSeq, isPrimaryPoll);
                    return FetchOutcome.Success;
                }

                if (response.IsSuccessStatusCode)
                {
                    // The body is read under a size ceiling before decoding.
                    var body = await ReadBoundedResponseBytesAsync(response, cancellationToken)
                        .ConfigureAwait(false);
                    var frames = RemoteDesktopFrameBatch.Decode(body);
                    // Prefetch replies take this same path, so any frame they carry can fill a gap
                    // in the reorder buffer.
                    IngestFrames(frames, ReadAvailableUntilHeader(response));
                    return FetchOutcome.Success;
                }

                var transient = response.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests ||
                                (int)response.StatusCode >= 500;
                if (!transient)
                {
                    if (BearerRotatedSince(token, response))
                        continue;

                    FailTransport(ExtractTerminalReason(response, response.StatusCode), clearReadyFrames: false);
                    return FetchOutcome.Terminal;
                }

                await DelayRetryAsync(attempt, response, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or TimeoutException)
            {
                // Network failures return TransientError and leave the decision to the caller; the
                // poll worker counts a streak, and prefetches ignore it.
                if (attempt + 1 >= MaxRetryAttempts)
                    return FetchOutcome.TransientError;
                // Example: with a conditional probe in force, the first retry waits the larger of
                // 150 ms and ConditionalProbeAwareBackoff.
                var delay = TimeSpan.FromMilliseconds(150 * (attempt + 1));
                // A transient poll failure can still leave a complete conditional
                // probe to drain before the normal schedule resumes.
                if (forceConnectionClose)
                    delay = delay > TspuTransportBudget.ConditionalProbeAwareBackoff
                        ? delay
                        : TspuTransportBudget.ConditionalProbeAwareBackoff;
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
        }

        // Only retryable statuses or rotated-bearer retries use up the loop to reach here, and
        // unlike network errors these fail the transport.
        FailTransport("relay_dropped", clearReadyFrames: false);
        return FetchOutcome.Terminal;
    }

    /// <summary>
    /// Runs for 204 replies from both the poll worker and prefetches, adjusting the watermark under
    /// the inbound lock.
    /// </summary>
    private void ObserveNoContentResponse(HttpResponseMessage response, ulong fromSeq, bool isPrimaryPoll)
    {
        var availableUntil = ReadAvailableUntilHeader(response);
        lock (_inboundGate)
        {
            // A current primary poll that found nothing invalidates the availability
            // watermark. Other empty responses may still advertise followers that
            // are worth prefetching.
            if (isPrimaryPoll && fromSeq >= _nextExpectedSeq)
            {
                _knownAvailableUntil = null;
                return;
            }

            // A watermark at or past the cursor is kept and may launch prefetches; a stale or
            // missing one clears it.
            if (availableUntil is not null && availableUntil.Value >= _nextExpectedSeq)
            {
                _knownAvailableUntil = availableUntil.Value;
                TryStartPrefetchesLocked();
            }
            else
            {
                _knownAvailableUntil = null;
            }
        }
    }

    /// <summary>
    /// Merges a decoded batch into the reorder buffer, then moves every contiguous frame from
    /// _nextExpectedSeq into the ready queue, advancing cursor and acknowledgement together.
    /// Duplicates are dropped, and a Close frame ends the inbound side. Any progress pulses both
    /// waiter signals before more prefetches are considered. Everything runs under the inbound
    /// lock, so concurrent replies from the poll worker and prefetches are serialized.
    /// </summary>
    private void IngestFrames(IReadOnlyList<byte[]> frames, ulong? availableUntil)
    {
        lock (_inboundGate)
        {
            if (_inboundCompleted)
                return;

            // A header value replaces the watermark even if it is lower; only an empty batch
            // without the header clears it.
            if (availableUntil is not null)
            {
                _knownAvailableUntil = availableUntil.Value;
            }
            else if (frames.Count == 0)
            {
                _knownAvailableUntil = null;
            }

            for (var i = 0; i < frames.Count; i++)
            {
                var frame = frames[i];
                var sequence = RemoteDesktopFrameBatch.ReadSequence(frame);
                // Ignore duplicates below the expected cursor. A pathological forward
                // gap beyond the buffer ceiling is a protocol failure, not an invitation
                // to grow the buffer without bound.
                if (sequence < _nextExpectedSeq)
                    continue;
                // Example: cursor 1000 accepts sequences 1000 through 1143; 1144 or higher throws,
                // as does a new key when 144 are already buffered.
                if (sequence >= _nextExpectedSeq + (ulong)MaxReorderFrames ||
                    (!_reorderBuffer.ContainsKey(sequence) && _reorderBuffer.Count >= MaxReorderFrames))
                {
                    throw new InvalidDataException("Remote desktop reorder buffer limit exceeded.");
                }
                // TryAdd keeps the first copy when the same future sequence arrives twice.
                _reorderBuffer.TryAdd(sequence, frame);
            }

            var progressed = false;
            // Example: cursor 10 with buffered 10, 11 and 13 delivers 10 and 11, leaves 13
            // waiting, and sets cursor and ack to 12.
            while (_reorderBuffer.Remove(_nextExpectedSeq, out var frame))
            {
                _readyFrames.Enqueue(frame);
                _nextExpectedSeq++;
                _ackedSeq = _nextExpectedSeq;
                progressed = true;

                if (RemoteDesktopFrameBatch.ReadFrameType(frame) == RemoteDesktopFrameType.Close)
                {
                    // Do not acknowledge beyond Close; any higher frame is discarded.
                    _inboundCompleted = true;
                    _reorderBuffer.Clear();
                    break;
                }
            }

            // A watermark the cursor has already passed says nothing about new frames, so it is
            // dropped.
            if (_knownAvailableUntil is not null && _knownAvailableUntil.Value < _nextExpectedSeq)
                _knownAvailableUntil = null;

            if (progressed)
            {
                PulseSignal(ref _readyFrameSignal);
                PulseSignal(ref _inboundStateSignal);
            }

            if (!_inboundCompleted)
                TryStartPrefetchesLocked();
        }
    }

    /// <summary>
    /// Must be called with _inboundGate held. Starts single-frame fetches for followers after
    /// _nextExpectedSeq, up to the window end or the watermark. Sequences already buffered or in
    /// flight are skipped, and no more start once ParallelPrefetchWorkers are running. It never
    /// targets _nextExpectedSeq itself, which stays the poll worker's job.
    /// </summary>
    private void TryStartPrefetchesLocked()
    {
        if (_inboundCompleted || _transportCts.IsCancellationRequested ||
            _knownAvailableUntil is not { } availableUntil)
        {
            return;
        }

        // Example: cursor 20 with watermark 20 has no followers, so nothing starts.
        if (_readyFrames.Count >= MaxReadyQueueFrames ||
            availableUntil <= _nextExpectedSeq)
        {
            return;
        }

        // Finished tasks are pruned so the list holds only prefetches that are running or just
        // finished.
        _prefetchTasks.RemoveAll(task => task.IsCompleted);

        // MaxPrefetchAhead is the follower window after the expected frame.
        var targetUpper = _nextExpectedSeq + (ulong)MaxPrefetchAhead - 1UL;
        if (targetUpper > availableUntil)
            targetUpper = availableUntil;

        for (var seq = _nextExpectedSeq + 1UL;
             seq <= targetUpper && _activePrefetchCount < ParallelPrefetchWorkers;
             seq++)
        {
            if (_reorderBuffer.ContainsKey(seq) || !_inFlightPrefetches.Add(seq))
                continue;

            _activePrefetchCount++;
            var targetSeq = seq;
            // The acknowledgement is captured now; the prefetch sends this value even if the
            // cursor moves before its request goes out.
            var ackSnapshot = _ackedSeq;
            _prefetchTasks.Add(Task.Run(() => RunPrefetchAsync(targetSeq, ackSnapshot)));
        }
    }

    /// <summary>
    /// Fetches exactly one frame with no long-poll wait and does not look at the outcome. The
    /// finally block releases the sequence, wakes the poll worker in case it was waiting on this
    /// sequence, and refills the prefetch pool.
    /// </summary>
    private async Task RunPrefetchAsync(ulong seq, ulong ackSnapshot)
    {
        try
        {
            // Speculative reads are non-binding. Every frame in the response is
            // cached when it completes a future gap.
            await FetchRangeAsync(seq, ackSnapshot, limit: 1, waitMs: 0, _transportCts.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Refilling after cancellation is harmless because TryStartPrefetchesLocked returns
            // immediately once the transport is cancelled.
            lock (_inboundGate)
            {
                _inFlightPrefetches.Remove(seq);
                _activePrefetchCount--;
                PulseSignal(ref _inboundStateSignal);
                TryStartPrefetchesLocked();
            }
        }
    }

    /// <summary>
    /// Builds every relay request with connection handling from TspuTransportBudget, the client
    /// version stamp, and the bearer and device id headers. The header values are added without
    /// validation, exactly as given.
    /// </summary>
    private HttpRequestMessage CreateRequest(HttpMethod method, Uri uri, string bearer)
    {
        var request = new HttpRequestMessage(method, uri);
        var useConnectionClose = _forceConnectionClose || !uri.IsLoopback ||
                                 TspuTransportBudget.IsActiveFor(uri);
        TspuTransportBudget.ConfigureChunkRequest(request, useConnectionClose);
        ClientVersionInfo.Stamp(request);
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bearer);
        request.Headers.TryAddWithoutValidation("X-Device-Id", _deviceId);
        return request;
    }

    /// <summary>
    /// Reads the body in 8192-byte chunks and throws InvalidDataException once the total would
    /// exceed 66816 bytes, rejecting an oversized reply before it is fully buffered. Example: 65536
    /// bytes held plus a 2048-byte read gives 67584 and throws.
    /// </summary>
    private static async Task<byte[]> ReadBoundedResponseBytesAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        var contentStream = await response.Content
            .ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);

        await using (contentStream.ConfigureAwait(false))
        using (var buffer = new MemoryStream())
        {
            var chunk = new byte[8192];
            while (true)
            {
                var read = await contentStream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false);
                if (read <= 0)
                    break;
                if (buffer.Length + read > 66816)
                {
                    throw new InvalidDataException(
                        "Remote desktop batch response exceeded the protocol ceiling.");
                }
                buffer.Write(chunk, 0, read);
            }

            return buffer.ToArray();
        }
    }

    /// <summary>
    /// Returns the first header value that parses as plain unsigned decimal digits after trimming.
    /// Signs, separators and unparsable values are skipped, and a missing header gives null.
    /// </summary>
    private static ulong? ReadAvailableUntilHeader(HttpResponseMessage response)
    {
        if (!response.Headers.TryGetValues("X-Remote-Desktop-Available-Until", out var values))
            return null;

        foreach (var raw in values)
        {
            if (ulong.TryParse(raw.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value))
                return value;
        }
        return null;
    }

    /// <summary>
    /// Treats a 401 as retryable only when no known reason header came back and the token source
    /// now returns a different non-blank token than the one just sent.
    /// </summary>
    private bool BearerRotatedSince(string bearer, HttpResponseMessage response)
    {
        if (response.StatusCode != HttpStatusCode.Unauthorized || HasKnownReasonHeader(response))
            return false;

        var observed = _accessToken();
        return !string.IsNullOrWhiteSpace(observed) &&
               !string.Equals(observed, bearer, StringComparison.Ordinal);
    }

    private static bool HasKnownReasonHeader(HttpResponseMessage response)
    {
        return response.Headers.TryGetValues("X-Remote-Desktop-Reason", out var values) &&
               values.Any(raw => RemoteDesktopReason.NormalizeKnown(raw) is not null);
    }

    /// <summary>
    /// Prefers the first reason header value that RemoteDesktopReason.NormalizeKnown accepts;
    /// otherwise 401 and 403 map to device_revoked and every other status to relay_dropped.
    /// </summary>
    private static string ExtractTerminalReason(HttpResponseMessage response, HttpStatusCode status)
    {
        if (response.Headers.TryGetValues("X-Remote-Desktop-Reason", out var values))
        {
            foreach (var raw in values)
            {
                var normalized = RemoteDesktopReason.NormalizeKnown(raw);
                if (normalized is not null)
                {
                    return normalized;
                }
            }
        }

        return status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
            ? "device_revoked"
            : "relay_dropped";
    }

    /// <summary>
    /// Backs off 150 ms times the attempt number, lengthened by a positive Retry-After delta but
    /// capped at 1500 ms; an absolute Retry-After date is ignored. Example: attempt 0 with
    /// Retry-After 5 s waits 1500 ms, while 0.1 s still waits 150 ms because the base delay is the
    /// clamp floor.
    /// </summary>
    private static async Task DelayRetryAsync(int attempt, HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var milliseconds = 150 * (attempt + 1);
        if (response.Headers.RetryAfter?.Delta is { } delta && delta > TimeSpan.Zero)
        {
            milliseconds = (int)Math.Clamp(delta.TotalMilliseconds, milliseconds, 1500);
        }

        await Task.Delay(TimeSpan.FromMilliseconds(milliseconds), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Records the first reason, completes both halves, wakes every waiter, then cancels all work.
    /// With clearReadyFrames false, frames already in order stay readable, and ReceiveFrameAsync
    /// drains them before returning null.
    /// </summary>
    private void FailTransport(string reason, bool clearReadyFrames)
    {
        // CompareExchange keeps the earliest reason when several workers fail at once.
        Interlocked.CompareExchange(ref _terminalReasonCode, reason, null);
        lock (_inboundGate)
        {
            if (clearReadyFrames)
                _readyFrames.Clear();
            _reorderBuffer.Clear();
            _inboundCompleted = true;
            PulseSignal(ref _readyFrameSignal);
            PulseSignal(ref _inboundStateSignal);
        }

        lock (_outboundGate)
        {
            _outboundInputCompleted = true;
            PulseSignal(ref _outboundDataSignal);
            PulseSignal(ref _outboundSpaceSignal);
        }

        CancelTransport();
    }

    /// <summary>
    /// Swallows ObjectDisposedException so a cancellation racing with disposal of the token source
    /// does not throw.
    /// </summary>
    private void CancelTransport()
    {
        try
        {
            _transportCts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Continuations run asynchronously, so pulsing under a lock never runs a waiter's code inline
    /// while that lock is held.
    /// </summary>
    private static TaskCompletionSource NewSignal()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Swaps in a fresh signal before completing the old one, so each signal fires once: waiters
    /// holding the old task wake, and later waiters wait for the next pulse. Callers hold the lock
    /// that guards the field.
    /// </summary>
    private static void PulseSignal(ref TaskCompletionSource signal)
    {
        var waiters = signal;
        signal = NewSignal();
        waiters.TrySetResult();
    }
}
