/*
 * Adds manual transfer batching: a batch-support flag and timestamp on devices, nullable batch id
 * and position on manual_transfers, and a batch table with indexes for receiver and sender
 * lookups. Down leaves the schema unchanged.
 */
namespace VellaTor.Server.Migrations;

public sealed class Migration087_ManualTransferBatches : IMigration
{
    public int Version => 87;
    public string Description => "Add committed manual-transfer batches and receiver capability";

    public async Task UpAsync(System.Data.Common.DbConnection db)
    {
        // The DEFAULT 0 gives every existing device the value 0 for this flag.
        await MigrationRunner.AddColumnIfMissingAsync(db, "devices", "manual_transfer_batch_supported", "INTEGER NOT NULL DEFAULT 0");
        await MigrationRunner.AddColumnIfMissingAsync(db, "devices", "manual_transfer_batch_seen_at_utc", "TEXT NULL");
        // Both batch columns are nullable, so transfers that predate batching keep NULL in each.
        await MigrationRunner.AddColumnIfMissingAsync(db, "manual_transfers", "batch_id", "TEXT NULL");
        await MigrationRunner.AddColumnIfMissingAsync(db, "manual_transfers", "batch_index", "INTEGER NULL");
        await using var cmd = db.CreateCommand();
        // A batch holds between 2 and 100 items. A sender that reuses a client_batch_id gets a
        // UNIQUE violation instead of a second row. The partial unique index lets each position
        // exist only once per batch, and rows with a NULL batch_id fall outside the index
        // entirely.
        cmd.CommandText = VellaTor.Server.Data.DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS manual_transfer_batches (
    id                 TEXT PRIMARY KEY,
    client_batch_id    TEXT NOT NULL,
    sender_device_id   TEXT NOT NULL,
    receiver_device_id TEXT NOT NULL,
    user_id            TEXT NOT NULL,
    item_count         INTEGER NOT NULL,
    total_size_bytes   INTEGER NOT NULL,
    manifest_json      TEXT NOT NULL,
    status             TEXT NOT NULL,
    created_at_utc     TEXT NOT NULL,
    committed_at_utc   TEXT,
    expires_at_utc     TEXT NOT NULL,
    CHECK (item_count BETWEEN 2 AND 100),
    CHECK (total_size_bytes > 0),
    CHECK (status IN ('preparing', 'committed', 'cancelled', 'expired')),
    UNIQUE (sender_device_id, client_batch_id)
);

CREATE UNIQUE INDEX IF NOT EXISTS idx_manual_transfer_batch_item
    ON manual_transfers(batch_id, batch_index)
    WHERE batch_id IS NOT NULL;
CREATE INDEX IF NOT EXISTS idx_manual_transfer_batches_receiver
    ON manual_transfer_batches(receiver_device_id, status, expires_at_utc);
CREATE INDEX IF NOT EXISTS idx_manual_transfer_batches_sender
    ON manual_transfer_batches(sender_device_id, created_at_utc);");
        await cmd.ExecuteNonQueryAsync();
    }

    public Task DownAsync(System.Data.Common.DbConnection db)
    {
        return Task.CompletedTask;
    }
}
