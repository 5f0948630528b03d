/*
 * Performs three folder-membership transitions: accepting a pending invitation, removing a member,
 * and changing a non-owner's role. Each public method opens its own write transaction and reads
 * the member row through ReadRowAsync before deciding. The write itself is a conditional UPDATE
 * that repeats the checks in its WHERE clause, and when it changes no rows the method re-reads the
 * row to choose the outcome. Removal and role change lock the folder's live owner rows before
 * checking the acting user, so concurrent owner removals serialize. Accepting, removing and
 * revoking also bump contact revisions for the users whose membership view changed.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Data;

namespace VellaTor.Server.Membership;

/// <summary>
/// Atomic folder-membership transitions (accept, remove, role change). Each decision is made
/// inside one write transaction. Email-addressed invitations are matched by the exact
/// <c>email-invite:{invites.id}</c> source key.
/// </summary>
internal static class FolderMembershipTransitions
{
    /// <summary>
    /// Resolves a pending invitation for userId in folderId. Checks run in a fixed order, so an
    /// already-active member gets AlreadyActive even when the folder has no live owner, and a
    /// missing row on a dead folder reports FolderUnavailable rather than MemberNotFound.
    /// </summary>
    public static async Task<MembershipAcceptOutcome> AcceptAsync(
        DbConnection connection,
        string folderId,
        string userId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // For SQLite, deferred: false starts an immediate transaction that takes the write lock
        // before the first read, so no other writer can change the row between this read and the
        // later UPDATE.
        DbTransaction tx = connection is SqliteConnection sqlite
            ? sqlite.BeginTransaction(deferred: false)
            : await connection.BeginTransactionAsync(cancellationToken);
        // Declared outside the try so the fallback re-reads after a zero-row UPDATE can reuse it.
        MembershipRow? current;
        try
        {
            current = await ReadRowAsync(connection, tx, folderId, userId, cancellationToken);
            // Early returns commit rather than roll back; nothing has been written yet, so the
            // effect is the same and the transaction is simply closed.
            if (current is not null
                && !current.Removed
                && string.Equals(current.Status, "active", StringComparison.Ordinal))
            {
                await tx.CommitAsync(cancellationToken);
                return MembershipAcceptOutcome.AlreadyActive;
            }
            // A folder counts as live only if it has at least one active, unremoved owner, so an
            // invitation into an ownerless folder cannot be accepted.
            if (!await FolderIsLiveAsync(connection, tx, folderId, cancellationToken))
            {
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
            // Any status other than pending or active, such as the expired status written by
            // MarkExpiredAsync, is reported as an expired invitation.
            if (!string.Equals(current.Status, "pending", StringComparison.Ordinal))
            {
                await tx.CommitAsync(cancellationToken);
                return MembershipAcceptOutcome.InvitationExpired;
            }

            // A row with an issuer is a grant made on someone's authority. If that issuer is no
            // longer an active owner, the grant is withdrawn instead of activated.
            bool authorizedGrantMembership = !string.IsNullOrWhiteSpace(current.IssuedByUserId);
            if (authorizedGrantMembership
                && !(await IsActiveOwnerAsync(connection, tx, folderId, current.IssuedByUserId!, cancellationToken)))
            {
                // The originating invite is revoked in the same transaction as the member row, so
                // the invite and the membership cannot end up in different states.
                await EmailAddressedInvitations.RevokeOriginatingInviteAsync(
                    connection,
                    tx,
                    current.InvitationIdempotencyKey,
                    folderId,
                    nowUtc,
                    cancellationToken);
                // The status = 'pending' guard means this UPDATE only retires the invitation and
                // never removes an already-active membership.
                var revoke = connection.CreateCommand();
                revoke.Transaction = tx;
                revoke.CommandText =
                    """
                    UPDATE folder_members
                    SET removed_at_utc = @removed_at_utc
                    WHERE folder_id = @folder_id AND user_id = @user_id
                      AND removed_at_utc IS NULL AND status = 'pending';
                    """;
                revoke.AddParam("@removed_at_utc", nowUtc.UtcDateTime.ToString("O"));
                revoke.AddParam("@folder_id", folderId);
                revoke.AddParam("@user_id", userId);
                await revoke.ExecuteNonQueryAsync(cancellationToken);
                // Up to three users can see this change. Blank ids are dropped and the rest are
                // deduplicated, so if the inviter and issuer are the same user, that user's
                // revision is bumped only once.
                foreach (string? affectedUser in new[]
                         {
                             userId,
                             current.InvitedByUserId,
                             current.IssuedByUserId,
                         }.Where(static id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal))
                    await Contacts.ContactWrites.BumpRevisionAsync(connection, tx, affectedUser!, cancellationToken);
                await tx.CommitAsync(cancellationToken);
                return MembershipAcceptOutcome.MembershipRevoked;
            }

            // Records whether the key names an originating invite, according to
            // TryGetOriginatingInviteId. It is taken before the consume call, and the out value is
            // ignored.
            bool sourceWasOpen = EmailAddressedInvitations.TryGetOriginatingInviteId(
                current.InvitationIdempotencyKey,
                out _);
            // Consuming happens before the expiry check and before activation. If a later step
            // returns early, the commit still includes whatever ConsumeOriginatingInviteAsync
            // wrote.
            EmailAddressedInvitations.OriginatingInviteState originatingInvite =
                await EmailAddressedInvitations.ConsumeOriginatingInviteAsync(
                    connection,
                    tx,
                    current.InvitationIdempotencyKey,
                    folderId,
                    nowUtc,
                    cancellationToken);
            // A dead source invite voids the membership it produced. Any other state, including
            // one for a key that has no originating invite, falls through to the expiry check.
            if (originatingInvite is EmailAddressedInvitations.OriginatingInviteState.Invalid
                or EmailAddressedInvitations.OriginatingInviteState.Revoked
                or EmailAddressedInvitations.OriginatingInviteState.Expired)
            {
                // Matching on invitation_idempotency_key as well means that if the row was
                // re-invited under a different key since the read, this UPDATE leaves it alone.
                var reject = connection.CreateCommand();
                reject.Transaction = tx;
                reject.CommandText =
                    """
                    UPDATE folder_members
                    SET removed_at_utc = @removed_at_utc
                    WHERE folder_id = @folder_id AND user_id = @user_id
                      AND removed_at_utc IS NULL AND status = 'pending'
                      AND invitation_idempotency_key = @invitation_idempotency_key;
                    """;
                reject.AddParam("@removed_at_utc", nowUtc.UtcDateTime.ToString("O"));
                reject.AddParam("@folder_id", folderId);
                reject.AddParam("@user_id", userId);
                reject.AddParam("@invitation_idempotency_key", current.InvitationIdempotencyKey);
                await reject.ExecuteNonQueryAsync(cancellationToken);
                // Unlike the issuer-revocation branch, only the invitee and inviter are bumped
                // here.
                await Contacts.ContactWrites.BumpRevisionAsync(connection, tx, userId, cancellationToken);
                if (!string.IsNullOrWhiteSpace(current.InvitedByUserId))
                    await Contacts.ContactWrites.BumpRevisionAsync(
                        connection,
                        tx,
                        current.InvitedByUserId!,
                        cancellationToken);
                await tx.CommitAsync(cancellationToken);
                return MembershipAcceptOutcome.MembershipRevoked;
            }
            // A null or unparsable expiry counts as expired, so every row that reaches the
            // activation UPDATE has a parsable, non-null expiry string.
            if (IsExpiredOrInvalid(current.InvitationExpiresAtUtc, nowUtc))
            {
                bool expired = await MarkExpiredAsync(
                    connection,
                    tx,
                    folderId,
                    userId,
                    current.InvitationExpiresAtUtc,
                    cancellationToken);
                // True means this transaction wrote status = 'expired'. False means the row no
                // longer matched the pending row read earlier, so it is re-read to report what
                // happened instead.
                if (expired)
                {
                    await tx.CommitAsync(cancellationToken);
                    return MembershipAcceptOutcome.InvitationExpired;
                }
                // Zero rows affected can mean the row was removed or its expiry changed. Only a
                // removed row maps to MembershipRevoked.
                current = await ReadRowAsync(connection, tx, folderId, userId, cancellationToken);
                await tx.CommitAsync(cancellationToken);
                return current?.Removed == true
                    ? MembershipAcceptOutcome.MembershipRevoked
                    : MembershipAcceptOutcome.InvitationExpired;
            }

            // The activation UPDATE is a compare-and-swap on the exact expiry string that was
            // read. A renewal that rewrote invitation_expires_at_utc makes it affect zero rows
            // instead of activating on stale data.
            var cmd = connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText =
                """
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
            int affected = await cmd.ExecuteNonQueryAsync(cancellationToken);
            // Contact revisions are bumped only when an email-addressed source invite was actually
            // consumed here. An invite with no originating source activates without any bump.
            if (affected > 0)
            {
                if (sourceWasOpen && originatingInvite == EmailAddressedInvitations.OriginatingInviteState.Consumed)
                {
                    await Contacts.ContactWrites.BumpRevisionAsync(connection, tx, userId, cancellationToken);
                    if (!string.IsNullOrWhiteSpace(current.InvitedByUserId))
                        await Contacts.ContactWrites.BumpRevisionAsync(
                            connection,
                            tx,
                            current.InvitedByUserId!,
                            cancellationToken);
                }
                await tx.CommitAsync(cancellationToken);
                return MembershipAcceptOutcome.Activated;
            }

            // The row changed between the read and update; re-read rather than assuming failure.
            current = await ReadRowAsync(connection, tx, folderId, userId, cancellationToken);
            // After the re-read, the cases are checked in the order missing, removed, active,
            // expired. A pending row with a valid expiry that still failed the CAS falls to
            // MembershipRevoked.
            await tx.CommitAsync(cancellationToken);
            if (current is null)
                return MembershipAcceptOutcome.MemberNotFound;
            if (current.Removed)
                return MembershipAcceptOutcome.MembershipRevoked;
            if (string.Equals(current.Status, "active", StringComparison.Ordinal))
                return MembershipAcceptOutcome.AlreadyActive;
            return IsExpiredOrInvalid(current.InvitationExpiresAtUtc, nowUtc)
                ? MembershipAcceptOutcome.InvitationExpired
                : MembershipAcceptOutcome.MembershipRevoked;
        }
        finally
        {
            if (tx is not null) await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Removes a member atomically: marks the member removed (terminal), deletes their wrapped
    /// folder-key envelopes for the folder, disables their device subscriptions and revokes the
    /// pending grants they issued. A sole-owner removal is refused (folders need at least one
    /// owner). <paramref name="actorUserId"/> carries the already-RBAC-checked acting user:
    /// removing someone else requires the actor to still be an active owner, enforced inside the
    /// write transaction.
    /// </summary>
    public static async Task<MembershipRemoveOutcome> RemoveAsync(
        DbConnection connection,
        string folderId,
        string userId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default,
        string? actorUserId = null)
    {
        // An immediate transaction on SQLite, for the same reason as in AcceptAsync: the read and
        // the removal UPDATE must not interleave with another writer.
        DbTransaction tx = connection is SqliteConnection sqlite
            ? sqlite.BeginTransaction(deferred: false)
            : await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            // A pending target has its originating invite revoked before the actor check. If the
            // request turns out to be Forbidden, the rollback discards this revocation along with
            // everything else.
            var target = await ReadRowAsync(connection, tx, folderId, userId, cancellationToken);
            if (target?.Removed == false
                && string.Equals(target.Status, "pending", StringComparison.Ordinal))
                await EmailAddressedInvitations.RevokeOriginatingInviteAsync(
                    connection,
                    tx,
                    target.InvitationIdempotencyKey,
                    folderId,
                    nowUtc,
                    cancellationToken);
            // The owner rows are locked before both the actor check and the CAS, so the owner
            // count the UPDATE relies on cannot change until commit. On SQLite this call does
            // nothing.
            await LockOwnerRowsAsync(connection, tx, folderId, cancellationToken);
            // A null actor skips the check, and so does an actor removing themselves. Only
            // removing another user requires the actor to still be an active owner.
            if (actorUserId is not null
                && !string.Equals(actorUserId, userId, StringComparison.Ordinal)
                && !(await IsActiveOwnerAsync(connection, tx, folderId, actorUserId, cancellationToken)))
            {
                await tx.RollbackAsync(cancellationToken); // releases locks while deciding the denial
                return MembershipRemoveOutcome.Forbidden;
            }
            // Sole-owner protection is a CAS inside the removal UPDATE, under the owner-set lock:
            // two removals of different co-owners serialize, exactly one commits, and the loser
            // sees no other active owner and reports OwnershipTransferRequired.
            var cmd = connection.CreateCommand();
            // The UPDATE has no status filter, so pending and expired rows are removed too.
            // Example: with owners A and B, removing A finds B in EXISTS and succeeds. With only A
            // left, the EXISTS is empty and zero rows change.
            cmd.Transaction = tx;
            cmd.CommandText =
                """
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
            int affected = await cmd.ExecuteNonQueryAsync(cancellationToken);
            if (affected > 0)
            {
                // Key material is retired only after the removal UPDATE succeeds, so a declined
                // sole-owner removal leaves the member's envelopes and subscriptions in place.
                await RetireKeyMaterialAsync(connection, tx, folderId, userId, cancellationToken);
                // Invitations generated or issued exclusively by the removed member cannot outlive
                // that authority. Shared collaboration links with another (or unknown) issuer are
                // not ownership evidence and remain usable.
                await RevokeGrantsIssuedByUserAsync(connection, tx, folderId, userId, nowUtc, cancellationToken);

                await tx.CommitAsync(cancellationToken);
                return MembershipRemoveOutcome.Removed;
            }

            // Zero rows: already removed, or the lone-owner constraint declined it.
            var current = await ReadRowAsync(connection, tx, folderId, userId, cancellationToken);
            // The re-read happens inside the same transaction before commit, so it sees the state
            // that made the UPDATE decline.
            await tx.CommitAsync(cancellationToken);
            if (current is null || current.Removed)
                return MembershipRemoveOutcome.AlreadyRemoved;
            // A live owner row that was not removed can only have failed the sole-owner clause, so
            // it needs an ownership transfer. A live non-owner should have matched, so the caller
            // is told to retry.
            return string.Equals(current.Role, "owner", StringComparison.Ordinal)
                ? MembershipRemoveOutcome.OwnershipTransferRequired
                : MembershipRemoveOutcome.ConflictRetryRequired;
        }
        finally
        {
            if (tx is not null) await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Changes an active non-owner member's collaborator role atomically. Plan limits and the
    /// actor's ownership are decided inside the write transaction; a member cannot change their
    /// own role.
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
        // Immediate transaction on SQLite, so the member checks and the role UPDATE act on the
        // same snapshot.
        DbTransaction tx = connection is SqliteConnection sqlite
            ? sqlite.BeginTransaction(deferred: false)
            : await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            MembershipRow? member = await ReadRowAsync(connection, tx, folderId, userId, cancellationToken);
            // Removed members are reported as not found, the same as a missing row.
            if (member is null || member.Removed)
            {
                await tx.CommitAsync(cancellationToken);
                return MembershipRoleChangeOutcome.MemberNotFound;
            }
            // Owner rows are never rewritten here, and the UPDATE below repeats role <> 'owner' in
            // case the role changed after this read.
            if (string.Equals(member.Role, "owner", StringComparison.Ordinal))
            {
                await tx.CommitAsync(cancellationToken);
                return MembershipRoleChangeOutcome.OwnerRoleImmutable;
            }
            // Pending and expired members cannot have their role changed until they are active.
            if (!string.Equals(member.Status, "active", StringComparison.Ordinal))
            {
                await tx.CommitAsync(cancellationToken);
                return MembershipRoleChangeOutcome.MemberPending;
            }

            // Limits are checked only when the caller asks for enforcement and also names the
            // owner whose plan is counted. Otherwise capacity is not consulted.
            if (enforcePlanLimits && ownerUserId is not null)
            {
                Contacts.CollaboratorCapacityDecision capacity =
                    await Contacts.CollaboratorCapacity.CheckAsync(
                        connection,
                        tx,
                        ownerUserId,
                        userId,
                        role,
                        cancellationToken);
                // The exception leaves the try without a commit or rollback, so the transaction
                // reaches the finally block uncommitted and is disposed there.
                if (!capacity.Allowed)
                    // Limits are a post-auth plan boundary: the acting owner can see them.
                    throw new PlanLimitExceededException(
                        "collaborator_limit_reached",
                        "Upgrade workspace capacity to grant folder access to another person.",
                        capacity.Usage,
                        capacity.Limit,
                        capacity.RecommendedPlan ?? "pro");
            }

            // With a null actor, no owner lock is taken and no ownership check is made. A non-null
            // actor is refused both when targeting themselves and when no longer an active owner.
            if (actorUserId is not null)
            {
                await LockOwnerRowsAsync(connection, tx, folderId, cancellationToken);
                if (string.Equals(actorUserId, userId, StringComparison.Ordinal)
                    || !(await IsActiveOwnerAsync(connection, tx, folderId, actorUserId, cancellationToken)))
                {
                    await tx.RollbackAsync(cancellationToken);
                    return MembershipRoleChangeOutcome.Forbidden;
                }
            }

            // The WHERE clause repeats every precondition checked above, so a concurrent removal,
            // promotion or status change makes the UPDATE affect zero rows instead of overwriting
            // the row.
            var mutation = connection.CreateCommand();
            mutation.Transaction = tx;
            mutation.CommandText =
                """
                UPDATE folder_members
                SET role = @role
                WHERE folder_id = @folder_id
                  AND user_id = @user_id
                  AND removed_at_utc IS NULL
                  AND role <> 'owner'
                  AND status = 'active';
                """;
            mutation.AddParam("@role", role);
            mutation.AddParam("@folder_id", folderId);
            mutation.AddParam("@user_id", userId);
            int affected = await mutation.ExecuteNonQueryAsync(cancellationToken);
            // Commits even when zero rows matched. Nothing was written in that case, and the
            // caller receives ConflictRetryRequired.
            await tx.CommitAsync(cancellationToken);
            return affected > 0
                ? MembershipRoleChangeOutcome.Updated
                : MembershipRoleChangeOutcome.ConflictRetryRequired;
        }
        finally
        {
            if (tx is not null) await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Withdraws every pending grant that rests on userId's authority in folderId: unconsumed,
    /// unrevoked, account-less invites the user created, and pending member rows issued by the user
    /// or sourced from those invites. It runs only inside RemoveAsync's transaction, after a
    /// successful removal.
    /// </summary>
    private static async Task RevokeGrantsIssuedByUserAsync(
        DbConnection connection,
        DbTransaction tx,
        string folderId,
        string userId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        // One timestamp string is shared by the invite revocation and the member removal, so both
        // carry the same instant.
        string now = nowUtc.UtcDateTime.ToString("O");
        var revoke = connection.CreateCommand();
        try
        {
            revoke.Transaction = tx;
            // Pre-contact email-addressed grants carry the creator in invites.created_by_user_id.
            // Revoke the invite row first so the folder_members UPDATE below cannot reactivate it
            // through the exact provenance link.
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
        finally
        {
            if (revoke is not null) await revoke.DisposeAsync();
        }

        // Collects invitee and inviter ids before the UPDATE, because afterwards the same
        // predicate would no longer match rows whose removed_at_utc is set.
        var affectedUsers = new List<string>();
        revoke = connection.CreateCommand();
        try
        {
            revoke.Transaction = tx;
            // A row matches if the user issued it, or if it has no other issuer and its key is
            // email-invite: followed by an invite id the user created. Example: a pending row with
            // a null issuer and key email-invite:7, where invite 7 was created by userId with no
            // account_user_id, is selected. The subquery does not filter on revoked_at_utc, so the
            // invites just revoked still match.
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
            await using var reader = await revoke.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // user_id is read without a null check, while invited_by_user_id may be NULL and
                // is added only when present.
                affectedUsers.Add(reader.GetString(0));
                if (!reader.IsDBNull(1))
                    affectedUsers.Add(reader.GetString(1));
            }
        }
        finally
        {
            if (revoke is not null) await revoke.DisposeAsync();
        }
        // When no pending row matches, the method returns before the UPDATE and without bumping
        // even the removed user's revision.
        if (affectedUsers.Count == 0)
            return;

        // Same predicate as the SELECT above, so exactly the rows whose users were collected are
        // marked removed.
        revoke = connection.CreateCommand();
        try
        {
            revoke.Transaction = tx;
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
        finally
        {
            if (revoke is not null) await revoke.DisposeAsync();
        }

        // The removed member is bumped too. Blank ids are filtered and duplicates collapsed, so an
        // inviter of several revoked rows is bumped once.
        affectedUsers.Add(userId);
        foreach (string affectedUserId in affectedUsers.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal))
            await Contacts.ContactWrites.BumpRevisionAsync(connection, tx, affectedUserId, cancellationToken);
    }

    /// <summary>
    /// The in-transaction owner re-check for an RBAC decision the handler made against an
    /// earlier snapshot: locks the folder's live owner rows (the rows the removal CAS counts),
    /// then returns whether the actor is still an active owner.
    /// </summary>
    internal static async Task<bool> ActorIsStillOwnerAsync(
        DbConnection connection,
        DbTransaction tx,
        string folderId,
        string actorUserId,
        CancellationToken cancellationToken = default)
    {
        // Locking first means the owner read below sees the owner set as it stands once this
        // transaction holds the rows, not a snapshot taken earlier.
        await LockOwnerRowsAsync(connection, tx, folderId, cancellationToken);
        return await IsActiveOwnerAsync(connection, tx, folderId, actorUserId, cancellationToken);
    }

    /// <summary>
    /// Non-SQLite only: locks the folder's currently-live owner rows in a deterministic order
    /// (ORDER BY user_id). Without the lock, two concurrent removals of different co-owners could
    /// each count the other as present and both commit, emptying the owner set; with it the second
    /// waits, sees the first's removal, and its CAS declines. SQLite already serializes whole
    /// write transactions.
    /// </summary>
    private static async Task LockOwnerRowsAsync(
        DbConnection connection, DbTransaction tx, string folderId, CancellationToken ct)
    {
        // SQLite connections return immediately. The exclusion rests on the immediate transaction
        // opened by the callers in this class.
        if (connection is SqliteConnection)
            return;
        var cmd = connection.CreateCommand();
        try
        {
            cmd.Transaction = tx;
            // Only live owner rows are locked, which is the set the removal CAS's EXISTS counts.
            // The owner's status is not part of the filter.
            cmd.CommandText =
                """
                SELECT 1 FROM folder_members
                WHERE folder_id = @folder_id AND role = 'owner' AND removed_at_utc IS NULL
                ORDER BY user_id
                FOR UPDATE;
                """;
            cmd.AddParam("@folder_id", folderId);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            // Every selected row is read before the reader is disposed. The value read is
            // discarded.
            while (await reader.ReadAsync(ct))
                _ = reader.FieldCount; // drain the locked rows
        }
        finally { await cmd.DisposeAsync(); }
    }

    /// <summary>
    /// Goes through ReadRowAsync, so a NULL status, which is read as active, counts here. A removed
    /// row, a non-owner role, or a pending or expired status all give false.
    /// </summary>
    private static async Task<bool> IsActiveOwnerAsync(
        DbConnection connection,
        DbTransaction tx,
        string folderId,
        string actorUserId,
        CancellationToken ct)
    {
        var row = await ReadRowAsync(connection, tx, folderId, actorUserId, ct);
        // Plain == on strings is an ordinal comparison, the same as the string.Equals calls
        // elsewhere in this class.
        return row is not null && !row.Removed
            && row.Role == "owner"
            && row.Status == "active";
    }

    /// <summary>
    /// Returns null when no row exists for the pair. NULL columns map to defaults: role becomes an
    /// empty string, status becomes active, and Removed is true exactly when removed_at_utc is set.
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
        // Only the first row is read, and LIMIT 1 keeps the query to one row if the pair is not
        // unique.
        if (!await reader.ReadAsync(cancellationToken)) return null;
        return new MembershipRow(
            Role: reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
            Status: reader.IsDBNull(1) ? "active" : reader.GetString(1),
            Removed: !reader.IsDBNull(2),
            InvitationExpiresAtUtc: reader.IsDBNull(3) ? null : reader.GetString(3),
            InvitationIdempotencyKey: reader.IsDBNull(4) ? null : reader.GetString(4),
            InvitedByUserId: reader.IsDBNull(5) ? null : reader.GetString(5),
            IssuedByUserId: reader.IsDBNull(6) ? null : reader.GetString(6));
    }

    /// <summary>
    /// True only when the folders row exists and at least one member row for it is an active,
    /// unremoved owner.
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
        // ExecuteScalarAsync returns null when the query yields no row, so a missing folder and an
        // ownerless folder both give false.
        return await cmd.ExecuteScalarAsync(cancellationToken) is not null;
    }

    /// <summary>
    /// Parses the stored text with round-trip handling. A null, empty or unparsable value yields
    /// true, and an expiry exactly equal to nowUtc also counts as expired because the comparison is
    /// &lt;=.
    /// </summary>
    private static bool IsExpiredOrInvalid(string? expiresAtUtc, DateTimeOffset nowUtc)
        => !DateTimeOffset.TryParse(
                expiresAtUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var expiry)
            || expiry <= nowUtc;

    /// <summary>
    /// Returns true only if this call changed the row from pending to expired. False tells
    /// AcceptAsync to re-read rather than assume expiry.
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
        // Compare the exact stored value (NULL-safe) so an expiry timestamp that changed
        // under us cannot mark a renewed invitation expired.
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
        // The parameter is given DbType.String explicitly so a null expiry binds as a typed NULL
        // and the IS NULL branch of the comparison can match.
        cmd.AddParam("@invitation_expires_at_utc", (object?)expiresAtUtc ?? DBNull.Value, DbType.String);
        int affected = await cmd.ExecuteNonQueryAsync(cancellationToken);
        // At most one row can change because folder_id and user_id are both fixed in the WHERE
        // clause.
        return affected > 0;
    }

    /// <summary>
    /// Cuts a removed member off from the folder's keys and sync. It deletes the wrapped key
    /// envelopes targeted at any of the user's devices for this folder and disables, rather than
    /// deletes, those devices' folder subscriptions.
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
        // Both statements run in one command and inside the caller's transaction, so envelope
        // deletion and subscription disabling commit or roll back with the removal itself.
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
}
