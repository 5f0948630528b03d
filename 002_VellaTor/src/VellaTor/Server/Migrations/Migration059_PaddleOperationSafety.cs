/*
 * Extends scheduled plan changes with a recorded source plan and lease columns, and backfills the
 * source plan. It then creates a per-subscription operation table and a table of subscription
 * states confirmed for each account deletion job. The column additions must run first, because the
 * backfill UPDATE references source_plan_id.
 */
using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Serializes Paddle subscription commands and preserves the exact subscription whose scheduled
/// cancellation a downgrade shadow-state operation is allowed to undo.
/// </summary>
public sealed class Migration059_PaddleOperationSafety : IMigration
{
    public int Version => 59;
    public string Description => "Paddle operation leases and account deletion cancellation evidence";

    public async Task UpAsync(DbConnection db)
    {
        await MigrationRunner.AddColumnIfMissingAsync(
            db, "paddle_plan_changes", "source_plan_id", "TEXT NULL");
        await MigrationRunner.AddColumnIfMissingAsync(
            db, "paddle_plan_changes", "lease_token", "TEXT NULL");
        await MigrationRunner.AddColumnIfMissingAsync(
            db, "paddle_plan_changes", "lease_expires_at_utc", "TEXT NULL");
        await using (var backfill = db.CreateCommand())
        {
            // Only rows with no source_plan_id are touched, so a rerun leaves filled rows alone. A
            // change whose user has plan team_10 gets team_10, while a missing user row or a NULL
            // plan falls back to free.
            backfill.CommandText = """
                UPDATE paddle_plan_changes
                SET source_plan_id = COALESCE(
                    (SELECT plan FROM users WHERE users.id = paddle_plan_changes.user_id),
                    'free')
                WHERE source_plan_id IS NULL;
                """;
            await backfill.ExecuteNonQueryAsync();
        }
        await using var command = db.CreateCommand();
        // subscription_id is the primary key of paddle_subscription_operations, so at most one
        // operation row per subscription exists at a time, and the expiry index serves lookups by
        // expires_at_utc. Confirmations hold one row per pair of job and subscription.
        command.CommandText = DbDialect.Ddl("""
            CREATE TABLE IF NOT EXISTS paddle_subscription_operations (
                subscription_id TEXT PRIMARY KEY,
                operation_id TEXT NOT NULL,
                purpose TEXT NOT NULL,
                acquired_at_utc TEXT NOT NULL,
                expires_at_utc TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_paddle_subscription_operations_expiry
                ON paddle_subscription_operations(expires_at_utc);

            CREATE TABLE IF NOT EXISTS account_deletion_subscription_confirmations (
                job_id TEXT NOT NULL,
                subscription_id TEXT NOT NULL,
                confirmed_state TEXT NOT NULL,
                confirmed_at_utc TEXT NOT NULL,
                PRIMARY KEY(job_id, subscription_id)
            );
            CREATE INDEX IF NOT EXISTS idx_account_deletion_confirmation_job
                ON account_deletion_subscription_confirmations(job_id);
            """);
        await command.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
