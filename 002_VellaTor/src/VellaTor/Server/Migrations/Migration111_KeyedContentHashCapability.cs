namespace VellaTor.Server.Migrations;

using System.Data.Common;
using VellaTor.Server.Data;

/// <summary>
/// Adds the additive per-device keyed-content-hash capability column. Absent
/// is false at the database default, so every pre-existing device reads as
/// unsupported.
/// </summary>
public sealed class Migration111_KeyedContentHashCapability : IMigration
{
    public int Version => 111;
    public string Description => "devices.keyed_content_hash_supported (keyed E2E content identity gate)";

    public async Task UpAsync(DbConnection db)
    {
        // Skipped when the devices table is absent.
        if (!await DbDialect.TableExistsAsync(db, "devices")) return;
        // NOT NULL DEFAULT 0 gives every existing device the value 0.
        await MigrationRunner.AddColumnIfMissingAsync(db, "devices",
            "keyed_content_hash_supported", "INTEGER NOT NULL DEFAULT 0");
    }

    /// <summary>
    /// Down is a no-op.
    /// </summary>
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
