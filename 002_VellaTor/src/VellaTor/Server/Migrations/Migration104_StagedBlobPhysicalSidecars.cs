/*
 * Creates the physical sidecar table for staged blobs, with one row per blob name holding its
 * record id, an optional user, a non-negative size and a nullable deletion time. The index on user
 * and deleted_at_utc covers per-user lookups of live or deleted sidecars, and rerunning the batch
 * changes nothing.
 */
namespace VellaTor.Server.Migrations;

using System.Data.Common;
using VellaTor.Server.Data;

public sealed class Migration104_StagedBlobPhysicalSidecars : IMigration
{
    public int Version => 104;
    public string Description => "Physical relay accounting for staged sidecar blobs";

    public async Task UpAsync(DbConnection db)
    {
        await using var command = db.CreateCommand();
        command.CommandText = DbDialect.Ddl(@"
CREATE TABLE IF NOT EXISTS staged_blob_physical_sidecars (
    blob_name TEXT PRIMARY KEY,
    record_id TEXT NOT NULL,
    user_id TEXT NULL,
    size_bytes INTEGER NOT NULL CHECK(size_bytes >= 0),
    deleted_at_utc TEXT NULL,
    created_at_utc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_staged_blob_physical_sidecars_user
    ON staged_blob_physical_sidecars(user_id, deleted_at_utc);");
        await command.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
