using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Durable downgrade decisions. A lowered cap cannot appear on its local date: the client either
/// proves the current roster fits or records this pending instruction and returns to full access
/// until the next period boundary.
/// </summary>
public sealed class Migration057_PaddlePlanChanges : IMigration
{
    public int Version => 57;
    public string Description => "Capacity-safe scheduled Paddle plan changes";

    /// <summary>
    /// The partial unique index allows at most one pending change per user. Completed or failed
    /// rows do not count, so history can pile up while a second pending insert fails.
    /// </summary>
    public async Task UpAsync(DbConnection db)
    {
        await using var command = db.CreateCommand();
        // Every row needs next_attempt_at_utc, and attempt_count starts at 0. The due index on
        // (status, next_attempt_at_utc) serves a scan for pending rows whose next attempt time has
        // passed.
        command.CommandText = DbDialect.Ddl("""
            CREATE TABLE IF NOT EXISTS paddle_plan_changes (
                id TEXT PRIMARY KEY,
                user_id TEXT NOT NULL,
                subscription_id TEXT NOT NULL,
                target_plan_id TEXT NOT NULL,
                target_billing_period TEXT NOT NULL,
                target_price_id TEXT NOT NULL,
                effective_at_utc TEXT NOT NULL,
                status TEXT NOT NULL,
                attempt_count INTEGER NOT NULL DEFAULT 0,
                next_attempt_at_utc TEXT NOT NULL,
                created_at_utc TEXT NOT NULL,
                updated_at_utc TEXT NOT NULL,
                failure TEXT NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS idx_paddle_plan_changes_pending_user
                ON paddle_plan_changes(user_id) WHERE status = 'pending';
            CREATE INDEX IF NOT EXISTS idx_paddle_plan_changes_due
                ON paddle_plan_changes(status, next_attempt_at_utc);
            """);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Down is a no-op, so scheduled changes survive a rollback.
    /// </summary>
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
