using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Cross-account folder sharing — folder-member source discriminator.
///
/// Adds <c>folder_members.source</c> ('same_account' |
/// 'other_account' | 'owner') so the StatusScreen folder list can tell
/// "this folder lives under YOU" from "you're a member of someone
/// else's folder" and ListMyFolders / snapshot fan-in can stop
/// tripping the target's velocity limiter by reading the owner's row.
///
/// Backfill today's rows from data we already have:
/// - <c>role = 'owner'</c> ⇒ <c>source = 'owner'</c>
/// - <c>role ≠ 'owner'</c> AND <c>user_id ≠ folder.user_id</c>
///   ⇒ <c>source = 'other_account'</c>
/// - everything else stays at the default ('same_account').
///
/// Source flips to 'other_account' on crypto-invite accept; "Leave
/// shared folder" on the recipient flips to 'left_by_recipient' with
/// a fresh <c>member_left</c> folder change-event so the owner's
/// roster UI updates.
/// </summary>
public sealed class Migration020_FolderMemberSource : IMigration
{
    public int Version => 20;
    public string Description => "Folder-member source discriminator (same-account vs other-account)";

    public async Task UpAsync(DbConnection db)
    {
        // The column check makes Up rerunnable, since ADD COLUMN fails on a column that already
        // exists.
        var hasColumn = await DbDialect.ColumnExistsAsync(db, "folder_members", "source");
        if (!hasColumn)
        {
            await using var add = db.CreateCommand();
            add.CommandText = DbDialect.Ddl(
                "ALTER TABLE folder_members ADD COLUMN source TEXT NOT NULL DEFAULT 'same_account';");
            await add.ExecuteNonQueryAsync();
        }

        // Backfill existing rows. Two passes because the second one
        // needs the folder row's owner, which we don't have at column
        // creation time.
        await using var backfillOwner = db.CreateCommand();
        // This pass runs first and touches only owner rows. The next pass excludes role = 'owner',
        // so the order does not change the result, and both passes can be repeated.
        backfillOwner.CommandText = DbDialect.Ddl(
            "UPDATE folder_members SET source = 'owner' WHERE role = 'owner';");
        await backfillOwner.ExecuteNonQueryAsync();

        await using var backfillExternal = db.CreateCommand();
        // If the folder row is missing, the subquery yields NULL and the <> comparison is not
        // true. Such members keep their current source.
        backfillExternal.CommandText = DbDialect.Ddl(@"
UPDATE folder_members
SET source = 'other_account'
WHERE role <> 'owner'
  AND user_id <> (SELECT f.user_id FROM folders f WHERE f.id = folder_members.folder_id);");
        // Rows that match no rule keep the 'same_account' default from the ADD COLUMN.
        await backfillExternal.ExecuteNonQueryAsync();
    }

    // No-op Down: additive column rolls forward only. Not worth
    // handling column-drop on Postgres AND SQLite for a rollback
    // path nobody runs.
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
