/*
 * Extends manual transfer batches with a manifest revision, an identity and a legacy notice flag,
 * and adds a second batch capability flag on devices. It also creates a per-position slot table
 * and a queue of blob deletions. The slot store backfill runs last, on the same connection, once
 * these tables exist. Down changes nothing.
 */
namespace VellaTor.Server.Migrations;

public sealed class Migration093_ManualTransferBatchSlots : IMigration
{
    public int Version => 93;
    public string Description => "durable full batch manifests, terminal slots and blob deletion obligations";

    public async Task UpAsync(System.Data.Common.DbConnection db)
    {
        // Existing batches start at manifest_revision 1 and legacy_notice_pending 0 from their
        // defaults.
        await MigrationRunner.AddColumnIfMissingAsync(db, "manual_transfer_batches", "manifest_revision", "INTEGER NOT NULL DEFAULT 1");
        await MigrationRunner.AddColumnIfMissingAsync(db, "manual_transfer_batches", "manifest_identity", "TEXT NULL");
        await MigrationRunner.AddColumnIfMissingAsync(db, "manual_transfer_batches", "legacy_notice_pending", "INTEGER NOT NULL DEFAULT 0");
        await MigrationRunner.AddColumnIfMissingAsync(db, "devices", "manual_transfer_batch_v2_supported", "INTEGER NOT NULL DEFAULT 0");
        await MigrationRunner.AddColumnIfMissingAsync(db, "devices", "manual_transfer_batch_v2_seen_at_utc", "TEXT NULL");

        await using var command = db.CreateCommand();
        // batch_index 0 to 99 gives one slot per item of a batch of up to 100, and deleting a
        // batch row cascades to its slots. transfer_id is UNIQUE but nullable: no two slots point
        // at the same transfer, yet several may have none. The deletion queue tracks attempts and
        // the next attempt time, and its index serves lookups by completion and next attempt.
        command.CommandText = VellaTor.Server.Data.DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS manual_transfer_batch_slots (
    batch_id TEXT NOT NULL REFERENCES manual_transfer_batches(id) ON DELETE CASCADE,
    batch_index INTEGER NOT NULL CHECK(batch_index BETWEEN 0 AND 99),
    transfer_id TEXT NULL UNIQUE,
    file_name TEXT NULL,
    size_bytes INTEGER NULL CHECK(size_bytes >= 0),
    content_hash TEXT NULL,
    state TEXT NOT NULL CHECK(state IN ('reserved','available','delivered','withdrawn','expired','storage_lost','legacy_unavailable')),
    state_revision INTEGER NOT NULL CHECK(state_revision >= 1),
    updated_at_utc TEXT NOT NULL,
    PRIMARY KEY(batch_id, batch_index)
);
CREATE INDEX IF NOT EXISTS idx_manual_batch_slots_state ON manual_transfer_batch_slots(batch_id, state);
-- Deliberately no FK: a committed deletion must survive account reset and parent retention.
CREATE TABLE IF NOT EXISTS manual_batch_blob_deletions (
    transfer_id TEXT PRIMARY KEY,
    batch_id TEXT NOT NULL,
    stored_file_name TEXT NOT NULL,
    enqueued_at_utc TEXT NOT NULL,
    completed_at_utc TEXT NULL,
    failure_reported INTEGER NOT NULL DEFAULT 0,
    attempt_count INTEGER NOT NULL DEFAULT 0,
    next_attempt_at_utc TEXT NULL
);
CREATE INDEX IF NOT EXISTS idx_manual_batch_blob_deletions_pending
    ON manual_batch_blob_deletions(completed_at_utc, next_attempt_at_utc);");
        await command.ExecuteNonQueryAsync();
        // Runs only after the command above has created the slot and deletion tables.
        await VellaTor.Server.Transfers.ManualTransferBatchSlotStore.BackfillAsync(db);
    }

    public Task DownAsync(System.Data.Common.DbConnection db) => Task.CompletedTask;
}
