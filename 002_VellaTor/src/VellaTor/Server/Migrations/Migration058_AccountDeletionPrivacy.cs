using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Durable privacy-safe deletion work for a paid account. The job deliberately stores only the
/// immutable global identifiers required to continue retrying, never the e-mail address, and the
/// customer row receives an explicit erasure marker once PII has been removed.
/// </summary>
public sealed class Migration058_AccountDeletionPrivacy : IMigration
{
    public int Version => 58;
    public string Description => "Paid account deletion state and billing erasure markers";

    /// <summary>
    /// The column is added before the job table. Both steps check first, with the column helper and
    /// IF NOT EXISTS, so a partial earlier run can be resumed.
    /// </summary>
    public async Task UpAsync(DbConnection db)
    {
        await MigrationRunner.AddColumnIfMissingAsync(
            db, "paddle_customers", "erased_at_utc", "TEXT NULL");
        await using var command = db.CreateCommand();
        // user_id is nullable but UNIQUE, so a user has at most one deletion job. There is no
        // e-mail column. The status index orders jobs by updated_at_utc within each status.
        command.CommandText = DbDialect.Ddl("""
            CREATE TABLE IF NOT EXISTS account_deletion_jobs (
                id TEXT PRIMARY KEY,
                user_id TEXT NULL UNIQUE,
                subscription_id TEXT NULL,
                status TEXT NOT NULL,
                billing_canceled_at_utc TEXT NULL,
                failure TEXT NULL,
                created_at_utc TEXT NOT NULL,
                updated_at_utc TEXT NOT NULL,
                completed_at_utc TEXT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_account_deletion_jobs_status
                ON account_deletion_jobs(status, updated_at_utc);
            """);
        await command.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
