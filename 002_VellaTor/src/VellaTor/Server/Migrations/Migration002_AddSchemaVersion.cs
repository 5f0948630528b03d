/*
 * Creates a key/value table `schema_info` and records two rows in it: `schema_version` set to '2'
 * and `migrated_at` set to the UTC time the migration ran. `DownAsync` drops the table, which
 * removes both rows with it.
 */
using System.Data.Common;
using VellaTor.Core.Data;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Add schema_info table. Tracks the last applied migration version so an operator
/// inspecting the DB directly can tell what schema they are looking at.
/// </summary>
public sealed class Migration002_AddSchemaVersion : IMigration
{
    public int Version => 2;
    public string Description => "Add schema_info table with schema_version key";

    public async Task UpAsync(DbConnection db)
    {
        await using var create = db.CreateCommand();
        // IF NOT EXISTS lets this statement succeed when the table is already there, for example
        // on a re-run.
        create.CommandText = DbDialect.Ddl(@"
CREATE TABLE IF NOT EXISTS schema_info (
    key    TEXT PRIMARY KEY,
    value  TEXT NOT NULL
);");
        await create.ExecuteNonQueryAsync();

        // The "O" round-trip format gives ISO 8601 text. Since the value is UTC, the offset is
        // written as +00:00.
        var ts = DateTimeOffset.UtcNow.ToString("O");
        await using var insert = db.CreateCommand();
        // ON CONFLICT(key) turns a repeat insert into an update, so each key stays a single row.
        // Only `migrated_at` is parameterised; the version '2' is a literal.
        insert.CommandText = DbDialect.Ddl(@"INSERT INTO schema_info (key, value) VALUES ('schema_version', '2')
ON CONFLICT(key) DO UPDATE SET value = excluded.value;

INSERT INTO schema_info (key, value) VALUES ('migrated_at', @ts)
ON CONFLICT(key) DO UPDATE SET value = excluded.value;");
        insert.AddParam("@ts", ts);
        await insert.ExecuteNonQueryAsync();
    }

    public async Task DownAsync(DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        cmd.CommandText = DbDialect.Ddl("DROP TABLE IF EXISTS schema_info;");
        await cmd.ExecuteNonQueryAsync();
    }
}
