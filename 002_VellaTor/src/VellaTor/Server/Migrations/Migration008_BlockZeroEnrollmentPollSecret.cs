using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Block-zero F2: poll-secret binding on enrollment_pending.
///
/// Adds <c>poll_secret_hash</c> (TEXT NULL) to <c>enrollment_pending</c>. The
/// scanner extracts a <c>poll_secret</c> from the URL fragment
/// (<c>#P=&lt;32-byte b64url&gt;</c>), SHA-256s it, and presents it to
/// <c>POST /api/v1/enrollment/consume</c> alongside <c>link_secret</c>.
/// Both hashes must match the persisted hashes (compared via
/// <c>CryptographicOperations.FixedTimeEquals</c>); a confused existing device
/// — holding <c>link_secret</c> from a QR it never scanned — cannot consume
/// any pending enrollment row.
///
/// Closes Block-zero blocker A-1 (BYPASS #2) in the brief.
///
/// Migration is additive — a single <c>ALTER TABLE … ADD COLUMN</c> with the
/// <c>NULL</c> default. Idempotent: <see cref="MigrationRunner.AddColumnIfMissingAsync"/>
/// short-circuits when the column already exists, so a re-run after a host
/// restart mid-apply completes cleanly.
/// </summary>
public sealed class Migration008_BlockZeroEnrollmentPollSecret : IMigration
{
    public int Version => 8;
    public string Description =>
        "Block-zero F2: enrollment_pending.poll_secret_hash (bind consume-status poller)";

    public async Task UpAsync(DbConnection db)
    {
        // The column is nullable, so pending rows written before this migration carry no
        // poll-secret hash.
        await MigrationRunner.AddColumnIfMissingAsync(
            db, "enrollment_pending", "poll_secret_hash", "TEXT NULL");
    }

    /// <summary>
    /// Rollback is a no-op, so running Up again afterwards relies on the helper skipping the column
    /// that is already there.
    /// </summary>
    public async Task DownAsync(DbConnection db)
    {
        // Leave the column allocated on rollback to avoid data loss. Removing it
        // would also drop any in-flight enrollment poll-secret bindings.
        await Task.CompletedTask;
    }
}
