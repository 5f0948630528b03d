using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Adds the <c>devices.clipboard_enabled_updated_ms</c> stamp that
/// carries clipboard last-writer-wins conflict-resolution state across
/// device churn. Previously the stamp lived on the dead device record
/// (delete every device revoke → re-enroll and the new device started
/// over at 0, so a late ACK from an offline OLDER device would win).
///
/// Additive + NOT NULL-with-default; backfills existing rows to 0
/// (which is the prior behavior too — an older server running against
/// the upgraded DB ignores the new column).
/// </summary>
public sealed class Migration031_ClipboardEnabledStamp : IMigration
{
    public int Version => 31;

    public string Description => "devices.clipboard_enabled_updated_ms (clipboard last-writer-wins stamp)";

    /// <summary>
    /// The shared runner helper takes the full column type string. NOT NULL DEFAULT 0 gives
    /// existing devices the stamp 0, so any later positive stamp wins.
    /// </summary>
    public Task UpAsync(DbConnection db) => MigrationRunner.AddColumnIfMissingAsync(
        db, "devices", "clipboard_enabled_updated_ms", "INTEGER NOT NULL DEFAULT 0");

    /// <summary>
    /// No-op — additive columns roll forward only.
    /// </summary>
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
