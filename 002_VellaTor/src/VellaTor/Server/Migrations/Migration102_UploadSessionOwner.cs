namespace VellaTor.Server.Migrations;

using System.Data.Common;

/// <summary>
/// Stores the authenticated account that owns a sync upload session.
/// </summary>
public sealed class Migration102_UploadSessionOwner : IMigration
{
    public int Version => 102;
    public string Description => "Upload session account ownership for durable quota admission";

    /// <summary>
    /// Nullable, so sessions created before this step keep a NULL owner. Unlike neighbours, there
    /// is no table-existence check here.
    /// </summary>
    public Task UpAsync(DbConnection db) =>
        MigrationRunner.AddColumnIfMissingAsync(db, "upload_sessions", "user_id", "TEXT NULL");

    /// <summary>
    /// Down is a no-op.
    /// </summary>
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
