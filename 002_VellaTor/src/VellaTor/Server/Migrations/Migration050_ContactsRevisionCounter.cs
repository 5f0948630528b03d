/*
 * Adds a per-user contacts_revision counter that starts at 0. When contact_relationships exists,
 * each user still at 0 is seeded with the highest revision among the relationships they own. For
 * example, revisions 1 and 3 give 3, and a user with no relationships gets 0 through COALESCE.
 * Users whose counter is already above 0 are skipped, so a re-run never lowers a counter.
 */
using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

public sealed class Migration050_ContactsRevisionCounter : IMigration
{
    public int Version => 50;
    public string Description => "per-account monotonic contacts revision counter";

    public async Task UpAsync(DbConnection db)
    {
        await MigrationRunner.AddColumnIfMissingAsync(
            db, "users", "contacts_revision", "INTEGER NOT NULL DEFAULT 0");

        // Seed each account's counter from the highest existing relationship
        // revision so it never starts below changes made before the counter.
        var exists = await DbDialect.TableExistsAsync(db, "contact_relationships");
        if (!exists)
        {
            return;
        }

        await using var seed = db.CreateCommand();
        seed.CommandText = DbDialect.Ddl("""
            UPDATE users
            SET contacts_revision = (
                SELECT COALESCE(MAX(r.revision), 0)
                FROM contact_relationships r
                WHERE r.owner_user_id = users.id)
            WHERE contacts_revision = 0;
            """);
        await seed.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
