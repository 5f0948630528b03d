namespace VellaTor.Server.Transfers;

using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Data;
using VellaTor.Core.Storage;

// Durable batch slots (migration 93): one row per manifest index, so a batch always names every
// item it was created with, whatever happened to the item since. A slot starts "reserved", turns
// "available" once its payload is uploaded and bound, and ends "delivered", "withdrawn",
// "expired", "storage_lost" or "legacy_unavailable". A slot's state_revision is the manifest
// revision at which its state last changed: a change stamps the slot with the batch's next
// revision and then moves manifest_revision up to it, which is what a receiver acknowledgement
// names.

internal static partial class ManualTransferBatchSlotStore
{
    internal const int MaxSlots = 100;

    private static readonly string[] TerminalStates =
        ["delivered", "withdrawn", "expired", "storage_lost", "legacy_unavailable"];

    internal static DbCommand Command(
        DbConnection db,
        DbTransaction? tx,
        string sql,
        params (string Name, object? Value, DbType Type)[] parameters)
    {
        var command = db.CreateCommand();
        if (tx is not null)
        {
            command.Transaction = tx;
        }

        command.CommandText = sql;
        foreach (var parameter in parameters)
        {
            command.AddParam(parameter.Name, parameter.Value ?? DBNull.Value, parameter.Type);
        }

        return command;
    }

    internal static (string Name, object? Value, DbType Type) Text(string name, string? value) =>
        (name, value, DbType.String);

    internal static (string Name, object? Value, DbType Type) Number(string name, long? value) =>
        (name, value, DbType.Int64);

    internal static bool IsTerminal(string state) => TerminalStates.Contains(state, StringComparer.Ordinal);

    private static string Stamp(DateTimeOffset value) => value.UtcDateTime.ToString("O");

    /// <summary>
    /// Takes the batch's write lock for the rest of the transaction (a no-op update of its row)
    /// and makes sure every manifest index has its slot. False when the batch does not exist.
    /// </summary>
    internal static async Task<bool> LockAsync(
        DbConnection db,
        DbTransaction tx,
        string batchId,
        CancellationToken ct = default)
    {
        await using (var lockCommand = Command(db, tx,
            "UPDATE manual_transfer_batches SET manifest_revision = manifest_revision WHERE id = @id;",
            Text("@id", batchId)))
        {
            if (await lockCommand.ExecuteNonQueryAsync(ct) != 1)
            {
                return false;
            }
        }

        await EnsureSlotsAsync(db, tx, batchId, DateTimeOffset.UtcNow, ct);
        return true;
    }

    /// <summary>
    /// True when the batch has exactly <paramref name="itemCount"/> slots (indices 0..count-1)
    /// and each of them holds a bound, available payload.
    /// </summary>
    internal static async Task<bool> IsCompleteForCommitAsync(
        DbConnection db,
        DbTransaction tx,
        string batchId,
        int itemCount,
        CancellationToken ct = default)
    {
        if (itemCount is < 1 or > MaxSlots)
        {
            return false;
        }

        await using var command = Command(db, tx,
            """
            SELECT COUNT(*),
                   COALESCE(SUM(CASE WHEN state = 'available' AND transfer_id IS NOT NULL
                                      AND batch_index < @count THEN 1 ELSE 0 END), 0)
            FROM manual_transfer_batch_slots
            WHERE batch_id = @id;
            """,
            Text("@id", batchId),
            Number("@count", itemCount));
        await using var reader = await command.ExecuteReaderAsync(ct);
        return await reader.ReadAsync(ct)
            && reader.GetI64(0) == itemCount
            && reader.GetI64(1) == itemCount;
    }

    /// <summary>
    /// Binds an uploaded transfer to its reserved slot and makes it available, in the caller's
    /// transaction. A slot that is not reserved any more throws, so the transfer row written in
    /// the same transaction rolls back with it: one never exists without the other.
    /// </summary>
    internal static async Task BindUploadedAsync(
        DbConnection db,
        DbTransaction tx,
        string batchId,
        int index,
        string transferId,
        CancellationToken ct = default)
    {
        var now = Stamp(DateTimeOffset.UtcNow);
        await using (var bind = Command(db, tx,
            """
            UPDATE manual_transfer_batch_slots
            SET transfer_id = @transfer,
                file_name = COALESCE(file_name, (SELECT t.original_file_name FROM manual_transfers t WHERE t.id = @transfer)),
                size_bytes = COALESCE(size_bytes, (SELECT t.size_bytes FROM manual_transfers t WHERE t.id = @transfer)),
                content_hash = COALESCE(content_hash, (SELECT t.content_hash FROM manual_transfers t WHERE t.id = @transfer)),
                state = 'available',
                state_revision = (SELECT b.manifest_revision + 1 FROM manual_transfer_batches b WHERE b.id = @batch),
                updated_at_utc = @now
            WHERE batch_id = @batch AND batch_index = @index AND state = 'reserved';
            """,
            Text("@transfer", transferId),
            Text("@now", now),
            Text("@batch", batchId),
            Number("@index", index)))
        {
            if (await bind.ExecuteNonQueryAsync(ct) != 1)
            {
                throw new InvalidOperationException(
                    $"Batch {batchId} slot {index} is no longer reserved; the upload cannot be bound.");
            }
        }

        await BumpManifestRevisionAsync(db, tx, batchId, ct);
    }

    /// <summary>
    /// Checks that every available slot's payload still exists in relay storage; a slot whose
    /// blob is gone becomes "storage_lost", so the receiver is told instead of failing later.
    /// Storage is read outside any transaction; each change is applied under the batch lock.
    /// </summary>
    internal static async Task ProbeAvailableAsync(
        string dbPath,
        string batchId,
        IBlobStorage storage,
        CancellationToken ct = default)
    {
        var candidates = new List<(int Index, string TransferId, string Blob)>();
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(ct);
        await using (var query = Command(db, null,
            """
            SELECT s.batch_index, s.transfer_id, t.stored_file_name
            FROM manual_transfer_batch_slots s
            JOIN manual_transfers t ON t.id = s.transfer_id
            WHERE s.batch_id = @id AND s.state = 'available'
            ORDER BY s.batch_index;
            """,
            Text("@id", batchId)))
        await using (var reader = await query.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                candidates.Add((reader.GetI32(0), reader.GetString(1), reader.GetString(2)));
            }
        }

        var lost = new List<(int Index, string TransferId)>();
        foreach (var candidate in candidates)
        {
            if (!await storage.ExistsAsync(candidate.Blob, ct))
            {
                lost.Add((candidate.Index, candidate.TransferId));
            }
        }

        if (lost.Count == 0)
        {
            return;
        }

        await using var tx = await db.BeginTransactionAsync(ct);
        if (!await LockAsync(db, tx, batchId, ct))
        {
            return;
        }

        var changed = 0;
        foreach (var slot in lost)
        {
            await using var mark = Command(db, tx,
                """
                UPDATE manual_transfer_batch_slots
                SET state = 'storage_lost', state_revision = (SELECT b.manifest_revision + 1 FROM manual_transfer_batches b WHERE b.id = @batch), updated_at_utc = @now
                WHERE batch_id = @batch AND batch_index = @index AND transfer_id = @transfer
                  AND state = 'available';
                """,
                Text("@now", Stamp(DateTimeOffset.UtcNow)),
                Text("@batch", batchId),
                Number("@index", slot.Index),
                Text("@transfer", slot.TransferId));
            changed += await mark.ExecuteNonQueryAsync(ct);
        }

        if (changed > 0)
        {
            await BumpManifestRevisionAsync(db, tx, batchId, ct);
        }

        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Gives batches created before slots existed their slots (migrations 93 and 116): reserved
    /// from the manifest, then bound to the transfer rows the batch already has, with terminal
    /// states taken from those rows and from the batch. Payloads of items that ended without
    /// delivery are queued for deletion. Runs without a transaction and only touches batches that
    /// have no slots yet, so a rerun changes nothing.
    /// </summary>
    internal static async Task BackfillAsync(DbConnection db)
    {
        var batchIds = new List<string>();
        await using (var query = Command(db, null,
            """
            SELECT b.id FROM manual_transfer_batches b
            WHERE NOT EXISTS (SELECT 1 FROM manual_transfer_batch_slots s WHERE s.batch_id = b.id)
            ORDER BY b.id;
            """))
        await using (var reader = await query.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                batchIds.Add(reader.GetString(0));
            }
        }

        foreach (var batchId in batchIds)
        {
            var now = DateTimeOffset.UtcNow;
            await EnsureSlotsAsync(db, null, batchId, now, CancellationToken.None);
            await using var bind = Command(db, null,
                """
                UPDATE manual_transfer_batch_slots
                SET transfer_id = (SELECT t.id FROM manual_transfers t
                                   WHERE t.batch_id = manual_transfer_batch_slots.batch_id
                                     AND t.batch_index = manual_transfer_batch_slots.batch_index),
                    state = CASE (SELECT t.status FROM manual_transfers t
                                  WHERE t.batch_id = manual_transfer_batch_slots.batch_id
                                    AND t.batch_index = manual_transfer_batch_slots.batch_index)
                            WHEN 'pending' THEN 'available'
                            WHEN 'expired' THEN 'expired'
                            WHEN 'cancelled' THEN 'withdrawn'
                            ELSE 'delivered' END,
                    state_revision = (SELECT b.manifest_revision + 1 FROM manual_transfer_batches b WHERE b.id = @batch),
                    updated_at_utc = @now
                WHERE batch_id = @batch AND state = 'reserved'
                  AND EXISTS (SELECT 1 FROM manual_transfers t
                              WHERE t.batch_id = manual_transfer_batch_slots.batch_id
                                AND t.batch_index = manual_transfer_batch_slots.batch_index);
                UPDATE manual_transfer_batch_slots
                SET state = CASE (SELECT b.status FROM manual_transfer_batches b WHERE b.id = @batch)
                            WHEN 'cancelled' THEN 'withdrawn' ELSE 'expired' END,
                    state_revision = (SELECT b.manifest_revision + 1 FROM manual_transfer_batches b WHERE b.id = @batch),
                    updated_at_utc = @now
                WHERE batch_id = @batch
                  AND state IN ('reserved', 'available')
                  AND EXISTS (SELECT 1 FROM manual_transfer_batches b
                              WHERE b.id = @batch
                                AND (b.status IN ('cancelled', 'expired') OR b.expires_at_utc <= @now));
                INSERT INTO manual_batch_blob_deletions (transfer_id, batch_id, stored_file_name, enqueued_at_utc)
                SELECT t.id, t.batch_id, t.stored_file_name, @now
                FROM manual_transfer_batch_slots s
                JOIN manual_transfers t ON t.id = s.transfer_id
                WHERE s.batch_id = @batch AND s.state IN ('withdrawn', 'expired')
                ON CONFLICT(transfer_id) DO NOTHING;
                UPDATE manual_transfer_batches
                SET manifest_revision = (SELECT MAX(s.state_revision) FROM manual_transfer_batch_slots s WHERE s.batch_id = @batch)
                WHERE id = @batch
                  AND (SELECT MAX(s.state_revision) FROM manual_transfer_batch_slots s WHERE s.batch_id = @batch) > manifest_revision;
                """,
                Text("@now", Stamp(now)),
                Text("@batch", batchId));
            await bind.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Creates the missing slots of a batch from its manifest: one reserved slot per manifest
    /// item. An index the manifest cannot prove (unparseable manifest, missing or repeated index)
    /// gets a "legacy_unavailable" slot and flags the batch for a one-time notice. Also fixes the
    /// manifest identity (SHA-256 of the manifest text) the first time.
    /// </summary>
    private static async Task EnsureSlotsAsync(
        DbConnection db,
        DbTransaction? tx,
        string batchId,
        DateTimeOffset now,
        CancellationToken ct)
    {
        string manifestJson;
        int itemCount;
        long existing;
        await using (var read = Command(db, tx,
            """
            SELECT b.manifest_json, b.item_count,
                   (SELECT COUNT(*) FROM manual_transfer_batch_slots s WHERE s.batch_id = b.id)
            FROM manual_transfer_batches b
            WHERE b.id = @id;
            """,
            Text("@id", batchId)))
        await using (var reader = await read.ExecuteReaderAsync(ct))
        {
            if (!await reader.ReadAsync(ct))
            {
                return;
            }

            manifestJson = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
            itemCount = Math.Clamp(reader.GetI32(1), 0, MaxSlots);
            existing = reader.GetI64(2);
        }

        await using (var identity = Command(db, tx,
            "UPDATE manual_transfer_batches SET manifest_identity = @identity WHERE id = @id AND manifest_identity IS NULL;",
            Text("@identity", ManifestIdentity(manifestJson)),
            Text("@id", batchId)))
        {
            await identity.ExecuteNonQueryAsync(ct);
        }

        if (existing >= itemCount)
        {
            return;
        }

        var items = ParseManifest(manifestJson, itemCount);
        var unproven = false;
        for (var index = 0; index < itemCount; index++)
        {
            var proven = items.TryGetValue(index, out var item);
            unproven |= !proven;
            await using var insert = Command(db, tx,
                """
                INSERT INTO manual_transfer_batch_slots
                    (batch_id, batch_index, file_name, size_bytes, content_hash, state, state_revision, updated_at_utc)
                VALUES (@batch, @index, @name, @size, @hash, @state,
                        (SELECT b.manifest_revision FROM manual_transfer_batches b WHERE b.id = @batch), @now)
                ON CONFLICT(batch_id, batch_index) DO NOTHING;
                """,
                Text("@batch", batchId),
                Number("@index", index),
                Text("@name", proven ? item.FileName : null),
                Number("@size", proven ? item.SizeBytes : null),
                Text("@hash", proven ? item.ContentHash : null),
                Text("@state", proven ? "reserved" : "legacy_unavailable"),
                Text("@now", Stamp(now)));
            await insert.ExecuteNonQueryAsync(ct);
        }

        if (unproven)
        {
            await using var notice = Command(db, tx,
                "UPDATE manual_transfer_batches SET legacy_notice_pending = 1 WHERE id = @id;",
                Text("@id", batchId));
            await notice.ExecuteNonQueryAsync(ct);
        }
    }

    internal static async Task BumpManifestRevisionAsync(
        DbConnection db,
        DbTransaction? tx,
        string batchId,
        CancellationToken ct)
    {
        await using var bump = Command(db, tx,
            "UPDATE manual_transfer_batches SET manifest_revision = manifest_revision + 1 WHERE id = @id;",
            Text("@id", batchId));
        await bump.ExecuteNonQueryAsync(ct);
    }

    private static string ManifestIdentity(string manifestJson) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(manifestJson))).ToLowerInvariant();

    /// <summary>
    /// Manifest items by index, each index proven at most once and inside 0..count-1 with a
    /// file name, a non-negative size and a content hash; anything else is left out.
    /// </summary>
    private static Dictionary<int, (string FileName, long SizeBytes, string ContentHash)> ParseManifest(
        string manifestJson,
        int itemCount)
    {
        var items = new Dictionary<int, (string, long, string)>();
        var repeated = new HashSet<int>();
        try
        {
            using var document = JsonDocument.Parse(manifestJson);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return items;
            }

            foreach (var element in document.RootElement.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Object
                    || !TryGet(element, "index", out var indexElement)
                    || !indexElement.TryGetInt32(out var index)
                    || index < 0 || index >= itemCount
                    || !TryGet(element, "fileName", out var nameElement)
                    || nameElement.ValueKind != JsonValueKind.String
                    || string.IsNullOrEmpty(nameElement.GetString())
                    || !TryGet(element, "sizeBytes", out var sizeElement)
                    || !sizeElement.TryGetInt64(out var size) || size < 0
                    || !TryGet(element, "contentHash", out var hashElement)
                    || hashElement.ValueKind != JsonValueKind.String
                    || string.IsNullOrEmpty(hashElement.GetString()))
                {
                    continue;
                }

                if (!items.TryAdd(index, (nameElement.GetString()!, size, hashElement.GetString()!)))
                {
                    repeated.Add(index);
                }
            }
        }
        catch (JsonException)
        {
            return items;
        }

        foreach (var index in repeated)
        {
            items.Remove(index);
        }

        return items;
    }

    private static bool TryGet(JsonElement element, string name, out JsonElement value)
    {
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }
}
