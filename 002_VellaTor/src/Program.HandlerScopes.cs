/*
 * Helper objects hold per-request state for the server's route handlers and carry out the steps
 * those handlers hand off to them. The steps cover deleting a folder for everyone, checking a
 * stored payload, creating and reserving upload sessions, uploading chunks and whole files,
 * freeing quota and rolling back batch uploads. The folder delete takes the write leases, checks
 * ownership, fences the folder's upload sessions and collects the blob names to delete. It then
 * releases the leases before it deletes blobs, recovers reservations and refreshes usage. Each
 * quota reader feeds live usage and superseded bytes through QuotaGate.EffectiveStagedBytes. Each
 * ReadCommittedUsageAsync returns a user part and a global part as a DurableUploadCommittedUsage,
 * and most of them read contact-batch bytes inside the caller's transaction.
 */
using System.Data.Common;
using System.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Serilog;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Quota;
using VellaTor.Server;
using VellaTor.Server.Transfers;

internal partial class Program
{
    private sealed partial class FolderDeleteScope
    {
        /// <summary>
        /// Returns a final IResult, or null in two cases. In the first, fencing was refused because
        /// a writer or finalizer is active and cancelTransfers is set; fenceBusy and fenceRefusal
        /// are then recorded. In the second, measuring the blobs under the lease went over budget.
        /// In both cases any sessions fenced so far are unfenced before returning. The pre-measured
        /// sizes and footprints are passed on, so work done before the lease is reused.
        /// </summary>
        internal async Task<IResult?> DeleteForEveryoneAsync(
            IReadOnlyDictionary<string, long> preMeasuredSizes,
            IReadOnlyDictionary<string, UploadSessionFootprint> preMeasuredFootprints)
        {
            // Tracks whether the global lease is held so that the finally block releases it at
            // most once. It is cleared as soon as the lease is released by hand after the blobs
            // are collected.
            var globalDeleteLeaseHeld = false;
            // The parameterless global wait is taken only when the locker is sharded, and always
            // before the per-folder lease, so the order is global first, then folder.
            if (routeHandlers.locker.IsSharded)
            {
                await routeHandlers.locker.WaitAsync();
                globalDeleteLeaseHeld = true;
            }

            WriteLease? folderDeleteLease = null;
            // Measures how long the leases are held, for the slow-lease warning given after the
            // blobs are collected.
            var leaseTimer = Stopwatch.StartNew();
            try
            {
                // Taken inside the try, so the finally block releases the folder lease on every
                // early return and on any exception.
                folderDeleteLease = await routeHandlers.locker.WaitAsync(fid);
                // The folder is read again under the lease, so a folder removed while this request
                // waited gets a 404.
                var leasedFolder = await GetFolderAsync(routeHandlers.metadataDbPath, fid);
                if (leasedFolder is null)
                    return ErrorResult(404, "not_found", "Folder not found.");

                var role = await GetFolderRoleAsync(routeHandlers.metadataDbPath, session.UserId, fid);
                // The role must be exactly "owner" under ordinal comparison. Any other role,
                // including null, gets a 403.
                if (!string.Equals(role, "owner", StringComparison.Ordinal))
                    return ErrorResult(403, "not_owner", "Only the folder owner can delete it for everyone.");

                // An impact error is returned unchanged. The impact's Revision is only used in the
                // lifecycle log line at the end.
                var (impactError, impact) = await AssessDeletionImpactAsync(leasedFolder);
                if (impactError != null)
                    return impactError;

                // Fences the folder's upload sessions with an expiry of now plus
                // UploadSessionTtlHours. It returns whether every session was fenced, the
                // identities needed for later recovery, the IDs fenced so far and the reason for
                // any refusal.
                var (fenced, uploadSessionRecoveryIdentities, fencedSessionIds, refusalReason) =
                    await PrepareFolderUploadSessionRecoveryAsync(
                        routeHandlers.durableUploadReservationStore,
                        routeHandlers.metadataDbPath,
                        routeHandlers.stagedBlobStorage,
                        fid,
                        DateTimeOffset.UtcNow.AddHours(routeHandlers.options.UploadSessionTtlHours),
                        preMeasuredFootprints);
                if (!fenced)
                {
                    // On a partial fence, the sessions already fenced are released before
                    // answering, so they are not left blocked.
                    await ReleaseUploadSessionFencesAsync(routeHandlers.metadataDbPath, fencedSessionIds);
                    var refusal = ErrorResult(
                        409,
                        "upload_session_cleanup_in_progress",
                        "An upload session could not be safely fenced for folder deletion. Retry after its writer has finished.");
                    // The 409 goes straight back unless cancelTransfers is set and the reason is
                    // exactly the active writer or finalizer. In that case the busy state is
                    // recorded and null is returned, and the leases are still released by the
                    // finally block.
                    if (!cancelTransfers
                        || !string.Equals(refusalReason, "upload_session_writer_or_finalizer_active", StringComparison.Ordinal))
                        return refusal;

                    fenceBusy = true;
                    fenceRefusal = refusal;
                    return null;
                }

                List<string> blobsToDelete;
                try
                {
                    // Collects payload blob names while the lease is held, limited by
                    // LeasedMeasurementBudget. If this budget is exceeded, the exception is caught
                    // below.
                    var payloadBlobs = await CollectFolderPayloadBlobsAsync(
                        routeHandlers.metadataDbPath,
                        fid,
                        routeHandlers.stagedBlobStorage,
                        preMeasuredSizes,
                        FolderPayloadDeletionSizing.LeasedMeasurementBudget,
                        null);
                    blobsToDelete = payloadBlobs.ToList();
                }
                catch (FolderPayloadDeletionSizing.LeasedMeasurementBudgetExceededException budgetExceeded)
                {
                    await ReleaseUploadSessionFencesAsync(routeHandlers.metadataDbPath, fencedSessionIds);
                    Log.Warning(
                        "Folder delete leased measurement over budget: folder={FolderId} unmeasured={Unmeasured}",
                        fid,
                        budgetExceeded.Unmeasured);
                    return null;
                }
                catch
                {
                    await ReleaseUploadSessionFencesAsync(routeHandlers.metadataDbPath, fencedSessionIds);
                    throw;
                }

                // Adds the staged blobs that the handlers hold for this folder, so they are
                // deleted together with the payload blobs.
                blobsToDelete.AddRange(routeHandlers.TakeFolderStagedBlobs(fid));
                // A lease held for more than 10 seconds is reported both in the log and as a
                // telemetry notice tagged folder-delete-lease-slow.
                if (leaseTimer.Elapsed > TimeSpan.FromSeconds(10))
                {
                    Log.Warning(
                        "Folder delete held its write lease {Seconds:0.#}s: folder={FolderId} blobs={Blobs}",
                        leaseTimer.Elapsed.TotalSeconds,
                        fid,
                        blobsToDelete.Count);
                    Telemetry.CaptureNotice(
                        $"Folder delete held the write lease for {leaseTimer.Elapsed.TotalSeconds:0}s.",
                        "write-lock",
                        new[] { "folder-delete-lease-slow" });
                }

                // Both leases are freed before the blob deletion, reservation recovery and usage
                // refresh, so those slower steps run without the write lease. Nulling the lease
                // and clearing the flag keep the finally block from releasing them a second time.
                folderDeleteLease.Release();
                folderDeleteLease = null;
                if (globalDeleteLeaseHeld)
                {
                    routeHandlers.locker.Release();
                    globalDeleteLeaseHeld = false;
                }

                // Deletes every collected blob name under the reason "folder-delete".
                await DeleteStagedBlobsAsync(routeHandlers.metadataDbPath, routeHandlers.stagedBlobStorage, blobsToDelete, "folder-delete");
                // Uses the recovery identities gathered during fencing to recover the
                // upload-session reservations.
                await RecoverUploadSessionReservationsAsync(
                    routeHandlers.durableUploadReservationStore,
                    routeHandlers.metadataDbPath,
                    routeHandlers.stagedBlobStorage,
                    uploadSessionRecoveryIdentities);
                // Refreshes staged usage only after the blobs and reservations have been dealt
                // with, so the figures reflect the deletion.
                await RefreshStagedUsageAsync(
                    routeHandlers.browseRequests,
                    routeHandlers.stagedBlobStorage,
                    routeHandlers.durableUploadReservationStore,
                    routeHandlers.app.Logger);
                Log.Information(
                    "Lifecycle: {Event} {FolderId} {UserId} {ImpactRevision}",
                    "folder_deleted",
                    fid,
                    session.UserId,
                    impact.Revision);
                return Results.Ok(new { folderId = fid, status = "deleted" });
            }
            finally
            {
                // On the success path both leases were already released and nulled. Here only
                // early returns and exceptions still release anything.
                folderDeleteLease?.Release();
                if (globalDeleteLeaseHeld)
                    routeHandlers.locker.Release();
            }
        }
    }

    /// <summary>
    /// Checks that a record's stored blob exists and is at least as long as the record's Size, and
    /// asks the server to repair the payload otherwise.
    /// </summary>
    private sealed class StoredPayloadCheck
    {
        public FileRecord record;
        public ServerContext server;

        internal async Task VerifyAsync()
        {
            // The descriptor lookup is given a token that cancels after 5 seconds.
            using var headTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var descriptor = await server.stagedBlobStorage.GetDescriptorAsync(record.StoredFileName, headTimeout.Token);
            // && binds tighter than ||. A missing descriptor always triggers repair, and a short
            // blob triggers it only when its length is known. For example, Size 1000 with a known
            // LengthBytes of 600 triggers repair, but an unknown length does not.
            if (descriptor is null || descriptor.LengthKnown && descriptor.LengthBytes < record.Size)
                await server.RepairMissingPayloadAsync(record);
        }
    }

    /// <summary>
    /// Holds the values taken from a create-upload-session request, which the reservation and
    /// committed-usage reads draw on.
    /// </summary>
    private sealed class UploadSessionCreation
    {
        public string operationId;
        public string folderId;
        public string relativePath;
        public CreateUploadSessionRequest payload;
        public string contentHash;
        public long chunkSizeBytes;
        public string transferType;
        public string baseBlobHash;
        public long fullSizeBytes;
        public string reservationUserId;
        public ServerContext server;

        /// <summary>
        /// The user part is EffectiveStagedBytes of the user's committed bytes (including retained
        /// contact bytes) and the superseded bytes at this folder and path, plus the user's
        /// share-link bytes. The global part is the global committed bytes, including the global
        /// contact bytes.
        /// </summary>
        internal async Task<DurableUploadCommittedUsage> ReadCommittedUsageAsync(
            DbConnection db,
            DbTransaction tx,
            CancellationToken ct)
        {
            var contactUserBytes = await ManualContactBatchMaintenance.GetRetainedBytesAsync(db, tx, reservationUserId, ct);
            // A null user ID asks for the retained contact bytes across all users, read in the
            // same transaction.
            var contactGlobalBytes = await ManualContactBatchMaintenance.GetRetainedBytesAsync(db, tx, null, ct);
            return new DurableUploadCommittedUsage(
                AddShareLinkBytes(
                    QuotaGate.EffectiveStagedBytes(
                        GetUserCommittedBytes(server.metadataDbPath, reservationUserId, contactUserBytes),
                        GetSupersededBytes(server.metadataDbPath, reservationUserId, folderId, relativePath)),
                    GetUserShareLinkBytes(server.metadataDbPath, reservationUserId)),
                GetGlobalCommittedBytes(server.metadataDbPath, contactGlobalBytes));
        }
    }

    /// <summary>
    /// Holds a proposed session ID and creation time, and after ReserveAsync the stored session
    /// record.
    /// </summary>
    private sealed class UploadSessionReservation
    {
        public string proposedSessionId;
        public DateTimeOffset proposedSessionCreatedAtUtc;
        public UploadSessionRecord reservedSession;
        public UploadSessionCreation creation;

        internal async Task ReserveAsync(
            DbConnection connection,
            DbTransaction transaction,
            CancellationToken cancellationToken)
        {
            // Inserts the session inside the caller's transaction. A blank OriginalFileName falls
            // back to the file name of the relative path; for example, "docs/a.txt" becomes
            // "a.txt". The content hash is stored in uppercase.
            reservedSession = await InsertUploadSessionAsync(
                connection,
                transaction,
                proposedSessionId,
                creation.operationId,
                creation.folderId,
                creation.relativePath,
                string.IsNullOrWhiteSpace(creation.payload.OriginalFileName)
                    ? Path.GetFileName(creation.relativePath)
                    : creation.payload.OriginalFileName,
                creation.contentHash.ToUpperInvariant(),
                creation.payload.SizeBytes,
                creation.chunkSizeBytes,
                creation.transferType,
                creation.baseBlobHash,
                creation.fullSizeBytes,
                creation.reservationUserId,
                proposedSessionCreatedAtUtc,
                cancellationToken);
        }
    }

    /// <summary>
    /// Holds per-chunk request state and provides chunk matching and committed-usage reads for the
    /// chunk upload path.
    /// </summary>
    private sealed class ChunkUpload
    {
        public HttpRequest request;
        public int chunkIndex;
        public bool attemptNeedsCommittedTotal;
        public string chunkBlobName;
        public ServerContext server;

        /// <summary>
        /// If the client did not send Expect: 100-continue, the rest of the body is read and
        /// discarded before the result is returned. Under HTTP, a client that sent that header
        /// waits for the interim response and need not send the body. The same result is always
        /// returned.
        /// </summary>
        internal async Task<IResult> DrainBodyAsync(IResult result)
        {
            // Matches "100-continue" anywhere in any Expect value, ignoring case. Null values
            // count as no match.
            var expectsContinue = request.Headers.TryGetValue("Expect", out var expect)
                && expect.Any(v => v?.Contains("100-continue", StringComparison.OrdinalIgnoreCase) ?? false);
            if (!expectsContinue)
            {
                try
                {
                    // Reading stops if the request is aborted. Any error is swallowed so that the
                    // prepared result still goes back.
                    await request.Body.CopyToAsync(Stream.Null, request.HttpContext.RequestAborted);
                }
                catch
                {
                }
            }

            return result;
        }

        /// <summary>
        /// Compares only the index. MatchesChunk also requires the same blob name.
        /// </summary>
        internal bool MatchesChunkIndex(UploadSessionChunkRecord chunk)
        {
            return chunk.ChunkIndex == chunkIndex;
        }

        /// <summary>
        /// The user part is always 0. The global part is the committed total only when
        /// attemptNeedsCommittedTotal is set, and 0 otherwise. db and tx are not used, and the
        /// value is computed synchronously.
        /// </summary>
        internal Task<DurableUploadCommittedUsage> ReadCommittedUsageAsync(
            DbConnection db,
            DbTransaction tx,
            CancellationToken ct)
        {
            return Task.FromResult(new DurableUploadCommittedUsage(
                0L,
                attemptNeedsCommittedTotal ? GetCommittedTotalBytes(server.metadataDbPath) : 0L));
        }

        /// <summary>
        /// The blob name must also match exactly, by ordinal comparison.
        /// </summary>
        internal bool MatchesChunk(UploadSessionChunkRecord chunk)
        {
            return chunk.ChunkIndex == chunkIndex
                && string.Equals(chunk.BlobName, chunkBlobName, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Frees staged space for a chunk upload on behalf of the requesting device.
    /// </summary>
    private sealed class ChunkQuotaRelief
    {
        public UploadSessionRecord session;
        public HttpRequest request;
        public ServerContext server;

        /// <summary>
        /// While holding the global locker, resolves the device from the first X-Device-Id header
        /// value (trimmed, and possibly null) and evicts staged blobs to free bytesToFree. The
        /// evicted count is added to two server counters.
        /// </summary>
        internal async Task<QuotaPressureReliefResult> RelieveQuotaPressureAsync(long bytesToFree)
        {
            await server.locker.WaitAsync();
            try
            {
                var deviceId = request.Headers["X-Device-Id"].FirstOrDefault()?.Trim();
                var resolvedDeviceId = await ResolveDeviceIdAsync(server.metadataDbPath, deviceId);
                var relief = await EvictStagedBlobsAsync(
                    server.metadataDbPath,
                    server.stagedBlobStorage,
                    bytesToFree,
                    resolvedDeviceId);
                // The counters live on the shared server context, so they are updated atomically.
                Interlocked.Add(ref server.stagedBlobsExpiredQuotaCounter, relief.EvictedCount);
                Interlocked.Add(ref server.evictionsQuotaCounter, relief.EvictedCount);
                return relief;
            }
            finally
            {
                server.locker.Release();
            }
        }
    }

    /// <summary>
    /// Reads quota figures for a chunk's session, either for a user or, when quotaUserId is null,
    /// globally.
    /// </summary>
    private sealed class ChunkQuotaUser
    {
        public string quotaUserId;
        public ChunkQuotaRelief chunk;

        internal long ReadShareLinkBytes()
        {
            // Without a quota user, share-link bytes count as 0.
            return quotaUserId != null ? GetUserShareLinkBytes(chunk.server.metadataDbPath, quotaUserId) : 0L;
        }

        internal long ReadEffectiveStagedBytes()
        {
            // With no user, the global staged bytes are used. The superseded bytes are still read
            // with the null user ID and the session's folder and path.
            return QuotaGate.EffectiveStagedBytes(
                quotaUserId != null
                    ? GetUserStagedBytes(chunk.server.metadataDbPath, quotaUserId)
                    : GetGlobalUsage(chunk.server.metadataDbPath).StagedBytes,
                GetSupersededBytes(chunk.server.metadataDbPath, quotaUserId, chunk.session.FolderId, chunk.session.RelativePath));
        }
    }

    /// <summary>
    /// Holds the quota inputs and request of a single-file upload and reads the usage figures used
    /// to admit and commit it.
    /// </summary>
    private sealed class FileUpload
    {
        public HttpRequest request;
        public string uploaderUserId;
        public long globalFormAllowance;
        public long accountFormAllowance;
        public long uploaderEffectiveQuota;
        public long currentUsedBytes;
        public long possibleReplacementCredit;
        public string folderId;
        public string relativePath;
        public Func<long> readUploaderShareLinkBytes;
        public ServerContext server;

        /// <summary>
        /// Same drain rule as for chunk uploads: the body is discarded only when 100-continue was
        /// not requested.
        /// </summary>
        internal async Task<IResult> DrainBodyAsync(IResult result)
        {
            var expectsContinue = request.Headers.TryGetValue("Expect", out var expect)
                && expect.Any(value => value?.Contains("100-continue", StringComparison.OrdinalIgnoreCase) ?? false);
            if (!expectsContinue)
            {
                try
                {
                    await request.Body.CopyToAsync(Stream.Null, request.HttpContext.RequestAborted);
                }
                catch
                {
                }
            }

            return result;
        }

        internal long ReadUploaderShareLinkBytes()
        {
            return uploaderUserId != null ? GetUserShareLinkBytes(server.metadataDbPath, uploaderUserId) : 0L;
        }

        /// <summary>
        /// Returns a plain quota-exceeded result when the staged cap is off (0 or less), when the
        /// global allowance is not below the account allowance, or when it is above MaxUploadBytes.
        /// For example, a cap above 0 with global 50, account 100 and MaxUploadBytes 200 gives the
        /// staged-capacity rejection instead.
        /// </summary>
        internal IResult RejectForCapacity(long requestedBytes)
        {
            if (server.options.MaxTotalStagedBytes <= 0
                || globalFormAllowance >= accountFormAllowance
                || globalFormAllowance > server.options.MaxUploadBytes)
                return QuotaExceededResult(uploaderEffectiveQuota, currentUsedBytes, requestedBytes, 0L, 0);

            return server.RejectOverStagedCapacity(requestedBytes);
        }

        internal long ReadUsedBytesAfterReplacement()
        {
            // Without an uploader, global staged bytes are used.
            var usedBytes = uploaderUserId != null
                ? GetUserStagedBytes(server.metadataDbPath, uploaderUserId)
                : GetGlobalStagedBytes(server.metadataDbPath);
            // The credit is capped at the used bytes. With used 300 and credit 100 the result is
            // 200; with credit 500 it is 0.
            return Math.Max(0L, usedBytes - Math.Min(possibleReplacementCredit, usedBytes));
        }

        /// <summary>
        /// The same computation as ReadCommitStagedBytes. Each call reads usage afresh, so a read
        /// at admission and a read at commit can differ.
        /// </summary>
        internal long ReadAdmissionStagedBytes()
        {
            return QuotaGate.EffectiveStagedBytes(
                uploaderUserId != null
                    ? GetUserStagedBytes(server.metadataDbPath, uploaderUserId)
                    : GetGlobalUsage(server.metadataDbPath).StagedBytes,
                GetSupersededBytes(server.metadataDbPath, uploaderUserId, folderId, relativePath));
        }

        internal long ReadCommitStagedBytes()
        {
            return QuotaGate.EffectiveStagedBytes(
                uploaderUserId != null
                    ? GetUserStagedBytes(server.metadataDbPath, uploaderUserId)
                    : GetGlobalUsage(server.metadataDbPath).StagedBytes,
                GetSupersededBytes(server.metadataDbPath, uploaderUserId, folderId, relativePath));
        }
    }

    /// <summary>
    /// Returns the exact committed bytes it was given, unchanged.
    /// </summary>
    private sealed class CommittedBytesSnapshot
    {
        public long exactUserCommittedBytes;

        internal long ReadCommittedBytes()
        {
            return exactUserCommittedBytes;
        }
    }

    /// <summary>
    /// Computes committed usage for a single-file upload, using superseded bytes fixed when the
    /// upload was admitted.
    /// </summary>
    private sealed class FileUploadUsage
    {
        public long supersededForAdmission;
        public FileUpload upload;

        /// <summary>
        /// For an anonymous uploader the user part is the global committed bytes, and the user's
        /// contact bytes are not read. Otherwise the user's committed bytes are offset by
        /// supersededForAdmission rather than a fresh read, and share-link bytes are added through
        /// the delegate.
        /// </summary>
        internal async Task<DurableUploadCommittedUsage> ReadCommittedUsageAsync(
            DbConnection db,
            DbTransaction tx,
            CancellationToken ct)
        {
            var contactUserBytes = upload.uploaderUserId == null
                ? 0L
                : await ManualContactBatchMaintenance.GetRetainedBytesAsync(db, tx, upload.uploaderUserId, ct);
            var contactGlobalBytes = await ManualContactBatchMaintenance.GetRetainedBytesAsync(db, tx, null, ct);
            return new DurableUploadCommittedUsage(
                upload.uploaderUserId == null
                    ? GetGlobalCommittedBytes(upload.server.metadataDbPath, contactGlobalBytes)
                    : AddShareLinkBytes(
                        QuotaGate.EffectiveStagedBytes(
                            GetUserCommittedBytes(upload.server.metadataDbPath, upload.uploaderUserId, contactUserBytes),
                            supersededForAdmission),
                        upload.readUploaderShareLinkBytes()),
                GetGlobalCommittedBytes(upload.server.metadataDbPath, contactGlobalBytes));
        }
    }

    /// <summary>
    /// Holds everything a batch upload has staged but not yet committed: writer leases, commit
    /// items, blob names, the package object and quota reservations. RollbackAsync undoes it all.
    /// </summary>
    private sealed class BatchUpload
    {
        public string uploaderUserId;
        public List<DurableUploadWriterLease> pendingNamedPayloadWriterLeases;
        public List<BatchCommitItem> pendingCommits;
        public bool packageObjectWritten;
        public string packageStoredFileName;
        public HashSet<string> pendingStoredFileNames;
        public List<QuotaReservation> pendingQuotaReservations;
        public List<StagedCapReservation> pendingStagedCapReservations;
        public Dictionary<string, (QuotaReservation, StagedCapReservation)> pendingMemoryReservationsByRecordId;
        public string folderId;
        public Func<long> readBatchShareLinkBytes;
        public Stream payloadBuffer;
        public int batchObjectWrites;
        public ServerContext server;

        internal long ReadShareLinkBytes()
        {
            return uploaderUserId != null ? GetUserShareLinkBytes(server.metadataDbPath, uploaderUserId) : 0L;
        }

        /// <summary>
        /// Each lease is disposed in turn. A failure is logged and the loop goes on, so one bad
        /// lease does not keep the others held.
        /// </summary>
        internal async Task ReleaseWriterLeasesAsync()
        {
            foreach (var lease in pendingNamedPayloadWriterLeases)
            {
                try
                {
                    await lease.DisposeAsync();
                }
                catch (Exception ex)
                {
                    server.app.Logger.LogWarning(ex, "Could not release batch named-payload writer lease");
                }
            }
        }

        /// <summary>
        /// Releases the writer leases first, then deletes each distinct payload blob and finally
        /// drops the reservations and resets the package flag. pendingCommits itself is not
        /// cleared.
        /// </summary>
        internal async Task RollbackAsync(string reason)
        {
            await ReleaseWriterLeasesAsync();
            // The package blob is included only if it was written. Names are de-duplicated
            // ignoring case, so "A.bin" and "a.bin" are deleted once.
            var payloadBlobNames = pendingCommits
                .Select(item => item.StoredFileName)
                .Concat(packageObjectWritten && packageStoredFileName != null
                    ? new[] { packageStoredFileName }
                    : Array.Empty<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            foreach (var payloadBlobName in payloadBlobNames)
            {
                // The relative path is used only for logging. The package blob has no owning
                // commit, so it is logged as "<package>".
                var owner = pendingCommits.FirstOrDefault(candidate =>
                    candidate.StoredFileName.Equals(payloadBlobName, StringComparison.OrdinalIgnoreCase));
                var relativePath = owner?.Record.RelativePath ?? "<package>";
                // The held-payload deletion is chosen if any commit for this blob carries both a
                // hold scope and a hold operation ID.
                if (pendingCommits.Any(candidate =>
                        candidate.StoredFileName.Equals(payloadBlobName, StringComparison.OrdinalIgnoreCase)
                        && candidate.NamedPayloadHoldScope != null
                        && candidate.NamedPayloadHoldOperationId != null))
                {
                    await DeleteHeldPayloadBlobAsync(
                        server.durableUploadReservationStore,
                        server.stagedBlobStorage,
                        payloadBlobName,
                        server.app.Logger,
                        relativePath,
                        reason,
                        false);
                }
                else
                {
                    await DeletePayloadBlobAsync(
                        server.stagedBlobStorage,
                        payloadBlobName,
                        server.app.Logger,
                        relativePath,
                        reason);
                }
            }

            pendingStoredFileNames.Clear();
            foreach (var reservation in pendingQuotaReservations)
                reservation.Dispose();
            foreach (var reservation in pendingStagedCapReservations)
                reservation.Dispose();
            pendingQuotaReservations.Clear();
            pendingStagedCapReservations.Clear();
            pendingMemoryReservationsByRecordId.Clear();
            packageObjectWritten = false;
        }

        /// <summary>
        /// Disposes the reservations but, unlike RollbackAsync, leaves the lists filled.
        /// </summary>
        internal void ReleaseReservations()
        {
            foreach (var reservation in pendingQuotaReservations)
                reservation.Dispose();
            foreach (var reservation in pendingStagedCapReservations)
                reservation.Dispose();
        }
    }

    /// <summary>
    /// Reads effective staged bytes for one batch item's path within the batch's folder.
    /// </summary>
    private sealed class BatchItemQuota
    {
        public string relativePath;
        public BatchUpload batch;

        internal long ReadEffectiveStagedBytes()
        {
            return QuotaGate.EffectiveStagedBytes(
                batch.uploaderUserId != null
                    ? GetUserStagedBytes(batch.server.metadataDbPath, batch.uploaderUserId)
                    : GetGlobalUsage(batch.server.metadataDbPath).StagedBytes,
                GetSupersededBytes(batch.server.metadataDbPath, batch.uploaderUserId, batch.folderId, relativePath));
        }
    }

    /// <summary>
    /// Same shape as FileUploadUsage, using the batch's uploader and share-link delegate.
    /// </summary>
    private sealed class BatchUploadUsage
    {
        public long supersededForAdmission;
        public BatchUpload batch;

        internal async Task<DurableUploadCommittedUsage> ReadCommittedUsageAsync(
            DbConnection db,
            DbTransaction tx,
            CancellationToken ct)
        {
            var contactUserBytes = batch.uploaderUserId == null
                ? 0L
                : await ManualContactBatchMaintenance.GetRetainedBytesAsync(db, tx, batch.uploaderUserId, ct);
            var contactGlobalBytes = await ManualContactBatchMaintenance.GetRetainedBytesAsync(db, tx, null, ct);
            return new DurableUploadCommittedUsage(
                batch.uploaderUserId == null
                    ? GetGlobalCommittedBytes(batch.server.metadataDbPath, contactGlobalBytes)
                    : AddShareLinkBytes(
                        QuotaGate.EffectiveStagedBytes(
                            GetUserCommittedBytes(batch.server.metadataDbPath, batch.uploaderUserId, contactUserBytes),
                            supersededForAdmission),
                        batch.readBatchShareLinkBytes()),
                GetGlobalCommittedBytes(batch.server.metadataDbPath, contactGlobalBytes));
        }
    }

    /// <summary>
    /// Writes one batch item from the shared payload buffer to blob storage.
    /// </summary>
    private sealed class BatchObjectWrite
    {
        public SemaphoreSlim payloadReadGate;
        public BatchUpload batch;

        /// <summary>
        /// The budget lease is sized to TransportSizeBytes and is taken before the buffer is
        /// allocated. It is held until the put finishes. The checked cast throws for sizes above
        /// int.MaxValue.
        /// </summary>
        internal async ValueTask WriteObjectAsync(BatchCommitItem item, CancellationToken cancellationToken)
        {
            using var budgetLease = await batch.server.batchObjectWriteBudget.AcquireAsync(
                item.TransportSizeBytes,
                cancellationToken);
            var payload = new byte[checked((int)item.TransportSizeBytes)];

            await payloadReadGate.WaitAsync(cancellationToken);
            try
            {
                // Setting Position and then reading must not interleave with other writers on the
                // shared stream, so both steps run under payloadReadGate.
                batch.payloadBuffer.Position = item.PayloadOffsetBytes;
                await batch.payloadBuffer.ReadExactlyAsync(payload, cancellationToken);
            }
            finally
            {
                payloadReadGate.Release();
            }

            await batch.server.batchObjectPutGate.WaitAsync(cancellationToken);
            try
            {
                // A read-only MemoryStream over the buffer, so the put reads from the same array
                // without another copy.
                using (var payloadStream = new MemoryStream(payload, false))
                {
                    await batch.server.stagedBlobStorage.PutAsync(item.StoredFileName, payloadStream, cancellationToken);
                    // The counter is incremented only after PutAsync returns without throwing.
                    Interlocked.Increment(ref batch.batchObjectWrites);
                }
            }
            finally
            {
                batch.server.batchObjectPutGate.Release();
            }
        }
    }

    private sealed partial class BatchPackageValidation
    {
        /// <summary>
        /// Holds the set of package records found invalid during validation.
        /// </summary>
        public HashSet<string> invalidPackageRecords;
    }
}
