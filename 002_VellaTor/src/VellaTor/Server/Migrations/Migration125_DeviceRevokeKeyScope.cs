using System.Data.Common;

namespace VellaTor.Server.Migrations;

/// <summary>
/// A later revoke must be able to escalate a device sign-out into an account rekey, otherwise revoking the
/// device is not enough to lock it out of new folders. Additive column; a Down migration would re-allow
/// exactly the signed-out access this fixes, so it is refused.
/// </summary>
public sealed class Migration125_DeviceRevokeKeyScope : IMigration
{
    public int Version => 125;
    public string Description => "devices.revoke_key_scope (device|account) so a later revoke can escalate a sign-out";

    /// <summary>
    /// Existing devices get NULL, meaning no escalation has been recorded.
    /// </summary>
    public Task UpAsync(DbConnection db) => MigrationRunner.AddColumnIfMissingAsync(db, "devices", "revoke_key_scope", "TEXT NULL");

    public Task DownAsync(DbConnection db) => throw new NotSupportedException(
        "revoke_key_scope must be kept: dropping it would let a signed-out device escape the account rekey.");
}
