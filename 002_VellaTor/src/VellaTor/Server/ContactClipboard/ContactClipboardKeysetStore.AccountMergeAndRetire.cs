/*
 * Merges one account's Contact Clipboard key-set directory, retired key-set history and device
 * grants into another account inside a caller-supplied transaction, and deletes all of an
 * account's such rows when the account is removed. Both public paths first lock the account
 * authorities and invalidate Clipboard offers before rewriting rows with multi-statement commands,
 * so everything commits or rolls back with the caller's transaction. The private helpers compare
 * key sets and stored keys in constant time, check retirement and active grants, verify a device's
 * registered key, classify database conflicts and retry a load under write contention.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Npgsql;
using VellaTor.Core.Crypto;
using VellaTor.Core.Data;
using VellaTor.Server.Data;
using VellaTor.Server.Transfers;

namespace VellaTor.Server.ContactClipboard;

internal static partial class ContactClipboardKeysetStore
{
    /// <summary>
    /// Has four outcomes, chosen by which accounts own key-set rows. If both do, the ghost
    /// directory is archived and its grants retired. If only the ghost does, that directory moves
    /// to the target. If only the target does, ghost grants move across retired. If neither does,
    /// both sides' grants end up retired. The result carries the participant id that now owns the
    /// merged directory and whether an archive happened.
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
        // Both user ids are locked before any row is read; a failed lock throws so the caller's
        // transaction is abandoned instead of merging against a missing account.
        var locked = await LockAccountAuthoritiesAsync(
            db,
            tx,
            [ghostUserId, targetUserId],
            cancellationToken);
        if (!locked)
            throw new DBConcurrencyException("The account merge authority disappeared before it could be locked.");
        await ObserveMutationAsync("merge_authorities_locked", cancellationToken);

        // Invalidate the ghost account's contact batches and Clipboard offers
        // within the merge transaction.
        await ManualContactBatchLifecycle.InvalidateOwnerAsync(
            db, tx, ghostUserId, nowUtc,
            cancelActiveOffersWithoutReceiver: false,
            cancellationToken);
        await ContactClipboardOfferStore.InvalidateForOwnerAsync(db, tx, ghostUserId, nowUtc, cancellationToken);

        // An owner with no key-set rows yields no group, so its flag keeps its false default.
        var ownerCatalogCommand = db.CreateCommand();
        ownerCatalogCommand.Transaction = tx;
        ownerCatalogCommand.CommandText = """
SELECT owner_user_id, COUNT(*)
FROM contact_clipboard_keysets
WHERE owner_user_id=@ghost OR owner_user_id=@target
GROUP BY owner_user_id;
""";
        ownerCatalogCommand.AddParam("@ghost", ghostUserId);
        ownerCatalogCommand.AddParam("@target", targetUserId);
        var ghostHasDirectory = false;
        var targetHasDirectory = false;
        await using (var reader = await ownerCatalogCommand.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                var owner = reader.GetString(0);
                var hasDirectory = reader.GetI64(1) > 0;
                if (string.Equals(owner, ghostUserId, StringComparison.Ordinal))
                    ghostHasDirectory = hasDirectory;
                if (string.Equals(owner, targetUserId, StringComparison.Ordinal))
                    targetHasDirectory = hasDirectory;
            }
        }
        var bothHaveDirectories = ghostHasDirectory && targetHasDirectory;
        // In every case except both-have-directories, the target's batches and offers are
        // invalidated as well as the ghost's.
        if (!bothHaveDirectories)
        {
            await ManualContactBatchLifecycle.InvalidateOwnerAsync(
                db, tx, targetUserId, nowUtc,
                cancelActiveOffersWithoutReceiver: false,
                cancellationToken);
            await ContactClipboardOfferStore.InvalidateForOwnerAsync(
                db, tx, targetUserId, nowUtc, cancellationToken);
        }
        // The target's participant wins whenever the target has a directory; otherwise the ghost's
        // participant is kept, which matches the ghost-only branch moving the ghost directory to
        // the target.
        var canonicalParticipant = targetHasDirectory ? targetParticipantId : ghostParticipantId;
        // One timestamp text is shared by every statement below, so all rows stamped by this merge
        // carry the same time.
        var now = UtcText(nowUtc);

        if (bothHaveDirectories)
        {
            var archiveCommand = db.CreateCommand();
            archiveCommand.Transaction = tx;
            // Ghost key sets are recorded as retired under the target owner at grant_epoch + 1, so
            // a ghost set at epoch 3 is archived as retired at epoch 4. A hash already retired for
            // that relay and participant keeps its existing row. The ghost rows are then deleted.
            archiveCommand.CommandText = DbDialect.Ddl("""
INSERT INTO contact_clipboard_retired_keysets
(relay_domain, owner_user_id, participant_id, key_set_id, key_set_hash, retired_epoch, retired_at_utc)
SELECT relay_domain, @target, participant_id, key_set_id, key_set_hash, grant_epoch + 1, @now
FROM contact_clipboard_keysets
WHERE owner_user_id=@ghost
ON CONFLICT(relay_domain, participant_id, key_set_hash) DO NOTHING;

DELETE FROM contact_clipboard_keysets WHERE owner_user_id=@ghost;
""");
            archiveCommand.AddParam("@target", targetUserId);
            archiveCommand.AddParam("@ghost", ghostUserId);
            archiveCommand.AddParam("@now", now);
            await archiveCommand.ExecuteNonQueryAsync(cancellationToken);
            await MarkSignOutScopesCoveredByRekeyAsync(db, tx, [ghostUserId], cancellationToken);
        }
        else if (ghostHasDirectory)
        {
            // Only the ghost has a directory: drop the target's grants and move
            // the ghost directory to the surviving account.
            var moveDirectoryCommand = db.CreateCommand();
            moveDirectoryCommand.Transaction = tx;
            // Target grants are deleted before the directory moves, so no grant issued for the
            // target's own participant sits beside the moved directory.
            moveDirectoryCommand.CommandText = """
DELETE FROM contact_clipboard_device_grants WHERE owner_user_id=@target;
UPDATE contact_clipboard_keysets SET owner_user_id=@target WHERE owner_user_id=@ghost;
""";
            moveDirectoryCommand.AddParam("@target", targetUserId);
            moveDirectoryCommand.AddParam("@ghost", ghostUserId);
            await moveDirectoryCommand.ExecuteNonQueryAsync(cancellationToken);
        }

        var moveHistoryCommand = db.CreateCommand();
        moveHistoryCommand.Transaction = tx;
        // Runs in every case: retired history is reassigned to the target, then ghost grants are
        // copied with the target as owner. Rows that hit a conflict are skipped, yet the following
        // DELETE removes every ghost grant, including skipped ones. Target grants are stamped
        // retired only when @retire_target is 1; already retired rows keep their earlier time.
        moveHistoryCommand.CommandText = DbDialect.Ddl("""
UPDATE contact_clipboard_retired_keysets
SET owner_user_id=@target
WHERE owner_user_id=@ghost;

INSERT INTO contact_clipboard_device_grants
(relay_domain, owner_user_id, participant_id, join_request_id,
 granting_device_id, granting_device_public_spki, granting_device_public_hash,
 target_device_id, target_device_public_spki, target_device_public_hash,
 grant_epoch, key_set_hash, nonce, ciphertext, envelope_digest,
 created_at_utc, consumed_at_utc, completed_at_utc, retired_at_utc, retired_reason)
SELECT relay_domain, @target, participant_id, join_request_id,
       granting_device_id, granting_device_public_spki, granting_device_public_hash,
       target_device_id, target_device_public_spki, target_device_public_hash,
       grant_epoch, key_set_hash, nonce, ciphertext, envelope_digest,
       created_at_utc, consumed_at_utc, completed_at_utc,
       CASE WHEN @retire_ghost=1 THEN COALESCE(retired_at_utc, @now) ELSE retired_at_utc END,
       retired_reason
FROM contact_clipboard_device_grants WHERE owner_user_id=@ghost
ON CONFLICT DO NOTHING;
DELETE FROM contact_clipboard_device_grants WHERE owner_user_id=@ghost;
UPDATE contact_clipboard_device_grants
SET retired_at_utc=COALESCE(retired_at_utc, @now)
WHERE owner_user_id=@target AND @retire_target=1;
""");
        moveHistoryCommand.AddParam("@target", targetUserId);
        moveHistoryCommand.AddParam("@ghost", ghostUserId);
        moveHistoryCommand.AddParam("@now", now);
        // Is 0 only in the ghost-only case, where the copied grants belong to the directory that
        // just moved and must stay usable.
        moveHistoryCommand.AddParam("@retire_ghost", bothHaveDirectories || !ghostHasDirectory ? 1 : 0);
        // Is 1 only when neither account had a directory.
        moveHistoryCommand.AddParam("@retire_target", ghostHasDirectory || targetHasDirectory ? 0 : 1);
        await moveHistoryCommand.ExecuteNonQueryAsync(cancellationToken);
        return new ContactClipboardAccountMergeResult(
            canonicalParticipant,
            bothHaveDirectories);
    }

    /// <summary>
    /// Unlike a merge, a failed lock here returns quietly without deleting anything.
    /// </summary>
    public static async Task DeleteAccountDataAsync(
        DbConnection db,
        DbTransaction tx,
        string ownerUserId,
        CancellationToken cancellationToken = default)
    {
        // Nothing is deleted when the account authority cannot be locked.
        if (!await LockAccountAuthoritiesAsync(
                db, tx, [ownerUserId], cancellationToken))
            return;

        // No time is passed in, so offers are invalidated at the current wall-clock time.
        await ContactClipboardOfferStore.InvalidateForOwnerAsync(
            db, tx, ownerUserId, DateTimeOffset.UtcNow, cancellationToken);

        // Delete the remaining capabilities, grants and key sets in one
        // statement set within the account-deletion transaction.
        var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = """
DELETE FROM manual_transfer_e2e_capabilities WHERE owner_user_id=@owner;
DELETE FROM contact_clipboard_device_grants WHERE owner_user_id=@owner;
DELETE FROM contact_clipboard_retired_keysets WHERE owner_user_id=@owner;
DELETE FROM contact_clipboard_keysets WHERE owner_user_id=@owner;
""";
        command.AddParam("@owner", ownerUserId);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Only unretired grants for the relay and owner are stamped, so grants retired earlier keep
    /// their original retirement time.
    /// </summary>
    private static async Task RetireGrantsAsync(
        DbConnection db,
        DbTransaction tx,
        string relayDomain,
        string ownerUserId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText =
            """
UPDATE contact_clipboard_device_grants
SET retired_at_utc=COALESCE(retired_at_utc, @now)
WHERE relay_domain=@relay AND owner_user_id=@owner AND retired_at_utc IS NULL;
""";
        command.AddParam("@now", UtcText(nowUtc));
        command.AddParam("@relay", relayDomain);
        command.AddParam("@owner", ownerUserId);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// The lookup is not filtered by owner: a hash archived for this relay and participant under
    /// any account counts as retired. The hash is matched as Base64 text, the same form the archive
    /// rows hold.
    /// </summary>
    private static async Task<bool> IsRetiredAsync(
        DbConnection db,
        DbTransaction tx,
        ContactClipboardDirectoryRecord current,
        byte[] candidateHash,
        CancellationToken cancellationToken)
    {
        var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText =
            """
SELECT 1 FROM contact_clipboard_retired_keysets
WHERE relay_domain=@relay AND participant_id=@participant AND key_set_hash=@hash
LIMIT 1;
""";
        command.AddParam("@relay", current.RelayDomain);
        command.AddParam("@participant", ContactClipboardCanonical.ParticipantIdText(current.PublicKeySet.ParticipantId));
        command.AddParam("@hash", Convert.ToBase64String(candidateHash));
        return await command.ExecuteScalarAsync(cancellationToken) is not null;
    }

    /// <summary>
    /// The digest is a SHA-256 over a canonical encoding that starts with a fixed label and then
    /// binds the transcript, the epoch as an unsigned 64-bit value, the key-set hash, the nonce and
    /// the ciphertext. Changing any one of them changes the digest.
    /// </summary>
    private static byte[] EnvelopeDigest(ContactClipboardDeviceGrantEnvelope envelope)
    {
        return ContactClipboardCanonical.Sha256(ContactClipboardCanonical.Encode(
            "vellator-contact-custody-carrier-v1",
            envelope.Transcript.CanonicalBytes(),
            ContactClipboardCanonical.U64(envelope.GrantEpoch),
            envelope.KeySetHash,
            envelope.Nonce,
            envelope.Ciphertext));
    }

    /// <summary>
    /// Validate runs on both sides before hashing, so a malformed key set can throw instead of
    /// comparing unequal; FixedTimeEquals returns false when the hash lengths differ.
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
    /// Needs both equal decoded bytes and an exact ordinal match with the canonical Base64 of the
    /// expected bytes, so stored text that decodes to the same bytes but is written differently
    /// still fails. Null or malformed text returns false.
    /// </summary>
    private static bool SameBase64(string? stored, byte[] expected)
    {
        try
        {
            return stored is not null
                && CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(stored), expected)
                && string.Equals(stored, Convert.ToBase64String(expected), StringComparison.Ordinal);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// A null record passes; only a loaded record bound to a different participant fails.
    /// </summary>
    private static void RequireOwnerBinding(
        ContactClipboardDirectoryRecord? record,
        Guid canonicalParticipant)
    {
        if (record is not null && record.PublicKeySet.ParticipantId != canonicalParticipant)
            throw new InvalidDataException("Contact Clipboard directory owner binding is invalid.");
    }

    private static Guid ParseParticipant(string value)
    {
        if (!TryParseParticipant(value, out var participant)) throw new InvalidDataException("Contact Clipboard participant identity is invalid.");
        return participant;
    }

    /// <summary>
    /// Guid.Empty is refused even though it parses, so an all-zero participant id never counts as
    /// valid.
    /// </summary>
    private static bool TryParseParticipant(string value, out Guid participant)
    {
        return Guid.TryParse(value, out participant) && participant != Guid.Empty;
    }

    private static bool IsExpectedWriteConflict(DbException exception)
    {
        return UploadFailureClassifier.Classify(exception) == UploadFailureKind.MetadataWriteBusy;
    }

    /// <summary>
    /// Error code 19 is SQLite's general constraint result, so on SQLite any constraint failure
    /// qualifies, while PostgreSQL needs the unique-violation state.
    /// </summary>
    private static bool IsUniqueConstraintConflict(DbException exception)
        => exception is SqliteException { SqliteErrorCode: 19 }
            or PostgresException { SqlState: PostgresErrorCodes.UniqueViolation };

    /// <summary>
    /// Loads through its own connection from dbPath, not the caller's transaction. A busy-write
    /// failure is retried after 25 ms and then 50 ms; the third failure, or any other database
    /// error, propagates, so there are at most three loads.
    /// </summary>
    private static async Task<ContactClipboardDirectoryRecord> TryLoadOwnerAfterConflictAsync(
        string dbPath,
        string relayDomain,
        string ownerUserId,
        CancellationToken cancellationToken)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return await LoadOwnerAsync(dbPath, relayDomain, ownerUserId, cancellationToken);
            }
            catch (DbException exception) when (IsExpectedWriteConflict(exception) && attempt < 2)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(25 * (attempt + 1)), cancellationToken);
            }
        }
    }

    private static async Task<bool> IsProvenRegisteredOwnerDeviceAsync(
        DbConnection db,
        DbTransaction tx,
        string ownerUserId,
        string deviceId,
        byte[] currentDevicePublicSpki,
        CancellationToken cancellationToken)
    {
        // A device that still owes a custody proof is never treated as proven, whatever key it has
        // registered.
        if (await DeviceCustodyProof.IsRequiredAsync(db, tx, ownerUserId, deviceId, cancellationToken))
            return false;

        var command = db.CreateCommand();
        command.Transaction = tx;
        // The device must belong to the owner, be unrevoked, not be a server agent, and have a
        // registered E2E key with a revision above zero; no matching row gives null, which
        // SameBase64 turns into false.
        command.CommandText =
            """
SELECT e2e_public_key
FROM devices
WHERE id=@device AND user_id=@owner AND revoked_at_utc IS NULL
  AND COALESCE(is_server_agent, 0)=0 AND e2e_public_key IS NOT NULL
  AND e2e_public_key_revision>0
LIMIT 1;
""";
        command.AddParam("@device", deviceId);
        command.AddParam("@owner", ownerUserId);
        var stored = await command.ExecuteScalarAsync(cancellationToken) as string;
        return SameBase64(stored, currentDevicePublicSpki);
    }

    private static async Task<bool> HasActiveMatchingGrantAsync(
        DbConnection db,
        DbTransaction tx,
        ContactClipboardDirectoryRecord current,
        string deviceId,
        byte[] currentDevicePublicSpki,
        CancellationToken cancellationToken)
    {
        // Every identity column must match the current directory, and the row must be unretired.
        // Those columns are relay, owner, participant, device, the SHA-256 of the device key in
        // Base64, the epoch and the key-set hash.
        var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText =
            """
SELECT 1
FROM contact_clipboard_device_grants
WHERE relay_domain=@relay AND owner_user_id=@owner AND participant_id=@participant
  AND target_device_id=@device AND target_device_public_hash=@device_public_hash
  AND grant_epoch=@epoch AND key_set_hash=@keyset_hash
  AND retired_at_utc IS NULL
LIMIT 1;
""";
        command.AddParam("@relay", current.RelayDomain);
        command.AddParam("@owner", current.OwnerUserId);
        command.AddParam("@participant", ContactClipboardCanonical.ParticipantIdText(current.PublicKeySet.ParticipantId));
        command.AddParam("@device", deviceId);
        command.AddParam("@device_public_hash", Convert.ToBase64String(SHA256.HashData(currentDevicePublicSpki)));
        command.AddParam("@epoch", current.GrantEpoch);
        command.AddParam("@keyset_hash", Convert.ToBase64String(current.PublicKeySet.Hash()));
        return await command.ExecuteScalarAsync(cancellationToken) is not null;
    }

    /// <summary>
    /// The length limit counts UTF-16 chars, and an all-whitespace value is rejected like null.
    /// </summary>
    private static bool ValidId(string? value)
        => !string.IsNullOrWhiteSpace(value) && value.Length <= 128;

    /// <summary>
    /// The "O" format of a UTC DateTime is fixed width with seven fractional digits and a Z suffix,
    /// so stored timestamps also sort correctly as text.
    /// </summary>
    private static string UtcText(DateTimeOffset value)
        => value.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);

    internal sealed partial class TrustedDeviceKeyReplacement
    {
        private readonly DbConnection connection;
        private readonly DbTransaction transaction;
        private readonly ContactClipboardGrantCommand command;
        /// <summary>
        /// Computed once at construction from the command's envelope, using the same canonical
        /// digest as stored grants.
        /// </summary>
        private readonly byte[] digest;
        private readonly byte[] previousPublicSpki;
        private readonly SameKeyGrantRecovery? sameKeyRecovery;
        private bool consumed;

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
            // Copied so later changes to the caller's array cannot alter the key this instance
            // holds.
            this.previousPublicSpki = previousPublicSpki.ToArray();
            this.sameKeyRecovery = sameKeyRecovery;
            digest = EnvelopeDigest(command.Envelope);
        }
    }
}
