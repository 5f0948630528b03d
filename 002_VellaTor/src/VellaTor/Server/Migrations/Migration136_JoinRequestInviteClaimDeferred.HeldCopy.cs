/*
 * Adds the integer column invite_claim_deferred, defaulting to 0, to device_join_requests as
 * schema version 136, doing nothing if the column already exists; the down step changes nothing.
 */
using System.Data.Common;

namespace VellaTor.Server.Migrations;

public sealed class Migration136_JoinRequestInviteClaimDeferred : IMigration
{
    public int Version => 136;
    public string Description => "device_join_requests.invite_claim_deferred (link spent at the decision, not the consume)";

    public Task UpAsync(DbConnection db)
        => MigrationRunner.AddColumnIfMissingAsync(db, "device_join_requests", "invite_claim_deferred", "INTEGER NOT NULL DEFAULT 0");

    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
