/*
 * Creates a pending folder invitation from one user to a contact inside a single database
 * transaction, or reports why it cannot. CreateAsync first checks the share-link invite named by
 * the idempotency key, if any. It then sweeps stale pending rows and runs the folder, ownership,
 * contact, target and block checks in that order. Next it looks for a duplicate by key and then by
 * target, and only then upserts a folder_members row. EnsureInvitationIdentityAsync gives an
 * adopted pending row an invitation id when it has none. ScalarAsync and ReadInvitationRowAsync
 * run their queries on the same connection and transaction, so every read sees the sweep's
 * uncommitted writes.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Data;
using VellaTor.Server.Membership;

namespace VellaTor.Server.Contacts;

/// <summary>
/// Atomically validates ownership, relationship, target, and link state, then
/// creates or returns the single pending invitation row for a
/// (target user, folder) pair.
/// </summary>
internal static class FolderContactInvitationStore
{
    /// <summary>Invitation expiry in days.</summary>
    private const int InvitationTtlDays = 14;

    /// <summary>
    /// Only the Created and AlreadyPending outcomes carry a result row. The transaction is
    /// committed on OriginatingInviteClosed, InvitationExpired, AlreadyPending and Created; every
    /// other outcome returns without committing. All timestamps written in one call derive from the
    /// single nowUtc passed in.
    /// </summary>
    public static async Task<InvitationOutcome> CreateAsync(
        string dbPath,
        string folderId,
        string callerUserId,
        string targetUserId,
        string role,
        string? idempotencyKey,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // The connection and transaction span the whole call, and every helper below receives
        // both. This keeps the lock taken by the link lookup and the expiry sweep's writes inside
        // one unit of work.
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync(cancellationToken);
        // Disposed in the finally block, so a return that has not committed leaves the transaction
        // to be rolled back on disposal.
        var tx = await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            // When the idempotency key names an originating share-link invite,
            // that invite must still be open; its creator becomes the
            // invitation's issuer.
            var issuedByUserId = callerUserId;
            // Only keys from which TryGetOriginatingInviteId extracts an invite id take this
            // branch. Any other key, or a null key, keeps the caller as issuer.
            if (EmailAddressedInvitations.TryGetOriginatingInviteId(idempotencyKey, out var originatingInviteId))
            {
                // The two query texts differ only in FOR UPDATE. Where row locks exist, it holds
                // the invite row until the transaction ends, so a concurrent consume or revoke of
                // the same link waits.
                await using var linkLookup = connection.CreateCommand();
                linkLookup.Transaction = tx;
                // SQLite (tests) has no row-level FOR UPDATE lock; Postgres does.
                linkLookup.CommandText = connection
                    is SqliteConnection
                    ? """
                      SELECT consumed_at_utc, revoked_at_utc, created_by_user_id
                      FROM invites
                      WHERE id = @invite_id AND folder_id = @folder_id
                        AND (account_user_id IS NULL OR account_user_id = '')
                        AND expires_at_utc > @now_utc
                      LIMIT 1;
                      """
                    : """
                      SELECT consumed_at_utc, revoked_at_utc, created_by_user_id
                      FROM invites
                      WHERE id = @invite_id AND folder_id = @folder_id
                        AND (account_user_id IS NULL OR account_user_id = '')
                        AND expires_at_utc > @now_utc
                      LIMIT 1
                      FOR UPDATE;
                      """;
                linkLookup.AddParam("@invite_id", originatingInviteId);
                linkLookup.AddParam("@folder_id", folderId);
                // The round-trip "O" form of a UTC time has a fixed width ending in Z. Text
                // comparison against stored values in the same form therefore orders times
                // correctly.
                linkLookup.AddParam("@now_utc", nowUtc.UtcDateTime.ToString("O"));
                await using (var linkReader = await linkLookup.ExecuteReaderAsync(cancellationToken))
                {
                    var found = await linkReader.ReadAsync(cancellationToken);
                    // Column 0 is consumed_at_utc and column 1 is revoked_at_utc; either being set
                    // closes the invite. The commit that follows writes nothing, because the sweep
                    // has not run yet; it only ends the transaction and releases the row lock.
                    if (!found || !linkReader.IsDBNull(0) || !linkReader.IsDBNull(1))
                    {
                        // Unusable in the store too (spent, revoked, expired, for
                        // an account-scoped invite, or a different folder).
                        await tx.CommitAsync(cancellationToken);
                        return new InvitationOutcome(InvitationOutcomeKind.OriginatingInviteClosed, null);
                    }
                    // The link's creator replaces the caller as issuer. A null creator leaves
                    // issuedByUserId null, which the insert stores as DBNull.
                    issuedByUserId = linkReader.IsDBNull(2)
                        ? null
                        : linkReader.GetString(2);
                }
            }

            // Expire stale pending rows and bump the revision of every user
            // they involve.
            var expirySweep = await PendingMembershipExpiry.MarkAsync(connection, tx, nowUtc, cancellationToken);
            // Each swept row can name an invitee and an inviter, and each distinct id gets one
            // revision bump. Example: swept rows (u1, A), (u2, A), (u3, null) flatten to u1, A,
            // u2, A, u3, null. The blank filter drops null and Distinct drops the second A,
            // leaving four bumps.
            foreach (var invitee in expirySweep
                         .SelectMany(item => new[] { item.UserId, item.InvitedByUserId })
                         .Where(id => !string.IsNullOrWhiteSpace(id))
                         .Distinct(StringComparer.Ordinal))
            {
                await ContactWrites.BumpRevisionAsync(connection, tx, invitee, cancellationToken);
            }

            // Only whether a row exists matters here. The owner id read from folders is never
            // compared with the caller; ownership is decided from folder_members below.
            var ownerUserId = await ScalarAsync(
                connection, tx,
                "SELECT user_id FROM folders WHERE id = @folder LIMIT 1;",
                ("@folder", folderId), cancellationToken);
            if (ownerUserId is null)
            {
                // This return skips CommitAsync, so the finally disposes an uncommitted
                // transaction and the sweep's expiry marks and revision bumps are rolled back. The
                // same happens for every later return that does not commit first.
                return new InvitationOutcome(InvitationOutcomeKind.FolderNotFound);
            }

            // Only an active, non-removed membership counts. When no such row exists the role is
            // null, fails the ordinal comparison with Owner, and yields NotOwner.
            var actorRole = await ScalarAsync(
                connection, tx,
                """
                SELECT role FROM folder_members
                WHERE folder_id = @folder AND user_id = @caller
                  AND removed_at_utc IS NULL AND status = 'active'
                LIMIT 1;
                """,
                ("@folder", folderId), ("@caller", callerUserId), cancellationToken);
            if (!string.Equals(actorRole, FolderMemberRole.Owner, StringComparison.Ordinal))
            {
                return new InvitationOutcome(InvitationOutcomeKind.NotOwner);
            }

            // The relationship must run from caller to target; a row owned by the target does not
            // satisfy this check.
            var hasContact = await ScalarAsync(
                connection, tx,
                """
                SELECT 1 FROM contact_relationships
                WHERE owner_user_id = @caller AND contact_user_id = @target AND status = 'active'
                LIMIT 1;
                """,
                ("@caller", callerUserId), ("@target", targetUserId), cancellationToken);
            if (hasContact is null)
            {
                return new InvitationOutcome(InvitationOutcomeKind.NotAContact);
            }

            // Runs after the contact check, so a missing user with no relationship row already
            // yielded NotAContact. Only a missing user who still has an active relationship row
            // reaches TargetNotFound.
            var targetExists = await ScalarAsync(
                connection, tx,
                "SELECT id FROM users WHERE id = @target LIMIT 1;",
                ("@target", targetUserId), cancellationToken);
            if (targetExists is null)
            {
                return new InvitationOutcome(InvitationOutcomeKind.TargetNotFound);
            }

            // A target that has blocked the caller blocks invitation creation.
            var blocked = await ScalarAsync(
                connection, tx,
                """
                SELECT 1 FROM contact_relationships
                WHERE owner_user_id = @target AND contact_user_id = @caller AND status = 'blocked'
                LIMIT 1;
                """,
                ("@caller", callerUserId), ("@target", targetUserId), cancellationToken);
            if (blocked is not null)
            {
                return new InvitationOutcome(InvitationOutcomeKind.Blocked);
            }

            // Duplicate send: adopt the row recorded under this idempotency key,
            // or report it expired.
            if (!string.IsNullOrEmpty(idempotencyKey))
            {
                // Matches on folder and key alone, not on the target user or on removed_at_utc. A
                // resend with the same key therefore finds the row that key was first stored on.
                var adopted = await ReadInvitationRowAsync(
                    connection, tx,
                    """
                    SELECT invitation_id, user_id, role, status, invitation_idempotency_key FROM folder_members
                    WHERE folder_id = @folder AND invitation_idempotency_key = @key
                    LIMIT 1;
                    """,
                    [("@folder", folderId), ("@key", idempotencyKey)], cancellationToken);
                if (adopted is not null)
                {
                    // The commit keeps the sweep's writes, which may be what has just turned this
                    // row expired.
                    if (string.Equals(adopted.Status, FolderMembershipStatus.Expired, StringComparison.Ordinal))
                    {
                        await tx.CommitAsync(cancellationToken);
                        return new InvitationOutcome(
                            InvitationOutcomeKind.InvitationExpired,
                            null);
                    }
                    // Every status other than expired, active included, is reported here as
                    // AlreadyPending. The row first gets an invitation id if it lacks one, and the
                    // commit keeps that id along with the sweep's writes.
                    adopted = await EnsureInvitationIdentityAsync(
                        connection, tx, folderId, adopted, nowUtc, cancellationToken);
                    await tx.CommitAsync(cancellationToken);
                    return new InvitationOutcome(
                        InvitationOutcomeKind.AlreadyPending,
                        adopted with { FolderId = folderId });
                }
            }

            // Only live rows count. A removed row for this target is skipped here and rewritten
            // later by the upsert's conflict clause.
            var existing = await ReadInvitationRowAsync(
                connection, tx,
                """
                SELECT invitation_id, user_id, role, status, invitation_idempotency_key FROM folder_members
                WHERE folder_id = @folder AND user_id = @target AND removed_at_utc IS NULL
                LIMIT 1;
                """,
                [("@folder", folderId), ("@target", targetUserId)], cancellationToken);
            // A live row with any other status, for example expired, falls through so the upsert
            // below rewrites it as a fresh pending invitation.
            if (existing is not null)
            {
                if (string.Equals(existing.Status, FolderMembershipStatus.Active, StringComparison.Ordinal))
                {
                    return new InvitationOutcome(InvitationOutcomeKind.AlreadyMember);
                }
                if (string.Equals(existing.Status, FolderMembershipStatus.Pending, StringComparison.Ordinal))
                {
                    existing = await EnsureInvitationIdentityAsync(
                        connection, tx, folderId, existing, nowUtc, cancellationToken);
                    await tx.CommitAsync(cancellationToken);
                    return new InvitationOutcome(
                        InvitationOutcomeKind.AlreadyPending,
                        existing with { FolderId = folderId });
                }
            }

            // The invitation id and the row id are separate 32-hex-digit GUIDs without hyphens.
            // The expiry is nowUtc plus InvitationTtlDays, so an invitation made at time T expires
            // at T plus 14 days.
            var invitationId = Guid.NewGuid().ToString("N");
            var nowIso = nowUtc.UtcDateTime.ToString("O");
            var expiresIso = nowUtc.AddDays(InvitationTtlDays).UtcDateTime.ToString("O");
            await using var insert = connection.CreateCommand();
            insert.Transaction = tx;
            // The conflict clause on (folder_id, user_id) turns an existing row for this pair into
            // a fresh pending invitation in place. It replaces role, inviter, issuer, time,
            // source, key and expiry, and clears removed_at_utc. It does not touch the row's id.
            insert.CommandText =
                """
                INSERT INTO folder_members (
                    id, folder_id, user_id, role, invited_by_user_id, joined_at_utc, status, source,
                    invitation_id, invitation_idempotency_key, invitation_expires_at_utc, issued_by_user_id)
                VALUES (@id, @folder, @target, @role, @caller, @now, 'pending', 'other_account',
                        @invitation_id, @idem, @expires, @issued_by)
                ON CONFLICT(folder_id, user_id) DO UPDATE SET
                    role = excluded.role,
                    invited_by_user_id = excluded.invited_by_user_id,
                    issued_by_user_id = excluded.issued_by_user_id,
                    joined_at_utc = excluded.joined_at_utc,
                    status = 'pending',
                    source = 'other_account',
                    invitation_id = excluded.invitation_id,
                    invitation_idempotency_key = excluded.invitation_idempotency_key,
                    invitation_expires_at_utc = excluded.invitation_expires_at_utc,
                    removed_at_utc = NULL;
                """;
            // Used only when a new row is inserted. On conflict the SET list omits id, so the
            // existing row keeps its id and this value is discarded.
            insert.AddParam("@id", Guid.NewGuid().ToString("N"));
            insert.AddParam("@folder", folderId);
            insert.AddParam("@target", targetUserId);
            insert.AddParam("@role", role);
            insert.AddParam("@caller", callerUserId);
            insert.AddParam("@now", nowIso);
            insert.AddParam("@invitation_id", invitationId);
            // An empty or null key is stored as NULL, so rows created without a key never match
            // the key lookup above.
            insert.AddParam("@idem", !string.IsNullOrEmpty(idempotencyKey) ? idempotencyKey : DBNull.Value);
            insert.AddParam("@expires", expiresIso);
            // The explicit DbType gives the parameter a type even when its value is DBNull.
            insert.AddParam("@issued_by", (object?)issuedByUserId ?? DBNull.Value, DbType.String);
            await insert.ExecuteNonQueryAsync(cancellationToken);
            // Bumps the target and the caller. An issuer taken from the link who is neither of
            // them gets no bump.
            await ContactWrites.BumpRevisionAsync(connection, tx, targetUserId, cancellationToken);
            await ContactWrites.BumpRevisionAsync(connection, tx, callerUserId, cancellationToken);
            await tx.CommitAsync(cancellationToken);
            return new InvitationOutcome(
                InvitationOutcomeKind.Created,
                new ContactFolderInvitationResultDto(
                    InvitationId: invitationId,
                    FolderId: folderId,
                    UserId: targetUserId,
                    Role: role,
                    Status: FolderMembershipStatus.Pending));
        }
        finally
        {
            // Runs on every exit. After a commit, disposal ends the transaction; otherwise the
            // uncommitted work is rolled back.
            await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// A live pending row without an invitation_id gets one, plus an expiry if
    /// it has none, so later lifecycle steps can resolve a single
    /// authoritative id.
    /// </summary>
    private static async Task<ContactFolderInvitationResultDto> EnsureInvitationIdentityAsync(
        DbConnection connection,
        DbTransaction tx,
        string folderId,
        ContactFolderInvitationResultDto row,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        // A row that already has an id is returned as read, and its stored expiry is left
        // unchanged.
        if (!string.IsNullOrEmpty(row.InvitationId))
        {
            return row;
        }

        await using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        // The empty-id guard in WHERE means a row that another transaction gave an id first is not
        // overwritten; this update then changes nothing. COALESCE keeps an existing expiry and
        // only fills a missing one with nowUtc plus the TTL.
        cmd.CommandText =
            """
            UPDATE folder_members
            SET invitation_id = @invitation_id,
                invitation_expires_at_utc = COALESCE(invitation_expires_at_utc, @expires)
            WHERE folder_id = @folder AND user_id = @user AND removed_at_utc IS NULL
              AND (invitation_id IS NULL OR invitation_id = '');
            """;
        var invitationId = Guid.NewGuid().ToString("N");
        cmd.AddParam("@invitation_id", invitationId);
        cmd.AddParam("@expires", nowUtc.AddDays(InvitationTtlDays).UtcDateTime.ToString("O"));
        cmd.AddParam("@folder", folderId);
        cmd.AddParam("@user", row.ContactUserId);
        var updated = await cmd.ExecuteNonQueryAsync(cancellationToken);
        // Zero rows changed means the id is already set or the live row is gone. The re-read
        // returns the stored id; if no live row remains, the input row comes back unchanged with
        // its empty id.
        if (updated == 0)
        {
            var reread = await ReadInvitationRowAsync(
                connection,
                tx,
                """
                SELECT invitation_id, user_id, role, status, invitation_idempotency_key FROM folder_members
                WHERE folder_id = @folder AND user_id = @user AND removed_at_utc IS NULL
                LIMIT 1;
                """,
                [("@folder", folderId),
                ("@user", row.ContactUserId)],
                cancellationToken);
            return reread ?? row;
        }

        // The row read earlier does not reflect the update, so the new id is copied onto it.
        return row with { InvitationId = invitationId };
    }

    /// <summary>
    /// Convenience overloads that pack one or two name/value pairs into the array form.
    /// </summary>
    private static async Task<string?> ScalarAsync(
        DbConnection connection, DbTransaction tx, string sql, (string Name, string Value) p1, CancellationToken cancellationToken)
        => await ScalarAsync(connection, tx, sql, [p1], cancellationToken);

    private static async Task<string?> ScalarAsync(
        DbConnection connection, DbTransaction tx, string sql,
        (string Name, string Value) p1, (string Name, string Value) p2, CancellationToken cancellationToken)
        => await ScalarAsync(connection, tx, sql, [p1, p2], cancellationToken);

    private static async Task<string?> ScalarAsync(
        DbConnection connection,
        DbTransaction tx,
        string sql,
        (string Name, string Value)[] parameters,
        CancellationToken cancellationToken)
    {
        await using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            cmd.AddParam(name, value);
        }
        var result = await cmd.ExecuteScalarAsync(cancellationToken);
        // ExecuteScalarAsync yields the first column of the first row. No row gives null and a
        // NULL column gives DBNull, and both map to null. A numeric result such as SELECT 1
        // becomes the string "1"; callers only test for null.
        return result is null or DBNull ? null : Convert.ToString(result);
    }

    /// <summary>
    /// Reads invitation identity fields from folder_members. Returns null when
    /// no matching row exists.
    /// </summary>
    private static async Task<ContactFolderInvitationResultDto?> ReadInvitationRowAsync(
        DbConnection connection,
        DbTransaction tx,
        string sql,
        (string Name, string Value)[] parameters,
        CancellationToken cancellationToken)
    {
        await using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            cmd.AddParam(name, value);
        }

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        var hasRow = await reader.ReadAsync(cancellationToken);
        if (!hasRow)
        {
            return null;
        }

        // FolderId is left empty because the queries do not select it, and callers fill it with a
        // with expression before returning. A NULL invitation_id becomes the empty string that
        // EnsureInvitationIdentityAsync tests for.
        return new ContactFolderInvitationResultDto(
            InvitationId: reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
            FolderId: string.Empty,
            UserId: reader.GetString(1),
            Role: FolderMemberRole.Normalize(reader.IsDBNull(2) ? null : reader.GetString(2)),
            Status: FolderMembershipStatus.Normalize(reader.IsDBNull(3) ? null : reader.GetString(3)))
        {
            IdempotencyKey = reader.IsDBNull(4) ? null : reader.GetString(4)
        };
    }
}
