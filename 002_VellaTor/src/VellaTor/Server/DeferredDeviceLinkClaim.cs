/*
 * Tracks join requests from new devices that arrive through an invite link, where using up the
 * single-use link can be put off until an existing device decides on the request. Methods that
 * take a database path open their own connection. The others run on the caller's connection and
 * transaction, and on databases other than SQLite they lock invite rows with FOR UPDATE before
 * acting. ReadHoldAsync works out where a joining device stands against requests already waiting
 * on a link. SupersedeAsync and the End methods close pending requests as cancelled or expired,
 * and ClaimForDecisionAsync consumes the link when a decision is made.
 */
using System.Data.Common;
using VellaTor.Core;
using VellaTor.Core.Data;

namespace VellaTor.Server;

static class DeferredDeviceLinkClaim
{
    /// <summary>
    /// A non-deferred request passes its window once it is at least this old and its link has
    /// expired. GraceCutoff turns this into a cutoff string, so a time of 12:30 gives 12:15.
    /// </summary>
    internal static readonly TimeSpan SpentLinkDecisionGrace = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Values that ReadHoldAsync returns to describe where a joining device stands against deferred
    /// requests already on the link.
    /// </summary>
    internal enum LinkHold { Free, Holder, ParkBeside, HeldByAnotherDevice, Full, Denied, HeldByWaitingRequest, None }
    /// <summary>
    /// Outcomes returned by ClaimForDecisionAsync. NotDeferred leaves the request to normal
    /// handling, and Claimed means this call consumed the link.
    /// </summary>
    internal enum DecisionClaim { NotDeferred, Claimed, Used, Revoked, LeftToWaitingSibling, Expired, AlreadyConsumed }

    /// <summary>
    /// ReadHoldAsync answers Full once the joining device already has this many deferred requests
    /// pending on the link under other keys.
    /// </summary>
    internal const int MaxWaitingPerLink = 3;

    const string SpentLinkWindowClosedSql = """
      COALESCE(device_join_requests.invite_claim_deferred, 0) = 0
      AND device_join_requests.created_at_utc <= @grace_cutoff
      AND EXISTS (SELECT 1 FROM invites link
                  WHERE link.id = device_join_requests.invite_id AND link.expires_at_utc <= @now)
      """;

    /// <summary>
    /// Timestamps are compared as text, so this depends on the stored values using the same
    /// round-trip UTC format, in which string order matches time order.
    /// </summary>
    static string GraceCutoff(DateTimeOffset nowUtc) =>
        (nowUtc - SpentLinkDecisionGrace).UtcDateTime.ToString("O");

    internal static async Task<LinkHold> ReadHoldAsync(
        string dbPath, string inviteId, string joiningDeviceId,
        string? joiningE2ePublicKey, bool bearerBound, CancellationToken ct)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        // Only deferred requests count here. Denied rows are kept so the method can catch a device
        // that retries with the key it was refused under.
        command.CommandText = """
            SELECT joining_device_id, COALESCE(joining_e2e_public_key, ''), status FROM device_join_requests
            WHERE invite_id = @invite AND status IN ('pending', 'denied') AND invite_claim_deferred = 1;
            """;
        command.AddParam("@invite", inviteId);
        var waiting = new List<(string Device, string Key)>();
        var denied = new List<(string Device, string Key)>();
        await using (var reader = await command.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct))
            {
                var entry = (reader.GetString(0), reader.GetString(1));
                (string.Equals(reader.GetString(2), "denied", StringComparison.Ordinal) ? denied : waiting).Add(entry);
            }
        // A null key is matched as empty, the same way the query's COALESCE reads a missing stored
        // key.
        var key = joiningE2ePublicKey ?? string.Empty;
        // The order of these checks matters. A denial of this exact device and key comes first,
        // then any pending request from another device blocks the link, and only then are this
        // device's own requests examined.
        if (denied.Any(d => string.Equals(d.Device, joiningDeviceId, StringComparison.Ordinal)
            && string.Equals(d.Key, key, StringComparison.Ordinal)))
            return LinkHold.Denied;
        // Denied entries for other device and key pairs do not hold the link, so from here on only
        // pending requests count.
        if (waiting.Count == 0) return LinkHold.Free;
        if (waiting.Any(w => !string.Equals(w.Device, joiningDeviceId, StringComparison.Ordinal)))
            return LinkHold.HeldByAnotherDevice;
        // At this point every pending request belongs to this device, and being bearer-bound or
        // matching a key makes it the holder. For example, two pending requests under other keys
        // give ParkBeside, and three give Full.
        if (bearerBound || waiting.Any(w => string.Equals(w.Key, key, StringComparison.Ordinal)))
            return LinkHold.Holder;
        return waiting.Count >= MaxWaitingPerLink ? LinkHold.Full : LinkHold.ParkBeside;
    }

    internal static async Task<bool> ShouldDeferAsync(
        string dbPath, string accountUserId, string joiningDeviceId, bool bearerBound, CancellationToken ct)
    {
        // Bearer-bound joins are never deferred. Otherwise the request is deferred only when the
        // joining device id is an unrevoked device already owned by the account.
        if (bearerBound) return false;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM devices WHERE id = @id AND user_id = @user AND revoked_at_utc IS NULL LIMIT 1;";
        command.AddParam("@id", joiningDeviceId);
        command.AddParam("@user", accountUserId);
        return await command.ExecuteScalarAsync(ct) is not null;
    }

    /// <summary>
    /// inviteIdsSql is placed verbatim inside an IN clause in both statements, and bind must add
    /// that fragment's parameters to each command it receives. The method returns the number of
    /// pending deferred requests it cancelled.
    /// </summary>
    internal static async Task<int> EndWaitingOnLinksAsync(
        DbConnection db, DbTransaction? transaction, string inviteIdsSql,
        Action<DbCommand> bind, DateTimeOffset nowUtc, CancellationToken ct)
    {
        // With a transaction on a database other than SQLite, the matching invite rows are
        // selected FOR UPDATE first. The empty loop reads every row so the reader is finished
        // before the update runs on the same connection.
        if (transaction is not null && db is not Microsoft.Data.Sqlite.SqliteConnection)
        {
            await using var lockLinks = db.CreateCommand();
            lockLinks.Transaction = transaction;
            lockLinks.CommandText = $"SELECT id FROM invites WHERE id IN ({inviteIdsSql}) FOR UPDATE;";
            bind(lockLinks);
            await using var locked = await lockLinks.ExecuteReaderAsync(ct);
            while (await locked.ReadAsync(ct)) { }
        }
        await using var command = db.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
            UPDATE device_join_requests
            SET status = @ended_status, decided_at_utc = @ended_at, decided_by_device_id = NULL
            WHERE status = 'pending' AND invite_claim_deferred = 1 AND invite_id IN ({inviteIdsSql});
            """;
        command.AddParam("@ended_status", "cancelled");
        command.AddParam("@ended_at", nowUtc.UtcDateTime.ToString("O"));
        bind(command);
        return await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Cancels every pending request on the link, deferred or not, but only while no request on
    /// that link has been approved. It returns the count, which is zero when an approval exists.
    /// </summary>
    internal static async Task<int> EndRequestsWaitingOnSpentLinkAsync(
        DbConnection db, DbTransaction transaction, string inviteId, DateTimeOffset nowUtc, CancellationToken ct)
    {
        await using var command = db.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            UPDATE device_join_requests
            SET status = @cancelled, decided_at_utc = @now, decided_by_device_id = NULL
            WHERE invite_id = @invite AND status = 'pending'
              AND NOT EXISTS (SELECT 1 FROM device_join_requests done
                              WHERE done.invite_id = @invite AND done.status = 'approved');
            """;
        command.AddParam("@cancelled", "cancelled");
        command.AddParam("@now", nowUtc.UtcDateTime.ToString("O"));
        command.AddParam("@invite", inviteId);
        return await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Status written when a request ends because its link ran out of time. LockOpenLinkAsync also
    /// returns it.
    /// </summary>
    internal const string ExpiredStatus = "expired";

    /// <summary>
    /// Filters by account or request id only when those are given. A request matches when it is
    /// deferred and its link is no longer open (consumed, revoked, expired or missing), or when it
    /// is non-deferred and SpentLinkWindowClosedSql holds.
    /// </summary>
    internal static async Task<int> EndWhereLinkGoneAsync(
        DbConnection db, DbTransaction transaction, string? accountUserId,
        string? requestId, DateTimeOffset nowUtc, CancellationToken ct)
    {
        var where = $"""
            status = 'pending'
              {(accountUserId is null ? string.Empty : "AND account_user_id = @account")}
              {(requestId is null ? string.Empty : "AND id = @id")}
              AND ((invite_claim_deferred = 1
                    AND NOT EXISTS (SELECT 1 FROM invites link
                                    WHERE link.id = device_join_requests.invite_id
                                      AND link.consumed_at_utc IS NULL AND link.revoked_at_utc IS NULL
                                      AND link.expires_at_utc > @now))
                   OR ({SpentLinkWindowClosedSql}))
            """;
        // The probe returns 0 early, so no UPDATE is issued when nothing matches.
        await using (var probe = db.CreateCommand())
        {
            probe.Transaction = transaction;
            probe.CommandText = $"SELECT 1 FROM device_join_requests WHERE {where} LIMIT 1;";
            Bind(probe);
            if (await probe.ExecuteScalarAsync(ct) is null) return 0;
        }
        await using var command = db.CreateCommand();
        command.Transaction = transaction;
        // Non-deferred rows become expired. Deferred rows whose link is neither consumed nor
        // revoked can only have failed the where clause through expiry, so they also become
        // expired. Deferred rows whose link was consumed, revoked or is missing become cancelled.
        command.CommandText = $"""
            UPDATE device_join_requests
            SET status = CASE WHEN COALESCE(invite_claim_deferred, 0) = 0 THEN @expired
                              WHEN EXISTS (SELECT 1 FROM invites link
                                           WHERE link.id = device_join_requests.invite_id
                                             AND link.consumed_at_utc IS NULL AND link.revoked_at_utc IS NULL)
                              THEN @expired ELSE @cancelled END,
                decided_at_utc = @now, decided_by_device_id = NULL
            WHERE {where};
            """;
        command.AddParam("@expired", ExpiredStatus);
        command.AddParam("@cancelled", "cancelled");
        Bind(command);
        return await command.ExecuteNonQueryAsync(ct);

        // The probe and the update use the same where text, so both need these parameters. The two
        // status parameters are added to the update only.
        void Bind(DbCommand c)
        {
            c.AddParam("@now", nowUtc.UtcDateTime.ToString("O"));
            c.AddParam("@grace_cutoff", GraceCutoff(nowUtc));
            if (accountUserId is not null) c.AddParam("@account", accountUserId);
            if (requestId is not null) c.AddParam("@id", requestId);
        }
    }

    /// <summary>
    /// Opens its own connection and runs without a transaction, always scoped to a single account.
    /// </summary>
    internal static async Task<int> EndWhereLinkGoneAsync(
        string dbPath, string accountUserId, string? requestId, DateTimeOffset nowUtc, CancellationToken ct)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync(ct);
        return await EndWhereLinkGoneAsync(connection, null!, accountUserId, requestId, nowUtc, ct);
    }

    /// <summary>
    /// Returns null while the link is still open. Otherwise it returns a code: a missing or revoked
    /// link gives invite_revoked, a consumed one gives already_used, and expiry at or before now
    /// gives expired. On databases other than SQLite, the row lock lasts for the caller's
    /// transaction.
    /// </summary>
    internal static async Task<string?> LockOpenLinkAsync(
        DbConnection db, DbTransaction? transaction, string inviteId,
        DateTimeOffset nowUtc, CancellationToken ct)
    {
        await using var command = db.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT consumed_at_utc, revoked_at_utc, expires_at_utc FROM invites WHERE id = @invite"
            + (db is Microsoft.Data.Sqlite.SqliteConnection ? ";" : " FOR UPDATE;");
        command.AddParam("@invite", inviteId);
        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) return "invite_revoked";
        // Revocation is checked before consumption, so a link that is both revoked and consumed
        // reports invite_revoked.
        if (!reader.IsDBNull(1)) return "invite_revoked";
        if (!reader.IsDBNull(0)) return "already_used";
        return string.CompareOrdinal(reader.GetString(2), nowUtc.UtcDateTime.ToString("O")) > 0
            ? null : ExpiredStatus;
    }

    /// <summary>
    /// Cancels other pending deferred requests on the link, never the new one, and records the
    /// joining device as the decider. A deferred new request replaces only earlier requests from
    /// the same device and key, while a non-deferred one cancels every deferred request still
    /// waiting.
    /// </summary>
    internal static async Task SupersedeAsync(
        DbConnection db, DbTransaction transaction, string inviteId, string? joiningDeviceId,
        string? joiningE2ePublicKey, string newRequestId, bool newRequestDeferred,
        DateTimeOffset nowUtc, CancellationToken ct)
    {
        await using var command = db.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
            UPDATE device_join_requests
            SET status = @cancelled, decided_at_utc = @now, decided_by_device_id = @device
            WHERE invite_id = @invite AND status = 'pending' AND invite_claim_deferred = 1 AND id <> @id
              {(newRequestDeferred
                  ? "AND joining_device_id = @device AND COALESCE(joining_e2e_public_key, '') = @e2e"
                  : string.Empty)};
            """;
        command.AddParam("@e2e", joiningE2ePublicKey ?? string.Empty);
        command.AddParam("@cancelled", "cancelled");
        command.AddParam("@now", nowUtc.UtcDateTime.ToString("O"));
        command.AddParam("@device", joiningDeviceId);
        command.AddParam("@invite", inviteId);
        command.AddParam("@id", newRequestId);
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Applies the SpentLinkWindowClosedSql conditions to a single request on the given link, sets
    /// it to expired, and reports whether a row changed.
    /// </summary>
    static async Task<bool> EndSpentLinkRequestIfExpiredAsync(
        DbConnection db, DbTransaction transaction, string requestId, string inviteId,
        DateTimeOffset nowUtc, string? decidedByDeviceId, CancellationToken ct)
    {
        await using var command = db.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            UPDATE device_join_requests
            SET status = @expired, decided_at_utc = @now, decided_by_device_id = @by
            WHERE id = @id AND status = 'pending' AND device_join_requests.invite_id = @invite
              AND COALESCE(device_join_requests.invite_claim_deferred, 0) = 0
                  AND device_join_requests.created_at_utc <= @grace_cutoff
                  AND EXISTS (SELECT 1 FROM invites link
                              WHERE link.id = device_join_requests.invite_id AND link.expires_at_utc <= @now);
            """;
        command.AddParam("@expired", ExpiredStatus);
        command.AddParam("@now", nowUtc.UtcDateTime.ToString("O"));
        command.AddParam("@grace_cutoff", GraceCutoff(nowUtc));
        command.AddParam("@by", decidedByDeviceId);
        command.AddParam("@id", requestId);
        command.AddParam("@invite", inviteId);
        return await command.ExecuteNonQueryAsync(ct) > 0;
    }

    /// <summary>
    /// Blank device ids answer false without running a query, and the id is trimmed before
    /// matching.
    /// </summary>
    internal static async Task<bool> WasDeclinedForDeviceAsync(
        string dbPath, string inviteId, string joiningDeviceId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(joiningDeviceId)) return false;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        // A denial counts only when the decider is unknown or is another device. A denial recorded
        // as decided by the joining device itself is ignored.
        command.CommandText = """
            SELECT 1 FROM device_join_requests
            WHERE invite_id = @invite AND joining_device_id = @device AND status = 'denied'
              AND (decided_by_device_id IS NULL OR decided_by_device_id <> joining_device_id)
            LIMIT 1;
            """;
        command.AddParam("@invite", inviteId);
        command.AddParam("@device", joiningDeviceId.Trim());
        return await command.ExecuteScalarAsync(ct) is not null;
    }

    /// <summary>
    /// Settles the link's state before a decision on the request is recorded, and tells the caller
    /// whether it may go ahead.
    /// </summary>
    internal static async Task<DecisionClaim> ClaimForDecisionAsync(
        DbConnection db, DbTransaction transaction, string requestId, string inviteId,
        bool approved, DateTimeOffset nowUtc, string? decidedByDeviceId, CancellationToken ct)
    {
        await using var read = db.CreateCommand();
        read.Transaction = transaction;
        read.CommandText = "SELECT invite_claim_deferred FROM device_join_requests WHERE id = @id;";
        read.AddParam("@id", requestId);
        // A missing request row is treated the same as a non-deferred one.
        var flag = await read.ExecuteScalarAsync(ct);
        if (flag is null or DBNull || Convert.ToInt64(flag) == 0)
        {
            // Approving a non-deferred request that is past its spent-link window expires it
            // instead. All other non-deferred cases go on as NotDeferred.
            if (approved && await EndSpentLinkRequestIfExpiredAsync(db, transaction, requestId, inviteId, nowUtc, decidedByDeviceId, ct))
                return DecisionClaim.Expired;
            return DecisionClaim.NotDeferred;
        }
        // Denying a request while other deferred requests still wait leaves the link unconsumed
        // for them. On databases other than SQLite, the invite row is locked first so the sibling
        // check runs under that lock.
        if (!approved)
        {
            if (db is not Microsoft.Data.Sqlite.SqliteConnection)
            {
                await using var lockLink = db.CreateCommand();
                lockLink.Transaction = transaction; lockLink.CommandText = "SELECT 1 FROM invites WHERE id = @invite FOR UPDATE;";
                lockLink.AddParam("@invite", inviteId); await lockLink.ExecuteScalarAsync(ct);
            }
            await using var siblings = db.CreateCommand();
            siblings.Transaction = transaction;
            siblings.CommandText = """
                SELECT 1 FROM device_join_requests
                WHERE invite_id = @invite AND status = 'pending' AND invite_claim_deferred = 1 AND id <> @id
                LIMIT 1;
                """;
            siblings.AddParam("@invite", inviteId);
            siblings.AddParam("@id", requestId);
            if (await siblings.ExecuteScalarAsync(ct) is not null) return DecisionClaim.LeftToWaitingSibling;
        }
        // Reached when approving, or when denying the last waiting request. The link is consumed
        // only if it is still open, and the affected row count shows whether this call claimed it.
        await using var mark = db.CreateCommand();
        mark.Transaction = transaction;
        mark.CommandText = """
            UPDATE invites SET consumed_at_utc = @now
            WHERE id = @invite AND consumed_at_utc IS NULL AND revoked_at_utc IS NULL AND expires_at_utc > @now;
            """;
        mark.AddParam("@now", nowUtc.UtcDateTime.ToString("O"));
        mark.AddParam("@invite", inviteId);
        var marked = await mark.ExecuteNonQueryAsync(ct);
        // Parameters are bound once and reused by whichever update below sets CommandText.
        await using var end = db.CreateCommand();
        end.Transaction = transaction;
        end.AddParam("@cancelled", "cancelled");
        end.AddParam("@now", nowUtc.UtcDateTime.ToString("O"));
        end.AddParam("@by", decidedByDeviceId);
        end.AddParam("@invite", inviteId);
        end.AddParam("@id", requestId);
        // The link could not be claimed, so the reason is read back: revoked wins over consumed,
        // and anything else means it expired. If the invite row is missing, the answer stays Used.
        if (marked == 0)
        {
            var gone = DecisionClaim.Used;
            await using (var state = db.CreateCommand())
            {
                state.Transaction = transaction;
                state.CommandText = "SELECT revoked_at_utc, consumed_at_utc FROM invites WHERE id = @invite;";
                state.AddParam("@invite", inviteId);
                await using var reader = await state.ExecuteReaderAsync(ct);
                if (await reader.ReadAsync(ct))
                    gone = !reader.IsDBNull(0) ? DecisionClaim.Revoked
                        : !reader.IsDBNull(1) ? DecisionClaim.Used : DecisionClaim.Expired;
            }
            // Only approvals end the request here, as expired when the link timed out and as
            // cancelled otherwise. Denials return the reason without changing the request.
            if (approved)
            {
                end.CommandText = $"""
                    UPDATE device_join_requests
                    SET status = @ended_status, decided_at_utc = @now, decided_by_device_id = @by
                    WHERE id = @id AND status = 'pending';
                    """;
                end.AddParam("@ended_status", gone == DecisionClaim.Expired ? ExpiredStatus : "cancelled");
                await end.ExecuteNonQueryAsync(ct);
            }
            return gone;
        }
        // Once an approval has claimed the link, every other deferred request still waiting on it
        // is cancelled with this device as the decider.
        if (approved)
        {
            end.CommandText = """
                UPDATE device_join_requests
                SET status = @cancelled, decided_at_utc = @now, decided_by_device_id = @by
                WHERE invite_id = @invite AND status = 'pending' AND invite_claim_deferred = 1 AND id <> @id;
                """;
            await end.ExecuteNonQueryAsync(ct);
        }
        return DecisionClaim.Claimed;
    }
}
