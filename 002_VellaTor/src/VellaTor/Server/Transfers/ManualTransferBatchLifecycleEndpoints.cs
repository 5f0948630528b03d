/*
 * Registers three HTTP endpoints that end a manual transfer batch's life: commit, recall and
 * delete. Each handler resolves a bearer session, rejects unsafe ids, opens its own connection and
 * transaction, and requires the session's device to be an active sender before touching batch
 * rows. Commit checks ownership, status, expiry, the receiver device and slot completeness, then
 * marks the batch committed and sends a background push; if the receiver device is gone it cancels
 * the batch instead. Recall turns a committed batch into a cancelled one, and delete cancels a
 * preparing batch and removes its items and notes. Blob files are deleted directly only after the
 * transaction commits, and a deletion failure is logged without changing the response.
 */
namespace VellaTor.Server.Transfers;

using System.Data.Common;
using System.Collections.Concurrent;
using VellaTor.Core.Data;
using VellaTor.Core.Push;

/// <summary>
/// Holds no state; every handler gets the database path, blob storage and push sender from the
/// dependencies captured by Map.
/// </summary>
internal static class ManualTransferBatchLifecycleEndpoints
{
    /// <summary>
    /// Call once during startup; the lambdas capture app for its logger and dependencies for every
    /// request.
    /// </summary>
    internal static void Map(
        Microsoft.AspNetCore.Builder.WebApplication app,
        ManualTransferEndpoints.Dependencies dependencies)
    {
        // Moves a preparing batch to committed when all item slots are present; answers 200, 400,
        // 401, 404 or 409.
        app.MapPost("/manual-transfer-batches/{id}/commit", async (
            Microsoft.AspNetCore.Http.HttpRequest request,
            string id) =>
        {
            // A non-null Response means authentication failed and is returned as is; otherwise
            // Session is expected to be set, hence the null-forgiving operator below.
            var sessionResult = await dependencies.RequireBearerSessionAsync(request, dependencies.metadataDbPath);
            if (sessionResult.Response is not null) return sessionResult.Response;
            var session = sessionResult.Session!;

            // Checked before any database work, so a malformed id never reaches the queries.
            if (!ManualTransferBatchEndpoints.IsSafeId(id))
                return Results.BadRequest(new { error = "invalid_batch_id" });

            await using var connection = ServerDb.Create(dependencies.metadataDbPath);
            await connection.OpenAsync();
            // Every read and write below shares this transaction, so an early return leaves
            // nothing half applied.
            await using var transaction = await connection.BeginTransactionAsync();

            // The unavailable-account exception becomes 401; this return does not roll back
            // explicitly and relies on the transaction being disposed uncommitted.
            try
            {
                await TransferAccountAuthority.RequireActiveSenderAsync(
                    connection, transaction, session.UserId, session.DeviceId, request.HttpContext.RequestAborted);
            }
            catch (TransferAccountUnavailableException)
            {
                return Results.Unauthorized();
            }

            using var cmd = connection.CreateCommand();
    cmd.Transaction = transaction;
            // Filtering by user_id makes another user's batch look exactly like a missing one.
            cmd.CommandText = """
SELECT id, client_batch_id, sender_device_id, receiver_device_id, item_count,
       status, created_at_utc, committed_at_utc, expires_at_utc
FROM manual_transfer_batches
WHERE id = @id AND user_id = @user_id
LIMIT 1;
""";
            cmd.AddParam("@id", id);
            cmd.AddParam("@user_id", session.UserId);
            ManualTransferBatchRecord? batch = null;
            await using (var reader = await cmd.ExecuteReaderAsync(request.HttpContext.RequestAborted))
            {
                if (await reader.ReadAsync(request.HttpContext.RequestAborted))
                    batch = ManualTransferBatchEndpoints.Read(reader);
            }

            if (batch is null)
            {
                await transaction.RollbackAsync();
                return Results.NotFound(new { error = "batch_not_found" });
            }

            // Ordinal comparison; only the device that created the batch may commit it, even among
            // the same user's devices.
            if (!string.Equals(batch.SenderDeviceId, session.DeviceId, StringComparison.Ordinal))
            {
                await transaction.RollbackAsync();
                return ManualTransferBatchEndpoints.DeviceMismatch(session.DeviceId);
            }

            // A repeated commit is idempotent: it returns the stored record with 200 and writes
            // nothing.
            if (batch.Status == "committed")
            {
                await transaction.RollbackAsync();
                return Results.Ok(batch);
            }

            if (batch.Status is "cancelled" or "expired")
            {
                await transaction.RollbackAsync();
                return Results.Conflict(new
                {
                    error = "batch_not_preparing",
                    status = batch.Status,
                });
            }

            // Catches any other status and batches whose deadline passed while the row still says
            // preparing; the boundary counts as expired, since an expiry equal to now fails the <=
            // test.
            if (batch.Status != "preparing" ||
                DateTimeOffset.Parse(batch.ExpiresAtUtc) <= DateTimeOffset.UtcNow)
            {
                await transaction.RollbackAsync();
                return Results.Conflict(new
                {
                    error = "batch_not_preparing",
                    status = batch.Status,
                });
            }

            await ManualTransferE2eEndpoints.LockOwnAccountAsync(
                connection, transaction, session.UserId, request.HttpContext.RequestAborted);

            // Re-check the receiver device at commit time; it may have been
            // revoked while the sender was uploading.
            using var receiverCheck = connection.CreateCommand();
            receiverCheck.Transaction = transaction;
            // The no-op UPDATE reports one affected row only when the receiver exists, belongs to
            // this user and is not revoked; being a write, the check runs as a write inside the
            // transaction instead of a plain read.
            receiverCheck.CommandText = """
UPDATE devices SET user_id = user_id
WHERE id = @receiver_device_id AND user_id = @user_id
  AND revoked_at_utc IS NULL;
""";
            receiverCheck.AddParam("@receiver_device_id", batch.ReceiverDeviceId);
            receiverCheck.AddParam("@user_id", session.UserId);
            var receiverOk = await receiverCheck.ExecuteNonQueryAsync(request.HttpContext.RequestAborted);
            // Receiver unusable: the batch is cancelled instead of committed, and the caller still
            // gets 200 with status cancelled and a reason.
            if (receiverOk != 1)
            {
                // The first expiry call passes nextStatus "expired"; a second call after the
                // cancel below passes null.
                await ManualTransferBatchSlotStore.ExpireBatchAsync(
                    connection,
                    transaction,
                    id,
                    DateTimeOffset.UtcNow,
                    requireActive: true,
                    request.HttpContext.RequestAborted,
                    nextStatus: "expired");
                // Pending items' file names must be read now, because the UPDATE further down
                // turns them to expired and this filter would then find none.
                var orphanedBlobs = new List<string>();
                using (var orphanCmd = connection.CreateCommand())
                {
                    orphanCmd.Transaction = transaction;
                    orphanCmd.CommandText = """
SELECT stored_file_name FROM manual_transfers
WHERE batch_id = @batch_id AND status = 'pending';
""";
                    orphanCmd.AddParam("@batch_id", id);
                    await using var orphanReader = await orphanCmd.ExecuteReaderAsync(request.HttpContext.RequestAborted);
                    while (await orphanReader.ReadAsync(request.HttpContext.RequestAborted))
                        orphanedBlobs.Add(orphanReader.GetString(0));
                }

                using var expireItems = connection.CreateCommand();
                expireItems.Transaction = transaction;
                // Runs before the notes and item statuses change, so it still sees every item of
                // the batch.
                await ManualTransferBatchSlotStore.EnqueueAllBatchBlobsAsync(
                    connection,
                    transaction,
                    id,
                    DateTimeOffset.UtcNow,
                    request.HttpContext.RequestAborted);
                // Notes are deleted for every item in the batch whatever its status, but only
                // pending items are marked expired.
                expireItems.CommandText = """
DELETE FROM manual_transfer_notes
WHERE transfer_id IN (
    SELECT id FROM manual_transfers WHERE batch_id = @batch_id
);
UPDATE manual_transfers SET status = 'expired'
WHERE batch_id = @batch_id AND status = 'pending';
""";
                expireItems.AddParam("@batch_id", id);
                await expireItems.ExecuteNonQueryAsync(request.HttpContext.RequestAborted);

                using var cancelCmd = connection.CreateCommand();
                cancelCmd.Transaction = transaction;
                // Guarded by owner, sender device and preparing status so a concurrent change is
                // detected through the row count.
                cancelCmd.CommandText = """
UPDATE manual_transfer_batches SET status = 'cancelled'
WHERE id = @batch_id AND user_id = @user_id
  AND sender_device_id = @sender_device_id AND status = 'preparing';
""";
                cancelCmd.AddParam("@batch_id", id);
                cancelCmd.AddParam("@user_id", session.UserId);
                cancelCmd.AddParam("@sender_device_id", session.DeviceId);
                var cancelled = await cancelCmd.ExecuteNonQueryAsync(request.HttpContext.RequestAborted);
                // Zero rows means the batch left preparing after it was read; the rollback also
                // undoes the expiry, note deletion and enqueue steps above.
                if (cancelled != 1)
                {
                    await transaction.RollbackAsync(request.HttpContext.RequestAborted);
                    return Results.Conflict(new { error = "batch_commit_race" });
                }
                // Runs again after the status is cancelled, now with no next status.
                await ManualTransferBatchSlotStore.ExpireBatchAsync(
                    connection,
                    transaction,
                    id,
                    DateTimeOffset.UtcNow,
                    requireActive: true,
                    request.HttpContext.RequestAborted,
                    nextStatus: null);
                // Called after the status change and before commit on every path that changes a
                // batch, so it runs in the same transaction.
                await ManualTransferBatchRecoveryStore.SyncAsync(
                    connection,
                    transaction,
                    id,
                    request.HttpContext.RequestAborted);
                // Committing before deleting blobs means a crash here leaves unreferenced files
                // rather than rows pointing at deleted files.
                await transaction.CommitAsync(request.HttpContext.RequestAborted);

                foreach (var blob in orphanedBlobs)
                {
                    try
                    {
                        // A failed deletion is only logged; the cancel has already been committed.
                        await dependencies.stagedBlobStorage.DeleteIfExistsAsync(blob, request.HttpContext.RequestAborted);
                    }
                    catch (Exception exception)
                    {
                        app.Logger.LogWarning(
                            exception,
                            "Receiver ownership cleanup failed batch={BatchId} blob={Blob}",
                            id,
                            blob);
                    }
                }

                // Mirrors the stored record with status forced to cancelled; committedAtUtc is the
                // value that was read, since this path never sets it.
                return Results.Ok(new
                {
                    id = batch.Id,
                    clientBatchId = batch.ClientBatchId,
                    senderDeviceId = batch.SenderDeviceId,
                    receiverDeviceId = batch.ReceiverDeviceId,
                    itemCount = batch.ItemCount,
                    status = "cancelled",
                    createdAtUtc = batch.CreatedAtUtc,
                    committedAtUtc = batch.CommittedAtUtc,
                    expiresAtUtc = batch.ExpiresAtUtc,
                    reason = "batch_receiver_unavailable",
                });
            }

            // Taken after the receiver check and before the slot indices are read, inside the same
            // transaction.
            await ManualTransferBatchSlotStore.LockAsync(
                connection, transaction, id, request.HttpContext.RequestAborted);

            // Completeness is checked at commit time, and the batch must still be preparing.
            using var indexCmd = connection.CreateCommand();
            indexCmd.Transaction = transaction;
            // ORDER BY lets the list be compared directly with 0..ItemCount-1.
            indexCmd.CommandText = """
SELECT batch_index
FROM manual_transfers
WHERE batch_id = @batch_id AND sender_device_id = @sender_device_id
ORDER BY batch_index;
""";
            indexCmd.AddParam("@batch_id", id);
            indexCmd.AddParam("@sender_device_id", session.DeviceId);
            var indices = new List<int>();
            await using (var reader = await indexCmd.ExecuteReaderAsync(request.HttpContext.RequestAborted))
            {
                while (await reader.ReadAsync(request.HttpContext.RequestAborted))
                    indices.Add(reader.GetI32(0));
            }

            // Indices must be exactly 0 to ItemCount-1: with ItemCount 3, [0,1,2] passes, [0,1]
            // fails the count, and [0,2,3] or [0,1,1] fail the sequence check.
            var missingSlots = indices.Count != batch.ItemCount ||
                !indices.SequenceEqual(Enumerable.Range(0, batch.ItemCount));
            // The slot store check only runs when the item rows already form a full sequence.
            if (!missingSlots &&
                !await ManualTransferBatchSlotStore.IsCompleteForCommitAsync(
                    connection, transaction, id, batch.ItemCount, request.HttpContext.RequestAborted))
                missingSlots = true;
            if (missingSlots)
            {
                await transaction.RollbackAsync();
                // actualCount is the number of item rows found, not the number of complete slots.
                return Results.Conflict(new
                {
                    error = "batch_incomplete",
                    expectedCount = batch.ItemCount,
                    actualCount = indices.Count,
                });
            }

            // Runs only after completeness passes and before the status update, with the request
            // and session available to it.
            await ManualTransferE2eEndpoints.VerifyBatchCommitAsync(
                connection, transaction, request, session, batch, request.HttpContext.RequestAborted);

            // Round-trip "O" format of a UTC DateTime, ending in Z; the same string is stored and
            // returned.
            var committedAt = DateTimeOffset.UtcNow.UtcDateTime.ToString("O");
            using var updateCmd = connection.CreateCommand();
            updateCmd.Transaction = transaction;
            // The preparing guard turns a concurrent commit, cancel or expiry into zero affected
            // rows.
            updateCmd.CommandText = """
UPDATE manual_transfer_batches
SET status = 'committed', committed_at_utc = @committed_at_utc
WHERE id = @id AND status = 'preparing';
""";
            updateCmd.AddParam("@committed_at_utc", committedAt);
            updateCmd.AddParam("@id", id);
            var updated = await updateCmd.ExecuteNonQueryAsync(request.HttpContext.RequestAborted);
            if (updated != 1)
            {
                await transaction.RollbackAsync();
                return Results.Conflict(new { error = "batch_commit_race" });
            }
            await ManualTransferBatchRecoveryStore.SyncAsync(
                connection,
                transaction,
                id,
                request.HttpContext.RequestAborted);
            await transaction.CommitAsync(request.HttpContext.RequestAborted);

            // The response and push payload come from the record read earlier plus the new status
            // and timestamp, not from a fresh read.
            var committed = batch with { Status = "committed", CommittedAtUtc = committedAt };
            // Fire-and-forget after commit with CancellationToken.None, so the push outlives the
            // request; a push failure is logged and never changes the 200.
            _ = Task.Run(async () =>
            {
                try
                {
                    await dependencies.pushSender.SendAsync(
                        committed.ReceiverDeviceId,
                        new PushMessage(
                            PushPriority.Normal,
                            Notification: null,
                            Data: new Dictionary<string, string>
                            {
                                ["event_type"] = "incoming_file_batch",
                                ["event_id"] = committed.Id,
                                ["title"] = "Files were sent to you",
                                ["body"] = $"{committed.ItemCount} files",
                            },
                            ContentAvailable: true),
                        CancellationToken.None);
                }
                catch (Exception exception)
                {
                    app.Logger.LogWarning(
                        exception,
                        "Batch push failed id={BatchId}",
                        committed.Id);
                }
            });
            return Results.Ok(committed);
        });


        // Cancels a committed batch; the lookup is scoped by user only, not by sender device.
        app.MapPost("/manual-transfer-batches/{id}/recall", async (
            Microsoft.AspNetCore.Http.HttpRequest request,
            string id) =>
        {
            var sessionResult = await dependencies.RequireBearerSessionAsync(request, dependencies.metadataDbPath);
            if (sessionResult.Response is not null) return sessionResult.Response;
            var session = sessionResult.Session!;
            // Captured once and passed to every database call in this handler.
            var cancellationToken = request.HttpContext.RequestAborted;

            if (!ManualTransferBatchEndpoints.IsSafeId(id))
                return Results.BadRequest(new { error = "invalid_batch_id" });

            await using var connection = ServerDb.Create(dependencies.metadataDbPath);
            await connection.OpenAsync(cancellationToken);
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
            try
            {
                await TransferAccountAuthority.RequireActiveSenderAsync(
                    connection, transaction, session.UserId, session.DeviceId, cancellationToken);
            }
            catch (TransferAccountUnavailableException)
            {
                return Results.Unauthorized();
            }

            // A false result from the slot lock is answered as a missing batch before the status
            // is read.
            if (!await ManualTransferBatchSlotStore.LockAsync(connection, transaction, id, cancellationToken))
            {
                await transaction.RollbackAsync(cancellationToken);
                return Results.NotFound(new { error = "batch_not_found" });
            }

            using var batchCmd = connection.CreateCommand();
            batchCmd.Transaction = transaction;
            batchCmd.CommandText = "SELECT status FROM manual_transfer_batches WHERE id = @id AND user_id = @user_id;";
            batchCmd.AddParam("@id", id);
            batchCmd.AddParam("@user_id", session.UserId);
            // Null when no row matches this id and user, giving 404 below.
            var status = await batchCmd.ExecuteScalarAsync(cancellationToken) as string;
            if (status is null)
            {
                await transaction.RollbackAsync(cancellationToken);
                return Results.NotFound(new { error = "batch_not_found" });
            }
            // Already cancelled or expired is treated as success with the current status.
            if (status is "cancelled" or "expired")
            {
                await transaction.RollbackAsync(cancellationToken);
                return Results.Ok(new { status, id });
            }
            // Preparing batches are refused here; they are cancelled through the DELETE endpoint
            // instead.
            if (status != "committed")
            {
                await transaction.RollbackAsync(cancellationToken);
                return Results.Conflict(new { error = "batch_not_committed", status });
            }

            var now = DateTimeOffset.UtcNow;
            // Here the slot expiry runs before the status flips, the reverse of the DELETE
            // handler.
            await ManualTransferBatchSlotStore.ExpireBatchAsync(
                connection,
                transaction,
                id,
                now,
                requireActive: true,
                cancellationToken,
                nextStatus: null);
            using var cancelCmd = connection.CreateCommand();
            cancelCmd.Transaction = transaction;
            // Guarded on committed status; the affected row count is not checked, and the handler
            // still reports cancelled.
            cancelCmd.CommandText = "UPDATE manual_transfer_batches SET status = 'cancelled' WHERE id = @id AND status = 'committed';";
            cancelCmd.AddParam("@id", id);
            await cancelCmd.ExecuteNonQueryAsync(cancellationToken);
            await ManualTransferBatchRecoveryStore.SyncAsync(
                connection,
                transaction,
                id,
                request.HttpContext.RequestAborted);
            // No blob files are deleted directly in this handler.
            await transaction.CommitAsync(cancellationToken);
            return Results.Ok(new { status = "cancelled", id });
        });

        // Cancels a preparing batch owned by the calling device and removes its item rows, notes
        // and blobs.
        app.MapDelete("/manual-transfer-batches/{id}", async (
            Microsoft.AspNetCore.Http.HttpRequest request,
            string id) =>
        {
            var sessionResult = await dependencies.RequireBearerSessionAsync(request, dependencies.metadataDbPath);
            if (sessionResult.Response is not null) return sessionResult.Response;
            var session = sessionResult.Session!;
            var cancellationToken = request.HttpContext.RequestAborted;

            if (!ManualTransferBatchEndpoints.IsSafeId(id))
                return Results.BadRequest(new { error = "invalid_batch_id" });

            await using var connection = ServerDb.Create(dependencies.metadataDbPath);
            await connection.OpenAsync();
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
            try
            {
                await TransferAccountAuthority.RequireActiveSenderAsync(
                    connection, transaction, session.UserId, session.DeviceId, cancellationToken);
            }
            catch (TransferAccountUnavailableException)
            {
                return Results.Unauthorized();
            }

            using var cancelCmd = connection.CreateCommand();
            cancelCmd.Transaction = transaction;
            // The conditional UPDATE is both the check and the change: one row only when the batch
            // is this user's, from this device, and still preparing.
            cancelCmd.CommandText = """
UPDATE manual_transfer_batches SET status = 'cancelled'
WHERE id = @id AND user_id = @user_id
  AND sender_device_id = @sender_device_id AND status = 'preparing';
""";
            cancelCmd.AddParam("@id", id);
            cancelCmd.AddParam("@user_id", session.UserId);
            cancelCmd.AddParam("@sender_device_id", session.DeviceId);
            var affected = await cancelCmd.ExecuteNonQueryAsync(cancellationToken);
            // Zero rows: read the status only to pick the response, then roll back since nothing
            // changed.
            if (affected == 0)
            {
                using var statusCmd = connection.CreateCommand();
                statusCmd.Transaction = transaction;
                statusCmd.CommandText = """
SELECT status FROM manual_transfer_batches
WHERE id = @id AND user_id = @user_id AND sender_device_id = @sender_device_id;
""";
                statusCmd.AddParam("@id", id);
                statusCmd.AddParam("@user_id", session.UserId);
                statusCmd.AddParam("@sender_device_id", session.DeviceId);
                var currentStatus = await statusCmd.ExecuteScalarAsync(cancellationToken) as string;
                await transaction.RollbackAsync(cancellationToken);
                // Null covers a missing batch and one owned by another user or device.
                if (currentStatus is null)
                    return Results.NotFound(new { error = "batch_not_found" });
                // Repeating a cancel is idempotent and returns 200 with the stored status.
                if (currentStatus is "cancelled" or "expired")
                    return Results.Ok(new { status = currentStatus, id });
                // Any other status, such as committed, is refused; a committed batch has to be
                // recalled instead.
                return Results.Conflict(new { error = "batch_already_committed", status = currentStatus });
            }

            // Runs after the status is cancelled, unlike recall, where expiry comes first.
            await ManualTransferBatchSlotStore.ExpireBatchAsync(
                connection,
                transaction,
                id,
                DateTimeOffset.UtcNow,
                requireActive: true,
                cancellationToken,
                nextStatus: null);
            // Enqueued before the item rows are read and deleted below, so it still sees them.
            await ManualTransferBatchSlotStore.EnqueueAllBatchBlobsAsync(
                connection,
                transaction,
                id,
                DateTimeOffset.UtcNow,
                cancellationToken);

            string[] orphanedBlobs;
            string?[] orphanedItemIds;
            using (var blobs = connection.CreateCommand())
            {
                blobs.Transaction = transaction;
                // Takes every item of the batch regardless of status, unlike the commit path,
                // which takes only pending ones.
                blobs.CommandText = "SELECT id, stored_file_name FROM manual_transfers WHERE batch_id = @id;";
                blobs.AddParam("@id", id);
                var orphanedItems = new List<(string, string)>();
                await using var blobReader = await blobs.ExecuteReaderAsync(cancellationToken);
                while (await blobReader.ReadAsync(cancellationToken))
                    orphanedItems.Add((blobReader.GetString(0), blobReader.GetString(1)));
                orphanedItemIds = orphanedItems.Select(static item => item.Item1).ToArray();
                orphanedBlobs = orphanedItems.Select(static item => item.Item2).ToArray();
            }

            // Notes are removed one item at a time before the item rows they refer to are deleted.
            foreach (var itemId in orphanedItemIds)
                await FileTransferNotes.DeleteManualTransferNoteAsync(connection, itemId!, transaction);

            using var deleteItems = connection.CreateCommand();
            deleteItems.Transaction = transaction;
            deleteItems.CommandText = "DELETE FROM manual_transfers WHERE batch_id = @id;";
            deleteItems.AddParam("@id", id);
            await deleteItems.ExecuteNonQueryAsync();
            // Synced after the item rows are gone and before commit.
            await ManualTransferBatchRecoveryStore.SyncAsync(
                connection,
                transaction,
                id,
                cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            // Blob deletion waits until the rows are committed; each failure is logged and the
            // next blob is still tried.
            foreach (var blob in orphanedBlobs)
            {
                try { await dependencies.stagedBlobStorage.DeleteIfExistsAsync(blob, cancellationToken); }
                catch (Exception exception)
                {
                    app.Logger.LogWarning(
                        exception,
                        "Batch cancel blob cleanup failed batch={BatchId} blob={Blob}",
                        id,
                        blob);
                }
            }
            return Results.Ok(new { status = "cancelled", id });
        });
    }
}
