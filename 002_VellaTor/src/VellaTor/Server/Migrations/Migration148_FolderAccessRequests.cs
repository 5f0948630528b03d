using System.Data.Common;
using System.Threading.Tasks;
using VellaTor.Core.Data;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Stores folder access-request state as two columns next to the folder role:
/// <c>role_upgrade_requested_at_utc</c> (when the user asked for more access) and
/// <c>role_upgrade_dismissed_at_utc</c> (when the request was set aside).
/// The migration is skipped when the folder_members table does not exist.
/// </summary>
public sealed class Migration148_FolderAccessRequests : IMigration
{
    public int Version => 148;
    public string Description => "folder_members.role_upgrade_requested_at_utc and role_upgrade_dismissed_at_utc";

    public async Task UpAsync(DbConnection db)
    {
        // Returns early instead of failing when folder_members is absent.
        if (!await DbDialect.TableExistsAsync(db, "folder_members")) return;
        // Both columns start NULL for existing members, meaning no request made and none
        // dismissed.
        await MigrationRunner.AddColumnIfMissingAsync(db, "folder_members", "role_upgrade_requested_at_utc", "TEXT NULL");
        await MigrationRunner.AddColumnIfMissingAsync(db, "folder_members", "role_upgrade_dismissed_at_utc", "TEXT NULL");
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
