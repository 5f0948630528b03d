/*
 * Adds delivery-evidence columns to manual_transfer_batch_slots, creates the contact-batch,
 * recovery and lookup tables, then runs backfills in a fixed order. It records the transfer ids in
 * manual_batch_blob_deletions before the slot backfill and the Migration105 table step, reads them
 * again afterwards, and passes only the ids that newly appeared to Migration105's legacy import.
 * It then labels delivered slots that have no verified receipt, copies envelope digests in from
 * manual_transfer_e2e, and backfills the recovery store last.
 */
using System.Data.Common;
using Npgsql;
using VellaTor.Server.Data;
using VellaTor.Server.Transfers;
namespace VellaTor.Server.Migrations;
public sealed class Migration116_ManualContactBatches : IMigration
{
    public int Version => 116;
    public string Description => "Retained batch recovery and isolated encrypted contact batch lifecycle";
    public async Task UpAsync(DbConnection db)
    {
        // These columns must exist before the marker UPDATE below writes delivery_evidence and
        // envelope_digest. The NOT NULL DEFAULT 'none' gives every existing slot 'none' until that
        // UPDATE relabels some of them.
        await MigrationRunner.AddColumnIfMissingAsync(db, "manual_transfer_batch_slots", "receipt_verified_at", "TEXT NULL");
        await MigrationRunner.AddColumnIfMissingAsync(db, "manual_transfer_batch_slots", "receipt_digest", "TEXT NULL");
        await MigrationRunner.AddColumnIfMissingAsync(db, "manual_transfer_batch_slots", "delivery_evidence", "TEXT NOT NULL DEFAULT 'none'");
        await MigrationRunner.AddColumnIfMissingAsync(db, "manual_transfer_batch_slots", "envelope_digest", "TEXT NULL");
        // Every statement in the DDL uses IF NOT EXISTS, so a database that already has these
        // tables or indexes keeps them unchanged.
        await CreateTablesAsync(db);
        // Ids already queued for blob deletion are read before the slot backfill and the
        // Migration105 step, so only the ids those steps add are handed to the legacy import.
        var legacyQueuedBefore = await LegacyDeletionTransferIdsAsync(db);
        await ManualTransferBatchSlotStore.BackfillAsync(db);
        await Migration105_RelayPayloadDeletionReceipts.CreateAsync(db);
        // This is an ordinal set difference. If the table held {a} before and holds {a, b, c} now,
        // imported is [b, c]; if nothing was added, imported is an empty array.
        var imported = (await LegacyDeletionTransferIdsAsync(db))
            .Except(legacyQueuedBefore, StringComparer.Ordinal).ToArray();
        await Migration105_RelayPayloadDeletionReceipts.ImportLegacyAsync(db, imported);
        // Both statements run in one command. The first relabels delivered slots that have no
        // verified receipt. The second copies the digest from the matching manual_transfer_e2e
        // row, and a slot with no such row keeps NULL because the scalar subquery returns NULL.
        // Slots that already have a digest are left alone.
        await using var markers = db.CreateCommand();
        markers.CommandText = """
UPDATE manual_transfer_batch_slots SET delivery_evidence='legacy-state-only'
    WHERE state='delivered' AND receipt_verified_at IS NULL;
UPDATE manual_transfer_batch_slots SET envelope_digest=(
    SELECT e.envelope_digest FROM manual_transfer_e2e e WHERE e.transfer_id=manual_transfer_batch_slots.transfer_id)
    WHERE envelope_digest IS NULL;
""";
        await markers.ExecuteNonQueryAsync();
        // This step runs last, once slot evidence labels and digests are set.
        await ManualTransferBatchRecoveryStore.BackfillAsync(db);
    }
    /// <summary>
    /// Collects every transfer_id in manual_batch_blob_deletions into an ordinal, case-sensitive
    /// set, so an id that appears more than once counts once.
    /// </summary>
    private static async Task<HashSet<string>> LegacyDeletionTransferIdsAsync(DbConnection db)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        await using var command = db.CreateCommand();
        command.CommandText = "SELECT transfer_id FROM manual_batch_blob_deletions;";
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) ids.Add(reader.GetString(0));
        return ids;
    }
    internal static async Task CreateTablesAsync(DbConnection db)
    {
await using var command = db.CreateCommand();
// Creates seven tables. item_count must be between 2 and 100. Deleting a contact batch cascades to
// its slots, and deleting a slot cascades to its envelope. A sender device's client_batch_id and
// client_transfer_id each map to exactly one row. A permission generation row keys an owner pair
// with owner_low strictly below owner_high and a generation above zero, so each pair is stored
// only once.
command.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS manual_batch_sender_recovery (
    owner_user_id TEXT NOT NULL, sender_device_id TEXT NOT NULL, client_batch_id TEXT NOT NULL,
    batch_id TEXT NOT NULL, immutable_fingerprint TEXT NOT NULL, original_count INTEGER NOT NULL,
    retain_until TEXT NOT NULL, revision INTEGER NOT NULL, snapshot_json TEXT NOT NULL,
    payload_names_json TEXT NOT NULL DEFAULT '[]',
    PRIMARY KEY(owner_user_id,sender_device_id,client_batch_id),
    UNIQUE(owner_user_id,sender_device_id,batch_id)
);
CREATE INDEX IF NOT EXISTS idx_manual_batch_recovery_retention ON manual_batch_sender_recovery(retain_until);
CREATE TABLE IF NOT EXISTS manual_contact_batches (
    batch_id TEXT PRIMARY KEY, sender_user_id TEXT NOT NULL, sender_device_id TEXT NOT NULL,
    recipient_user_id TEXT NOT NULL, client_batch_id TEXT NOT NULL, relay TEXT NOT NULL,
    sender_participant TEXT NOT NULL, recipient_participant TEXT NOT NULL,
    sender_root_hash TEXT NOT NULL, recipient_root_hash TEXT NOT NULL,
    sender_epoch INTEGER NOT NULL, recipient_epoch INTEGER NOT NULL,
    permission_generation INTEGER NOT NULL, selection_identity TEXT NOT NULL, manifest_identity TEXT NOT NULL,
    selection_json TEXT NOT NULL, admission_json TEXT NOT NULL,
    item_count INTEGER NOT NULL CHECK(item_count BETWEEN 2 AND 100), total_wire_bytes INTEGER NOT NULL,
    status TEXT NOT NULL, revision INTEGER NOT NULL DEFAULT 1,
    created_at_utc TEXT NOT NULL, expires_at_utc TEXT NOT NULL, offered_at_utc TEXT NULL,
    accepted_at_utc TEXT NULL, claim_id TEXT NULL, claimant_device_id TEXT NULL,
    claim_attempt_id TEXT NULL, claim_json TEXT NULL,
    UNIQUE(sender_user_id,sender_device_id,client_batch_id)
);
CREATE INDEX IF NOT EXISTS idx_manual_contact_batch_offers ON manual_contact_batches(recipient_user_id,status,batch_id);
CREATE INDEX IF NOT EXISTS idx_manual_contact_batch_expiry ON manual_contact_batches(expires_at_utc,status);
CREATE TABLE IF NOT EXISTS manual_contact_batch_slots (
    batch_id TEXT NOT NULL REFERENCES manual_contact_batches(batch_id) ON DELETE CASCADE,
    item_index INTEGER NOT NULL, transfer_id TEXT NOT NULL UNIQUE, client_transfer_id TEXT NOT NULL,
    sender_user_id TEXT NOT NULL, sender_device_id TEXT NOT NULL,
    file_name TEXT NOT NULL, wire_length INTEGER NOT NULL, wire_hash TEXT NOT NULL,
    envelope_digest TEXT NOT NULL, state TEXT NOT NULL, state_revision INTEGER NOT NULL DEFAULT 1,
    blob_name TEXT NULL, receipt_verified_at TEXT NULL, receipt_digest TEXT NULL,
    delivery_evidence TEXT NOT NULL DEFAULT 'none',
    PRIMARY KEY(batch_id,item_index), UNIQUE(sender_user_id,sender_device_id,client_transfer_id)
);
CREATE TABLE IF NOT EXISTS manual_contact_batch_envelopes (
    batch_id TEXT NOT NULL, item_index INTEGER NOT NULL, envelope_json TEXT NOT NULL,
    PRIMARY KEY(batch_id,item_index),
    FOREIGN KEY(batch_id,item_index) REFERENCES manual_contact_batch_slots(batch_id,item_index) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS manual_contact_batch_capabilities (
    owner_user_id TEXT NOT NULL, device_id TEXT NOT NULL, root_hash TEXT NOT NULL, root_epoch INTEGER NOT NULL,
    device_revision INTEGER NOT NULL, registration_json TEXT NOT NULL,
    seen_at INTEGER NOT NULL, expires_at INTEGER NOT NULL,
    PRIMARY KEY(owner_user_id,device_id)
);
CREATE INDEX IF NOT EXISTS idx_manual_contact_batch_capability_fresh ON manual_contact_batch_capabilities(owner_user_id,expires_at);
CREATE TABLE IF NOT EXISTS manual_contact_permission_generations (
    owner_low TEXT NOT NULL, owner_high TEXT NOT NULL, generation INTEGER NOT NULL DEFAULT 1,
    PRIMARY KEY(owner_low,owner_high), CHECK(owner_low < owner_high), CHECK(generation > 0)
);
CREATE TABLE IF NOT EXISTS manual_contact_batch_lookup (
    owner_user_id TEXT NOT NULL, sender_device_id TEXT NOT NULL, client_batch_id TEXT NOT NULL,
    batch_id TEXT NOT NULL, retain_until TEXT NOT NULL, revision INTEGER NOT NULL, snapshot_json TEXT NOT NULL,
    PRIMARY KEY(owner_user_id,sender_device_id,client_batch_id), UNIQUE(owner_user_id,sender_device_id,batch_id)
);
CREATE INDEX IF NOT EXISTS idx_manual_contact_batch_lookup_retention ON manual_contact_batch_lookup(retain_until);");
await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Rollback does nothing: the columns, tables and backfilled values all remain.
    /// </summary>
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
