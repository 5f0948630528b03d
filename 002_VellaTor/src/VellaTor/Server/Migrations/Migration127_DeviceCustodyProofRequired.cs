using System.Data.Common;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Two additive columns on devices. A Down that dropped the flag would hand back exactly the custody a
/// signed-out session quiesced behind an unproven key, so it is refused.
///
/// custody_proof_required_at_utc is an indefinite suspension of gence custody taken when an expired or
/// quiesced grant came up on a device whose session could not prove its key; it does not self-clear and is
/// released only by an unconditional successful sign-in or a revocation. custody_proven_key_sha256 is the
/// custody-eligible key the device proved on a signed-in session, kept so the origin can roll a pre-proof
/// recovery back to exactly what was proven to have custody.
/// </summary>
public sealed class Migration127_DeviceCustodyProofRequired : IMigration
{
    public int Version => 127;
    public string Description => "devices.custody_proof_required_at_utc + custody_proven_key_sha256: custody needs a proven key after an unproven sign-in";

    public async Task UpAsync(DbConnection db)
    {
        // Both columns start NULL, so no existing device is suspended or given a proven key by
        // this migration.
        await MigrationRunner.AddColumnIfMissingAsync(db, "devices", "custody_proof_required_at_utc", "TEXT NULL");
        await MigrationRunner.AddColumnIfMissingAsync(db, "devices", "custody_proven_key_sha256", "TEXT NULL");
    }

    public Task DownAsync(DbConnection db) => throw new NotSupportedException(
        "the custody proof columns must be kept: dropping them would hand suspended custody back without a proof.");
}
