using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Brief §Q3 — multi-use auth links. Three new columns on
/// <c>email_otps</c> let the same OTP row carry both signals: the
/// ROTATING 6-digit <c>code</c> (still every 5 min, single-shot first
/// claim) AND the USER-GENERATED auth link (one per user, view-distance
/// rule applies). <c>auth_id</c> and <c>link_secret_hash</c> are nullable
/// and <c>devices_enrolled</c> defaults to 0, so the existing
/// <c>POST /api/v1/auth/start</c> path (which doesn't generate a link)
/// keeps inserting rows without filling them.
///
/// Idempotent ADD COLUMN — safe to re-run on partial state per
/// project convention.
/// </summary>
public sealed class Migration011_AuthLinkMultiUse : IMigration
{
    public int Version => 11;
    public string Description =>
        "email_otps auth_id + link_secret_hash + devices_enrolled (multi-use auth links)";

    public async Task UpAsync(DbConnection db)
    {
        // auth_id and link_secret_hash are added without NOT NULL, so inserts that leave them out
        // are still accepted.
        await MigrationRunner.AddColumnIfMissingAsync(
            db, "email_otps", "auth_id", "TEXT");
        await MigrationRunner.AddColumnIfMissingAsync(
            db, "email_otps", "link_secret_hash", "TEXT");
        // devices_enrolled backfills existing rows with 0.
        await MigrationRunner.AddColumnIfMissingAsync(
            db, "email_otps", "devices_enrolled", "INTEGER NOT NULL DEFAULT 0");

        await using var cmd = db.CreateCommand();
        // The index is created after the auth_id column it covers, so that column must already
        // exist.
        cmd.CommandText = DbDialect.Ddl(
            "CREATE INDEX IF NOT EXISTS idx_email_otps_auth_id ON email_otps(auth_id);");
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Rollback drops only the index; the three added columns stay on email_otps.
    /// </summary>
    public async Task DownAsync(DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        cmd.CommandText = DbDialect.Ddl(
            "DROP INDEX IF EXISTS idx_email_otps_auth_id;");
        await cmd.ExecuteNonQueryAsync();
    }
}
