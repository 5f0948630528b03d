/*
 * Runs the relay server's storage maintenance: the periodic or on-demand sweep, proactive eviction
 * under quota pressure, the global staged-byte admission check and a one-off startup audit, plus
 * small version and access helpers. The sweep first drains the sidecar inventory in batches. It
 * then takes the shared `locker` semaphore for metadata-only steps that expire, reconcile, prune
 * and collect doomed blob names. It releases the lock before deleting blobs from storage and
 * settling stale upload sessions and reservations. Last comes an optionally throttled
 * staged-ledger reconciliation with drift, leak, plateau and invariant notices. Every outcome
 * lands in shared static counters and `last*` fields that these methods overwrite or add to.
 */
using System.Reflection;
using Serilog;
using VellaTor.Server;
using VellaTor.Server.ContactClipboard;
using VellaTor.Server.ShareLinks;
using VellaTor.Server.Transfers;
using VellaTor.Core.Quota;
using VellaTor.Core.Diagnostics;

internal partial class Program
{
/// <summary>
/// Runs one full sweep. Only the value "background" changes behaviour: it throttles both reconcile
/// blocks and queues the orphan-file sweep instead of awaiting it, while any other trigger runs
/// everything inline. On success it returns the acked and stale-session counts. On any uncaught
/// exception the outer catch records failure state and rethrows.
/// </summary>
static async Task<MaintenanceSweepResult> RunMaintenanceSweepAsync(string trigger)
{
    try
    {
        int sidecarBatch;
        // Repeats while a batch reports a positive count, so the loop ends on the first batch that
        // returns zero or less; this all runs before the lock is taken.
        do
        {
            sidecarBatch = await SweepPhysicalSidecarInventoryBatchAsync(
                metadataDbPath,
                stagedBlobStorage,
                durableUploadReservationStore,
                physicalSidecarInventorySweepGate,
                CancellationToken.None);
        }
        while (sidecarBatch > 0);

        // These start at zero because their producing steps can be skipped (reconcile not due,
        // orphan sweep queued, measurement prune throwing), yet they still feed the counters and
        // logs below.
        int reconciled = 0;
        int orphanedExpired = 0;
        int orphanFilesDeleted = 0;
        int clipboardEventsPruned = 0;
        int measuredSizesPruned = 0;
        int ttlExpired;
        (int, int) ttlExpiry;
        StaleUploadSessionSweepPlan staleUploadSessions;
        int tempFilesDeleted;
        List<string> expiredManualTransferBlobNames;
        List<string> expiredShareLinkBlobNames;
        // Everything up to the finally runs while holding `locker`; the finally guarantees release
        // even when a step throws. Blob names collected here are deleted only after release.
        await locker.WaitAsync();
        try
        {
            ttlExpiry = await ExpireStagedBlobsByTtlAsync(metadataDbPath, options.RelayBlobTtlHours);
            ttlExpired = ttlExpiry.Item1;
            // This only plans the stale sessions. Deleting their blobs and releasing their quota
            // holds happens after the lock is released, in the loop further down.
            staleUploadSessions = await PlanStaleUploadSessionSweepAsync(
                metadataDbPath,
                TimeSpan.FromHours(options.UploadSessionTtlHours),
                durableUploadReservationStore);
            // A non-background trigger always runs the block and still stamps
            // `lastReconcileAtUtc`, which pushes back the next background run. A null timestamp
            // makes the first background sweep run it. For example, with a one-hour interval and a
            // last run 40 minutes ago, a background sweep skips the block.
            var nowSweep = DateTimeOffset.UtcNow;
            // Background sweeps reconcile acks at most once per reconcileMinInterval.
            bool reconcileDue = trigger != "background"
                || lastReconcileAtUtc is null
                || nowSweep - lastReconcileAtUtc.Value >= reconcileMinInterval;
            if (reconcileDue)
            {
                try
                {
                    // A reconcile failure is contained: the count is forced to zero, the error is
                    // logged and a notice sent, and orphan expiry and row pruning below still run.
                    reconciled = await ReconcileStagedBlobAcksAsync(metadataDbPath);
                }
                catch (Exception reconcileException)
                {
                    reconciled = 0;
                    app.Logger.LogError(reconcileException, "Staged-blob-ack reconcile failed trigger={Trigger}; continuing rest of sweep", trigger);
                    Telemetry.CaptureNotice(
                        $"Staged-blob-ack reconcile skipped this sweep ({reconcileException.GetType().Name}: {reconcileException.Message}); " +
                        "fully-acked staged blobs will drain on the next successful sweep.",
                        "relay-storage",
                        new[] { "server-reconcile-staged-acks-failed" });
                }
                // The timestamp advances even after a failed reconcile, so a background sweep does
                // not retry it until the interval has elapsed again.
                lastReconcileAtUtc = nowSweep;
                orphanedExpired = await StagedLedger.ExpireOrphanedStagedBlobsAsync(metadataDbPath);
                // Pruned rows feed only the counter; they do not appear in the completion log.
                int prunedRows = await PruneStagedBlobRowsAsync(metadataDbPath, options.RelayBlobTtlHours);
                Interlocked.Add(ref stagedBlobsReconciledCounter, reconciled);
                Interlocked.Add(ref stagedBlobRowsPrunedCounter, prunedRows);
            }

            // Temp files older than 30 minutes are removed here; the startup audit calls the same
            // helper with a zero age.
            tempFilesDeleted = await DeleteStaleTempFilesAsync(options.StorageRoot, TimeSpan.FromMinutes(30));
            // Only the names of expired transfer payloads are collected here; the blobs are
            // deleted after the lock is released, each with up to 3 attempts.
            expiredManualTransferBlobNames = await ManualTransferEndpoints.CleanupExpiredAsync(metadataDbPath);
            await DeferredDeviceLinkClaim.EndWhereLinkGoneAsync(metadataDbPath, null, null, DateTimeOffset.UtcNow, CancellationToken.None);
            expiredShareLinkBlobNames = await ShareLinkEndpoints.CleanupExpiredAsync(metadataDbPath);
            clipboardEventsPruned = await PruneClipboardEventsAsync(metadataDbPath, null);
            // A measurement-prune failure is reported as an error and leaves `measuredSizesPruned`
            // at zero without aborting the sweep.
            try
            {
                measuredSizesPruned = await FolderPayloadDeletionSizing.PruneStaleMeasurementsAsync(
                    metadataDbPath,
                    DateTimeOffset.UtcNow,
                    FolderPayloadDeletionSizing.MeasurementTtl,
                    5000,
                    CancellationToken.None);
            }
            catch (Exception pruneException)
            {
                Telemetry.CaptureError("Relay blob measured-size prune failed", pruneException);
            }
        }
        finally
        {
            locker.Release();
        }

        // This runs outside the lock. Its acked counts become `ackedCleanup`, while its expired
        // counts appear only in the completion log.
        var terminalCleanup = await CleanupTerminalBlobsAsync(metadataDbPath, stagedBlobStorage, null, CancellationToken.None, null);
        try
        {
            // A drain failure is downgraded to a warning so the remaining cleanup still runs.
            await RelayPayloadDeletionStore.DrainAsync(metadataDbPath, stagedBlobStorage, CancellationToken.None, null, null, false);
        }
        catch (Exception drainException)
        {
            app.Logger.LogWarning(drainException, "Durable relay payload deletion receipt drain failed trigger={Trigger}; pending holds remain charged", trigger);
        }
        var ackedCleanup = new AckedBlobCleanupResult(terminalCleanup.AckedInspected, terminalCleanup.AckedDeleted);
        // A background sweep queues the orphan-file pass and does not await it, so
        // `orphanFilesDeleted` stays zero. As a result, `evictionsSweepCounter` and
        // `lastSweepEvicted` include orphan deletions only for other triggers.
        if (trigger == "background")
        {
            QueueBackgroundOrphanSweep();
        }
        else
        {
            orphanFilesDeleted = await DeleteOrphanBlobFilesAsync(metadataDbPath, stagedBlobStorage);
        }

        int staleUploadSessionChunksDeleted = 0;
        foreach (var cleanupItem in staleUploadSessions.CleanupItems)
        {
            // The candidate set is the planned chunk names plus whatever storage lists under the
            // session prefix, deduplicated by ordinal comparison. For example, planned [a, b] and
            // listed [b, c] give a, b, c.
            string prefix = ".upload-sessions/" + cleanupItem.SessionId + "/";
            try
            {
                var listedBlobs = await stagedBlobStorage.ListAsync(prefix, CancellationToken.None);
                string[] blobNames = cleanupItem.ChunkBlobNames
                    .Concat(listedBlobs.Select(item => item.BlobName))
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                bool allBlobNamesAbsent = true;
                foreach (string blobName in blobNames)
                {
                    // Only blobs that exist are deleted, and one counts as deleted only if it is
                    // gone after the retried delete. A blob that was already absent is neither
                    // counted nor treated as remaining.
                    if (await stagedBlobStorage.ExistsAsync(blobName, CancellationToken.None))
                    {
                        await DeleteBlobWithRetriesAsync(stagedBlobStorage, blobName, 3);
                        if (!await stagedBlobStorage.ExistsAsync(blobName, CancellationToken.None))
                        {
                            staleUploadSessionChunksDeleted++;
                        }
                        else
                        {
                            allBlobNamesAbsent = false;
                        }
                    }
                }
                // The session's quota hold is released only when every candidate is absent and a
                // fresh listing of the prefix is empty. This catches blobs written under the
                // prefix after the first listing. Otherwise the hold is kept and a warning logged.
                bool sessionEmpty = allBlobNamesAbsent
                    && (await stagedBlobStorage.ListAsync(prefix, CancellationToken.None)).Count == 0;
                if (sessionEmpty)
                {
                    await ReleaseStaleUploadSessionAsync(metadataDbPath, stagedBlobStorage, cleanupItem.SessionId, cleanupItem.OperationId, CancellationToken.None);
                    continue;
                }
                app.Logger.LogWarning("Stale upload-session cleanup remains pending sessionId={SessionId}; durable quota hold retained", cleanupItem.SessionId);
            }
            catch (Exception cleanupException)
            {
                // The exception is caught per session, so one failing session leaves its hold in
                // place without stopping cleanup of the others.
                app.Logger.LogError(cleanupException, "Stale upload-session blob cleanup failed sessionId={SessionId}; durable quota hold retained", cleanupItem.SessionId);
                Telemetry.CaptureNotice(
                    $"Stale upload-session cleanup deferred ({cleanupException.GetType().Name}: {cleanupException.Message}); reserved bytes remain held.",
                    "server-upload",
                    new[] { "upload-session-stale-cleanup-deferred" });
            }
        }
        // Chunks removed by the expired-reservation and orphaned-reservation sweeps are added into
        // the same total that the stale-session notice and completion log report.
        staleUploadSessionChunksDeleted += await SweepExpiredUploadReservationsAsync(
            durableUploadReservationStore,
            metadataDbPath,
            stagedBlobStorage,
            TimeSpan.FromHours(options.UploadSessionTtlHours));
        staleUploadSessionChunksDeleted += await SweepOrphanedReservationChunksAsync(
            durableUploadReservationStore,
            metadataDbPath,
            stagedBlobStorage,
            app.Logger,
            browseRequests,
            new[] { "sync-upload-session-chunk-attempt", "sync-upload-direct", "sync-upload-batch", "browse-payload", "ops-probe" });
        int staleShareUploads = await DeleteStaleShareUploadsAsync(
            stagedBlobStorage,
            TimeSpan.FromHours(options.UploadSessionTtlHours),
            durableUploadReservationStore,
            shareLinkFinalizationCoordinator);
        await ReconcileUploadReservationsAsync(durableUploadReservationStore, metadataDbPath, stagedBlobStorage);
        await ManualContactBatchMaintenance.SweepAsync(metadataDbPath, stagedBlobStorage, durableUploadReservationStore, DateTimeOffset.UtcNow, CancellationToken.None);
        foreach (string expiredTransferBlobName in expiredManualTransferBlobNames)
        {
            await DeleteBlobWithRetriesAsync(stagedBlobStorage, expiredTransferBlobName, 3);
        }
        // This count is the number of names collected, not the number of deletes confirmed after
        // retries.
        int expiredManualTransfersDeleted = expiredManualTransferBlobNames.Count;
        try
        {
            // A batch-deletion drain failure is reported and swallowed so share-link cleanup still
            // runs.
            await ManualTransferBatchSlotStore.DrainDeletionsAsync(metadataDbPath, stagedBlobStorage, CancellationToken.None, null);
        }
        catch (Exception batchDrainException)
        {
            Telemetry.CaptureError("Batch payload deletion queue drain failed", batchDrainException);
        }
        foreach (string expiredShareLinkBlobName in expiredShareLinkBlobNames)
        {
            await DeleteBlobWithRetriesAsync(stagedBlobStorage, expiredShareLinkBlobName, 3);
        }
        // As with manual transfers, this counts collected names rather than confirmed deletions.
        int expiredShareLinksDeleted = expiredShareLinkBlobNames.Count;
        var contactOffers = await ContactClipboardOfferMaintenance.SweepAsync(metadataDbPath, stagedBlobStorage, DateTimeOffset.UtcNow, app.Logger, CancellationToken.None);
        if (measuredSizesPruned > 0)
        {
            Log.Information("Maintenance: pruned {Pruned} stale relay blob measurement(s)", measuredSizesPruned);
        }

        // Interlocked makes each counter update atomic against other threads adding to or reading
        // the same static fields.
        Interlocked.Increment(ref maintenanceSweepRunsCounter);
        Interlocked.Add(ref maintenanceSweepAckedInspectedCounter, ackedCleanup.Inspected);
        Interlocked.Add(ref maintenanceSweepAckedDeletedCounter, ackedCleanup.Deleted);
        Interlocked.Add(ref stagedBlobsExpiredTtlCounter, ttlExpired);
        Interlocked.Add(ref stagedLedgerOrphansExpiredCounter, orphanedExpired);
        if (orphanedExpired > 0)
        {
            Telemetry.CaptureNotice(
                $"Expired {orphanedExpired} orphaned staged-ledger row(s) (no file_records/change_events reference) — reclaimed quota that folder delete/reset had leaked.",
                "relay-storage",
                new[] { "server-staged-ledger-orphans" });
        }
        // The notice is keyed on aborted sessions, so chunk deletions from the reservation sweeps
        // alone never raise it.
        if (staleUploadSessions.AbortedSessions > 0)
        {
            Telemetry.CaptureNotice(
                $"Reaped {staleUploadSessions.AbortedSessions} stale open upload session(s) and deleted {staleUploadSessionChunksDeleted} orphaned staged chunk blob(s) past the {options.UploadSessionTtlHours}h idle TTL.",
                "relay-storage",
                new[] { "server-staged-chunks-orphaned" });
        }
        Interlocked.Add(ref evictionsTtlCounter, ttlExpired);
        Interlocked.Add(ref ttlExpiredTotalCounter, ttlExpired);
        Interlocked.Add(ref ttlLatestUndeliveredExpiredCounter, ttlExpiry.Item2);
        // The sweep eviction counter combines acked deletions and inline orphan-file deletions,
        // the same two terms that `lastSweepEvicted` adds to the TTL count.
        Interlocked.Add(ref evictionsSweepCounter, ackedCleanup.Deleted + orphanFilesDeleted);
        // Success clears the last error and resets `lastSweepErrors`; the failure timestamp is
        // left as it was.
        lastMaintenanceSweepAtUtc = DateTimeOffset.UtcNow;
        lastMaintenanceSweepError = null;
        lastSweepUtc = DateTime.UtcNow;
        lastSweepEvicted = ttlExpired + ackedCleanup.Deleted + orphanFilesDeleted;
        lastSweepErrors = 0;
        app.Logger.LogInformation(
            "Maintenance sweep completed trigger={Trigger} ttlExpired={TtlExpired} ttlLatestUndeliveredExpired={TtlLatestUndeliveredExpired} clipboardEventsPruned={ClipboardEventsPruned} uploadSessionsAborted={UploadSessionsAborted} uploadSessionChunksDeleted={UploadSessionChunksDeleted} staleShareUploadBlobsDeleted={StaleShareUploadBlobsDeleted} ackedInspected={AckedInspected} ackedDeleted={AckedDeleted} expiredInspected={ExpiredInspected} expiredDeleted={ExpiredDeleted} reconciledDrained={ReconciledDrained} tempFilesDeleted={TempFilesDeleted} expiredManualTransfersDeleted={ExpiredManualTransfersDeleted} expiredShareLinksDeleted={ExpiredShareLinksDeleted} contactOfferTransitions={ContactOfferTransitions} contactOfferPayloadsDeleted={ContactOfferPayloadsDeleted} contactOfferDeleteFailures={ContactOfferDeleteFailures} orphanedLedgerExpired={OrphanedLedgerExpired} orphanFilesDeleted={OrphanFilesDeleted}",
            trigger,
            ttlExpired,
            ttlExpiry.Item2,
            clipboardEventsPruned,
            staleUploadSessions.AbortedSessions,
            staleUploadSessionChunksDeleted,
            staleShareUploads,
            ackedCleanup.Inspected,
            ackedCleanup.Deleted,
            terminalCleanup.ExpiredInspected,
            terminalCleanup.ExpiredDeleted,
            reconciled,
            tempFilesDeleted,
            expiredManualTransfersDeleted,
            expiredShareLinksDeleted,
            contactOffers.StateTransitions,
            contactOffers.DeletedPayloads,
            contactOffers.FailedPayloadDeletes,
            orphanedExpired,
            orphanFilesDeleted);
        Log.Information(
            "Lifecycle: {Event} {Status} {Trigger} ttlExpired={TtlExpired} ttlLatestUndeliveredExpired={TtlLatestUndeliveredExpired} ackedDeleted={AckedDeleted}",
            "cleanup_sweep", "ok", trigger, ttlExpired, ttlExpiry.Item2, ackedCleanup.Deleted);

        // This is a second, independent throttle with its own timestamp and interval. The
        // timestamp is set before the repair, so if the repair throws, background sweeps still
        // skip the block until the interval passes.
        var nowRecon = DateTimeOffset.UtcNow;
        // Background sweeps reconcile the staged ledger at most once per ledgerReconcileMinInterval.
        bool ledgerReconcileDue = trigger != "background"
            || lastLedgerReconcileAtUtc is null
            || nowRecon - lastLedgerReconcileAtUtc.Value >= ledgerReconcileMinInterval;
        if (ledgerReconcileDue)
        {
            lastLedgerReconcileAtUtc = nowRecon;
            var repair = await RepairStagedLedgerAsync(metadataDbPath, stagedBlobStorage);
            Interlocked.Add(ref stagedLedgerReconcileRepairedCounter, repair.Repaired);
            // Ledger bytes are read after the repair, then compared with bytes measured from
            // storage. Any repair, or a drift above 10 MiB (10,485,760 bytes), raises a notice.
            // For example, 0 repaired with 12 MiB of drift notifies, while 0 repaired with 5 MiB
            // of drift only logs.
            long ledgerBytes = ReadStagedBlobStats(metadataDbPath).StagedBytes;
            long actualBytes = await MeasureStagedBlobBytesAsync(metadataDbPath, stagedBlobStorage);
            var reconciliation = RelayQuotaReconciliationResult.Create(ledgerBytes, actualBytes);
            if (repair.Repaired > 0 || reconciliation.DriftBytes > 10L * 1024 * 1024)
            {
                Telemetry.CaptureNotice(
                    $"Staged-ledger reconciliation: repaired={repair.Repaired} inspected={repair.Inspected} " +
                    $"ledgerBytes={ledgerBytes} actualBytes={actualBytes} driftBytes={reconciliation.DriftBytes}.",
                    "relay-storage",
                    new[] { "server-staged-ledger-drift" });
            }
            app.Logger.LogInformation(
                "Staged-ledger reconciliation trigger={Trigger} repaired={Repaired} inspected={Inspected} ledgerBytes={LedgerBytes} actualBytes={ActualBytes} driftBytes={DriftBytes}",
                trigger, repair.Repaired, repair.Inspected, ledgerBytes, actualBytes, reconciliation.DriftBytes);

            long reservedBytes = stagedCapLedger.ReservedBytes;
            // The leak check compares against the values stored by the previous pass. It needs
            // both previous values, a positive reservation, and both reserved and committed bytes
            // exactly unchanged. The first pass after start only seeds the values.
            if (lastHourlyStagedCapReservedBytes is long previousReservedBytes
                && lastHourlyStagedCommittedBytes is long previousCommittedBytes
                && reservedBytes > 0
                && reservedBytes == previousReservedBytes
                && ledgerBytes == previousCommittedBytes)
            {
                Telemetry.CaptureNotice(
                    $"Staged-cap reservation leak suspected: {reservedBytes} bytes have stayed " +
                    "reserved (in-flight, not yet committed) for a full hour with zero committed-byte " +
                    $"movement (committedBytes={ledgerBytes}). A commit path likely returned/threw without " +
                    "releasing its StagedCapReservation, which permanently shrinks the usable staged cap.",
                    "relay-capacity",
                    new[] { "staged-cap-reservation-leak" });
            }
            // These are stored after the comparison so the next ledger pass compares against this
            // pass's values.
            lastHourlyStagedCapReservedBytes = reservedBytes;
            lastHourlyStagedCommittedBytes = ledgerBytes;

            // When the detector reports a plateau, the top five un-acking devices are looked up. A
            // lookup failure is logged and leaves the list empty, which reads "none identified".
            if (stagedPlateauDetector.Observe(ledgerBytes, options.RelayQuotaBytes, nowRecon, out TimeSpan plateauHeldFor))
            {
                IEnumerable<(string DeviceId, string? DeviceName, long PinnedBlobs)> pinners =
                    Array.Empty<(string DeviceId, string? DeviceName, long PinnedBlobs)>();
                try
                {
                    pinners = await FindTopPinningDevicesAsync(metadataDbPath, 5);
                }
                catch (Exception pinnerException)
                {
                    app.Logger.LogWarning(pinnerException, "Staged-plateau pinning-device lookup failed");
                }
                string pinnerSummary = pinners.Any()
                    ? string.Join(", ", pinners.Select(p => $"{p.DeviceName ?? "(unnamed)"} [{p.DeviceId}] x{p.PinnedBlobs}"))
                    : "none identified";
                // A zero or negative quota yields 0% instead of dividing by it. For example, 8 GiB
                // staged of a 10 GiB quota gives 80.0%, and the free-byte figure is clamped at
                // zero when staged exceeds quota.
                double utilizationPercent = options.RelayQuotaBytes > 0
                    ? ledgerBytes * 100d / options.RelayQuotaBytes
                    : 0d;
                Telemetry.CaptureNotice(
                    $"Relay staged buffer wedged: {ledgerBytes} of {options.RelayQuotaBytes} bytes " +
                    $"({utilizationPercent:0.0}%) has not moved for {plateauHeldFor.TotalHours:0.0}h. Uploads larger " +
                    $"than the {Math.Max(0L, options.RelayQuotaBytes - ledgerBytes)} free bytes are being " +
                    "refused until it drains. Blobs stay staged until every subscribed device acks them, so a device that never fetches pins them until TTL. Top un-acking devices: " +
                    pinnerSummary +
                    ".",
                    "relay-capacity",
                    new[] { "relay-staged-plateau" });
                app.Logger.LogWarning(
                    "Relay staged plateau stagedBytes={StagedBytes} capBytes={CapBytes} heldForHours={HeldHours} pinners={Pinners}",
                    ledgerBytes, options.RelayQuotaBytes, plateauHeldFor.TotalHours, pinnerSummary);
            }

            // Both ledgers are checked on every pass, and a single notice reports both divergences
            // if either one fails.
            bool stagedCapConsistent = stagedCapLedger.VerifyInvariant(out long stagedCapDivergenceBytes);
            bool quotaLedgerConsistent = uploadQuotaLedger.VerifyInvariant(out long quotaLedgerDivergenceBytes);
            if (!stagedCapConsistent || !quotaLedgerConsistent)
            {
                Telemetry.CaptureNotice(
                    $"Staged-cap reservation ledger invariant divergence: stagedCapDivergenceBytes={stagedCapDivergenceBytes} " +
                    $"quotaLedgerDivergenceBytes={quotaLedgerDivergenceBytes} (reserved-minus-released tally does " +
                    "not match the live in-flight total).",
                    "relay-capacity",
                    new[] { "staged-cap-invariant-divergence" });
            }
        }

        return new MaintenanceSweepResult(
            ackedCleanup.Inspected,
            ackedCleanup.Deleted,
            staleUploadSessions.AbortedSessions,
            staleUploadSessionChunksDeleted);
    }
    catch (Exception exception)
    {
        // Failure state is recorded and the exception rethrown. The success fields, such as
        // `lastMaintenanceSweepAtUtc`, keep their previous values.
        Interlocked.Increment(ref maintenanceSweepFailuresCounter);
        Interlocked.Increment(ref cleanupFailuresTotalCounter);
        lastMaintenanceSweepFailureAtUtc = DateTimeOffset.UtcNow;
        lastMaintenanceSweepError = exception.GetType().Name + ": " + exception.Message;
        lastSweepErrors = 1;
        app.Logger.LogError(exception, "Maintenance sweep failed trigger={Trigger}", trigger);
        Telemetry.CaptureError("Maintenance sweep failed trigger=" + trigger, exception);
        throw;
    }
}

// Sheds system-generated blobs once the relay buffer crosses 80% of quota,
// aiming back down to 65%.
static async Task RunProactiveRelayEvictionAsync()
{
    // This check runs without the lock; only the relief call is serialized.
    var stats = ReadStagedBlobStats(metadataDbPath);
    var health = RelayStorageHealthSnapshot.Create(options.RelayQuotaBytes, stats.StagedBytes, 0L);
    if (health.UtilizationPercent < 80d)
    {
        return;
    }

    // For example, a 100 GB quota gives a 65 GB target, so 85 GB staged means 20 GB to free.
    long targetBytes = (long)(options.RelayQuotaBytes * 0.65);
    long bytesToFree = stats.StagedBytes - targetBytes;
    // This guards the case where the health snapshot reports at least 80% but staged bytes are
    // already at or below the 65% target.
    if (bytesToFree <= 0)
    {
        return;
    }

    QuotaPressureReliefResult relief;
    await locker.WaitAsync();
    try
    {
        relief = await RelieveQuotaPressureAsync(metadataDbPath, stagedBlobStorage, bytesToFree, null);
    }
    finally
    {
        locker.Release();
    }

    Interlocked.Add(ref stagedBlobsExpiredQuotaCounter, relief.EvictedCount);
    Interlocked.Add(ref evictionsQuotaCounter, relief.EvictedCount);
    // Zero evictions while over the threshold means nothing eligible was found, so a notice is
    // sent instead of a log line.
    if (relief.EvictedCount > 0)
    {
        app.Logger.LogInformation(
            "Proactive relay eviction freed items={Items} bytes={Bytes} utilizationBeforePercent={Util}",
            relief.EvictedCount, relief.ReclaimedBytes, health.UtilizationPercent);
        Log.Information("Lifecycle: {Event} {Status} reason={Reason} count={Count}", "eviction", "ok", "proactive", relief.EvictedCount);
    }
    else
    {
        Telemetry.CaptureNotice(
            $"Relay above 80% (at {health.UtilizationPercent}%) but no system-generated blobs to shed; user data holds the space.",
            "relay-capacity",
            new[] { "relay-proactive-eviction-nothing-to-shed" });
    }
}

/// <summary>
/// Returns null to admit and an error result to reject; a cap of zero or less disables the check.
/// Only committed staged bytes are counted here. With a cap of 1000 and 900 staged, a request for
/// 100 is admitted because equality passes, while one for 101 is rejected.
/// </summary>
static IResult? CheckGlobalStagedCap(long requestedBytes)
{
    long capBytes = options.MaxTotalStagedBytes;
    if (capBytes <= 0)
    {
        return null;
    }

    long stagedBytes = ReadTotalStagedBytes(metadataDbPath);
    if (stagedBytes + requestedBytes <= capBytes)
    {
        return null;
    }

    return RejectGlobalStagedCap(requestedBytes);
}

/// <summary>
/// Re-reads staged bytes inside the global admission scope and adds the in-flight reservation total
/// for the notice and body. It answers with HTTP 429 and a "backpressure" JSON body; the scope is
/// disposed once the result is built.
/// </summary>
static IResult RejectGlobalStagedCap(long requestedBytes)
{
    long capBytes = options.MaxTotalStagedBytes;
    using (PayloadAdmissionCoordinator.EnterGlobal())
    {
        long stagedBytes = ReadTotalStagedBytes(metadataDbPath);
        long inFlightBytes = stagedCapLedger.ReservedBytes;
        Telemetry.CaptureNotice(
            $"Global relay staged cap hit: {stagedBytes} staged + {inFlightBytes} in-flight + {requestedBytes} requested > {capBytes} byte cap; rejecting upload.",
            "relay-capacity",
            new[] { "relay-global-staged-cap" });
        return Results.Json(
            new
            {
                status = "backpressure",
                error = "relay_quota_exceeded",
                scope = "global",
                capBytes,
                stagedBytes,
                inFlightBytes,
                requestedBytes,
                message = "Server relay buffer is globally full; retry shortly."
            },
            statusCode: StatusCodes.Status429TooManyRequests);
    }
}

static async Task RunStartupStorageAuditAsync()
{
    try
    {
        // One cutoff is captured and stored for the status fields, then reused for the share-link
        // and manual-contact steps so both judge against the same instant.
        var startupCutoff = DateTimeOffset.UtcNow;
        startupAuditAtUtc = startupCutoff;
        await shareLinkFinalizationCoordinator.ReconcileAbandonedDirectPreparationsAsync(startupCutoff, CancellationToken.None);
        int sidecarBatch;
        do
        {
            sidecarBatch = await SweepPhysicalSidecarInventoryBatchAsync(
                metadataDbPath,
                stagedBlobStorage,
                durableUploadReservationStore,
                physicalSidecarInventorySweepGate,
                CancellationToken.None);
        }
        while (sidecarBatch > 0);
        // A zero age removes every temp file the helper finds, not just old ones.
        await DeleteStaleTempFilesAsync(options.StorageRoot, TimeSpan.Zero);
        // Unlike the sweep, the audit takes no lock and wraps no individual step. The first
        // failing step ends the audit and leaves the later results unset.
        startupAuditRepair = await RepairStagedLedgerAsync(metadataDbPath, stagedBlobStorage);
        var startupTerminalCleanup = await CleanupTerminalBlobsAsync(metadataDbPath, stagedBlobStorage, null, CancellationToken.None, null);
        await RelayPayloadDeletionStore.DrainAsync(metadataDbPath, stagedBlobStorage, CancellationToken.None, null, null, false);
        await ManualTransferBatchSlotStore.DrainDeletionsAsync(metadataDbPath, stagedBlobStorage, CancellationToken.None, null);
        await ManualContactBatchMaintenance.SweepAsync(metadataDbPath, stagedBlobStorage, durableUploadReservationStore, startupCutoff, CancellationToken.None);
        await ContactClipboardOfferMaintenance.SweepAsync(metadataDbPath, stagedBlobStorage, DateTimeOffset.UtcNow, app.Logger, CancellationToken.None);
        startupAuditAckedCleanup = new AckedBlobCleanupResult(startupTerminalCleanup.AckedInspected, startupTerminalCleanup.AckedDeleted);
        startupAuditOrphanDeleted = await DeleteOrphanBlobFilesAsync(metadataDbPath, stagedBlobStorage);
        startupAuditCompleted = true;
        startupAuditFailed = false;
        startupAuditError = null;
        app.Logger.LogInformation(
            "Startup storage audit completed repaired={Repaired} inspected={Inspected} ackedInspected={AckedInspected} ackedDeleted={AckedDeleted} orphanDeleted={OrphanDeleted}",
            startupAuditRepair.Repaired,
            startupAuditRepair.Inspected,
            startupAuditAckedCleanup.Inspected,
            startupAuditAckedCleanup.Deleted,
            startupAuditOrphanDeleted);
    }
    catch (Exception exception)
    {
        // Completed is set on failure too, so the status distinguishes "finished with error" from
        // "not yet run" only through `startupAuditFailed`.
        startupAuditCompleted = true;
        startupAuditFailed = true;
        startupAuditError = exception.GetType().Name + ": " + exception.Message;
        app.Logger.LogError(exception, "Startup storage audit failed");
        Telemetry.CaptureError("Startup storage audit failed", exception);
    }
}

static void StartStartupStorageAudit()
{
    // The audit is fire-and-forget; it catches its own exceptions, so nothing awaits or observes
    // the task.
    _ = Task.Run(RunStartupStorageAuditAsync);
}

static IResult GetServerVersion()
{
    // A missing or blank assembly version is reported as "unknown". The maximum protocol is fixed
    // at 2, while the minimum comes from options.
    string? assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString();
    return Results.Ok(new
    {
        service = "vellator-server",
        version = string.IsNullOrWhiteSpace(assemblyVersion) ? "unknown" : assemblyVersion,
        build = ResolveBuildIdentifier(),
        minProtocol = options.MinProtocol,
        maxProtocol = 2,
        capabilities = ServerCapabilities.Resolve(contactsV1Enabled, transfersToContactsEnabled, contactClipboardEnabled, manualTransferBatchV2Enabled),
        environment = options.EnvironmentName,
        serverTime = DateTimeOffset.UtcNow
    });
}

/// <summary>
/// A thin wrapper that binds the shared metadata database path, so handlers pass only the request.
/// </summary>
static Task<(AuthAccessValidation, IResult)> ValidateRequestAccessAsync(HttpRequest request)
{
    return ValidateAuthAccessAsync(request, metadataDbPath);
}

static async Task<bool> IsUserAllowedAsync(string userId)
{
    // Loads the user record from the metadata database and applies the synchronous allow check to
    // it.
    UserRecord user = await LoadUserAsync(metadataDbPath, userId);
    return IsUserAllowed(user);
}
}
