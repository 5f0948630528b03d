using System.Buffers;
using System.Collections.Concurrent;

namespace VellaTor.Server;

using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using VellaTor.Core.Diagnostics;

/// <summary>
/// Assembles TSPU piece uploads before authorization, rate limiting, and DPoP
/// verification. It is intentionally content blind: unknown requests pass through
/// untouched, while piece uploads only permit bounded buffering after bearer auth.
/// </summary>
public sealed class TspuChunkedRequestAssembler
{
    /// <summary>
    /// One in-progress upload. Gate serialises writes, and Written is the length of the contiguous
    /// prefix received so far.
    /// </summary>
    private sealed class StagedUpload
    {
        private long _updatedAtTicks;

        // The body is allocated lazily on the first write into it. Large
        // authenticated uploads remain bounded by the per-caller/global byte
        // caps below.
        private byte[]? _buffer;

        public StagedUpload(string callerId, int totalLength, long nowTicks)
        {
            _updatedAtTicks = nowTicks;
            CallerId = callerId;
            TotalLength = totalLength;
            Gate = new SemaphoreSlim(1, 1);
        }

        public string CallerId { get; }
        public int TotalLength { get; }
        /// <summary>
        /// The first access allocates the full TotalLength at once. Admission has already reserved
        /// those bytes.
        /// </summary>
        public byte[] Buffer => _buffer ??= new byte[TotalLength];
        public bool HasBuffer => _buffer is not null;
        public int Written { get; set; }
        /// <summary>
        /// Volatile because the sweep and idle eviction read it outside Gate.
        /// </summary>
        public long UpdatedAtTicks
        {
            get => Volatile.Read(ref _updatedAtTicks);
            set => Volatile.Write(ref _updatedAtTicks, value);
        }
        public SemaphoreSlim Gate { get; }
    }

    private readonly ConcurrentDictionary<string, StagedUpload> _uploads = new(StringComparer.Ordinal);
    private const int MaxSingleChunkBytes = 64 * 1024;
    private static readonly TimeSpan EntryTtl = TimeSpan.FromMinutes(3);
    public static readonly TimeSpan DefaultIdleEvictionAfter = TimeSpan.FromSeconds(60);
    public const int DefaultMaxActiveUploads = 256;
    public const int DefaultMaxActiveUploadsPerCaller = 48;
    // Global staging envelope. 768 MiB leaves useful room on the 2 GiB
    // production VM for Kestrel, SQLite WAL, backups, and bounded rate-limit
    // partitions while still allowing many small concurrent TSPU transfers.
    public const long DefaultMaxStagedBytes = 768L * 1024 * 1024;
    // Per-identity quota. The per-caller byte cap remains a fraction of the
    // global cap and normal folder anti-abuse remains enforced at /session/upload.
    public const long DefaultMaxStagedBytesPerCaller = 256L * 1024 * 1024;
    public const int CapacityRetryAfterSeconds = 10;

    private readonly object _admissionLock = new();
    private readonly Dictionary<string, long> _inFlightByCaller = new(StringComparer.Ordinal);
    private readonly int _maxActiveUploads;
    private readonly int _maxActiveUploadsPerCaller;
    private readonly long _maxStagedBytes;
    private readonly long _maxStagedBytesPerCaller;
    private readonly long _idleEvictionAfterMs;
    private readonly Func<long> _clock;
    private long _stagedBytes;
    // Bytes in bodies that have already left this ledger and are being
    // inserted. They mean "finishing", not "occupying the buffer".
    private long _inFlightCommitBytes;
    private long _lastSweepTicks;
    /// <summary>
    /// long.MinValue means no notice has been sent yet, so the first refusal is always reported.
    /// </summary>
    private long _lastCapacityNoticeTicks = long.MinValue;

    public TspuChunkedRequestAssembler() : this(
        DefaultMaxActiveUploads,
        DefaultMaxActiveUploadsPerCaller,
        DefaultMaxStagedBytes,
        DefaultMaxStagedBytesPerCaller,
        DefaultIdleEvictionAfter,
        null) { }

    public TspuChunkedRequestAssembler(
        int maxActiveUploads,
        int maxActiveUploadsPerCaller,
        long maxStagedBytes,
        long maxStagedBytesPerCaller,
        TimeSpan idleEvictionAfter,
        Func<long>? clock)
    {
        _maxActiveUploads = maxActiveUploads;
        _maxActiveUploadsPerCaller = maxActiveUploadsPerCaller;
        _maxStagedBytes = maxStagedBytes;
        _maxStagedBytesPerCaller = maxStagedBytesPerCaller;
        _idleEvictionAfterMs = (long)idleEvictionAfter.TotalMilliseconds;
        // All tick values are milliseconds, matching the 60_000 and 15_000 thresholds below.
        _clock = clock ?? (() => Environment.TickCount64);
    }

    /// <summary>Test-only view of the pre-auth memory reservation.</summary>
    public long StagedBytes => Interlocked.Read(ref _stagedBytes);

    /// <summary>
    /// Attempts to stage a TSPU upload chunk. Non-TSPU requests return false and do
    /// not consume the request stream.
    /// </summary>
    public async Task<bool> TryHandleAsync(
        HttpContext context,
        Func<HttpRequest, Task<(string? CallerId, IResult? Error)>> authenticateAsync,
        Func<Task> next)
    {
        var request = context.Request;
        // Without both headers the body is not touched and the caller continues its normal
        // pipeline.
        if (!request.Headers.TryGetValue("X-Tspu-Upload-Id", out var rawUploadId)
            || !request.Headers.TryGetValue("X-Tspu-Chunk-Mode", out var rawMode))
        {
            return false;
        }

        // Amortised sweep of wall-clock-expired, not-in-flight uploads so an
        // abandoned session is eventually reclaimed even with no traffic to the
        // admission path. Independent of any tunable.
        SweepExpiredIfNeeded();

        // Authentication runs before any body is read, so unauthenticated requests never cause
        // buffering.
        var (callerId, authError) = await authenticateAsync(request);
        if (authError is not null || string.IsNullOrWhiteSpace(callerId))
        {
            await (authError ?? Results.Unauthorized()).ExecuteAsync(context);
            return true;
        }

        var mode = rawMode.ToString().Trim();
        // NumberStyles.None rejects signs, whitespace and separators. Totals are capped at 20 MiB
        // and the offset must lie inside the total.
        if (!Guid.TryParse(rawUploadId.ToString().Trim(), out var uploadId)
            || (mode != "append" && mode != "commit")
            || !request.Headers.TryGetValue("X-Tspu-Chunk-Offset", out var rawOffset)
            || !int.TryParse(rawOffset.ToString().Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var offset)
            || !request.Headers.TryGetValue("X-Tspu-Total-Length", out var rawTotal)
            || !int.TryParse(rawTotal.ToString().Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var totalLength)
            || totalLength <= 0
            || totalLength > 20 * 1024 * 1024
            || offset < 0
            || offset >= totalLength)
        {
            await Results.BadRequest(new { error = "invalid_tspu_chunk_headers" }).ExecuteAsync(context);
            return true;
        }

        // Including the caller id keeps one identity from attaching to another's upload id. Method
        // and path keep the same id on different endpoints separate.
        var key = $"{callerId}:{request.Method}:{request.Path}{request.QueryString}:{uploadId:D}";
        if (_uploads.TryGetValue(key, out var staged))
        {
            // Touched before the body is read, so a slow chunk transfer does not make the entry
            // look idle to eviction.
            staged.UpdatedAtTicks = _clock();
        }
        byte[] chunkBytes;
        try
        {
            chunkBytes = await ReadBoundedBodyAsync(request.Body, MaxSingleChunkBytes, context.RequestAborted);
        }
        catch (InvalidDataException)
        {
            await Results.StatusCode(StatusCodes.Status413PayloadTooLarge).ExecuteAsync(context);
            return true;
        }
        // This sum cannot overflow: offset is below 20 MiB and a chunk is at most 64 KiB.
        if (chunkBytes.Length == 0 || offset + chunkBytes.Length > totalLength)
        {
            await Results.BadRequest(new { error = "invalid_tspu_chunk_bounds" }).ExecuteAsync(context);
            return true;
        }

        // Only offset 0 may create a session. A repeated first chunk gets the existing entry back
        // from TryAdmit.
        if (offset == 0)
        {
            // Global and per-caller admission while holding the ledger lock, BEFORE any
            // body allocation, so total staged bytes stay strictly bounded under a
            // concurrent first-chunk race from one or many identities.
            var (admitted, capacityReason) = TryAdmit(key, callerId, totalLength);
            staged = admitted;
            if (staged is null)
            {
                ReportCapacityRefusal(capacityReason!);
                context.Response.Headers.RetryAfter =
                    CapacityRetryAfterSeconds.ToString(CultureInfo.InvariantCulture);
                await Results.Json(new
                {
                    error = "tspu_staging_busy",
                    reason = capacityReason,
                    retryAfterSeconds = CapacityRetryAfterSeconds,
                }, statusCode: StatusCodes.Status429TooManyRequests).ExecuteAsync(context);
                return true;
            }
        }
        else if (!_uploads.TryGetValue(key, out staged!))
        {
            await Results.Conflict(new { error = "tspu_upload_session_missing" }).ExecuteAsync(context);
            return true;
        }

        if (staged.TotalLength != totalLength)
        {
            await Results.Conflict(new { error = "tspu_upload_total_mismatch" }).ExecuteAsync(context);
            return true;
        }

        byte[]? completedBuffer = null;
        bool commitOwnsReservation = false;
        try
        {
            await staged.Gate.WaitAsync(context.RequestAborted);
            int ack;
            try
            {
                staged.UpdatedAtTicks = _clock();
                // Chunks must continue the received prefix. Reporting Written lets the client
                // resume from the right place.
                if (offset > staged.Written)
                {
                    await Results.Conflict(new { error = "tspu_upload_offset_gap", written = staged.Written }).ExecuteAsync(context);
                    return true;
                }

                // Retransmitted bytes are skipped, not compared. Example: Written=100, offset=60,
                // 50 bytes gives overlap 40, so the last 10 bytes land at 100 and Written becomes
                // 110. A chunk wholly inside the prefix changes nothing but is still acknowledged.
                var overlap = staged.Written - offset;
                if (overlap < chunkBytes.Length)
                {
                    var remaining = chunkBytes.Length - overlap;
                    Buffer.BlockCopy(chunkBytes, overlap, staged.Buffer, staged.Written, remaining);
                    staged.Written += remaining;
                }

                ack = staged.Written;
                // A commit may carry the final piece: it is written first, then completeness is
                // checked.
                if (mode == "commit")
                {
                    if (staged.Written != staged.TotalLength)
                    {
                        await Results.Conflict(new
                        {
                            error = "tspu_upload_incomplete",
                            written = staged.Written,
                            expected = staged.TotalLength,
                        }).ExecuteAsync(context);
                        return true;
                    }

                    // We have left the admission ledger and own this reservation
                    // until the committed request returns. During that window the
                    // bytes are summed under the admission lock as committing
                    // rather than as a live buffer. The reservation is released
                    // exactly once in the finally below.
                    commitOwnsReservation = TakeForCommit(key, staged);
                    if (!commitOwnsReservation)
                    {
                        await Results.Conflict(new { error = "tspu_upload_session_missing" }).ExecuteAsync(context);
                        return true;
                    }
                    completedBuffer = staged.Buffer;
                }
            }
            finally
            {
                staged.Gate.Release();
            }

            if (mode == "append")
            {
                context.Response.Headers["X-Tspu-Chunk-Ack"] =
                    ack.ToString(CultureInfo.InvariantCulture);
                await Results.Ok(new { ack }).ExecuteAsync(context);
                return true;
            }

            var originalContentType = request.Headers.TryGetValue(
                "X-Tspu-Original-Content-Type",
                out var rawContentType)
                && !string.IsNullOrWhiteSpace(rawContentType.ToString())
                    ? rawContentType.ToString()
                    : "application/octet-stream";
            // Downstream handlers see an ordinary request carrying the original content type, or
            // application/octet-stream when none was sent.
            request.Headers.Remove("X-Tspu-Upload-Id");
            request.Headers.Remove("X-Tspu-Chunk-Mode");
            request.Headers.Remove("X-Tspu-Chunk-Offset");
            request.Headers.Remove("X-Tspu-Total-Length");
            request.Headers.Remove("X-Tspu-Original-Content-Type");
            request.ContentType = originalContentType;
            request.ContentLength = completedBuffer.Length;
            request.Body = new MemoryStream(completedBuffer, writable: false);
            await next();
            return true;
        }
        finally
        {
            // Only the request whose TakeForCommit removed the entry releases its bytes, so they
            // are subtracted once.
            if (commitOwnsReservation)
            {
                ReleaseCommitReservation(staged.CallerId, staged.TotalLength);
            }
        }
    }

    /// <summary>
    /// Reserves an upload slot and its full declared buffer under the ledger lock,
    /// BEFORE any per-upload allocation, so the global staged-byte total and the
    /// per-caller quotas are enforced together and stay under concurrent first
    /// chunks. Returns the admitted entry or null when a cap is reached.
    /// </summary>
    private (StagedUpload? Entry, string? Reason) TryAdmit(string key, string callerId, int totalLength)
    {
        lock (_admissionLock)
        {
            // Rechecked under the lock so concurrent first chunks for one key share a single
            // reservation.
            if (_uploads.TryGetValue(key, out var existing))
            {
                return (existing, null);
            }

            var now = _clock();

            // If caps are exceeded, free idle entries and retry, so a dead
            // session never pins budget and blocks honest uploads.
            var admitError = CapacityRefusal(callerId, totalLength);
            if (admitError is not null)
            {
                // Only idle entries are freed, oldest first. A per-caller refusal
                // only frees that caller's own idle uploads and never purges another
                // caller's; a relay-wide refusal may free any caller's idle upload so
                // one identity's stalled upload cannot exhaust the relay.
                foreach (var kv in _uploads
                             .Where(kv => now - kv.Value.UpdatedAtTicks > _idleEvictionAfterMs)
                             .OrderBy(kv => kv.Value.UpdatedAtTicks).ToList())
                {
                    if (admitError.StartsWith("caller_", StringComparison.Ordinal)
                        && !string.Equals(kv.Value.CallerId, callerId, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    TryRemoveEntry(kv.Key, kv.Value, releaseBytes: true);
                    // Caps are re-evaluated after each eviction, and eviction stops as soon as the
                    // new upload fits.
                    admitError = CapacityRefusal(callerId, totalLength);
                    if (admitError is null) break;
                }
            }
            if (admitError is not null)
            {
                return (null, admitError);
            }

            var fresh = new StagedUpload(callerId, totalLength, now);
            _uploads[key] = fresh;
            // The full declared length is reserved now, before any buffer exists.
            Interlocked.Add(ref _stagedBytes, totalLength);
            return (fresh, null);
        }
    }

    /// <summary>
    /// Evaluates the count/byte caps. Caller MUST hold <c>_admissionLock</c>.
    /// Returns the refusal reason, or null when the new upload is admitted.
    /// </summary>
    private string? CapacityRefusal(string callerId, int totalLength)
    {
        int callerCount = 0;
        // Starts from the caller's committing bytes, so finishing uploads still count against that
        // caller's quota.
        long callerBytes = _inFlightByCaller.GetValueOrDefault(callerId);
        foreach (var existing in _uploads)
        {
            if (string.Equals(existing.Value.CallerId, callerId, StringComparison.Ordinal))
            {
                callerCount++;
                callerBytes += existing.Value.TotalLength;
            }
        }
        // Per-caller checks come first, so a caller over its own quota gets a caller_ reason,
        // which limits eviction to that caller's entries.
        if (callerCount >= _maxActiveUploadsPerCaller) return "caller_upload_count";
        if (callerBytes + totalLength > _maxStagedBytesPerCaller) return "caller_staged_bytes";
        if (_uploads.Count >= _maxActiveUploads) return "relay_upload_count";
        if (Interlocked.Read(ref _stagedBytes) + totalLength > _maxStagedBytes) return "relay_staged_bytes";
        return null;
    }

    private bool TryRemoveEntry(string key, StagedUpload staged, bool releaseBytes)
    {
        // Removes the entry only if the key still maps to this instance, so a newer entry under
        // the same key survives.
        if (!_uploads.TryRemove(new KeyValuePair<string, StagedUpload>(key, staged))) return false;
        if (releaseBytes)
        {
            Interlocked.Add(ref _stagedBytes, -(long)staged.TotalLength);
        }
        return true;
    }

    /// <summary>
    /// Hands an entry off for the final insert. Removing it from the ledger and
    /// recording the body as committing happen under the same admission lock, so
    /// no instant exists where it is counted both as a removable idle first chunk
    /// and as occupying staged bytes.
    /// </summary>
    private bool TakeForCommit(string key, StagedUpload staged)
    {
        lock (_admissionLock)
        {
            if (!_uploads.TryRemove(new KeyValuePair<string, StagedUpload>(key, staged)))
            {
                return false;
            }

            // _stagedBytes is deliberately not reduced here. The bytes stay counted until
            // ReleaseCommitReservation.
            _inFlightCommitBytes += staged.TotalLength;
            _inFlightByCaller[staged.CallerId] =
                _inFlightByCaller.GetValueOrDefault(staged.CallerId) + staged.TotalLength;
            return true;
        }
    }

    private void ReleaseCommitReservation(string callerId, int totalLength)
    {
        lock (_admissionLock)
        {
            _inFlightCommitBytes -= totalLength;
            var remaining = _inFlightByCaller.GetValueOrDefault(callerId) - totalLength;
            if (remaining > 0) _inFlightByCaller[callerId] = remaining;
            else _inFlightByCaller.Remove(callerId);

            // No map enumeration here: this release and the map insert are
            // serialized by the admission lock, so arithmetic is exact.
            // The periodic sweep's reconciliation remains the recovery path.
            Interlocked.Add(ref _stagedBytes, -(long)totalLength);
        }
    }

    private void ReportCapacityRefusal(string reason)
    {
        var now = _clock();
        var previous = Interlocked.Read(ref _lastCapacityNoticeTicks);
        // At most one notice per 60 seconds. The compare-exchange lets only one concurrent refusal
        // report.
        if (previous != long.MinValue && now - previous < 60_000) return;
        if (Interlocked.CompareExchange(ref _lastCapacityNoticeTicks, now, previous) != previous) return;

        Telemetry.CaptureNotice(
            "TSPU piece-upload staging refused a new upload with 429 (" + reason
            + "); every staged or committing upload is live.",
            "server-tspu-staging", "tspu-staging-capacity", reason);
    }

    /// <summary>
    /// Amortised sweep retained from the TTL model: expired entries are removed so
    /// a dead session never leaks staging memory, even under load with no traffic
    /// to the admission path. Rare, under the lock, off the hot path.
    /// </summary>
    private void SweepExpiredIfNeeded()
    {
        var now = _clock();
        var last = Interlocked.Read(ref _lastSweepTicks);
        // Runs at most every 15 seconds, and the compare-exchange picks a single thread to do it.
        if (now - last < 15_000
            || Interlocked.CompareExchange(ref _lastSweepTicks, now, last) != last)
        {
            return;
        }

        var liveMs = (long)EntryTtl.TotalMilliseconds;
        foreach (var pair in _uploads)
        {
            if (now - pair.Value.UpdatedAtTicks > liveMs)
            {
                lock (_admissionLock) TryRemoveEntry(pair.Key, pair.Value, releaseBytes: true);
            }
        }
        // Reconcile the byte accounting against the live entries under the
        // admission lock.
        lock (_admissionLock)
        {
            // A body mid-insert is counted once, as "committing", alongside
            // the entries still occupying the ledger.
            long recomputed = _inFlightCommitBytes;
            foreach (var pair in _uploads)
            {
                recomputed += pair.Value.TotalLength;
            }
            // Overwrites any drift in the running total with the recomputed sum.
            Interlocked.Exchange(ref _stagedBytes, recomputed);
        }
    }

    private static async Task<byte[]> ReadBoundedBodyAsync(Stream body, int maxBytes, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        var scratch = new byte[16 * 1024];
        while (true)
        {
            var read = await body.ReadAsync(scratch.AsMemory(), ct);
            if (read == 0)
            {
                return ms.ToArray();
            }

            // Checked before writing, so the buffer never holds more than maxBytes.
            if (ms.Length + read > maxBytes)
            {
                throw new InvalidDataException("Chunk exceeds maximum size.");
            }

            ms.Write(scratch, 0, read);
        }
    }
}
