/*
 * Adds a nullable created_by_user_id text column to invites when that table exists. On a database
 * without invites, UpAsync returns having changed nothing, and DownAsync never undoes anything.
 */
namespace VellaTor.Server.Migrations;

using System.Data.Common;
using VellaTor.Server.Data;

/// <summary>Optional invite issuer (A2-03 owner departure).</summary>
public sealed class Migration099_InviteIssuerUserId : IMigration
{
    public int Version => 99;
    public string Description => "invite issuer user id for owner-departure revocation (A2-03)";

    public async Task UpAsync(DbConnection db)
    {
        if (!await DbDialect.TableExistsAsync(db, "invites"))
            return;

        await MigrationRunner.AddColumnIfMissingAsync(db, "invites", "created_by_user_id", "TEXT NULL");
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
