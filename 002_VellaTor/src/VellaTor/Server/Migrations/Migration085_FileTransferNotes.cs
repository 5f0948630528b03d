/*
 * Adds two single-note tables, one keyed by manual transfer id and one by share link id, so each
 * transfer or link can hold at most one note row; DownAsync drops both again.
 */
namespace VellaTor.Server.Migrations;

public sealed class Migration085_FileTransferNotes : IMigration
{
    public int Version => 85;
    public string Description => "Add route-owned file comment tables for manual transfers and share links";

    public async Task UpAsync(System.Data.Common.DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        // Both CREATE statements travel in one command and carry IF NOT EXISTS, so running Up over
        // a store that already has either table leaves that table as it is.
        cmd.CommandText = VellaTor.Server.Data.DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS manual_transfer_notes (
    transfer_id TEXT PRIMARY KEY,
    note_id TEXT NOT NULL,
    author_user_id TEXT NOT NULL,
    content_kind TEXT NOT NULL,
    content_version INTEGER NOT NULL,
    note_text TEXT NOT NULL,
    created_at_utc TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS share_link_notes (
    share_link_id TEXT PRIMARY KEY,
    note_id TEXT NOT NULL,
    author_user_id TEXT NOT NULL,
    content_kind TEXT NOT NULL,
    content_version INTEGER NOT NULL,
    note_text TEXT NOT NULL,
    created_at_utc TEXT NOT NULL
);");
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DownAsync(System.Data.Common.DbConnection db)
    {
        using var cmd = db.CreateCommand(); cmd.CommandText = VellaTor.Server.Data.DbDialect.Ddl(@"DROP TABLE IF EXISTS share_link_notes;
DROP TABLE IF EXISTS manual_transfer_notes;"); await cmd.ExecuteNonQueryAsync();
    }
}
