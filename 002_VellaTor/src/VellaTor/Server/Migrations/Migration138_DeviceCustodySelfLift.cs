using System.Data.Common;
using System.Threading.Tasks;
using VellaTor.Core.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Adds <c>devices.custody_self_lifted_at_utc</c>. It records when a device lifted the
/// hold on its own replaced key, which blocks the orphan rekey.
/// </summary>
public sealed class Migration138_DeviceCustodySelfLift : IMigration
{
    public int Version => 138;
    public string Description => "devices.custody_self_lifted_at_utc (PK3-1 self-lift of a replaced key; blocks the orphan rekey)";

    /// <summary>
    /// The column is nullable with no default, so existing devices read as never having
    /// self-lifted.
    /// </summary>
    public Task UpAsync(DbConnection db)
        => MigrationRunner.AddColumnIfMissingAsync(db, "devices", "custody_self_lifted_at_utc", "TEXT NULL");

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
