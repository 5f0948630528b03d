using System.Data.Common;
using System.Threading.Tasks;
using VellaTor.Core.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Adds <c>device_join_requests.invite_claim_deferred</c>. The flag marks a join request
/// made through a claimed single-use contact-QR invite link whose link was spent when the
/// request was decided, not when it was consumed.
/// </summary>
public sealed class Migration136_JoinRequestInviteClaimDeferred : IMigration
{
    public int Version => 136;
    public string Description => "device_join_requests.invite_claim_deferred (link spent at the decision, not the consume)";

    /// <summary>
    /// Existing rows get 0 from the column default, so join requests made before this migration
    /// count as not deferred.
    /// </summary>
    public Task UpAsync(DbConnection db)
        => MigrationRunner.AddColumnIfMissingAsync(db, "device_join_requests", "invite_claim_deferred", "INTEGER NOT NULL DEFAULT 0");

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
