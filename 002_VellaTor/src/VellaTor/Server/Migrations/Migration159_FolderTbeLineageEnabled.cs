/*
 * Adds nullable TEXT folders.tbe_lineage_enabled_at_utc when the folders table exists. Migration
 * 160 checks for the column and then stamps it, but only on rows where it is still NULL.
 * AddColumnIfMissingAsync keeps re-runs harmless.
 */
using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Migration 159 — add <c>folders.tbe_lineage_enabled_at_utc</c>.
/// </summary>
public sealed class Migration159_FolderTbeLineageEnabled : IMigration
{
    public int Version => 159;

    public string Description => "folders.tbe_lineage_enabled_at_utc (v2 lineage objects may exist)";

    public async Task UpAsync(DbConnection db)
    {
        if (!await DbDialect.TableExistsAsync(db, "folders"))
            return;

        await MigrationRunner.AddColumnIfMissingAsync(
            db,
            "folders",
            "tbe_lineage_enabled_at_utc",
            "TEXT NULL");
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
