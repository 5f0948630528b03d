/*
 * Adds a nullable created_at_utc column to clipboard_publish_idempotency, stamps every row that
 * lacks it, and indexes (user_id, created_at_utc) so each user's rows can be read in creation
 * order.
 */
using System.Data.Common;
using VellaTor.Core.Data;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

public sealed class Migration076_ClipboardIdempotencyRetentionBound : IMigration
{
    public int Version => 76;
    public string Description =>
        "Bound clipboard publish idempotency tombstone retention";

    public async Task UpAsync(DbConnection db)
    {
        await MigrationRunner.AddColumnIfMissingAsync(db,
            "clipboard_publish_idempotency", "created_at_utc", "TEXT NULL");
        await using (var backfill = db.CreateCommand())
        {
            backfill.CommandText = DbDialect.Ddl("""
                UPDATE clipboard_publish_idempotency
                SET created_at_utc = @created_at_utc
                WHERE created_at_utc IS NULL;
            """);
            // Existing rows get the time at which the migration ran, as round-trip "O" text. Rows
            // created before the upgrade therefore look as new as the upgrade. The WHERE clause
            // leaves values that are already set alone on a rerun.
            backfill.AddParam("@created_at_utc",
                DateTimeOffset.UtcNow.ToString("O"));
            await backfill.ExecuteNonQueryAsync();
        }

        await using var index = db.CreateCommand();
        index.CommandText = DbDialect.Ddl("""
            CREATE INDEX IF NOT EXISTS idx_clipboard_publish_idempotency_created
                ON clipboard_publish_idempotency(user_id, created_at_utc);
        """);
        await index.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
