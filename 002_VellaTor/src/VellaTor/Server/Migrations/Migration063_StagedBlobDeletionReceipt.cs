using System.Data.Common;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Adds a durable receipt for physical blob deletion. "Metadata-only expiry" means the
/// staged_blobs row remains as metadata (downloaded / expired / deleted / recalled), not that expiry
/// is skipped — every expired, downloaded, or recalled bundle still goes through
/// BundleObjectStorage.DeleteAsync. The status therefore stays truthful (metadata has been removed),
/// and this column records whether the physical delete actually succeeded.
/// </summary>
public sealed class Migration063_StagedBlobDeletionReceipt : IMigration
{
    public int Version => 63;
    public string Description => "Physical deletion receipt for terminal relay blobs";

    /// <summary>
    /// NULL means no physical delete has been confirmed yet, whatever the row's status says.
    /// </summary>
    public Task UpAsync(DbConnection db)
        => MigrationRunner.AddColumnIfMissingAsync(
            db, "staged_blobs", "blob_deleted_at_utc", "TEXT NULL");

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
