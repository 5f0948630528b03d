/*
 * Clears the lineage-support stamp from devices whose platform, lowercased, is 'ios'. Returns
 * early unless both columns exist.
 */
using System.Data.Common;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Migration 161 — clear TBE-v2-lineage claims for iOS devices.
/// </summary>
public sealed class Migration161_ClearIosTbeLineageClaims : IMigration
{
    public int Version => 161;

    public string Description => "clear devices.tbe_lineage_supported_at_utc for iOS devices";

    public async Task UpAsync(DbConnection db)
    {
        if (!await MigrationRunner.ColumnExistsAsync(db, "devices", "tbe_lineage_supported_at_utc")
            || !await MigrationRunner.ColumnExistsAsync(db, "devices", "platform"))
            return;

        await using var cmd = db.CreateCommand();
        // COALESCE maps a NULL platform to an empty string, so such devices keep their stamp.
        // Folder stamps already written by Migration 160 are left as they are.
        cmd.CommandText =
            "UPDATE devices SET tbe_lineage_supported_at_utc = NULL\n" +
            "WHERE tbe_lineage_supported_at_utc IS NOT NULL AND LOWER(COALESCE(platform, '')) = 'ios';";
        await cmd.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
