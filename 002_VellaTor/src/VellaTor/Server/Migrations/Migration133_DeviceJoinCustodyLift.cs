using System.Data.Common;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Records exactly which custody suspension an approval lifted, so a requester that later declines on
/// grant-key evidence can restore that suspension and no other. The approver's suspension clear had no
/// persisted acknowledgment of what it cleared: the joining device had to guess the flag it cleared from
/// the grant it read back, so a decline meant for the unapproved request could reach a rotation or revoke
/// that had succeeded after it and re-suspend the target's gence custody.
///
/// The field names the trusted key of an approver suspension lifted and stays NULL when only an
/// unproven-session suspension was lifted, so drain and expiry declines change nothing. Additive;
/// a Down is refused because the requester's mismatch decline reads it.
/// </summary>
public sealed class Migration133_DeviceJoinCustodyLift : IMigration
{
    public int Version => 133;
    public string Description => "device_join_requests.custody_lifted_key_sha256 so a mismatch decline rolls back only what the approval lifted";

    /// <summary>
    /// Approvals made before this migration keep NULL, which the described mismatch decline treats
    /// as nothing to restore.
    /// </summary>
    public Task UpAsync(DbConnection db) => MigrationRunner.AddColumnIfMissingAsync(db, "device_join_requests", "custody_lifted_key_sha256", "TEXT NULL");

    public Task DownAsync(DbConnection db) => throw new NotSupportedException(
        "custody_lifted_key_sha256 is additive and read only by the requester's mismatch decline; keep it.");
}
