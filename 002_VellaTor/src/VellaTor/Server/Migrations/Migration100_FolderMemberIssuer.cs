/*
 * Adds a nullable issued_by_user_id text column to folder_members, and returns without change when
 * that table is absent. Because the column is nullable, existing member rows keep NULL, and
 * DownAsync reverses nothing.
 */
namespace VellaTor.Server.Migrations;

using System.Data.Common;
using VellaTor.Server.Data;

/// <summary>Optional folder member issuer for folder retirement (A2-03).</summary>
public sealed class Migration100_FolderMemberIssuer : IMigration
{
    public int Version => 100;
    public string Description => "folder member issuer user id for owner-departure retirement (A2-03)";

    public async Task UpAsync(DbConnection db)
    {
        if (!await DbDialect.TableExistsAsync(db, "folder_members"))
            return;

        await MigrationRunner.AddColumnIfMissingAsync(db, "folder_members", "issued_by_user_id", "TEXT NULL");
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
