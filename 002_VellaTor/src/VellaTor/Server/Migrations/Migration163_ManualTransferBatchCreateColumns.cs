namespace VellaTor.Server.Migrations;

/// <summary>
/// Migration 163 — the columns <c>POST /manual-transfer-batches</c> writes beside the v87 table:
/// the normalized items hash a replay is compared by, the sender's idempotency key, and the
/// preparing batch's update, sender-heartbeat and reservation times.
/// </summary>
public sealed class Migration163_ManualTransferBatchCreateColumns : IMigration
{
    public int Version => 163;
    public string Description => "manual-transfer batch items hash, idempotency key and reservation times";

    public async Task UpAsync(System.Data.Common.DbConnection db)
    {
        // Older rows keep NULL: their replay check then finds no matching hash and answers 409
        // with the stored batch, as for any changed request.
        await MigrationRunner.AddColumnIfMissingAsync(db, "manual_transfer_batches", "items_hash", "TEXT NULL");
        await MigrationRunner.AddColumnIfMissingAsync(db, "manual_transfer_batches", "idempotency_key", "TEXT NULL");
        await MigrationRunner.AddColumnIfMissingAsync(db, "manual_transfer_batches", "updated_at_utc", "TEXT NULL");
        await MigrationRunner.AddColumnIfMissingAsync(db, "manual_transfer_batches", "sender_last_seen_utc", "TEXT NULL");
        await MigrationRunner.AddColumnIfMissingAsync(db, "manual_transfer_batches", "reserved_until_utc", "TEXT NULL");
    }

    public Task DownAsync(System.Data.Common.DbConnection db)
    {
        return Task.CompletedTask;
    }
}
