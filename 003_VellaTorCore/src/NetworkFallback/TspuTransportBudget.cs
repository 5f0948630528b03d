using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Core.NetworkFallback;

/// <summary>
/// All latch and probe state is static and shared by the whole process. Times are
/// Environment.TickCount64 milliseconds, so wall-clock changes never shorten or stretch a latch.
/// </summary>
public static class TspuTransportBudget
{
    // Chunk size kept well below the ~64 KiB freeze threshold.
    public const int ChunkBytes = 12 * 1024;

    public const int ParallelChunkWorkers = 12;
    public const int MaxChunkedUploadBytes = 20 * 1024 * 1024;
    public const int TspuMaxFreezeThresholdBytes = 64 * 1024;
    public const int DefaultPageLimit = 8;
    public const int DefaultNotSentLowWaterBytes = 128 * 1024;
    public const int ConservativeWanBytesPerSecond = 16 * 1024;
    public const int ProbeBaseHeadroomSeconds = 15;

    private const int IpProtocolTcp = 6;
    private const int LinuxTcpNotSentLowWater = 25;
    private const int MacOsTcpNotSentLowWater = 0x201;

    public static readonly TimeSpan LatchDuration = TimeSpan.FromMinutes(15);

    // Recovery probes keep running while latched instead of passively waiting
    // out the latch; TryClaimRecoveryProbe paces them.
    public static readonly TimeSpan RecoveryProbeInterval = TimeSpan.FromSeconds(12);

    public static readonly HttpRequestOptionsKey<Action> PieceAcknowledgedOption =
        new("VellaTor.Tspu.Piece.Acknowledged");

    public static readonly TimeSpan DefaultStreamIdleTimeout = TimeSpan.FromSeconds(12);

    /// <summary>
    /// Least wait before retrying a poll that failed on a forced fresh connection, so a
    /// conditional recovery probe still in flight can finish before the next attempt.
    /// </summary>
    public static readonly TimeSpan ConditionalProbeAwareBackoff = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan BulkStreamIdleTimeout = TimeSpan.FromSeconds(120);
    public static readonly TimeSpan DefaultChunkTimeout = TimeSpan.FromSeconds(15);

    public const string UploadIdHeader = "X-Tspu-Upload-Id";
    public const string ChunkModeHeader = "X-Tspu-Chunk-Mode";
    public const string ChunkOffsetHeader = "X-Tspu-Chunk-Offset";
    public const string TotalLengthHeader = "X-Tspu-Total-Length";
    public const string OriginalContentTypeHeader = "X-Tspu-Original-Content-Type";
    public const string ChunkAckHeader = "X-Tspu-Chunk-Ack";

    /// <summary>
    /// long.MinValue means never set. Every real tick compares greater, so the latch starts out
    /// inactive.
    /// </summary>
    private static long _activeUntilTick = long.MinValue;
    private static readonly TimeSpan RelatchWindow = TimeSpan.FromMinutes(2);
    private static long _lastRecoveryProbeTick = long.MinValue;
    // Adaptive cadence: when a recovery probe clears the latch and a stall
    // re-arms it within RelatchWindow, the probe interval is widened.
    private static long _lastProbeClearTick = long.MinValue;
    private static long _recoveryProbeIntervalMs = (long)RecoveryProbeInterval.TotalMilliseconds;

    // Intervention latch per endpoint authority, so a throttled peer only
    // restricts traffic to that peer. The global latch remains the conservative
    // fallback for when the target isn't known.
    private static readonly ConcurrentDictionary<string, long> ActiveUntilByAuthority =
        new(StringComparer.OrdinalIgnoreCase);

    public static bool IsActive =>
        Environment.TickCount64 < Interlocked.Read(ref _activeUntilTick);

    /// <summary>
    /// True when cautious (TSPU-active) transport behaviour applies for <paramref name="uri"/>’s
    /// endpoint: either a latch was recorded for it, or, for a missing or relative URI, the
    /// global latch is active.
    /// </summary>
    public static bool IsActiveFor(Uri? uri)
    {
        if (uri is null || !uri.IsAbsoluteUri)
        {
            return IsActive;
        }

        var authority = uri.GetLeftPart(UriPartial.Authority);
        // Expired entries stay in the map until cleared and simply read as inactive.
        return ActiveUntilByAuthority.TryGetValue(authority, out var until)
               && Environment.TickCount64 < until;
    }

    /// <summary>
    /// Latches cautious transport behaviour globally (used when the target endpoint is unknown).
    /// Returns true when this call newly activated the latch (previously inactive).
    /// </summary>
    public static bool RecordStreamStall()
    {
        var now = Environment.TickCount64;
        // Runs before the latch is re-armed, so a stall that follows a probe-driven clear can
        // widen the probe interval.
        NoteRelatchAfterRecovery(now);
        var newActiveUntil = now + (long)LatchDuration.TotalMilliseconds;
        var previousActiveUntil = Interlocked.Exchange(ref _activeUntilTick, newActiveUntil);
        // Reports a fresh activation only when the replaced expiry had already passed. The first
        // stall after start sees long.MinValue and returns true.
        return now >= previousActiveUntil;
    }

    /// <summary>
    /// Latches cautious transport behaviour for the specific endpoint <paramref name="uri"/>
    /// and refreshes the global latch. Returns true when this call newly activated the latch
    /// for that endpoint (previously inactive).
    /// </summary>
    public static bool RecordStreamStall(Uri? uri)
    {
        if (uri is null || !uri.IsAbsoluteUri)
        {
            // Cannot scope the target, so latch globally (conservative).
            return RecordStreamStall();
        }

        var now = Environment.TickCount64;
        var newUntil = now + (long)LatchDuration.TotalMilliseconds;
        var authority = uri.GetLeftPart(UriPartial.Authority);
        // Read before the overwrite, so an expired entry counts as inactive and the call reports a
        // new activation.
        var wasActive = ActiveUntilByAuthority.TryGetValue(authority, out var existing) && now < existing;
        ActiveUntilByAuthority[authority] = newUntil;
        // Keep the global latch armed too, so gates that don't know the target
        // endpoint still see the stall.
        RecordStreamStall();
        return !wasActive;
    }

    /// <summary>
    /// A chunked upload that keeps making progress extends an active latch for its endpoint
    /// (bounded by <see cref="LatchDuration"/> from now), so long uploads don't see the latch
    /// expire mid-transfer. Returns true when the latch was extended.
    /// </summary>
    public static bool ExtendLatchAfterChunkedProgress(Uri? uri)
    {
        if (uri is null || !uri.IsAbsoluteUri)
        {
            return false;
        }

        var authority = uri.GetLeftPart(UriPartial.Authority);
        var now = Environment.TickCount64;
        if (!ActiveUntilByAuthority.TryGetValue(authority, out var existing) || now >= existing)
        {
            return false;
        }

        var next = now + (long)LatchDuration.TotalMilliseconds;
        // The expiry only moves forward. A latch armed at t0 expires at t0+15min; progress at
        // t0+5min moves it to t0+20min. If another thread changed the entry since the read,
        // TryUpdate fails and false is returned without a retry.
        return next > existing && ActiveUntilByAuthority.TryUpdate(authority, next, existing);
    }

    /// <summary>
    /// Returns the stored tick even after it has passed. Null means the authority was never latched
    /// or was cleared.
    /// </summary>
    internal static long? LatchExpiryTickFor(Uri uri)
    {
        var authority = uri.GetLeftPart(UriPartial.Authority);
        return ActiveUntilByAuthority.TryGetValue(authority, out var until) ? until : null;
    }

    /// <summary>
    /// Forces the shared transport latch (global and, when <paramref name="uri"/> is absolute, for
    /// that authority too) back to inactive, so consumers branched via <see cref="IsActiveFor"/>
    /// re-enter their normal paths. The global latch is only cleared when no authority remains
    /// latched. The next genuine stall re-latches normally.
    /// Returns true when an active latch (global or for the authority) was cleared.
    /// </summary>
    public static bool ClearStall(Uri? uri = null)
    {
        var outcome = ClearStallCore(uri);
        return outcome.GlobalWasActive || outcome.AuthorityWasActive;
    }

    private readonly record struct ClearOutcome(
        bool GlobalWasActive,
        bool AuthorityWasActive,
        bool GlobalCleared
    );

    private static ClearOutcome ClearStallCore(Uri? uri)
    {
        // The global expiry is read before any removal. The CompareExchange below then clears only
        // if no stall re-armed the global latch in the meantime, so a fresh stall is never wiped.
        var snapshot = Interlocked.Read(ref _activeUntilTick);
        var now = Environment.TickCount64;
        var authorityWasActive = false;

        if (uri is not null && uri.IsAbsoluteUri)
        {
            var authority = uri.GetLeftPart(UriPartial.Authority);
            // Removing by key and value leaves the entry alone if another thread re-latched it
            // after the read. An expired entry is still removed, but it is reported as not active.
            if (ActiveUntilByAuthority.TryGetValue(authority, out var authorityUntil)
                && ActiveUntilByAuthority.TryRemove(
                    new KeyValuePair<string, long>(authority, authorityUntil)))
            {
                authorityWasActive = now < authorityUntil;
            }
        }

        // The global latch is kept while any other authority is still live. It only counts as
        // cleared if it was live at the snapshot.
        var globalCleared = !AnyAuthorityLatched(now)
                            && Interlocked.CompareExchange(
                                   ref _activeUntilTick, long.MinValue, snapshot) == snapshot
                            && now < snapshot;
        // GlobalWasActive reflects the snapshot, whether or not the global latch was actually
        // dropped.
        return new ClearOutcome(now < snapshot, authorityWasActive, globalCleared);
    }

    /// <summary>
    /// <see cref="ClearStall(Uri?)"/> for callers whose clear is evidence-based
    /// — a recovery probe actually sent traffic that passed. The clear time is
    /// stamped so a subsequent quick re-latch widens the probe interval.
    /// </summary>
    public static bool ClearStallAfterRecoveryProbe(Uri uri)
    {
        var outcome = ClearStallCore(uri);
        // Uses GlobalCleared, not GlobalWasActive. The clear stamp is set only when this probe
        // really dropped a live latch, not when other authorities kept the global latch armed.
        var cleared = outcome.AuthorityWasActive || outcome.GlobalCleared;
        if (cleared)
        {
            Interlocked.Exchange(ref _lastProbeClearTick, Environment.TickCount64);
        }

        return cleared;
    }

    /// <summary>Current recovery-probe pacing: base interval, doubling (bounded by
    /// the latch duration) whenever a just-cleared latch re-arms within
    /// <see cref="RelatchWindow"/>.</summary>
    public static TimeSpan CurrentRecoveryProbeInterval =>
        TimeSpan.FromMilliseconds(Interlocked.Read(ref _recoveryProbeIntervalMs));

    private static void NoteRelatchAfterRecovery(long now)
    {
        var lastClear = Interlocked.Read(ref _lastProbeClearTick);
        // The CompareExchange consumes the clear stamp. Only one stall per clear evaluates the
        // relatch, so concurrent stalls cannot double the interval twice.
        if (lastClear == long.MinValue
            || Interlocked.CompareExchange(ref _lastProbeClearTick, long.MinValue, lastClear) != lastClear)
        {
            return;
        }

        // Each quick relatch doubles the interval: 12s, 24s, 48s, and so on, capped at the 900s
        // latch duration.
        if (now - lastClear < (long)RelatchWindow.TotalMilliseconds)
        {
            var current = Interlocked.Read(ref _recoveryProbeIntervalMs);
            var widened = Math.Min(current * 2, (long)LatchDuration.TotalMilliseconds);
            Interlocked.Exchange(ref _recoveryProbeIntervalMs, widened);
            if (widened != current)
            {
                Telemetry.CaptureNotice(
                    $"TSPU latch re-armed within {RelatchWindow.TotalSeconds:0}s of a passed recovery probe; "
                    + $"probe interval now {widened / 1000}s",
                    "sync.tspu",
                    "tspu-relatch-after-recovery-probe");
            }

            return;
        }

        // A relatch outside the window resets pacing to the 12s base. With no clear stamp, the
        // interval is left as it is.
        Interlocked.Exchange(
            ref _recoveryProbeIntervalMs,
            (long)RecoveryProbeInterval.TotalMilliseconds);
    }

    private static bool AnyAuthorityLatched(long now)
    {
        foreach (var entry in ActiveUntilByAuthority)
        {
            if (now < entry.Value)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Atomically claims the right to run one lightweight TSPU recovery probe per
    /// <paramref name="interval"/> — across ALL endpoints. Without the interval, every
    /// automation tick while latched would fire its own probe.
    /// </summary>
    public static bool TryClaimRecoveryProbe(TimeSpan? interval = null)
    {
        var now = Environment.TickCount64;
        // Probe when the global latch is active or any per-authority latch is,
        // so an endpoint latched only by its own authority still gets probed.
        var probeNeeded = now < Interlocked.Read(ref _activeUntilTick);
        if (!probeNeeded)
        {
            foreach (var entry in ActiveUntilByAuthority)
            {
                if (now < entry.Value)
                {
                    probeNeeded = true;
                    break;
                }
            }
        }

        if (!probeNeeded)
        {
            return false;
        }

        // An explicit interval overrides the adaptive one for this claim only.
        var probeInterval = (long)(interval ?? CurrentRecoveryProbeInterval).TotalMilliseconds;
        var lastProbe = Interlocked.Read(ref _lastRecoveryProbeTick);
        // The very first claim always succeeds. Among concurrent callers only the CompareExchange
        // winner gets the probe. The interval runs from the last claim, not from the end of a
        // probe.
        return (lastProbe == long.MinValue || now - lastProbe >= probeInterval)
               && Interlocked.CompareExchange(ref _lastRecoveryProbeTick, now, lastProbe) == lastProbe;
    }

    public static void ResetForTesting()
    {
        Interlocked.Exchange(ref _activeUntilTick, long.MinValue);
        Interlocked.Exchange(ref _lastRecoveryProbeTick, long.MinValue);
        Interlocked.Exchange(ref _lastProbeClearTick, long.MinValue);
        Interlocked.Exchange(
            ref _recoveryProbeIntervalMs,
            (long)RecoveryProbeInterval.TotalMilliseconds);
        ActiveUntilByAuthority.Clear();
    }

    public static TimeSpan ComputeUnchunkedProbeTimeout(long contentLengthBytes)
    {
        // Zero, negative or unknown-as-zero lengths get the base 15s.
        if (contentLengthBytes <= 0)
        {
            return TimeSpan.FromSeconds(15);
        }

        // Example: 1 MiB is 1048576/16384 = 64s, plus 15s headroom, giving 79s.
        var estimatedSeconds = Math.Ceiling(contentLengthBytes / (double)ConservativeWanBytesPerSecond);
        return TimeSpan.FromSeconds(ProbeBaseHeadroomSeconds + estimatedSeconds);
    }

    /// <summary>
    /// Write-stall timeout for streaming a probe. The bytes written so far are taken as the
    /// amount that may still be buffered, clamped between 128 KiB and
    /// <see cref="MaxAssumedSocketBufferBytes"/>, drained at the conservative WAN rate,
    /// plus the base headroom.
    /// </summary>
    public static TimeSpan ComputeProbeWriteStallTimeout(long bytesWrittenSoFar)
    {
        const long minimumBufferedBytes = 128 * 1024;

        // Negative input is treated as 0. Examples: 0 bytes written assumes 128 KiB, so 8s+15s =
        // 23s. 4 MiB written is clamped to 1 MiB, so 64s+15s = 79s.
        var estimatedBufferedBytes = Math.Min(
            Math.Max(Math.Max(0L, bytesWrittenSoFar), minimumBufferedBytes),
            MaxAssumedSocketBufferBytes);
        var seconds = ProbeBaseHeadroomSeconds
            + Math.Ceiling(estimatedBufferedBytes / (double)ConservativeWanBytesPerSecond);
        return TimeSpan.FromSeconds(seconds);
    }

    public const int UnchunkedProbeVerificationLimitBytes = 2 * 1024 * 1024;
    public const int StreamWriteSliceBytes = 16 * 1024;
    public const int MaxAssumedSocketBufferBytes = 1024 * 1024;

    /// <summary>
    /// Timeout for the final commit chunk: 30 s headroom plus one second per started 128 KiB
    /// of the declared total, with the extra capped at 150 s, so a wedged commit fails within
    /// a bounded window.
    /// </summary>
    public static TimeSpan ComputeCommitChunkTimeout(long totalPayloadBytes)
    {
        const int commitHeadroomSeconds = 30;
        const double bytesPerExtraSecond = 128 * 1024;
        const long maximumExtraSeconds = 150;

        if (totalPayloadBytes <= 0)
        {
            return TimeSpan.FromSeconds(commitHeadroomSeconds);
        }

        // Example: 1 byte gives 31s. The cap is reached at 150×128 KiB = 18.75 MiB, so a 20 MiB
        // upload gets 30+150 = 180s.
        var extraSeconds = Math.Clamp(
            (long)Math.Ceiling(totalPayloadBytes / bytesPerExtraSecond),
            0L,
            maximumExtraSeconds);
        return TimeSpan.FromSeconds(commitHeadroomSeconds + extraSeconds);
    }

    public static bool TryApplyNotSentLowWater(
        Socket socket,
        int lowWaterBytes = DefaultNotSentLowWaterBytes)
    {
        ArgumentNullException.ThrowIfNull(socket);

        try
        {
            // Disables Nagle coalescing so small chunk writes go out without waiting for earlier
            // data to be acknowledged.
            socket.NoDelay = true;
        }
        catch (Exception ex) when (ex is SocketException
                                    or PlatformNotSupportedException
                                    or NotSupportedException
                                    or ObjectDisposedException)
        {
            // NoDelay is best effort; the low-water option is still attempted.
        }

        int optionName;
        if (OperatingSystem.IsLinux())
        {
            optionName = LinuxTcpNotSentLowWater;
        }
        else if (OperatingSystem.IsMacOS())
        {
            optionName = MacOsTcpNotSentLowWater;
        }
        else
        {
            // On other platforms no low-water option is set and false is returned, though NoDelay
            // may already have been applied.
            return false;
        }

        try
        {
            socket.SetRawSocketOption(
                IpProtocolTcp,
                optionName,
                BitConverter.GetBytes(Math.Max(1024, lowWaterBytes)));
            return true;
        }
        catch (Exception ex) when (
            ex is SocketException
                or PlatformNotSupportedException
                or NotSupportedException
                or ObjectDisposedException)
        {
            return false;
        }
    }

    public static SocketsHttpHandler CreateWanAwareSocketsHttpHandler(
        TimeSpan? connectTimeout = null,
        int lowWaterBytes = DefaultNotSentLowWaterBytes)
    {
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            ConnectTimeout = connectTimeout ?? TimeSpan.FromSeconds(20),
            PooledConnectionLifetime = TimeSpan.FromMinutes(15),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(5)
        };

        // A custom connect path, so every pooled connection gets the socket tuning before it
        // connects.
        handler.ConnectCallback = async (context, cancellationToken) =>
        {
            var endPoint = context.DnsEndPoint;
            IPAddress[] addresses;
            // A literal IP host skips DNS.
            if (IPAddress.TryParse(endPoint.Host, out var literalAddress))
            {
                addresses = [literalAddress];
            }
            else
            {
                addresses = await Dns.GetHostAddressesAsync(endPoint.Host, cancellationToken)
                    .ConfigureAwait(false);
            }

            return await ConnectToAddressesAsync(addresses, endPoint.Port, lowWaterBytes, cancellationToken)
                .ConfigureAwait(false);
        };

        return handler;
    }

    internal static async ValueTask<Stream> ConnectToAddressesAsync(
        IReadOnlyList<IPAddress> addresses,
        int port,
        int lowWaterBytes,
        CancellationToken cancellationToken,
        Action<Socket>? onSocketCreated = null)
    {
        Exception? lastError = null;

        // Addresses are tried one at a time in resolver order. Families the OS does not support
        // are skipped. An empty or fully skipped list ends in the fallback SocketException.
        foreach (var address in addresses)
        {
            if (address.AddressFamily == AddressFamily.InterNetworkV6
                && !Socket.OSSupportsIPv6)
            {
                continue;
            }

            if (address.AddressFamily == AddressFamily.InterNetwork
                && !Socket.OSSupportsIPv4)
            {
                continue;
            }

            Socket? socket = null;
            try
            {
                socket = new Socket(
                    address.AddressFamily,
                    SocketType.Stream,
                    ProtocolType.Tcp);
                // Expose the raw socket before connect so the owner can observe
                // and interrupt it at any point, including during connect.
                onSocketCreated?.Invoke(socket);
                // Applied before ConnectAsync. The result is ignored because the tuning is best
                // effort.
                TryApplyNotSentLowWater(socket, lowWaterBytes);

                await socket
                    .ConnectAsync(new IPEndPoint(address, port), cancellationToken)
                    .ConfigureAwait(false);

                // The stream owns the socket, so disposing the stream closes it. On failure the
                // socket is disposed here instead.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (Exception ex)
            {
                socket?.Dispose();
                // Only the caller's own cancellation aborts the loop. Other cancellations and
                // socket errors move on to the next address.
                if (ex is OperationCanceledException && cancellationToken.IsCancellationRequested)
                {
                    throw;
                }

                lastError = ex;
            }
        }

        throw lastError ?? new SocketException(11001);
    }

    /// <summary>
    /// Shapes <paramref name="request"/> for per-chunk upload traffic: pins HTTP/1.1 (or lower),
    /// and sets Connection: close when <paramref name="forceCloseConnection"/> is set or the
    /// transport is latched for the request's endpoint.
    /// </summary>
    public static void ConfigureChunkRequest(HttpRequestMessage request, bool forceCloseConnection)
    {
        ArgumentNullException.ThrowIfNull(request);
        // HTTP/1.1 or lower never multiplexes, so each chunk request has a connection to itself.
        request.Version = System.Net.HttpVersion.Version11;
        request.VersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
        if (forceCloseConnection || IsActiveFor(request.RequestUri))
        {
            request.Headers.ConnectionClose = true;
        }
    }

    internal static bool IsLargeTspuCommitRequest(HttpRequestMessage request)
    {
        // Matches only the exact, case-sensitive value "commit" after trimming. Any one of several
        // header values is enough.
        var isCommit = request.Headers.TryGetValues(ChunkModeHeader, out var chunkModes)
                       && chunkModes.Any(value => string.Equals(value.Trim(), "commit", StringComparison.Ordinal));
        return isCommit
               && request.Headers.TryGetValues(TotalLengthHeader, out var lengths)
               && lengths.Any(value => long.TryParse(
                   value.Trim(),
                   NumberStyles.None,
                   CultureInfo.InvariantCulture,
                   out var length)
                   && length > TspuMaxFreezeThresholdBytes);
    }

    /// <summary>
    /// True when a request's response headers are expected promptly, so a delay may be watched as a
    /// stall. The override bypasses only the loopback and large-commit exemptions, never the
    /// long-poll paths.
    /// </summary>
    private static bool ShouldDetectLeafHeaderStall(
        HttpRequestMessage request,
        TimeSpan? stallTimeoutOverride)
    {
        var uri = request.RequestUri;
        if (uri is null || !uri.IsAbsoluteUri)
        {
            return false;
        }

        // Loopback targets don't feed the intervention latch unless the caller
        // passes an explicit stall timeout.
        if (!stallTimeoutOverride.HasValue && uri.IsLoopback)
        {
            return false;
        }

        // A large commit's response can legitimately take minutes, so it is not
        // watched unless an explicit stall timeout is given.
        if (!stallTimeoutOverride.HasValue && IsLargeTspuCommitRequest(request))
        {
            return false;
        }

        // Trailing slashes are trimmed so "/wait/" matches like "/wait".
        var path = uri.AbsolutePath.TrimEnd('/');
        if (path.EndsWith("/wait", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith("/events", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith("/stream", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith("/listen", StringComparison.OrdinalIgnoreCase)
            || IsRemoteDesktopLongPollRequest(request, path, uri))
        {
            return false;
        }

        if (request.Content is null)
        {
            return true;
        }

        var contentLength = request.Content.Headers.ContentLength;
        // A null length does not match this pattern. Known lengths up to 64 KiB are watched, and
        // known larger ones never are.
        if (contentLength is <= TspuMaxFreezeThresholdBytes)
        {
            return true;
        }

        // A body of unknown length is watched only when it is JSON.
        return !contentLength.HasValue
               && string.Equals(
                   request.Content.Headers.ContentType?.MediaType,
                   "application/json",
                   StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRemoteDesktopLongPollRequest(HttpRequestMessage request, string path, Uri uri)
    {
        if (request.Method != HttpMethod.Get
            || !string.Equals(path, "/remote-desktop/frames", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The first waitMs parameter decides. Zero, a sign or a non-numeric value means it is not
        // a long poll.
        var query = uri.Query.AsSpan().TrimStart('?');
        while (!query.IsEmpty)
        {
            var separator = query.IndexOf('&');
            var part = separator >= 0 ? query[..separator] : query;
            query = separator >= 0 ? query[(separator + 1)..] : ReadOnlySpan<char>.Empty;

            if (part.StartsWith("waitMs=", StringComparison.OrdinalIgnoreCase))
            {
                return int.TryParse(
                           part["waitMs=".Length..],
                           NumberStyles.None,
                           CultureInfo.InvariantCulture,
                           out var waitMs)
                       && waitMs > 0;
            }
        }

        return false;
    }

    public static bool IsSocketStallOrReset(Exception exception, CancellationToken callerToken)
    {
        // Cancellation by the caller never counts as a stall, whatever the exception.
        if (callerToken.IsCancellationRequested)
            return false;

        return exception switch
        {
            OperationCanceledException => true,
            IOException ioEx when ioEx is not FileNotFoundException and not DirectoryNotFoundException and not PathTooLongException => true,
            HttpRequestException httpEx when !httpEx.StatusCode.HasValue && httpEx.InnerException is IOException or OperationCanceledException => true,
            _ => false
        };
    }

    public static bool IsTransportStall(
        Exception exception,
        CancellationToken callerToken,
        bool treatJsonFailureAsStall = false)
    {
        if (callerToken.IsCancellationRequested)
            return false;

        // Broader than IsSocketStallOrReset: any status-less HttpRequestException counts, and JSON
        // failures count only when the caller opts in.
        return exception switch
        {
            OperationCanceledException => true,
            HttpRequestException httpEx when !httpEx.StatusCode.HasValue => true,
            JsonException => treatJsonFailureAsStall,
            IOException ioEx when ioEx is not FileNotFoundException and not DirectoryNotFoundException and not PathTooLongException => true,
            _ => false
        };
    }
}
