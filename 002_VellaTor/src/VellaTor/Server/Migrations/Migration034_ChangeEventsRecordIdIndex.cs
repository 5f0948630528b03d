using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Staged-blob-ack drain support. When a device post-commit-acks a staged
/// blob it still owns, the server tombstones the staged bytes
/// (staged_blobs.status='acked') and must also ack every pending
/// REVISION_AVAILABLE row still holding the consumed blob reference.
/// Folder ChangeEvent.RecordId is exactly the folder-relative transport
/// path (the blob reference on finish-upload revisions and rename-with-
/// upload events alike), so the drain filters on the leading "stg_"
/// marker by prefix: <c>record_id LIKE 'stg\_%' ESCAPE '\'</c>. Leading-
/// wildcard LIKE cannot use a plain b-tree index, so without this index
/// the drain scan is a FULL scan of change_events under the per-device
/// advisory lock. Index-only prefix scan for the drain; a correlated
/// per-pending-row lookup for exact staged-id verification in the EXISTS
/// predicate.
/// </summary>
public sealed class Migration034_ChangeEventsRecordIdIndex : IMigration
{
    public int Version => 34;

    public string Description => "change_events(record_id) index for the staged-blob-ack drain scan";

    public async Task UpAsync(DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        // This is a plain b-tree index on record_id, passed without DbDialect.Ddl. A
        // leading-literal prefix such as 'stg\_%' can use it, but a leading wildcard cannot.
        cmd.CommandText =
            "CREATE INDEX IF NOT EXISTS idx_change_events_record_id ON change_events(record_id);";
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DownAsync(DbConnection db)
    {
        using var cmd = db.CreateCommand();
        // Dropping the index is data-safe. Queries fall back to full scans of change_events.
        cmd.CommandText = "DROP INDEX IF EXISTS idx_change_events_record_id;";
        await cmd.ExecuteNonQueryAsync();
    }
}
