/*
 * Stamps folders.tbe_lineage_enabled_at_utc with the current UTC time when the folder's owner, or
 * a qualifying member, has a device with a lineage-support stamp. No stamp is written if an older
 * active member still has an unstamped device. Migration 158's applied date is read from
 * _schema_migrations and is the cut-off for every date test.
 */
using System.Data.Common;
using VellaTor.Core.Data;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Migration 160 — backfill folder marks for existing E2E folders.
/// </summary>
public sealed class Migration160_BackfillFolderTbeLineageMarks : IMigration
{
    public int Version => 160;

    public string Description => "mark E2E folders that may already hold v2 lineage objects";

    public async Task UpAsync(DbConnection db)
    {
        // Needs the columns from 158 and 159 and the folder_members table. Without any of them,
        // the query could not run, so nothing is stamped.
        if (!await MigrationRunner.ColumnExistsAsync(db, "folders", "tbe_lineage_enabled_at_utc")
            || !await MigrationRunner.ColumnExistsAsync(db, "devices", "tbe_lineage_supported_at_utc")
            || !await DbDialect.TableExistsAsync(db, "folder_members"))
            return;

        await using var cmd = db.CreateCommand();
        // Dates are compared as their first ten characters, so the comparisons are lexical date
        // strings. Example: if 158 ran on day D, a member removed on D still counts because of >=.
        // A member who joined on D does not block because of <. If 158's applied_at is missing, a
        // removed member still counts. The blocking checks then compare against NULL, which is
        // never true, so nothing blocks.
        cmd.CommandText =
            "UPDATE folders SET tbe_lineage_enabled_at_utc = @now\n" +
            "WHERE tbe_lineage_enabled_at_utc IS NULL\n" +
            "  AND (EXISTS (\n" +
            "          SELECT 1 FROM devices d\n" +
            "          WHERE d.user_id = folders.user_id AND d.tbe_lineage_supported_at_utc IS NOT NULL)\n" +
            "       OR EXISTS (\n" +
            "          SELECT 1 FROM folder_members fm\n" +
            "          INNER JOIN devices d ON d.user_id = fm.user_id\n" +
            "          WHERE fm.folder_id = folders.id AND d.tbe_lineage_supported_at_utc IS NOT NULL\n" +
            "            AND (fm.removed_at_utc IS NULL OR (SELECT SUBSTR(sm.applied_at, 1, 10) FROM _schema_migrations sm WHERE sm.version = 158) IS NULL\n" +
            "                 OR SUBSTR(fm.removed_at_utc, 1, 10) >= (SELECT SUBSTR(sm.applied_at, 1, 10) FROM _schema_migrations sm WHERE sm.version = 158))))\n" +
            "  AND NOT EXISTS (\n" +
            "          SELECT 1 FROM folder_members fm\n" +
            "          INNER JOIN devices d ON d.user_id = fm.user_id\n" +
            "          WHERE fm.folder_id = folders.id\n" +
            "            AND fm.status = 'active' AND fm.removed_at_utc IS NULL\n" +
            "            AND d.revoked_at_utc IS NULL AND d.tbe_lineage_supported_at_utc IS NULL\n" +
            "            AND SUBSTR(fm.joined_at_utc, 1, 10) < (SELECT SUBSTR(sm.applied_at, 1, 10) FROM _schema_migrations sm WHERE sm.version = 158)\n" +
            "            -- SR3-1: joined_at is the invite time; accepting a pending invite, or a re-add\n" +
            "            -- by a new invite, keeps it. An invite still open when 158 ran proves nothing.\n" +
            "            AND (fm.invitation_expires_at_utc IS NULL\n" +
            "                 OR SUBSTR(fm.invitation_expires_at_utc, 1, 10) < (SELECT SUBSTR(sm.applied_at, 1, 10) FROM _schema_migrations sm WHERE sm.version = 158))\n" +
            "            AND SUBSTR(d.created_at_utc, 1, 10) < (SELECT SUBSTR(sm.applied_at, 1, 10) FROM _schema_migrations sm WHERE sm.version = 158));";
        // @now is a round-trip ISO 8601 string in invariant culture. Already-stamped folders fail
        // the IS NULL test, so a re-run keeps their first stamp.
        cmd.AddParam("@now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O",
            System.Globalization.CultureInfo.InvariantCulture));
        await cmd.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
