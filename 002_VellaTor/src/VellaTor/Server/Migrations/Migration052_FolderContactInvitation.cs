/*
 * Adds three nullable TEXT columns to folder_members: invitation_id, invitation_idempotency_key
 * and invitation_expires_at_utc. Everything is skipped when the table is missing. The columns are
 * added before the unique index because the index covers invitation_idempotency_key. The index
 * rejects a key used twice in one folder but allows the same key in different folders, and rows
 * with a NULL key never conflict.
 */
using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

public sealed class Migration052_FolderContactInvitation : IMigration
{
    public int Version => 52;
    public string Description => "invitation identity and idempotency on folder_members";

    public async Task UpAsync(DbConnection db)
    {
        var exists = await DbDialect.TableExistsAsync(db, "folder_members");
        if (!exists)
        {
            return;
        }

        await MigrationRunner.AddColumnIfMissingAsync(
            db, "folder_members", "invitation_id", "TEXT");
        await MigrationRunner.AddColumnIfMissingAsync(
            db, "folder_members", "invitation_idempotency_key", "TEXT");
        await MigrationRunner.AddColumnIfMissingAsync(
            db, "folder_members", "invitation_expires_at_utc", "TEXT");

        await using var index = db.CreateCommand();
        index.CommandText = DbDialect.Ddl("""
            CREATE UNIQUE INDEX IF NOT EXISTS idx_folder_members_invitation_idem
                ON folder_members(folder_id, invitation_idempotency_key);
            """);
        await index.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
