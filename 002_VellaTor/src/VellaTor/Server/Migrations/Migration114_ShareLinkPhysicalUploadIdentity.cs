/*
 * Adds a nullable physical_upload_id to share_link_finalizations that is allowed only on rows
 * whose route is 'chunked'. It also adds a unique index on user, route and upload id, so one owner
 * cannot record the same upload id twice on a route. Nothing happens when the table is absent.
 */
namespace VellaTor.Server.Migrations;

using System.Data.Common;
using VellaTor.Server.Data;

public sealed class Migration114_ShareLinkPhysicalUploadIdentity : IMigration
{
    public int Version => 114;
    public string Description =>
        "owner-scoped physical share-upload finalization replay identity";

    public async Task UpAsync(DbConnection db)
    {
        if (!await DbDialect.TableExistsAsync(db, "share_link_finalizations")) return;
        await MigrationRunner.AddColumnIfMissingAsync(
            db,
            "share_link_finalizations",
            "physical_upload_id",
            "TEXT NULL CHECK (physical_upload_id IS NULL OR route = 'chunked')");
        await using var command = db.CreateCommand();
        command.CommandText = """
            CREATE UNIQUE INDEX IF NOT EXISTS idx_share_link_finalizations_physical_upload
                ON share_link_finalizations(user_id, route, physical_upload_id);
            """;
        await command.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
