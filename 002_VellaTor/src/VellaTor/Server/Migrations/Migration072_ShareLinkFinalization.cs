/*
 * Creates the share_link_finalizations table and its two indexes in one command. Each row is keyed
 * by user, route and idempotency key, so one key on one route holds at most one finalization row
 * for a user. link_id is also unique on its own. The status index leads with status and then
 * created_at_utc, so lookups by state can read rows in creation order.
 */
using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

public sealed class Migration072_ShareLinkFinalization : IMigration
{
    public int Version => 72;
    public string Description => "Durable share-link finalization identity and replay state";

    public async Task UpAsync(DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        // IF NOT EXISTS on the table and on both indexes lets the batch run again without error
        // where they already exist; a table that already exists with another shape is left as it
        // is.
        cmd.CommandText = DbDialect.Ddl("""
            CREATE TABLE IF NOT EXISTS share_link_finalizations (
                user_id TEXT NOT NULL,
                route TEXT NOT NULL,
                idempotency_key TEXT NOT NULL,
                fingerprint TEXT NOT NULL,
                attempt_id TEXT NOT NULL,
                status TEXT NOT NULL,
                link_id TEXT NOT NULL UNIQUE,
                stored_file_name TEXT NOT NULL,
                device_id TEXT NOT NULL,
                original_file_name TEXT NOT NULL,
                size_bytes INTEGER NOT NULL,
                content_hash TEXT NOT NULL,
                max_downloads INTEGER NULL,
                recipient_email TEXT NULL,
                expires_in_hours INTEGER NOT NULL,
                token_key_version TEXT NOT NULL,
                created_at_utc TEXT NULL,
                expires_at_utc TEXT NULL,
                last_error TEXT NULL,
                PRIMARY KEY (user_id, route, idempotency_key)
            );
            CREATE INDEX IF NOT EXISTS idx_share_link_finalizations_status
                ON share_link_finalizations(status, created_at_utc);
            CREATE INDEX IF NOT EXISTS idx_share_link_finalizations_link
                ON share_link_finalizations(link_id);
        """);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// DownAsync does nothing, so stepping below version 72 keeps the table and its rows.
    /// </summary>
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
