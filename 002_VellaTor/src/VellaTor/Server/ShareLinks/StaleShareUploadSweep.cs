/*
 * Deletes share-link chunked upload staging whose newest blob is older than a TTL, and releases
 * its durable quota hold only when no finalizer can still use the upload. RunAsync groups staging
 * blobs by the upload ID that GetUploadId parses from each name, then reads the reservation
 * snapshot and the upload's metadata blob. IsFinalizationResolvedAsync decides whether
 * finalization is settled. Cleanup is begun on the reservation store before any blob is deleted,
 * finalization is checked again, and the hold is released only when a fresh listing shows the
 * prefix empty. Any exception for one upload is logged and the hold kept, so a later run retries
 * it.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Storage;
using VellaTor.Core.Transfers;
using VellaTor.Server.Transfers;
using Serilog;

namespace VellaTor.Server.ShareLinks;

/// <summary>
/// Deletes share-upload staging left behind when a chunked upload stopped before finalization.
/// The directory is keyed by an unguessable upload ID generated server-side, so its age is sufficient.
/// </summary>
internal static class StaleShareUploadSweep {
    internal const string ReservationScope = "share-link-chunked";
    /// <summary>
    /// When the coordinator reports lookup_horizon_unknown, an upload created within this window
    /// counts as resolved, while an older upload, or one with no known creation time, does not.
    /// </summary>
    internal static readonly TimeSpan FinalizationProofHorizon = TimeSpan.FromDays(30);
    private static readonly TimeSpan LeftActiveReportInterval = TimeSpan.FromHours(24);
    /// <summary>
    /// Holds the last report time per upload ID, shared by every run in the process; this class
    /// adds and refreshes entries but never removes them.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTimeOffset> LeftActiveReported =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Returns true the first time an ID is seen and then at most once per 24 hours. For example,
    /// after a report at 10:00, a call at 20:00 keeps 10:00 and returns false, while a call at
    /// 10:00 the next day stores the new time and returns true.
    /// </summary>
    private static bool ShouldReportLeftActive(string uploadId) {
        var now = DateTimeOffset.UtcNow;
        bool report = false;
        LeftActiveReported.AddOrUpdate(uploadId, _ => { report = true; return now; },
            (_, last) => {
                if (now - last < LeftActiveReportInterval) return last;
                report = true;
                return now;
            });
        return report;
    }

    internal static async Task<int> RunAsync(
        IBlobStorage blobStorage,
        TimeSpan ttl,
        DurableUploadReservationStore reservationStore,
        ShareLinkFinalizationCoordinator finalizationCoordinator,
        string stagingRoot,
        Func<string, string> uploadDirPrefix,
        Func<string, string> uploadMetaBlob,
        Func<IBlobStorage, string, CancellationToken, Task<byte[]>> readBlobBytes,
        Func<IBlobStorage, string, Task> deleteBlob) {
        var cutoff = DateTimeOffset.UtcNow.Subtract(ttl);
        int deleted = 0;

        // An upload is swept only if all of its blobs are at least ttl old; with a 2-hour ttl, one
        // chunk written an hour ago keeps the whole upload. Blobs whose names yield no upload ID
        // are ignored.
        var groups = (await blobStorage.ListAsync(stagingRoot))
            .Select(descriptor => (Descriptor: descriptor, UploadId: GetUploadId(stagingRoot, descriptor.BlobName)))
            .Where(item => item.UploadId is not null)
            .GroupBy(item => item.UploadId!, StringComparer.Ordinal)
            .Where(group => group.Max(item => item.Descriptor.LastModifiedUtc) <= cutoff)
            .ToArray();

        foreach (var group in groups) {
            string uploadId = group.Key;
            try {
                var snapshot = await reservationStore.GetSnapshotAsync(
                    ReservationScope, uploadId, CancellationToken.None);
                ShareLinkUploadMeta? meta = null;
                byte[]? metaBytes = await readBlobBytes(
                    blobStorage, uploadMetaBlob(uploadId), CancellationToken.None);
                // Metadata over 64 KiB is not parsed, and metadata naming a different upload ID is
                // discarded.
                if (metaBytes is not null && metaBytes.Length <= 64 * 1024) {
                    meta = JsonSerializer.Deserialize<ShareLinkUploadMeta>(metaBytes);
                    if (meta is not null && !string.Equals(meta.UploadId, uploadId, StringComparison.Ordinal))
                        meta = null;
                }

                // Snapshot values win over metadata; createdAt falls back to metadata only when
                // its text parses as a date.
                string? userId = snapshot?.UserId ?? meta?.UserId;
                DateTimeOffset? createdAt = snapshot?.CreatedAtUtc
                    ?? (DateTimeOffset.TryParse(meta?.CreatedAtUtc, out var parsedCreated)
                        ? parsedCreated : null);
                // Only the "active" status is guarded here; any other status, or no snapshot at
                // all, goes straight to the cleanup attempt.
                bool active = snapshot is not null && snapshot.Status == "active";
                if (active && !await IsFinalizationResolvedAsync(
                        finalizationCoordinator, userId, uploadId, createdAt, meta?.OperationId)) {
                    // A live finalizer may still decrypt these chunks; never delete or release both.
                    Log.Warning("Stale share-upload left active: finalization cannot be proven absent uploadId={UploadId}", uploadId);
                    if (ShouldReportLeftActive(uploadId))
                        // Once per upload per day: a stuck active row must never become
                        // an issue-creation stream.
                        Telemetry.CaptureNotice("Stale share-upload left active: finalization cannot be proven absent; its quota hold and staging remain.",
                            "server-upload", ["share-upload-sweep-unprovable"]);
                    continue;
                }

                // Reconcile the hold against the physical footprint first.
                string prefix = uploadDirPrefix(uploadId);
                var uploadedNow = await blobStorage.ListAsync(prefix);
                // Negative lengths count as zero and the sum saturates, so the footprint never
                // wraps negative.
                long physical = uploadedNow.Aggregate(0L, (sum, item) =>
                    AddSaturating(sum, Math.Max(0L, item.LengthBytes)));
                string ownerForAttribution = userId ?? "share-upload-cleanup";
                long reservedEstimate = Math.Max(0L, meta?.SizeBytes ?? 0L);
                // Only Begun or VanishedOrReleased lets deletion go ahead; every other disposition
                // leaves both the blobs and the hold untouched.
                var cleanupDisposition = await reservationStore.TryBeginCleanupWithKnownFootprintAsync(
                    ReservationScope, uploadId, ownerForAttribution, reservedEstimate, physical, CancellationToken.None);
                if (cleanupDisposition is not DurableUploadCleanupDisposition.Begun
                    and not DurableUploadCleanupDisposition.VanishedOrReleased) {
                    // Do not delete and do not release while the upload may still be referenced.
                    continue;
                }
                // Checked again after cleanup has begun and for every status. Because a missing
                // user ID always yields false, uploads with no known user are never deleted here.
                if (!await IsFinalizationResolvedAsync(
                        finalizationCoordinator, userId, uploadId, createdAt, meta?.OperationId))
                    continue;

                var uploaded = await blobStorage.ListAsync(prefix);
                // The metadata blob is deleted first, then the rest in ordinal name order.
                foreach (var descriptor in uploaded
                             .OrderBy(item => !string.Equals(
                                 item.BlobName, uploadMetaBlob(uploadId), StringComparison.Ordinal) ? 1 : 0)
                             .ThenBy(item => item.BlobName, StringComparer.Ordinal)) {
                    await deleteBlob(blobStorage, descriptor.BlobName);
                    // A blob is counted only when a follow-up existence check confirms it is gone.
                    if (!await blobStorage.ExistsAsync(descriptor.BlobName)) deleted++;
                }
                var remaining = await blobStorage.ListAsync(prefix);
                // The hold is released only after a fresh listing shows nothing left under the
                // prefix.
                if (remaining.Count == 0) {
                    await reservationStore.ReleaseAfterCleanupAsync(
                        ReservationScope, uploadId, CancellationToken.None);
                } else {
                    Log.Warning("Stale share-upload cleanup remains pending uploadId={UploadId}; durable quota hold retained", uploadId);
                }
                meta = null;
            } catch (Exception ex) {
                Log.Warning(ex, "Stale share-upload cleanup could not be verified uploadId={UploadId}; durable quota hold retained", uploadId);
                Telemetry.CaptureNotice($"Stale share-upload cleanup deferred ({ex.GetType().Name}: {ex.Message}); reserved bytes remain held.",
                    "server-upload", ["share-upload-stale-cleanup-deferred"]);
            }
        }

        // The count covers confirmed blob deletions across all uploads, not the number of uploads.
        return deleted;
    }

    /// <summary>
    /// When a distinct operation ID exists, it is looked up first. A found record is resolved only
    /// in a terminal status. Any other outcome returns false, except OutcomeUnknown with
    /// lookup_horizon_unknown, which falls through to the lookup by upload ID.
    /// </summary>
    internal static async Task<bool> IsFinalizationResolvedAsync(
        ShareLinkFinalizationCoordinator coordinator, string? userId, string uploadId, DateTimeOffset? createdAtUtc,
        string? operationId = null) {
        if (string.IsNullOrWhiteSpace(userId)) return false;
        if (!string.IsNullOrWhiteSpace(operationId) && !string.Equals(operationId, uploadId, StringComparison.Ordinal)) {
            var modern = await coordinator.LookupAsync(userId, "chunked", operationId, null, CancellationToken.None);
            if (modern.Disposition == ShareLinkLookupDisposition.Found)
                return modern.Record?.Status is "failed-retryable"
                    or "link-ready"
                    or "revoked"
                    or "expired";
            if (modern.Disposition != ShareLinkLookupDisposition.OutcomeUnknown
                || modern.ReasonCode != "lookup_horizon_unknown") return false;
        }
        var legacy = await coordinator.LookupAsync(userId, "chunked", uploadId, null, CancellationToken.None);
        if (legacy.Disposition == ShareLinkLookupDisposition.Found) {
            return legacy.Record?.Status is "failed-retryable"
                or "link-ready"
                or "revoked"
                or "expired";
        }
        // An unknown outcome counts as resolved only for the horizon reason and only for an upload
        // created within FinalizationProofHorizon.
        return legacy.Disposition == ShareLinkLookupDisposition.OutcomeUnknown
            && legacy.ReasonCode == "lookup_horizon_unknown"
            && createdAtUtc is DateTimeOffset value
            && value >= DateTimeOffset.UtcNow - FinalizationProofHorizon;
    }

    /// <summary>
    /// With stagingRoot "staging/" and blob "staging/abc/chunk-0", the relative part is
    /// "abc/chunk-0" and the slash sits at index 3, so the ID is "abc". A name with no slash after
    /// the root, or with a slash right at the start, yields null, and so does any candidate that
    /// IsSafeId rejects.
    /// </summary>
    internal static string? GetUploadId(string stagingRoot, string blobName) {
        if (!blobName.StartsWith(stagingRoot, StringComparison.Ordinal)) return null;
        var relative = blobName[stagingRoot.Length..];
        var separator = relative.IndexOf('/');
        if (separator <= 0) return null;
        var candidate = relative[..separator];
        if (!ManualTransferBatchEndpoints.IsSafeId(candidate)) return null;
        return candidate;
    }

    /// <summary>
    /// Returns long.MaxValue when either input is negative or when the sum would overflow.
    /// </summary>
    private static long AddSaturating(long first, long second) =>
        first >= 0 && second >= 0 && first <= long.MaxValue - second
            ? first + second : long.MaxValue;
}
