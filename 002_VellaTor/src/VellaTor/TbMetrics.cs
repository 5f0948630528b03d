using System.Text.Json;

namespace VellaTor;

/// <summary>
/// Production metrics collector for VellaTor. Designed for Prometheus
/// `/v1/metrics` exposition. Counts are in-memory only; restart resets.
///
/// Naming convention follows Prometheus best practice:
///   tb_<area>_<name>{<labels>} <value>
///
/// Histogram convention:
///   tb_..._bucket{le="0.5"} count
///   tb_..._sum
///   tb_..._count
/// </summary>
internal static class TbMetrics
{
    // ── Counters ────────────────────────────────────────────────────────────

    /// <summary>Auth failures by reason — exposed as
    /// `tb_auth_fail_total{reason="bearer|expired|token"}`.</summary>
    public static long AuthFailuresToken = 0;
    /// <summary>
    /// Each reason keeps its own field so every label value maps to exactly one counter; a new
    /// reason needs a new field plus an exposition line.
    /// </summary>
    public static long AuthFailuresBearer = 0;
    /// <summary>
    /// Fields are plain public longs with no locking here, so concurrent writers need atomic
    /// increments to avoid lost counts.
    /// </summary>
    public static long AuthFailuresExpired = 0;

    /// <summary>GCd v1.16: count of `/files/batch/ack-staged-close` calls
    /// that closed at least one staged blob (incremented per-folder, not per-blob).
    /// Operator-visible signal that ack-staged-close GC is firing — if this stays
    /// at 0 in steady state, the close lane isn't being exercised. Series name
    /// availability also gates client rollout: clients probe the endpoint once
    /// during empty-touch and fall back to pre-v1.16 if it 404s.</summary>
    public static long StagedBlobsAckedCount = 0;

    // ── Queue-wait distribution (Gap V1-1, 2026-07 audit) ──────────────────

    /// <summary>Buckets for `tb_upload_queue_wait_seconds`. Mirrors
    /// `recent_requests` queueWait thresholds in the admin UI.</summary>
    public static readonly double[] QueueWaitBuckets = { 1, 5, 15, 30, 60, 120, 300, 600 };
    /// <summary>
    /// One extra slot beyond the bucket bounds holds observations above the last bound (600 s),
    /// giving the +Inf bucket; bucket i pairs with QueueWaitBuckets[i] for i below the bounds
    /// length.
    /// </summary>
    public static readonly long[] QueueWaitBucketCounts = new long[QueueWaitBuckets.Length + 1];
    /// <summary>
    /// Microseconds, like ReqDurSumMicros; a 90 s wait adds 90,000,000, so the sum_seconds line is
    /// this value divided by 1,000,000.
    /// </summary>
    public static long QueueWaitSumMicros = 0;
    /// <summary>
    /// Total observations, which must equal the sum of every slot in QueueWaitBucketCounts,
    /// including the overflow slot, for the _count and +Inf lines to agree.
    /// </summary>
    public static long QueueWaitCount = 0;

    // ── Histograms ──────────────────────────────────────────────────────────

    /// <summary>Buckets in seconds for request duration histogram.</summary>
    public static readonly double[] ReqDurBuckets = { 0.010, 0.050, 0.100, 0.250, 0.500, 1.0, 2.5, 5.0, 10.0 };
    /// <summary>
    /// Sized one past ReqDurBuckets so the final slot counts requests slower than 10 s, the +Inf
    /// bucket; slot i lines up with ReqDurBuckets[i].
    /// </summary>
    public static readonly long[]  ReqDurBucketCounts = new long[ReqDurBuckets.Length + 1];
    /// <summary>
    /// Kept as whole microseconds in a long so it can be bumped with integer arithmetic; exposition
    /// must divide by 1,000,000 to report seconds, e.g. 250000 becomes 0.25.
    /// </summary>
    public static long ReqDurSumMicros = 0;   // sum of all recorded micro-seconds
    /// <summary>
    /// Must equal the total of all ReqDurBucketCounts slots, overflow included, so the histogram's
    /// _count matches its +Inf bucket.
    /// </summary>
    public static long ReqDurCount = 0;       // total observations

    // ── Change feed (v1.14 push tuning) ─────────────────────────────────────

    /// <summary>Total /changes/recent requests. Used as the divisor for the
    /// per-request averages below; lets operators distinguish "many requests"
    /// from "many rows per request."</summary>
    public static long ChangeFeedRequests = 0;
    /// <summary>Sum of rows the SQL query examined across all requests
    /// (= count(sinceEventId) means full 5000-row cap). Pre-v1.14 this was
    /// round-trip rows; v1.14 reduces to event_id + (op==Deleted?id:0).</summary>
    public static long ChangeFeedRowsExamined = 0;
    /// <summary>Sum of events the SQL returned before server-side filtering
    /// (visibility for Writers, sinceEventId for all). Compared with
    /// <c>ChangeFeedEventsReturned</c> to see filter effectiveness.</summary>
    public static long ChangeFeedEventsReturned = 0;
    /// <summary>Cumulative SQL query time for the SELECT against
    /// <c>change_events</c>, measured around the QueryAsync only (no JSON,
    /// no HTTP egress). Pair with the watchdog's high_cpu incidents: if this
    /// stays small while CPU spikes, the bottleneck isn't the query.</summary>
    public static long ChangeFeedQueryMicros = 0;
    /// <summary>Count of /changes/recent requests where
    /// CancellationToken.IsCancellationRequested was true at end of handler.
    /// Distinct from "client error" — could be client timeout OR app-level
    /// abort. Useful for surfacing 30s-cap client-timeout pile-ups (the v1.14
    /// root cause).</summary>
    public static long ChangeFeedAborted = 0;
}

/// <summary>
/// Captured-folder staging contract. See CHANGELOG v1.12 / v1.12.1 — the
/// client uploads opaque files into a server-owned shard, then sends this
/// manifest so the server imports them under the requested folder.
/// </summary>
internal sealed record BatchUploadManifestFileEntry(
    string RelativePath,
    long SizeBytes,
    string ContentHash,
    // v1.14.9+ (GCd-VV2 / VFDJ): logical view of D2S_INLINE_NAMED uploads.
    // When the client ships an outer tar wrapping a chunk-transfer archive,
    // ContentHash/SizeBytes describe the outer tar (transport layer) and the
    // LogicalContentHash/LogicalSizeBytes describe the inner file (logical
    // layer). Server reuses the logical hash for chunkMap identity, onFileAdded
    // hook firing, and event_id ordering — so the inner file's reported chunks
    // match what every other path (FS_SYNC, FS_REPLACE_ON_CONFLICT) produces.
    // Both null for legacy clients and for D2S_RAW batch uploads.
    string? LogicalContentHash = null,
    long? LogicalSizeBytes = null,
    // v1.14.22 (GCD staged-touch): forward-compat for the GCd
    // v1.16 generation-fenced commit migration. When the batch-upload route
    // ships BaseVersion via the manifest instead of (or in addition to) the
    // `?baseVersion=` query param, FilesRoutes will feed it into the per-file
    // ExpectedBaseVersion path. Today this field is optional metadata —
    // manifests serialized before this change deserialize with BaseVersion=null,
    // and the per-file ExpectedBaseVersion remains optional throughout.
    int? BaseVersion = null,
    // v1.16: retry idempotency identity. Older completed-batch retries stored
    // only {file,size,hash}, which can silently dedupe two different logical
    // files that share a transport blob. New clients send OperationId; servers
    // use it to replay the prior result or reject operation-id reuse.
    string? OperationId = null);
/// <summary>
/// Files order is the order entries arrive in the manifest; entries share FolderId, so one manifest
/// always targets a single folder.
/// </summary>
internal sealed record BatchUploadManifest(string FolderId, BatchUploadManifestFileEntry[] Files);
/// <summary>
/// Status and Error describe one file each, keyed by RelativePath and Id; Version is the file
/// version this attempt produced or reported.
/// </summary>
internal sealed record BatchUploadFileResult(
    string RelativePath,
    string Id,
    string Status,
    string? Error,
    int Version,
    // v1.16 retry-ownership: tells the client whether the server accepted
    // ownership of the diff. null means legacy success. "retry_without_diff"
    // means this attempt’s diff was refused/discarded but the server has the
    // content and the client may retry without embedded hold/payload data.
    string? ResultKind = null);

/// <summary>
/// v1.14.20: Surgical fix per audit D4-2 / H8 — replaces the raw
/// `List&lt;(FileRecord, string, string, string, string, long, string)&gt;`
/// tuple that flowed through the batch-upload commit pipeline. The OLD
/// 7-element tuple lost the per-file transport hash + offset + baseVersion
/// identity, which then had to be reconstituted from JSON manifest by
/// downstream stages — three parallel data structures, all per-file, all
/// with subtly-different invariants. Now there's ONE record carrying
/// all of it (record-level identity + ownership + size + transport hash +
/// offset + per-file baseVersion).
///
/// This is a wire-internal type — the server-side handler builds one of
/// these per uploaded file before invoking
/// <c>CommitBatchUploadAsync</c>, which also retains the batch-level
/// baseVersion as a fallback for callers that haven't been migrated yet.
/// </summary>
internal sealed record BatchCommitItem(
    FileRecord Record,
    string OriginOperationId,
    string UploaderDeviceId,
    string UploaderUserId,
    string StoredFileName,
    long TransportSizeBytes,
    string TransportHash,
    long PayloadOffsetBytes,
    int? BaseVersion,
    BatchPackageSlice? PackageSlice = null,
    string? NamedPayloadHoldScope = null,
    string? NamedPayloadHoldOperationId = null,
    string? NamedPayloadWriterId = null);
