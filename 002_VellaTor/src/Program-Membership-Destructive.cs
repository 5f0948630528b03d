/*
 * Owner-only HTTP handlers that preview, delete or reset a shared folder for every member. Each
 * handler passes the same gate in order: bearer token, device session, revocation, trimmed folder
 * id, folder lookup, then an exact "owner" role match. Deletion measures the folder's relay
 * payloads first outside the folder write lease and again inside it. It fences upload sessions
 * only when the caller asks to cancel transfers, marks snapshots under a fresh delete token,
 * queues payload cleanup, and retries the leased phase in a bounded loop. Reset fences and marks
 * under the lease, then discards payloads and sessions after releasing it.
 */
using FastRsync.Hash;
using FastRsync.Signature;
using Microsoft.AspNetCore.Http.HttpResults;
using Serilog;
using VellaTor.Core.Diagnostics;
using VellaTor.Server;
using VellaTor.Server.Membership;

internal partial class Program
{
    private sealed partial class RouteHandlers
    {
        // Owner-only preview of what deleting a folder for everyone would remove.
        internal async Task<IResult> GetFolderDeletionImpactAsync(HttpRequest request, string folderId)
        {
            // A missing or blank bearer is a plain 401 before any database work; all three
            // handlers here repeat the same gate order.
            var bearer = ExtractBearerToken(request);
            if (string.IsNullOrWhiteSpace(bearer))
            {
                return Results.Unauthorized();
            }

            var nowUtc = DateTimeOffset.UtcNow;
            // The session is validated at a single captured nowUtc, which is also handed to the
            // transfer counter below, so both use the same instant.
            var session = await ValidateDeviceAccessTokenAsync(metadataDbPath, bearer, nowUtc);
            if (session is null)
            {
                return Results.Unauthorized();
            }
            // A revoked device still resolves to a session; it is answered through
            // BuildDeviceRevokedResult instead of 401.
            if (session.DeviceRevoked)
            {
                return BuildDeviceRevokedResult(session.DeviceId);
            }

            // A null id becomes empty and surrounding whitespace is trimmed, so " abc " and "abc"
            // name the same folder and a whitespace-only id reaches the 400 below.
            var fid = (folderId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(fid))
            {
                return Results.BadRequest("folderId is required");
            }

            var folder = await GetFolderAsync(metadataDbPath, fid);
            if (folder is null)
            {
                return BuildFolderDeleteRejection(404, "not_found", "Folder not found.");
            }

            var role = await GetFolderRoleAsync(metadataDbPath, session.UserId, fid);
            // The ordinal comparison is case-sensitive. A role stored as "Owner", any other role,
            // or null for a non-member is refused with 403.
            if (!string.Equals(role, "owner", StringComparison.Ordinal))
            {
                return BuildFolderDeleteRejection(403, "not_owner", "Only the folder owner can inspect deletion impact.");
            }

            // This is a read-only preview: no lease is taken and nothing is marked, so its figures
            // can differ from what a later delete measures under its lease.
            return Results.Ok(await ComputeFolderDeletionImpactAsync(
                metadataDbPath,
                folder,
                nowUtc,
                ActiveFolderTransferCounter(fid, nowUtc)));
        }

        /// <summary>
        /// Deletes a folder for everyone. After the owner gate and the If-Match impact check, a
        /// pre-lease measurement refuses unmeasurable or oversized folders early. A loop then
        /// re-runs measurement, optional upload fencing and snapshot marking under the folder write
        /// lease until it gets a definite result. It allows up to 8 fence-busy passes, 1.5 s apart,
        /// and 3 passes ending in a proof mismatch; the counters are traced at the loop.
        /// </summary>
        internal async Task<IResult> DeleteFolderAsync(HttpRequest request, string folderId)
        {
            var bearer = ExtractBearerToken(request);
            if (string.IsNullOrWhiteSpace(bearer))
            {
                return Results.Unauthorized();
            }

            var nowUtc = DateTimeOffset.UtcNow;
            var session = await ValidateDeviceAccessTokenAsync(metadataDbPath, bearer, nowUtc);
            if (session is null)
            {
                return Results.Unauthorized();
            }
            if (session.DeviceRevoked)
            {
                return BuildDeviceRevokedResult(session.DeviceId);
            }

            var fid = (folderId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(fid))
            {
                return Results.BadRequest("folderId is required");
            }

            var folder = await GetFolderAsync(metadataDbPath, fid);
            if (folder is null)
            {
                return BuildFolderDeleteRejection(404, "not_found", "Folder not found.");
            }

            var role = await GetFolderRoleAsync(metadataDbPath, session.UserId, fid);
            if (!string.Equals(role, "owner", StringComparison.Ordinal))
            {
                return BuildFolderDeleteRejection(403, "not_owner", "Only the folder owner can delete it for everyone.");
            }

            // X-VellaTor-Cancel-Transfers: true fences in-flight upload sessions
            // so the delete can proceed instead of stranding the folder behind them.
            var cancelTransfers = string.Equals(
                request.Headers["X-VellaTor-Cancel-Transfers"].FirstOrDefault(),
                "true",
                StringComparison.OrdinalIgnoreCase);

            // The caller confirms the impact it read (If-Match; Program.FolderDeletion.cs).
            var (impactRefusal, _) = await CheckFolderDeletionImpactAsync(folder, fid, cancelTransfers, request);
            // A refusal from the impact confirmation ends the request before any measurement or
            // lease; the impact it returns is discarded.
            if (impactRefusal is not null)
            {
                return impactRefusal;
            }

            // Set by the leased phase when an upload session could not be fenced;
            // the loop below then backs off and retries outside the lease.
            var fenceBusy = false;
            // Holds the 409 built inside the lease so the loop can return it once fence retries
            // run out. It becomes non-null only on a fence failure, in the same step that sets
            // fenceBusy.
            var fenceRefusal = (Microsoft.AspNetCore.Http.IResult?)null;

            // Measures what the delete would remove and turns each unsafe case into a refusal. A
            // measurement failure gives 500, referenced payloads of unknown size give 409, and our
            // relay bytes above folderDeleteSizing.MaxPayloadBytes give 409. A non-null refusal
            // always comes with a null impact, and a null refusal with a non-null impact, which
            // the leased caller relies on. It is called once outside the lease and again inside
            // it.
            async Task<(Microsoft.AspNetCore.Http.IResult? Refusal, FolderDeletionImpact? Impact)>
                MeasureImpactUnlessPendingDeletionAlreadyCleanAsync(FolderRecord folderRecord)
            {
                // When the folder record's ExistsContinuationIsGovernedAsync check holds, a first
                // measurement with no relay byte sizes is accepted as it is, skipping the
                // unknown-size and size-limit checks below.
                if (await folderRecord.ExistsContinuationIsGovernedAsync(
                    metadataDbPath,
                    stagedBlobStorage))
                {
                    var already = await FolderMemberDeletionSizing.ComputeCommandImpactAsync(
                        metadataDbPath,
                        folderRecord,
                        DateTimeOffset.UtcNow,
                        measureRelayPayloads: false,
                        ActiveFolderTransferCounter(fid, nowUtc));
                    // Example: an empty RelayByteSizes map returns (null, already); any entry
                    // falls through to the full measurement and its checks.
                    if (already.RelayByteSizes.Count == 0)
                    {
                        return (null, already);
                    }
                }

                FolderDeletionImpact impact;
                try
                {
                    impact = await FolderMemberDeletionSizing.ComputeCommandImpactAsync(
                         metadataDbPath,
                         folderRecord,
                         DateTimeOffset.UtcNow,
                         measureRelayPayloads: false,
                         ActiveFolderTransferCounter(fid, nowUtc));
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // Cancellation is excluded by the filter and propagates. Any other failure
                    // becomes a 500 refusal before a delete token exists or any snapshot is
                    // marked.
                    Log.Warning(
                        exception,
                        "Folder delete is refusing before generation creation because metadata measurement failed folder={FolderId}",
                        fid);
                    return (BuildFolderDeleteRejection(
                        500,
                        "deletion_measurement_failed",
                        "The folder could not be measured safely for deletion."), null);
                }

                // Any count above zero refuses, so one missing referenced payload is enough to
                // block the whole delete.
                if (impact.UnknownReferencedPayloadSizes.Count > 0)
                {
                    // A missing reference is delayed/partial transport, not proof that the
                    // relay payload is gone.
                    var missing = impact.UnknownReferencedPayloadSizes.Count;
                    Telemetry.CaptureNotice(
                        $"Folder delete refused: {missing} relay payload(s) are referenced by metadata but missing, so their size and lifetime cannot be safely determined.",
                        area: "folder-delete",
                        messageParams: ["folder-delete-unknown-referenced-payload-size"]);
                    Log.Warning(
                        "Folder delete refused because {Missing} referenced relay payload(s) are missing folder={FolderId}",
                        missing,
                        fid);
                    return (BuildFolderDeleteRejection(
                        409,
                        "folder_storage_unmeasurable",
                        "Some encrypted folder data is still arriving and cannot be completely measured yet. Please retry shortly."), null);
                }

                // The comparison is strict greater-than, so a folder whose relay bytes exactly
                // equal MaxPayloadBytes is still allowed.
                if (impact.OurRelayBytes > folderDeleteSizing.MaxPayloadBytes)
                {
                    return (BuildFolderDeleteRejection(
                        409,
                        "folder_delete_too_large",
                        "This folder is too large to delete for everyone on this relay."), null);
                }

                return (null, impact);
            }

            // Runs one leased delete attempt. It returns a final IResult, success or refusal, or
            // null when the loop should try again. Null with fenceBusy set means an upload session
            // could not be fenced; null without it means the leased proof check failed and the
            // caches were dropped for re-planning. The finally releases the lease on every return
            // and exception.
            async Task<Microsoft.AspNetCore.Http.IResult?> DeleteUnderLeaseAsync(
                IReadOnlyDictionary<string, long> measuredSizes,
                IReadOnlyDictionary<string, UploadSessionFootprint> sessionFootprints)
            {
                WriteLease deleteLease;
                try
                {
                    // The lease is keyed by fid. Any failure to get it other than cancellation is
                    // a 503 that ends the request instead of another loop pass.
                    deleteLease = await locker.WaitAsync(fid);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    Log.Warning(
                        exception,
                        "Folder delete refused because its write lease could not be acquired folder={FolderId}",
                        fid);
                    return BuildFolderDeleteRejection(
                        503,
                        "folder_delete_busy",
                        "The folder is busy. Please retry shortly.");
                }

                try
                {
                    // Measurement is repeated under the lease because the folder can change after
                    // the pre-lease check; only this leased impact is used for marking.
                    var (leasedRefusal, impact) = await MeasureImpactUnlessPendingDeletionAlreadyCleanAsync(folder);
                    if (leasedRefusal is not null)
                    {
                        return leasedRefusal;
                    }

                    // Both lists stay empty unless cancelTransfers is set. Without the header no
                    // sessions are fenced, released or resolved, and only the delete token is
                    // queued for cleanup.
                    IReadOnlyList<(string OperationId, string PayloadSetId)>
                        uploadSessionRecoveryIdentities = Array.Empty<(string, string)>();
                    IReadOnlyList<string> newlyFencedUploadSessionOperations = Array.Empty<string>();
                    if (cancelTransfers)
                    {
                        // Fences the folder's upload sessions using the footprints gathered before
                        // the loop, with a deadline of now plus UploadSessionTtlHours.
                        var fenced = await FenceUploadSessionsForDeletionAsync(
                            durableUploadReservationStore,
                            metadataDbPath,
                            stagedBlobStorage,
                            fid,
                            DateTimeOffset.UtcNow.AddHours(options.UploadSessionTtlHours),
                            sessionFootprints);
                        if (!fenced.Acquired)
                        {
                            // A partial fence is undone by releasing only the operation ids this
                            // attempt newly fenced. The null return with fenceBusy set then tells
                            // the loop to back off.
                            await ReleaseNewlySecuredUploadOperationsAsync(metadataDbPath, fenced.NewlyFencedOperationIds);
                            fenceBusy = true;
                            fenceRefusal = BuildFolderDeleteRejection(
                                409,
                                "upload_session_cleanup_in_progress",
                                "An upload session could not be safely fenced for folder deletion. Retry after its writer has finished.");
                            return null;
                        }

                        uploadSessionRecoveryIdentities = fenced.RecoveryIdentities;
                        newlyFencedUploadSessionOperations = fenced.NewlyFencedOperationIds;
                    }

                    // A fresh token is made for each attempt: "tx_delete_" plus a GUID in N
                    // format, 32 hex digits with no hyphens. It tags the marked snapshots and is
                    // also queued as a cleanup payload set id.
                    var deleteToken = $"tx_delete_{Guid.NewGuid():N}";
                    int rows;
                    try
                    {
                        // impact is non-null here because the helper returned no refusal. rows
                        // counts the snapshots marked and is reported back to the client.
                        rows = await MarkFolderSnapshotsForDeletionAsync(
                            metadataDbPath,
                            folder,
                            impact!,
                            DateTimeOffset.UtcNow,
                            deleteToken,
                            session.UserId,
                            cancelTransfers);
                    }
                    catch (FolderMetadataProofMissingException)
                    {
                        // On a proof mismatch, the fences this attempt added are released and
                        // every cached view of the folder is dropped. The null return without
                        // fenceBusy makes the loop count a measurement attempt and re-measure.
                        await ReleaseNewlySecuredUploadOperationsAsync(
                            metadataDbPath,
                            newlyFencedUploadSessionOperations);
                        // Metadata forgotten so the next attempt re-measures before
                        // retrying the delete.
                        _ = MsSqliteFolderUploadMetadataStore.ForgetFolderMetadataProofCache(metadataDbPath, fid);
                        _ = MsSqliteFolderUploadMetadataStore.ForgetFolderSnapshotCache(metadataDbPath, fid);
                        _ = MsSqliteFolderUploadMetadataStore.ForgetFolderVersionCache(metadataDbPath, fid);
                        _ = MsSqliteFolderUploadMetadataStore.ForgetFolderVersionStateCache(metadataDbPath, fid);
                        _ = MsSqliteFolderUploadMetadataStore.ForgetFolderFileStateCache(metadataDbPath, fid);
                        _ = MsSqliteFolderUploadMetadataStore.ForgetFolderTrackedRelativeCache(metadataDbPath, fid);
                        _ = MsSqliteFolderUploadMetadataStore.ForgetFolderSigningKeyCache(metadataDbPath, fid);
                        _ = MsSqliteFolderUploadMetadataStore.ForgetFolderSigningKeyClaimCache(metadataDbPath, fid);
                        Telemetry.CaptureNotice(
                            $"Folder delete for folder {fid} found a persisted/live proof mismatch and will re-plan outside the lease.",
                            area: "folder-delete",
                            messageParams: ["folder-delete-leased-proof-mismatch-replan"]);
                        return null;
                    }
                    catch
                    {
                        // Any other failure releases the newly fenced operations and rethrows; the
                        // finally still releases the lease.
                        await ReleaseNewlySecuredUploadOperationsAsync(
                            metadataDbPath,
                            newlyFencedUploadSessionOperations);

                        throw;
                    }

                    // Cache entries are dropped after a successful mark, so later reads of this
                    // folder go back to the database rather than a pre-delete cached view.
                    _ = MsSqliteFolderUploadMetadataStore.ForgetFolderVersionCache(metadataDbPath, fid);
                    _ = MsSqliteFolderUploadMetadataStore.ForgetFolderVersionStateCache(metadataDbPath, fid);
                    _ = MsSqliteFolderUploadMetadataStore.ForgetFolderMetadataProofCache(metadataDbPath, fid);
                    _ = MsSqliteFolderUploadMetadataStore.ForgetFolderSnapshotCache(metadataDbPath, fid);
                    _ = MsSqliteFolderUploadMetadataStore.ForgetFolderFileStateCache(metadataDbPath, fid);
                    _ = MsSqliteFolderUploadMetadataStore.ForgetFolderTrackedRelativeCache(metadataDbPath, fid);
                    _ = MsSqliteFolderUploadMetadataStore.ForgetFolderSigningKeyCache(metadataDbPath, fid);
                    _ = MsSqliteFolderUploadMetadataStore.ForgetFolderSigningKeyClaimCache(metadataDbPath, fid);

                    Log.Information(
                        "Lifecycle: {Event} {FolderId} {UserId} {SnapshotsMarked} {CancelTransfers}",
                        "folder_deleted",
                        fid,
                        session.UserId,
                        rows,
                        cancelTransfers);

                    // Cleanup runs while the lease is still held. The folder's checkpoints are
                    // deleted, then stale pause-checkpoint buffers under uploadStagingRoot for
                    // this folder only.
                    await durableUploadReservationStore
                        .DeleteFolderCheckpointsAsync(metadataDbPath, fid);
                    await CleanupStalePauseCheckpointBuffersAsync(
                        uploadStagingRoot,
                        [fid]);

                    try
                    {
                        // The queued set ids are each fenced session's PayloadSetId followed by
                        // the delete token; with no fenced sessions, only the delete token is
                        // queued. A queuing failure is logged and reported but does not undo the
                        // committed delete or change the 200 response.
                        await QueueFolderPayloadCleanupAsync(
                            metadataDbPath,
                            fid,
                            "folder-deleted",
                            deleteToken,
                            uploadSessionRecoveryIdentities
                                .Select(identity => identity.PayloadSetId)
                                .Append(deleteToken));
                    }
                    catch (Exception cleanupEx)
                    {
                        // The delete itself is committed; the upload reservations
                        // remain eligible for startup reconciliation.
                        Log.Warning(
                            cleanupEx,
                            "Folder delete committed but deterministic upload-payload queuing failed for {FolderId} {UploadToken}; its reservations remain eligible for startup reconciliation",
                            fid,
                            deleteToken);
                        Telemetry.CaptureNotice(
                            $"Folder delete committed but per-upload payload cleanup queuing failed for {fid}; deterministic upload reservations remain eligible for startup reconciliation. Drill: {DiagnosticsDrillbook.OrphanUploadChunks}",
                            area: "folder-payload-cleanup",
                            messageParams: [
                                "folder-delete-orphan-upload-cleanup-queue-failed",
                                DiagnosticsDrillbook.OrphanUploadChunks
                            ]);
                    }

                    // Each recovered session is marked resolved whether or not queuing succeeded.
                    // CancellationToken.None is passed, so the request's abort token plays no
                    // part.
                    foreach (var payloadSetId in uploadSessionRecoveryIdentities)
                    {
                        await durableUploadReservationStore.MarkResolvedAsync(
                            metadataDbPath,
                            payloadSetId.OperationId,
                            payloadSetId.PayloadSetId,
                            System.Threading.CancellationToken.None);
                    }
                    // snapshotsMarkedForDeletion carries rows from the marking step; a zero count
                    // is still returned as a successful delete.
                    return Results.Ok(new { status = "deleted", folderId = fid, snapshotsMarkedForDeletion = rows });
                }
                finally
                {
                    deleteLease.Release();
                }
            }

            // The same checks run once before any lease, so an unmeasurable or oversized folder is
            // refused without waiting for the folder lease. The impact returned here is discarded.
            var (validationRefusal, _) = await MeasureImpactUnlessPendingDeletionAlreadyCleanAsync(folder);
            if (validationRefusal is not null)
            {
                return validationRefusal;
            }

            // Footprints are gathered once, outside the lease, and every loop pass reuses them
            // unchanged.
            var preMeasuredSessionFootprints = await GetUploadSessionFootprintsAsync(
                durableUploadReservationStore,
                metadataDbPath,
                stagedBlobStorage,
                fid);

            // There are two counters: deleteFenceRetries counts fence-busy passes and never
            // resets, and deleteFenceAttempt counts proof-mismatch passes. On a fence-busy pass,
            // retries goes up, the loop waits, and attempt-- cancels the attempt++ below. A
            // mismatch pass moves attempt from 1 to 2 to 3, and the third mismatch returns 503.
            // Fence-busy gives up on the eighth pass, after seven 1.5 s waits.
            var deleteFenceRetries = 0;
            var deleteFenceAttempt = 1;
            while (true)
            {
                // Reset on each pass, so a true left over from an earlier fence failure cannot
                // misclassify a proof-mismatch null.
                fenceBusy = false;
                // Relay payload sizes are ensured measured on every pass, before the lease is
                // requested.
                var coveredSizes = await folderPayloadMeasurer.EnsureFolderMeasuredAsync(fid);
                var leasedResult = await DeleteUnderLeaseAsync(coveredSizes, preMeasuredSessionFootprints);
                if (leasedResult is not null)
                {
                    return leasedResult;
                }

                if (fenceBusy)
                {
                    // Active writers are never stolen; back off and retry.
                    deleteFenceRetries++;
                    if (deleteFenceRetries >= 8)
                    {
                        Telemetry.CaptureNotice(
                            $"Folder delete with cancel-transfers could not fence an active upload session after {deleteFenceRetries} tries: a writer or finalizer kept the session busy.",
                            area: "write-lock",
                            messageParams: ["folder-delete-cancel-fence-busy"]);
                        // fenceRefusal is non-null here because fenceBusy is only set in the same
                        // step that assigns it.
                        return fenceRefusal!;
                    }
                    await Task.Delay(TimeSpan.FromMilliseconds(1500));
                    // Offsets the increment at the bottom of the loop, so fence waits do not use
                    // up the three measurement attempts.
                    deleteFenceAttempt--;
                }
                else if (deleteFenceAttempt >= 3)
                {
                    Telemetry.CaptureNotice(
                        $"Folder delete deferred after {deleteFenceAttempt} attempts: relay payloads kept appearing faster than they could be measured within the write-lease budget.",
                        area: "write-lock",
                        messageParams: ["folder-delete-leased-measure-budget"]);
                    // The Retry-After header of 30 is set on the response before the 503 is
                    // returned.
                    request.HttpContext.Response.Headers["Retry-After"] = "30";
                    return BuildFolderDeleteRejection(
                        503,
                        "server_busy",
                        "The folder is still being prepared for deletion. Please retry.");
                }

                deleteFenceAttempt++;
            }
        }

        // Reset an entire folder so it resyncs from scratch to everyone. Owner-only.
        internal async Task<IResult> ResetFolderAsync(HttpRequest request, string folderId)
        {
            // Uses the same owner gate as delete. Reset has no retry loop, so a busy fence or a
            // late payload ends the request with a refusal.
            var bearer = ExtractBearerToken(request);
            if (string.IsNullOrWhiteSpace(bearer))
            {
                return Results.Unauthorized();
            }

            var nowUtc = DateTimeOffset.UtcNow;
            var session = await ValidateDeviceAccessTokenAsync(metadataDbPath, bearer, nowUtc);
            if (session is null)
            {
                return Results.Unauthorized();
            }
            if (session.DeviceRevoked)
            {
                return BuildDeviceRevokedResult(session.DeviceId);
            }

            var fid = (folderId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(fid))
            {
                return Results.BadRequest("folderId is required");
            }

            var folder = await GetFolderAsync(metadataDbPath, fid);
            if (folder is null)
            {
                return BuildFolderDeleteRejection(404, "not_found", "Folder not found.");
            }

            var role = await GetFolderRoleAsync(metadataDbPath, session.UserId, fid);
            if (!string.Equals(role, "owner", StringComparison.Ordinal))
            {
                return BuildFolderDeleteRejection(403, "not_owner", "Only the folder owner can reset it for everyone.");
            }
            IReadOnlyList<string> newlyFencedUploadSessionOperations = Array.Empty<string>();

            // Relay payloads are measured before the folder's write lease is taken,
            // so the lease is not held during that relay I/O.
            var preMeasuredSizes = await folderPayloadMeasurer.EnsureFolderMeasuredAsync(fid);
            // Upload-session footprints are also read before the lease and handed to the fence
            // step inside it.
            var preMeasuredFootprints = await GetUploadSessionFootprintsAsync(
                durableUploadReservationStore,
                metadataDbPath,
                stagedBlobStorage,
                fid);

            // Unlike delete, lease acquisition is not wrapped here, so an exception from it
            // propagates rather than becoming a 503.
            var lease = await locker.WaitAsync(fid);
            IReadOnlyList<(string OperationId, string PayloadSetId)> uploadSessionRecoveryIdentities;
            IReadOnlyList<string> blobsToDelete;
            try
            {
                // Reset always fences upload sessions; no header is consulted, unlike delete's
                // cancel-transfers option.
                var fenced = await FenceUploadSessionsForDeletionAsync(
                    durableUploadReservationStore,
                    metadataDbPath,
                    stagedBlobStorage,
                    fid,
                    DateTimeOffset.UtcNow.AddHours(options.UploadSessionTtlHours),
                    preMeasuredFootprints);
                // An incomplete fence releases only the ids it newly fenced and returns 409 at
                // once; the finally still releases the lease.
                if (!fenced.Acquired)
                {
                    await ReleaseNewlySecuredUploadOperationsAsync(
                        metadataDbPath,
                        fenced.NewlyFencedOperationIds);
                    return BuildFolderDeleteRejection(
                        409,
                        "upload_session_cleanup_in_progress",
                        "An upload session could not be safely fenced for folder reset. Retry after its writer has finished.");
                }
                uploadSessionRecoveryIdentities = fenced.RecoveryIdentities;
                newlyFencedUploadSessionOperations = fenced.NewlyFencedOperationIds;
                IReadOnlyList<string>? resetBlobs;
                try
                {
                    // Returns the blob names to delete, or null when owner rights are gone at mark
                    // time. It receives the pre-measured sizes, and any extra measuring must fit
                    // within LeasedMeasurementBudget.
                    resetBlobs = await MarkFolderSnapshotsForResetAsync(
                        metadataDbPath,
                        fid,
                        session.UserId,
                        stagedBlobStorage,
                        preMeasuredSizes,
                        FolderPayloadDeletionSizing.LeasedMeasurementBudget);
                }
                catch (FolderPayloadDeletionSizing.LeasedMeasurementBudgetExceededException budgetExceeded)
                {
                    // Payloads that appeared after pre-measurement did not fit the budget. Fences
                    // are released and a 503 with Retry-After 30 is returned, matching delete's
                    // measurement-budget refusal.
                    await ReleaseNewlySecuredUploadOperationsAsync(
                        metadataDbPath,
                        newlyFencedUploadSessionOperations);
                    Telemetry.CaptureNotice(
                        $"Folder reset deferred: {budgetExceeded.Unmeasured} relay payload(s) appeared after pre-measurement and could not be measured within the write-lease budget.",
                        area: "write-lock",
                        messageParams: ["folder-reset-leased-measure-budget"]);
                    request.HttpContext.Response.Headers["Retry-After"] = "30";
                    return BuildFolderDeleteRejection(
                        503,
                        "server_busy",
                        "The folder is still being prepared for reset. Please retry.");
                }
                catch
                {
                    // Release only the operations freshly secured by this request.
                    await ReleaseNewlySecuredUploadOperationsAsync(
                        metadataDbPath,
                        newlyFencedUploadSessionOperations);
                    throw;
                }
                // Null is distinct from an empty list: an empty list still resets, while null
                // releases the fences and refuses with 403.
                if (resetBlobs is null)
                {
                    // Ownership moved between the check above and the locked operation.
                    await ReleaseNewlySecuredUploadOperationsAsync(
                        metadataDbPath,
                        newlyFencedUploadSessionOperations);
                    Telemetry.CaptureNotice(
                        "[folder-reset] reset refused: current owner authorization is no longer present",
                        area: "membership",
                        messageParams: ["folder-reset-owner-changed"]);
                    return BuildFolderDeleteRejection(403, "not_owner", "Only the folder owner can reset it for everyone.");
                }
                blobsToDelete = resetBlobs;
            }
            finally
            {
                lease.Release();
            }

            // These steps run after the lease is released, using the blob list and recovery
            // identities captured inside it. Promoted payloads are marked for deletion first, then
            // the fenced sessions are discarded.
            await MarkPromotedPayloadsForDeletionAsync(
                metadataDbPath,
                stagedBlobStorage,
                blobsToDelete,
                "folder-reset");
            await DiscardSessionsForFolderAsync(
                durableUploadReservationStore,
                metadataDbPath,
                stagedBlobStorage,
                uploadSessionRecoveryIdentities);
            // Browse requests tied to upload reservations are invalidated only after payloads and
            // sessions have been handled.
            await InvalidateBrowseRequestsForUploadReservationCleanup(
                browseRequests,
                stagedBlobStorage,
                durableUploadReservationStore,
                app.Logger);
            Serilog.Log.Information(
                "Lifecycle: {Event} {FolderId} {UserId}",
                "folder_reset",
                fid,
                session.UserId);
            return Results.Ok(new { folderId = fid, status = "reset" });
        }
    }
}
