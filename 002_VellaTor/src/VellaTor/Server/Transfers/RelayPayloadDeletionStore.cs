/*
 * Keeps a durable queue of relay payload deletions in relay_payload_deletion_receipts and works
 * through it against an IBlobStorage. Callers enqueue a receipt either directly with a known owner
 * and size, or from a transfer id whose owner and size are looked up from transfer, batch and slot
 * rows. DrainAsync selects due receipts, backfills any missing size from storage, deletes the blob
 * and checks it is gone. It then records completion together with the sidecar and share-link
 * updates in one transaction; failures push the receipt's next attempt back with growing delays.
 * The pending-byte queries sum incomplete receipts for quota checks, and the reconcile loop drains
 * receipts that still lack an owner or a size.
 */
namespace VellaTor.Server.Transfers;

using System.Data;
using System.Data.Common;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Storage;

// Relay deletion receipts: there is one row per stored_file_name, so
// enqueuing the same blob again refreshes the existing receipt instead of
// adding a second one.

internal static class RelayPayloadDeletionStore
{
    /// <summary>
    /// Throws an IOException for a selected blob name only when every condition holds, so
    /// DrainAsync treats it like a real storage failure and schedules a retry. The conditions are
    /// the Testing environment, a matching name or prefix variable, and the sentinel file.
    /// </summary>
    internal static void ThrowIfDeleteFailureInjected(string blobName)
    {
        var blob = Environment.GetEnvironmentVariable(
            "VELLATOR_TEST_BLOB_DELETE_FAIL_NAME");
        var prefix = Environment.GetEnvironmentVariable(
            "VELLATOR_TEST_BLOB_DELETE_FAIL_PREFIX");
        var testing = string.Equals(
            Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT"),
            "Testing", StringComparison.Ordinal);
        // An exact name of "*" or a prefix of "*" selects every blob; a blank prefix selects
        // nothing, while a blank name simply fails to match.
        var selected = string.Equals(blob, "*", StringComparison.Ordinal) ||
            string.Equals(blob, blobName, StringComparison.Ordinal) ||
            (!string.IsNullOrWhiteSpace(prefix) &&
                (prefix == "*" || blobName.StartsWith(
                    prefix, StringComparison.Ordinal)));
        // Outside Testing, or when no variable selects this blob, the method returns before it
        // touches the file system.
        if (!testing || !selected)
        {
            return;
        }

        // A sentinel file in the storage folder is required even in the
        // Testing environment, so a leaked environment variable alone does
        // not make deletions fail.
        var storage = Environment.GetEnvironmentVariable("VELLATOR_STORAGE");
        if (!string.IsNullOrWhiteSpace(storage) &&
            File.Exists(Path.Combine(storage, ".test-blob-delete-failure.enabled")))
        {
            throw new IOException(
                "Test-injected relay blob deletion failure.");
        }
    }

    /// <summary>
    /// Builds but does not execute a command; the caller owns it and disposes it with await using
    /// or using. A null transaction leaves the command on the connection's implicit autocommit.
    /// </summary>
    private static DbCommand Command(
        DbConnection db,
        DbTransaction? tx,
        string sql,
        params (string Name, object Value, DbType Type)[] parameters)
    {
        var cmd = db.CreateCommand();
        if (tx is not null)
        {
            cmd.Transaction = tx;
        }

        cmd.CommandText = sql;
        foreach (var parameter in parameters)
        {
            cmd.AddParam(
                parameter.Name,
                parameter.Value,
                parameter.Type);
        }

        return cmd;
    }

    /// <summary>
    /// Helpers that pair a parameter name with its value and DbType so call sites can pass them to
    /// Command as a params array.
    /// </summary>
    private static (string Name, object Value, DbType Type) Text(
        string name,
        string value) => (name, value, DbType.String);
    /// <summary>
    /// A null long? boxes to a null object, so the parameter value can be null at run time despite
    /// the non-null tuple type.
    /// </summary>
    private static (string Name, object Value, DbType Type) Number(
        string name,
        long? value) => (name, value!, DbType.Int64);
    /// <summary>
    /// The "O" format of a UTC DateTime has a fixed width and ends in Z. Stamps therefore order the
    /// same way as text and as instants, which the &lt;= and &lt; comparisons on
    /// next_attempt_at_utc and completed_at_utc depend on.
    /// </summary>
    private static string Stamp(DateTimeOffset value) =>
        value.UtcDateTime.ToString("O");

    /// <summary>
    /// Upserts the single receipt for blobName. A new row starts with the table's defaults for
    /// attempts and failure state, while an existing row, even a completed one, is reopened and
    /// made due immediately.
    /// </summary>
    internal static async Task EnqueueAsync(
        DbConnection db,
        DbTransaction? tx,
        string blobName,
        string? userId,
        long? sizeBytes,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // userId is nullable in the signature, but a null or blank owner is rejected here, which
        // is where an unresolved lookup in EnqueueTransferAsync fails.
        ArgumentException.ThrowIfNullOrWhiteSpace(blobName);
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        if (!sizeBytes.HasValue)
        {
            // Existing receipts may be upgraded to backfill both quota columns,
            // but all new deletion paths must already know the payload's exact
            // accepted length.
            throw new ArgumentException(
                "New relay payload deletion receipts require a measured size.",
                nameof(sizeBytes));
        }

        // Zero is accepted as a valid size; only negative lengths are rejected.
        if (sizeBytes is < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sizeBytes));
        }

        // Because owner and size are validated as non-null, the COALESCEs only fill gaps in an
        // older row and never replace an owner or size already recorded. Resetting
        // failure_reported lets the next failure of the reopened receipt be reported again.
        await using var command = Command(
            db,
            tx,
            """
            INSERT INTO relay_payload_deletion_receipts
                (stored_file_name,user_id,size_bytes,enqueued_at_utc)
            VALUES(@blob,@user,@size,@now)
            ON CONFLICT(stored_file_name) DO UPDATE SET
                user_id=COALESCE(relay_payload_deletion_receipts.user_id,excluded.user_id),
                size_bytes=COALESCE(relay_payload_deletion_receipts.size_bytes,excluded.size_bytes),
                enqueued_at_utc=excluded.enqueued_at_utc,
                completed_at_utc=NULL,
                attempt_count=0,
                next_attempt_at_utc=NULL,
                failure_reported=0;
            """,
            Text("@blob", blobName),
            Text("@user", userId),
            Number("@size", sizeBytes),
            Text("@now", Stamp(nowUtc)));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    // Batch deletions fall back to the batch owner and the slot size when
    // the transfer row does not provide them.
    internal static Task EnqueueBatchDeletionAsync(
        DbConnection db,
        DbTransaction tx,
        string batchId,
        string transferId,
        string blobName,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default) =>
        EnqueueTransferAsync(
            db, tx, transferId, blobName, nowUtc, batchId, cancellationToken);

    /// <summary>
    /// Resolves owner and size from the transfer row first and falls back to the batch owner and
    /// the slot size. It then hands them to EnqueueAsync on the same connection and transaction.
    /// </summary>
    internal static async Task EnqueueTransferAsync(
        DbConnection db,
        DbTransaction tx,
        string transferId,
        string blobName,
        DateTimeOffset nowUtc,
        string? batchId = null,
        CancellationToken cancellationToken = default)
    {
        string? userId = null;
        long? sizeBytes = null;
        // The one-row derived table keeps a row even when no join matches, giving NULLs instead of
        // no row. A null batchId binds @batch to null, so the batch and slot joins never match and
        // only the transfer row can supply values.
        await using (var lookup = Command(
            db,
            tx,
            """
            SELECT COALESCE(transfer.user_id,batch.user_id),
                   COALESCE(transfer.size_bytes,slot.size_bytes)
            FROM (SELECT @batch AS batch_id,@transfer AS transfer_id) source
            LEFT JOIN manual_transfers transfer ON transfer.id=source.transfer_id
            LEFT JOIN manual_transfer_batches batch ON batch.id=source.batch_id
            LEFT JOIN manual_transfer_batch_slots slot
                ON slot.batch_id=source.batch_id AND slot.transfer_id=source.transfer_id;
            """,
            new("@batch", batchId!, DbType.String),
            new("@transfer", transferId, DbType.String)))
        await using (var reader = await lookup.ExecuteReaderAsync(cancellationToken))
        {
            // Only the first row is read; if neither the transfer nor the batch fallback supplies
            // an owner, userId stays null.
            if (await reader.ReadAsync(cancellationToken))
            {
                userId = reader.IsDBNull(0) ? null : reader.GetString(0);
                sizeBytes = reader.IsDBNull(1) ? null : reader.GetInt64(1);
            }
        }

        // A missing owner or size from the lookup surfaces here as an argument exception from
        // EnqueueAsync, and nothing is written.
        await EnqueueAsync(
            db, tx, blobName, userId, sizeBytes, nowUtc,
            cancellationToken);
    }

    // SUM(size_bytes) intentionally considers every incomplete payload owned
    // by the account; a payload whose deletion has not completed still
    // occupies disk.
    internal static long GetPendingUserBytes(
        DbConnection db,
        string userId)
    {
        // Receipts whose size is still NULL add nothing to the sum until DrainAsync backfills
        // them. COALESCE turns the NULL of an empty sum into 0.
        using var command = Command(
            db,
            tx: null,
            """
            SELECT COALESCE(SUM(size_bytes),0)
            FROM relay_payload_deletion_receipts
            WHERE user_id=@user AND completed_at_utc IS NULL;
            """,
            Text("@user", userId));
        // Runs synchronously on the caller's open connection with no transaction attached.
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// Same sum as GetPendingUserBytes but across all owners, including receipts with no owner.
    /// </summary>
    internal static long GetPendingGlobalBytes(DbConnection db)
    {
        using var command = Command(
            db,
            tx: null,
            """
            SELECT COALESCE(SUM(size_bytes),0)
            FROM relay_payload_deletion_receipts
            WHERE completed_at_utc IS NULL;
            """);
        return Convert.ToInt64(command.ExecuteScalar());
    }

    // Drains receipts lacking an owner or a size in a bounded number of
    // batches and reports whether none of them remain incomplete.
    internal static async Task<bool> ReconcileUnattributedPendingAsync(
        string dbPath,
        IBlobStorage storage,
        CancellationToken cancellationToken = default,
        int maxBatches = 16)
    {
        // Each pass calls DrainAsync, which takes at most 100 receipts, so the default 16 passes
        // cover up to 1600 receipts per call.
        if (maxBatches < 1) throw new ArgumentOutOfRangeException(nameof(maxBatches));
        for (var batch = 0; batch < maxBatches; batch++)
        {
            var before = await GetUnattributedPendingCountAsync(
                dbPath, cancellationToken);
            // Nothing unattributed is pending, so the method reports success without draining.
            if (before == 0) return true;
            var completed = await DrainAsync(
                dbPath, storage, cancellationToken, null, null, true);
            // A pass that completes nothing means the remaining receipts are failing or waiting
            // out their retry delay. More passes at the same moment would not select them, so the
            // loop stops and reports the current state.
            if (completed == 0)
            {
                var after = await GetUnattributedPendingCountAsync(
                    dbPath, cancellationToken);
                return after == 0;
            }
        }

        // Reached only when every pass completed something; false means work is left for a later
        // call.
        return await GetUnattributedPendingCountAsync(
            dbPath, cancellationToken) == 0;
    }

    // Counts incomplete receipts that still lack an owner or a size.
    private static async Task<long> GetUnattributedPendingCountAsync(
        string dbPath,
        CancellationToken cancellationToken)
    {
        // Opens its own connection from the path, so each count sees what earlier drains have
        // already committed.
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        await using var command = Command(
            db,
            tx: null,
            """
            SELECT COUNT(*) FROM relay_payload_deletion_receipts
            WHERE completed_at_utc IS NULL AND (user_id IS NULL OR size_bytes IS NULL);
            """);
        var value = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt64(value);
    }

    internal static async Task MarkVerifiedDeletedAsync(
        string dbPath,
        string blobName,
        CancellationToken cancellationToken = default)
    {
        // Uses the current UTC time and commits both updates of the overload below together.
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        await using var tx = await db.BeginTransactionAsync(cancellationToken);
        await MarkVerifiedDeletedAsync(
            db, tx, blobName, DateTimeOffset.UtcNow, cancellationToken);
        await tx.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Completes an open receipt without touching storage, keeping the completion time if one is
    /// already set. It also moves any share-link finalization waiting on this blob's cleanup to
    /// failed within the caller's transaction.
    /// </summary>
    internal static async Task MarkVerifiedDeletedAsync(
        DbConnection db,
        DbTransaction tx,
        string blobName,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        await using var command = Command(
            db,
            tx,
            """
            UPDATE relay_payload_deletion_receipts SET completed_at_utc=@now
            WHERE stored_file_name=@blob AND completed_at_utc IS NULL;
            """,
            Text("@now", Stamp(nowUtc)),
            Text("@blob", blobName));
        await command.ExecuteNonQueryAsync(cancellationToken);

        // A share link finalization still waiting on this blob's cleanup
        // is marked failed.
        await using var finalization = Command(
            db,
            tx,
            """
            UPDATE share_link_finalizations SET status=@status
            WHERE stored_file_name=@blob AND status='cleanup_pending';
            """,
            Text("@status", "failed"),
            Text("@blob", blobName));
        await finalization.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Returns how many receipts this call moved to completed. A blob that fails is rescheduled and
    /// counted out rather than thrown, while only cancellation of the caller's token propagates.
    /// </summary>
    internal static async Task<int> DrainAsync(
        string dbPath,
        IBlobStorage storage,
        CancellationToken cancellationToken = default,
        DateTimeOffset? nowUtc = null,
        string? onlyBlobName = null,
        bool onlyUnattributed = false)
    {
        // A caller-supplied clock selects due receipts and schedules retries;
        // without one, UtcNow is used.
        var now = nowUtc ?? DateTimeOffset.UtcNow;
        // Jobs are collected in full and the reader is disposed before any blob work begins, so
        // the later updates and transactions run on the same connection without an open reader.
        var jobs = new List<Job>();
        await using (var db = ServerDb.Create(dbPath))
        {
            await db.OpenAsync(cancellationToken);
            // Due means incomplete and either never scheduled or scheduled at or before now. A
            // null @blob disables the name filter and @unattributed=0 disables the owner-or-size
            // filter. The ordering takes the oldest enqueues first, with the name breaking ties.
            await using (var command = Command(
                db,
                tx: null,
                """
                SELECT stored_file_name,attempt_count,size_bytes
                FROM relay_payload_deletion_receipts
                WHERE completed_at_utc IS NULL AND (next_attempt_at_utc IS NULL OR next_attempt_at_utc<=@now)
                  AND (@blob IS NULL OR stored_file_name=@blob)
                  AND (@unattributed=0 OR user_id IS NULL OR size_bytes IS NULL)
                ORDER BY enqueued_at_utc,stored_file_name LIMIT 100;
                """,
                Text("@now", Stamp(now)),
                new("@blob", (object?)onlyBlobName!, DbType.String),
                Number("@unattributed", onlyUnattributed ? 1 : 0)))
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
            {
                while (await reader.ReadAsync(cancellationToken))
                {
                    // Attempts and size are a snapshot taken at selection; the retry delay below
                    // uses this attempt count, not a fresh one.
                    jobs.Add(new Job(
                        reader.GetString(0),
                        reader.GetInt32(1),
                        reader.IsDBNull(2) ? null : reader.GetInt64(2)));
                }
            }

            // Holds only the first failure that was newly reported in this call, so a drain
            // produces at most one telemetry event.
            Exception? firstNewFailure = null;
            var completed = 0;
            foreach (var job in jobs)
            {
                try
                {
                    if (job.SizeBytes is null)
                    {
                        // Backfill a missing size from the stored object's
                        // length before deleting it.  If the object is gone
                        // or its length is unknown, the size stays NULL.
                        var descriptor = await storage.GetDescriptorAsync(
                            job.BlobName, cancellationToken);
                        // A negative length from storage counts as a failure for this job and
                        // takes the retry path without deleting the blob.
                        if (descriptor is not null && descriptor.LengthBytes < 0)
                        {
                            throw new InvalidDataException(
                                "Storage returned a negative relay blob length.");
                        }
                        // A length of 0 is not trusted from the descriptor. It is confirmed by
                        // reading the object, which still yields 0 for an empty blob.
                        long? measuredSize = descriptor is { LengthBytes: > 0 }
                            ? descriptor.LengthBytes
                            : null;
                        if (measuredSize is null &&
                            await storage.ExistsAsync(job.BlobName, cancellationToken))
                        {
                            measuredSize = await MeasureStoredBytesAsync(
                                storage, job.BlobName, cancellationToken);
                        }
                        // The update only fills a size that is still NULL, so a size written by a
                        // concurrent enqueue in the meantime is kept.
                        if (measuredSize is { } size)
                        {
                            await using var update = Command(
                                db,
                                tx: null,
                                """
                                UPDATE relay_payload_deletion_receipts SET size_bytes=@size
                                WHERE stored_file_name=@blob AND completed_at_utc IS NULL AND size_bytes IS NULL;
                                """,
                                Number("@size", size),
                                Text("@blob", job.BlobName));
                            await update.ExecuteNonQueryAsync(cancellationToken);
                        }
                    }

                    // Runs after size backfill, so an injected failure still leaves the measured
                    // size recorded.
                    ThrowIfDeleteFailureInjected(job.BlobName);
                    await storage.DeleteIfExistsAsync(job.BlobName, cancellationToken);
                    // Deletion that reports success is not enough; the blob must be gone before
                    // the receipt can be completed.
                    var stillExists = await storage.ExistsAsync(job.BlobName, cancellationToken);
                    if (stillExists)
                    {
                        throw new IOException(
                            "Relay blob still exists after deletion returned successfully.");
                    }

                    // Declared inside the try, so an exception disposes this transaction before
                    // the catch writes its retry updates outside any transaction.
                    await using var tx = await db.BeginTransactionAsync(cancellationToken);
                    // The upload reservation gate serializes this completion
                    // with reservation bookkeeping.
                    await DurableUploadReservationStore.AcquireGateInTransactionAsync(
                        db, tx, cancellationToken);
                    await using (var command = Command(
                        db,
                        tx,
                        """
                        UPDATE relay_payload_deletion_receipts SET completed_at_utc=@now
                        WHERE stored_file_name=@blob AND completed_at_utc IS NULL;
                        """,
                        Text("@now", Stamp(DateTimeOffset.UtcNow)),
                        Text("@blob", job.BlobName)))
                    {
                        // Adds 0 when another process already completed the receipt, so the return
                        // value counts only completions made here. Completion uses the wall clock,
                        // not the supplied now.
                        completed += await command.ExecuteNonQueryAsync(cancellationToken);
                    }

                    // Mark the staged sidecar deleted, keeping an earlier
                    // deletion time if one is already recorded.
                    await using (var command = Command(
                        db,
                        tx,
                        """
                        UPDATE staged_blob_physical_sidecars
                        SET deleted_at_utc=COALESCE(deleted_at_utc,@now)
                        WHERE blob_name=@blob;
                        """,
                        Text("@now", Stamp(DateTimeOffset.UtcNow)),
                        Text("@blob", job.BlobName)))
                    {
                        await command.ExecuteNonQueryAsync(cancellationToken);
                    }

                    await using (var command = Command(
                        db,
                        tx,
                        """
                        UPDATE share_link_finalizations SET status=@status
                        WHERE stored_file_name=@blob AND status='cleanup_pending';
                        """,
                        Text("@status", "failed"),
                        Text("@blob", job.BlobName)))
                    {
                        await command.ExecuteNonQueryAsync(cancellationToken);
                    }

                    // Receipt completion, sidecar deletion time and share-link failure become
                    // visible together or not at all.
                    await tx.CommitAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                    when (cancellationToken.IsCancellationRequested)
                {
                    // Cancellation of the caller's token stops the whole drain. Other
                    // OperationCanceledExceptions, such as timeouts, fall through to the retry
                    // path below.
                    throw;
                }
                catch (Exception ex)
                {
                    // With attempts 0, 1 and 2 the delay is 2, 4 and 8 seconds; from attempt 7 on
                    // the exponent is capped at 8, so it stays at 256 seconds.
                    var delaySeconds = Math.Min(300, 1 << Math.Min(job.Attempts + 1, 8));
                    // Scheduled relative to now, so a caller-supplied clock also controls when the
                    // receipt becomes due again.
                    await using var command = Command(
                        db,
                        tx: null,
                        """
                        UPDATE relay_payload_deletion_receipts
                        SET attempt_count=attempt_count+1,next_attempt_at_utc=@next
                        WHERE stored_file_name=@blob AND completed_at_utc IS NULL;
                        """,
                        Text("@next", Stamp(now.AddSeconds(delaySeconds))),
                        Text("@blob", job.BlobName));
                    await command.ExecuteNonQueryAsync(cancellationToken);
                    await using var report = Command(
                        db,
                        tx: null,
                        """
                        UPDATE relay_payload_deletion_receipts SET failure_reported=1
                        WHERE stored_file_name=@blob AND completed_at_utc IS NULL AND failure_reported=0;
                        """,
                        Text("@blob", job.BlobName));
                    // Exactly one row changes only the first time a receipt fails after being
                    // enqueued; later failures change nothing here.
                    if (await report.ExecuteNonQueryAsync(cancellationToken) == 1)
                    {
                        // Report only a receipt's first failure; attempt count
                        // and next attempt time remain queryable.
                        firstNewFailure ??= ex;
                    }
                }
            }

            // The exception from the first newly failing receipt is captured once the whole batch
            // has been attempted.
            if (firstNewFailure is not null)
            {
                Telemetry.CaptureError(
                    "Relay payload deletion is pending retry",
                    firstNewFailure);
            }

            // Completed receipts older than 30 days by the wall clock are purged on every drain;
            // incomplete rows have a NULL completion and never match.
            await using (var command = Command(
                db,
                tx: null,
                "DELETE FROM relay_payload_deletion_receipts WHERE completed_at_utc<@cutoff;",
                Text("@cutoff", Stamp(DateTimeOffset.UtcNow.AddDays(-30)))))
            {
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            return completed;
        }
    }

    /// <summary>
    /// Counts a blob's length by reading it to the end in 64 KiB chunks, used only when storage
    /// gives no positive length.
    /// </summary>
    private static async Task<long> MeasureStoredBytesAsync(
        IBlobStorage storage,
        string blobName,
        CancellationToken cancellationToken)
    {
        await using var source = await storage.OpenReadAsync(blobName, cancellationToken);
        var buffer = new byte[64 * 1024];
        long total = 0;
        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken);
            if (read == 0) return total;
            // A total past long.MaxValue throws OverflowException, which DrainAsync handles as an
            // ordinary job failure.
            checked { total += read; }
        }
    }

    /// <summary>
    /// One selected receipt; SizeBytes is null when the row had no size at selection time.
    /// </summary>
    private sealed record Job(string BlobName, int Attempts, long? SizeBytes);
}

/// <summary>
/// Carries a fixed message about an inactive transfer account or device; its parameterless primary
/// constructor passes that message to Exception.
/// </summary>
internal sealed class TransferAccountUnavailableException() :
    Exception("The transfer account or device is no longer active.");
