/*
 * Creates a table of relay payload deletion receipts and copies into it every pending row of
 * manual_batch_blob_deletions. UpAsync runs CreateAsync first because the import writes into the
 * new table. Both helpers are internal static, and ImportLegacyAsync can be limited to chosen
 * transfer ids.
 */
namespace VellaTor.Server.Migrations;

using System.Data.Common;
using System.Collections.Generic;
using System.Linq;
using VellaTor.Core.Data;
using VellaTor.Server.Data;

public sealed class Migration105_RelayPayloadDeletionReceipts : IMigration
{
    public int Version => 105;
    public string Description => "Durable relay payload deletion receipts";

    public async Task UpAsync(DbConnection db)
    {
        await CreateAsync(db);
        await ImportLegacyAsync(db, null);
    }

    internal static async Task CreateAsync(DbConnection db)
    {
        await using var command = db.CreateCommand();
        // size_bytes may be NULL but is never negative, and failure_reported is held to 0 or 1.
        command.CommandText = DbDialect.Ddl(@"
CREATE TABLE IF NOT EXISTS relay_payload_deletion_receipts (
    stored_file_name TEXT PRIMARY KEY,
    user_id TEXT NULL,
    size_bytes INTEGER NULL CHECK(size_bytes IS NULL OR size_bytes >= 0),
    enqueued_at_utc TEXT NOT NULL,
    completed_at_utc TEXT NULL,
    attempt_count INTEGER NOT NULL DEFAULT 0 CHECK(attempt_count >= 0),
    next_attempt_at_utc TEXT NULL,
    failure_reported INTEGER NOT NULL DEFAULT 0 CHECK(failure_reported IN (0, 1))
);
CREATE INDEX IF NOT EXISTS idx_relay_payload_deletion_receipts_user
    ON relay_payload_deletion_receipts(user_id, completed_at_utc);
CREATE INDEX IF NOT EXISTS idx_relay_payload_deletion_receipts_pending
    ON relay_payload_deletion_receipts(completed_at_utc, next_attempt_at_utc);");
        await command.ExecuteNonQueryAsync();
    }

    internal static async Task ImportLegacyAsync(
        DbConnection db,
        IReadOnlyCollection<string>? onlyTransferIds)
    {
        // A null filter becomes one pass with a null id, which imports every pending row. Ids such
        // as ["a","b"] give two passes, each adding the transfer_id filter, and an empty
        // collection runs no statement at all.
        string?[] ids = onlyTransferIds is null ? [null]
            : onlyTransferIds.Select(id => (string?)id).ToArray();
        foreach (var id in ids)
        {
            await using var command = db.CreateCommand();
            // User and size come from the transfer first, then from the batch or the batch slot.
            // Only rows with no completed_at_utc are copied, each as not completed. ON CONFLICT DO
            // NOTHING keeps a file name that was already imported, so repeated or overlapping
            // calls add no duplicates.
            command.CommandText = DbDialect.Ddl(@"INSERT INTO relay_payload_deletion_receipts
    (stored_file_name,user_id,size_bytes,enqueued_at_utc,completed_at_utc,attempt_count,next_attempt_at_utc,failure_reported)
SELECT old.stored_file_name,
       COALESCE(transfer.user_id,batch.user_id),
       COALESCE(transfer.size_bytes,slot.size_bytes),
       old.enqueued_at_utc,NULL,old.attempt_count,old.next_attempt_at_utc,old.failure_reported
FROM manual_batch_blob_deletions old
LEFT JOIN manual_transfers transfer ON transfer.id=old.transfer_id
LEFT JOIN manual_transfer_batch_slots slot
    ON slot.batch_id=old.batch_id AND slot.transfer_id=old.transfer_id
LEFT JOIN manual_transfer_batches batch ON batch.id=old.batch_id
WHERE old.completed_at_utc IS NULL
    " + (id is null ? "" : "AND old.transfer_id=@transfer_id") + @"
ON CONFLICT(stored_file_name) DO NOTHING;");
            if (id is not null) command.AddParam("@transfer_id", id);
            await command.ExecuteNonQueryAsync();
        }
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
