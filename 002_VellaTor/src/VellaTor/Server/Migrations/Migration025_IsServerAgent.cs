using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Device-managed server-folders v1 — columns the managed-folder
/// surface reads.
/// <c>devices.is_server_agent</c> — capability flag the
/// loopback-only <c>POST /api/device/server-folders</c> provision
/// endpoint requires. Harmless on hosts ignoring the endpoint.
/// </summary>
public sealed class Migration025_IsServerAgent : IMigration
{
    public int Version => 25;
    public string Description =>
        "devices.is_server_agent (managed server-folder agent capability)";

    public async Task UpAsync(DbConnection db)
    {
        // Postgres folds unquoted identifiers to lowercase, and the
        // rest of the schema migrations use snake_case names for the
        // same reason. Keep the workstream's column names but write
        // them lower-snake to work on both backends.
        await AddColumnIfMissingAsync(db, "devices", "is_server_agent");
    }

    // No-op Down: additive columns roll forward only.
    public Task DownAsync(DbConnection db) => Task.CompletedTask;

    /// <summary>
    /// The table and column names are interpolated into the DDL, so only literal names from this
    /// class may be passed in.
    /// </summary>
    private static async Task AddColumnIfMissingAsync(
        DbConnection db, string table, string column)
    {
        // If the column already exists, this returns without running ALTER, which makes Up safe to
        // rerun.
        if (await DbDialect.ColumnExistsAsync(db, table, column)) return;

        await using var alter = db.CreateCommand();
        // SQLite and Postgres both accept the canonical
        // "ADD COLUMN ... NOT NULL DEFAULT 0" form for additive
        // columns.
        alter.CommandText = DbDialect.Ddl(
            $"ALTER TABLE {table} ADD COLUMN {column} INTEGER NOT NULL DEFAULT 0;");
        await alter.ExecuteNonQueryAsync();
    }
}
