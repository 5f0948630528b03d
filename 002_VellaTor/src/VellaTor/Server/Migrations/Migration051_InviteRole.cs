/*
 * Adds a role column to invites, defaulting to 'member', and does nothing if the invites table
 * does not exist. Any role that is NULL or outside 'member' and 'viewer' is rewritten to 'member',
 * so an invite with role 'admin' ends up as 'member'.
 */
using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

public sealed class Migration051_InviteRole : IMigration
{
    public int Version => 51;
    public string Description => "stored folder role on email/link invites";

    public async Task UpAsync(DbConnection db)
    {
        var exists = await DbDialect.TableExistsAsync(db, "invites");
        if (!exists)
        {
            return;
        }

        await MigrationRunner.AddColumnIfMissingAsync(
            db,
            "invites",
            "role",
            "TEXT NOT NULL DEFAULT 'member'");
        await using var repair = db.CreateCommand();
        repair.CommandText = DbDialect.Ddl("""
            UPDATE invites
            SET role = 'member'
            WHERE role IS NULL OR role NOT IN ('member', 'viewer');
            """);
        await repair.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
