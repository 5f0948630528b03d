/*
 * Creates the durable upload reservation ledger and its gate in one DDL batch that UpAsync runs.
 * Every statement is guarded by IF NOT EXISTS or ON CONFLICT DO NOTHING, so a second run leaves
 * the tables, the indexes and the gate row as they were. Migration112 depends on this, since it
 * runs this UpAsync again. DownAsync does nothing.
 */
namespace VellaTor.Server.Migrations;

using System.Data.Common;
using VellaTor.Server.Data;

/// <summary>
/// Adds the durable quota/capacity reservation ledger for staged physical uploads.
/// </summary>
public sealed class Migration101_DurableUploadReservations : IMigration
{
    public int Version => 101;
    public string Description => "Durable staged upload quota and physical capacity reservations";

    public async Task UpAsync(DbConnection db)
    {
        await using var command = db.CreateCommand();
        // The gate table holds a single row seeded as id 1 with generation 0. Reservations are
        // keyed by scope and operation id, and CHECK constraints keep the four byte counts
        // non-negative and limit status to the four listed values.
        command.CommandText = DbDialect.Ddl(@"
CREATE TABLE IF NOT EXISTS durable_upload_reservation_gate (
    id INTEGER PRIMARY KEY,
    generation INTEGER NOT NULL
);
INSERT INTO durable_upload_reservation_gate(id, generation)
    VALUES(1, 0) ON CONFLICT(id) DO NOTHING;

CREATE TABLE IF NOT EXISTS durable_upload_reservations (
    scope TEXT NOT NULL,
    operation_id TEXT NOT NULL,
    user_id TEXT NOT NULL,
    fingerprint TEXT NOT NULL,
    reserved_user_bytes INTEGER NOT NULL CHECK(reserved_user_bytes >= 0),
    reserved_global_bytes INTEGER NOT NULL CHECK(reserved_global_bytes >= 0),
    user_hold_bytes INTEGER NOT NULL CHECK(user_hold_bytes >= 0),
    global_hold_bytes INTEGER NOT NULL CHECK(global_hold_bytes >= 0),
    status TEXT NOT NULL CHECK(status IN ('active', 'finalizing', 'cleanup_pending', 'released')),
    expires_at_utc TEXT NOT NULL,
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    released_at_utc TEXT NULL,
    PRIMARY KEY(scope, operation_id)
);
CREATE INDEX IF NOT EXISTS idx_durable_upload_reservations_user_status
    ON durable_upload_reservations(user_id, status);
CREATE INDEX IF NOT EXISTS idx_durable_upload_reservations_expiry
    ON durable_upload_reservations(status, expires_at_utc);");
        await command.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
