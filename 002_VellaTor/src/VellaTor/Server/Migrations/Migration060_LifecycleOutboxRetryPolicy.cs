using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Adds durable retry scheduling and terminal observability to the singleton lifecycle outbox.
/// Existing delivered rows and the current singleton policy remain untouched: when a mail service
/// is configured, the first dispatch has preserved immediate behavior; retry classification and
/// backoff apply only to a later failure.
/// </summary>
public sealed class Migration060_LifecycleOutboxRetryPolicy : IMigration
{
    public int Version => 60;
    public string Description => "Lifecycle outbox retry scheduling and terminal failure tracking";

    /// <summary>
    /// Columns are added before the backfill and the index that use them. attempt_count defaults to
    /// 0, so existing rows read as never retried.
    /// </summary>
    public async Task UpAsync(DbConnection db)
    {
        await MigrationRunner.AddColumnIfMissingAsync(
            db, "lifecycle_event_outbox", "attempt_count", "INTEGER NOT NULL DEFAULT 0");
        await MigrationRunner.AddColumnIfMissingAsync(
            db, "lifecycle_event_outbox", "next_attempt_at_utc", "TEXT NULL");

        await using (var backfill = db.CreateCommand())
        {
            // Only failed rows without a schedule get one, copied from their last attempt time, so
            // they come due at once. Delivered rows keep NULL and are never rescheduled.
            backfill.CommandText = """
                UPDATE lifecycle_event_outbox
                SET next_attempt_at_utc = attempted_at_utc
                WHERE delivery_status = 'failed'
                  AND next_attempt_at_utc IS NULL;
                """;
            await backfill.ExecuteNonQueryAsync();
        }

        await using var index = db.CreateCommand();
        // The index is ordered to match a retry scan: status, then due time, then attempt count.
        index.CommandText = DbDialect.Ddl("""
            CREATE INDEX IF NOT EXISTS idx_lifecycle_outbox_retry
                ON lifecycle_event_outbox(delivery_status, next_attempt_at_utc, attempt_count);
            """);
        await index.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
