/*
 * Adds nullable email columns to `invites` and `share_links`, then creates `share_events` with an
 * index on `share_link_id`. `DownAsync` removes only that index and table; the added columns are
 * left in place.
 */
using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Block-zero F4/F5: share/invite delivery + telemetry scaffolding.
///
/// Per the brief §F4 + §F5:
///   F4 — invites.email nullable + share_links.recipient_email nullable
///   F5 — share_events(share_link_id, type, recipient_email, ip_hash, at_utc) +
///        index ix_share_events_link.
/// </summary>
public sealed class Migration006_BlockZeroInviteShareTelemetry : IMigration
{
    public int Version => 6;
    public string Description =>
        "Block-zero F4/F5: invites.email + share_links.recipient_email + share_events";

    public async Task UpAsync(DbConnection db)
    {
        // Both columns are nullable, so existing rows need no backfill and simply read NULL.
        await MigrationRunner.AddColumnIfMissingAsync(db, "invites", "email", "TEXT NULL");
        await MigrationRunner.AddColumnIfMissingAsync(db, "share_links", "recipient_email", "TEXT NULL");

        await using var cmd = db.CreateCommand();
        // There is no primary key, so repeated events for the same link each stay as a separate
        // row. The allowed `type` values are noted only in the SQL comment; no CHECK constraint
        // enforces them.
        cmd.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS share_events (
    share_link_id   TEXT NOT NULL,
    type            TEXT NOT NULL,   -- created|delivered|viewed|downloaded|expired
    recipient_email TEXT NULL,
    ip_hash         TEXT NULL,
    at_utc          TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS ix_share_events_link
    ON share_events(share_link_id);");
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DownAsync(DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        // The index is dropped before its table, and both drops use IF EXISTS, so a repeated
        // rollback does not fail.
        cmd.CommandText = DbDialect.Ddl(@"DROP INDEX IF EXISTS ix_share_events_link;
DROP TABLE IF EXISTS share_events;");
        await cmd.ExecuteNonQueryAsync();
    }
}
