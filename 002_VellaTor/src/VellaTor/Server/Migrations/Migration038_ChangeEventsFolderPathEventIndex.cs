using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Indexes <c>change_events(folder_id, relative_path, event_id)</c> for
/// the compound-key keyset predicate the snapshot/changes pagers
/// (<see cref="Services.ChangeLogService.ReadEventsPageAsync"/>,
/// <c>CountEventsAtOrBelowAsync</c>) run. Without it, each page of a
/// multi-page replay re-walks every migrated change event from
/// SinceEvent — superlinear in event count per folder, enough to saturate
/// a device's file-change request budget and 429 an otherwise healthy
/// device mid-replay (plan-upload-finalize-quota.md §11.7). Additive
/// only; no existing row or column changes.
/// </summary>
public sealed class Migration038_ChangeEventsFolderPathEventIndex : IMigration
{
    public int Version => 38;

    public string Description => "change_events(folder_id, relative_path, event_id) index for the bounded /changes pager";

    public async Task UpAsync(DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        // This is passed raw with no DbDialect.Ddl. The column order folder_id, relative_path,
        // event_id matches the keyset predicate, so changing the order loses the index seek.
        cmd.CommandText =
            "CREATE INDEX IF NOT EXISTS idx_change_events_folder_path_event ON change_events(folder_id, relative_path, event_id);";
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DownAsync(DbConnection db)
    {
        // Down removes only the index; pagination still works, just without the index.
        using var cmd = db.CreateCommand();
        cmd.CommandText = "DROP INDEX IF EXISTS idx_change_events_folder_path_event;";
        await cmd.ExecuteNonQueryAsync();
    }
}
