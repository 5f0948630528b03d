/*
 * Serves the client endpoints for legacy deletes and renames, rename hints, batched changes, trash
 * listing and restore, and manual maintenance and staged-blob repair. Each mutating handler works
 * in the same order. It normalizes its paths, then resolves the actor and checks the role before
 * taking the folder's write lease, and writes a denied audit row if the role fails. It then
 * repeats both checks while holding the lease, does its work, and releases the lease in a finally
 * block. Deletes only write an "ignored" audit row and change no file records, and renames are
 * additive: a new record at the new path reuses the source's stored blob and hashes, and the
 * source record is left in place. The handlers share metadataDbPath, options, the per-folder
 * locker and the interlocked writesCounter and renamesCounter, which drive the write-count
 * maintenance sweep.
 */
using System.Diagnostics.CodeAnalysis;
using FastRsync.Core;
using FastRsync.Signature;
using Serilog;
using Serilog.Sinks.Grafana.Loki;
using System.Security.Cryptography;
using System.Data.Common;
using System.Threading.RateLimiting;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Npgsql;
using VellaTor.Core.Sync;
using VellaTor.Core.Storage;
using VellaTor.Server;

partial class Program
{
    private sealed partial class ClientCallHandlers
    {
        /// <summary>
        /// Never removes anything, for a single path or a prefix. After the path, actor and role
        /// checks pass, it writes one audit row marked "ignored" and returns 200 with the
        /// normalized path, the IsPrefix flag as sent, and the audit id.
        /// </summary>
        internal async Task<IResult> HandleLegacyDeleteAsync(HttpRequest request, DeleteRequest payload)
        {
            // A null path is treated as empty. Any path that normalizes to an empty string is
            // rejected with 400 before any authentication or database work.
            string relativePath = ServerHelpers.NormalizeRelativePath(payload.RelativePath ?? string.Empty);
            if (relativePath.Length == 0)
            {
                return Results.BadRequest("Invalid relativePath");
            }

            string folderId = GetRequestFolderId(request);
            // One audit id is created per request. It is used by whichever single audit row this
            // call writes and is returned in the success body so the caller can match the response
            // to that row.
            string auditId = Guid.NewGuid().ToString("N");
            // The first resolution happens outside the lease, so callers who are not authenticated
            // or lack the role are turned away without queuing on the folder lock. When no failure
            // result is given but the actor is still null, the response falls back to 401.
            var (initialActor, initialFailure) = await ResolveSyncMutationActorAsync(request, options.Token, metadataDbPath);
            if (initialFailure != null || initialActor is null)
            {
                return initialFailure ?? Results.Unauthorized();
            }

            if (!CanChangeFolderContent(initialActor.Role))
            {
                // The operation name recorded depends on IsPrefix, either "legacy_delete_prefix"
                // or "legacy_delete", so denied prefix deletes can be told apart in the audit log.
                await SyncMutationAuditStore.AppendAsync(metadataDbPath, new SyncMutationAuditWrite(auditId, folderId, relativePath, null, payload.IsPrefix ? "legacy_delete_prefix" : "legacy_delete", "denied", "content_mutation_role_denied", initialActor, null, null, null));
                return ContentMutationRoleDenied(folderId, initialActor.Role);
            }

            // The lease serializes mutations on the same folder. Every return below, including the
            // early auth failures, passes through the finally block that releases it.
            WriteLease lease = await locker.WaitAsync(folderId);
            try
            {
                // The actor and role are resolved again once the lease is held. The decision
                // therefore uses the state current after waiting, not the state seen before
                // queuing.
                var (actor, failure) = await ResolveSyncMutationActorAsync(request, options.Token, metadataDbPath);
                if (failure != null || actor is null)
                {
                    return failure ?? Results.Unauthorized();
                }

                if (!CanChangeFolderContent(actor.Role))
                {
                    await SyncMutationAuditStore.AppendAsync(metadataDbPath, new SyncMutationAuditWrite(auditId, folderId, relativePath, null, payload.IsPrefix ? "legacy_delete_prefix" : "legacy_delete", "denied", "content_mutation_role_denied", actor, null, null, null));
                    return ContentMutationRoleDenied(folderId, actor.Role);
                }

                // The outcome "ignored" with reason "automatic_shared_removal_disabled" is the
                // whole effect of the call. No file record, change event or trash entry is
                // written.
                await SyncMutationAuditStore.AppendAsync(metadataDbPath, new SyncMutationAuditWrite(auditId, folderId, relativePath, null, payload.IsPrefix ? "legacy_delete_prefix" : "legacy_delete", "ignored", "automatic_shared_removal_disabled", actor, null, null, null));
                app.Logger.LogWarning("Ignored legacy delete request path={RelativePath} prefix={IsPrefix} actorDevice={DeviceId}", relativePath, payload.IsPrefix, actor.DeviceId);
                return Results.Ok(new { Status = "legacy_delete_ignored", Source = "source_preserved", RelativePath = relativePath, IsPrefix = payload.IsPrefix, AuditId = auditId });
            }
            finally
            {
                lease.Release();
            }
        }

        /// <summary>
        /// Needs only RequireTokenAsync and takes no lease, because it only reads. The current UTC
        /// time is passed to ListFolderTrashAsync with the folder id.
        /// </summary>
        internal async Task<IResult> ListTrashAsync(HttpRequest request)
        {
            IResult? authFailure = await RequireTokenAsync(request, options.Token, metadataDbPath);
            if (authFailure != null)
            {
                return authFailure;
            }

            return Results.Ok(await ListFolderTrashAsync(metadataDbPath, GetRequestFolderId(request), DateTimeOffset.UtcNow));
        }

        /// <summary>
        /// Restores a trashed path by committing a new, non-deleted record that reuses the source
        /// record's stored blob. The record is committed at one version above the path's latest,
        /// then a Restore change event is appended and the trash item is linked to the new record
        /// id.
        /// </summary>
        internal async Task<IResult> RestoreFromTrashAsync(HttpRequest request, RestoreRequest payload)
        {
            IResult? authFailure = await RequireWriteTokenAsync(request, options.Token, metadataDbPath);
            if (authFailure != null)
            {
                return authFailure;
            }

            string relativePath = ServerHelpers.NormalizeRelativePath(payload.RelativePath ?? string.Empty);
            if (relativePath.Length == 0)
            {
                return Results.BadRequest("Invalid relativePath");
            }

            string folderId = GetRequestFolderId(request);
            // Besides the write token, a valid session is required because its DeviceId is passed
            // to CommitDerivedFileRecordAsync as the committing device. Without a session the call
            // returns 401 even when the token check passed.
            AuthAccessValidation? restoreSession = await ValidateSessionAsync(request, metadataDbPath);
            if (restoreSession is null)
            {
                return Results.Unauthorized();
            }

            WriteLease lease = await locker.WaitAsync(folderId);
            try
            {
                // The write token is checked again under the lease. A token that became invalid
                // while the request waited is refused before anything is read or written.
                IResult? failure = await RequireWriteTokenAsync(request, options.Token, metadataDbPath);
                if (failure != null)
                {
                    return failure;
                }

                // The path must have a trash entry as of now, or the call returns 404
                // "not_found_in_trash" before any source lookup.
                TrashItemRecord? trashItem = await FindTrashItemAsync(metadataDbPath, folderId, relativePath, DateTimeOffset.UtcNow);
                if (trashItem is null)
                {
                    return Results.NotFound(new { Status = "not_found_in_trash", RelativePath = relativePath });
                }

                // The source lookup passes true here, while the rename handlers pass false for the
                // same argument. A missing source gives a separate 404 status, "source_not_found".
                FileRecord? source = await FindCopySourceRecordAsync(metadataDbPath, folderId, relativePath, true);
                if (source is null)
                {
                    return Results.NotFound(new { Status = "source_not_found", RelativePath = relativePath });
                }

                // The new version is one above the latest for the path. For example, if the latest
                // is 4, the restored record becomes version 5.
                int latestVersion = await GetLatestPathVersionAsync(metadataDbPath, folderId, relativePath);
                // The stored blob name, size and all four hash and size fields come from the
                // source. The id, timestamp and folder are new, the deleted flag is false, and the
                // kind is "full". The original file name is kept from the source, whereas the
                // rename handlers derive it from the new path.
                FileRecord restored = new FileRecord(Guid.NewGuid().ToString("N"), relativePath, source.OriginalFileName, source.StoredFileName, source.Size, source.ContentHash, latestVersion + 1, DateTimeOffset.UtcNow, false, null, folderId, "full", null, null, source.LogicalSizeBytes, source.LogicalContentHash, source.WireSizeBytes, source.WireContentHash);
                // No audit row is handed to the commit on this path. The request's abort token
                // cancels the commit if the client disconnects.
                bool committed = await CommitDerivedFileRecordAsync(metadataDbPath, source.Id, restored, options.HistoryPerPath, null, restoreSession.DeviceId, request.HttpContext.RequestAborted);
                if (!committed)
                {
                    // On a refused commit, the source is handed to ExpireMissingStagedSourceAsync
                    // and the client gets 409 "source_restage_required". No change event is
                    // appended and the trash item stays unlinked.
                    await ExpireMissingStagedSourceAsync(source);
                    return Results.Conflict(new { Status = "source_restage_required", RelativePath = relativePath });
                }

                // The event is appended only after a successful commit. The trailing true matches
                // the other single-request handlers, while the batch handler passes false and
                // pulses the feed once at the end.
                await AppendChangeEventAsync(metadataDbPath, restored, ChangeOperationType.Restore, null, true);
                // Links the trash entry to the id of the restored record, using the same UTC clock
                // as the rest of the call.
                await LinkTrashItemToRestoreAsync(metadataDbPath, trashItem.Id, restored.Id, DateTimeOffset.UtcNow);
                Interlocked.Increment(ref writesCounter);
                app.Logger.LogInformation("Restored file path={RelativePath} version={Version}", relativePath, restored.Version);
                return Results.Ok(restored);
            }
            finally
            {
                lease.Release();
            }
        }

        /// <summary>
        /// Applies a rename without removing the old path. A new record is committed at the new
        /// path with the source's blob, then an Upsert event is appended for it and a
        /// RenameResolution event for the source. A missing source is audited as ignored and still
        /// answered with 200.
        /// </summary>
        internal async Task<IResult> HandleLegacyRenameAsync(HttpRequest request, RenameRequest payload)
        {
            string oldPath = ServerHelpers.NormalizeRelativePath(payload.OldRelativePath ?? string.Empty);
            string newPath = ServerHelpers.NormalizeRelativePath(payload.NewRelativePath ?? string.Empty);
            // Both paths must pass IsSafeInboundRenamePath after normalization. If either fails,
            // the response is 400 and no audit row is written, because the actor has not been
            // resolved yet.
            if (!ServerHelpers.IsSafeInboundRenamePath(oldPath) || !ServerHelpers.IsSafeInboundRenamePath(newPath))
            {
                return Results.BadRequest("Invalid path");
            }

            string folderId = GetRequestFolderId(request);
            string auditId = Guid.NewGuid().ToString("N");
            var (initialActor, initialFailure) = await ResolveSyncMutationActorAsync(request, options.Token, metadataDbPath);
            if (initialFailure != null || initialActor is null)
            {
                return initialFailure ?? Results.Unauthorized();
            }

            if (!CanChangeFolderContent(initialActor.Role))
            {
                await SyncMutationAuditStore.AppendAsync(metadataDbPath, new SyncMutationAuditWrite(auditId, folderId, oldPath, newPath, "legacy_rename", "denied", "content_mutation_role_denied", initialActor, null, null, null));
                return ContentMutationRoleDenied(folderId, initialActor.Role);
            }

            WriteLease lease = await locker.WaitAsync(folderId);
            try
            {
                var (actor, failure) = await ResolveSyncMutationActorAsync(request, options.Token, metadataDbPath);
                if (failure != null || actor is null)
                {
                    return failure ?? Results.Unauthorized();
                }

                if (!CanChangeFolderContent(actor.Role))
                {
                    await SyncMutationAuditStore.AppendAsync(metadataDbPath, new SyncMutationAuditWrite(auditId, folderId, oldPath, newPath, "legacy_rename", "denied", "content_mutation_role_denied", actor, null, null, null));
                    return ContentMutationRoleDenied(folderId, actor.Role);
                }

                // Versions for both paths are read under the lease so that the computed rename
                // version cannot be overtaken by another writer on this folder.
                int oldVersion = await GetLatestPathVersionAsync(metadataDbPath, folderId, oldPath);
                int newVersion = await GetLatestPathVersionAsync(metadataDbPath, folderId, newPath);
                FileRecord? source = await FindCopySourceRecordAsync(metadataDbPath, folderId, oldPath, false);
                if (source is null)
                {
                    // With no source record there is nothing to copy. The call audits
                    // "legacy_rename_source_missing", reports version 0 and still answers 200.
                    await SyncMutationAuditStore.AppendAsync(metadataDbPath, new SyncMutationAuditWrite(auditId, folderId, oldPath, newPath, "legacy_rename", "ignored", "legacy_rename_source_missing", actor, null, null, null));
                    return Results.Ok(new { Status = "legacy_rename_source_missing", Source = "source_preserved", OldRelativePath = oldPath, RenamedToRelativePath = newPath, Version = 0, AuditId = auditId });
                }

                // The new version is one above the larger of the two latest versions. For example,
                // old path at 3 and new path at 7 gives 8, so the record is newer than anything
                // already at either path.
                int renamedVersion = Math.Max(oldVersion, newVersion) + 1;
                // The file name is the last segment of the new path. The stored blob name and
                // hashes are copied from the source, so the rename refers to the same stored
                // content.
                FileRecord renamedRecord = new FileRecord(Guid.NewGuid().ToString("N"), newPath, Path.GetFileName(newPath), source.StoredFileName, source.Size, source.ContentHash, renamedVersion, DateTimeOffset.UtcNow, false, null, folderId, "full", null, null, source.LogicalSizeBytes, source.LogicalContentHash, source.WireSizeBytes, source.WireContentHash);
                // The success audit row ("applied_additively", "source_preserved") is handed to
                // the commit itself rather than appended afterwards, so no separate audit append
                // follows a successful commit.
                bool committed = await CommitDerivedFileRecordAsync(metadataDbPath, source.Id, renamedRecord, options.HistoryPerPath, new SyncMutationAuditWrite(auditId, folderId, oldPath, newPath, "legacy_rename", "applied_additively", "source_preserved", actor, null, null, null), actor.DeviceId, request.HttpContext.RequestAborted);
                // When the commit is refused, the source blob is passed to ExpireMissingStagedSourceAsync and the client gets
                // a conflict asking it to restage. The change feed is not touched.
                if (!committed)
                {
                    await ExpireMissingStagedSourceAsync(source);
                    return Results.Conflict(new { Status = "source_restage_required", RelativePath = oldPath });
                }

                // An Upsert event announces the new path's record.
                await AppendChangeEventAsync(metadataDbPath, renamedRecord, ChangeOperationType.Upsert, null, true);
                // The resolution event is the source record with a new id, the renamed version and
                // the current time, and RenamedToRelativePath set to the new path. All other
                // fields, including the source's own path, stay as they were.
                FileRecord resolution = source with
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Version = renamedVersion,
                    UploadedAtUtc = DateTimeOffset.UtcNow,
                    IsDeleted = false,
                    RenamedToRelativePath = newPath
                };
                await AppendChangeEventAsync(metadataDbPath, resolution, ChangeOperationType.RenameResolution, null, true);
                Interlocked.Increment(ref renamesCounter);
                // The sweep starts when the incremented count lands on an exact multiple. For
                // example, with SweepEveryWrites at 50 it starts on the 50th and 100th write. A
                // value of zero or less never starts one.
                long writes = Interlocked.Increment(ref writesCounter);
                if (options.SweepEveryWrites > 0 && writes % options.SweepEveryWrites == 0L)
                {
                    StartWriteCountMaintenanceSweep();
                }

                app.Logger.LogInformation("Applied legacy rename additively oldPath={OldPath} newPath={NewPath} version={Version}", oldPath, newPath, renamedRecord.Version);
                return Results.Ok(new { Status = "legacy_rename_additive", Source = "source_preserved", OldRelativePath = oldPath, RenamedToRelativePath = newPath, Version = renamedRecord.Version, AuditId = auditId });
            }
            finally
            {
                lease.Release();
            }
        }

        /// <summary>
        /// Records that a rename happened without committing any file record. Under the lease it
        /// looks up the source, skips replays, and appends a change event built by
        /// SyncSnapshotProjector.AnnounceRenameSource, followed by an "announced" audit row.
        /// </summary>
        internal async Task<IResult> AnnounceRenameHintAsync(HttpRequest request, RenameRequest payload)
        {
            // Classification uses the raw payload paths before normalization. Only the Invalid
            // result is rejected here, and the other dispositions decide the event type further
            // down.
            RenameAnnouncementDisposition announcementDisposition = RenameResolutionPolicy.Classify(payload.OldRelativePath, payload.NewRelativePath);
            string oldPath = ServerHelpers.NormalizeRelativePath(payload.OldRelativePath ?? string.Empty);
            string newPath = ServerHelpers.NormalizeRelativePath(payload.NewRelativePath ?? string.Empty);
            if (announcementDisposition == RenameAnnouncementDisposition.Invalid)
            {
                return Results.BadRequest("Invalid path");
            }

            string folderId = GetRequestFolderId(request);
            string auditId = Guid.NewGuid().ToString("N");
            var (initialActor, initialFailure) = await ResolveSyncMutationActorAsync(request, options.Token, metadataDbPath);
            if (initialFailure != null || initialActor is null)
            {
                return initialFailure ?? Results.Unauthorized();
            }

            if (!CanChangeFolderContent(initialActor.Role))
            {
                await SyncMutationAuditStore.AppendAsync(metadataDbPath, new SyncMutationAuditWrite(auditId, folderId, oldPath, newPath, "rename_hint", "denied", "content_mutation_role_denied", initialActor, null, null, null));
                return ContentMutationRoleDenied(folderId, initialActor.Role);
            }

            WriteLease lease = await locker.WaitAsync(folderId);
            try
            {
                var (actor, failure) = await ResolveSyncMutationActorAsync(request, options.Token, metadataDbPath);
                if (failure != null || actor is null)
                {
                    return failure ?? Results.Unauthorized();
                }

                if (!CanChangeFolderContent(actor.Role))
                {
                    await SyncMutationAuditStore.AppendAsync(metadataDbPath, new SyncMutationAuditWrite(auditId, folderId, oldPath, newPath, "rename_hint", "denied", "content_mutation_role_denied", actor, null, null, null));
                    return ContentMutationRoleDenied(folderId, actor.Role);
                }

                // With no source record at the old path, the call audits
                // "rename_hint_source_missing" and answers 200 with version 0.
                FileRecord? source = await FindCopySourceRecordAsync(metadataDbPath, folderId, oldPath, false);
                if (source is null)
                {
                    await SyncMutationAuditStore.AppendAsync(metadataDbPath, new SyncMutationAuditWrite(auditId, folderId, oldPath, newPath, "rename_hint", "ignored", "rename_hint_source_missing", actor, null, null, null));
                    return Results.Ok(new { Status = "rename_hint_source_missing", Source = "source_preserved", OldRelativePath = oldPath, RenamedToRelativePath = newPath, Version = 0, AuditId = auditId });
                }

                // Replays are detected by folder, old path, source version and new path. A repeat
                // of the same hint writes an "already_announced" audit row and returns 200 without
                // appending another change event.
                bool alreadyAnnounced = await IsRenameHintAnnouncedAsync(metadataDbPath, folderId, oldPath, source.Version, newPath);
                if (alreadyAnnounced)
                {
                    await SyncMutationAuditStore.AppendAsync(metadataDbPath, new SyncMutationAuditWrite(auditId, folderId, oldPath, newPath, "rename_hint", "already_announced", "idempotent_replay", actor, null, null, null));
                    return Results.Ok(new { Status = "rename_hint_already_announced", Source = "source_preserved", OldRelativePath = oldPath, RenamedToRelativePath = newPath, Version = source.Version, AuditId = auditId });
                }

                // The Announce disposition is recorded as RenameHint. Every other non-invalid
                // disposition is recorded as a plain Upsert of the projected record.
                ChangeOperationType operation = announcementDisposition == RenameAnnouncementDisposition.Announce
                    ? ChangeOperationType.RenameHint
                    : ChangeOperationType.Upsert;
                await AppendChangeEventAsync(metadataDbPath, SyncSnapshotProjector.AnnounceRenameSource(source, oldPath, newPath), operation, null, true);
                await SyncMutationAuditStore.AppendAsync(metadataDbPath, new SyncMutationAuditWrite(auditId, folderId, oldPath, newPath, "rename_hint", "announced", "source_preserved", actor, null, null, null));
                app.Logger.LogInformation("Announced rename hint oldPath={OldPath} newPath={NewPath} version={Version}", oldPath, newPath, source.Version);
                return Results.Ok(new { Status = "rename_hint_announced", Source = "source_preserved", OldRelativePath = oldPath, RenamedToRelativePath = newPath, Version = source.Version, AuditId = auditId });
            }
            finally
            {
                lease.Release();
            }
        }

        /// <summary>
        /// Runs 1 to 100 delete or rename ops in order under a single folder lease and returns one
        /// result per op. A failed op adds a failure result, and the loop continues with the next
        /// op.
        /// </summary>
        internal async Task<IResult> ApplyChangesBatchAsync(HttpRequest request, ChangesBatchRequest payload)
        {
            // A null op list is treated as empty and rejected with 400. More than 100 ops are
            // rejected before any authentication.
            List<ChangesBatchOp> ops = payload.Ops ?? new List<ChangesBatchOp>();
            if (ops.Count == 0)
            {
                return Results.BadRequest("No ops");
            }

            if (ops.Count > 100)
            {
                return Results.BadRequest("Too many ops (max 100)");
            }

            string folderId = GetRequestFolderId(request);
            List<ChangesBatchOpResult> results = new List<ChangesBatchOpResult>(ops.Count);
            var (initialActor, initialFailure) = await ResolveSyncMutationActorAsync(request, options.Token, metadataDbPath);
            if (initialFailure != null || initialActor is null)
            {
                return initialFailure ?? Results.Unauthorized();
            }

            if (!CanChangeFolderContent(initialActor.Role))
            {
                // When the role is refused, every op gets its own denied audit row with a fresh
                // id. The path recorded is RelativePath, falling back to OldRelativePath, and the
                // op name is prefixed with "legacy_batch_", or uses "unknown" when the name is
                // null.
                foreach (ChangesBatchOp deniedOp in ops)
                {
                    await SyncMutationAuditStore.AppendAsync(metadataDbPath, new SyncMutationAuditWrite(Guid.NewGuid().ToString("N"), folderId, ServerHelpers.NormalizeRelativePath(deniedOp.RelativePath ?? deniedOp.OldRelativePath ?? string.Empty), ServerHelpers.NormalizeRelativePath(deniedOp.NewRelativePath ?? string.Empty), "legacy_batch_" + (deniedOp.Op ?? "unknown").Trim().ToLowerInvariant(), "denied", "content_mutation_role_denied", initialActor, null, null, null));
                }

                return ContentMutationRoleDenied(folderId, initialActor.Role);
            }

            // The count is read before the lease and compared after it is released, so a batch
            // that crosses one or more sweep boundaries starts a sweep. Increments made by other
            // requests between the two reads are counted as well.
            long writesBefore = Interlocked.Read(ref writesCounter);
            WriteLease lease = await locker.WaitAsync(folderId);
            try
            {
                var (actor, failure) = await ResolveSyncMutationActorAsync(request, options.Token, metadataDbPath);
                if (failure != null || actor is null)
                {
                    return failure ?? Results.Unauthorized();
                }

                if (!CanChangeFolderContent(actor.Role))
                {
                    foreach (ChangesBatchOp deniedOp in ops)
                    {
                        await SyncMutationAuditStore.AppendAsync(metadataDbPath, new SyncMutationAuditWrite(Guid.NewGuid().ToString("N"), folderId, ServerHelpers.NormalizeRelativePath(deniedOp.RelativePath ?? deniedOp.OldRelativePath ?? string.Empty), ServerHelpers.NormalizeRelativePath(deniedOp.NewRelativePath ?? string.Empty), "legacy_batch_" + (deniedOp.Op ?? "unknown").Trim().ToLowerInvariant(), "denied", "content_mutation_role_denied", actor, null, null, null));
                    }

                    return ContentMutationRoleDenied(folderId, actor.Role);
                }

                foreach (ChangesBatchOp op in ops)
                {
                    // Op names are trimmed and lowercased, so " Delete " is handled as "delete".
                    string opName = (op.Op ?? string.Empty).Trim().ToLowerInvariant();
                    if (opName == "delete")
                    {
                        string relativePath = ServerHelpers.NormalizeRelativePath(op.RelativePath ?? string.Empty);
                        if (relativePath.Length == 0)
                        {
                            // For an invalid path, the result echoes the raw RelativePath as sent
                            // rather than the normalized one.
                            results.Add(new ChangesBatchOpResult("delete", false, "invalid_path", op.RelativePath, null, null, 0L));
                        }
                        else
                        {
                            string auditId = Guid.NewGuid().ToString("N");
                            await SyncMutationAuditStore.AppendAsync(metadataDbPath, new SyncMutationAuditWrite(auditId, folderId, relativePath, null, op.IsPrefix ? "legacy_batch_delete_prefix" : "legacy_batch_delete", "ignored", "automatic_shared_removal_disabled", actor, null, null, null));
                            // Like the single delete endpoint, this only writes an ignored audit
                            // row and is reported as a success with version 0.
                            results.Add(new ChangesBatchOpResult("delete", true, "legacy_delete_ignored", relativePath, null, null, 0L));
                        }
                    }
                    else if (opName == "rename")
                    {
                        string oldPath = ServerHelpers.NormalizeRelativePath(op.OldRelativePath ?? string.Empty);
                        string newPath = ServerHelpers.NormalizeRelativePath(op.NewRelativePath ?? string.Empty);
                        if (!ServerHelpers.IsSafeInboundRenamePath(oldPath) || !ServerHelpers.IsSafeInboundRenamePath(newPath))
                        {
                            // The raw old and new paths are echoed. No audit row is written for a
                            // rejected path.
                            results.Add(new ChangesBatchOpResult("rename", false, "invalid_path", null, op.OldRelativePath, op.NewRelativePath, 0L));
                        }
                        else
                        {
                            FileRecord? source = await FindCopySourceRecordAsync(metadataDbPath, folderId, oldPath, false);
                            if (source is null)
                            {
                                await SyncMutationAuditStore.AppendAsync(metadataDbPath, new SyncMutationAuditWrite(Guid.NewGuid().ToString("N"), folderId, oldPath, newPath, "legacy_batch_rename", "ignored", "legacy_rename_source_missing", actor, null, null, null));
                                results.Add(new ChangesBatchOpResult("rename", true, "legacy_rename_source_missing", null, oldPath, newPath, 0L));
                            }
                            else
                            {
                                int oldVersion = await GetLatestPathVersionAsync(metadataDbPath, folderId, oldPath);
                                int newVersion = await GetLatestPathVersionAsync(metadataDbPath, folderId, newPath);
                                int renamedVersion = Math.Max(oldVersion, newVersion) + 1;
                                FileRecord renamedRecord = new FileRecord(Guid.NewGuid().ToString("N"), newPath, Path.GetFileName(newPath), source.StoredFileName, source.Size, source.ContentHash, renamedVersion, DateTimeOffset.UtcNow, false, null, folderId, "full", null, null, source.LogicalSizeBytes, source.LogicalContentHash, source.WireSizeBytes, source.WireContentHash);
                                // Each rename in the batch gets its own audit id, and that row is
                                // committed together with the record.
                                bool ok = await CommitDerivedFileRecordAsync(metadataDbPath, source.Id, renamedRecord, options.HistoryPerPath, new SyncMutationAuditWrite(Guid.NewGuid().ToString("N"), folderId, oldPath, newPath, "legacy_batch_rename", "applied_additively", "source_preserved", actor, null, null, null), actor.DeviceId, request.HttpContext.RequestAborted);
                                if (!ok)
                                {
                                    await ExpireMissingStagedSourceAsync(source);
                                    // A refused commit expires the staged source and is reported
                                    // as "source_restage_required". The remaining ops still run.
                                    results.Add(new ChangesBatchOpResult("rename", false, "source_restage_required", null, oldPath, newPath, 0L));
                                }
                                else
                                {
                                    // The single-op rename appends with true, while this loop
                                    // passes false for each event. The feed is then pulsed once
                                    // after the whole loop.
                                    await AppendChangeEventAsync(metadataDbPath, renamedRecord, ChangeOperationType.Upsert, null, false);
                                    FileRecord resolution = source with
                                    {
                                        Id = Guid.NewGuid().ToString("N"),
                                        Version = renamedVersion,
                                        UploadedAtUtc = DateTimeOffset.UtcNow,
                                        IsDeleted = false,
                                        RenamedToRelativePath = newPath
                                    };
                                    await AppendChangeEventAsync(metadataDbPath, resolution, ChangeOperationType.RenameResolution, null, false);
                                    Interlocked.Increment(ref renamesCounter);
                                    // No sweep check happens per op here. It happens once after
                                    // the lease is released, using the before and after counts.
                                    Interlocked.Increment(ref writesCounter);
                                    results.Add(new ChangesBatchOpResult("rename", true, "source_preserved", null, oldPath, newPath, renamedVersion));
                                }
                            }
                        }
                    }
                    else
                    {
                        // An op with an empty name is reported as "unknown", and any other
                        // unrecognized name is reported as given, after trimming and lowercasing.
                        results.Add(new ChangesBatchOpResult(opName.Length == 0 ? "unknown" : opName, false, "unknown_op", op.RelativePath, op.OldRelativePath, op.NewRelativePath, 0L));
                    }
                }

                // Called once while the lease is still held, after every op has been processed.
                // The early auth returns above skip it.
                FolderChangeFeed.Pulse(folderId);
            }
            finally
            {
                lease.Release();
            }

            long writesAfter = Interlocked.Read(ref writesCounter);
            // Integer division counts how many boundaries have been passed. For example, with
            // SweepEveryWrites at 10, going from 18 to 21 changes 1 to 2, so one sweep starts even
            // though 21 is not a multiple of 10.
            if (options.SweepEveryWrites > 0 && writesAfter / options.SweepEveryWrites != writesBefore / options.SweepEveryWrites)
            {
                StartWriteCountMaintenanceSweep();
            }

            app.Logger.LogInformation("Applied changes-batch ops={Count} folder={FolderId}", ops.Count, folderId);
            return Results.Ok(new { Results = results });
        }

        /// <summary>
        /// Accepts only the plain token check, with no session fallback. It awaits a sweep run with
        /// reason "manual" and returns that sweep's abort and cleanup counts.
        /// </summary>
        internal async Task<IResult> RunManualSweepAsync(HttpRequest request)
        {
            if (!IsAuthorized(request, options.Token))
            {
                return Results.Unauthorized();
            }

            MaintenanceSweepResult sweep = await RunMaintenanceSweepAsync("manual");
            return Results.Ok(new { Status = "ok", CompletedAtUtc = DateTimeOffset.UtcNow, UploadSessionsAborted = sweep.UploadSessionsAborted, UploadSessionChunksDeleted = sweep.UploadSessionChunksDeleted, AckedCleanupInspected = sweep.AckedCleanupInspected, AckedCleanupDeleted = sweep.AckedCleanupDeleted });
        }

        /// <summary>
        /// A request that passes the token check skips the session check. Otherwise RequireTokenAsync must
        /// succeed.
        /// </summary>
        internal async Task<IResult> RepairStagedBlobsAsync(HttpRequest request)
        {
            if (!IsAuthorized(request, options.Token))
            {
                IResult? authFailure = await RequireTokenAsync(request, options.Token, metadataDbPath);
                if (authFailure != null)
                {
                    return authFailure;
                }
            }

            // The request counter is incremented before the repair runs, so calls that repair
            // nothing are still counted.
            Interlocked.Increment(ref stagedRepairRequestsCounter);
            StagedRepairResult repaired = await RepairMissingStagedBlobsAsync(metadataDbPath, stagedBlobStorage);
            // The same repaired count is added to three separate counters. The "eviction"
            // lifecycle line below is logged only when at least one blob was repaired.
            Interlocked.Add(ref stagedRepairItemsCounter, repaired.Repaired);
            Interlocked.Add(ref stagedBlobsExpiredRepairCounter, repaired.Repaired);
            Interlocked.Add(ref evictionsManualCounter, repaired.Repaired);
            if (repaired.Repaired > 0)
            {
                Log.Information("Lifecycle: {Event} {Status} reason={Reason} count={Count}", "eviction", "ok", "manual", repaired.Repaired);
            }

            // The last-repair time is updated on every call that reaches this point, whether or
            // not anything was repaired.
            lastStagedRepairAtUtc = DateTimeOffset.UtcNow;
            if (repaired.Repaired > 0)
            {
                app.Logger.LogWarning("Staged blob repair completed inspected={Inspected} repaired={Repaired} reason=missing_file", repaired.Inspected, repaired.Repaired);
            }

            // CleanupLooseBlobsAsync runs after every repair call, including when nothing was repaired.
            await CleanupLooseBlobsAsync(metadataDbPath, stagedBlobStorage);
            // Inspected and Repaired report the repair pass only. The loose-blob cleanup that runs
            // just before this returns no figures here.
            return Results.Ok(new { Status = "ok", CompletedAtUtc = DateTimeOffset.UtcNow, Inspected = repaired.Inspected, Repaired = repaired.Repaired });
        }
    }
}
