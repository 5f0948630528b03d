/*
 * Builds a case-insensitive index on file_records(folder_id, wire_content_hash) when both columns
 * exist. On a non-Npgsql connection, UpAsync creates the index directly using the built-in NOCASE
 * collation. On Npgsql, UpAsync only creates an ICU collation named nocase. The concurrent build
 * statement and its labels live in WireHashIndex.
 */
using System.Data.Common;
using Npgsql;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Migration 162 — <c>file_records(folder_id, wire_content_hash COLLATE NOCASE)</c> for
/// <c>delta/plan</c> base matching and <c>POST files/confirm</c> lineage-bundle lookups.
/// </summary>
public sealed class Migration162_FileRecordsWireHashIndex : IMigration
{
    internal const string IndexName = "idx_file_records_folder_wire_hash_nocase";

    /// <summary>
    /// Postgres resolves COLLATE NOCASE to the collation named nocase. That collation must exist
    /// before the WireHashIndex statement runs, or that CREATE INDEX fails.
    /// </summary>
    private const string Definition =
        "ON file_records(folder_id, wire_content_hash COLLATE NOCASE);";

    internal static readonly ConcurrentIndex WireHashIndex = new(
        IndexName,
        "file_records",
        $"CREATE INDEX CONCURRENTLY IF NOT EXISTS {IndexName} {Definition}",
        5068293685406335330L,
        "file-records-wire-hash-index-build-failed",
        "file-records-wire-hash-index-build-gave-up");

    public int Version => 162;

    public string Description =>
        "file_records(folder_id, wire_content_hash NOCASE) index for encrypted delta bases";

    public async Task UpAsync(DbConnection db)
    {
        if (!await MigrationRunner.ColumnExistsAsync(db, "file_records", "wire_content_hash")
            || !await MigrationRunner.ColumnExistsAsync(db, "file_records", "folder_id"))
            return;

        if (db is NpgsqlConnection)
        {
            // Postgres only registers the nocase collation here; the index itself is built
            // concurrently via WireHashIndex.
            await using var collationCmd = db.CreateCommand();
            // With ICU strength level 2, values that differ only in letter case, such as 'ABC' and
            // 'abc', compare equal. deterministic = false lets equality follow that rule rather
            // than comparing bytes. IF NOT EXISTS makes a re-run harmless.
            collationCmd.CommandText =
                "CREATE COLLATION IF NOT EXISTS nocase (provider = icu, locale = 'und-u-ks-level2', deterministic = false);";
            await collationCmd.ExecuteNonQueryAsync();
            return;
        }

        await using var cmd = db.CreateCommand();
        cmd.CommandText =
            $"CREATE INDEX IF NOT EXISTS {IndexName} {Definition}";
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// DownAsync drops only the index. On Postgres the nocase collation stays in place.
    /// </summary>
    public async Task DownAsync(DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        cmd.CommandText = $"DROP INDEX IF EXISTS {IndexName};";
        await cmd.ExecuteNonQueryAsync();
    }
}
