using System.Data.Common;
using VellaTor.Server.Data;

namespace VellaTor.Server.Migrations;

/// <summary>
/// Anonymous-first onboarding:
/// approval-on-existing device model.
///
/// Background. With <c>POST /api/v1/account/issue-invite-link</c> and
/// the silent-join path on <c>POST /api/v1/invites/{token}/join</c>,
/// any leaked account-scope invite link collapsed the
/// <c>owner_user_id</c> security boundary — the holder became a device
/// of the victim account. <c>device_join_requests</c> closes that gap:
/// for account-scope invites the join handler now inserts a row here,
/// returns 202 with <c>{ kind:"pending_approval", request_id,
/// poll_token, poll_url }</c>, and waits for an existing account device
/// to call <c>POST /api/v1/device-join-requests/{id}/decide</c>.
///
/// The columns:
///   id                    Server-generated request identifier (`dr_{Guid}`).
///   invite_id             FK-ish reference into invites.id; the source of
///                         the account-scope invite that triggered this row.
///   account_user_id       Inviter / account being joined; the row is
///                         visible only to that account's devices.
///   joining_device_id     Client-supplied `edv_{Guid}` from the scanned URL.
///   joining_device_name   Cosmetic label from the request body.
///   joining_platform      android|ios|windows|linux (validated at the edge).
///   joining_public_key    base64 X25519 public key (may be null in Stage 1
///                         and will be filled in by Stage 2 — same opt-out
///                         pattern as POST /register's public_key).
///   poll_token_hash       SHA256(raw_poll_token), base64. Joining device
///                         holds the raw token and presents it to
///                         GET /api/v1/device-join-requests/{id}; a
///                         mismatch maps to 403.
///   status                pending|approved|denied|expired.
///   created_at_utc        Server clock at insert.
///   decided_at_utc        Populated by the decide handler.
///   decided_by_device_id  Device_id that called decide (audit; the
///                         authenticated device must belong to
///                         account_user_id).
///
/// The accompanying index lets the
/// <c>GET /api/v1/device-join-requests?status=pending</c> polling loop
/// fetch all rows for an account without scanning every request.
/// </summary>
public sealed class Migration018_DeviceJoinRequests : IMigration
{
    public int Version => 18;
    public string Description =>
        "Approval-on-existing: device_join_requests for account-scope links";

    public async Task UpAsync(DbConnection db)
    {
        await using var cmd = db.CreateCommand();
        // No foreign keys are declared, so invite_id and account_user_id are not checked against
        // other tables here.
        cmd.CommandText = DbDialect.Ddl(@"CREATE TABLE IF NOT EXISTS device_join_requests (
    id                    TEXT PRIMARY KEY,
    invite_id             TEXT NOT NULL,
    account_user_id       TEXT NOT NULL,
    joining_device_id     TEXT NOT NULL,
    joining_device_name   TEXT NOT NULL,
    joining_platform      TEXT NOT NULL,
    joining_public_key    TEXT NULL,
    poll_token_hash       TEXT NOT NULL,
    status                TEXT NOT NULL DEFAULT 'pending',
    created_at_utc        TEXT NOT NULL,
    decided_at_utc        TEXT NULL,
    decided_by_device_id  TEXT NULL
);
CREATE INDEX IF NOT EXISTS idx_device_join_requests_account_status
    ON device_join_requests(account_user_id, status);");
        await cmd.ExecuteNonQueryAsync();
    }

    // Additive — the request table is self-contained; an admin running
    // a downgrade simply leaves the new table in place.
    public Task DownAsync(DbConnection db) => Task.CompletedTask;
}
