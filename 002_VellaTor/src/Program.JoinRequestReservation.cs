/*
 * Stores a device join request in the server database in one of three ways. A deferred invite
 * claim first locks the invite's open link, then supersedes older claims and writes the request in
 * one transaction. A bearer-bound request with a session check runs the account lock, the session
 * check, the supersede, the cancelling of older authorized requests and the insert in one
 * transaction. Any other request is superseded and written without a shared transaction.
 */
using System.Data.Common;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Server;
using Serilog;
using Microsoft.AspNetCore.Http.Features;
using Npgsql;
using Sentry.Extensibility;

internal partial class Program
{
    /// <summary>
    /// Returns null once the request is stored. A non-null string comes only from LockOpenLinkAsync
    /// and means nothing was written.
    /// </summary>
    public static async Task<string> ReserveDeterministicFixtureIdAsync(string dbPath, DeviceJoinRequestRecord r, Func<DbConnection, DbTransaction, Task<bool>> isOwnSessionCurrent)
    {
        await using var conn = VellaTor.Core.Data.ServerDb.Create(dbPath);
        await conn.OpenAsync();
        if (r.InviteClaimDeferred)
        {
            // On SQLite, deferred: false opens an immediate transaction that takes the write lock
            // up front, so the link check and the insert cannot interleave with another writer.
            await using var lockTransaction = conn is Microsoft.Data.Sqlite.SqliteConnection lockSqlite
                ? lockSqlite.BeginTransaction(deferred: false)
                : await conn.BeginTransactionAsync();
            var result = await DeferredDeviceLinkClaim.LockOpenLinkAsync(conn, lockTransaction, r.InviteId, r.CreatedAtUtc, CancellationToken.None);
            if (result != null)
            {
                // Rolls back so that no supersede or insert happens for a link that could not be
                // locked.
                await lockTransaction.RollbackAsync();
                return result;
            }
            await DeferredDeviceLinkClaim.SupersedeAsync(conn, lockTransaction, r.InviteId, r.JoiningDeviceId, r.JoiningE2ePublicKey, r.Id, true, r.CreatedAtUtc, CancellationToken.None);
            await WriteJoinRequestAsync(conn, lockTransaction, r);
            await lockTransaction.CommitAsync();
            return null;
        }

        // Stays null unless the request is bearer-bound and a session check was supplied;
        // otherwise the statements below run outside any transaction.
        DbTransaction ownSessionTransaction = null;
        if (r.BearerBound && isOwnSessionCurrent != null)
        {
            ownSessionTransaction = conn is Microsoft.Data.Sqlite.SqliteConnection sqlite
                ? sqlite.BeginTransaction(deferred: false)
                : await conn.BeginTransactionAsync();
            var authorityLocked = await VellaTor.Server.ContactClipboard.ContactClipboardKeysetStore.LockAccountAuthoritiesAsync(conn, ownSessionTransaction, new[] { r.AccountUserId });
            // In both failure branches the request is still stored with BearerBound set to false,
            // which also skips the cancel step below.
            if (!authorityLocked)
            {
                // The account lock cannot be taken: keep the request but file it unbound.
                r = r with { BearerBound = false };
                Log.Warning("Lifecycle: {Event} {InviteId} {Status} joiningDeviceId={JoiningDeviceId} targetUser={TargetUser}",
                    "invite_consume", r.InviteId, "account_lock_unavailable", r.JoiningDeviceId, r.AccountUserId);
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    "/invites/consume: own-session join request filed for an account that is gone or has an invalid id; stored unbound.",
                    "server-auth", "invites-consume-account-gone-before-insert");
            }
            else if (!await isOwnSessionCurrent(conn, ownSessionTransaction))
            {
                // The acting session is no longer current: keep the request, file it unbound.
                r = r with { BearerBound = false };
                Log.Warning("Lifecycle: {Event} {InviteId} {Status} joiningDeviceId={JoiningDeviceId} targetUser={TargetUser}",
                    "invite_consume", r.InviteId, "bearer_revoked_before_insert", r.JoiningDeviceId, r.AccountUserId);
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    "/invites/consume: own-session join request filed after the device was revoked; stored unbound.",
                    "server-auth", "invites-consume-bearer-revoked-before-insert");
            }
        }
        // Disposes the transaction, if any, at scope exit; a null value disposes nothing.
        await using DbTransaction transaction = ownSessionTransaction;
        // r.InviteClaimDeferred is false here because the deferred path has already returned.
        await DeferredDeviceLinkClaim.SupersedeAsync(conn, ownSessionTransaction, r.InviteId, r.JoiningDeviceId, r.JoiningE2ePublicKey, r.Id, r.InviteClaimDeferred, r.CreatedAtUtc, CancellationToken.None);
        // Cancels other pending bearer-bound requests from this device for this account. For
        // example, pending rows X and Y followed by a new request Z leave X and Y cancelled.
        if (r.BearerBound && ownSessionTransaction != null)
        {
            var cancelSupersededAuthorized = conn.CreateCommand();
            cancelSupersededAuthorized.Transaction = ownSessionTransaction;
            cancelSupersededAuthorized.CommandText = "UPDATE device_join_requests\nSET status = @cancelled, decided_at_utc = @decided_at_utc, decided_by_device_id = @decided_by\nWHERE account_user_id = @account_user_id\n  AND joining_device_id = @joining_device_id\n  AND status = 'pending'\n  AND bearer_bound = 1\n  AND id <> @id;";
            cancelSupersededAuthorized.AddParam("@cancelled", "cancelled");
            cancelSupersededAuthorized.AddParam("@decided_at_utc", r.CreatedAtUtc.UtcDateTime.ToString("O"));
            cancelSupersededAuthorized.AddParam("@decided_by", r.JoiningDeviceId);
            cancelSupersededAuthorized.AddParam("@account_user_id", r.AccountUserId);
            cancelSupersededAuthorized.AddParam("@joining_device_id", r.JoiningDeviceId);
            cancelSupersededAuthorized.AddParam("@id", r.Id);
            await cancelSupersededAuthorized.ExecuteNonQueryAsync();
        }
        await WriteJoinRequestAsync(conn, ownSessionTransaction, r);
        // Commits only after the insert, so the supersede, the cancel and the insert become
        // visible together.
        if (ownSessionTransaction != null) await ownSessionTransaction.CommitAsync();
        return null;
    }
}
