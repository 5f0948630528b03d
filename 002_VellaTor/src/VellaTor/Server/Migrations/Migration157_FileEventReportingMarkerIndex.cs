/*
 * Builds a partial index for the reporting_off/reporting_on rows of folder_file_events. On the
 * non-Postgres backend, UpAsync creates it directly. On Postgres, UpAsync does nothing. The
 * CONCURRENTLY statement, a numeric value and two labels are held in MarkerIndex for use
 * elsewhere.
 */
using System.Data.Common;
using VellaTor.Core.Data;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Migration 157 — partial index on <c>folder_file_events(folder_id, device_id, at_utc)</c>
/// where <c>type IN ('reporting_off', 'reporting_on')</c>.
/// </summary>
public sealed class Migration157_FileEventReportingMarkerIndex : IMigration
{
    internal const string IndexName = "ix_folder_file_events_reporting_marker";

    /// <summary>
    /// Both the plain and the concurrent statements share this text, so the index has the same
    /// columns and filter on either backend.
    /// </summary>
    private const string Definition =
        "ON folder_file_events(folder_id, device_id, at_utc) WHERE type IN ('reporting_off', 'reporting_on');";

    internal static readonly ConcurrentIndex MarkerIndex = new(
        IndexName,
        "folder_file_events",
        $"CREATE INDEX CONCURRENTLY IF NOT EXISTS {IndexName} {Definition}",
        5068293685406335319L,
        "folder-file-events-marker-index-build-failed",
        "folder-file-events-marker-index-build-gave-up");

    public int Version => 157;

    public string Description =>
        "folder_file_events partial index for reporting_off/reporting_on markers";

    public async Task UpAsync(DbConnection db)
    {
        // This return runs before the table check, so on Postgres nothing here touches the
        // database.
        if (ServerDb.Backend == DbBackend.Postgres)
            return;

        if (!await DbDialect.TableExistsAsync(db, "folder_file_events"))
            return;

        await using var cmd = db.CreateCommand();
        cmd.CommandText =
            $"CREATE INDEX IF NOT EXISTS {IndexName} {Definition}";
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// DownAsync drops the index without checking the backend. IF EXISTS makes it a no-op where the
    /// index was never built.
    /// </summary>
    public async Task DownAsync(DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        cmd.CommandText = $"DROP INDEX IF EXISTS {IndexName};";
        await cmd.ExecuteNonQueryAsync();
    }
}
