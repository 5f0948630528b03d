using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Adds <c>folders.source_device_recorded</c>, distinguishing a recorded
/// creator from a read-time inference, and an index on
/// <c>source_device_id</c> for the account-wide delete detail count.
/// Existing rows take the column DEFAULT 0; a row 035's backfill already
/// filled with a real value is then reclassified by the explicit repair
/// endpoint if it finds clear contrary lineage evidence.
/// </summary>
public sealed class Migration036_FolderSourceProvenance : IMigration
{
    public int Version => 36;

    public string Description => "folders.source_device_recorded (distinguish recorded vs inferred creator)";

    public async Task UpAsync(DbConnection db)
    {
        var hasRecorded = await DbDialect.ColumnExistsAsync(db, "folders", "source_device_recorded");
        if (!hasRecorded)
        {
            await using var addRecorded = db.CreateCommand();
            addRecorded.CommandText = DbDialect.Ddl(
                "ALTER TABLE folders ADD COLUMN source_device_recorded INTEGER NOT NULL DEFAULT 0;");
            await addRecorded.ExecuteNonQueryAsync();
        }

        await using var index = db.CreateCommand();
        // The index is created unconditionally, and IF NOT EXISTS keeps a rerun harmless.
        index.CommandText = DbDialect.Ddl(
            "CREATE INDEX IF NOT EXISTS idx_folders_source_device_id ON folders(source_device_id);");
        await index.ExecuteNonQueryAsync();

    }

    // No-op Down — additive rolls forward only.
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
