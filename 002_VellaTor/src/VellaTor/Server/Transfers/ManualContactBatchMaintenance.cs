/*
 * Maintains server-side state for manual contact batches. It reports the slot bytes still counted
 * against senders and collects blob names the caller must keep. A periodic sweep expires batches
 * and deletes blobs of reservations that no slot claims any more, then prunes recovery and lookup
 * rows. The sweep runs its steps in this order: erase batches past their metadata deadline, expire
 * stale batches, clean up reservations, drain pending payload deletions, then prune retention
 * rows. Each per-batch or per-row change commits in its own transaction, so one failing item does
 * not roll back others already done.
 */
using System.Data;
using System.Data.Common;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Storage;

namespace VellaTor.Server.Transfers;

internal static class ManualContactBatchMaintenance
{
    /// <summary>
    /// Opens its own connection and queries without a transaction; a null owner sums slots across
    /// all senders instead of one.
    /// </summary>
    internal static long GetRetainedBytes(string dbPath, string? owner = null)
    {
        using var db = ServerDb.Create(dbPath); db.Open();
        using var command = RetainedBytesCommand(db, null, owner);
        return Convert.ToInt64(command.ExecuteScalar()!);
    }

    /// <summary>
    /// The transactional variant, so the total reflects the caller's uncommitted changes; a
    /// transaction opened on another connection is rejected with ArgumentException rather than run
    /// outside it.
    /// </summary>
    internal static async Task<long> GetRetainedBytesAsync(
        DbConnection db, DbTransaction tx, string? owner = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(db); ArgumentNullException.ThrowIfNull(tx);
        if (!ReferenceEquals(tx.Connection, db))
            throw new ArgumentException("The retained-byte query must use the caller transaction's connection.", nameof(tx));
        ct.ThrowIfCancellationRequested();
        var command = RetainedBytesCommand(db, tx, owner);
        await using (command)
            return Convert.ToInt64(await command.ExecuteScalarAsync(ct));
    }

    /// <summary>
    /// A slot counts when its blob exists and has no open deletion receipt, or when it is still
    /// reserved in a preparing batch and no live reservation already holds user bytes for it, which
    /// avoids counting the same item twice. COALESCE makes an empty match return 0 rather than
    /// null.
    /// </summary>
    private static DbCommand RetainedBytesCommand(DbConnection db, DbTransaction? tx, string? owner) =>
        ManualTransferBatchSlotStore.Command(db, tx, """
SELECT COALESCE(SUM(s.wire_length),0)
FROM manual_contact_batch_slots s JOIN manual_contact_batches b ON b.batch_id=s.batch_id
WHERE (@owner IS NULL OR b.sender_user_id=@owner) AND (
    (s.blob_name IS NOT NULL AND NOT EXISTS(SELECT 1 FROM relay_payload_deletion_receipts r
        WHERE r.stored_file_name=s.blob_name AND r.completed_at_utc IS NULL))
    OR (b.status='preparing' AND s.state='reserved' AND NOT EXISTS(
        SELECT 1 FROM durable_upload_reservations r WHERE r.scope='manual-contact-batch-item:' || b.batch_id
            AND r.operation_id=CAST(s.item_index AS TEXT) || ':' || s.transfer_id
            AND r.status IN ('active','finalizing','cleanup_pending') AND r.user_hold_bytes>0)))
""",
            ("@owner", owner, DbType.String));

    /// <summary>
    /// Adds to the caller's set, leaving existing entries; names come from any slot with a blob and
    /// from live batch-item reservations that have a payload name, so a blob only named by an
    /// in-flight upload is included too.
    /// </summary>
    internal static async Task AddProtectedBlobNamesAsync(DbConnection db,
        HashSet<string> names, CancellationToken ct = default)
    {
        await using var query = ManualTransferBatchSlotStore.Command(db, null,
            """
SELECT blob_name FROM manual_contact_batch_slots WHERE blob_name IS NOT NULL
UNION SELECT payload_blob_name FROM durable_upload_reservations
WHERE scope LIKE 'manual-contact-batch-item:%' AND status IN ('active','finalizing','cleanup_pending')
    AND payload_blob_name IS NOT NULL;
""");
        await using var reader = await query.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) names.Add(reader.GetString(0));
    }

    internal static async Task SweepAsync(string dbPath, IBlobStorage storage,
        DurableUploadReservationStore reservations, DateTimeOffset now, CancellationToken ct = default)
    {
        // Metadata erasure runs first, so batches removed there are not expired or cleaned up
        // again below.
        await using var db = ServerDb.Create(dbPath); await db.OpenAsync(ct);
        await PruneDeletedAccountMetadataAsync(db, now, ct);
        var expiredBatches = new List<string>();
        // Preparing batches created longer ago than PreparingBatchLifetime get their expiry pulled
        // back to creation time, so the next query selects them as expired. Times are passed as
        // round-trip UTC text and compared as strings.
        await using (var query = ManualTransferBatchSlotStore.Command(db, null,
            "UPDATE manual_contact_batches SET expires_at_utc=created_at_utc WHERE status='preparing' AND created_at_utc<@cutoff AND expires_at_utc>@now;",
            ManualTransferBatchSlotStore.Text("@cutoff", now.Subtract(ManualTransferBatchEndpoints.PreparingBatchLifetime).UtcDateTime.ToString("O")),
            ManualTransferBatchSlotStore.Text("@now", now.UtcDateTime.ToString("O"))))
            await query.ExecuteNonQueryAsync(ct);
        // Ids are read into a list and the reader is closed before any batch is expired, so no
        // reader is open while the transactions below write.
        await using (var query = ManualTransferBatchSlotStore.Command(db, null,
            "SELECT batch_id FROM manual_contact_batches WHERE expires_at_utc<=@now AND status IN ('preparing','offered','accepted') ORDER BY batch_id;",
            ManualTransferBatchSlotStore.Text("@now", now.UtcDateTime.ToString("O"))))
        await using (var reader = await query.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct)) expiredBatches.Add(reader.GetString(0));
        foreach (var batchId in expiredBatches)
        {
            await using var tx = await db.BeginTransactionAsync(ct);
            await ManualContactBatchLifecycle.ExpireAsync(db, tx, batchId, now, ct); await tx.CommitAsync(ct);
        }
        // The terminal flag also makes unexpired reservations candidates once no preparing batch
        // has a matching reserved slot.
        await foreach (var rows in CleanupCandidatePagesAsync(db, "manual-contact-batch-item:", now, true, ct))
        foreach (var reservation in rows)
        {
            string batchId = reservation.Scope["manual-contact-batch-item:".Length..];
            // OperationId has the form index:transferId; "3:abc" gives separator 1, index 3 and
            // transferId "abc". A missing colon (-1) or a leading one (0) fails the separator < 1
            // check and the row is skipped.
            int separator = reservation.OperationId.IndexOf(':');
            if (separator < 1 || !int.TryParse(reservation.OperationId[..separator], out int index)) continue;
            string transferId = reservation.OperationId[(separator + 1)..];
            if (!ManualTransferBatchEndpoints.IsSafeId(batchId) || !ManualTransferBatchEndpoints.IsSafeId(transferId)) continue;
            // Dead writer leases are reaped before the cleanup attempt; only a Deleted or
            // CleanupPending outcome lets the blob deletion go ahead, any other outcome leaves the
            // reservation for a later sweep.
            await reservations.ReapProvenDeadWriterLeasesAsync(reservation.Scope, reservation.OperationId, ct);
            var disposition = await reservations.TryBeginCleanupAsync(reservation.Scope, reservation.OperationId, ct);
            if (disposition is not (DurableUploadCleanupDisposition.Deleted or DurableUploadCleanupDisposition.CleanupPending))
                continue;
            string blob = ManualContactBatchStore.BlobName(transferId);
            // If a slot for this exact batch, index and transfer still records this blob, the
            // payload belongs to a committed slot and must not be deleted.
            await using (var guard = ManualTransferBatchSlotStore.Command(db, null,
                "SELECT 1 FROM manual_contact_batch_slots WHERE batch_id=@id AND item_index=@index AND transfer_id=@transfer AND blob_name=@blob;",
                ManualTransferBatchSlotStore.Text("@id", batchId), ManualTransferBatchSlotStore.Number("@index", index),
                ManualTransferBatchSlotStore.Text("@transfer", transferId), ManualTransferBatchSlotStore.Text("@blob", blob)))
            {
                if (await guard.ExecuteScalarAsync(ct) is not null) continue;
                try
                {
                    await storage.DeleteIfExistsAsync(blob, ct);
                    // The reservation is released only once a descriptor lookup confirms the blob
                    // is gone; otherwise it stays for a retry on a later sweep.
                    if (await storage.GetDescriptorAsync(blob, ct) is null)
                        await reservations.ReleaseNamedPayloadAfterVerifiedCleanupAsync(reservation.Scope, reservation.OperationId, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception e) { Telemetry.CaptureNotice($"manual contact batch blob cleanup failed: {e.GetType().Name}", "relay-cleanup", "manual-contact-batch-maintenance-cleanup", e.GetType().Name); }
            }
        }
        await RelayPayloadDeletionStore.DrainAsync(dbPath, storage, ct, now);
        await PruneLookupAsync(db, now, ct);
    }

    /// <summary>
    /// Yields candidate reservations in pages of up to 1000, ordered by expiry, scope and operation
    /// id. The cursor is the last row's tuple, and the next page starts strictly after it. For
    /// example, a page ending at (E, S, O) resumes with rows expiring after E, or at E with a
    /// greater scope, or at the same scope with a greater operation id. The reader is disposed
    /// before each page is yielded, so the consumer can run commands on the same connection.
    /// Iteration stops on an empty page or one shorter than 1000.
    /// </summary>
    internal static async IAsyncEnumerable<IReadOnlyList<DurableUploadExpiredReservation>>
        CleanupCandidatePagesAsync(DbConnection db, string scopePrefix, DateTimeOffset now,
        bool terminalContact, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // Keyset pages never read all expired candidates at once.
        string? afterExpires = null, afterScope = null, afterOperation = null;
        while (true)
        {
            var rows = new List<(DurableUploadExpiredReservation Row, string Expires)>();
            await using (var command = ManualTransferBatchSlotStore.Command(db, null,
                """
SELECT r.scope,r.operation_id,r.user_id,r.status,r.user_hold_bytes,r.global_hold_bytes,r.expires_at_utc
FROM durable_upload_reservations r
WHERE r.scope LIKE @prefix AND r.status<>'released'
    AND (r.expires_at_utc<=@now OR (@terminal=1 AND NOT EXISTS(
        SELECT 1 FROM manual_contact_batches b JOIN manual_contact_batch_slots s ON s.batch_id=b.batch_id
        WHERE r.scope='manual-contact-batch-item:' || b.batch_id
            AND r.operation_id=CAST(s.item_index AS TEXT) || ':' || s.transfer_id
            AND b.status='preparing' AND s.state='reserved')))
    AND (@after_expires IS NULL OR r.expires_at_utc>@after_expires OR
        (r.expires_at_utc=@after_expires AND (r.scope>@after_scope OR
            (r.scope=@after_scope AND r.operation_id>@after_operation))))
ORDER BY r.expires_at_utc,r.scope,r.operation_id LIMIT 1000;
""",
                ManualTransferBatchSlotStore.Text("@prefix", scopePrefix + "%"),
                ManualTransferBatchSlotStore.Text("@now", now.UtcDateTime.ToString("O")),
                ManualTransferBatchSlotStore.Number("@terminal", terminalContact ? 1L : 0L),
                ("@after_expires", afterExpires, DbType.String),
                ("@after_scope", afterScope, DbType.String),
                ("@after_operation", afterOperation, DbType.String)))
            {
                await using var reader = await command.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                    rows.Add((new(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                        reader.GetI64(4), reader.GetI64(5)), reader.GetString(6)));
            }
            if (rows.Count == 0) yield break;
            var last = rows[^1];
            afterExpires = last.Expires; afterScope = last.Row.Scope; afterOperation = last.Row.OperationId;
            // The cursor is updated before yielding, so rows the consumer releases while handling
            // this page do not shift where the next page starts.
            yield return rows.Select(row => row.Row).ToArray();
            if (rows.Count < 1000) yield break;
        }
    }

    /// <summary>
    /// Deletes sender recovery rows and batch lookup rows past their retain_until time, but only
    /// once none of their payloads is still awaiting deletion; held rows are checked again on a
    /// later sweep.
    /// </summary>
    private static async Task PruneLookupAsync(DbConnection db, DateTimeOffset now, CancellationToken ct)
    {
        var deleted = new List<(string Owner, string Device, string Client, string BatchId, string[] Blobs)>();
        await using (var query = ManualTransferBatchSlotStore.Command(db, null,
            "SELECT owner_user_id,sender_device_id,client_batch_id,batch_id,payload_names_json\nFROM manual_batch_sender_recovery WHERE retain_until<=@now;",
            ManualTransferBatchSlotStore.Text("@now", now.UtcDateTime.ToString("O"))))
        await using (var reader = await query.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct))
                deleted.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                    System.Text.Json.JsonSerializer.Deserialize<string[]>(reader.GetString(4)) ?? []));
        foreach (var row in deleted)
        {
            await using var tx = await db.BeginTransactionAsync(ct);
            bool pending = false;
            foreach (string blob in row.Blobs)
            {
                await using var guard = ManualTransferBatchSlotStore.Command(db, tx,
                    "SELECT 1 FROM relay_payload_deletion_receipts WHERE stored_file_name=@blob AND completed_at_utc IS NULL;",
                    ManualTransferBatchSlotStore.Text("@blob", blob));
                pending |= await guard.ExecuteScalarAsync(ct) is not null;
            }
            if (!pending)
            {
                await using var delete = ManualTransferBatchSlotStore.Command(db, tx,
                    "DELETE FROM manual_batch_sender_recovery WHERE owner_user_id=@owner AND sender_device_id=@device AND client_batch_id=@client;",
                    ManualTransferBatchSlotStore.Text("@owner", row.Owner), ManualTransferBatchSlotStore.Text("@device", row.Device),
                    ManualTransferBatchSlotStore.Text("@client", row.Client));
                await delete.ExecuteNonQueryAsync(ct);
            }
            // Commits even when nothing was deleted, ending the per-row transaction.
            await tx.CommitAsync(ct);
        }
        var retainedBatches = new List<string>();
        await using (var query = ManualTransferBatchSlotStore.Command(db, null,
            "SELECT batch_id FROM manual_contact_batch_lookup WHERE retain_until<=@now;",
            ManualTransferBatchSlotStore.Text("@now", now.UtcDateTime.ToString("O"))))
        await using (var reader = await query.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct)) retainedBatches.Add(reader.GetString(0));
        foreach (var batchId in retainedBatches)
        {
            await using var tx = await db.BeginTransactionAsync(ct);
            // A lookup row stays while the batch still has pending payloads, so it can be resolved
            // until cleanup finishes.
            if (!await ManualContactBatchStore.HasPendingPayloadsAsync(db, tx, batchId, ct))
            {
                await using var delete = ManualTransferBatchSlotStore.Command(db, tx,
                    "DELETE FROM manual_contact_batch_lookup WHERE batch_id=@id;", ManualTransferBatchSlotStore.Text("@id", batchId));
                await delete.ExecuteNonQueryAsync(ct);
            }
            await tx.CommitAsync(ct);
        }
    }

    /// <summary>
    /// Erases batches whose metadata_erase_after_utc has passed, 1000 at a time. Deleted rows drop
    /// out of the query, so each pass reads the next eligible ones, and the loop ends after a pass
    /// returns fewer than 1000.
    /// </summary>
    private static async Task PruneDeletedAccountMetadataAsync(DbConnection db,
        DateTimeOffset now, CancellationToken ct)
    {
        while (true)
        {
            var batches = new List<string>();
            await using (var query = ManualTransferBatchSlotStore.Command(db, null,
                "SELECT batch_id FROM manual_contact_batches WHERE metadata_erase_after_utc<=@now\nORDER BY metadata_erase_after_utc,batch_id LIMIT 1000;",
                ManualTransferBatchSlotStore.Text("@now", now.UtcDateTime.ToString("O"))))
            await using (var reader = await query.ExecuteReaderAsync(ct))
                while (await reader.ReadAsync(ct)) batches.Add(reader.GetString(0));
            foreach (var batchId in batches)
            {
                await using var tx = await db.BeginTransactionAsync(ct);
                // A no-op update that re-checks eligibility inside the transaction; if it does not
                // touch exactly one row, the batch was already removed or is no longer due. In
                // that case the empty transaction is committed and the batch is skipped.
                await using (var claim = ManualTransferBatchSlotStore.Command(db, tx,
                    "UPDATE manual_contact_batches SET batch_id=batch_id\nWHERE batch_id=@id AND metadata_erase_after_utc<=@now;",
                    ManualTransferBatchSlotStore.Text("@id", batchId),
                    ManualTransferBatchSlotStore.Text("@now", now.UtcDateTime.ToString("O"))))
                {
                    if (await claim.ExecuteNonQueryAsync(ct) != 1)
                    {
                        await tx.CommitAsync(ct);
                        continue;
                    }
                }
                // The batch is moved to a terminal state before its rows are deleted, so the
                // lifecycle handling for invalidated or withdrawn batches runs first.
                await ManualContactBatchLifecycle.TerminalizeAsync(db, tx, batchId, "invalidated", "withdrawn", now, ct);
                await using (var delete = ManualTransferBatchSlotStore.Command(db, tx,
                    "DELETE FROM manual_contact_batch_lookup WHERE batch_id=@id;\nDELETE FROM manual_contact_batches WHERE batch_id=@id AND metadata_erase_after_utc<=@now;",
                    ManualTransferBatchSlotStore.Text("@id", batchId),
                    ManualTransferBatchSlotStore.Text("@now", now.UtcDateTime.ToString("O"))))
                {
                    await delete.ExecuteNonQueryAsync(ct);
                    await tx.CommitAsync(ct);
                }
            }
            if (batches.Count < 1000) break;
        }
    }
}
