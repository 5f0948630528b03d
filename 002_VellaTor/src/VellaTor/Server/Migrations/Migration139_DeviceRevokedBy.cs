using System.Data.Common;
using System.Threading.Tasks;
using VellaTor.Core.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Adds <c>devices.revoked_by_device_id</c> and <c>devices.revoked_reason</c>. They record
/// which device completed a revoke and why, so the orphan rekey can apply a cool-down
/// after a revoke by another device. Legacy rows keep both columns NULL.
/// </summary>
public sealed class Migration139_DeviceRevokedBy : IMigration
{
    public int Version => 139;
    public string Description => "devices.revoked_by_device_id + revoked_reason (orphan rekey cool-down after a revoke by another device)";

    public async Task UpAsync(DbConnection db)
    {
        // Neither column is backfilled. Existing revoked devices keep NULL in both, so readers see
        // no revoking device and no reason for them.
        await MigrationRunner.AddColumnIfMissingAsync(db, "devices", "revoked_by_device_id", "TEXT NULL");
        await MigrationRunner.AddColumnIfMissingAsync(db, "devices", "revoked_reason", "TEXT NULL");
    }

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
