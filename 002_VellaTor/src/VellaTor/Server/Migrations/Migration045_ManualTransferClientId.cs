/*
 * Makes sure manual_transfers exists with its indexes, then makes sure it has a client_transfer_id
 * column, and finally adds a partial unique index on the sender and that id. The steps must run in
 * this order, because the index needs the column. Every statement checks for existence first, so a
 * re-run changes nothing, and DownAsync leaves everything in place.
 */
using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

public sealed class Migration045_ManualTransferClientId : IMigration
{
    public int Version => 45;
    public string Description => "Manual transfer client idempotency key";

    public async Task UpAsync(DbConnection db)
    {
        await using (var table = db.CreateCommand())
        {
            table.CommandText = DbDialect.Ddl("""
                CREATE TABLE IF NOT EXISTS manual_transfers (
                    id                    TEXT PRIMARY KEY,
                    client_transfer_id    TEXT,
                    sender_device_id      TEXT NOT NULL,
                    sender_device_name    TEXT NOT NULL,
                    receiver_device_id    TEXT NOT NULL,
                    receiver_device_name  TEXT NOT NULL,
                    user_id               TEXT NOT NULL,
                    original_file_name    TEXT NOT NULL,
                    stored_file_name      TEXT NOT NULL,
                    size_bytes            INTEGER NOT NULL,
                    content_hash          TEXT NOT NULL,
                    status                TEXT NOT NULL DEFAULT 'pending',
                    created_at_utc        TEXT NOT NULL,
                    downloaded_at_utc     TEXT,
                    expires_at_utc        TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS idx_manual_transfers_receiver
                    ON manual_transfers(receiver_device_id, status);
                CREATE INDEX IF NOT EXISTS idx_manual_transfers_sender
                    ON manual_transfers(sender_device_id);
                CREATE INDEX IF NOT EXISTS idx_manual_transfers_expires
                    ON manual_transfers(expires_at_utc);
                """);
            await table.ExecuteNonQueryAsync();
            // CREATE TABLE IF NOT EXISTS leaves an existing table unchanged, so an older
            // manual_transfers without client_transfer_id gets the column here. On a table that
            // was just created the column is already there, and this step is skipped.
            await MigrationRunner.AddColumnIfMissingAsync(
                db,
                "manual_transfers",
                "client_transfer_id",
                "TEXT NULL");

            await using var command = db.CreateCommand();
            // The unique index covers only rows that have a client_transfer_id. If sender A sends
            // twice with id t1, the second insert fails, while any number of rows with no id are
            // allowed.
            command.CommandText = DbDialect.Ddl("""
                CREATE UNIQUE INDEX IF NOT EXISTS idx_manual_transfers_client_id
                    ON manual_transfers(sender_device_id, client_transfer_id)
                    WHERE client_transfer_id IS NOT NULL;
                """);
            await command.ExecuteNonQueryAsync();
        }
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
