using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Folder sharing membership status.
///
/// Adds <c>folder_members.status</c> ('active' | 'pending' |
/// 'declined'). Existing rows are 'active'. A cross-account invite
/// is stored as 'pending' (an invitation, not consent): the crypto
/// accept endpoint re-wraps + flips it to 'active'; the new
/// decline endpoint flips it to 'declined' without adding access +
/// deleting the pending invite row. Same-account shares that go
/// through the device-control channel are auto-accepted (the user's
/// other device gives implicit consent), so they stay 'active'.
///
/// 'pending' and 'declined' both grant a role of 'none' (no folder
/// access) until accepted — see FolderMemberController.GetRoleAsync
/// and ServerFolderController.ResolveActiveRoleAsync.
/// </summary>
public sealed class Migration022_FolderMemberStatus : IMigration
{
    public int Version => 22;
    public string Description => "Folder-member status (active vs pending cross-account share)";

    public async Task UpAsync(DbConnection db)
    {
        // Existing rows take 'active' from the column default. Only new cross-account invites
        // start out as 'pending'.
        var hasColumn = await DbDialect.ColumnExistsAsync(db, "folder_members", "status");
        if (!hasColumn)
        {
            await using var add = db.CreateCommand();
            add.CommandText = DbDialect.Ddl(
                "ALTER TABLE folder_members ADD COLUMN status TEXT NOT NULL DEFAULT 'active';");
            await add.ExecuteNonQueryAsync();
        }
    }

    // No-op Down — additive column rolls forward only.
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
