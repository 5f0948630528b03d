using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Migration 015 — E2E capability columns.
///
/// Adds two zero-defaulting columns that track whether a device and its
/// associated folder support E2E encryption:
///
///   devices.e2e_supported  INTEGER NOT NULL DEFAULT 0
///     Set to 1 when the client first POSTs an authenticated e2e-keys PUT/DELETE
///     (UpdateOwnDeviceKeysAsync / ClearOwnDeviceKeysAsync). 0 = pre-E2E client.
///
///   folders.e2e_enabled    INTEGER NOT NULL DEFAULT 0
///     Set to 1 when a registered device reports at least one file_change_event
///     with encrypted=true for this folder. 0 = plaintext folder.
///
/// Semantics per plan §7.3:
///   - Server is BLIND to file content.
///   - e2e_enabled is a metadata signal: first encrypted=true event flips it.
///   - e2e_supported is set by device self-report (UPDATE own devices record).
///
/// KIND gate behaviour:
///   - poll exclude omits encrypted:true events if the requesting device reports
///     e2e_supported=0 and has E2E-key-mismatch in last 5 min.
///
/// Idempotent via AddColumnIfMissingAsync.
/// Down is a no-op.
/// </summary>
public sealed class Migration015_E2eCapability : IMigration
{
    public int Version => 15;
    public string Description =>
        "devices.e2e_supported + folders.e2e_enabled (E2E capability negotiation)";

    public async Task UpAsync(DbConnection db)
    {
        // Both columns default to 0, so existing devices and folders start as non-E2E.
        await AddColumnIfMissingAsync(db, "devices", "e2e_supported");
        await AddColumnIfMissingAsync(db, "folders", "e2e_enabled");
    }

    /// <summary>
    /// Rollback keeps both flag columns and their values.
    /// </summary>
    public Task DownAsync(DbConnection db) => Task.CompletedTask;

    /// <summary>
    /// This local helper always adds INTEGER NOT NULL DEFAULT 0, and the names are put into the SQL
    /// as given, so callers must pass fixed table and column names.
    /// </summary>
    private static async Task AddColumnIfMissingAsync(DbConnection db, string table, string column)
    {
        // The existence check makes a re-run skip columns that were added on an earlier partial
        // run.
        var exists = await DbDialect.ColumnExistsAsync(db, table, column);
        if (exists) return;

        await using var alterCmd = db.CreateCommand();
        alterCmd.CommandText = DbDialect.Ddl(
            $"ALTER TABLE {table} ADD COLUMN {column} INTEGER NOT NULL DEFAULT 0;");
        await alterCmd.ExecuteNonQueryAsync();
    }
}
