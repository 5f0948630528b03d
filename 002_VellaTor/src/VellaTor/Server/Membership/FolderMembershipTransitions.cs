/*
 * Implements the transactional state changes on folder_members rows: accepting a pending
 * invitation, removing a member, and changing a member's role. Each public method opens its own
 * transaction, reads the current row through ReadRowAsync, and runs ordered checks that map to an
 * outcome enum. It then issues a conditional UPDATE whose WHERE clause repeats those
 * preconditions, so a concurrent change yields zero affected rows instead of an overwrite; on zero
 * rows the row is re-read and mapped to an outcome. Related writes (invite consumption or
 * revocation, revision bumps, key retirement, workspace projection) share the transaction and
 * commit or roll back with the row change.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Data;
using VellaTor.Server.Contacts;

namespace VellaTor.Server.Membership;

/// <summary>
/// Holds no state of its own; everything lives in the database, and each public method owns the
/// transaction it opens on the caller's connection.
/// </summary>
internal static class FolderMembershipTransitions
{
    /// <summary>
    /// Moves a pending membership to active. The checks run in a fixed order, and the first match
    /// decides the result. An already-active row returns AlreadyActive before folder liveness is
    /// checked, so repeated accepts are idempotent. Every path commits except the seat refusal,
    /// which rolls back. Plan limits are enforced only when enforcePlanLimits is set.
    /// </summary>
    public static async Task<MembershipAcceptOutcome> AcceptAsync(
        DbConnection connection,
        string folderId,
        string userId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default,
        bool enforcePlanLimits = false)
    {
        string? billingOwner = null;
        // With SQLite, deferred: false takes the write lock at BEGIN rather than at the first
        // write, so this read-check-update sequence is not interleaved with another writer. Other
        // providers use their default transaction.
        var tx = connection is SqliteConnection sqlite
            ? sqlite.BeginTransaction(deferred: false)
            : await connection.BeginTransactionAsync(cancellationToken);

        try
        {
            var current = await ReadRowAsync(connection, tx, folderId, userId, cancellationToken);
            // ReadRowAsync maps a NULL status to "active", so rows with no status also take this
            // early return.
            if (current is not null
                && !current.Removed
                && string.Equals(current.Status, "active", StringComparison.Ordinal))
            {
                await tx.CommitAsync(cancellationToken);
                return MembershipAcceptOutcome.AlreadyActive;
            }

            // The folder counts as live only if its folders row exists and it has at least one
            // active, unremoved owner.
            var folderLive = await FolderIsLiveAsync(connection, tx, folderId, cancellationToken);
            if (!folderLive)
            {
                // Acceptance applies only while the folder is still live and its owner active.
                await tx.CommitAsync(cancellationToken);
                return MembershipAcceptOutcome.FolderUnavailable;
            }

            if (current is null)
            {
                await tx.CommitAsync(cancellationToken);
                return MembershipAcceptOutcome.MemberNotFound;
            }

            if (current.Removed)
            {
                await tx.CommitAsync(cancellationToken);
                return MembershipAcceptOutcome.MembershipRevoked;
            }

            // Any non-pending status, such as the 'expired' written by MarkExpiredAsync, is
            // reported as InvitationExpired.
            if (!string.Equals(current.Status, "pending", StringComparison.Ordinal))
            {
                await tx.CommitAsync(cancellationToken);
                return MembershipAcceptOutcome.InvitationExpired;
            }

            // The seat decision stays null when limits are off or the folder has no billing owner.
            // Only a non-null refused decision blocks activation, and that happens later, after
            // the revocation and expiry paths have had their chance to return.
            CollaboratorCapacityDecision? seat = null;
            if (enforcePlanLimits)
            {
                // Returns null when no folders row exists or its user_id is not a string, which
                // skips the capacity check.
                billingOwner = await ReadBillingOwnerAsync(connection, tx, folderId, cancellationToken);
                if (billingOwner is not null)
                {
                    // Evaluate under the transaction snapshot against the owner's capacity.
                    seat = await CollaboratorCapacity.CheckAsync(
                        connection,
                        tx,
                        billingOwner,
                        userId,
                        current.Role,
                        cancellationToken,
                        nowUtc);
                }
            }

            // When the recorded issuer is no longer an active owner of the folder, the invitation
            // is withdrawn instead of accepted. The originating invite is revoked, the pending row
            // is soft-removed, and revisions are bumped. A blank issuer skips this check entirely.
            if (!string.IsNullOrWhiteSpace(current.IssuedByUserId)
                && !await IsActiveOwnerAsync(connection, tx, folderId, current.IssuedByUserId, cancellationToken))
            {
                await EmailAddressedInvitations.RevokeOriginatingInviteAsync(
                    connection,
                    tx,
                    current.InvitationIdempotencyKey,
                    folderId,
                    nowUtc,
                    cancellationToken);
                var withdraw = connection.CreateCommand();
                withdraw.Transaction = tx;
                // Matches only rows that are still pending and unremoved, so it can never remove a
                // member who has already become active.
                withdraw.CommandText = """
                    UPDATE folder_members
                    SET removed_at_utc = @removed_at_utc
                    WHERE folder_id = @folder_id AND user_id = @user_id
                      AND removed_at_utc IS NULL AND status = 'pending';
                    """;
                withdraw.AddParam("@removed_at_utc", nowUtc.UtcDateTime.ToString("O"));
                withdraw.AddParam("@folder_id", folderId);
                withdraw.AddParam("@user_id", userId);
                await withdraw.ExecuteNonQueryAsync(cancellationToken);
                // Invitee, inviter and issuer are each bumped at most once. Blank ids are dropped
                // and duplicates are removed by ordinal comparison, which is also why the
                // null-forgiving operator below holds.
                foreach (var revisionUser in new[] { userId, current.InvitedByUserId, current.IssuedByUserId }
                             .Where(id => !string.IsNullOrWhiteSpace(id))
                             .Distinct(StringComparer.Ordinal))
                {
                    await ContactWrites.BumpRevisionAsync(connection, tx, revisionUser!, cancellationToken);
                }
                await tx.CommitAsync(cancellationToken);
                return MembershipAcceptOutcome.MembershipRevoked;
            }

            // Records whether the idempotency key names an originating invite. This is captured
            // before consumption and used after activation to bump revisions only when an email
            // invite was actually consumed.
            var sourceWasOpen = EmailAddressedInvitations.TryGetOriginatingInviteId(
                current.InvitationIdempotencyKey,
                out _);
            // Consumes the originating invite inside this transaction. The returned state decides
            // between withdrawing and activating the membership.
            var originatingInvite = await EmailAddressedInvitations.ConsumeOriginatingInviteAsync(
                connection,
                tx,
                current.InvitationIdempotencyKey,
                folderId,
                nowUtc,
                cancellationToken);
            // An invite in the Invalid, Revoked or Expired state withdraws the membership. Any
            // other state continues toward activation.
            if (originatingInvite is EmailAddressedInvitations.OriginatingInviteState.Invalid
                or EmailAddressedInvitations.OriginatingInviteState.Revoked
                or EmailAddressedInvitations.OriginatingInviteState.Expired)
            {
                var withdraw = connection.CreateCommand();
                withdraw.Transaction = tx;
                // The idempotency key predicate narrows the removal to the row created by this
                // particular invite. Unlike the issuer path above, only the invitee and inviter
                // get revision bumps here.
                withdraw.CommandText = """
                    UPDATE folder_members
                    SET removed_at_utc = @removed_at_utc
                    WHERE folder_id = @folder_id AND user_id = @user_id
                      AND removed_at_utc IS NULL AND status = 'pending'
                      AND invitation_idempotency_key = @invitation_idempotency_key;
                    """;
                withdraw.AddParam("@removed_at_utc", nowUtc.UtcDateTime.ToString("O"));
                withdraw.AddParam("@folder_id", folderId);
                withdraw.AddParam("@user_id", userId);
                withdraw.AddParam("@invitation_idempotency_key", current.InvitationIdempotencyKey!);
                await withdraw.ExecuteNonQueryAsync(cancellationToken);
                await ContactWrites.BumpRevisionAsync(connection, tx, userId, cancellationToken);
                if (!string.IsNullOrWhiteSpace(current.InvitedByUserId))
                    await ContactWrites.BumpRevisionAsync(connection, tx, current.InvitedByUserId, cancellationToken);
                await tx.CommitAsync(cancellationToken);
                return MembershipAcceptOutcome.MembershipRevoked;
            }

            // A missing or unparsable expiry counts as expired. For example, a null expiry fails
            // TryParse, so the invitation is marked expired here.
            if (IsExpiredOrInvalid(current.InvitationExpiresAtUtc, nowUtc))
            {
                // The update matches only the expiry value that was read earlier. A false result
                // means the row changed after that read.
                var expired = await MarkExpiredAsync(connection, tx, folderId, userId, current.InvitationExpiresAtUtc, cancellationToken);
                if (expired)
                {
                    await tx.CommitAsync(cancellationToken);
                    return MembershipAcceptOutcome.InvitationExpired;
                }

                // Lost an optimistic preflight race with acceptance, renewal, or removal.
                current = await ReadRowAsync(connection, tx, folderId, userId, cancellationToken);
                await tx.CommitAsync(cancellationToken);
                // A row that was removed meanwhile reports MembershipRevoked. Anything else,
                // including a row that has since become active, reports InvitationExpired.
                return current?.Removed == true
                    ? MembershipAcceptOutcome.MembershipRevoked
                    : MembershipAcceptOutcome.InvitationExpired;
            }

            // Seat refusal is checked after the expiry check, so an expired invitation reports
            // InvitationExpired rather than CollaboratorLimitReached.
            if (seat is not null && !seat.Allowed)
            {
                // The rollback discards the invite consumption done above. The refusal marker is
                // written afterwards without the transaction, so it does not depend on this
                // rolled-back work.
                await tx.RollbackAsync(cancellationToken);
                await SeatRefusalMarker.TryMarkAsync(
                    connection, folderId, userId, current.InvitationExpiresAtUtc, nowUtc, cancellationToken);
                return MembershipAcceptOutcome.CollaboratorLimitReached;
            }

            var cmd = connection.CreateCommand();
            cmd.Transaction = tx;
            // The WHERE clause repeats every precondition plus the exact expiry string that was
            // read. A concurrent accept, removal or renewal therefore affects zero rows. A null
            // expiry never reaches this point because IsExpiredOrInvalid treats it as expired, so
            // plain equality is enough here.
            cmd.CommandText = """
                UPDATE folder_members
                SET status = 'active'
                WHERE folder_id = @folder_id
                  AND user_id = @user_id
                  AND removed_at_utc IS NULL
                  AND status = 'pending'
                  AND invitation_expires_at_utc = @invitation_expires_at_utc;
                """;
            cmd.AddParam("@folder_id", folderId);
            cmd.AddParam("@user_id", userId);
            cmd.AddParam("@invitation_expires_at_utc", current.InvitationExpiresAtUtc);

            var affected = await cmd.ExecuteNonQueryAsync(cancellationToken);
            if (affected > 0)
            {
                // Activation clears any earlier seat-refusal marker and projects the member into
                // the team workspace within the same transaction.
                await SeatRefusalMarker.ClearAsync(
                    connection,
                    tx,
                    folderId,
                    userId,
                    cancellationToken);
                await TeamWorkspaceStore.ProjectMemberAsync(connection, tx, folderId, userId, nowUtc, cancellationToken);
                // Revisions are bumped only when the key named an invite and consumption actually
                // succeeded in this call.
                if (sourceWasOpen && originatingInvite == EmailAddressedInvitations.OriginatingInviteState.Consumed)
                {
                    await ContactWrites.BumpRevisionAsync(connection, tx, userId, cancellationToken);
                    if (!string.IsNullOrWhiteSpace(current.InvitedByUserId))
                        await ContactWrites.BumpRevisionAsync(connection, tx, current.InvitedByUserId, cancellationToken);
                }
                await tx.CommitAsync(cancellationToken);
                return MembershipAcceptOutcome.Activated;
            }

            // Concurrent accept, removal, or renewal won between the transaction
            // snapshot and this update; treat as forward progress, never reactivation.
            current = await ReadRowAsync(connection, tx, folderId, userId, cancellationToken);
            await tx.CommitAsync(cancellationToken);
            // Outcomes after a lost race: no row gives MemberNotFound, a removed row gives
            // MembershipRevoked, an active row gives AlreadyActive, and an expired pending row
            // gives InvitationExpired. Any other state, such as a pending row with a renewed
            // expiry, gives MembershipRevoked.
            if (current is null) return MembershipAcceptOutcome.MemberNotFound;
            if (current.Removed) return MembershipAcceptOutcome.MembershipRevoked;
            if (string.Equals(current.Status, "active", StringComparison.Ordinal))
                return MembershipAcceptOutcome.AlreadyActive;
            return IsExpiredOrInvalid(current.InvitationExpiresAtUtc, nowUtc)
                ? MembershipAcceptOutcome.InvitationExpired
                : MembershipAcceptOutcome.MembershipRevoked;
        }
        finally
        {
            // Disposing a transaction that was never committed, for example after an exception,
            // rolls it back.
            if (tx is not null) await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Soft-removes a membership by stamping removed_at_utc. A null actorUserId skips
    /// authorization. An actor removing themselves needs no owner check. Any other actor must be an
    /// active owner.
    /// </summary>
    public static async Task<MembershipRemoveOutcome> RemoveAsync(
        DbConnection connection,
        string folderId,
        string userId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default,
        string? actorUserId = null)
    {
        var tx = connection is SqliteConnection sqlite
            ? sqlite.BeginTransaction(deferred: false)
            : await connection.BeginTransactionAsync(cancellationToken);

        try
        {
            // For a pending row, the originating invite is revoked first. The Forbidden path below
            // rolls this back, so an unauthorized call leaves the invite intact.
            var row = await ReadRowAsync(connection, tx, folderId, userId, cancellationToken);
            if (row is not null
                && !row.Removed
                && string.Equals(row.Status, "pending", StringComparison.Ordinal))
            {
                await EmailAddressedInvitations.RevokeOriginatingInviteAsync(
                    connection,
                    tx,
                    row.InvitationIdempotencyKey,
                    folderId,
                    nowUtc,
                    cancellationToken);
            }

            // Owner rows are locked before the ownership check, so the actor's ownership cannot
            // change between the check and the update. On SQLite the immediate transaction serves
            // this purpose.
            await LockOwnerRowsAsync(connection, tx, folderId, cancellationToken);
            if (actorUserId is not null
                && !string.Equals(actorUserId, userId, StringComparison.Ordinal)
                && !await IsActiveOwnerAsync(connection, tx, folderId, actorUserId, cancellationToken))
            {
                await tx.RollbackAsync(cancellationToken);
                return MembershipRemoveOutcome.Forbidden;
            }

            var cmd = connection.CreateCommand();
            cmd.Transaction = tx;
            // The EXISTS clause removes an owner only if another unremoved owner remains. Example:
            // with owners A and B, removing A matches because B exists. Removing B afterwards
            // finds no other owner and affects zero rows. The other owner's status is not checked.
            cmd.CommandText = """
                UPDATE folder_members
                SET removed_at_utc = @removed_at_utc
                WHERE folder_id = @folder_id
                  AND user_id = @user_id
                  AND removed_at_utc IS NULL
                  AND (
                        role <> 'owner'
                     OR EXISTS (
                            SELECT 1 FROM folder_members other
                            WHERE other.folder_id = @folder_id
                              AND other.role = 'owner'
                              AND other.removed_at_utc IS NULL
                              AND other.user_id <> @user_id)
                  );
                """;
            cmd.AddParam("@folder_id", folderId);
            cmd.AddParam("@user_id", userId);
            cmd.AddParam("@removed_at_utc", nowUtc.UtcDateTime.ToString("O"));

            var affected = await cmd.ExecuteNonQueryAsync(cancellationToken);
            if (affected > 0)
            {
                // After removal, pending access-request columns are cleared, the user's device key
                // envelopes and subscriptions are retired, invites and pending memberships issued
                // by the user are revoked, and the workspace projection is updated.
                await FolderAccessRequestEndpoints.ClearRequestColumnsIfPresentAsync(
                    connection,
                    tx,
                    folderId,
                    userId,
                    cancellationToken);
                await RetireKeyMaterialAsync(connection, tx, folderId, userId, cancellationToken);
                await RevokeGrantsIssuedByUserAsync(
                    connection, tx, folderId, userId, nowUtc, cancellationToken);
                await TeamWorkspaceStore.ProjectMemberAsync(
                    connection,
                    tx,
                    folderId,
                    userId,
                    nowUtc,
                    cancellationToken);
                await tx.CommitAsync(cancellationToken);
                return MembershipRemoveOutcome.Removed;
            }

            // Idempotent when already removed; refuse when the row is the sole owner.
            row = await ReadRowAsync(connection, tx, folderId, userId, cancellationToken);
            await tx.CommitAsync(cancellationToken);
            // Mapping when zero rows were affected: no row or an already-removed row gives
            // AlreadyRemoved, an owner row gives LastOwnerCannotBeRemoved, and anything else gives
            // OwnerRequired.
            return row is null || row.Removed
                ? MembershipRemoveOutcome.AlreadyRemoved
                : string.Equals(row.Role, "owner", StringComparison.Ordinal)
                    ? MembershipRemoveOutcome.LastOwnerCannotBeRemoved
                    : MembershipRemoveOutcome.OwnerRequired;
        }
        finally
        {
            if (tx is not null) await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Changes the role of an active, non-owner member. Owners are immutable. Unlike RemoveAsync,
    /// an actor may not target themselves. The seat check throws instead of returning an outcome,
    /// so the transaction is disposed uncommitted in the finally block.
    /// </summary>
    public static async Task<MembershipRoleChangeOutcome> ChangeRoleAsync(
        DbConnection connection,
        string folderId,
        string userId,
        string role,
        string? ownerUserId = null,
        bool enforcePlanLimits = false,
        CancellationToken cancellationToken = default,
        string? actorUserId = null)
    {
        var tx = connection is SqliteConnection sqlite
            ? sqlite.BeginTransaction(deferred: false)
            : await connection.BeginTransactionAsync(cancellationToken);

        try
        {
            var row = await ReadRowAsync(connection, tx, folderId, userId, cancellationToken);
            if (row is null || row.Removed)
            {
                await tx.CommitAsync(cancellationToken);
                return MembershipRoleChangeOutcome.MemberNotFound;
            }

            if (string.Equals(row.Role, "owner", StringComparison.Ordinal))
            {
                await tx.CommitAsync(cancellationToken);
                return MembershipRoleChangeOutcome.OwnerRoleImmutable;
            }

            if (!string.Equals(row.Status, "active", StringComparison.Ordinal))
            {
                await tx.CommitAsync(cancellationToken);
                return MembershipRoleChangeOutcome.MemberPending;
            }

            // The capacity owner comes from the caller; it is not read from the folders row as it
            // is in AcceptAsync.
            if (enforcePlanLimits && ownerUserId is not null)
            {
                var seat = await CollaboratorCapacity.CheckAsync(
                    connection,
                    tx,
                    ownerUserId,
                    userId,
                    role,
                    cancellationToken);
                if (!seat.Allowed)
                {
                    // Throwing here skips the commit, and disposing the transaction in the finally
                    // block discards it.
                    throw CollaboratorCapacity.Exceeded(
                        seat,
                        "Upgrade workspace capacity to grant folder access to another person.");
                }
            }

            if (actorUserId is not null)
            {
                await LockOwnerRowsAsync(connection, tx, folderId, cancellationToken);
                if (string.Equals(actorUserId, userId, StringComparison.Ordinal)
                    || !await IsActiveOwnerAsync(connection, tx, folderId, actorUserId, cancellationToken))
                {
                    await tx.RollbackAsync(cancellationToken);
                    return MembershipRoleChangeOutcome.Forbidden;
                }
            }

            var cmd = connection.CreateCommand();
            cmd.Transaction = tx;
            // Repeats the checks made above, so a member who became an owner, was removed or
            // stopped being active in the meantime is left unchanged.
            cmd.CommandText = """
                UPDATE folder_members
                SET role = @role
                WHERE folder_id = @folder_id
                  AND user_id = @user_id
                  AND removed_at_utc IS NULL
                  AND role <> 'owner'
                  AND status = 'active';
                """;
            cmd.AddParam("@role", role);
            cmd.AddParam("@folder_id", folderId);
            cmd.AddParam("@user_id", userId);

            var affected = await cmd.ExecuteNonQueryAsync(cancellationToken);
            if (affected > 0)
            {
                // Pending access-request columns are cleared only when the role actually changed.
                // The projection that follows uses the wall clock, because this method takes no
                // nowUtc.
                await FolderAccessRequestEndpoints.ClearRequestColumnsIfPresentAsync(
                    connection,
                    tx,
                    folderId,
                    userId,
                    cancellationToken);

                // Role changes concern both the changed member and the acting
                // owner; bump the revisions of each side.
                if (await UsersTableExistsAsync(connection, tx, cancellationToken))
                {
                    // Bumps run only when a users table exists. The ordinal comparisons bump the
                    // member, actor and owner at most once each, even when they are the same user.
                    await ContactWrites.BumpRevisionAsync(connection, tx, userId, cancellationToken);
                    if (!string.IsNullOrWhiteSpace(actorUserId)
                        && !string.Equals(actorUserId, userId, StringComparison.Ordinal))
                    {
                        await ContactWrites.BumpRevisionAsync(connection, tx, actorUserId!, cancellationToken);
                    }
                    if (!string.IsNullOrWhiteSpace(ownerUserId)
                        && !string.Equals(ownerUserId, userId, StringComparison.Ordinal)
                        && !string.Equals(ownerUserId, actorUserId, StringComparison.Ordinal))
                    {
                        await ContactWrites.BumpRevisionAsync(connection, tx, ownerUserId!, cancellationToken);
                    }
                }

                // The target's role changed: reproject its membership.
                await TeamWorkspaceStore.ProjectMemberAsync(
                    connection, tx, folderId, userId, DateTimeOffset.UtcNow, cancellationToken);
            }
            await tx.CommitAsync(cancellationToken);
            // Zero affected rows is reported as MemberPending, whatever change made the update
            // miss.
            return affected > 0 ? MembershipRoleChangeOutcome.Applied : MembershipRoleChangeOutcome.MemberPending;
        }
        finally
        {
            if (tx is not null) await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Runs only from RemoveAsync, in three ordered steps. First, it revokes the user's open
    /// invites that are not bound to an account. Second, it collects pending memberships that the
    /// user issued or that are linked to such invites by an 'email-invite:' key. Third, it
    /// soft-removes those memberships and bumps revisions. The collection must run before the
    /// removal because the removal makes those rows stop matching.
    /// </summary>
    private static async Task RevokeGrantsIssuedByUserAsync(
        DbConnection connection,
        DbTransaction tx,
        string folderId,
        string userId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        // One timestamp is shared by both updates, so revoked invites and removed rows carry the
        // same time.
        var now = nowUtc.UtcDateTime.ToString("O");
        var revoke = connection.CreateCommand();
        try
        {
            revoke.Transaction = tx;
            revoke.CommandText =
                """
                UPDATE invites
                SET revoked_at_utc = @now
                WHERE folder_id = @folder_id
                  AND created_by_user_id = @user_id
                  AND (account_user_id IS NULL OR account_user_id = '')
                  AND consumed_at_utc IS NULL
                  AND revoked_at_utc IS NULL;
                """;
            revoke.AddParam("@folder_id", folderId);
            revoke.AddParam("@user_id", userId);
            revoke.AddParam("@now", now);
            await revoke.ExecuteNonQueryAsync(cancellationToken);
        }
        finally { if (revoke is not null) await revoke.DisposeAsync(); }

        var affectedUsers = new List<string>();

        revoke = connection.CreateCommand();
        try
        {
            revoke.Transaction = tx;
            // The invite subquery does not filter on revoked_at_utc or consumed_at_utc, so it
            // still finds the invites that the first statement has just revoked.
            revoke.CommandText =
                """
                SELECT user_id, invited_by_user_id FROM folder_members WHERE folder_id = @folder_id
                  AND status = 'pending'
                  AND removed_at_utc IS NULL
                  AND (issued_by_user_id = @user_id
                       OR ((issued_by_user_id IS NULL OR issued_by_user_id = @user_id)
                           AND invitation_idempotency_key IN (
                            SELECT 'email-invite:' || i.id
                            FROM invites i
                            WHERE i.folder_id = @folder_id
                              AND i.created_by_user_id = @user_id
                              AND (i.account_user_id IS NULL OR i.account_user_id = ''))));
                """;
            revoke.AddParam("@folder_id", folderId);
            revoke.AddParam("@user_id", userId);
            // The reader is disposed when the try block exits, before the next command runs on the
            // same connection.
            await using var affected = await revoke.ExecuteReaderAsync(cancellationToken);
            while (await affected.ReadAsync(cancellationToken))
            {
                // Both the invitee and, when present, the inviter of each withdrawn row are
                // collected for revision bumps.
                affectedUsers.Add(affected.GetString(0));
                if (!affected.IsDBNull(1)) affectedUsers.Add(affected.GetString(1));
            }
        }
        finally { if (revoke is not null) await revoke.DisposeAsync(); }

        // With no pending rows to withdraw, the method returns early and bumps no revisions, not
        // even the removed user's.
        if (affectedUsers.Count == 0)
            return;

        revoke = connection.CreateCommand();
        try
        {
            revoke.Transaction = tx;
            // Uses the same predicate as the select above, so it removes exactly the rows that
            // were collected.
            revoke.CommandText =
                """
                UPDATE folder_members SET removed_at_utc = @now WHERE folder_id = @folder_id
                  AND status = 'pending'
                  AND removed_at_utc IS NULL
                  AND (issued_by_user_id = @user_id
                       OR ((issued_by_user_id IS NULL OR issued_by_user_id = @user_id)
                           AND invitation_idempotency_key IN (
                            SELECT 'email-invite:' || i.id
                            FROM invites i
                            WHERE i.folder_id = @folder_id
                              AND i.created_by_user_id = @user_id
                              AND (i.account_user_id IS NULL OR i.account_user_id = ''))));
                """;
            revoke.AddParam("@folder_id", folderId);
            revoke.AddParam("@user_id", userId);
            revoke.AddParam("@now", now);
            await revoke.ExecuteNonQueryAsync(cancellationToken);
        }
        finally { if (revoke is not null) await revoke.DisposeAsync(); }

        // The removed user is added so their revision is bumped too. The Distinct call collapses
        // users who appear more than once.
        affectedUsers.Add(userId);
        foreach (var revisionUser in affectedUsers
                     .Where(id => !string.IsNullOrWhiteSpace(id))
                     .Distinct(StringComparer.Ordinal))
            await ContactWrites.BumpRevisionAsync(connection, tx, revisionUser, cancellationToken);
    }

    /// <summary>
    /// Lets a caller that holds its own transaction re-check an actor's ownership with the owner
    /// rows locked first.
    /// </summary>
    internal static async Task<bool> ActorIsStillOwnerAsync(
        DbConnection connection,
        DbTransaction tx,
        string folderId,
        string actorUserId,
        CancellationToken cancellationToken = default)
    {
        await LockOwnerRowsAsync(connection, tx, folderId, cancellationToken);
        return await IsActiveOwnerAsync(connection, tx, folderId, actorUserId, cancellationToken);
    }

    /// <summary>
    /// On SQLite this returns immediately, since the immediate transaction already holds the
    /// database write lock. Otherwise FOR UPDATE locks the live owner rows. ORDER BY user_id takes
    /// the locks in a consistent order across transactions, and the reader is drained so every
    /// matched row is fetched.
    /// </summary>
    private static async Task LockOwnerRowsAsync(
        DbConnection connection,
        DbTransaction tx,
        string folderId,
        CancellationToken cancellationToken)
    {
        if (connection is SqliteConnection)
            return;

        await using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            """
            SELECT 1 FROM folder_members
            WHERE folder_id = @folder_id AND role = 'owner' AND removed_at_utc IS NULL
            ORDER BY user_id
            FOR UPDATE;
            """;
        cmd.AddParam("@folder_id", folderId);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken)) { }
    }

    /// <summary>
    /// Requires an unremoved row with role "owner" and status "active". Because ReadRowAsync maps a
    /// NULL status to "active", an owner row without a status also passes.
    /// </summary>
    private static async Task<bool> IsActiveOwnerAsync(
        DbConnection connection,
        DbTransaction tx,
        string folderId,
        string actorUserId,
        CancellationToken cancellationToken)
    {
        var row = await ReadRowAsync(connection, tx, folderId, actorUserId, cancellationToken);
        return row is not null
            && !row.Removed
            && row.Role == "owner"
            && row.Status == "active";
    }

    /// <summary>
    /// Reads at most one row per folder and user. A NULL role becomes an empty string, a NULL
    /// status becomes "active", and Removed is true whenever removed_at_utc is set.
    /// </summary>
    private static async Task<MembershipRow?> ReadRowAsync(
        DbConnection connection,
        DbTransaction tx,
        string folderId,
        string userId,
        CancellationToken cancellationToken)
    {
        var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            """
            SELECT role, status, removed_at_utc, invitation_expires_at_utc,
                   invitation_idempotency_key, invited_by_user_id, issued_by_user_id
            FROM folder_members
            WHERE folder_id = @folder_id AND user_id = @user_id
            LIMIT 1;
            """;
        cmd.AddParam("@folder_id", folderId);
        cmd.AddParam("@user_id", userId);

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken)) return null;

        return new MembershipRow(
            reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
            reader.IsDBNull(1) ? "active" : reader.GetString(1),
            !reader.IsDBNull(2),
            reader.IsDBNull(3) ? null : reader.GetString(3),
            reader.IsDBNull(4) ? null : reader.GetString(4),
            reader.IsDBNull(5) ? null : reader.GetString(5),
            reader.IsDBNull(6) ? null : reader.GetString(6));
    }

    /// <summary>
    /// Returns the folder's user_id, or null when no folders row exists or the value is not a
    /// string.
    /// </summary>
    private static async Task<string?> ReadBillingOwnerAsync(
        DbConnection connection,
        DbTransaction tx,
        string folderId,
        CancellationToken cancellationToken)
    {
        var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT user_id FROM folders WHERE id = @folder_id LIMIT 1;";
        cmd.AddParam("@folder_id", folderId);
        var raw = await cmd.ExecuteScalarAsync(cancellationToken);
        return raw as string;
    }

    /// <summary>
    /// Non-null only when the folder row exists and has an active, unremoved owner. A folder with
    /// only pending or removed owners is not live.
    /// </summary>
    private static async Task<bool> FolderIsLiveAsync(
        DbConnection connection,
        DbTransaction tx,
        string folderId,
        CancellationToken cancellationToken)
    {
        var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            """
            SELECT 1
            FROM folders f
            WHERE f.id = @folder_id
              AND EXISTS (
                SELECT 1
                FROM folder_members owner
                WHERE owner.folder_id = f.id
                  AND owner.role = 'owner'
                  AND owner.status = 'active'
                  AND owner.removed_at_utc IS NULL)
            LIMIT 1;
            """;
        cmd.AddParam("@folder_id", folderId);
        return await cmd.ExecuteScalarAsync(cancellationToken) is not null;
    }

    /// <summary>
    /// RoundtripKind keeps the offset written by "O" formatting. An expiry equal to nowUtc counts
    /// as expired, and a null or empty string fails parsing and also counts as expired.
    /// </summary>
    private static bool IsExpiredOrInvalid(string? expiresAtUtc, DateTimeOffset nowUtc)
    {
        return !DateTimeOffset.TryParse(expiresAtUtc, CultureInfo.InvariantCulture,
                   DateTimeStyles.RoundtripKind, out var expires)
               || expires <= nowUtc;
    }

    /// <summary>
    /// The extra IS NULL branch lets a row with no expiry be matched, because "= NULL" is never
    /// true in SQL. Passing DbType.String gives the parameter a type even when its value is DBNull.
    /// </summary>
    private static async Task<bool> MarkExpiredAsync(
        DbConnection connection,
        DbTransaction tx,
        string folderId,
        string userId,
        string? expiresAtUtc,
        CancellationToken cancellationToken)
    {
        var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            """
            UPDATE folder_members
            SET status = 'expired'
            WHERE folder_id = @folder_id
              AND user_id = @user_id
              AND removed_at_utc IS NULL
              AND status = 'pending'
              AND (invitation_expires_at_utc = @invitation_expires_at_utc
                   OR (invitation_expires_at_utc IS NULL AND @invitation_expires_at_utc IS NULL));
            """;
        cmd.AddParam("@folder_id", folderId);
        cmd.AddParam("@user_id", userId);
        cmd.AddParam("@invitation_expires_at_utc", (object?)expiresAtUtc ?? DBNull.Value, DbType.String);

        var affected = await cmd.ExecuteNonQueryAsync(cancellationToken);
        return affected > 0;
    }

    /// <summary>
    /// Deletes the folder key envelopes addressed to the user's devices and disables those devices'
    /// folder subscriptions, keeping the subscription rows. Both statements go in one command text.
    /// </summary>
    private static async Task RetireKeyMaterialAsync(
        DbConnection connection,
        DbTransaction tx,
        string folderId,
        string userId,
        CancellationToken cancellationToken)
    {
        var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            """
            DELETE FROM folder_key_envelopes
            WHERE folder_id = @folder_id
              AND target_device_id IN (SELECT id FROM devices WHERE user_id = @user_id);
            UPDATE folder_device_subs
            SET enabled = 0
            WHERE folder_id = @folder_id
              AND device_id IN (SELECT id FROM devices WHERE user_id = @user_id);
            """;
        cmd.AddParam("@folder_id", folderId);
        cmd.AddParam("@user_id", userId);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Chooses the query by ServerDb.Backend rather than by connection type. to_regclass yields
    /// null for an unknown name, so Postgres returns a boolean. The SQLite query returns 1 or no
    /// row, which is why the result is checked differently per backend.
    /// </summary>
    private static async Task<bool> UsersTableExistsAsync(
        DbConnection connection,
        DbTransaction tx,
        CancellationToken cancellationToken)
    {
        await using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = ServerDb.Backend == DbBackend.Postgres
            ? "SELECT to_regclass('users') IS NOT NULL;"
            : "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'users' LIMIT 1;";
        var value = await cmd.ExecuteScalarAsync(cancellationToken);
        return ServerDb.Backend == DbBackend.Postgres ? value is true : value is not null;
    }
}
