using System.Data.Common;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Cancels pending device-join requests an already-server-revoked device filed against its own
/// account, using the stale-request predicate that is shared with the write path.
/// Request-only, scoped to the same-account self-device shape: the approval authority a revoke
/// takes away is the device's own approval right, so a live device was never waiting on one of
/// its requests. A pending request from a revoked device has nothing left to decide; its applicants
/// stop waiting. Bounded to the already-revoked set and the pending status, so a second
/// run changes nothing; no device, custody, facet, contact or transfer row is touched -- this closes
/// a request, it never reverts a grant or custody state.
/// </summary>
public sealed class Migration132_CancelRevokedDeviceJoinRequests : IMigration
{
    public int Version => 132;
    public string Description => "cancel pending own-session device join requests filed before their device was revoked";

    public async Task UpAsync(DbConnection db)
    {
        await using var command = db.CreateCommand();
        // Each cancelled request takes its device's revoke time as the decision time, not the
        // migration time. Only pending rows matching the shared predicate change, so a second run
        // finds nothing left to update.
        command.CommandText =
            $"UPDATE device_join_requests\n" +
            $"SET status = 'cancelled',\n" +
            $"    decided_at_utc = (SELECT d.revoked_at_utc FROM devices d\n" +
            $"                      WHERE d.id = device_join_requests.joining_device_id)\n" +
            $"WHERE status = 'pending'\n" +
            $"  AND {RevokedDeviceJoinRequests.StalePredicate("device_join_requests")};";
        await command.ExecuteNonQueryAsync();
    }

    public Task DownAsync(DbConnection db) => throw new NotSupportedException(
        "The cancelled requests belonged to revoked devices and cannot be completed; nothing to restore.");
}
