/*
 * Keeps each owner-to-contact pair consistent across the legacy `contacts` table, the
 * `contact_relationships` edge and the owner's `users.contacts_revision` counter. Most write
 * methods open a transaction on the caller's connection, take the pair lock through
 * ManualContactBatchAuthority, read the edge's current status, write the legacy row first and the
 * edge second, and advance the revision. They call BumpPermissionAsync when the pair's status
 * moves into or out of a state that grants access, then commit. Blocking records `blocked_at_utc`
 * and `status_before_block` on the edge. UndoBlockAsync later uses those two columns as a restore
 * point, matched by the exact stamp string. The two static hooks run between the legacy write and
 * the edge write, so a test can fail the transaction midway.
 */
using System.Data;
using System.Data.Common;
using VellaTor.Core.Data;
using VellaTor.Server.Transfers;

namespace VellaTor.Server.Contacts;

/// <summary>
/// Single authority for contact-store writes. The legacy <c>contacts</c> table and the
/// relationship row are updated in one transaction.
/// </summary>
internal static class ContactWrites
{
    /// <summary>
    /// Fires inside the transaction after the legacy <c>contacts</c> write resolves and before
    /// the relationship write. Lets a test prove the two stores commit or fail together.
    /// </summary>
    internal static Action? FaultAfterLegacyWrite;

    /// <summary>
    /// Test-only callback after the legacy row and before relationship bookkeeping. Production
    /// paths leave this null.
    /// </summary>
    internal static Func<DbConnection, DbTransaction, CancellationToken, Task>? BeforeRelationshipWriteAsync;

    /// <summary>
    /// Reads outside any transaction on a connection it opens itself. It is true when either
    /// direction of the pair holds a blocked edge. UpsertAsync, by contrast, refuses only on the
    /// owner-to-contact direction.
    /// </summary>
    public static async Task<bool> IsBlockedEitherWayAsync(
        string dbPath,
        string userId,
        string otherUserId,
        CancellationToken cancellationToken = default)
    {
        await using DbConnection connection = ServerDb.Create(dbPath);
        await connection.OpenAsync(cancellationToken);

        // `SELECT 1 ... LIMIT 1` yields a non-null scalar as soon as one matching edge exists.
        // With no match the scalar is null, which the return turns into false.
        DbCommand command = connection.CreateCommand();
        command.CommandText = """
                              SELECT 1 FROM contact_relationships
                              WHERE status = 'blocked'
                                AND ((owner_user_id = @user AND contact_user_id = @other)
                                  OR (owner_user_id = @other AND contact_user_id = @user))
                              LIMIT 1;
                              """;
        command.AddParam("@user", userId);
        command.AddParam("@other", otherUserId);
        return await command.ExecuteScalarAsync(cancellationToken) is not null;
    }

    /// <summary>
    /// Opens a connection from the path and delegates to the connection overload. The connection is
    /// disposed once that call completes, commit included.
    /// </summary>
    public static async Task<ContactUpsertOutcome> UpsertAsync(
        string dbPath,
        string ownerUserId,
        string contactUserId,
        string displayName,
        string? email,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        await using DbConnection connection = ServerDb.Create(dbPath);
        await connection.OpenAsync(cancellationToken);
        return await UpsertAsync(connection, ownerUserId, contactUserId, displayName, email, nowUtc, cancellationToken);
    }

    /// <summary>
    /// Returns SkippedSelfContact, RefusedBlocked or Written. Only Written leaves changes behind,
    /// because both refusals roll back or never begin a write.
    /// </summary>
    public static async Task<ContactUpsertOutcome> UpsertAsync(
        DbConnection connection,
        string ownerUserId,
        string contactUserId,
        string displayName,
        string? email,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // The comparison is ordinal, so ids that differ only in letter case are treated as
        // different users and are not skipped.
        if (string.Equals(ownerUserId, contactUserId, StringComparison.Ordinal))
        {
            return ContactUpsertOutcome.SkippedSelfContact;
        }

        // One round-trip ("O") stamp is shared by added_at_utc, created_at_utc and
        // accepted_at_utc, so both stores record the same instant for this call.
        string stamp = nowUtc.UtcDateTime.ToString("O");
        await using DbTransaction tx = await connection.BeginTransactionAsync(cancellationToken);
        // The lock is taken before the status read. The status read, the blocked guard and both
        // writes then act on the same view of the pair.
        await ManualContactBatchAuthority.LockPairAsync(connection, tx, ownerUserId, contactUserId, cancellationToken);
        // Null when no edge exists yet. A null value takes the same permission path as 'removed'
        // below.
        string? previousSecurityStatus = await ReadSecurityStatusAsync(connection, tx, ownerUserId, contactUserId, cancellationToken);

        // Blocked-edge guard before either write, so a refusal leaves both tables untouched.
        DbCommand blocked = connection.CreateCommand();
        blocked.Transaction = tx;
        blocked.CommandText = """
                              SELECT 1 FROM contact_relationships
                              WHERE owner_user_id = @owner AND contact_user_id = @contact AND status = 'blocked'
                              LIMIT 1;
                              """;
        blocked.AddParam("@owner", ownerUserId);
        blocked.AddParam("@contact", contactUserId);
        // Nothing has been written yet, so the rollback here only ends the transaction.
        if (await blocked.ExecuteScalarAsync(cancellationToken) is not null)
        {
            await tx.RollbackAsync(cancellationToken);
            return ContactUpsertOutcome.RefusedBlocked;
        }

        DbCommand legacy = connection.CreateCommand();
        legacy.Transaction = tx;
        // Clears any tombstone, updates the display name, and keeps the stored address unless
        // a new one is supplied.
        legacy.CommandText = """
                          INSERT INTO contacts (id, owner_user_id, contact_user_id, display_name, email, added_at_utc)
                          VALUES (@id, @owner, @contact, @display_name, @email, @added_at_utc)
                          ON CONFLICT(owner_user_id, contact_user_id) DO UPDATE SET
                              display_name = excluded.display_name,
                              email = COALESCE(excluded.email, contacts.email),
                              removed_at_utc = NULL;
                          """;
        // The fresh id is used only when a new row is inserted. On conflict the existing row keeps
        // its id, which RemoveByLegacyIdAsync later looks up.
        legacy.AddParam("@id", Guid.NewGuid().ToString("N"));
        legacy.AddParam("@owner", ownerUserId);
        legacy.AddParam("@contact", contactUserId);
        legacy.AddParam("@display_name", displayName);
        // Blank or whitespace email becomes NULL. The COALESCE in the SQL treats that as keeping
        // the stored address, so an upsert without an email never erases one.
        legacy.AddParam("@email", string.IsNullOrWhiteSpace(email) ? DBNull.Value : email);
        legacy.AddParam("@added_at_utc", stamp);
        await legacy.ExecuteNonQueryAsync(cancellationToken);

        // If a hook throws, the transaction is disposed without a commit, so the legacy write
        // above does not persist.
        FaultAfterLegacyWrite?.Invoke();
        if (BeforeRelationshipWriteAsync is not null)
        {
            await BeforeRelationshipWriteAsync(connection, tx, cancellationToken);
        }
        // The revision is claimed before the edge write. If the edge write is refused below, the
        // rollback also undoes this increment.
        long revision = await NextRevisionAsync(connection, tx, ownerUserId, cancellationToken);

        DbCommand relationship = connection.CreateCommand();
        relationship.Transaction = tx;
        // Ordinary list sync may raise removed to active. It never overwrites blocked.
        relationship.CommandText = """
                          INSERT INTO contact_relationships (
                              id, owner_user_id, contact_user_id, status, created_at_utc, accepted_at_utc, revision)
                          VALUES (@id, @owner, @contact, 'active', @now, @now, @revision)
                          ON CONFLICT(owner_user_id, contact_user_id) DO UPDATE SET
                              status = 'active',
                              accepted_at_utc = COALESCE(contact_relationships.accepted_at_utc, @now),
                              removed_at_utc = NULL,
                              revision = @revision
                          WHERE contact_relationships.status <> 'blocked';
                          """;
        relationship.AddParam("@id", Guid.NewGuid().ToString("N"));
        relationship.AddParam("@owner", ownerUserId);
        relationship.AddParam("@contact", contactUserId);
        relationship.AddParam("@now", stamp);
        relationship.AddParam("@revision", revision);
        // A fresh insert reports 1 row. A conflict on a blocked edge is filtered by the DO
        // UPDATE's WHERE and reports 0.
        int changed = await relationship.ExecuteNonQueryAsync(cancellationToken);
        // This is a second blocked check made by the write itself. Rolling back discards the
        // legacy row change and the revision bump, so neither store moves.
        if (changed == 0)
        {
            // blocked edge: leave it as-is and keep the legacy write consistent.
            await tx.RollbackAsync(cancellationToken);
            return ContactUpsertOutcome.RefusedBlocked;
        }

        // Grants are bumped whenever the edge was not already active. That covers a brand-new edge
        // (null) and removed → active, but not active → active.
        if (previousSecurityStatus != "active")
        {
            await ManualContactBatchAuthority.BumpPermissionAsync(connection, tx, ownerUserId, contactUserId, cancellationToken);
        }

        await tx.CommitAsync(cancellationToken);
        return ContactUpsertOutcome.Written;
    }

    /// <summary>
    /// Removes by the legacy UUID row id. Returns <c>false</c> when no live row matches.
    /// A blocked edge stays blocked.
    /// </summary>
    public static async Task<bool> RemoveByLegacyIdAsync(
        DbConnection connection,
        string ownerUserId,
        string legacyContactRowId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // The same stamp goes into both the legacy tombstone and the edge's removed_at_utc.
        string stamp = nowUtc.UtcDateTime.ToString("O");
        await using DbTransaction tx = await connection.BeginTransactionAsync(cancellationToken);

        string? contactUserId;
        string? previousSecurityStatus = null;
        DbCommand lookup = connection.CreateCommand();
        lookup.Transaction = tx;
        // The lookup ignores removed_at_utc, so an already tombstoned row still yields its contact
        // id and the edge below is still updated.
        lookup.CommandText =
            """
            SELECT contact_user_id FROM contacts
            WHERE id = @id AND owner_user_id = @owner
            LIMIT 1;
            """;
        lookup.AddParam("@id", legacyContactRowId);
        lookup.AddParam("@owner", ownerUserId);
        // `as string` gives null when the id does not exist for this owner. In that case no lock
        // is taken, no edge changes and only the no-op tombstone runs.
        contactUserId = await lookup.ExecuteScalarAsync(cancellationToken) as string;
        if (contactUserId is not null)
        {
            await ManualContactBatchAuthority.LockPairAsync(connection, tx, ownerUserId, contactUserId, cancellationToken);
            previousSecurityStatus = await ReadSecurityStatusAsync(connection, tx, ownerUserId, contactUserId, cancellationToken);
        }

        DbCommand tombstone = connection.CreateCommand();
        tombstone.Transaction = tx;
        tombstone.CommandText =
            """
            UPDATE contacts
            SET removed_at_utc = @removed_at_utc
            WHERE id = @id AND owner_user_id = @owner AND removed_at_utc IS NULL;
            """;
        tombstone.AddParam("@id", legacyContactRowId);
        tombstone.AddParam("@owner", ownerUserId);
        tombstone.AddParam("@removed_at_utc", stamp);
        // Only a live row is tombstoned. Repeating the call on the same id reports false, even
        // though the edge update below may still run.
        int changed = await tombstone.ExecuteNonQueryAsync(cancellationToken);
        bool removed = changed > 0;

        FaultAfterLegacyWrite?.Invoke();

        // An empty contact id skips the edge update and its revision bump.
        if (contactUserId is not null && contactUserId.Length > 0)
        {
            // The revision advances even when the edge update that follows matches nothing, for
            // example a blocked edge or no edge at all.
            long revision = await NextRevisionAsync(connection, tx, ownerUserId, cancellationToken);
            DbCommand edge = connection.CreateCommand();
            edge.Transaction = tx;
            // `status <> 'blocked'` leaves a block in place. Removing a blocked contact changes
            // only the legacy row.
            edge.CommandText =
                """
                UPDATE contact_relationships
                SET status = 'removed', removed_at_utc = @removed_at_utc, revision = @revision
                WHERE owner_user_id = @owner AND contact_user_id = @contact AND status <> 'blocked';
                """;
            edge.AddParam("@owner", ownerUserId);
            edge.AddParam("@contact", contactUserId);
            edge.AddParam("@removed_at_utc", stamp);
            edge.AddParam("@revision", revision);
            await edge.ExecuteNonQueryAsync(cancellationToken);
        }
        // Grants are bumped only when leaving 'active'. Removing an already removed or blocked
        // pair does not touch them.
        if (contactUserId is not null && previousSecurityStatus == "active")
        {
            await ManualContactBatchAuthority.BumpPermissionAsync(connection, tx, ownerUserId, contactUserId, cancellationToken);
        }

        await tx.CommitAsync(cancellationToken);
        return removed;
    }

    /// <summary>
    /// Removes by the peer's user id. Returns whether either store held a row for the pair.
    /// A blocked edge stays blocked.
    /// </summary>
    public static async Task<bool> RemoveByContactUserIdAsync(
        DbConnection connection,
        string ownerUserId,
        string contactUserId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        string stamp = nowUtc.UtcDateTime.ToString("O");
        await using DbTransaction tx = await connection.BeginTransactionAsync(cancellationToken);
        await ManualContactBatchAuthority.LockPairAsync(connection, tx, ownerUserId, contactUserId, cancellationToken);
        string? previousSecurityStatus = await ReadSecurityStatusAsync(connection, tx, ownerUserId, contactUserId, cancellationToken);

        // This existence check does not filter on removed_at_utc. A pair whose legacy row is
        // already tombstoned still counts toward the true result.
        DbCommand whoami = connection.CreateCommand();
        whoami.Transaction = tx;
        whoami.CommandText =
            """
            SELECT 1
            FROM contacts
            WHERE owner_user_id = @owner AND contact_user_id = @contact
            LIMIT 1;
            """;
        whoami.AddParam("@owner", ownerUserId);
        whoami.AddParam("@contact", contactUserId);
        bool legacyExists = await whoami.ExecuteScalarAsync(cancellationToken) is not null;

        DbCommand edgeWho = connection.CreateCommand();
        edgeWho.Transaction = tx;
        // Any edge counts here, whatever its status, including 'blocked'.
        edgeWho.CommandText =
            """
            SELECT 1
            FROM contact_relationships
            WHERE owner_user_id = @owner AND contact_user_id = @contact
            LIMIT 1;
            """;
        edgeWho.AddParam("@owner", ownerUserId);
        edgeWho.AddParam("@contact", contactUserId);
        bool relationshipFound = await edgeWho.ExecuteScalarAsync(cancellationToken) is not null;

        // Tombstone whatever live legacy row exists.
        DbCommand tombstone = connection.CreateCommand();
        tombstone.Transaction = tx;
        tombstone.CommandText =
            """
            UPDATE contacts
            SET removed_at_utc = @removed_at_utc
            WHERE owner_user_id = @owner AND contact_user_id = @contact AND removed_at_utc IS NULL;
            """;
        tombstone.AddParam("@owner", ownerUserId);
        tombstone.AddParam("@contact", contactUserId);
        tombstone.AddParam("@removed_at_utc", stamp);
        // Only a live row is stamped. An earlier tombstone keeps its original removal time.
        await tombstone.ExecuteNonQueryAsync(cancellationToken);

        FaultAfterLegacyWrite?.Invoke();

        // The revision advances whenever an edge exists, even a blocked one that the update then
        // leaves unchanged.
        if (relationshipFound)
        {
            long revision = await NextRevisionAsync(connection, tx, ownerUserId, cancellationToken);
            DbCommand edge = connection.CreateCommand();
            edge.Transaction = tx;
            edge.CommandText =
                """
                UPDATE contact_relationships
                SET status = 'removed', removed_at_utc = @removed_at_utc, revision = @revision
                WHERE owner_user_id = @owner AND contact_user_id = @contact AND status <> 'blocked';
                """;
            edge.AddParam("@owner", ownerUserId);
            edge.AddParam("@contact", contactUserId);
            edge.AddParam("@removed_at_utc", stamp);
            edge.AddParam("@revision", revision);
            await edge.ExecuteNonQueryAsync(cancellationToken);
        }
        if (previousSecurityStatus == "active")
        {
            await ManualContactBatchAuthority.BumpPermissionAsync(connection, tx, ownerUserId, contactUserId, cancellationToken);
        }

        await tx.CommitAsync(cancellationToken);
        // True when either store had any row for the pair, live or not. It is false only when the
        // pair is unknown to both.
        return legacyExists || relationshipFound;
    }

    /// <summary>
    /// Sets (or clears with <c>blocked=false</c>) a block, recording when and from what so a
    /// later undo can restore it only if nothing changed since. Blocking retires the legacy
    /// contacts row, so ordinary contact sync stops; lifting the block does not re-add a
    /// contact the owner never had. Returns <c>false</c> when the pair has no relationship.
    /// </summary>
    public static async Task<bool> SetBlockedAsync(
        DbConnection connection,
        string ownerUserId,
        string contactUserId,
        bool blocked,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
        => (await SetBlockedWithStampAsync(connection, ownerUserId, contactUserId, blocked, nowUtc, cancellationToken)).Written;

    /// <summary>
    /// Like <see cref="SetBlockedAsync"/>, and also returns the block stamp in effect (null
    /// when lifting), which an undo must match.
    /// </summary>
    public static async Task<(bool Written, string? StampUtc)> SetBlockedWithStampAsync(
        DbConnection connection,
        string ownerUserId,
        string contactUserId,
        bool blocked,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // This stamp becomes both blocked_at_utc and the legacy tombstone time. UndoBlockAsync
        // relies on the two being equal when it revives the legacy row.
        string stamp = nowUtc.UtcDateTime.ToString("O");
        await using DbTransaction tx = await connection.BeginTransactionAsync(cancellationToken);
        await ManualContactBatchAuthority.LockPairAsync(connection, tx, ownerUserId, contactUserId, cancellationToken);

        string? current = null;
        string? currentBlockedAt = null;
        DbCommand find = connection.CreateCommand();
        find.Transaction = tx;
        find.CommandText =
            """
            SELECT status, blocked_at_utc
            FROM contact_relationships
            WHERE owner_user_id = @owner AND contact_user_id = @contact
            LIMIT 1;
            """;
        find.AddParam("@owner", ownerUserId);
        find.AddParam("@contact", contactUserId);
        // The reader is closed before the next command runs on the same connection and
        // transaction.
        await using (DbDataReader existsReader = await find.ExecuteReaderAsync(cancellationToken))
        {
            if (await existsReader.ReadAsync(cancellationToken))
            {
                current = existsReader.GetString(0);
                currentBlockedAt = existsReader.IsDBNull(1) ? null : existsReader.GetString(1);
            }
        }

        // Without an edge there is nothing to block or unblock. The empty transaction commits and
        // the result reports that nothing was written.
        if (current is null)
        {
            await tx.CommitAsync(cancellationToken);
            return (false, null);
        }

        bool alreadyBlocked = string.Equals(current, "blocked", StringComparison.Ordinal);
        // A request matching the current state writes nothing. For example, blocking an already
        // blocked edge returns its existing stamp, so a repeated block does not restart the undo
        // window. Unblocking an active or removed edge returns (true, null).
        if (alreadyBlocked == blocked)
        {
            // Already in the requested state; keep the restore point untouched.
            await tx.CommitAsync(cancellationToken);
            return (true, blocked ? currentBlockedAt : null);
        }

        // Reached only on a real transition, so the revision advances once per actual change.
        long revision = await NextRevisionAsync(connection, tx, ownerUserId, cancellationToken);
        DbCommand edge = connection.CreateCommand();
        edge.Transaction = tx;
        edge.CommandText =
            """
            UPDATE contact_relationships
            SET status = @status,
                removed_at_utc = @removed_at_utc,
                blocked_at_utc = @blocked_at_utc,
                status_before_block = @status_before_block,
                revision = @revision
            WHERE owner_user_id = @owner AND contact_user_id = @contact;
            """;
        edge.AddParam("@owner", ownerUserId);
        edge.AddParam("@contact", contactUserId);
        // Lifting a block always yields 'removed', never the status before the block. Restoring
        // 'active' is done only by UndoBlockAsync. removed_at_utc is set to the stamp in both
        // directions.
        edge.AddParam("@status", blocked ? "blocked" : "removed");
        edge.AddParam("@removed_at_utc", stamp);
        // Both values may be null, so the type is given explicitly. Blocking saves the prior
        // status, such as 'active' or 'removed', as the restore point. Lifting clears both the
        // stamp and the restore point.
        edge.AddParam("@blocked_at_utc", blocked ? stamp : null, DbType.String);
        edge.AddParam("@status_before_block", blocked ? current : null, DbType.String);
        edge.AddParam("@revision", revision);
        await edge.ExecuteNonQueryAsync(cancellationToken);

        // Runs for both block and lift, and stamps only a live legacy row. A row already
        // tombstoned earlier keeps its older time, so UndoBlockAsync will not revive it.
        DbCommand tombstone = connection.CreateCommand();
        tombstone.Transaction = tx;
        tombstone.CommandText =
            """
            UPDATE contacts
            SET removed_at_utc = @removed_at_utc
            WHERE owner_user_id = @owner AND contact_user_id = @contact AND removed_at_utc IS NULL;
            """;
        tombstone.AddParam("@owner", ownerUserId);
        tombstone.AddParam("@contact", contactUserId);
        tombstone.AddParam("@removed_at_utc", stamp);
        await tombstone.ExecuteNonQueryAsync(cancellationToken);

        // Every real transition changes what the pair may access, so grants are bumped
        // unconditionally here.
        await ManualContactBatchAuthority.BumpPermissionAsync(connection, tx, ownerUserId, contactUserId, cancellationToken);
        await tx.CommitAsync(cancellationToken);
        return (true, blocked ? stamp : null);
    }

    /// <summary>
    /// How long a block stays undoable. A tool for releasing a wrong block, not a permanent
    /// state.
    /// </summary>
    public static readonly TimeSpan DefaultBlockUndoWindow = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Undoes a user-initiated block of a direct contact — but only within
    /// <paramref name="undoWindow"/> (by default two minutes, see <see cref="DefaultBlockUndoWindow"/>).
    /// A block is a tool for releasing a wrong decision, and a decision nobody acted on within the
    /// window is a state, not a mistake.
    ///
    /// Restoration is conditional rather than check-then-update:
    /// * the edge must currently be blocked (otherwise the block was already lifted);
    /// * <paramref name="expectedBlockedAt"/>, when supplied, must still match the stored
    ///   <c>blocked_at_utc</c>, otherwise another device changed the decision in the meantime
    ///   and blindly undoing it would silently override that action;
    /// * the status recorded before the block must be one that can be restored;
    /// * the whole thing runs in one transaction.
    /// </summary>
    public static async Task<ContactBlockUndoResult> UndoBlockAsync(
        DbConnection connection,
        string ownerUserId,
        string contactUserId,
        DateTimeOffset nowUtc,
        TimeSpan? undoWindow = null,
        CancellationToken cancellationToken = default,
        string? expectedBlockedAt = null)
    {
        // A null window falls back to DefaultBlockUndoWindow.
        TimeSpan expiry = undoWindow ?? DefaultBlockUndoWindow;

        await using DbTransaction tx = await connection.BeginTransactionAsync(cancellationToken);
        // The lock serializes this undo against concurrent block, unblock and upsert calls on the
        // same pair.
        await ManualContactBatchAuthority.LockPairAsync(connection, tx, ownerUserId, contactUserId, cancellationToken);

        string? status = null;
        string? blockedAt = null;
        string? restoreTo = null;
        DbCommand find = connection.CreateCommand();
        find.Transaction = tx;
        find.CommandText =
            """
            SELECT status, blocked_at_utc, status_before_block
            FROM contact_relationships
            WHERE owner_user_id = @owner AND contact_user_id = @contact
            LIMIT 1;
            """;
        find.AddParam("@owner", ownerUserId);
        find.AddParam("@contact", contactUserId);
        await using (DbDataReader reader = await find.ExecuteReaderAsync(cancellationToken))
        {
            if (await reader.ReadAsync(cancellationToken))
            {
                status = reader.GetString(0);
                blockedAt = reader.IsDBNull(1) ? null : reader.GetString(1);
                restoreTo = reader.IsDBNull(2) ? null : reader.GetString(2);
            }
        }

        // No edge at all: NotFound, with nothing written.
        if (status is null)
        {
            await tx.CommitAsync(cancellationToken);
            return new ContactBlockUndoResult(ContactBlockUndoOutcome.NotFound, null);
        }

        if (!string.Equals(status, "blocked", StringComparison.Ordinal))
        {
            // Already lifted — nothing to undo, and not an error.
            await tx.CommitAsync(cancellationToken);
            // An edge that is no longer blocked is reported as Restored when it is active or when
            // the caller gave no stamp. It is Mismatch when it sits in another state, such as
            // 'removed', and the caller expected a specific block. For example, status 'removed'
            // with expectedBlockedAt set gives Mismatch.
            return new ContactBlockUndoResult(string.Equals(status, "active", StringComparison.Ordinal) || expectedBlockedAt is null
                ? ContactBlockUndoOutcome.Restored
                : ContactBlockUndoOutcome.Mismatch, status);
        }

        // The stamp comparison is exact and ordinal. A block renewed elsewhere carries a different
        // stamp and is refused, and a stored null stamp never matches a supplied one.
        if (expectedBlockedAt is not null && !string.Equals(blockedAt, expectedBlockedAt, StringComparison.Ordinal))
        {
            await tx.CommitAsync(cancellationToken);
            return new ContactBlockUndoResult(ContactBlockUndoOutcome.Mismatch, status);
        }

        // Only 'active' and 'removed' can be restored. Any other or missing prior status is
        // reported as Expired rather than as a separate outcome.
        bool restorable = string.Equals(restoreTo, "active", StringComparison.Ordinal) ||
            string.Equals(restoreTo, "removed", StringComparison.Ordinal);
        // Worked example with the default two-minute window: blocked at T and undone at T+90s
        // gives 90s > 120s, false, so the block is restored. At T+150s the check is true and the
        // result is Expired. Exactly 120s is still inside the window because the test is strict. A
        // missing or unparseable stamp also counts as expired.
        bool expired = !restorable || blockedAt is null ||
            !DateTimeOffset.TryParse(blockedAt, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out DateTimeOffset blockedWhen) ||
            nowUtc - blockedWhen > expiry;
        if (expired)
        {
            await tx.CommitAsync(cancellationToken);
            return new ContactBlockUndoResult(ContactBlockUndoOutcome.Expired, status);
        }

        bool restoreActive = string.Equals(restoreTo, "active", StringComparison.Ordinal);
        // The revision is taken before the guarded update. If that update matches nothing, the
        // rollback below undoes this increment too.
        long revision = await NextRevisionAsync(connection, tx, ownerUserId, cancellationToken);

        DbCommand restore = connection.CreateCommand();
        restore.Transaction = tx;
        // blocked_at_utc is the optimistic guard. If the block was lifted or renewed in the
        // meantime, no row still carries that stamp and ExecuteNonQuery reports 0.
        restore.CommandText = restoreActive
            ? """
              UPDATE contact_relationships
              SET status = @status, removed_at_utc = NULL, blocked_at_utc = NULL,
                  status_before_block = NULL, revision = @revision
              WHERE owner_user_id = @owner AND contact_user_id = @contact AND blocked_at_utc = @blockedAt;
              """
            : """
              UPDATE contact_relationships
              SET status = @status, blocked_at_utc = NULL,
                  status_before_block = NULL, revision = @revision
              WHERE owner_user_id = @owner AND contact_user_id = @contact AND blocked_at_utc = @blockedAt;
              """;
        restore.AddParam("@owner", ownerUserId);
        restore.AddParam("@contact", contactUserId);
        // blockedAt is non-null here, because the expiry check above already returned for a null
        // stamp.
        restore.AddParam("@blockedAt", blockedAt, DbType.String);
        restore.AddParam("@status", restoreTo, DbType.String);
        restore.AddParam("@revision", revision);
        // Zero rows means the stamp changed after the read. The rollback leaves the edge, the
        // revision and the legacy row as they were.
        if (await restore.ExecuteNonQueryAsync(cancellationToken) == 0)
        {
            await tx.RollbackAsync(cancellationToken);
            return new ContactBlockUndoResult(ContactBlockUndoOutcome.Mismatch, status);
        }

        if (restoreActive)
        {
            DbCommand untombstone = connection.CreateCommand();
            untombstone.Transaction = tx;
            // Revives only a legacy row whose tombstone time equals the block stamp, meaning the
            // row that this block retired. A contact removed earlier, at another time, stays
            // removed.
            untombstone.CommandText =
                """
                UPDATE contacts
                SET removed_at_utc = NULL
                WHERE owner_user_id = @owner AND contact_user_id = @contact AND removed_at_utc = @stamp;
                """;
            untombstone.AddParam("@owner", ownerUserId);
            untombstone.AddParam("@contact", contactUserId);
            untombstone.AddParam("@stamp", blockedAt, DbType.String);
            await untombstone.ExecuteNonQueryAsync(cancellationToken);
        }

        // Grants are bumped for either restored status, since the pair leaves 'blocked' in both
        // cases.
        await ManualContactBatchAuthority.BumpPermissionAsync(connection, tx, ownerUserId, contactUserId, cancellationToken);
        await tx.CommitAsync(cancellationToken);
        return new ContactBlockUndoResult(ContactBlockUndoOutcome.Restored, restoreTo);
    }

    /// <summary>Writes the local-only nickname on the pair relationship.</summary>
    public static async Task SetNicknameAsync(
        DbConnection connection,
        string ownerUserId,
        string contactUserId,
        string? nickname,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // Unlike the other writers, this method takes no pair lock and does not check for a block.
        string stamp = nowUtc.UtcDateTime.ToString("O");
        // Blank or whitespace input clears the nickname, which is stored as NULL in both stores.
        string? value = string.IsNullOrWhiteSpace(nickname) ? null : nickname;
        await using DbTransaction tx = await connection.BeginTransactionAsync(cancellationToken);

        DbCommand legacy = connection.CreateCommand();
        legacy.Transaction = tx;
        // Ensures a legacy row exists if none is stored yet for this pair.
        legacy.CommandText =
            """
            INSERT INTO contacts (id, owner_user_id, contact_user_id, display_name, nickname, added_at_utc)
            VALUES (@id, @owner, @contact, @seed, @nickname, @added_at_utc)
            ON CONFLICT(owner_user_id, contact_user_id) DO UPDATE SET
                nickname = excluded.nickname;
            """;
        // On insert the new row has no tombstone, so it is live. On conflict only the nickname
        // changes, so display_name, email and any existing tombstone are kept.
        legacy.AddParam("@id", Guid.NewGuid().ToString("N"));
        legacy.AddParam("@owner", ownerUserId);
        legacy.AddParam("@contact", contactUserId);
        // display_name is seeded only on insert, with the nickname, or with the contact's user id
        // when the nickname is being cleared.
        legacy.AddParam("@seed", value ?? contactUserId);
        legacy.AddParam("@nickname", value is null ? DBNull.Value : value);
        legacy.AddParam("@added_at_utc", stamp);
        await legacy.ExecuteNonQueryAsync(cancellationToken);

        FaultAfterLegacyWrite?.Invoke();
        // The revision advances even when the edge update below matches nothing because the pair
        // has no edge.
        long revision = await NextRevisionAsync(connection, tx, ownerUserId, cancellationToken);

        DbCommand edge = connection.CreateCommand();
        edge.Transaction = tx;
        edge.CommandText =
            """
            UPDATE contact_relationships
            SET nickname = @nickname, revision = @revision
            WHERE owner_user_id = @owner AND contact_user_id = @contact;
            """;
        edge.AddParam("@owner", ownerUserId);
        edge.AddParam("@contact", contactUserId);
        edge.AddParam("@nickname", value is null ? DBNull.Value : value);
        edge.AddParam("@revision", revision);
        // The affected-row count is not checked. A pair with no edge still commits the legacy
        // nickname.
        await edge.ExecuteNonQueryAsync(cancellationToken);

        await tx.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Whether the two accounts have any contact relationship at all — a direct row in either
    /// table, or a folder in common.
    /// </summary>
    public static async Task<bool> HasRelationshipAsync(
        DbConnection connection,
        string ownerUserId,
        string contactUserId,
        CancellationToken cancellationToken = default)
    {
        // Runs on the caller's connection without a transaction. The edge branch requires status
        // 'active', while the legacy branch requires only a live row.
        DbCommand command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT 1 FROM contact_relationships
            WHERE owner_user_id = @owner AND contact_user_id = @contact AND status = 'active'
            UNION ALL
            SELECT 1 FROM contacts
            WHERE owner_user_id = @owner AND contact_user_id = @contact AND removed_at_utc IS NULL
            UNION ALL
            SELECT 1 FROM folder_members mine
            JOIN folder_members theirs ON theirs.folder_id = mine.folder_id
            WHERE mine.user_id = @owner AND mine.removed_at_utc IS NULL
              AND theirs.user_id = @contact AND theirs.removed_at_utc IS NULL;
            """;
        // The two direct branches check only the owner-to-contact direction. The folder branch is
        // symmetric, matching any folder where both users are current members.
        command.AddParam("@owner", ownerUserId);
        command.AddParam("@contact", contactUserId);
        await using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        // Any row from any UNION branch makes the first read succeed, so only existence is tested.
        return await reader.ReadAsync(cancellationToken);
    }

    /// <summary>
    /// Turns the account's reciprocal presence sharing on or off and advances its contacts
    /// revision, so every device of the account refetches the snapshot. False when no such account.
    /// </summary>
    public static async Task<bool> SetPresenceVisibilityAsync(
        DbConnection connection,
        string userId,
        bool sharePresence,
        CancellationToken cancellationToken = default)
    {
        await using DbTransaction tx = await connection.BeginTransactionAsync(cancellationToken);
        DbCommand command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "UPDATE users SET share_presence = @share WHERE id = @user;";
        command.AddParam("@share", sharePresence ? 1 : 0);
        command.AddParam("@user", userId);
        // Any count other than one, including zero for an unknown user id, rolls back and reports
        // false before the revision is touched.
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
        {
            await tx.RollbackAsync(cancellationToken);
            return false;
        }

        // The revision moves in the same transaction as the flag, so a client never sees the new
        // flag without a new revision.
        await BumpRevisionAsync(connection, tx, userId, cancellationToken);
        await tx.CommitAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// With a null transaction the increment runs on its own, outside any caller transaction. An
    /// unknown owner id changes nothing and raises nothing.
    /// </summary>
    public static async Task BumpRevisionAsync(
        DbConnection connection,
        DbTransaction? transaction,
        string ownerUserId,
        CancellationToken cancellationToken = default)
    {
        DbCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "UPDATE users SET contacts_revision = contacts_revision + 1 WHERE id = @owner;";
        command.AddParam("@owner", ownerUserId);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Increments the owner's counter and reads it back in the same transaction. For example, a
    /// stored 7 becomes 8 and 8 is returned. The value then goes into the edge's revision column.
    /// </summary>
    private static async Task<long> NextRevisionAsync(
        DbConnection connection,
        DbTransaction tx,
        string ownerUserId,
        CancellationToken cancellationToken)
    {
        DbCommand bump = connection.CreateCommand();
        bump.Transaction = tx;
        bump.CommandText = "UPDATE users SET contacts_revision = contacts_revision + 1 WHERE id = @owner;";
        bump.AddParam("@owner", ownerUserId);
        if (await bump.ExecuteNonQueryAsync(cancellationToken) > 0)
        {
            DbCommand read = connection.CreateCommand();
            read.Transaction = tx;
            read.CommandText = "SELECT contacts_revision FROM users WHERE id = @owner LIMIT 1;";
            read.AddParam("@owner", ownerUserId);
            object? value = await read.ExecuteScalarAsync(cancellationToken);
            // A NULL counter stays NULL after `+ 1` in SQL, so the read yields DBNull and control
            // falls through to the fallback below.
            if (value is not null and not DBNull)
            {
                return Convert.ToInt64(value);
            }
        }

        // Without a users row for the owner, fall back to the relationship table's own
        // monotonic value.
        DbCommand maxCommand = connection.CreateCommand();
        maxCommand.Transaction = tx;
        // The fallback writes nothing. For example, with no users row and edges at revisions 3 and
        // 5 it returns 6, and with no edges it returns 1.
        maxCommand.CommandText =
            "SELECT COALESCE(MAX(revision), 0) + 1 FROM contact_relationships WHERE owner_user_id = @owner;";
        maxCommand.AddParam("@owner", ownerUserId);
        object? max = await maxCommand.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt64(max);
    }

    /// <summary>
    /// Returns the edge status or null when the pair has no edge. Callers compare the result only
    /// against "active" to decide on a permission bump.
    /// </summary>
    private static async Task<string?> ReadSecurityStatusAsync(
        DbConnection db, DbTransaction tx, string owner, string contact, CancellationToken ct)
    {
        await using DbCommand command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT status FROM contact_relationships WHERE owner_user_id=@owner AND contact_user_id=@contact;";
        command.AddParam("@owner", owner);
        command.AddParam("@contact", contact);
        return await command.ExecuteScalarAsync(ct) as string;
    }
}
