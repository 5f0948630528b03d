using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using VellaTor.Core.Crypto;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Server.Data;

namespace VellaTor.Server.ContactClipboard;

/// <summary>
/// Relay-side custody and revision state for Contact Clipboard grants. The relay only ever stores and
/// forwards opaque ciphertext; holding no grantor private key, it can neither read nor fabricate a grant.
/// What it <em>does</em> enforce is who is allowed to publish or approve: a caller's key is checked against
/// the devices actually registered for that account, so no unrelated request can overwrite the directory.
/// </summary>
internal static partial class ContactClipboardKeysetStore
{
    /// <summary>
    /// Value of contact_clipboard_keysets.state for a usable set. ReadDirectoryRecord rejects any
    /// stored state other than this and RekeyRequiredState, so these two strings are the whole
    /// state space that readers see.
    /// </summary>
    internal const string CurrentState = "current";
    /// <summary>
    /// State written by ResetCoreAsync and MarkRekeyRequiredForRevocationAsync as they raise
    /// revision and epoch by one. PublishCoreAsync replaces a stored key set only while the row is
    /// in this state.
    /// </summary>
    internal const string RekeyRequiredState = "rekey_required";
    /// <summary>A granted device was signed out. Lifecycle bookkeeping, explicitly not a security
    /// event.</summary>
    internal const string SignOutRetiredReason = "device_sign_out";
    /// <summary>The joiner proved possession of its request but entered a different pairing code.
    /// Not a cryptographic failure: the transcript needs the code, which never crosses the channel.</summary>
    internal const string RequesterCodeMismatchRetiredReason = "requester_code_mismatch";
    /// <summary>
    /// Test-only hook that can park a mutation at a named stage. The hook only delays; the mutation's
    /// result and committed state are exactly those of the unpaused path.
    /// </summary>
    internal static readonly AsyncLocal<Func<string, CancellationToken, Task>?> MutationTestHook = new();

    // Throttles the notice emitted when a stored key set cannot be read.
    private static readonly object UnreadableSetNoticeGate = new();
    /// <summary>
    /// Environment.TickCount64 value at the last emitted unreadable-set notice; 0 means none has
    /// been emitted in this process. It is read and written only while holding
    /// UnreadableSetNoticeGate.
    /// </summary>
    private static long _unreadableSetNoticeTicks;
    /// <summary>
    /// 600000 milliseconds is ten minutes, so GetCustodyAuthorityDeviceIdsAsync emits at most one
    /// unreadable-set notice per ten minutes per process, however many reads fail.
    /// </summary>
    private const long UnreadableSetNoticeIntervalMs = 600000;

    /// <summary>
    /// Gives the test hook a chance to pause at a named stage. Because the hook is an AsyncLocal,
    /// only the async flow that set it is affected; with no hook the completed task is returned and
    /// the mutation runs straight through.
    /// </summary>
    private static Task ObserveMutationAsync(string stage, CancellationToken cancellationToken)
    {
        return MutationTestHook.Value?.Invoke(stage, cancellationToken) ?? Task.CompletedTask;
    }

    /// <summary>
    /// Transaction-scoped per-account authority barrier. It deliberately locks only the
    /// ``users`` rows in deterministic id order and changes none of them: the no-op row update
    /// serializes the cross-table read-then-mutate paths below, so a request authorized against
    /// the pre-event world cannot commit after the event on another holder. A missing or invalid
    /// account returns false.
    /// </summary>
    public static async Task<bool> LockAccountAuthoritiesAsync(
        DbConnection db,
        DbTransaction tx,
        IReadOnlyCollection<string> ownerUserIds,
        CancellationToken cancellationToken = default)
    {
        // The lock only has effect if it is taken inside the caller's own transaction; a closed
        // connection or a transaction from another connection would lock nothing the caller later
        // relies on, so both are refused with an exception, not a false result.
        if (db.State != ConnectionState.Open ||
            !ReferenceEquals(tx.Connection, db))
        {
            throw new InvalidOperationException(
                "Account authority locks require the caller's open transaction.");
        }
        // Duplicates lock once and ids are taken in ordinal order, so two transactions that lock
        // the same pair given in opposite orders, such as a merge of A into B and one of B into A,
        // both lock A first. An empty collection locks nothing and returns true.
        foreach (var ownerUserId in ownerUserIds.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            // An invalid id stops the loop with false; rows already locked earlier in this loop
            // stay locked until the caller's transaction ends.
            if (!ValidId(ownerUserId)) return false;
            var lockRow = db.CreateCommand();
            lockRow.Transaction = tx;
            // Setting id to itself changes no data, but the UPDATE still takes the database's
            // write lock for that users row, which is what serializes the read-then-write paths
            // that follow in the same transaction.
            lockRow.CommandText = "UPDATE users SET id=id WHERE id=@owner;";
            lockRow.AddParam("@owner", ownerUserId);
            var affected = await lockRow.ExecuteNonQueryAsync(cancellationToken);
            // One affected row means the account exists and is now locked; zero means the account
            // is missing, which ends the loop with false.
            if (affected == 1) continue;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Replaces a live device's registered E2E key and capability flags inside the caller's
    /// transaction, returning whether the update happened, the key it replaced, and whether the key
    /// text actually changed. Callers use the previous key and the changed flag to decide on a
    /// rekey.
    /// </summary>
    public static async Task<ContactClipboardDeviceKeyUpdateResult> UpdateActiveDeviceKeyAsync(
        DbConnection db,
        DbTransaction tx,
        string ownerUserId,
        string deviceId,
        string newPublicKey,
        bool? clipboardE2eSupported,
        bool? e2eSupported,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default,
        bool keyedContentHashSupported = false)
    {
        // Locking the account first keeps the read of the previous key and the update below
        // consistent with other holders of the account lock, so the reported previous key is the
        // one actually replaced.
        if (!await LockAccountAuthoritiesAsync(
                db, tx, [ownerUserId], cancellationToken))
        {
            return new ContactClipboardDeviceKeyUpdateResult(false, null, false);
        }

        // Reads the key being replaced; a device that is missing, belongs to another account or is
        // revoked yields no row.
        var read = db.CreateCommand();
        read.Transaction = tx;
        read.CommandText = "SELECT e2e_public_key FROM devices\n"
            + "WHERE id=@device AND user_id=@owner AND revoked_at_utc IS NULL LIMIT 1;";
        read.AddParam("@device", deviceId);
        read.AddParam("@owner", ownerUserId);
        string? previousPublicKey;
        await using (var reader = await read.ExecuteReaderAsync(cancellationToken))
        {
            // No live device row: nothing is updated and the result reports failure with no
            // previous key.
            if (!await reader.ReadAsync(cancellationToken))
                return new ContactClipboardDeviceKeyUpdateResult(false, null, false);
            // A device registered without a key yields null here; null never equals the new key,
            // so such an update always reports a change.
            previousPublicKey = reader.IsDBNull(0) ? null : reader.GetString(0);
        }

        // A successful key update also marks the device as seen.
        var update = db.CreateCommand();
        update.Transaction = tx;
        // COALESCE keeps the stored clipboard and E2E capability when the caller passes null,
        // while keyed_content_hash_supported has no null form and is always written, so a call
        // that omits it stores 0.
        update.CommandText = "UPDATE devices\n"
            + "SET e2e_public_key=@public_key,\n"
            + "    clipboard_e2e_supported=COALESCE(@clipboard_capability, clipboard_e2e_supported),\n"
            + "    e2e_supported=COALESCE(@e2e_capability, e2e_supported),\n"
            + "    keyed_content_hash_supported=@keyed_capability,\n"
            + "    last_seen_utc=@now\n"
            + "WHERE id=@device AND user_id=@owner AND revoked_at_utc IS NULL;";
        update.AddParam("@public_key", newPublicKey);
        // A null capability becomes DBNull so the COALESCE above keeps the existing value; true
        // and false become 1 and 0.
        update.AddParam("@clipboard_capability", clipboardE2eSupported.HasValue
            ? (object)(clipboardE2eSupported.Value ? 1 : 0)
            : DBNull.Value);
        update.AddParam("@e2e_capability", e2eSupported.HasValue
            ? (object)(e2eSupported.Value ? 1 : 0)
            : DBNull.Value);
        // The optional parameter defaults to false, so the stored keyed-hash flag is 0 unless the
        // caller passes true.
        update.AddParam("@keyed_capability", keyedContentHashSupported ? 1 : 0);
        // Stored as round-trip UTC text, the same format every timestamp in this class uses.
        update.AddParam("@now", UtcText(nowUtc));
        update.AddParam("@device", deviceId);
        update.AddParam("@owner", ownerUserId);
        // Any row count other than one is reported as a failed update, but the previous key that
        // was read is still returned.
        if (await update.ExecuteNonQueryAsync(cancellationToken) != 1)
            return new ContactClipboardDeviceKeyUpdateResult(false, previousPublicKey, false);
        // The change flag is an ordinal text comparison of the stored and new base64 strings, so
        // "AAAA" replacing "AAAA" reports no change, while any difference in the text reports one.
        return new ContactClipboardDeviceKeyUpdateResult(
            true,
            previousPublicKey,
            !string.Equals(previousPublicKey, newPublicKey, StringComparison.Ordinal));
    }

    /// <summary>
    /// Public publish entry point. It runs PublishCoreAsync and turns only the busy-database write
    /// conflict into a Conflict result; every other exception reaches the caller.
    /// </summary>
    public static async Task<ContactClipboardDirectoryResult> PublishAsync(
        string dbPath,
        ContactClipboardPublishCommand command,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // PublishCoreAsync opens and disposes its own connection, so by the time the catch
            // below runs that connection and its uncommitted transaction are already gone.
            return await PublishCoreAsync(dbPath, command, nowUtc, cancellationToken);
        }
        catch (DbException ex) when (IsExpectedWriteConflict(ex))
        {
            // DbException covers both SqliteException and PostgresException. Spend a bounded
            // fresh-read budget so the response carries the concurrent winner; a still-locked
            // database after the budget returns the conflict without that advisory body.
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Conflict,
                await TryLoadOwnerAfterConflictAsync(dbPath, command.Candidate.RelayDomain,
                    command.OwnerUserId, cancellationToken));
        }
    }

    /// <summary>
    /// Publishes a contact key set for the caller's account on one relay: validates the command,
    /// opens a serializable transaction, locks the account, authorizes the caller's device and
    /// custody, then either returns the unchanged record, inserts the first set, or replaces a
    /// rekey-required set.
    /// </summary>
    private static async Task<ContactClipboardDirectoryResult> PublishCoreAsync(
        string dbPath,
        ContactClipboardPublishCommand command,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {

        // Checked before touching the database: missing owner intent, blank or over-long ids, a
        // negative expected revision or a non-positive expected epoch all yield Unauthorized with
        // no record. Revision 0 passes here because it is the expected revision of a first
        // publish.
        if (!command.ExplicitOwnerIntent || !ValidId(command.OwnerUserId) ||
            !ValidId(command.CallerDeviceId) || command.ExpectedDirectoryRevision < 0 ||
            command.ExpectedGrantEpoch <= 0)
        {
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Unauthorized, null);
        }
        try
        {
            // Shape and relay-origin failures of the candidate are reported as Unavailable, not
            // Unauthorized; only CryptographicException and FormatException are translated,
            // anything else propagates.
            command.Candidate.Validate();
            ContactClipboardCanonical.RequireCanonicalRelayOrigin(command.Candidate.RelayDomain);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Unavailable, null);
        }

        // Connection and transaction are owned by this method; an early return disposes the
        // transaction without committing, which rolls back the account lock and any partial work.
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        await ObserveMutationAsync("publish_before_account_lock", cancellationToken);
        // Serializable isolation together with the account lock keeps the custody reads below and
        // the write that follows from interleaving with another mutation of the same account.
        await using var tx = await db.BeginTransactionAsync(
            IsolationLevel.Serializable, cancellationToken);
        // A missing or invalid account ends the publish as Unauthorized before any device or
        // directory read.
        if (!await LockAccountAuthoritiesAsync(
                db, tx, [command.OwnerUserId], cancellationToken))
        {
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Unauthorized, null);
        }
        await ObserveMutationAsync("publish_after_account_lock", cancellationToken);
        // Returns null unless the caller's device is live for this account, the account has a
        // valid participant id, and the device key is a canonical P-256 SPKI.
        var authorizedDevice = await LoadAuthorizedOwnerDeviceAsync(
            db, tx, command.OwnerUserId, command.CallerDeviceId, cancellationToken);
        // The candidate key set must name the account's own participant id; a set for any other
        // participant is refused.
        if (authorizedDevice == null ||
            authorizedDevice.ParticipantId != command.Candidate.ParticipantId)
        {
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Unauthorized, null);
        }

        // Reads the existing record for the candidate's relay; ReadDirectoryRecord throws
        // InvalidDataException, FormatException or CryptographicException for an unreadable row,
        // and PublishAsync lets those propagate.
        var current = await ReadOwnerAsync(
            db, tx, command.Candidate.RelayDomain, command.OwnerUserId, cancellationToken);
        // Throws if a stored record names a participant other than the account's own; a null
        // record passes.
        RequireOwnerBinding(current, authorizedDevice.ParticipantId);
        // Only an existing record needs custody. When it is rekey-required,
        // allowRetiredPreviousEpoch lets a device whose grant of the previous epoch was retired by
        // that rekey still count as a holder, so the holder can publish the replacement set.
        if (current is not null &&
            !await HasCustodyOrOrphanedSetAuthorityAsync(
                 db,
                 tx,
                 current,
                 command.CallerDeviceId,
                 authorizedDevice.PublicSpki,
                 allowRetiredPreviousEpoch: string.Equals(
                    current.State, RekeyRequiredState, StringComparison.Ordinal),
                 "publish",
                 nowUtc,
                 cancellationToken))
        {
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Unauthorized, current);
        }

        // Idempotent same-key publishes converge after a lost commit acknowledgement: nothing is
        // written and the stored record is returned unchanged.
        if (current != null && string.Equals(current.State, CurrentState, StringComparison.Ordinal) &&
            SameKeySet(current.PublicKeySet, command.Candidate))
        {
            // Nothing was written, but committing ends the transaction and releases the account
            // lock; the stored record is returned as it was.
            await tx.CommitAsync(cancellationToken);
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Unchanged, current);
        }

        // No record yet for this relay and account: this is a first publish.
        if (current is null)
        {
            // A first publish must expect revision 0 and epoch 1, and InsertInitialAsync then
            // stores revision 1 and epoch 1; any other expectation means the client saw some other
            // state and is told Conflict.
            if (command.ExpectedDirectoryRevision != 0 || command.ExpectedGrantEpoch != 1)
                return new ContactClipboardDirectoryResult(
                    ContactClipboardDirectoryMutation.Conflict, null);

            int inserted;
            try
            {
                // The insert uses ON CONFLICT DO NOTHING, so a row created concurrently normally
                // shows up as zero inserted rows, while a unique-constraint exception is also
                // mapped to Conflict.
                inserted = await InsertInitialAsync(
                    db, tx, command, authorizedDevice.PublicSpki, nowUtc, cancellationToken);
            }
            catch (DbException ex) when (IsUniqueConstraintConflict(ex))
            {
                return new ContactClipboardDirectoryResult(
                    ContactClipboardDirectoryMutation.Conflict, null);
            }
            // Zero rows means another publisher created the record first; the transaction is
            // abandoned without commit.
            if (inserted != 1)
                return new ContactClipboardDirectoryResult(
                    ContactClipboardDirectoryMutation.Conflict, null);
            try
            {
                // A unique-constraint refusal raised at commit is reported as Conflict in the same
                // way as one raised by the insert.
                await tx.CommitAsync(cancellationToken);
            }
            catch (DbException ex) when (IsUniqueConstraintConflict(ex))
            {
                return new ContactClipboardDirectoryResult(
                    ContactClipboardDirectoryMutation.Conflict, null);
            }
            // Reloads on a fresh connection after commit, so the Created result carries the record
            // as stored; it can already reflect writes committed after this one.
            var created = await LoadOwnerAsync(
                dbPath, command.Candidate.RelayDomain, command.OwnerUserId, cancellationToken);
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Created, created);
        }

        // Replacing an existing key set is only possible after a rekey, at the expected revision and
        // epoch, and never back to a retired key set.
        var rekeyCurrent = string.Equals(current.State, RekeyRequiredState, StringComparison.Ordinal) &&
            current.DirectoryRevision == command.ExpectedDirectoryRevision &&
            current.GrantEpoch == command.ExpectedGrantEpoch;
        // Refused as Conflict when the record is current with a different key set, when its
        // revision or epoch differ from the caller's expectation, or when the candidate's hash is
        // tombstoned for this relay and participant, which includes the very set the rekey
        // retired.
        if (!rekeyCurrent || await IsRetiredAsync(
                db, tx, current, command.Candidate.Hash(), cancellationToken))
        {
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Conflict, current);
        }
        // The UPDATE repeats the rekey-required state, revision and epoch in its WHERE clause, so
        // zero rows means the record moved after the checks above and the result is Conflict.
        if (await ReplaceAfterRekeyAsync(
            db, tx, command, authorizedDevice.PublicSpki, nowUtc, cancellationToken) != 1)
        {
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Conflict, current);
        }
        // The replacement becomes visible only here; the reload below reads it on a new
        // connection.
        await tx.CommitAsync(cancellationToken);
        var updated = await LoadOwnerAsync(
            dbPath, command.Candidate.RelayDomain, command.OwnerUserId, cancellationToken);
        return new ContactClipboardDirectoryResult(
            ContactClipboardDirectoryMutation.Updated, updated);
    }

    /// <summary>
    /// Public reset entry point; like PublishAsync it maps only the busy-database conflict to a
    /// Conflict result carrying a fresh read of the record.
    /// </summary>
    public static async Task<ContactClipboardDirectoryResult> ResetAsync(
        string dbPath,
        ContactClipboardResetCommand command,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        try
        {
            return await ResetCoreAsync(dbPath, command, nowUtc, cancellationToken);
        }
        catch (DbException ex) when (IsExpectedWriteConflict(ex))
        {
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Conflict,
                await TryLoadOwnerAfterConflictAsync(dbPath, command.RelayDomain,
                    command.OwnerUserId, cancellationToken));
        }
    }

    /// <summary>
    /// Resets the account's key set on one relay: after validation, lock and custody checks it
    /// tombstones the current set, moves the record to rekey-required with revision and epoch
    /// raised by one, and retires grants, manual batches and offers of the account in the same
    /// transaction.
    /// </summary>
    private static async Task<ContactClipboardDirectoryResult> ResetCoreAsync(
        string dbPath,
        ContactClipboardResetCommand command,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        // A reset needs a non-empty reset id and positive expected revision and epoch, since any
        // stored record has revision and epoch of at least 1; failures return Unauthorized with no
        // record.
        if (!command.ExplicitOwnerIntent || command.ResetId == Guid.Empty ||
            !ValidId(command.OwnerUserId) || !ValidId(command.CallerDeviceId) ||
            command.ExpectedDirectoryRevision <= 0 || command.ExpectedGrantEpoch <= 0)
        {
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Unauthorized, null);
        }
        string relay;
        try
        {
            // The relay must already be in canonical form: if normalization would change the given
            // text at all, or throws FormatException, the reset is reported as Unavailable.
            relay = ContactClipboardCanonical.NormalizeRelayOrigin(command.RelayDomain);
            if (!string.Equals(relay, command.RelayDomain, StringComparison.Ordinal))
            {
                return new ContactClipboardDirectoryResult(
                    ContactClipboardDirectoryMutation.Unavailable, null);
            }
        }
        catch (FormatException)
        {
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Unavailable, null);
        }

        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        await ObserveMutationAsync("reset_before_account_lock", cancellationToken);
        await using var tx = await db.BeginTransactionAsync(
            IsolationLevel.Serializable, cancellationToken);
        // The account row is locked before any device or record read, as in PublishCoreAsync.
        if (!await LockAccountAuthoritiesAsync(
                db, tx, [command.OwnerUserId], cancellationToken))
        {
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Unauthorized, null);
        }

        await ObserveMutationAsync("reset_after_account_lock", cancellationToken);
        var authorizedDevice = await LoadAuthorizedOwnerDeviceAsync(
            db, tx, command.OwnerUserId, command.CallerDeviceId, cancellationToken);
        // The calling device must be live, registered with a canonical P-256 key, and belong to an
        // account with a valid participant id.
        if (authorizedDevice == null)
        {
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Unauthorized, null);
        }
        // There is nothing to reset when the account has no record on this relay; that is reported
        // as Unavailable, not Conflict.
        var current = await ReadOwnerAsync(db, tx, relay, command.OwnerUserId, cancellationToken);
        if (current == null)
        {
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Unavailable, null);
        }
        RequireOwnerBinding(current, authorizedDevice.ParticipantId);
        // The reset id is stored as its 36-character hyphenated "D" text and compared in that form
        // to detect an exact replay.
        var resetText = command.ResetId.ToString("D");
        // An exact successful reset response can be lost after the relay commits. Answer that
        // holder's idempotent replay from its retained old-epoch custody; no new write is required
        // and other accounts/devices remain refused.
        var exactReplay = string.Equals(current.State, RekeyRequiredState, StringComparison.Ordinal) &&
            string.Equals(current.LastResetId, resetText, StringComparison.Ordinal);
        // On an exact replay the reset already retired the caller's grant of the old epoch, so
        // allowRetiredPreviousEpoch lets that retired grant still prove custody; on a fresh reset
        // only live custody or the orphaned-set path counts.
        if (!await HasCustodyOrOrphanedSetAuthorityAsync(
                db,
                tx,
                current,
                command.CallerDeviceId,
                authorizedDevice.PublicSpki,
                allowRetiredPreviousEpoch: exactReplay,
                "reset",
                nowUtc,
                cancellationToken))
        {
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Unauthorized, current);
        }
        // A replay writes nothing; committing only releases the lock, and the caller receives
        // Unchanged with the record it already produced.
        if (exactReplay)
        {
            await tx.CommitAsync(cancellationToken);
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Unchanged, current);
        }
        // A non-replay reset requires the record to be current at exactly the expected revision
        // and epoch; a record already rekey-required by another reset id is a Conflict.
        if (!string.Equals(current.State, CurrentState, StringComparison.Ordinal) ||
            current.DirectoryRevision != command.ExpectedDirectoryRevision ||
            current.GrantEpoch != command.ExpectedGrantEpoch)
        {
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Conflict, current);
        }

        // The tombstone is written with retired_epoch one above the current epoch, which is the
        // epoch the record moves to below; for epoch 3 the tombstone and the record both end at 4.
        // An existing tombstone for the same relay, participant and hash is kept as is.
        await InsertRetiredAsync(
            db, tx, current, current.GrantEpoch + 1, nowUtc, cancellationToken);
        var update = db.CreateCommand();
        update.Transaction = tx;
        // The WHERE clause repeats state, revision and epoch, making this a compare-and-set: one
        // row changes only if nothing moved since the read.
        update.CommandText = "UPDATE contact_clipboard_keysets\n"
            + "SET state=@state, directory_revision=directory_revision+1, grant_epoch=grant_epoch+1,\n"
            + "    last_reset_id=@reset, updated_at_utc=@now\n"
            + "WHERE relay_domain=@relay AND owner_user_id=@owner AND state=@current\n"
            + "  AND directory_revision=@revision AND grant_epoch=@epoch;";
        update.AddParam("@state", RekeyRequiredState);
        update.AddParam("@reset", resetText);
        update.AddParam("@now", UtcText(nowUtc));
        update.AddParam("@relay", relay);
        update.AddParam("@owner", command.OwnerUserId);
        update.AddParam("@current", CurrentState);
        update.AddParam("@revision", command.ExpectedDirectoryRevision);
        update.AddParam("@epoch", command.ExpectedGrantEpoch);
        // Zero rows means the record changed underneath; returning without commit discards the
        // tombstone written above.
        if (await update.ExecuteNonQueryAsync(cancellationToken) != 1)
        {
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Conflict, current);
        }
        // If the account no longer has any current key set on any relay, device-scoped revoke
        // scopes of its devices widen to account scope.
        await MarkSignOutScopesCoveredByRekeyAsync(
            db, tx, [command.OwnerUserId], cancellationToken);
        // Retires every live grant of this account on this relay; the retirement reason stays
        // null, which HoldsCurrentSetOnItsKeyAsync accepts for previous-epoch custody.
        await RetireGrantsAsync(db, tx, relay, command.OwnerUserId, nowUtc, cancellationToken);
        // Invalidates the account's manual contact batches in the same transaction, so they are
        // undone if the reset does not commit.
        await Transfers.ManualContactBatchLifecycle.InvalidateOwnerAsync(
            db, tx, command.OwnerUserId, nowUtc,
            false,
            cancellationToken);
        await ContactClipboardOfferStore.InvalidateForOwnerAsync(
            db, tx, command.OwnerUserId, nowUtc, cancellationToken);
        // All reset effects become visible together here; the reload that follows uses a new
        // connection.
        await tx.CommitAsync(cancellationToken);
        var refreshed = await LoadOwnerAsync(
            dbPath, relay, command.OwnerUserId, cancellationToken);
        return new ContactClipboardDirectoryResult(
            ContactClipboardDirectoryMutation.Updated, refreshed);
    }

    /// <summary>How a device signing itself out stands with the contact key it held.</summary>
    public enum SelfSignOutProof
    {
        Proven,
        NotYetReverified,
        KeyChanged,
    }

    /// <summary>
    /// Outcome of DeclineDeviceGrantOnRequesterMismatchAsync: Declined when that call retired the
    /// grant and denied the join, AlreadyDeclined when the same requester device had declined it
    /// before, NotDeclinable in every other case.
    /// </summary>
    internal enum RequesterMismatchDecline
    {
        Declined,
        AlreadyDeclined,
        NotDeclinable,
    }

    /// <summary>
    /// Durable carrier for the one custody-sensitive correction a fully authenticated recipient is
    /// allowed: replacing the grant of a joining device whose key changed, or recovering a single
    /// prior grant issued to the same key for the exact participant/epoch/key-set context.
    /// </summary>
    internal sealed class TrustedDeviceKeyReplacement
    {
        /// <summary>
        /// Typed translation-only classification. Decrypt/MAC/structure failures remain outside this
        /// marker and therefore never trigger ciphertext/metadata replacement of a prior grant.
        /// </summary>
        internal sealed class SameKeyRecoveryIntegrityException : Exception
        {
            public SameKeyRecoveryIntegrityException(Exception inner) : base(
                "The prior same-key grant cannot be read.", inner) {}
        }

        /// <summary>
        /// Holds the join request id and envelope digest of the single prior grant that
        /// PrepareAsync bound for a same-key recovery, so ConsumeAsync can retire exactly that row
        /// and detect any change to it in between.
        /// </summary>
        private sealed class SameKeyGrantRecovery
        {
            /// <summary>
            /// Join request id of the prior grant, parsed from its 32-digit "N" text.
            /// </summary>
            private readonly Guid requestId;
            /// <summary>
            /// Envelope digest read from the prior grant during PrepareAsync; ConsumeAsync compares
            /// it in constant time with the digest read again at consume time.
            /// </summary>
            private readonly byte[] digest;

            public SameKeyGrantRecovery(Guid requestId, byte[] digest)
            {
                this.requestId = requestId;
                // Copies the array so later changes to the caller's buffer cannot alter the bound
                // digest.
                this.digest = digest.ToArray();
            }

            /// <summary>
            /// Finds the one live grant already issued to the joining device on the same key,
            /// participant, epoch and key set, checks that it is unambiguous and consistent, and
            /// returns a recovery bound to it, or null when no such single grant can be bound.
            /// </summary>
            internal static async Task<SameKeyGrantRecovery?> PrepareAsync(
                DbConnection db,
                DbTransaction tx,
                ContactClipboardGrantCommand command,
                CancellationToken cancellationToken)
            {
                var transcript = command.Envelope.Transcript;
                var replacement = db.CreateCommand();
                replacement.Transaction = tx;
                // LIMIT 2 is enough to tell zero, one, or more than one matching live grant apart
                // without reading all of them.
                replacement.CommandText = "SELECT join_request_id FROM contact_clipboard_device_grants\n"
                    + "WHERE relay_domain=@relay AND owner_user_id=@owner AND participant_id=@participant\n"
                    + "  AND target_device_id=@target AND target_device_public_hash=@public_hash\n"
                    + "  AND grant_epoch=@epoch AND key_set_hash=@keyset_hash AND retired_at_utc IS NULL\n"
                    + "LIMIT 2;";
                replacement.AddParam("@relay", transcript.RelayDomain);
                replacement.AddParam("@owner", command.OwnerUserId);
                replacement.AddParam("@participant",
                    ContactClipboardCanonical.ParticipantIdText(transcript.OwnerParticipantId));
                replacement.AddParam("@target", transcript.JoiningDeviceId);
                // Matching on the hash of the joining device's key: in the same-key path the new
                // key equals the registered one, so this selects grants issued to that unchanged
                // key.
                replacement.AddParam("@public_hash", Convert.ToBase64String(
                    SHA256.HashData(transcript.JoiningDevicePublicSpki)));
                // The checked cast throws OverflowException for an epoch above long.MaxValue;
                // TrustedDeviceKeyReplacement.PrepareAsync refuses such epochs before this runs.
                replacement.AddParam("@epoch", checked((long)command.Envelope.GrantEpoch));
                replacement.AddParam("@keyset_hash", Convert.ToBase64String(command.Envelope.KeySetHash));
                Guid priorId;
                await using (var reader = await replacement.ExecuteReaderAsync(cancellationToken))
                {
                    // No live prior grant with this context means there is nothing to recover, and
                    // the caller gets null.
                    if (!await reader.ReadAsync(cancellationToken)) return null;
                    // A malformed identity or an ambiguous pair of same-context rows is never
                    // treated as the ordinary single prior copy.
                    if (!Guid.TryParseExact(reader.GetString(0), "N", out priorId) ||
                        priorId == transcript.JoinRequestId ||
                        await reader.ReadAsync(cancellationToken))
                    {
                        // Emitted for a prior id that is not valid "N" text, for a prior id equal
                        // to the new join request id, or when a second matching row exists.
                        Telemetry.CaptureNotice(
                            "[contact-clipboard] same-key recovery has an ambiguous prior grant",
                            "contact-clipboard-grant",
                            ["contact-clipboard-grant", "same-key-recovery-ambiguous"]);
                        return null;
                    }
                }
                // Bind the prior grant's stored metadata and ciphertext to this request before any
                // write, so a refusal leaves no side effects.
                var stored = await ReadBoundGrantAsync(db, tx, command, priorId, cancellationToken);
                // The digest stored with the prior grant is kept for ConsumeAsync; a null binding
                // falls through to the refusal notice below.
                if (stored is not null) return new SameKeyGrantRecovery(priorId, stored.EnvelopeDigest);
                Telemetry.CaptureNotice(
                    "[contact-clipboard] same-key recovery prior grant binding is unavailable",
                    "contact-clipboard-grant",
                    ["contact-clipboard-grant", "same-key-recovery-binding-refused"]);
                return null;
            }

            /// <summary>
            /// Reads and binds the prior grant, translating only the errors that mean its stored
            /// data cannot be read into SameKeyRecoveryIntegrityException.
            /// </summary>
            private static async Task<ContactClipboardStoredGrant?> ReadBoundGrantAsync(
                DbConnection db,
                DbTransaction tx,
                ContactClipboardGrantCommand command,
                Guid priorId,
                CancellationToken cancellationToken)
            {
                try
                {
                    return await ReadBoundGrantCoreAsync(db, tx, command, priorId, cancellationToken);
                }
                catch (Exception ex) when (ex is FormatException or
                    CryptographicException or InvalidDataException)
                {
                    // Translates only the unreadable prior row classes; connection, timeout,
                    // cancellation and other errors propagate unchanged.
                    throw new SameKeyRecoveryIntegrityException(ex);
                }
            }

            /// <summary>
            /// Binds the prior grant to this request: the prior join must be approved for the same
            /// live device, both the device's registered key and the join request's key must equal
            /// the transcript's key, and the stored envelope must match participant, device, key,
            /// epoch and key set hash.
            /// </summary>
            private static async Task<ContactClipboardStoredGrant?> ReadBoundGrantCoreAsync(
                DbConnection db,
                DbTransaction tx,
                ContactClipboardGrantCommand command,
                Guid priorId,
                CancellationToken cancellationToken)
            {
                var transcript = command.Envelope.Transcript;
                // Uses the prior grant's own join request id, not the new one, so the check is
                // against the approval that issued the prior grant.
                var approved = await LoadApprovedTargetAsync(
                    db, tx, command.OwnerUserId, transcript.JoiningDeviceId, priorId, cancellationToken);
                // SameBase64 requires both equal bytes and the exact canonical base64 text, so the
                // registered key and the join-request key must each match the transcript key in
                // both forms.
                if (approved is null ||
                    approved.Value.participantId != transcript.OwnerParticipantId ||
                    !SameBase64(approved.Value.e2eSpki, transcript.JoiningDevicePublicSpki) ||
                    !SameBase64(approved.Value.bindingSpki, transcript.JoiningDevicePublicSpki))
                {
                    return null;
                }
                // Reads only a non-retired grant; ReadStoredGrantAsync throws when the stored
                // hashes or the envelope digest do not match the stored data.
                var stored = await ReadStoredGrantAsync(
                    db, tx, transcript.RelayDomain, command.OwnerUserId, priorId, cancellationToken);
                // FixedTimeEquals returns false for arrays of different lengths, so a key set hash
                // of the wrong size never matches.
                return stored is not null &&
                    stored.Envelope.Transcript.OwnerParticipantId == transcript.OwnerParticipantId &&
                    string.Equals(stored.Envelope.Transcript.JoiningDeviceId, transcript.JoiningDeviceId,
                        StringComparison.Ordinal) &&
                    stored.Envelope.Transcript.JoiningDevicePublicSpki
                        .AsSpan().SequenceEqual(transcript.JoiningDevicePublicSpki) &&
                    stored.Envelope.GrantEpoch == command.Envelope.GrantEpoch &&
                    CryptographicOperations.FixedTimeEquals(stored.Envelope.KeySetHash,
                        command.Envelope.KeySetHash)
                    ? stored
                    : null;
            }

            /// <summary>
            /// Re-checks at consume time that the caller still holds custody with its transcript
            /// key and that the prior grant still binds to the same digest, then retires exactly
            /// that grant; any mismatch throws DBConcurrencyException through Refuse.
            /// </summary>
            internal async Task ConsumeAsync(
                DbConnection db,
                DbTransaction tx,
                ContactClipboardGrantCommand command,
                DateTimeOffset nowUtc,
                CancellationToken cancellationToken)
            {
                var current = await ReadOwnerAsync(
                    db, tx, command.Envelope.Transcript.RelayDomain, command.OwnerUserId, cancellationToken);
                // Custody is checked against the granting key named in the transcript, with
                // retired previous-epoch grants not counted; ReadBoundGrantAsync can also throw
                // SameKeyRecoveryIntegrityException here.
                if (current is null ||
                    !await HasContactCustodyAuthorityAsync(
                        db,
                        tx,
                        current,
                        command.CallerDeviceId,
                        command.Envelope.Transcript.GrantingDevicePublicSpki,
                        allowRetiredPreviousEpoch: false,
                        cancellationToken) ||
                    await ReadBoundGrantAsync(db, tx, command, requestId, cancellationToken)
                        is not { } stored ||
                    !CryptographicOperations.FixedTimeEquals(digest, stored.EnvelopeDigest))
                {
                    // Refuse always throws, so execution never reaches the retire below after a
                    // failed check.
                    Refuse();
                }
                var transcript = command.Envelope.Transcript;
                var retire = db.CreateCommand();
                retire.Transaction = tx;
                // The WHERE clause repeats the request id, digest, target key and hash, epoch and
                // key set hash, so the update touches only the exact row bound in PrepareAsync and
                // only while it is still live.
                retire.CommandText = "UPDATE contact_clipboard_device_grants SET retired_at_utc=@now\n"
                    + "WHERE relay_domain=@relay AND owner_user_id=@owner AND participant_id=@participant\n"
                    + "  AND join_request_id=@request AND envelope_digest=@digest AND target_device_id=@target\n"
                    + "  AND target_device_public_spki=@public AND target_device_public_hash=@public_hash\n"
                    + "  AND grant_epoch=@epoch AND key_set_hash=@keyset_hash AND retired_at_utc IS NULL;";
                retire.AddParam("@now", UtcText(nowUtc));
                retire.AddParam("@relay", transcript.RelayDomain);
                retire.AddParam("@owner", command.OwnerUserId);
                retire.AddParam("@participant",
                    ContactClipboardCanonical.ParticipantIdText(transcript.OwnerParticipantId));
                // The request id is written in the same 32-digit "N" form that PrepareAsync parsed
                // it from.
                retire.AddParam("@request", requestId.ToString("N"));
                retire.AddParam("@digest", Convert.ToBase64String(digest));
                retire.AddParam("@target", transcript.JoiningDeviceId);
                retire.AddParam("@public", Convert.ToBase64String(transcript.JoiningDevicePublicSpki));
                retire.AddParam("@public_hash", Convert.ToBase64String(
                    SHA256.HashData(transcript.JoiningDevicePublicSpki)));
                retire.AddParam("@epoch", checked((long)command.Envelope.GrantEpoch));
                retire.AddParam("@keyset_hash", Convert.ToBase64String(command.Envelope.KeySetHash));
                var changed = await retire.ExecuteNonQueryAsync(cancellationToken);
                // Exactly one row must be retired; any other count means the bound grant changed
                // or was retired concurrently.
                if (changed != 1)
                {
                    Refuse();
                }
            }

            /// <summary>
            /// Emits a notice and always throws DBConcurrencyException, so the enclosing work can
            /// be treated as a concurrency failure.
            /// </summary>
            private static void Refuse()
            {
                Telemetry.CaptureNotice(
                    "[contact-clipboard] prior same-key grant changed before recovery",
                    "contact-clipboard-grant",
                    ["contact-clipboard-grant", "same-key-recovery-changed"]);
                throw new DBConcurrencyException("The prior same-key grant changed before recovery.");
            }
        }

        /// <summary>
        /// The connection and transaction this object was prepared on; Matches compares later calls
        /// against them by reference, so the object is only usable inside that one transaction.
        /// </summary>
        private readonly DbConnection connection;
        private readonly DbTransaction transaction;
        private readonly ContactClipboardGrantCommand command;
        /// <summary>
        /// Digest of the prepared grant envelope, computed once in the constructor; Matches
        /// requires every later command to produce the same digest.
        /// </summary>
        private readonly byte[] digest;
        /// <summary>
        /// Copy of the joining device's registered key before the change; registration and consume
        /// both require the previous key to equal it.
        /// </summary>
        private readonly byte[] previousPublicSpki;
        /// <summary>
        /// Non-null only for the same-key path; it decides whether ConsumeAsync retires the one
        /// bound prior grant or all old-key grants of the set.
        /// </summary>
        private readonly SameKeyGrantRecovery? sameKeyRecovery;
        /// <summary>
        /// Set once ConsumeAsync succeeds; it prevents a second consume and is what ValidForGrant
        /// requires.
        /// </summary>
        private bool consumed;

        /// <summary>
        /// Only PrepareAsync creates instances, after every authority check has passed within the
        /// given transaction.
        /// </summary>
        private TrustedDeviceKeyReplacement(
            DbConnection connection,
            DbTransaction transaction,
            ContactClipboardGrantCommand command,
            byte[] previousPublicSpki,
            SameKeyGrantRecovery? sameKeyRecovery = null)
        {
            this.connection = connection;
            this.transaction = transaction;
            this.command = command;
            this.previousPublicSpki = previousPublicSpki.ToArray();
            this.sameKeyRecovery = sameKeyRecovery;
            digest = EnvelopeDigest(command.Envelope);
        }

        /// <summary>
        /// Checks that a fully authenticated granting device may replace the grant of a joining
        /// device, and returns a replacement object bound to this transaction, or null on any
        /// refusal. It locks the account, the devices and the current set row first, so the checks
        /// stay true until commit.
        /// </summary>
        internal static async Task<TrustedDeviceKeyReplacement?> PrepareAsync(
            DbConnection db,
            DbTransaction tx,
            ContactClipboardGrantCommand command,
            CancellationToken cancellationToken)
        {
            var transcript = command.Envelope.Transcript;
            // Refused without any database work when the code was not confirmed, ids are invalid,
            // the expected revision is not positive, the epoch does not fit in a long, or the
            // caller is the joining device itself.
            if (!command.ComparedCodeConfirmed ||
                !ValidId(command.OwnerUserId) || !ValidId(command.CallerDeviceId) ||
                command.ExpectedDirectoryRevision <= 0 ||
                command.Envelope.GrantEpoch > long.MaxValue ||
                string.Equals(command.CallerDeviceId, transcript.JoiningDeviceId, StringComparison.Ordinal))
            {
                return null;
            }
            // Envelope shape errors are not translated here; they propagate to the caller.
            command.Envelope.ValidateShape();
            if (!await LockAccountAuthoritiesAsync(
                    db, tx, [command.OwnerUserId], cancellationToken))
                return null;
            // Loads the joining device as currently registered, which is its old key in the
            // key-change path.
            var oldTarget = await LoadAuthorizedOwnerDeviceAsync(
                db, tx, command.OwnerUserId, transcript.JoiningDeviceId, cancellationToken);
            // The joining device's row is locked on its old key, so a concurrent key change makes
            // the lock match no row and the prepare returns null.
            if (oldTarget is null || oldTarget.ParticipantId != transcript.OwnerParticipantId ||
                !await LockGrantAuthorityRowsAsync(
                    db,
                    tx,
                    command,
                    cancellationToken,
                    oldTarget.PublicSpki) ||
                !await ValidateGrantBaseAuthorityAsync(db, tx, command, cancellationToken) ||
                !await HasBoundPendingJoinAsync(db, tx, command, cancellationToken))
            {
                return null;
            }
            // Reads the record after the locks are held, so the custody checks below see the state
            // the later writes will rely on.
            var current = await ReadOwnerAsync(
                db,
                tx,
                transcript.RelayDomain,
                command.OwnerUserId,
                cancellationToken);
            // Both parties must hold custody: the caller through its transcript granting key, and
            // the joining device on its old key, through publisher evidence or a live
            // current-epoch grant. Retired previous-epoch grants count for neither.
            if (current is null ||
                !await HasContactCustodyAuthorityAsync(
                    db,
                    tx,
                    current,
                    command.CallerDeviceId,
                    transcript.GrantingDevicePublicSpki,
                    allowRetiredPreviousEpoch: false,
                    cancellationToken) ||
                !await HoldsCurrentSetOnItsKeyAsync(
                    db,
                    tx,
                    current,
                    transcript.JoiningDeviceId,
                    oldTarget.PublicSpki,
                    allowRetiredPreviousEpoch: false,
                    cancellationToken))
                return null;

            // An unchanged joining key can only replace exactly one prior grant of the same context.
            if (oldTarget.PublicSpki.AsSpan().SequenceEqual(transcript.JoiningDevicePublicSpki))
            {
                // Same key: a replacement is allowed only when exactly one prior grant of this
                // context can be bound; otherwise null.
                var recovery = await SameKeyGrantRecovery.PrepareAsync(
                    db, tx, command, cancellationToken);
                // The same-key path returns null when no single prior grant could be bound, so
                // nothing is prepared and nothing is written.
                return recovery is null
                    ? null
                    : new TrustedDeviceKeyReplacement(
                        db, tx, command, oldTarget.PublicSpki, recovery);
            }
            // Key-change path: no prior grant is bound here; ConsumeAsync retires the old-key
            // grants for this epoch and key set.
            return new TrustedDeviceKeyReplacement(db, tx, command, oldTarget.PublicSpki);
        }

        /// <summary>
        /// Confirms, before the device registration commits, that the registration is exactly the
        /// one this object was prepared for; any difference emits a notice and throws
        /// DBConcurrencyException. It performs no query of its own.
        /// </summary>
        internal void ValidateRecipientRegistration(
            DbConnection db,
            DbTransaction tx,
            string ownerUserId,
            string deviceId,
            string? previousOwnerUserId,
            bool previouslyRevoked,
            string? previousPublicKey,
            string newPublicKey,
            bool deviceKeyChanged)
        {
            // Requires the device to stay with the same owner and unrevoked, the previous key to
            // be the prepared old key, and the new key to be the transcript key. The change flag
            // must be true for a key-change replacement and false for a same-key recovery.
            if (!consumed && Matches(db, tx, command) &&
                string.Equals(ownerUserId, command.OwnerUserId, StringComparison.Ordinal) &&
                string.Equals(previousOwnerUserId, ownerUserId, StringComparison.Ordinal) &&
                string.Equals(deviceId, command.Envelope.Transcript.JoiningDeviceId, StringComparison.Ordinal) &&
                !previouslyRevoked &&
                SameBase64(previousPublicKey, previousPublicSpki) &&
                SameBase64(newPublicKey, command.Envelope.Transcript.JoiningDevicePublicSpki) &&
                // A key-change replacement requires an actual committed key change; the same-key
                // path is allowed only after its separate PrepareAsync guard.
                deviceKeyChanged == (sameKeyRecovery is null))
            {
                return;
            }
            Telemetry.CaptureNotice(
                "[contact-clipboard] grant recipient changed before registration",
                "contact-clipboard-grant",
                ["contact-clipboard-grant", "recipient-registration-changed"]);
            throw new DBConcurrencyException("The trusted grant recipient changed before registration.");
        }

        /// <summary>
        /// True only if the transcript's join request is still pending, bearer-bound, and for the
        /// same account, device and key; used both at prepare and again at consume.
        /// </summary>
        private static async Task<bool> HasBoundPendingJoinAsync(
            DbConnection db,
            DbTransaction tx,
            ContactClipboardGrantCommand command,
            CancellationToken cancellationToken)
        {
            var join = db.CreateCommand();
            join.Transaction = tx;
            join.CommandText = "SELECT 1 FROM device_join_requests\n"
                + "WHERE id=@request AND account_user_id=@owner AND joining_device_id=@target\n"
                + "  AND joining_e2e_public_key=@public_key AND status='pending' AND bearer_bound=1;";
            // Join request ids are stored in their 32-digit "N" form, so the transcript id is
            // formatted the same way for the lookup.
            join.AddParam("@request", command.Envelope.Transcript.JoinRequestId.ToString("N"));
            join.AddParam("@owner", command.OwnerUserId);
            join.AddParam("@target", command.Envelope.Transcript.JoiningDeviceId);
            join.AddParam("@public_key",
                Convert.ToBase64String(command.Envelope.Transcript.JoiningDevicePublicSpki));
            return await join.ExecuteScalarAsync(cancellationToken) is not null;
        }

        /// <summary>
        /// Runs inside the registration transaction after ValidateRecipientRegistration: re-checks
        /// that the command, device and keys are unchanged and the grant base authority and pending
        /// join still hold, then retires the grants being replaced and marks this object consumed.
        /// </summary>
        internal async Task ConsumeAsync(
            DbConnection db,
            DbTransaction tx,
            string ownerUserId,
            string deviceId,
            string? previousPublicKey,
            string newPublicKey,
            DateTimeOffset nowUtc,
            CancellationToken cancellationToken)
        {
            // A second call, a different transaction or command, or any authority that no longer
            // holds throws DBConcurrencyException instead of returning.
            if (consumed ||
                !Matches(db, tx, command) ||
                !string.Equals(ownerUserId, command.OwnerUserId, StringComparison.Ordinal) ||
                !string.Equals(deviceId, command.Envelope.Transcript.JoiningDeviceId, StringComparison.Ordinal) ||
                !SameBase64(previousPublicKey, previousPublicSpki) ||
                !SameBase64(newPublicKey, command.Envelope.Transcript.JoiningDevicePublicSpki) ||
                !await ValidateGrantBaseAuthorityAsync(db, tx, command, cancellationToken) ||
                !await HasBoundPendingJoinAsync(db, tx, command, cancellationToken))
                throw new DBConcurrencyException("The trusted key replacement changed before registration.");

            // The same-key branch retires exactly its one bound prior grant.
            if (sameKeyRecovery is not null)
            {
                // Retires only the one prior grant bound at prepare time; consumed is set only
                // after that succeeds.
                await sameKeyRecovery.ConsumeAsync(db, tx, command, nowUtc, cancellationToken);
                consumed = true;
                return;
            }

            // Key-change path: retires every live grant of this epoch and key set that targets the
            // device on its old key hash.
            var retire = db.CreateCommand();
            retire.Transaction = tx;
            retire.CommandText = "UPDATE contact_clipboard_device_grants SET retired_at_utc=@now\n"
                + "WHERE relay_domain=@relay AND owner_user_id=@owner AND target_device_id=@target\n"
                + "  AND target_device_public_hash=@old_hash AND grant_epoch=@epoch\n"
                + "  AND key_set_hash=@keyset_hash AND retired_at_utc IS NULL;";
            retire.AddParam("@now", UtcText(nowUtc));
            retire.AddParam("@relay", command.Envelope.Transcript.RelayDomain);
            retire.AddParam("@owner", ownerUserId);
            retire.AddParam("@target", deviceId);
            retire.AddParam("@old_hash", Convert.ToBase64String(SHA256.HashData(previousPublicSpki)));
            retire.AddParam("@epoch", checked((long)command.Envelope.GrantEpoch));
            retire.AddParam("@keyset_hash", Convert.ToBase64String(command.Envelope.KeySetHash));
            // The row count is not checked, so a joining device that held the set only as its
            // recorded publisher, with no grant row, still completes the consume.
            await retire.ExecuteNonQueryAsync(cancellationToken);
            consumed = true;
        }

        /// <summary>
        /// True only for the same connection and transaction, a transaction on that connection, a
        /// confirmed code, and equal owner, caller, expected revision and envelope digest. The
        /// digest covers the transcript, epoch, key set hash, nonce and ciphertext, so any change
        /// to the envelope fails the match.
        /// </summary>
        private bool Matches(
            DbConnection db,
            DbTransaction tx,
            ContactClipboardGrantCommand candidate)
        {
            return ReferenceEquals(connection, db) &&
                ReferenceEquals(transaction, tx) &&
                ReferenceEquals(tx.Connection, db) &&
                candidate.ComparedCodeConfirmed &&
                string.Equals(command.OwnerUserId, candidate.OwnerUserId, StringComparison.Ordinal) &&
                string.Equals(command.CallerDeviceId, candidate.CallerDeviceId, StringComparison.Ordinal) &&
                command.ExpectedDirectoryRevision == candidate.ExpectedDirectoryRevision &&
                CryptographicOperations.FixedTimeEquals(digest, EnvelopeDigest(candidate.Envelope));
        }

        /// <summary>
        /// True only after ConsumeAsync has succeeded and the candidate command matches the
        /// prepared one within the same transaction.
        /// </summary>
        internal bool ValidForGrant(
            DbConnection db,
            DbTransaction tx,
            ContactClipboardGrantCommand candidate) => consumed && Matches(db, tx, candidate);
    }

    /// <summary>Delivers a device grant to its approved target once the account's current key set still
    /// matches it, and marks the grant consumed.</summary>
    public static async Task<ContactClipboardStoredGrant?> LoadDeviceGrantAsync(
        string dbPath,
        string relayDomain,
        string ownerUserId,
        string targetDeviceId,
        Guid joinRequestId,
        CancellationToken cancellationToken = default,
        DateTimeOffset? nowUtc = null)
    {
        // Normalization failures are not caught here; the grant is looked up under the normalized
        // relay text.
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        // Uses the connection's default isolation level; without a commit on the early returns,
        // nothing is written.
        await using var tx = await db.BeginTransactionAsync(cancellationToken);
        // The target device must be live and its join request approved for it; otherwise no grant
        // is delivered.
        var target = await LoadApprovedTargetAsync(
            db, tx, ownerUserId, targetDeviceId, joinRequestId, cancellationToken);
        if (target is null) return null;
        var joiner = await ReadStoredGrantAsync(
            db, tx, relay, ownerUserId, joinRequestId, cancellationToken);
        // The stored grant must be for the target's participant and device, and both the device's
        // registered key and the join request's key must equal the grant's joining key in bytes
        // and base64 text.
        if (joiner is null ||
            joiner.Envelope.Transcript.OwnerParticipantId != target.Value.participantId ||
            !string.Equals(joiner.Envelope.Transcript.JoiningDeviceId, targetDeviceId,
                StringComparison.Ordinal) ||
            !SameBase64(target.Value.e2eSpki, joiner.Envelope.Transcript.JoiningDevicePublicSpki) ||
            !SameBase64(target.Value.bindingSpki, joiner.Envelope.Transcript.JoiningDevicePublicSpki))
        {
            return null;
        }
        var current = await ReadOwnerAsync(db, tx, relay, ownerUserId, cancellationToken);
        // Throws when the stored record names a participant other than the account's own, which
        // the caller receives as an exception.
        RequireOwnerBinding(current, target.Value.participantId);
        // The grant is delivered only while the set it carries is still current: same epoch and
        // same key set hash. After a reset or revocation raises the epoch, this returns null.
        if (current is null ||
            !string.Equals(current.State, CurrentState, StringComparison.Ordinal) ||
            current.GrantEpoch != checked((long)joiner.Envelope.GrantEpoch) ||
            !CryptographicOperations.FixedTimeEquals(current.PublicKeySet.Hash(),
                joiner.Envelope.KeySetHash))
        {
            return null;
        }

        var consume = db.CreateCommand();
        consume.Transaction = tx;
        // COALESCE keeps the first consumption time, so a repeated load still matches one row and
        // returns the grant again with its original consumed time.
        consume.CommandText = "UPDATE contact_clipboard_device_grants\n"
            + "SET consumed_at_utc=COALESCE(consumed_at_utc, @consumed)\n"
            + "WHERE relay_domain=@relay AND owner_user_id=@owner AND join_request_id=@request\n"
            + "  AND target_device_id=@device AND retired_at_utc IS NULL;";
        // Without an explicit time the system clock is used.
        consume.AddParam("@consumed", UtcText(nowUtc ?? DateTimeOffset.UtcNow));
        consume.AddParam("@relay", relay);
        consume.AddParam("@owner", ownerUserId);
        consume.AddParam("@request", joinRequestId.ToString("N"));
        consume.AddParam("@device", targetDeviceId);
        // Zero rows means the grant was retired between the read and this update; nothing is
        // committed.
        if (await consume.ExecuteNonQueryAsync(cancellationToken) != 1)
        {
            return null;
        }
        await tx.CommitAsync(cancellationToken);
        return joiner;
    }

    /// <summary>Marks a consumed, still-live device grant as completed by its target device.</summary>
    public static async Task<bool> MarkDeviceGrantCompletedAsync(
        string dbPath,
        string relayDomain,
        string ownerUserId,
        string targetDeviceId,
        Guid joinRequestId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // Runs without an explicit transaction as a single UPDATE; normalization failures
        // propagate.
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        var complete = db.CreateCommand();
        // Only a consumed, non-retired grant can be completed, and COALESCE keeps the first
        // completion time, so a repeated call returns true without changing it.
        complete.CommandText = "UPDATE contact_clipboard_device_grants\n"
            + "SET completed_at_utc=COALESCE(completed_at_utc, @now)\n"
            + "WHERE relay_domain=@relay AND owner_user_id=@owner AND join_request_id=@request\n"
            + "  AND target_device_id=@device AND consumed_at_utc IS NOT NULL AND retired_at_utc IS NULL;";
        complete.AddParam("@now", UtcText(nowUtc));
        complete.AddParam("@relay", relay);
        complete.AddParam("@owner", ownerUserId);
        complete.AddParam("@request", joinRequestId.ToString("N"));
        complete.AddParam("@device", targetDeviceId);
        return await complete.ExecuteNonQueryAsync(cancellationToken) == 1;
    }

    /// <summary>
    /// The requester saw a different pairing code after approval: retire its unfinished grant, deny the
    /// approved join, and withdraw the custody trust that approval lifted for the declined key.
    /// </summary>
    public static async Task<RequesterMismatchDecline> DeclineDeviceGrantOnRequesterMismatchAsync(
        DbConnection db,
        DbTransaction tx,
        string ownerUserId,
        string requesterDeviceId,
        string joinRequestId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // Retires the requester's unfinished grant only while its join request is approved for
        // that device; completed or already retired grants are left alone.
        var retire = db.CreateCommand();
        retire.Transaction = tx;
        retire.CommandText = "UPDATE contact_clipboard_device_grants\n"
            + "SET retired_at_utc=@now, retired_reason=@reason\n"
            + "WHERE owner_user_id=@owner AND join_request_id=@request AND target_device_id=@device\n"
            + "  AND retired_at_utc IS NULL AND completed_at_utc IS NULL\n"
            + "  AND EXISTS (SELECT 1 FROM device_join_requests j\n"
            + "              WHERE j.id=@request AND j.account_user_id=@owner\n"
            + "                AND j.joining_device_id=@device AND j.status='approved');";
        retire.AddParam("@now", UtcText(nowUtc));
        retire.AddParam("@reason", RequesterCodeMismatchRetiredReason);
        retire.AddParam("@owner", ownerUserId);
        retire.AddParam("@request", joinRequestId);
        retire.AddParam("@device", requesterDeviceId);
        // More than zero rows means this call did the decline; the join request is then denied by
        // the requester device itself.
        if (await retire.ExecuteNonQueryAsync(cancellationToken) > 0)
        {
            var deny = db.CreateCommand();
            deny.Transaction = tx;
            deny.CommandText = "UPDATE device_join_requests\n"
                + "SET status='denied', decided_at_utc=@now, decided_by_device_id=@device\n"
                + "WHERE id=@request AND account_user_id=@owner AND joining_device_id=@device AND status='approved';";
            deny.AddParam("@now", UtcText(nowUtc));
            deny.AddParam("@request", joinRequestId);
            deny.AddParam("@owner", ownerUserId);
            deny.AddParam("@device", requesterDeviceId);
            // The join was approved a moment ago in the retire condition, so anything other than
            // one denied row throws after the retire already ran in this transaction.
            if (await deny.ExecuteNonQueryAsync(cancellationToken) != 1)
                throw new DBConcurrencyException("The approved join changed before the requester's decline.");

            var targets = db.CreateCommand();
            targets.Transaction = tx;
            // Collects the target key hashes of every grant of this request retired for a code
            // mismatch, including any retired by an earlier decline.
            targets.CommandText = "SELECT DISTINCT target_device_public_hash FROM contact_clipboard_device_grants\n"
                + "WHERE owner_user_id=@owner AND join_request_id=@request AND target_device_id=@device\n"
                + "  AND retired_reason=@reason;";
            targets.AddParam("@owner", ownerUserId);
            targets.AddParam("@request", joinRequestId);
            targets.AddParam("@device", requesterDeviceId);
            targets.AddParam("@reason", RequesterCodeMismatchRetiredReason);
            var declinedKeys = new List<string>();
            string? liftedByApproval;
            await using (var liftedRead = db.CreateCommand())
            {
                liftedRead.Transaction = tx;
                // The key hash whose custody trust the approval lifted; a null column or missing
                // row yields null, which no declined key equals.
                liftedRead.CommandText = "SELECT custody_lifted_key_sha256 FROM device_join_requests\n"
                    + "WHERE id=@request AND account_user_id=@owner;";
                liftedRead.AddParam("@request", joinRequestId);
                liftedRead.AddParam("@owner", ownerUserId);
                liftedByApproval = await liftedRead.ExecuteScalarAsync(cancellationToken) as string;
            }
            await using (var reader = await targets.ExecuteReaderAsync(cancellationToken))
            {
                while (await reader.ReadAsync(cancellationToken))
                {
                    // Null hashes are skipped, so only real key hashes are compared below.
                    if (!reader.IsDBNull(0)) declinedKeys.Add(reader.GetString(0));
                }
            }
            foreach (var declinedKey in declinedKeys)
            {
                // Trust is revoked only for the declined key that the approval itself lifted;
                // other declined keys are left untouched.
                if (string.Equals(declinedKey, liftedByApproval, StringComparison.Ordinal))
                {
                    await DeviceCustodyProof.RevokeDeclinedApprovalTrustAsync(
                        db, tx, ownerUserId, requesterDeviceId, declinedKey, nowUtc, cancellationToken);
                }
            }
            return RequesterMismatchDecline.Declined;
        }

        // Nothing was retired: report AlreadyDeclined when the same device earlier denied this
        // join with a mismatch retirement, otherwise NotDeclinable.
        var declined = db.CreateCommand();
        declined.Transaction = tx;
        declined.CommandText = "SELECT 1 FROM contact_clipboard_device_grants g\n"
            + "JOIN device_join_requests j ON j.id=g.join_request_id AND j.account_user_id=g.owner_user_id\n"
            + "WHERE g.owner_user_id=@owner AND g.join_request_id=@request AND g.target_device_id=@device\n"
            + "  AND g.retired_reason=@reason AND j.status='denied' AND j.decided_by_device_id=@device\n"
            + "LIMIT 1;";
        declined.AddParam("@owner", ownerUserId);
        declined.AddParam("@request", joinRequestId);
        declined.AddParam("@device", requesterDeviceId);
        declined.AddParam("@reason", RequesterCodeMismatchRetiredReason);
        return await declined.ExecuteScalarAsync(cancellationToken) is not null
            ? RequesterMismatchDecline.AlreadyDeclined
            : RequesterMismatchDecline.NotDeclinable;
    }

    /// <summary>Stable delivery status of a device grant: sent, opened, completed, declined or retired;
    /// null when no grant exists for the request.</summary>
    public static async Task<string?> ReadDeviceGrantStateAsync(
        string dbPath,
        string relayDomain,
        string ownerUserId,
        Guid joinRequestId,
        CancellationToken cancellationToken = default)
    {
        // Normalization failures propagate; the query runs without an explicit transaction.
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        var read = db.CreateCommand();
        read.CommandText = "SELECT consumed_at_utc, completed_at_utc, retired_at_utc, retired_reason\n"
            + "FROM contact_clipboard_device_grants\nWHERE relay_domain=@relay AND owner_user_id=@owner AND join_request_id=@request;";
        read.AddParam("@relay", relay);
        read.AddParam("@owner", ownerUserId);
        read.AddParam("@request", joinRequestId.ToString("N"));
        await using var reader = await read.ExecuteReaderAsync(cancellationToken);
        // No row means no grant; otherwise the first row returned is classified with completion
        // taking precedence, so a grant completed and later retired reads "completed", and a
        // mismatch-retired grant that was opened reads "declined".
        if (!await reader.ReadAsync(cancellationToken)) return null;
        // Only a requester code-mismatch retirement reads as declined; every other reason is retired.
        return !reader.IsDBNull(1)
            ? "completed"
            : !reader.IsDBNull(2) && !reader.IsDBNull(3) &&
              string.Equals(reader.GetString(3), RequesterCodeMismatchRetiredReason, StringComparison.Ordinal)
                ? "declined"
                : !reader.IsDBNull(2)
                    ? "retired"
                    : reader.IsDBNull(0) ? "sent" : "opened";
    }

    /// <summary>
    /// Reads the record on a new connection without a transaction; unreadable stored data throws
    /// the same exceptions as ReadDirectoryRecord.
    /// </summary>
    public static async Task<ContactClipboardDirectoryRecord?> LoadOwnerAsync(
        string dbPath,
        string relayDomain,
        string ownerUserId,
        CancellationToken cancellationToken = default)
    {
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        return await ReadOwnerAsync(db, null, relay, ownerUserId, cancellationToken);
    }

    /// <summary>
    /// Key-set lookup by participant id, returned only when the requester and the owner hold active
    /// contact relationships with each other.
    /// </summary>
    public static async Task<ContactClipboardDirectoryRecord?> LoadMutualContactAsync(
        string dbPath,
        string relayDomain,
        string requesterUserId,
        Guid participantId,
        CancellationToken cancellationToken = default)
    {
        // Looks a set up by participant id rather than by owner, and returns it only when both
        // contact relationships are active, the requester's to the owner and the owner's to the
        // requester; a one-sided contact gets null.
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        var read = db.CreateCommand();
        read.CommandText = "SELECT k.relay_domain, k.owner_user_id, k.participant_id, k.key_set_id,\n"
            + "       k.receive_public_key, k.signing_public_key, k.self_signature,\n"
            + "       k.key_set_hash, k.directory_revision, k.grant_epoch, k.state,\n"
            + "       k.published_by_device_id, k.published_by_device_public_hash,\n"
            + "       k.last_reset_id, u.participant_id\n"
            + "FROM contact_clipboard_keysets k\n"
            + "JOIN users u ON u.id=k.owner_user_id\n"
            + "JOIN contact_relationships mine\n"
            + "  ON mine.owner_user_id=@requester AND mine.contact_user_id=k.owner_user_id AND mine.status='active'\n"
            + "JOIN contact_relationships theirs\n"
            + "  ON theirs.owner_user_id=k.owner_user_id AND theirs.contact_user_id=@requester AND theirs.status='active'\n"
            + "WHERE k.relay_domain=@relay AND k.participant_id=@participant\nLIMIT 1;";
        read.AddParam("@requester", requesterUserId);
        read.AddParam("@relay", relay);
        read.AddParam("@participant", ContactClipboardCanonical.ParticipantIdText(participantId));
        await using var reader = await read.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadDirectoryRecord(reader) : null;
    }

    /// <summary>
    /// Called inside the caller's transaction when a device is revoked: tombstones and moves every
    /// current set of the account to rekey-required, then retires all its grants and clears its
    /// manual capabilities, offers and batches. Sets already rekey-required are not advanced again.
    /// </summary>
    public static async Task MarkRekeyRequiredForRevocationAsync(
        DbConnection db,
        DbTransaction tx,
        string ownerUserId,
        string revokedDeviceId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // Tombstone every current key set of the account before it becomes rekey-required.
        var lifted = db.CreateCommand();
        lifted.Transaction = tx;
        // Each current set gets a tombstone unless its relay, participant and hash are already
        // tombstoned; retired_epoch is epoch plus one, which matches the epoch the UPDATE below
        // gives the row.
        lifted.CommandText = VellaTor.Server.Data.DbDialect.Ddl("INSERT INTO contact_clipboard_retired_keysets\n"
            + "(relay_domain, owner_user_id, participant_id, key_set_id,\n"
            + " key_set_hash, retired_epoch, retired_at_utc)\n"
            + "SELECT k.relay_domain, k.owner_user_id, k.participant_id, k.key_set_id,\n"
            + "       k.key_set_hash, k.grant_epoch+1, @now\n"
            + "FROM contact_clipboard_keysets k\n"
            + "WHERE k.owner_user_id=@owner AND k.state=@current\n"
            + "  AND NOT EXISTS (\n"
            + "      SELECT 1 FROM contact_clipboard_retired_keysets retired\n"
            + "      WHERE retired.relay_domain=k.relay_domain\n"
            + "        AND retired.participant_id=k.participant_id\n"
            + "        AND retired.key_set_hash=k.key_set_hash);");
        lifted.AddParam("@now", UtcText(nowUtc));
        lifted.AddParam("@owner", ownerUserId);
        lifted.AddParam("@current", CurrentState);
        await lifted.ExecuteNonQueryAsync(cancellationToken);
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // Moves every current set of the account on every relay, raising revision and epoch by
        // one; for a row at revision 2 and epoch 2 the result is revision 3 and epoch 3,
        // rekey-required.
        cmd.CommandText = "UPDATE contact_clipboard_keysets\n"
            + "SET state=@rekey, directory_revision=directory_revision+1, grant_epoch=grant_epoch+1,\n"
            + "    last_reset_id=@reset, updated_at_utc=@now\n"
            + "WHERE owner_user_id=@owner AND state=@current;";
        cmd.AddParam("@rekey", RekeyRequiredState);
        // The reset id text begins with "device-revoke:" and so can never equal the hyphenated
        // GUID text of a client reset, which keeps ResetCoreAsync's exact-replay branch from
        // matching a revocation.
        cmd.AddParam("@reset", "device-revoke:" + revokedDeviceId);
        cmd.AddParam("@now", UtcText(nowUtc));
        cmd.AddParam("@owner", ownerUserId);
        cmd.AddParam("@current", CurrentState);
        // Revoke scopes widen only when some set actually moved in this call.
        if (await cmd.ExecuteNonQueryAsync(cancellationToken) > 0)
        {
            await MarkSignOutScopesCoveredByRekeyAsync(
                db, tx, [ownerUserId], cancellationToken);
        }

        // A participant rekey invalidates every manually shared capability for the account.
        var invalidateCapability = db.CreateCommand();
        invalidateCapability.Transaction = tx;
        // Runs whether or not any set moved, clearing the registration and extended expiry on
        // every manual transfer capability of the account.
        invalidateCapability.CommandText = "UPDATE manual_transfer_e2e_capabilities SET lifetime_registration_json=NULL, extended_expires_at=NULL\n"
            + "WHERE owner_user_id=@owner;\n";
        invalidateCapability.AddParam("@owner", ownerUserId);
        await invalidateCapability.ExecuteNonQueryAsync(cancellationToken);

        var retire = db.CreateCommand();
        retire.Transaction = tx;
        // Retires every live grant of the account on all relays; the retirement reason stays null.
        retire.CommandText = "UPDATE contact_clipboard_device_grants\n"
            + "SET retired_at_utc=COALESCE(retired_at_utc, @now)\n"
            + "WHERE owner_user_id=@owner AND retired_at_utc IS NULL;";
        retire.AddParam("@now", UtcText(nowUtc));
        retire.AddParam("@owner", ownerUserId);
        await retire.ExecuteNonQueryAsync(cancellationToken);
        await ContactClipboardOfferStore.InvalidateForOwnerAsync(
            db, tx, ownerUserId, nowUtc, cancellationToken);
        await Transfers.ManualContactBatchLifecycle.InvalidateOwnerAsync(
            db,
            tx,
            ownerUserId,
            nowUtc,
            false,
            cancellationToken);
    }

    /// <summary>
    /// Retires the live grants targeted at a signed-out device and removes its manual transfer and
    /// batch capabilities. Sign-out is not a security event: no participant rekey happens here.
    /// </summary>
    public static async Task RetireSignedOutDeviceAsync(
        DbConnection db,
        DbTransaction tx,
        string ownerUserId,
        string deviceId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // Unlike revocation, this leaves the key sets alone; the sign-out reason recorded on the
        // retired grants is excluded from previous-epoch custody by HoldsCurrentSetOnItsKeyAsync,
        // so these grants can never restore custody after a rekey.
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "UPDATE contact_clipboard_device_grants\n"
            + "SET retired_at_utc=@now, retired_reason=@reason\n"
            + "WHERE owner_user_id=@owner AND target_device_id=@device AND retired_at_utc IS NULL;\n"
            + "DELETE FROM manual_transfer_e2e_capabilities\n"
            + "WHERE owner_user_id=@owner AND device_id=@device;\n"
            + "DELETE FROM manual_contact_batch_capabilities\n"
            + "WHERE owner_user_id=@owner AND device_id=@device;";
        cmd.AddParam("@now", UtcText(nowUtc));
        cmd.AddParam("@reason", SignOutRetiredReason);
        cmd.AddParam("@owner", ownerUserId);
        cmd.AddParam("@device", deviceId);
        // One command carries all three statements, so they share the caller's transaction and its
        // parameters.
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Read-only check, meant to run inside the caller's account-locked transaction, whether every
    /// current key set of the account is still held on its registered key by some other live device
    /// than the one leaving. True when the account has no current key set; false when a set cannot
    /// be read or no other device holds it.
    /// </summary>
    public static async Task<bool> HasOtherActiveCustodyHolderAsync(
        DbConnection db,
        DbTransaction tx,
        string ownerUserId,
        string leavingDeviceId,
        CancellationToken cancellationToken = default)
    {
        // Relays of the account whose set is current at the time of this read.
        var relays = new List<string>();
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT relay_domain FROM contact_clipboard_keysets\n"
            + "WHERE owner_user_id=@owner AND state=@current;";
        cmd.AddParam("@owner", ownerUserId);
        cmd.AddParam("@current", CurrentState);
        await using (var reader = await cmd.ExecuteReaderAsync(cancellationToken))
            while (await reader.ReadAsync(cancellationToken)) relays.Add(reader.GetString(0));
        if (relays.Count == 0) return true; // no current key-set: nothing sign-out can be keeping live

        var others = new List<string>();
        cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // All other live devices of the account, whatever their key.
        cmd.CommandText = "SELECT id FROM devices\n"
            + "WHERE user_id=@owner AND id<>@leaving AND revoked_at_utc IS NULL;";
        cmd.AddParam("@owner", ownerUserId);
        cmd.AddParam("@leaving", leavingDeviceId);
        await using (var reader = await cmd.ExecuteReaderAsync(cancellationToken))
            while (await reader.ReadAsync(cancellationToken)) others.Add(reader.GetString(0));
        // There are current sets but no other live device, so nothing else can hold them.
        if (others.Count == 0) return false;

        // Only devices with a canonical P-256 key and a valid participant are candidates; devices
        // that fail the load are dropped.
        var authorized = new List<(string DeviceId, ContactClipboardAuthorizedDevice Device)>();
        foreach (var other in others)
        {
            var device = await LoadAuthorizedOwnerDeviceAsync(
                db, tx, ownerUserId, other, cancellationToken);
            if (device is not null) authorized.Add((other, device));
        }

        foreach (var relay in relays)
        {
            ContactClipboardDirectoryRecord? keySet;
            // An unreadable set counts as not held, which makes the whole check return false.
            try { keySet = await ReadOwnerAsync(db, tx, relay, ownerUserId, cancellationToken); }
            catch (Exception ignored) when (ignored is FormatException or CryptographicException
                or InvalidDataException)
            {
                Telemetry.CaptureNotice(
                    $"[contact-clipboard] sign-out holder check could not read the current set ({ignored.GetType().Name}); full rekey",
                    "contact_clipboard", ["signout-holder-check-unreadable-set"]);
                return false;
            }
            // A set that vanished or left the current state since the first query is skipped.
            if (keySet is null || !string.Equals(keySet.State, CurrentState, StringComparison.Ordinal))
                continue;
            var held = false;
            foreach (var (deviceId, device) in authorized)
            {
                // Any one other device on the set's participant that holds it on its registered
                // key, as publisher or through a live grant of this epoch, is enough for that
                // relay.
                if (device.ParticipantId == keySet.PublicKeySet.ParticipantId &&
                    await HoldsCurrentSetOnItsKeyAsync(
                        db, tx, keySet, deviceId, device.PublicSpki,
                        allowRetiredPreviousEpoch: false, cancellationToken))
                {
                    held = true;
                    break;
                }
            }
            // Every current set must be held by some other device; the first relay without a
            // holder makes the result false.
            if (!held) return false;
        }
        return true;
    }

    /// <summary>Whether the account still holds any key set in the current (not rekey-required)
    /// state.</summary>
    public static async Task<bool> HasCurrentKeySetAsync(
        DbConnection db,
        DbTransaction tx,
        string ownerUserId,
        CancellationToken cancellationToken = default)
    {
        // Checks every relay of the account at once; a rekey-required set does not count.
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT 1 FROM contact_clipboard_keysets\n"
            + "WHERE owner_user_id=@owner AND state=@current LIMIT 1;";
        cmd.AddParam("@owner", ownerUserId);
        cmd.AddParam("@current", CurrentState);
        return await cmd.ExecuteScalarAsync(cancellationToken) is not null;
    }

    /// <summary>
    /// Which of a batch of devices presently hold contact custody of the account's set, as
    /// <c>devices.id</c> values. Observability only: the returned set carries no reset/rekey privilege.
    /// Returns <c>null</c> when the account has no key set on the relay, and an empty set when the
    /// stored key set cannot be read.
    /// </summary>
    public static async Task<HashSet<string>?> GetCustodyAuthorityDeviceIdsAsync(
        DbConnection db,
        string relayDomain,
        string ownerUserId,
        IReadOnlyList<(string DeviceId, string PublicKey)> devices,
        CancellationToken cancellationToken = default)
    {
        // Blank relay or owner returns null, the same as no key set; the relay text is used as
        // given, without normalization.
        if (string.IsNullOrWhiteSpace(relayDomain) || string.IsNullOrWhiteSpace(ownerUserId))
            return null;
        ContactClipboardDirectoryRecord? current;
        try { current = await ReadOwnerAsync(db, null, relayDomain, ownerUserId, cancellationToken); }
        catch (Exception ignored) when (ignored is FormatException or CryptographicException
            or InvalidDataException)
        {
            // Throttle sketch: a first failure at tick 5000 emits a notice; one at 300000 is
            // within ten minutes and is suppressed; one at 605000 is 600000 after the last notice
            // and emits again.
            var now = Environment.TickCount64;
            var shouldNotice = false;
            lock (UnreadableSetNoticeGate)
            {
                if (_unreadableSetNoticeTicks == 0 ||
                    now - _unreadableSetNoticeTicks >= UnreadableSetNoticeIntervalMs)
                {
                    _unreadableSetNoticeTicks = now;
                    shouldNotice = true;
                }
            }
            if (shouldNotice) Telemetry.CaptureNotice(
                $"[contact-clipboard] devices custody read could not read the current set ({ignored.GetType().Name})",
                "contact_clipboard", ["devices-custody-unreadable-set"]);
            // Set exists but cannot be evaluated: report no holders.
            return new HashSet<string>(StringComparer.Ordinal);
        }
        // No record for this relay and account.
        if (current is null) return null;

        var holders = new HashSet<string>(StringComparer.Ordinal);
        // A rekey-required set has no holders to report, so an empty set is returned, not null.
        if (!string.Equals(current.State, CurrentState, StringComparison.Ordinal)) return holders;
        foreach (var device in devices)
        {
            // Entries with a blank id or key, and keys that are not valid base64, are skipped
            // rather than failing the batch.
            if (string.IsNullOrWhiteSpace(device.DeviceId) ||
                string.IsNullOrWhiteSpace(device.PublicKey)) continue;
            byte[] spki;
            try { spki = Convert.FromBase64String(device.PublicKey); }
            catch (FormatException) { continue; }
            // A device is listed only if it owes no custody proof and holds the current set on the
            // key it supplied.
            if (await HasContactCustodyAuthorityAsync(
                db, null, current, device.DeviceId, spki,
                allowRetiredPreviousEpoch: false, cancellationToken))
            {
                holders.Add(device.DeviceId);
            }
        }
        return holders;
    }

    /// <summary>
    /// True if some device other than the given one could still manage a key set of the account, on
    /// one relay or on all relays when relayDomain is null. An unreadable set also returns true.
    /// </summary>
    internal static async Task<bool> HasOtherKeyManagerAsync(
        DbConnection db,
        DbTransaction tx,
        string? relayDomain,
        string ownerUserId,
        string deviceId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // Key material is per relay: each candidate set is read and checked on its own.
        var relays = new List<string>();
        var relayCommand = db.CreateCommand();
        relayCommand.Transaction = tx;
        relayCommand.CommandText = relayDomain is null
            ? "SELECT relay_domain FROM contact_clipboard_keysets WHERE owner_user_id=@owner;"
            : "SELECT relay_domain FROM contact_clipboard_keysets WHERE owner_user_id=@owner AND relay_domain=@relay;";
        relayCommand.AddParam("@owner", ownerUserId);
        // The relay parameter is added only when the filtered query uses it.
        if (relayDomain is not null) relayCommand.AddParam("@relay", relayDomain);
        await using (var reader = await relayCommand.ExecuteReaderAsync(cancellationToken))
            while (await reader.ReadAsync(cancellationToken)) relays.Add(reader.GetString(0));
        foreach (var relay in relays)
        {
            ContactClipboardDirectoryRecord? current;
            try { current = await ReadOwnerAsync(db, tx, relay, ownerUserId, cancellationToken); }
            catch (Exception ignored) when (ignored is FormatException or CryptographicException
                or InvalidDataException)
            {
                // An unreadable key set is treated as still managed elsewhere, which keeps the
                // key-proof refusal in place.
                Telemetry.CaptureNotice(
                    $"[contact-clipboard] approver check could not read a key set ({ignored.GetType().Name}); kept the key-proof refusal",
                    "contact_clipboard", ["custody-approver-check-unreadable-set"]);
                return true;
            }
            // For a rekey-required set, previous-epoch grants retired by the rekey count, so a
            // holder from before the rekey still counts as a manager.
            if (current is not null && await HasOtherApproverAsync(
                db, tx, current, string.Equals(current.State, RekeyRequiredState, StringComparison.Ordinal), deviceId, nowUtc, cancellationToken)) return true;
        }
        return false;
    }

    /// <summary>
    /// Looks for a live device of the account, other than exceptDeviceId, that belongs to the set's
    /// participant, passes DeviceCustodyProof.ManagesOrCanLiftItselfAsync and holds the set on its
    /// registered key. A null exceptDeviceId excludes no device.
    /// </summary>
    private static async Task<bool> HasOtherApproverAsync(
        DbConnection db,
        DbTransaction tx,
        ContactClipboardDirectoryRecord current,
        bool allowRetiredPreviousEpoch,
        string? exceptDeviceId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        var devices = new List<string>();
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // Only devices with a registered key are read; each is then loaded again and checked for a
        // canonical P-256 key.
        cmd.CommandText = "SELECT id FROM devices\n"
            + "WHERE user_id=@owner AND revoked_at_utc IS NULL AND e2e_public_key IS NOT NULL;";
        cmd.AddParam("@owner", current.OwnerUserId);
        await using (var reader = await cmd.ExecuteReaderAsync(cancellationToken))
            while (await reader.ReadAsync(cancellationToken)) devices.Add(reader.GetString(0));
        foreach (var candidate in devices)
        {
            // Ordinal comparison against a null except id never matches, so every device is
            // considered.
            if (string.Equals(candidate, exceptDeviceId, StringComparison.Ordinal)) continue;
            var device = await LoadAuthorizedOwnerDeviceAsync(
                db, tx, current.OwnerUserId, candidate, cancellationToken);
            // The candidate must belong to this participant, be able to manage custody, and hold
            // the current key set on its registered key.
            if (device is not null && device.ParticipantId == current.PublicKeySet.ParticipantId &&
                await DeviceCustodyProof.ManagesOrCanLiftItselfAsync(
                    db, tx, current.OwnerUserId, candidate, nowUtc, cancellationToken) &&
                await HoldsCurrentSetOnItsKeyAsync(
                    db, tx, current, candidate, device.PublicSpki,
                    allowRetiredPreviousEpoch, cancellationToken))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Whether a device of a rekey-required account cannot publish the replacement key set: it holds
    /// no custody itself and either another live holder exists or it has no custody evidence.
    /// </summary>
    internal static async Task<bool> LacksRekeyPublishAuthorityAsync(
        DbConnection db,
        DbTransaction tx,
        string relayDomain,
        string ownerUserId,
        string deviceId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // False, meaning no objection, when there is no record, the set is not rekey-required, the
        // device cannot be loaded or has another participant, or the device holds custody with
        // retired previous-epoch grants counted.
        var current = await ReadOwnerAsync(db, tx, relayDomain, ownerUserId, cancellationToken);
        if (current is null || !string.Equals(current.State, RekeyRequiredState, StringComparison.Ordinal))
            return false;
        var device = await LoadAuthorizedOwnerDeviceAsync(
            db, tx, ownerUserId, deviceId, cancellationToken);
        if (device is null || device.ParticipantId != current.PublicKeySet.ParticipantId)
            return false;
        if (await HasContactCustodyAuthorityAsync(
                db, tx, current, deviceId, device.PublicSpki,
                allowRetiredPreviousEpoch: true, cancellationToken))
            return false;

        // The negation of HasCustodyOrOrphanedSetAuthorityAsync's rekey-required publish rule: a
        // device without custody lacks authority when another live holder exists or it has no
        // custody evidence of its own.
        return await HasLiveCustodyHolderAsync(
                   db, tx, current, allowRetiredPreviousEpoch: true,
                   nowUtc, cancellationToken) ||
               !await HasCustodyEvidenceAsync(
                   db, tx, current, deviceId, device.PublicSpki, cancellationToken);
    }

    /// <summary>
    /// Widens device-scoped revoke-key scopes to account scope once the account no longer holds any
    /// current key set.
    /// </summary>
    internal static async Task MarkSignOutScopesCoveredByRekeyAsync(
        DbConnection db,
        DbTransaction tx,
        IReadOnlyCollection<string> ownerUserIds,
        CancellationToken cancellationToken = default)
    {
        // Duplicate ids are handled once; each account is checked against its key sets on every
        // relay.
        foreach (var ownerUserId in ownerUserIds.Distinct(StringComparer.Ordinal))
        {
            var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            // Changes only devices whose scope is still "device", and only for accounts with no
            // current set anywhere; the NOT EXISTS makes the call a no-op while any set is
            // current.
            cmd.CommandText = "UPDATE devices SET revoke_key_scope=@account\n"
                + "WHERE user_id=@owner AND revoke_key_scope=@device\n"
                + "  AND NOT EXISTS (\n"
                + "      SELECT 1 FROM contact_clipboard_keysets\n"
                + "      WHERE owner_user_id=@owner AND state=@current);";
            cmd.AddParam("@account", "account");
            cmd.AddParam("@device", "device");
            cmd.AddParam("@owner", ownerUserId);
            cmd.AddParam("@current", CurrentState);
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    public static async Task MarkRekeyRequiredForDeviceKeyChangeAsync(
        DbConnection db,
        DbTransaction tx,
        string ownerUserId,
        string deviceId,
        string? previousPublicKey,
        string currentPublicKey,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // A blank key on either side, or two keys equal after trimming, triggers nothing.
        if (string.IsNullOrWhiteSpace(previousPublicKey) ||
            string.IsNullOrWhiteSpace(currentPublicKey) ||
            string.Equals(previousPublicKey.Trim(), currentPublicKey.Trim(), StringComparison.Ordinal))
            return;
        byte[] previousDer;
        // An unreadable previous key triggers nothing.
        try { previousDer = Convert.FromBase64String(previousPublicKey.Trim()); }
        catch (FormatException) { return; }
        // Stored publisher and grant hashes refer to the key the device held before the change, so
        // the old key's hash is what must be matched.
        var previousHash = Convert.ToBase64String(SHA256.HashData(previousDer));

        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // Rekey is needed only when the old key was either the recorded publisher of a current set
        // or the target of a live grant of that set at its epoch and hash.
        cmd.CommandText = "SELECT 1\n"
            + "FROM contact_clipboard_keysets keyset\n"
            + "WHERE keyset.owner_user_id=@owner AND keyset.state=@current\n"
            + "  AND (\n"
            + "        (keyset.published_by_device_id=@device\n"
            + "         AND keyset.published_by_device_public_hash=@device_public_hash)\n"
            + "     OR EXISTS (\n"
            + "          SELECT 1 FROM contact_clipboard_device_grants grant_row\n"
            + "          WHERE grant_row.relay_domain=keyset.relay_domain\n"
            + "            AND grant_row.owner_user_id=keyset.owner_user_id\n"
            + "            AND grant_row.participant_id=keyset.participant_id\n"
            + "            AND grant_row.target_device_id=@device\n"
            + "            AND grant_row.target_device_public_hash=@device_public_hash\n"
            + "            AND grant_row.grant_epoch=keyset.grant_epoch\n"
            + "            AND grant_row.key_set_hash=keyset.key_set_hash\n"
            + "            AND grant_row.retired_at_utc IS NULL\n"
            + "     )\n"
            + "  )\nLIMIT 1;";
        cmd.AddParam("@owner", ownerUserId);
        cmd.AddParam("@current", CurrentState);
        cmd.AddParam("@device", deviceId);
        cmd.AddParam("@device_public_hash", previousHash);
        if (await cmd.ExecuteScalarAsync(cancellationToken) is null) return;
        // The key change counts as a revocation of the device's old key: every current set of the
        // account becomes rekey-required, not only the one found.
        await MarkRekeyRequiredForRevocationAsync(
            db, tx, ownerUserId, deviceId, nowUtc, cancellationToken);
    }

    /// <summary>
    /// Inserts a first set at revision 1 and epoch 1 with no reset id. Returns 0 rather than
    /// throwing when a row for this relay and owner already exists.
    /// </summary>
    private static async Task<int> InsertInitialAsync(
        DbConnection db,
        DbTransaction tx,
        ContactClipboardPublishCommand command,
        byte[] publisherDevicePublicSpki,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = VellaTor.Server.Data.DbDialect.Ddl("INSERT INTO contact_clipboard_keysets\n"
            + "(relay_domain, owner_user_id, participant_id, key_set_id, receive_public_key,\n"
            + " signing_public_key, self_signature, key_set_hash, directory_revision, grant_epoch,\n"
            + " state, published_by_device_id, published_by_device_public_hash,\n"
            + " last_reset_id, created_at_utc, updated_at_utc)\n"
            + "VALUES\n"
            + "(@relay, @owner, @participant, @keyset, @receive,\n"
            + " @signing, @signature, @hash, 1, 1,\n"
            + " @state, @device, @device_public_hash, NULL, @now, @now)\n"
            + "ON CONFLICT(relay_domain, owner_user_id) DO NOTHING;");
        AddKeySetParameters(cmd, command, publisherDevicePublicSpki, nowUtc);
        return await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Installs a new set in a rekey-required row and makes it current. The epoch is kept, because
    /// the reset or revocation already raised it, and the revision goes up one: a set at revision
    /// 1, epoch 1 becomes revision 2, epoch 2 after reset, then revision 3, epoch 2 after this
    /// publish.
    /// </summary>
    private static async Task<int> ReplaceAfterRekeyAsync(
        DbConnection db,
        DbTransaction tx,
        ContactClipboardPublishCommand command,
        byte[] publisherDevicePublicSpki,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // Clearing last_reset_id ends the exact-replay window: a replayed reset after this publish
        // no longer matches and is answered by the normal rules.
        cmd.CommandText = "UPDATE contact_clipboard_keysets\n"
            + "SET key_set_id=@keyset, receive_public_key=@receive, signing_public_key=@signing,\n"
            + "    self_signature=@signature, key_set_hash=@hash, directory_revision=directory_revision+1,\n"
            + "    state=@state, published_by_device_id=@device,\n"
            + "    published_by_device_public_hash=@device_public_hash,\n"
            + "    last_reset_id=NULL, updated_at_utc=@now\n"
            + "WHERE relay_domain=@relay AND owner_user_id=@owner AND participant_id=@participant\n"
            + "  AND state=@rekey AND directory_revision=@revision AND grant_epoch=@epoch;";
        // The participant id in the WHERE clause comes from the candidate, so a candidate for
        // another participant matches no row.
        AddKeySetParameters(cmd, command, publisherDevicePublicSpki, nowUtc);
        cmd.AddParam("@rekey", RekeyRequiredState);
        cmd.AddParam("@revision", command.ExpectedDirectoryRevision);
        cmd.AddParam("@epoch", command.ExpectedGrantEpoch);
        return await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Binds the candidate's columns for both insert and replace; the publisher is recorded by
    /// device id and by the SHA-256 of its registered key, which custody checks later compare
    /// against.
    /// </summary>
    private static void AddKeySetParameters(
        DbCommand cmd,
        ContactClipboardPublishCommand command,
        byte[] publisherDevicePublicSpki,
        DateTimeOffset nowUtc)
    {
        var candidate = command.Candidate;
        cmd.AddParam("@relay", candidate.RelayDomain);
        cmd.AddParam("@owner", command.OwnerUserId);
        cmd.AddParam("@participant",
            ContactClipboardCanonical.ParticipantIdText(candidate.ParticipantId));
        // The key set id is formatted with the same helper as participant ids, matching the "D"
        // parse in ReadDirectoryRecord.
        cmd.AddParam("@keyset", ContactClipboardCanonical.ParticipantIdText(candidate.KeySetId));
        cmd.AddParam("@receive", Convert.ToBase64String(candidate.ReceivePublicKey));
        cmd.AddParam("@signing", Convert.ToBase64String(candidate.SigningPublicKey));
        cmd.AddParam("@signature", Convert.ToBase64String(candidate.SelfSignature));
        cmd.AddParam("@hash", Convert.ToBase64String(candidate.Hash()));
        cmd.AddParam("@state", CurrentState);
        cmd.AddParam("@device", command.CallerDeviceId);
        cmd.AddParam("@device_public_hash", Convert.ToBase64String(
            SHA256.HashData(publisherDevicePublicSpki)));
        cmd.AddParam("@now", UtcText(nowUtc));
    }

    /// <summary>
    /// Returns the record for one relay and owner, with the account's participant id joined in for
    /// the binding check; tx may be null for reads outside a transaction. Unreadable rows throw
    /// from ReadDirectoryRecord.
    /// </summary>
    private static async Task<ContactClipboardDirectoryRecord?> ReadOwnerAsync(
        DbConnection db,
        DbTransaction? tx,
        string relayDomain,
        string ownerUserId,
        CancellationToken cancellationToken)
    {
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT k.relay_domain, k.owner_user_id, k.participant_id, k.key_set_id,\n"
            + "       k.receive_public_key, k.signing_public_key, k.self_signature,\n"
            + "       k.key_set_hash, k.directory_revision, k.grant_epoch, k.state,\n"
            + "       k.published_by_device_id, k.published_by_device_public_hash,\n"
            + "       k.last_reset_id, u.participant_id\n"
            + "FROM contact_clipboard_keysets k\n"
            + "JOIN users u ON u.id=k.owner_user_id\n"
            + "WHERE k.relay_domain=@relay AND k.owner_user_id=@owner LIMIT 1;";
        cmd.AddParam("@relay", relayDomain);
        cmd.AddParam("@owner", ownerUserId);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadDirectoryRecord(reader) : null;
    }

    /// <summary>
    /// Turns a row from ReadOwnerAsync or LoadMutualContactAsync into a record, throwing
    /// InvalidDataException for an unknown state, a participant mismatch or a wrong stored hash;
    /// base64 and GUID parsing throw FormatException. Column order must match both SELECT lists.
    /// </summary>
    private static ContactClipboardDirectoryRecord ReadDirectoryRecord(DbDataReader reader)
    {
        var state = reader.GetString(10);
        if (state != CurrentState && state != RekeyRequiredState)
            throw new InvalidDataException("Contact Clipboard directory state is unsupported.");
        var participantId = ParseParticipant(reader.GetString(2));
        // Column 14 is users.participant_id; a key set row must carry the same participant as its
        // owning account.
        var canonicalParticipantId = ParseParticipant(reader.GetString(14));
        if (participantId != canonicalParticipantId)
            throw new InvalidDataException("Contact Clipboard directory participant binding is invalid.");
        // The key set id must be hyphenated "D" text; other GUID forms throw FormatException.
        var keySet = new ContactClipboardPublicKeySet(
            reader.GetString(0),
            participantId,
            Guid.ParseExact(reader.GetString(3), "D"),
            Convert.FromBase64String(reader.GetString(4)),
            Convert.FromBase64String(reader.GetString(5)),
            Convert.FromBase64String(reader.GetString(6)));
        keySet.Validate();
        // The stored hash must be exactly the canonical base64 of the recomputed hash, so stored
        // sets cannot drift from their hash.
        if (!SameBase64(reader.GetString(7), keySet.Hash()))
            throw new InvalidDataException("Contact Clipboard directory key set hash is invalid.");
        // Column 12 holds the publisher key hash as base64 and column 13 the last reset id, which
        // may be null.
        return new ContactClipboardDirectoryRecord(
            reader.GetString(0), reader.GetString(1), keySet,
            reader.GetI64(8), reader.GetI64(9), state, reader.GetString(11),
            Convert.FromBase64String(reader.GetString(12)),
            reader.IsDBNull(13) ? null : reader.GetString(13));
    }

    /// <summary>Reads a live device but deliberately does not advance last-seen or resurrect a
    /// revoked device. Only a canonical P-256 public key is accepted.</summary>
    private static async Task<ContactClipboardAuthorizedDevice?> LoadAuthorizedOwnerDeviceAsync(
        DbConnection db,
        DbTransaction tx,
        string ownerUserId,
        string deviceId,
        CancellationToken cancellationToken)
    {
        // Returns null for a missing or revoked device, a device without a key, or an account
        // whose participant text does not parse to a non-empty GUID.
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT u.participant_id, d.e2e_public_key\n"
            + "FROM users u\n"
            + "JOIN devices d ON d.user_id=u.id\n"
            + "WHERE u.id=@owner AND d.id=@device AND d.revoked_at_utc IS NULL\nLIMIT 1;";
        cmd.AddParam("@owner", ownerUserId);
        cmd.AddParam("@device", deviceId);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken) || reader.IsDBNull(1) ||
            !TryParseParticipant(reader.GetString(0), out var participantId))
        {
            return null;
        }
        try
        {
            var publicSpki = Convert.FromBase64String(reader.GetString(1));
            using var ecdh = ECDiffieHellman.Create();
            // The whole buffer must be one SPKI; trailing bytes after it are refused.
            ecdh.ImportSubjectPublicKeyInfo(publicSpki, out var consumed);
            if (consumed != publicSpki.Length) return null;
            var parameters = ecdh.ExportParameters(false);
            // The key must be on P-256 and re-export to the identical bytes, so any encoding that
            // does not round-trip byte for byte is refused.
            if (!string.Equals(parameters.Curve.Oid.Value,
                    ECCurve.NamedCurves.nistP256.Oid.Value, StringComparison.Ordinal) ||
                !publicSpki.AsSpan().SequenceEqual(ecdh.ExportSubjectPublicKeyInfo()))
            {
                return null;
            }
            return new ContactClipboardAuthorizedDevice(participantId, publicSpki);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { return null; }
    }

    /// <summary>
    /// Base checks for a grant command: the caller's device is live on the right participant, the
    /// set is current at the expected revision, epoch and hash, and the caller's registered key
    /// text and id equal the transcript's granting key and id.
    /// </summary>
    private static async Task<bool> ValidateGrantBaseAuthorityAsync(
        DbConnection db,
        DbTransaction tx,
        ContactClipboardGrantCommand command,
        CancellationToken cancellationToken)
    {
        var envelope = command.Envelope;
        var transcript = envelope.Transcript;
        var authorizedDevice = await LoadAuthorizedOwnerDeviceAsync(
            db, tx, command.OwnerUserId, command.CallerDeviceId, cancellationToken);
        if (authorizedDevice is null || authorizedDevice.ParticipantId != transcript.OwnerParticipantId) return false;
        var current = await ReadOwnerAsync(
            db, tx, transcript.RelayDomain, command.OwnerUserId, cancellationToken);
        RequireOwnerBinding(current, authorizedDevice.ParticipantId);
        if (current is null || !string.Equals(current.State, CurrentState, StringComparison.Ordinal) ||
            current.DirectoryRevision != command.ExpectedDirectoryRevision ||
            current.GrantEpoch != checked((long)envelope.GrantEpoch) ||
            !CryptographicOperations.FixedTimeEquals(current.PublicKeySet.Hash(), envelope.KeySetHash))
        {
            return false;
        }
        var liveGrantor = db.CreateCommand();
        liveGrantor.Transaction = tx;
        // The caller's key is read again as text so SameBase64 can demand both equal bytes and
        // exact base64 text.
        liveGrantor.CommandText = "SELECT e2e_public_key FROM devices\n"
            + "WHERE id=@device AND user_id=@owner AND revoked_at_utc IS NULL LIMIT 1;";
        liveGrantor.AddParam("@device", command.CallerDeviceId);
        liveGrantor.AddParam("@owner", command.OwnerUserId);
        var liveSpki = await liveGrantor.ExecuteScalarAsync(cancellationToken) as string;
        return SameBase64(liveSpki, transcript.GrantingDevicePublicSpki) &&
            string.Equals(command.CallerDeviceId, transcript.GrantingDeviceId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Takes no-op write locks on the granting device, the joining device and the current set row,
    /// each only while it still has the expected key or revision, epoch and hash. Returns false at
    /// the first row that no longer matches; earlier locks stay held.
    /// </summary>
    private static async Task<bool> LockGrantAuthorityRowsAsync(
        DbConnection db,
        DbTransaction tx,
        ContactClipboardGrantCommand command,
        CancellationToken cancellationToken,
        byte[]? previousTargetPublicSpki = null)
    {
        var transcript = command.Envelope.Transcript;
        // No-op row locks on the granting device, the joining device and the current key set; they
        // serialize key changes and custody movement without writing any data.
        foreach (var device in
                 new[]
                 {
                     (transcript.GrantingDeviceId,
                      transcript.GrantingDevicePublicSpki),
                     // A key replacement locks the joining device on its previous key.
                     (transcript.JoiningDeviceId,
                      previousTargetPublicSpki ?? transcript.JoiningDevicePublicSpki),
                 })
        {
            var lockDevice = db.CreateCommand();
            lockDevice.Transaction = tx;
            // Matching the key text in the WHERE clause means a device whose key changed locks no
            // row, and the whole grant check fails.
            lockDevice.CommandText = "UPDATE devices SET id=id\n"
                + "WHERE id=@device AND user_id=@owner AND revoked_at_utc IS NULL\n"
                + "  AND e2e_public_key=@public_key;";
            lockDevice.AddParam("@device", device.Item1);
            lockDevice.AddParam("@owner", command.OwnerUserId);
            lockDevice.AddParam("@public_key", Convert.ToBase64String(device.Item2));
            var locked = await lockDevice.ExecuteNonQueryAsync(cancellationToken);
            if (locked != 1) return false;
        }
        var lockCurrent = db.CreateCommand();
        lockCurrent.Transaction = tx;
        // Setting the revision to itself locks the set row without changing it, and only while it
        // is current at the command's revision, epoch and hash.
        lockCurrent.CommandText = "UPDATE contact_clipboard_keysets SET directory_revision=directory_revision\n"
            + "WHERE relay_domain=@relay AND owner_user_id=@owner AND participant_id=@participant\n"
            + "  AND state=@current AND directory_revision=@revision AND grant_epoch=@epoch\n"
            + "  AND key_set_hash=@keyset_hash;";
        lockCurrent.AddParam("@relay", transcript.RelayDomain);
        lockCurrent.AddParam("@owner", command.OwnerUserId);
        lockCurrent.AddParam("@participant",
            ContactClipboardCanonical.ParticipantIdText(transcript.OwnerParticipantId));
        lockCurrent.AddParam("@current", CurrentState);
        lockCurrent.AddParam("@revision", command.ExpectedDirectoryRevision);
        lockCurrent.AddParam("@epoch", checked((long)command.Envelope.GrantEpoch));
        lockCurrent.AddParam("@keyset_hash", Convert.ToBase64String(command.Envelope.KeySetHash));
        var currentLocked = await lockCurrent.ExecuteNonQueryAsync(cancellationToken);
        return currentLocked == 1;
    }

    /// <summary>
    /// Decides custody for publish and reset: true when the device holds custody itself, false when
    /// some other live holder exists, and otherwise true only if the device can show custody
    /// evidence, in which case a notice records the orphaned-set use.
    /// </summary>
    private static async Task<bool> HasCustodyOrOrphanedSetAuthorityAsync(
        DbConnection db,
        DbTransaction tx,
        ContactClipboardDirectoryRecord current,
        string deviceId,
        byte[] currentDevicePublicSpki,
        bool allowRetiredPreviousEpoch,
        string operation,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        if (await HasContactCustodyAuthorityAsync(
                db, tx, current, deviceId, currentDevicePublicSpki, allowRetiredPreviousEpoch,
                cancellationToken))
        {
            return true;
        }
        // Recovery path: when no live device holds the set, a live owner device that was its
        // publisher or grantee on the same key may still act on it.
        if (await HasLiveCustodyHolderAsync(
                db, tx, current, allowRetiredPreviousEpoch, nowUtc, cancellationToken))
        {
            return false; // a live holder can move custody without empowering this signer
        }
        if (!await HasCustodyEvidenceAsync(
                db, tx, current, deviceId, currentDevicePublicSpki, cancellationToken))
        {
            return false;
        }
        Telemetry.CaptureNotice(
            $"[contact-clipboard] no live device holds the {current.State} key set; {operation} allowed for a live owner device",
            "contact_clipboard", [$"orphaned-keyset-{operation}"]);
        return true;
    }

    /// <summary>Whether a device has held this specific key set on its current key: it was the recorded
    /// publisher of the set, or it is the target of a grant of that set at the current or previous epoch
    /// that was not retired for a requester code mismatch.</summary>
    private static async Task<bool> HasCustodyEvidenceAsync(
        DbConnection db,
        DbTransaction tx,
        ContactClipboardDirectoryRecord current,
        string deviceId,
        byte[] currentDevicePublicSpki,
        CancellationToken cancellationToken)
    {
        // A device that still owes a custody proof has no evidence to offer.
        if (await DeviceCustodyProof.IsRequiredAsync(
                db, tx, current.OwnerUserId, deviceId, cancellationToken))
        {
            // Publisher or grant history does not count while the device owes a custody proof.
            return false;
        }
        // Evidence is looked up under the hash of the device's current key, so history under an
        // earlier key does not count.
        var currentHash = SHA256.HashData(currentDevicePublicSpki);
        if (string.Equals(current.PublishedByDeviceId, deviceId, StringComparison.Ordinal) &&
            CryptographicOperations.FixedTimeEquals(
                current.PublishedByDevicePublicHash, currentHash))
        {
            return true;
        }
        var grantTable = db.CreateCommand();
        grantTable.Transaction = tx;
        // Unlike HoldsCurrentSetOnItsKeyAsync, retired grants count here, including ones retired
        // by sign-out; only mismatch-retired grants are excluded. For epoch 4, grants of epoch 4
        // and 3 match.
        grantTable.CommandText = "SELECT 1\n"
            + "FROM contact_clipboard_device_grants\n"
            + "WHERE relay_domain=@relay AND owner_user_id=@owner AND participant_id=@participant\n"
            + "  AND target_device_id=@device AND key_set_hash=@keyset_hash\n"
            + "  AND target_device_public_hash=@device_public_hash\n"
            + "  AND (grant_epoch=@epoch OR grant_epoch=@previous_epoch)\n"
            + "  AND (retired_reason IS NULL OR retired_reason<>@mismatch_reason)\nLIMIT 1;";
        grantTable.AddParam("@mismatch_reason", RequesterCodeMismatchRetiredReason);
        grantTable.AddParam("@relay", current.RelayDomain);
        grantTable.AddParam("@owner", current.OwnerUserId);
        grantTable.AddParam("@participant",
            ContactClipboardCanonical.ParticipantIdText(current.PublicKeySet.ParticipantId));
        grantTable.AddParam("@device", deviceId);
        grantTable.AddParam("@keyset_hash", Convert.ToBase64String(current.PublicKeySet.Hash()));
        grantTable.AddParam("@device_public_hash", Convert.ToBase64String(currentHash));
        grantTable.AddParam("@epoch", current.GrantEpoch);
        grantTable.AddParam("@previous_epoch", current.GrantEpoch - 1);
        return await grantTable.ExecuteScalarAsync(cancellationToken) is not null;
    }

    /// <summary>
    /// Any live device with custody counts here, since no device is excluded.
    /// </summary>
    private static async Task<bool> HasLiveCustodyHolderAsync(
        DbConnection db,
        DbTransaction tx,
        ContactClipboardDirectoryRecord current,
        bool allowRetiredPreviousEpoch,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        return await HasOtherApproverAsync(
            db,
            tx,
            current,
            allowRetiredPreviousEpoch,
            null,
            nowUtc,
            cancellationToken);
    }

    /// <summary>
    /// The owed-proof check runs first, so the holding query runs only for a device that owes no
    /// custody proof.
    /// </summary>
    private static async Task<bool> HasContactCustodyAuthorityAsync(
        DbConnection db,
        DbTransaction? tx,
        ContactClipboardDirectoryRecord current,
        string deviceId,
        byte[] currentDevicePublicSpki,
        bool allowRetiredPreviousEpoch,
        CancellationToken cancellationToken)
    {
        // A device that still owes a custody proof has no authority, whatever it holds.
        return await DeviceCustodyProof.IsRequiredAsync(
                   db, tx, current.OwnerUserId, deviceId, cancellationToken) == false &&
               await HoldsCurrentSetOnItsKeyAsync(
                   db, tx, current, deviceId, currentDevicePublicSpki,
                   allowRetiredPreviousEpoch, cancellationToken);
    }

    /// <summary>
    /// Example with epoch 5 and allowRetiredPreviousEpoch true: a live grant at 5 counts, and so
    /// does a grant at 4 retired by a reset or revocation, which leave the reason null; a grant at
    /// 4 retired for sign-out or code mismatch does not.
    /// </summary>
    private static async Task<bool> HoldsCurrentSetOnItsKeyAsync(
        DbConnection db,
        DbTransaction? tx,
        ContactClipboardDirectoryRecord current,
        string deviceId,
        byte[] currentDevicePublicSpki,
        bool allowRetiredPreviousEpoch,
        CancellationToken cancellationToken)
    {
        // The publisher on its recorded key holds the set; otherwise a live grant of the current
        // epoch, or optionally a previous-epoch grant retired for another reason than sign-out or
        // code mismatch, is required.
        if (string.Equals(current.PublishedByDeviceId, deviceId, StringComparison.Ordinal) &&
            CryptographicOperations.FixedTimeEquals(
                current.PublishedByDevicePublicHash,
                SHA256.HashData(currentDevicePublicSpki)))
        {
            return true;
        }
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT 1\n"
            + "FROM contact_clipboard_device_grants\n"
            + "WHERE relay_domain=@relay AND owner_user_id=@owner AND participant_id=@participant\n"
            + "  AND target_device_id=@device AND key_set_hash=@keyset_hash\n"
            + "  AND target_device_public_hash=@device_public_hash\n"
            + "  AND (\n"
            + "        (grant_epoch=@epoch AND retired_at_utc IS NULL)\n"
            + "     OR (@allow_previous=1 AND grant_epoch=@previous_epoch AND retired_at_utc IS NOT NULL\n"
            + "         AND (retired_reason IS NULL OR\n"
            + "              (retired_reason<>@sign_out_reason AND retired_reason<>@mismatch_reason)))\n"
            + "  )\nLIMIT 1;";
        cmd.AddParam("@sign_out_reason", SignOutRetiredReason);
        cmd.AddParam("@mismatch_reason", RequesterCodeMismatchRetiredReason);
        cmd.AddParam("@relay", current.RelayDomain);
        cmd.AddParam("@owner", current.OwnerUserId);
        cmd.AddParam("@participant",
            ContactClipboardCanonical.ParticipantIdText(current.PublicKeySet.ParticipantId));
        cmd.AddParam("@device", deviceId);
        cmd.AddParam("@keyset_hash", Convert.ToBase64String(current.PublicKeySet.Hash()));
        cmd.AddParam("@device_public_hash",
            Convert.ToBase64String(SHA256.HashData(currentDevicePublicSpki)));
        cmd.AddParam("@epoch", current.GrantEpoch);
        cmd.AddParam("@previous_epoch", current.GrantEpoch - 1);
        // The flag is passed as 1 or 0 so the SQL can switch the previous-epoch branch on or off.
        cmd.AddParam("@allow_previous", allowRetiredPreviousEpoch ? 1 : 0);
        return await cmd.ExecuteScalarAsync(cancellationToken) is not null;
    }

    /// <summary>
    /// Returns the join request's status only when the request belongs to this account and names
    /// the transcript's device and key; otherwise null.
    /// </summary>
    private static async Task<string?> LoadMatchingJoinStatusAsync(
        DbConnection db,
        DbTransaction tx,
        ContactClipboardGrantCommand command,
        CancellationToken cancellationToken)
    {
        var transcript = command.Envelope.Transcript;
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT joining_device_id, joining_e2e_public_key, status\n"
            + "FROM device_join_requests\nWHERE id=@request AND account_user_id=@owner LIMIT 1;";
        cmd.AddParam("@request", transcript.JoinRequestId.ToString("N"));
        cmd.AddParam("@owner", command.OwnerUserId);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        return !await reader.ReadAsync(cancellationToken) ||
            !string.Equals(reader.GetString(0), transcript.JoiningDeviceId, StringComparison.Ordinal) ||
            reader.IsDBNull(1) || !SameBase64(reader.GetString(1), transcript.JoiningDevicePublicSpki)
            ? null : reader.GetString(2);
    }

    /// <summary>
    /// Returns the account participant, the device's registered key text and the join request's key
    /// text, only for a live device whose join request is approved and whose keys are both present.
    /// </summary>
    private static async Task<(Guid participantId, string e2eSpki, string bindingSpki)?> LoadApprovedTargetAsync(
        DbConnection db,
        DbTransaction tx,
        string ownerUserId,
        string targetDeviceId,
        Guid joinRequestId,
        CancellationToken cancellationToken)
    {
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT u.participant_id, d.e2e_public_key, j.joining_e2e_public_key\n"
            + "FROM users u\n"
            + "JOIN devices d ON d.user_id=u.id\n"
            + "JOIN device_join_requests j\n"
            + "  ON j.account_user_id=u.id AND j.joining_device_id=d.id\n"
            + "WHERE u.id=@owner AND d.id=@device AND d.revoked_at_utc IS NULL\n"
            + "  AND j.id=@request AND j.status='approved'\nLIMIT 1;";
        cmd.AddParam("@owner", ownerUserId);
        cmd.AddParam("@device", targetDeviceId);
        cmd.AddParam("@request", joinRequestId.ToString("N"));
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) && !reader.IsDBNull(1) && !reader.IsDBNull(2) &&
            TryParseParticipant(reader.GetString(0), out var participantId)
            ? (participantId, reader.GetString(1), reader.GetString(2)) : null;
    }

    /// <summary>
    /// Reads the live grant of a join request and rebuilds its envelope, throwing
    /// InvalidDataException when either key hash or the envelope digest does not match the stored
    /// data; base64 and GUID parse errors throw FormatException.
    /// </summary>
    private static async Task<ContactClipboardStoredGrant?> ReadStoredGrantAsync(
        DbConnection db,
        DbTransaction? tx,
        string relayDomain,
        string ownerUserId,
        Guid joinRequestId,
        CancellationToken cancellationToken)
    {
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT participant_id, granting_device_id, granting_device_public_spki,\n"
            + "       granting_device_public_hash, target_device_id, target_device_public_spki,\n"
            + "       target_device_public_hash, grant_epoch, key_set_hash, nonce, ciphertext,\n"
            + "       envelope_digest, created_at_utc\n"
            + "FROM contact_clipboard_device_grants\n"
            + "WHERE relay_domain=@relay AND owner_user_id=@owner AND join_request_id=@request\n"
            + "  AND retired_at_utc IS NULL LIMIT 1;";
        cmd.AddParam("@relay", relayDomain);
        cmd.AddParam("@owner", ownerUserId);
        cmd.AddParam("@request", joinRequestId.ToString("N"));
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken)) return null;
        var transcript = new ContactClipboardDeviceGrantTranscript(
            relayDomain, Guid.ParseExact(reader.GetString(0), "D"), joinRequestId,
            reader.GetString(1), Convert.FromBase64String(reader.GetString(2)),
            reader.GetString(4), Convert.FromBase64String(reader.GetString(5)));
        // Both stored key hashes must be the canonical base64 of the SHA-256 of the stored keys.
        if (!SameBase64(reader.GetString(3), SHA256.HashData(transcript.GrantingDevicePublicSpki)) ||
            !SameBase64(reader.GetString(6), SHA256.HashData(transcript.JoiningDevicePublicSpki)))
        {
            throw new InvalidDataException("Contact Clipboard device grant public key hash is invalid.");
        }
        var envelope = new ContactClipboardDeviceGrantEnvelope(
            transcript, checked((ulong)reader.GetI64(7)),
            Convert.FromBase64String(reader.GetString(8)),
            Convert.FromBase64String(reader.GetString(9)),
            Convert.FromBase64String(reader.GetString(10)));
        envelope.ValidateShape();
        var digest = Convert.FromBase64String(reader.GetString(11));
        // The stored digest must equal the recomputed one, so any change to a stored envelope
        // field is detected here.
        if (!CryptographicOperations.FixedTimeEquals(digest, EnvelopeDigest(envelope)))
            throw new InvalidDataException("Contact Clipboard device grant integrity is invalid.");
        return new ContactClipboardStoredGrant(
            ownerUserId, envelope, digest,
            DateTimeOffset.Parse(reader.GetString(12), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind));
    }

    /// <summary>
    /// Binds every grant column from the command: ids in their canonical text, keys as base64
    /// together with their SHA-256 hashes, the epoch as a checked long, and the given digest.
    /// </summary>
    private static void AddGrantParameters(
        DbCommand cmd,
        ContactClipboardGrantCommand command,
        byte[] digest,
        DateTimeOffset nowUtc)
    {
        var envelope = command.Envelope;
        var transcript = envelope.Transcript;
        cmd.AddParam("@relay", transcript.RelayDomain);
        cmd.AddParam("@owner", command.OwnerUserId);
        cmd.AddParam("@participant", ContactClipboardCanonical.ParticipantIdText(transcript.OwnerParticipantId));
        cmd.AddParam("@request", transcript.JoinRequestId.ToString("N"));
        cmd.AddParam("@granting_device", transcript.GrantingDeviceId);
        cmd.AddParam("@granting_spki", Convert.ToBase64String(transcript.GrantingDevicePublicSpki));
        cmd.AddParam("@granting_hash", Convert.ToBase64String(
            SHA256.HashData(transcript.GrantingDevicePublicSpki)));
        cmd.AddParam("@target_device", transcript.JoiningDeviceId);
        cmd.AddParam("@target_spki", Convert.ToBase64String(transcript.JoiningDevicePublicSpki));
        cmd.AddParam("@target_hash", Convert.ToBase64String(
            SHA256.HashData(transcript.JoiningDevicePublicSpki)));
        cmd.AddParam("@epoch", checked((long)envelope.GrantEpoch));
        cmd.AddParam("@keyset_hash", Convert.ToBase64String(envelope.KeySetHash));
        cmd.AddParam("@nonce", Convert.ToBase64String(envelope.Nonce));
        cmd.AddParam("@ciphertext", Convert.ToBase64String(envelope.Ciphertext));
        cmd.AddParam("@digest", Convert.ToBase64String(digest));
        cmd.AddParam("@now", UtcText(nowUtc));
    }

    /// <summary>
    /// Records a tombstone for the current set at the given epoch. A tombstone already present for
    /// the same relay, participant and hash is left with its original epoch and time.
    /// </summary>
    private static async Task InsertRetiredAsync(
        DbConnection db,
        DbTransaction tx,
        ContactClipboardDirectoryRecord current,
        long retiredEpoch,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = VellaTor.Server.Data.DbDialect.Ddl("INSERT INTO contact_clipboard_retired_keysets\n"
            + "(relay_domain, owner_user_id, participant_id, key_set_id, key_set_hash, retired_epoch, retired_at_utc)\n"
            + "VALUES (@relay, @owner, @participant, @keyset, @hash, @epoch, @now)\n"
            + "ON CONFLICT(relay_domain, participant_id, key_set_hash) DO NOTHING;");
        cmd.AddParam("@relay", current.RelayDomain);
        cmd.AddParam("@owner", current.OwnerUserId);
        cmd.AddParam("@participant",
            ContactClipboardCanonical.ParticipantIdText(current.PublicKeySet.ParticipantId));
        cmd.AddParam("@keyset", ContactClipboardCanonical.ParticipantIdText(current.PublicKeySet.KeySetId));
        cmd.AddParam("@hash", Convert.ToBase64String(current.PublicKeySet.Hash()));
        cmd.AddParam("@epoch", retiredEpoch);
        cmd.AddParam("@now", UtcText(nowUtc));
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Moves the Contact Clipboard state of a merged (ghost) account to its target account inside the
    /// caller's transaction, tombstoning the ghost key set when both accounts have one.
    /// </summary>
    public static async Task<ContactClipboardAccountMergeResult> PrepareAccountMergeAsync(
        DbConnection db,
        DbTransaction tx,
        string ghostUserId,
        string targetUserId,
        string ghostParticipantId,
        string targetParticipantId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // Both accounts are locked in deterministic id order.
        if (!await LockAccountAuthoritiesAsync(
                db, tx, [ghostUserId, targetUserId], cancellationToken))
        {
            // The merge cannot go ahead if either account vanished before being locked.
            throw new DBConcurrencyException(
                "The account merge authority disappeared before it could be locked.");
        }

        await ObserveMutationAsync("merge_authorities_locked", cancellationToken);
        // The ghost's batches and offers are always invalidated, before deciding what happens to
        // the directories.
        await Transfers.ManualContactBatchLifecycle.InvalidateOwnerAsync(
            db, tx, ghostUserId, nowUtc,
            false,
            cancellationToken);
        await ContactClipboardOfferStore.InvalidateForOwnerAsync(
            db, tx, ghostUserId, nowUtc, cancellationToken);

        var directoryCounts = db.CreateCommand();
        directoryCounts.Transaction = tx;
        // Counts key set rows per account so the merge can tell whether the ghost, the target,
        // both or neither have a directory.
        directoryCounts.CommandText = "SELECT owner_user_id, COUNT(*)\n"
            + "FROM contact_clipboard_keysets\n"
            + "WHERE owner_user_id=@ghost OR owner_user_id=@target\n"
            + "GROUP BY owner_user_id;";
        directoryCounts.AddParam("@ghost", ghostUserId);
        directoryCounts.AddParam("@target", targetUserId);
        var ghostHasDirectory = false;
        var targetHasDirectory = false;
        await using (var reader = await directoryCounts.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                if (string.Equals(reader.GetString(0), ghostUserId, StringComparison.Ordinal))
                    ghostHasDirectory = reader.GetI64(1) > 0;
                if (string.Equals(reader.GetString(0), targetUserId, StringComparison.Ordinal))
                    targetHasDirectory = reader.GetI64(1) > 0;
            }
        }
        var bothHaveDirectories = ghostHasDirectory && targetHasDirectory;
        // The target's batches and offers are invalidated unless both accounts already had
        // directories.
        if (!bothHaveDirectories)
        {
            await Transfers.ManualContactBatchLifecycle.InvalidateOwnerAsync(
                db, tx, targetUserId, nowUtc,
                false,
                cancellationToken);
            await ContactClipboardOfferStore.InvalidateForOwnerAsync(
                db, tx, targetUserId, nowUtc, cancellationToken);
        }
        // The target's participant stays canonical when the target has a directory; otherwise the
        // ghost's participant wins, because the ghost's set moves to the target still bound to it.
        var canonicalParticipant = targetHasDirectory ? targetParticipantId : ghostParticipantId;
        var now = UtcText(nowUtc);

        if (bothHaveDirectories)
        {
            // Keep a tombstone of the ghost key set under the target, then drop the ghost key set.
            var retire = db.CreateCommand();
            retire.Transaction = tx;
            // Tombstones each ghost set under the target with epoch plus one, then deletes the
            // ghost sets, so the target keeps its own set and the ghost's can never be
            // republished.
            retire.CommandText = VellaTor.Server.Data.DbDialect.Ddl("INSERT INTO contact_clipboard_retired_keysets\n"
                + "(relay_domain, owner_user_id, participant_id, key_set_id, key_set_hash, retired_epoch, retired_at_utc)\n"
                + "SELECT relay_domain, @target, participant_id, key_set_id, key_set_hash, grant_epoch + 1, @now\n"
                + "FROM contact_clipboard_keysets\n"
                + "WHERE owner_user_id=@ghost\n"
                + "ON CONFLICT(relay_domain, participant_id, key_set_hash) DO NOTHING;\n\n"
                + "DELETE FROM contact_clipboard_keysets WHERE owner_user_id=@ghost;");
            retire.AddParam("@target", targetUserId);
            retire.AddParam("@ghost", ghostUserId);
            retire.AddParam("@now", now);
            await retire.ExecuteNonQueryAsync(cancellationToken);
            // The ghost no longer has any current set, so its device-scoped revoke scopes widen to
            // account scope.
            await MarkSignOutScopesCoveredByRekeyAsync(
                db, tx, [ghostUserId], cancellationToken);
        }
        else if (ghostHasDirectory)
        {
            // A target without its own key set adopts the ghost's; the target's stale grants go.
            var move = db.CreateCommand();
            move.Transaction = tx;
            // Only the ghost had a directory: the target's own grants are deleted and the ghost's
            // key set rows move to the target.
            move.CommandText = "DELETE FROM contact_clipboard_device_grants WHERE owner_user_id=@target;\n"
                + "UPDATE contact_clipboard_keysets SET owner_user_id=@target WHERE owner_user_id=@ghost;";
            move.AddParam("@target", targetUserId);
            move.AddParam("@ghost", ghostUserId);
            await move.ExecuteNonQueryAsync(cancellationToken);
        }

        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // Moves tombstones to the target, copies the ghost's grants under the target, skipping
        // rows that already exist, deletes the originals, and may retire the target's grants.
        cmd.CommandText = VellaTor.Server.Data.DbDialect.Ddl("UPDATE contact_clipboard_retired_keysets\n"
            + "SET owner_user_id=@target\n"
            + "WHERE owner_user_id=@ghost;\n\n"
            + "INSERT INTO contact_clipboard_device_grants\n"
            + "(relay_domain, owner_user_id, participant_id, join_request_id,\n"
            + " granting_device_id, granting_device_public_spki, granting_device_public_hash,\n"
            + " target_device_id, target_device_public_spki, target_device_public_hash,\n"
            + " grant_epoch, key_set_hash, nonce, ciphertext, envelope_digest,\n"
            + " created_at_utc, consumed_at_utc, retired_at_utc, retired_reason)\n"
            + "SELECT relay_domain, @target, participant_id, join_request_id,\n"
            + "       granting_device_id, granting_device_public_spki, granting_device_public_hash,\n"
            + "       target_device_id, target_device_public_spki, target_device_public_hash,\n"
            + "       grant_epoch, key_set_hash, nonce, ciphertext, envelope_digest,\n"
            + "       created_at_utc, consumed_at_utc,\n"
            + "       CASE WHEN @retire_ghost=1 THEN COALESCE(retired_at_utc, @now) ELSE retired_at_utc END,\n"
            + "       retired_reason\n"
            + "FROM contact_clipboard_device_grants WHERE owner_user_id=@ghost\n"
            + "ON CONFLICT DO NOTHING;\n"
            + "DELETE FROM contact_clipboard_device_grants WHERE owner_user_id=@ghost;\n"
            + "UPDATE contact_clipboard_device_grants\n"
            + "SET retired_at_utc=COALESCE(retired_at_utc, @now)\n"
            + "WHERE owner_user_id=@target AND @retire_target=1;");
        cmd.AddParam("@target", targetUserId);
        cmd.AddParam("@ghost", ghostUserId);
        cmd.AddParam("@now", now);
        // Ghost grants stay live only when the ghost alone had a directory, since their set moved
        // with them; in every other case the copies are retired at the merge time unless already
        // retired.
        cmd.AddParam("@retire_ghost", !bothHaveDirectories && ghostHasDirectory ? 0 : 1);
        // Target grants are retired only when neither account had a directory. Both: ghost grants
        // retired, target kept. Ghost only: ghost grants live, target's deleted. Target only:
        // ghost grants retired, target kept.
        cmd.AddParam("@retire_target", ghostHasDirectory || targetHasDirectory ? 0 : 1);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
        // The second field tells the caller whether the ghost set was tombstoned because both
        // accounts had one.
        return new ContactClipboardAccountMergeResult(canonicalParticipant, bothHaveDirectories);
    }

    /// <summary>Removes all Contact Clipboard state of a deleted account.</summary>
    public static async Task DeleteAccountDataAsync(
        DbConnection db,
        DbTransaction tx,
        string ownerUserId,
        CancellationToken cancellationToken = default)
    {
        // No-op when the account is already gone.
        if (!await LockAccountAuthoritiesAsync(
                db, tx, [ownerUserId], cancellationToken))
        {
            // A missing account has nothing left to delete.
            return;
        }

        // Offers are invalidated with the system clock time, since this method takes none.
        await ContactClipboardOfferStore.InvalidateForOwnerAsync(
            db, tx, ownerUserId, DateTimeOffset.UtcNow, cancellationToken);
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // All four statements run in the caller's transaction: manual transfer capabilities,
        // grants, tombstones, then key sets.
        cmd.CommandText = "DELETE FROM manual_transfer_e2e_capabilities WHERE owner_user_id=@owner;\n"
            + "DELETE FROM contact_clipboard_device_grants WHERE owner_user_id=@owner;\n"
            + "DELETE FROM contact_clipboard_retired_keysets WHERE owner_user_id=@owner;\n"
            + "DELETE FROM contact_clipboard_keysets WHERE owner_user_id=@owner;";
        cmd.AddParam("@owner", ownerUserId);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Retires every live grant of one account on one relay without a reason, which
    /// HoldsCurrentSetOnItsKeyAsync treats as eligible previous-epoch custody.
    /// </summary>
    private static async Task RetireGrantsAsync(
        DbConnection db,
        DbTransaction tx,
        string relayDomain,
        string ownerUserId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "UPDATE contact_clipboard_device_grants\n"
            + "SET retired_at_utc=COALESCE(retired_at_utc, @now)\n"
            + "WHERE relay_domain=@relay AND owner_user_id=@owner AND retired_at_utc IS NULL;";
        cmd.AddParam("@now", UtcText(nowUtc));
        cmd.AddParam("@relay", relayDomain);
        cmd.AddParam("@owner", ownerUserId);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// A tombstone counts for any owner, so a set retired under one account, for example before a
    /// merge moved it, still cannot be published again for the same relay and participant.
    /// </summary>
    private static async Task<bool> IsRetiredAsync(
        DbConnection db,
        DbTransaction tx,
        ContactClipboardDirectoryRecord current,
        byte[] candidateHash,
        CancellationToken cancellationToken)
    {
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT 1 FROM contact_clipboard_retired_keysets\n"
            + "WHERE relay_domain=@relay AND participant_id=@participant AND key_set_hash=@hash\n"
            + "LIMIT 1;";
        cmd.AddParam("@relay", current.RelayDomain);
        cmd.AddParam("@participant",
            ContactClipboardCanonical.ParticipantIdText(current.PublicKeySet.ParticipantId));
        cmd.AddParam("@hash", Convert.ToBase64String(candidateHash));
        return await cmd.ExecuteScalarAsync(cancellationToken) is not null;
    }

    /// <summary>
    /// The digest hashes a labelled canonical encoding of the transcript bytes, the epoch as an
    /// unsigned 64-bit value, the key set hash, the nonce and the ciphertext, so a change to any of
    /// them changes the digest.
    /// </summary>
    private static byte[] EnvelopeDigest(ContactClipboardDeviceGrantEnvelope envelope)
    {
        return ContactClipboardCanonical.Sha256(ContactClipboardCanonical.Encode(
            "vellator-contact-custody-carrier-v1",
            envelope.Transcript.CanonicalBytes(),
            ContactClipboardCanonical.U64(envelope.GrantEpoch),
            envelope.KeySetHash, envelope.Nonce, envelope.Ciphertext));
    }

    /// <summary>
    /// Both sets are validated first, so a malformed set throws instead of comparing equal;
    /// equality is then a constant-time hash comparison.
    /// </summary>
    private static bool SameKeySet(
        ContactClipboardPublicKeySet left,
        ContactClipboardPublicKeySet right)
    {
        left.Validate();
        right.Validate();
        return CryptographicOperations.FixedTimeEquals(left.Hash(), right.Hash());
    }

    /// <summary>
    /// True only when the text decodes to the expected bytes and is also the exact canonical base64
    /// of them; Convert.FromBase64String ignores whitespace, so "AAAA " decodes equal but fails the
    /// text comparison. Null or malformed text returns false.
    /// </summary>
    private static bool SameBase64(string? stored, byte[] expected)
    {
        try
        {
            return stored is not null &&
                CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(stored), expected) &&
                string.Equals(stored, Convert.ToBase64String(expected), StringComparison.Ordinal);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// A null record passes; a record for another participant throws InvalidDataException, which
    /// the callers in this class let propagate.
    /// </summary>
    private static void RequireOwnerBinding(
        ContactClipboardDirectoryRecord? record,
        Guid canonicalParticipant)
    {
        if (record is not null && record.PublicKeySet.ParticipantId != canonicalParticipant)
            throw new InvalidDataException("Contact Clipboard directory owner binding is invalid.");
    }

    /// <summary>
    /// Throws InvalidDataException for a value TryParseParticipant rejects, including the all-empty
    /// GUID.
    /// </summary>
    private static Guid ParseParticipant(string value)
    {
        if (!TryParseParticipant(value, out var participant))
            throw new InvalidDataException("Contact Clipboard participant identity is invalid.");
        return participant;
    }

    /// <summary>
    /// Accepts any GUID text format that Guid.TryParse reads, but refuses Guid.Empty.
    /// </summary>
    private static bool TryParseParticipant(string value, out Guid participant)
        => Guid.TryParse(value, out participant) && participant != Guid.Empty;

    /// <summary>Whether the database refused this write because it is busy: the expected benign race
    /// between two concurrent publishers for the same account.</summary>
    private static bool IsExpectedWriteConflict(DbException exception) =>
        UploadFailureClassifier.Classify(exception) == UploadFailureKind.MetadataWriteBusy;

    /// <summary>Unique-constraint refusal (SQLite constraint error or PostgreSQL 23505): a concurrent
    /// writer created the same row first.</summary>
    private static bool IsUniqueConstraintConflict(DbException exception) =>
        exception is Microsoft.Data.Sqlite.SqliteException { SqliteErrorCode: 19 } or
        Npgsql.PostgresException { SqlState: "23505" };

    /// <summary>
    /// Re-reads the owner directory after a busy mutation attempt, retrying briefly while the
    /// database stays busy, so a conflict response can carry the concurrent winner.
    /// </summary>
    private static async Task<ContactClipboardDirectoryRecord?> TryLoadOwnerAfterConflictAsync(
        string dbPath, string relayDomain, string ownerUserId, CancellationToken cancellationToken)
    {
        // Tries up to three reads: a busy database after the first waits 25 ms, after the second
        // 50 ms, and a third busy error propagates to the caller.
        for (var attempt = 0; ; attempt++)
        {
            try { return await LoadOwnerAsync(dbPath, relayDomain, ownerUserId, cancellationToken); }
            catch (DbException ex) when (IsExpectedWriteConflict(ex) && attempt < 2)
            {
                // Cancellation during the wait throws instead of retrying.
                await Task.Delay(TimeSpan.FromMilliseconds(25 * (attempt + 1)), cancellationToken);
            }
        }
    }

    /// <summary>
    /// An id is valid when it is not blank and at most 128 characters long; no other format is
    /// required.
    /// </summary>
    private static bool ValidId(string? value)
        => !string.IsNullOrWhiteSpace(value) && value.Length <= 128;

    /// <summary>
    /// Round-trip "O" text of the UTC time, ending in "Z" with seven fractional digits, the form
    /// every timestamp column here holds and ReadStoredGrantAsync parses back.
    /// </summary>
    private static string UtcText(DateTimeOffset value) =>
        value.UtcDateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
}
