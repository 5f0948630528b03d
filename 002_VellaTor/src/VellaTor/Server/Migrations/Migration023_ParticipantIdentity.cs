using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Stable participant identity + alias ledger (plan-46 Workstream 2).
///
/// 1. Adds <c>users.participant_id</c>, a server-issued opaque id
///    that's stable across the account's lifetime. Backfilled to
///    the existing user id so every user already has a stable id
///    on listing — the id column preserves continuity.
/// 2. Adds <c>participant_aliases</c>, a reconciliation table that
///    records "alias participant_id A was previously self-claimed
///    by client device X; the server now treats them as B". Mirrors
///    the relay app's <c>ParticipantMigration</c> model: when an
///    older device B re-claims its old self-generated id A via the
///    device-control channel, we mint B (or honor an explicit
///    requested_new_participant_id), insert the (A → B) row here,
///    and the listing endpoint exposes both ids so peers cache the
///    pair for the TOFU pin.
///
/// Default-fills for existing rows so SQLite + Postgres treat
/// pre-migration users the same way as post-migration users.
/// </summary>
public sealed class Migration023_ParticipantIdentity : IMigration
{
    public int Version => 23;
    public string Description => "Stable participant_id on users + participant_aliases reconciliation ledger";

    public async Task UpAsync(DbConnection db)
    {
        // Existing users get '' from the default, which the backfill below replaces with their id.
        if (!await DbDialect.ColumnExistsAsync(db, "users", "participant_id"))
        {
            await using var add = db.CreateCommand();
            add.CommandText = DbDialect.Ddl(
                "ALTER TABLE users ADD COLUMN participant_id TEXT NOT NULL DEFAULT '';");
            await add.ExecuteNonQueryAsync();
        }

        // Backfill: existing users get participant_id = id. The id
        // is already an opaque GUID, so reusing it as the new
        // identity preserves continuity for everyone already using
        // the app and gives us a clean "every user has a non-empty
        // participant_id" invariant going forward.
        await using var backfill = db.CreateCommand();
        // Only '' rows are overwritten, so reruns and ids that were already assigned stay
        // untouched.
        backfill.CommandText = DbDialect.Ddl(
            "UPDATE users SET participant_id = id WHERE participant_id = '';");
        await backfill.ExecuteNonQueryAsync();

        await using var aliases = db.CreateCommand();
        // alias_participant_id is the primary key, so each alias maps to exactly one canonical id.
        // A second insert for the same alias fails.
        aliases.CommandText = DbDialect.Ddl(@"
CREATE TABLE IF NOT EXISTS participant_aliases (
    alias_participant_id     TEXT PRIMARY KEY,
    canonical_participant_id TEXT NOT NULL,
    merged_at_utc            TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_participant_aliases_canonical
    ON participant_aliases(canonical_participant_id);");
        await aliases.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Down does nothing; the column and the alias table stay in place after a rollback.
    /// </summary>
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
