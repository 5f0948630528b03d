using System.Data.Common;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Additive column; a Down that dropped it is refused. A key proof lifts a custody
/// suspension only for the exact launch-private key it was taken over, so that key is kept separate
/// from custody_proven_key_sha256, which the unproven session overwrites.
/// </summary>
public sealed class Migration128_DeviceCustodyTrustedKey : IMigration
{
    public int Version => 128;
    public string Description => "devices.custody_trusted_key_sha256: a key proof lifts a custody suspension only for a key not replaced by the unproven session";

    /// <summary>
    /// Existing devices start with NULL, so there is no trusted key for a proof to match until one
    /// is recorded.
    /// </summary>
    public Task UpAsync(DbConnection db) => MigrationRunner.AddColumnIfMissingAsync(db, "devices", "custody_trusted_key_sha256", "TEXT NULL");

    public Task DownAsync(DbConnection db) => throw new NotSupportedException(
        "the trusted custody key must be kept: dropping it would let a proof of a replaced key lift the suspension.");
}
