using System.Data.Common;
using System.Globalization;
using VellaTor.Core.Data;

namespace VellaTor.Server.Membership;

/// <summary>
/// Folder invites addressed to an e-mail address (<c>invites.email</c>, folder scope). When the
/// account with that address syncs its contacts, each open invite becomes a pending folder
/// membership whose invitation key names the invite (<c>email-invite:&lt;invite id&gt;</c>).
/// Accepting the membership consumes the invite; revoking the invite withdraws the pending
/// membership; removing the pending membership revokes the invite. An invite is single-use.
/// </summary>
internal static class EmailAddressedInvitations
{
    internal const string OriginatingInviteKeyPrefix = "email-invite:";

    /// <summary>What accepting a membership did to the invite its key names.</summary>
    internal enum OriginatingInviteState
    {
        /// <summary>The key names no invite; nothing was done.</summary>
        NotLinked,
        /// <summary>The invite was open and is now consumed by this acceptance.</summary>
        Consumed,
        /// <summary>The invite does not exist for this folder, or was already used.</summary>
        Invalid,
        Revoked,
        Expired
    }

    internal enum EmailInviteRevokeOutcome
    {
        Revoked,
        NotFound,
        AlreadyConsumed
    }

    internal sealed record EmailInviteRevokeResult(EmailInviteRevokeOutcome Outcome, int WithdrawnPendingMemberships);

    internal static string OriginatingInviteKey(string inviteId) => OriginatingInviteKeyPrefix + inviteId;

    /// <summary>True when the invitation key names an originating invite; its id is returned.</summary>
    internal static bool TryGetOriginatingInviteId(string? invitationKey, out string inviteId)
    {
        inviteId = string.Empty;
        if (invitationKey is null || !invitationKey.StartsWith(OriginatingInviteKeyPrefix, StringComparison.Ordinal))
            return false;
        var id = invitationKey[OriginatingInviteKeyPrefix.Length..];
        if (id.Length is 0 or > 128 || !id.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_'))
            return false;
        inviteId = id;
        return true;
    }

    /// <summary>
    /// Turns the open folder invites addressed to the user's e-mail into pending memberships,
    /// in one transaction (a removed member's row is re-added as pending). An invite is skipped when
    /// the user already belongs to (or is pending for) the folder, when the folder's issuer is the
    /// user, or when the invite is not open.
    /// Returns how many pending memberships were created.
    /// </summary>
    internal static async Task<int> MaterializeForUserAsync(
        string dbPath,
        string userId,
        Func<string, Task<bool>> monetizationEnabledForUser,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(monetizationEnabledForUser);
        var now = Stamp(nowUtc);
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        await using var tx = await db.BeginTransactionAsync(cancellationToken);

        var invites = new List<(string Id, string FolderId, string Role, string? IssuerUserId, string ExpiresAt)>();
        await using (var query = db.Command(tx,
            """
            SELECT i.id, i.folder_id, COALESCE(i.role, 'member'), i.created_by_user_id, i.expires_at_utc
            FROM invites i
            JOIN users u ON u.id = @user
            WHERE i.email IS NOT NULL AND TRIM(i.email) <> ''
              AND LOWER(TRIM(i.email)) = LOWER(TRIM(u.email))
              AND COALESCE(i.scope, 'folder') = 'folder'
              AND (i.account_user_id IS NULL OR i.account_user_id = '')
              AND i.consumed_at_utc IS NULL AND i.revoked_at_utc IS NULL
              AND i.expires_at_utc > @now
              AND (i.created_by_user_id IS NULL OR i.created_by_user_id <> @user)
            ORDER BY i.expires_at_utc, i.id;
            """,
            ("@user", userId), ("@now", now)))
        await using (var reader = await query.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                invites.Add((
                    reader.GetString(0),
                    reader.GetString(1),
                    FolderRoleVocabulary.NormalizeGrantableStorageRole(reader.GetString(2)) ?? FolderRoleVocabulary.Member,
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    reader.GetString(4)));
            }
        }

        var created = 0;
        foreach (var invite in invites)
        {
            // While paid plans apply to the issuer, an issuer whose plan allows no collaborators
            // gets the invite held back (it stays open and is picked up after an upgrade). The
            // collaborator count itself is checked when the membership is accepted.
            if (invite.IssuerUserId is not null && await monetizationEnabledForUser(invite.IssuerUserId)
                && await OwnerNeedsPaidPlanAsync(db, tx, invite.IssuerUserId, cancellationToken))
            {
                continue;
            }

            await using var insert = db.Command(tx,
                """
                INSERT INTO folder_members (
                    id, folder_id, user_id, role, invited_by_user_id, joined_at_utc, status, source,
                    invitation_id, invitation_idempotency_key, invitation_expires_at_utc, issued_by_user_id)
                SELECT @id, @folder, @user, @role, @issuer, @now, 'pending', 'other_account',
                       @invitation_id, @key, @expires, @issuer
                WHERE EXISTS (SELECT 1 FROM folders f WHERE f.id = @folder)
                  AND NOT EXISTS (SELECT 1 FROM folder_members m
                                  WHERE m.folder_id = @folder AND m.user_id = @user AND m.removed_at_utc IS NULL)
                  AND NOT EXISTS (SELECT 1 FROM folder_members m
                                  WHERE m.folder_id = @folder AND m.invitation_idempotency_key = @key)
                ON CONFLICT(folder_id, user_id) DO UPDATE SET
                    role = excluded.role, invited_by_user_id = excluded.invited_by_user_id,
                    joined_at_utc = excluded.joined_at_utc, status = 'pending', source = excluded.source,
                    invitation_id = excluded.invitation_id, invitation_idempotency_key = excluded.invitation_idempotency_key,
                    invitation_expires_at_utc = excluded.invitation_expires_at_utc,
                    issued_by_user_id = excluded.issued_by_user_id, removed_at_utc = NULL
                WHERE folder_members.removed_at_utc IS NOT NULL;
                """,
                ("@id", Guid.NewGuid().ToString("N")), ("@folder", invite.FolderId), ("@user", userId),
                ("@role", invite.Role), ("@issuer", invite.IssuerUserId), ("@now", now),
                ("@invitation_id", Guid.NewGuid().ToString("N")), ("@key", OriginatingInviteKey(invite.Id)),
                ("@expires", invite.ExpiresAt));
            created += await insert.ExecuteNonQueryAsync(cancellationToken);
        }

        await tx.CommitAsync(cancellationToken);
        return created;
    }

    /// <summary>
    /// Consumes the invite the invitation key names, in the caller's transaction, as the
    /// membership it created is accepted.
    /// </summary>
    internal static async Task<OriginatingInviteState> ConsumeOriginatingInviteAsync(
        DbConnection connection,
        DbTransaction tx,
        string? invitationKey,
        string folderId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        if (!TryGetOriginatingInviteId(invitationKey, out var inviteId))
            return OriginatingInviteState.NotLinked;

        string? consumedAt, revokedAt, expiresAt;
        await using (var read = connection.Command(tx,
            "SELECT consumed_at_utc, revoked_at_utc, expires_at_utc FROM invites WHERE id = @id AND folder_id = @folder LIMIT 1;",
            ("@id", inviteId), ("@folder", folderId)))
        await using (var reader = await read.ExecuteReaderAsync(cancellationToken))
        {
            if (!await reader.ReadAsync(cancellationToken))
                return OriginatingInviteState.Invalid;
            consumedAt = reader.IsDBNull(0) ? null : reader.GetString(0);
            revokedAt = reader.IsDBNull(1) ? null : reader.GetString(1);
            expiresAt = reader.IsDBNull(2) ? null : reader.GetString(2);
        }

        if (!string.IsNullOrWhiteSpace(revokedAt))
            return OriginatingInviteState.Revoked;
        if (!string.IsNullOrWhiteSpace(consumedAt))
            return OriginatingInviteState.Invalid;
        if (!DateTimeOffset.TryParse(expiresAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var expires)
            || expires <= nowUtc)
            return OriginatingInviteState.Expired;

        await using var consume = connection.Command(tx,
            """
            UPDATE invites SET consumed_at_utc = @now
            WHERE id = @id AND folder_id = @folder AND consumed_at_utc IS NULL AND revoked_at_utc IS NULL;
            """,
            ("@now", Stamp(nowUtc)), ("@id", inviteId), ("@folder", folderId));
        return await consume.ExecuteNonQueryAsync(cancellationToken) == 1
            ? OriginatingInviteState.Consumed
            : OriginatingInviteState.Invalid;
    }

    /// <summary>
    /// Revokes the still-open invite the invitation key names, in the caller's transaction (its
    /// pending membership is going away, or its issuer lost ownership).
    /// </summary>
    internal static async Task RevokeOriginatingInviteAsync(
        DbConnection connection,
        DbTransaction tx,
        string? invitationKey,
        string folderId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        if (!TryGetOriginatingInviteId(invitationKey, out var inviteId))
            return;
        await using var revoke = connection.Command(tx,
            """
            UPDATE invites SET revoked_at_utc = @now
            WHERE id = @id AND folder_id = @folder AND consumed_at_utc IS NULL AND revoked_at_utc IS NULL;
            """,
            ("@now", Stamp(nowUtc)), ("@id", inviteId), ("@folder", folderId));
        await revoke.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Revokes an invite and withdraws the pending memberships it created. A consumed invite is
    /// refused; revoking an already revoked invite succeeds again.
    /// </summary>
    internal static async Task<EmailInviteRevokeResult> RevokeInviteAndLinkedPendingAsync(
        string dbPath,
        string inviteId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        var now = Stamp(nowUtc);
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        await using var tx = await db.BeginTransactionAsync(cancellationToken);
        string? consumedAt;
        await using (var read = db.Command(tx,
            "SELECT consumed_at_utc FROM invites WHERE id = @id LIMIT 1;",
            ("@id", inviteId)))
        await using (var reader = await read.ExecuteReaderAsync(cancellationToken))
        {
            if (!await reader.ReadAsync(cancellationToken))
                return new EmailInviteRevokeResult(EmailInviteRevokeOutcome.NotFound, 0);
            consumedAt = reader.IsDBNull(0) ? null : reader.GetString(0);
        }

        if (!string.IsNullOrWhiteSpace(consumedAt))
            return new EmailInviteRevokeResult(EmailInviteRevokeOutcome.AlreadyConsumed, 0);

        await using (var revoke = db.Command(tx,
            "UPDATE invites SET revoked_at_utc = COALESCE(revoked_at_utc, @now) WHERE id = @id AND consumed_at_utc IS NULL;",
            ("@now", now), ("@id", inviteId)))
        {
            await revoke.ExecuteNonQueryAsync(cancellationToken);
        }

        int withdrawn;
        await using (var withdraw = db.Command(tx,
            """
            UPDATE folder_members SET removed_at_utc = @now
            WHERE invitation_idempotency_key = @key AND status = 'pending' AND removed_at_utc IS NULL;
            """,
            ("@now", now), ("@key", OriginatingInviteKey(inviteId))))
        {
            withdrawn = await withdraw.ExecuteNonQueryAsync(cancellationToken);
        }

        await tx.CommitAsync(cancellationToken);
        return new EmailInviteRevokeResult(EmailInviteRevokeOutcome.Revoked, withdrawn);
    }

    /// <summary>True when the issuer's plan does not allow collaborators at all.</summary>
    private static async Task<bool> OwnerNeedsPaidPlanAsync(
        DbConnection db,
        DbTransaction tx,
        string ownerUserId,
        CancellationToken cancellationToken)
    {
        await using var plan = db.Command(tx, "SELECT plan FROM users WHERE id = @owner LIMIT 1;", ("@owner", ownerUserId));
        var value = await plan.ExecuteScalarAsync(cancellationToken) as string;
        return PlanEntitlements.Limits(value).ActiveCollaborators == 0;
    }


    private static string Stamp(DateTimeOffset value) => value.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);
}
