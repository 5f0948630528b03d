/*
 * Creates the tables for diagnostic episodes and per-device diagnostic reports, then adds three
 * nullable consent and capability columns to devices where each is missing. Tables and indexes use
 * IF NOT EXISTS, and the column step checks each column first, so a rerun after a partial failure
 * adds only what is absent. DownAsync drops the two tables and their indexes but not the added
 * device columns.
 */
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

public sealed class Migration082_OperationOutcomes : IMigration
{
    public int Version => 82;
    public string Description => "Persist bounded operation outcome diagnostics and per-device consent";

    public async Task UpAsync(System.Data.Common.DbConnection db)
    {
        // The unique identity index includes user_id, so the same operation id reported under
        // different accounts creates separate episodes. The reports key (device_id, report_id,
        // report_sequence) makes a redelivered report from the same device collide with the stored
        // row.
        await using (var cmd = db.CreateCommand())
        {
            // Account-owned episode identity protects correlation ids from
            // identifying or overwriting another account's diagnostics.
            cmd.CommandText = DbDialect.Ddl(
                """
CREATE TABLE IF NOT EXISTS diagnostic_episodes (
    episode_id             TEXT PRIMARY KEY,
    user_id                TEXT NOT NULL,
    operation_id           TEXT NOT NULL,
    operation_kind         TEXT NOT NULL,
    recipient_ref          TEXT,
    folder_epoch           TEXT,
    operation_generation   INTEGER,
    first_seen_at_utc      TEXT NOT NULL,
    last_seen_at_utc       TEXT NOT NULL,
    last_report_sequence  INTEGER NOT NULL,
    report_count           INTEGER NOT NULL DEFAULT 0,
    last_stage             TEXT NOT NULL,
    outcome                TEXT NOT NULL,
    reason_code            TEXT,
    summary_only           INTEGER NOT NULL DEFAULT 0,
    detector_code          TEXT,
    updated_at_utc         TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS idx_diagnostic_episodes_identity
    ON diagnostic_episodes(user_id, operation_id, recipient_ref, folder_epoch, operation_generation);
CREATE INDEX IF NOT EXISTS idx_diagnostic_episodes_updated
    ON diagnostic_episodes(updated_at_utc);
CREATE TABLE IF NOT EXISTS diagnostic_reports (
    report_id              TEXT NOT NULL,
    episode_id             TEXT NOT NULL,
    user_id                TEXT NOT NULL,
    device_id              TEXT NOT NULL,
    report_sequence        INTEGER NOT NULL,
    occurred_at_utc        TEXT NOT NULL,
    payload_json            TEXT NOT NULL,
    received_at_utc        TEXT NOT NULL,
    -- A report stream may contain several stages.  The stream id binds
    -- those stages to one episode; the sequence is the idempotency key
    -- for one delivery within that stream.
    PRIMARY KEY (device_id, report_id, report_sequence)
);
CREATE INDEX IF NOT EXISTS idx_diagnostic_reports_episode
    ON diagnostic_reports(episode_id, received_at_utc);
""");
            await cmd.ExecuteNonQueryAsync();

            // The per-device consent columns start empty, so an upgrade never
            // enables diagnostics on its own.
            foreach (var (name, sqlType) in new[] {
                ("diagnostic_consent_scope",    "TEXT"),
                ("diagnostic_consent_granted_at_utc", "TEXT"),
                ("diagnostic_capabilities",     "TEXT"),
            })
            {
                // Checking each column on its own lets a run that stopped partway resume without a
                // duplicate-column error.
                if (await DbDialect.ColumnExistsAsync(db, "devices", name)) continue;
                await using var alter = db.CreateCommand();
                // The name and type come only from the fixed array above and are interpolated
                // directly into the DDL.
                alter.CommandText = DbDialect.Ddl($"ALTER TABLE devices ADD COLUMN {name} {sqlType};");
                await alter.ExecuteNonQueryAsync();
            }
        }
    }

    /// <summary>
    /// Leaves the three device columns added by UpAsync in place.
    /// </summary>
    public async Task DownAsync(System.Data.Common.DbConnection db)
    {
        using var cmd = db.CreateCommand();
        // Indexes are dropped before their tables, and IF EXISTS keeps a repeated rollback from
        // failing.
        cmd.CommandText = DbDialect.Ddl("""
DROP INDEX IF EXISTS idx_diagnostic_reports_episode;
DROP TABLE IF EXISTS diagnostic_reports;
DROP INDEX IF EXISTS idx_diagnostic_episodes_updated;
DROP INDEX IF EXISTS idx_diagnostic_episodes_identity;
DROP TABLE IF EXISTS diagnostic_episodes;
""");
        await cmd.ExecuteNonQueryAsync();
    }
}
