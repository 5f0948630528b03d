/*
 * Issues a pending folder invitation to an existing contact, or reports a refusal, within one
 * transaction that also applies plan limits. CreateAsync validates any share-link invite the
 * idempotency key points to and sweeps expired pending rows. It then checks folder, ownership,
 * contact, target and block in turn. Next it returns an existing invitation found by key or by
 * target, before counting a new one against CollaboratorCapacity. Only when everything passes does
 * it upsert the folder_members row and bump both users' revisions. The private helpers run on the
 * caller's connection and transaction, so each read sees earlier uncommitted writes.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Data;
using VellaTor.Server.Membership;

namespace VellaTor.Server.Contacts;

/// <summary>
/// Server-side issuance of folder invitations to contacts by user id. The caller must own the
/// folder and already have an active relationship with the target. The response carries only
/// userId + role — never the target's email.
/// </summary>
internal static class FolderContactInvitationStore
{
    private const int InvitationTtlDays = 14;

    /// <summary>
    /// Every outcome carries usage 0, limit 0 and plan "pro", except CollaboratorLimitReached,
    /// which reports the figures from the capacity check. Passing enforcePlanLimits as false skips
    /// that check. Commits happen only on OriginatingInviteClosed, InvitationExpired,
    /// AlreadyPending and Created.
    /// </summary>
    public static async Task<InvitationOutcome> CreateAsync(
        string dbPath,
        string folderId,
        string callerUserId,
        string targetUserId,
        string role,
        string? idempotencyKey,
        DateTimeOffset nowUtc,
        bool enforcePlanLimits = true,
        CancellationToken cancellationToken = default)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync(cancellationToken);
        // Scoped with await using, so any return that neither commits nor rolls back leaves the
        // transaction to be rolled back when it is disposed. For those refusals, the sweep's
        // expiry marks and revision bumps are discarded.
        await using var tx = await connection.BeginTransactionAsync(cancellationToken);

        // An email invitation emitted this per-recipient invite; the new invitation
        // inherits its issuer. Re-submitting an invite that was created directly for this
        // folder (no originator link) keeps the plain path: same idempotency key adopts the
        // existing invitation via the common logic below.
        string? issuedByUserId = callerUserId;
        // A null key, or one from which no originating invite id can be extracted, skips this
        // block and the caller stays the issuer.
        if (EmailAddressedInvitations.TryGetOriginatingInviteId(idempotencyKey, out var originatingInviteId))
        {
            // FOR UPDATE where the engine supports row locks (no-op on SQLite, which
            // takes its write lock at first write).
            var lockOrigin = connection.CreateCommand();
            lockOrigin.Transaction = tx;
            // Outside SQLite, FOR UPDATE holds the matched invite row until this transaction ends.
            // A concurrent consume or revoke of the same link therefore cannot interleave with the
            // new invitation.
            lockOrigin.CommandText = connection is SqliteConnection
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
            lockOrigin.AddParam("@invite_id", originatingInviteId!);
            lockOrigin.AddParam("@folder_id", folderId);
            // The "O" form of a UTC time is fixed width, so text comparison with values stored in
            // that form follows time order.
            lockOrigin.AddParam("@now_utc", nowUtc.UtcDateTime.ToString("O"));
            await using var originReader = await lockOrigin.ExecuteReaderAsync(cancellationToken);
            // Stays false when no row matches, which covers a missing, expired or account-scoped
            // invite and one for another folder. A matching row is active only when neither
            // consumed_at_utc nor revoked_at_utc is set.
            var active = false;
            if (await originReader.ReadAsync(cancellationToken))
            {
                var consumed = !originReader.IsDBNull(0);
                var revoked = !originReader.IsDBNull(1);
                // The issuer is taken before the active test; an inactive invite returns below, so
                // its creator is never used.
                issuedByUserId = originReader.IsDBNull(2) ? null : originReader.GetString(2);
                active = !consumed && !revoked;
            }

            if (!active)
            {
                // Nothing has been written yet, so this commit only ends the transaction and
                // releases any row lock.
                await tx.CommitAsync(cancellationToken);
                // The invite the link carried is missing, expired, consumed or revoked —
                // a designed refusal, no side effects.
                return new InvitationOutcome(InvitationOutcomeKind.OriginatingInviteClosed, null, 0, 0, "pro");
            }
        }

        // Every distinct non-blank user named by a swept row, as invitee or inviter, gets one
        // revision bump. Example: rows (u1, A) and (u1, B) flatten to u1, A, u1, B, and Distinct
        // leaves three bumps: u1, A, B.
        var expiredMembers = await PendingMembershipExpiry.MarkAsync(connection, tx, nowUtc, cancellationToken);
        foreach (var ownerId in expiredMembers.SelectMany(item => new[] { item.UserId, item.InvitedByUserId })
                     .Where(id => !string.IsNullOrWhiteSpace(id))
                     .Distinct(StringComparer.Ordinal))
        {
            await ContactWrites.BumpRevisionAsync(connection, tx, ownerId, cancellationToken);
        }

        // Used only as an existence test. Ownership is judged from the caller's folder_members
        // role below, not from folders.user_id.
        var folderOwner = await ScalarAsync(connection, tx,
            "SELECT user_id FROM folders WHERE id = @folder LIMIT 1;",
            ("@folder", folderId), cancellationToken);
        if (folderOwner is null)
        {
            return new InvitationOutcome(InvitationOutcomeKind.FolderNotFound, null, 0, 0, "pro");
        }

        var callerRole = await ScalarAsync(connection, tx,
            """
            SELECT role FROM folder_members
            WHERE folder_id = @folder AND user_id = @caller
              AND removed_at_utc IS NULL AND status = 'active'
            LIMIT 1;
            """,
            ("@folder", folderId), ("@caller", callerUserId), cancellationToken);
        // A null role, meaning no active non-removed membership, fails this comparison just as a
        // non-owner role does.
        if (!string.Equals(callerRole, "owner", StringComparison.Ordinal))
        {
            return new InvitationOutcome(InvitationOutcomeKind.NotOwner, null, 0, 0, "pro");
        }

        // Self-invite needs no separate branch: no contact_relationships row can involve
        // the caller's own user id, so it falls through as NotAContact.
        var contact = await ScalarAsync(connection, tx,
            """
            SELECT 1 FROM contact_relationships
            WHERE owner_user_id = @caller AND contact_user_id = @target AND status = 'active'
            LIMIT 1;
            """,
            ("@caller", callerUserId), ("@target", targetUserId), cancellationToken);
        if (contact is null)
        {
            return new InvitationOutcome(InvitationOutcomeKind.NotAContact, null, 0, 0, "pro");
        }

        // Reached only when an active caller-to-target relationship exists, so TargetNotFound
        // covers a relationship row whose user has no users row.
        var userExists = await ScalarAsync(connection, tx,
            "SELECT id FROM users WHERE id = @target LIMIT 1;",
            ("@target", targetUserId), cancellationToken);
        if (userExists is null)
        {
            return new InvitationOutcome(InvitationOutcomeKind.TargetNotFound, null, 0, 0, "pro");
        }

        // Looks in the opposite direction from the contact check: a row owned by the target that
        // marks the caller as blocked.
        var blocked = await ScalarAsync(connection, tx,
            """
            SELECT 1 FROM contact_relationships
            WHERE owner_user_id = @target AND contact_user_id = @caller AND status = 'blocked'
            LIMIT 1;
            """,
            ("@caller", callerUserId), ("@target", targetUserId), cancellationToken);
        if (blocked is not null)
        {
            return new InvitationOutcome(InvitationOutcomeKind.Blocked, null, 0, 0, "pro");
        }

        // Same idempotency key on the same folder adopts the existing invitation row
        // (identity attached if a null-identity invite is re-issued with a key). Checked
        // before the per-target lookup.
        if (!string.IsNullOrEmpty(idempotencyKey))
        {
            // Matches any row in the folder carrying this key, whatever its user or
            // removed_at_utc. A resend with the same key is resolved here before the target is
            // even looked up.
            var byKey = await ReadInvitationRowAsync(connection, tx,
                """
                SELECT invitation_id, user_id, role, status, invitation_idempotency_key FROM folder_members
                WHERE folder_id = @folder AND invitation_idempotency_key = @key
                LIMIT 1;
                """,
                new[] { ("@folder", folderId), ("@key", idempotencyKey!) }, cancellationToken);
            if (byKey is not null)
            {
                // Committing keeps the sweep's writes, which may be what has just marked this row
                // expired.
                if (string.Equals(byKey.Status, "expired", StringComparison.Ordinal))
                {
                    await tx.CommitAsync(cancellationToken);
                    return new InvitationOutcome(InvitationOutcomeKind.InvitationExpired, null, 0, 0, "pro");
                }

                // Any status other than expired, including active, is returned as AlreadyPending.
                // The row first gets an invitation id if it has none.
                var adoptedByKey = await EnsureInvitationIdentityAsync(
                    connection, tx, folderId, byKey, nowUtc, cancellationToken);
                await tx.CommitAsync(cancellationToken);
                return new InvitationOutcome(InvitationOutcomeKind.AlreadyPending, adoptedByKey with { FolderId = folderId }, 0, 0, "pro");
            }
        }

        // Removed rows are ignored here; a removed row for the same pair is later revived by the
        // upsert's conflict clause.
        var existing = await ReadInvitationRowAsync(connection, tx,
            """
            SELECT invitation_id, user_id, role, status, invitation_idempotency_key FROM folder_members
            WHERE folder_id = @folder AND user_id = @target AND removed_at_utc IS NULL
            LIMIT 1;
            """,
            new[] { ("@folder", folderId), ("@target", targetUserId) }, cancellationToken);
        // A live row whose status is neither active nor pending falls through to the capacity
        // check and the upsert, which rewrites it as pending.
        if (existing is not null)
        {
            if (string.Equals(existing.Status, "active", StringComparison.Ordinal))
            {
                return new InvitationOutcome(InvitationOutcomeKind.AlreadyMember, null, 0, 0, "pro");
            }

            if (string.Equals(existing.Status, "pending", StringComparison.Ordinal))
            {
                var adopted = await EnsureInvitationIdentityAsync(
                    connection, tx, folderId, existing, nowUtc, cancellationToken);
                await tx.CommitAsync(cancellationToken);
                return new InvitationOutcome(InvitationOutcomeKind.AlreadyPending, adopted with { FolderId = folderId }, 0, 0, "pro");
            }
        }

        // After the duplicate checks: refusing an invite that is already pending/active
        // wastes nothing, and only new invitations count.
        if (enforcePlanLimits)
        {
            // Runs on the same transaction, so it sees membership rows as they stand after the
            // sweep.
            var capacity = await CollaboratorCapacity.CheckAsync(
                connection, tx, callerUserId, targetUserId, role, cancellationToken);
            if (!capacity.Allowed)
            {
                // The explicit rollback discards the sweep's expiry marks and revision bumps
                // together with everything else. RecommendedPlan falls back to "pro" when the
                // check returns none.
                await tx.RollbackAsync(cancellationToken);
                return new InvitationOutcome(
                    InvitationOutcomeKind.CollaboratorLimitReached,
                    null,
                    capacity.Usage,
                    capacity.Limit,
                    capacity.RecommendedPlan ?? "pro");
            }
        }

        var invitationId = Guid.NewGuid().ToString("N");
        var now = nowUtc.UtcDateTime.ToString("O");
        // Example: with InvitationTtlDays at 14, an invitation created at time T gets an expiry of
        // T plus 14 days, written in the same "O" text form.
        var expiresAt = nowUtc.AddDays(InvitationTtlDays).UtcDateTime.ToString("O");
        var insert = connection.CreateCommand();
        insert.Transaction = tx;
        // On a conflict over (folder_id, user_id), the existing row is reset to a fresh pending
        // invitation with the new role, inviter, issuer, time, id, key and expiry, and
        // removed_at_utc is cleared. The row's own id column is not in the SET list and stays as
        // it was.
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
        // Takes effect only on a plain insert; after a conflict this generated row id is
        // discarded.
        insert.AddParam("@id", Guid.NewGuid().ToString("N"));
        insert.AddParam("@folder", folderId);
        insert.AddParam("@target", targetUserId);
        insert.AddParam("@role", role);
        insert.AddParam("@caller", callerUserId);
        insert.AddParam("@now", now);
        insert.AddParam("@invitation_id", invitationId);
        // A null or empty key is stored as NULL, so such rows never match the key lookup above.
        insert.AddParam("@idem", string.IsNullOrEmpty(idempotencyKey) ? DBNull.Value : (object)idempotencyKey!);
        insert.AddParam("@expires", expiresAt);
        // DbType.String keeps the parameter typed when the issuer is null and DBNull is sent.
        insert.AddParam("@issued_by", issuedByUserId ?? (object)DBNull.Value, DbType.String);
        await insert.ExecuteNonQueryAsync(cancellationToken);
        // Bumps the invitee and the caller only; an issuer taken from the link who is neither of
        // them is not bumped.
        await ContactWrites.BumpRevisionAsync(connection, tx, targetUserId, cancellationToken);
        await ContactWrites.BumpRevisionAsync(connection, tx, callerUserId, cancellationToken);
        await tx.CommitAsync(cancellationToken);

        // The result is built from the inputs rather than re-read from the table. The GUID was
        // generated in this call, so it matches what the upsert stored.
        return new InvitationOutcome(
            InvitationOutcomeKind.Created,
            new ContactFolderInvitationResultDto(invitationId, folderId, targetUserId, role, "pending"),
            0,
            0,
            "pro");
    }

    private static async Task<ContactFolderInvitationResultDto> EnsureInvitationIdentityAsync(
        DbConnection connection,
        DbTransaction tx,
        string folderId,
        ContactFolderInvitationResultDto row,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        // A row that already has an id is returned untouched, keeping whatever expiry it has.
        if (!string.IsNullOrEmpty(row.InvitationId))
        {
            return row;
        }

        // Attach identity to a null-identity invite the issuer just (re-)issued.
        var update = connection.CreateCommand();
        update.Transaction = tx;
        // The guard on an empty or null invitation_id stops this update from replacing an id that
        // is already stored. COALESCE only supplies an expiry when the row has none.
        update.CommandText =
            """
            UPDATE folder_members
            SET invitation_id = @invitation_id,
                invitation_expires_at_utc = COALESCE(invitation_expires_at_utc, @expires)
            WHERE folder_id = @folder AND user_id = @user AND removed_at_utc IS NULL
              AND (invitation_id IS NULL OR invitation_id = '');
            """;
        var invitationId = Guid.NewGuid().ToString("N");
        update.AddParam("@invitation_id", invitationId);
        update.AddParam("@expires", nowUtc.AddDays(InvitationTtlDays).UtcDateTime.ToString("O"));
        update.AddParam("@folder", folderId);
        update.AddParam("@user", row.ContactUserId);
        var changed = await update.ExecuteNonQueryAsync(cancellationToken);
        if (changed == 0)
        {
            // Another transaction attached identity first — re-read its id.
            var reread = await ReadInvitationRowAsync(connection, tx,
                """
                SELECT invitation_id, user_id, role, status, invitation_idempotency_key FROM folder_members
                WHERE folder_id = @folder AND user_id = @user AND removed_at_utc IS NULL
                LIMIT 1;
                """,
                new[] { ("@folder", folderId), ("@user", row.ContactUserId) }, cancellationToken);
            // If no live row is found on re-read, the input row is returned with its empty id.
            return reread ?? row;
        }

        // The new id is copied onto the earlier read, which predates the update.
        return row with { InvitationId = invitationId };
    }

    /// <summary>
    /// Overloads that wrap one or two parameters into the array form used by the main ScalarAsync.
    /// </summary>
    private static async Task<string?> ScalarAsync(
        DbConnection connection,
        DbTransaction tx,
        string sql,
        (string Name, string Value) p1,
        CancellationToken cancellationToken)
        => await ScalarAsync(connection, tx, sql, new[] { p1 }, cancellationToken);

    private static async Task<string?> ScalarAsync(
        DbConnection connection,
        DbTransaction tx,
        string sql,
        (string Name, string Value) p1,
        (string Name, string Value) p2,
        CancellationToken cancellationToken)
        => await ScalarAsync(connection, tx, sql, new[] { p1, p2 }, cancellationToken);

    private static async Task<string?> ScalarAsync(
        DbConnection connection,
        DbTransaction tx,
        string sql,
        (string Name, string Value)[] parameters,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.AddParam(name, value);
        }

        var result = await command.ExecuteScalarAsync(cancellationToken);
        // Returns the first column of the first row as a string. Both a missing row (null) and a
        // NULL value (DBNull) become null, and a numeric SELECT 1 becomes "1". Callers test only
        // for null.
        return result is null or DBNull ? null : Convert.ToString(result);
    }

    private static async Task<ContactFolderInvitationResultDto?> ReadInvitationRowAsync(
        DbConnection connection,
        DbTransaction tx,
        string sql,
        (string Name, string Value)[] parameters,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.AddParam(name, value);
        }

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        // The folder id is not selected, so it starts empty until callers apply a with expression.
        // A NULL invitation_id becomes the empty string that EnsureInvitationIdentityAsync checks,
        // and role and status pass through their Normalize methods.
        return new ContactFolderInvitationResultDto(
            reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
            string.Empty,
            reader.GetString(1),
            FolderMemberRole.Normalize(reader.IsDBNull(2) ? null : reader.GetString(2)),
            FolderMembershipStatus.Normalize(reader.IsDBNull(3) ? null : reader.GetString(3)))
        {
            IdempotencyKey = reader.IsDBNull(4) ? null : reader.GetString(4),
        };
    }
}
