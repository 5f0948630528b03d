/*
 * Adds nullable TEXT devices.tbe_lineage_supported_at_utc when the devices table exists. Migration
 * 160 reads this column and Migration 161 clears it, and both first check that it exists.
 * AddColumnIfMissingAsync keeps re-runs harmless.
 */
using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Migration 158 — add <c>devices.tbe_lineage_supported_at_utc</c>.
/// </summary>
public sealed class Migration158_TbeLineageCapability : IMigration
{
    public int Version => 158;

    public string Description => "devices.tbe_lineage_supported_at_utc (v2 lineage TBE1 read gate)";

    public async Task UpAsync(DbConnection db)
    {
        if (!await DbDialect.TableExistsAsync(db, "devices"))
            return;

        await MigrationRunner.AddColumnIfMissingAsync(
            db,
            "devices",
            "tbe_lineage_supported_at_utc",
            "TEXT NULL");
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
