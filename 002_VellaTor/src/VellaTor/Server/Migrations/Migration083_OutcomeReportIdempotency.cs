using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Rebuilds diagnostic_reports so its primary key is device, report id and sequence.
/// </summary>
public sealed class Migration083_OutcomeReportIdempotency : IMigration
{
    public int Version => 83;
    public string Description => "Key outcome reports by producer stream and sequence";

    public async Task UpAsync(System.Data.Common.DbConnection db)
    {
        // Migration 082 could already be committed without this constraint on
        // a local/deployed database.  The table rebuild is idempotent and
        // preserves diagnostic rows written through an old upgraded service.
        if (!await DbDialect.TableExistsAsync(db, "diagnostic_reports"))
            return;

        await using var cmd = db.CreateCommand();
        // Duplicates under the new key keep only the latest received row; ties in received time
        // are picked arbitrarily.
        cmd.CommandText = DbDialect.Ddl("""
-- A failed/retried invocation must not be blocked by a leftover staging table.
DROP TABLE IF EXISTS diagnostic_reports_r83;
CREATE TABLE diagnostic_reports_r83 (
    report_id              TEXT NOT NULL,
    episode_id             TEXT NOT NULL,
    user_id                TEXT NOT NULL,
    device_id              TEXT NOT NULL,
    report_sequence        INTEGER NOT NULL,
    occurred_at_utc        TEXT NOT NULL,
    payload_json           TEXT NOT NULL,
    received_at_utc        TEXT NOT NULL,
    PRIMARY KEY (device_id, report_id, report_sequence)
);
INSERT INTO diagnostic_reports_r83(
    report_id, episode_id, user_id, device_id, report_sequence,
    occurred_at_utc, payload_json, received_at_utc)
SELECT report_id, episode_id, user_id, device_id, report_sequence,
       occurred_at_utc, payload_json, received_at_utc
FROM (
    SELECT report_id, episode_id, user_id, device_id, report_sequence,
           occurred_at_utc, payload_json, received_at_utc,
           ROW_NUMBER() OVER (
               PARTITION BY device_id, report_id, report_sequence
               ORDER BY received_at_utc DESC) AS rn
    FROM diagnostic_reports
) ranked
WHERE rn = 1;
DROP TABLE diagnostic_reports;
ALTER TABLE diagnostic_reports_r83 RENAME TO diagnostic_reports;
CREATE INDEX idx_diagnostic_reports_episode
    ON diagnostic_reports(episode_id, received_at_utc);
""");
        await cmd.ExecuteNonQueryAsync();
    }

    // Reintroducing the defect would require arbitrarily discarding one of two
    // finalized producer generations.  Treat this repair as roll-forward only.
    public Task DownAsync(System.Data.Common.DbConnection db) => Task.CompletedTask;
}
