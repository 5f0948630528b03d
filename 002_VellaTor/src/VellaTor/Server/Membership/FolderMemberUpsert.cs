using System.Data;
using System.Data.Common;
using VellaTor.Core.Data;

namespace VellaTor.Server.Membership;

// folder_members has a unique index on (folder_id, user_id), including rows for
// users who were later removed. ON CONFLICT needs the index to be exact (not partial),
// so a granted share, a consented invitation, or a re-added member updates that same row
// instead of reinserting a live duplicate. Earlier, distinct member ids are not rewritten.
internal static class FolderMemberUpsert
{
    /// <summary>
    /// Each SET keeps the stored value only while the row is live (removed_at_utc is null) and, for
    /// status and the invitation fields, only while it is active; a removed row always takes the
    /// incoming values, and removed_at_utc is cleared last so the re-add is live again.
    /// </summary>
    internal const string Sql =
        """
        INSERT INTO folder_members (id, folder_id, user_id, role, invited_by_user_id, joined_at_utc, source, status, invitation_expires_at_utc, issued_by_user_id)
        VALUES (@id, @folder_id, @user_id, @role, @invited_by_user_id, @joined_at_utc, @source, @status, @invitation_expires_at_utc, @issued_by_user_id)
        ON CONFLICT(folder_id, user_id) DO UPDATE SET
            -- A2-03: a removed row keeps role='owner'; re-adding that user must not restore it.
            -- gt819 BCX1-F01: a live owner, or a live ACTIVE member, keeps the role it has. A Reader
            -- link must not demote an Editor, and an Editor link must not silently promote a Reader.
            role = CASE
                WHEN folder_members.removed_at_utc IS NULL AND excluded.role != 'owner'
                     AND (folder_members.role = 'owner' OR (folder_members.status = 'active' AND @override_live_role = 0))
                    THEN folder_members.role
                ELSE excluded.role END,
            source = CASE WHEN folder_members.source = 'owner' AND folder_members.removed_at_utc IS NULL THEN folder_members.source ELSE excluded.source END,
            -- F16: preserve an active membership during an idempotent re-add, but a member that
            -- was removed must consent again when a new cross-account invite recreates the share.
            status = CASE WHEN folder_members.removed_at_utc IS NULL AND folder_members.status = 'active' THEN folder_members.status ELSE excluded.status END,
            invitation_expires_at_utc = CASE WHEN folder_members.removed_at_utc IS NULL AND folder_members.status = 'active' THEN folder_members.invitation_expires_at_utc ELSE excluded.invitation_expires_at_utc END,
            issued_by_user_id = CASE WHEN folder_members.removed_at_utc IS NULL AND folder_members.status = 'active' THEN folder_members.issued_by_user_id ELSE excluded.issued_by_user_id END,
            invitation_idempotency_key = CASE WHEN folder_members.removed_at_utc IS NULL AND folder_members.status = 'active' THEN folder_members.invitation_idempotency_key ELSE excluded.invitation_idempotency_key END,
            removed_at_utc = NULL;
        """;

    /// <summary>
    /// Must run inside the caller's transaction; the upsert either inserts a fresh row or rewrites
    /// the one row for (folderId, userId), so a repeat call with the same arguments leaves one row.
    /// </summary>
    internal static async Task ExecuteAsync(
        DbConnection connection,
        DbTransaction transaction,
        string folderId,
        string userId,
        string role,
        string? invitedByUserId,
        DateTimeOffset joinedAtUtc,
        string source,
        string status,
        string? issuedByUserId,
        bool overrideLiveRole = false)
    {
        await using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = Sql;
        // A new id is generated on every call, but on conflict the id column is not in the SET
        // list, so an existing row keeps its original id.
        cmd.AddParam("@id", Guid.NewGuid().ToString("N"));
        cmd.AddParam("@folder_id", folderId);
        cmd.AddParam("@user_id", userId);
        cmd.AddParam("@role", role);
        // Sent as 1 or 0 because the SQL compares it to 0; only 1 lets the incoming role replace a
        // live active non-owner's role.
        cmd.AddParam("@override_live_role", overrideLiveRole ? 1 : 0);
        cmd.AddParam("@invited_by_user_id", invitedByUserId ?? (object)DBNull.Value);
        cmd.AddParam("@issued_by_user_id", issuedByUserId ?? (object)DBNull.Value, DbType.String);
        cmd.AddParam("@joined_at_utc", joinedAtUtc.UtcDateTime.ToString("O"));
        cmd.AddParam("@source", source);
        cmd.AddParam("@status", status);
        // Only a pending row gets a deadline, 14 days after joinedAtUtc; for example joined at
        // 2:00 UTC on day 1 expires at 2:00 UTC on day 15. Any other status stores null here.
        cmd.AddParam("@invitation_expires_at_utc",
            string.Equals(status, "pending", StringComparison.Ordinal)
                ? joinedAtUtc.AddDays(14).UtcDateTime.ToString("O")
                : DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// A2-02: which role does this folder hold for the user RIGHT NOW? Checking this before an
    /// idempotent accept is what keeps a concurrent remove-then-Editor-invite from letting a
    /// second pass under the link's Reader downgrade. The UPSERT's own role guard cannot carry
    /// this on its own: it can only stop the ACCEPTING link's role from overriding a standing one.
    /// </summary>
    internal static async Task<string?> ReadRoleAsync(
        DbConnection connection,
        DbTransaction transaction,
        string folderId,
        string userId)
    {
        await using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = "SELECT role FROM folder_members WHERE folder_id = @folder_id AND user_id = @user_id AND removed_at_utc IS NULL LIMIT 1;";
        cmd.AddParam("@folder_id", folderId);
        cmd.AddParam("@user_id", userId);
        // Null when no row exists, when the row was removed (removed_at_utc is set), and when role
        // is null.
        return await cmd.ExecuteScalarAsync() as string;
    }
}
