/*
 * Prepares, and later consumes, a one-time authorization to swap a trusted owner device's
 * registered public key for the key in a contact-clipboard grant transcript, all inside one
 * database transaction. PrepareAsync checks the command, the owner's account authority, the grant
 * authority, the bound pending join, the caller's custody and the device's current key-set
 * holding, then returns the object or null. ValidateRecipientRegistration and ConsumeAsync must
 * later be given the same connection, transaction and matching values, or they throw
 * DBConcurrencyException. When the old and new keys are equal, a nested SameKeyGrantRecovery pins
 * one earlier active grant instead. After consumption, ValidForGrant tells whether a grant command
 * matches.
 */
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Crypto;
using VellaTor.Core.Data;
using Telemetry = VellaTor.Core.Diagnostics.Telemetry;

namespace VellaTor.Server.ContactClipboard;

internal static partial class ContactClipboardKeysetStore
{
    internal sealed partial class TrustedDeviceKeyReplacement
    {
        /// <summary>
        /// Returns null for any failed check instead of throwing. The checks run from cheap field
        /// tests, to the account lock, to row-level authority and join checks, to custody and
        /// key-set checks. The old target's registered key becomes the previous key that later
        /// registration and consumption must match.
        /// </summary>
        internal static async Task<TrustedDeviceKeyReplacement?> PrepareAsync(
            DbConnection db, DbTransaction tx, ContactClipboardGrantCommand command, CancellationToken cancellationToken)
        {
            var transcript = command.Envelope.Transcript;
            // Refuses unconfirmed codes, bad ids, a non-positive directory revision, and a caller
            // that is itself the joining device. Rejecting epochs above long.MaxValue here keeps
            // the later checked casts to long from overflowing.
            if (!command.ComparedCodeConfirmed || !ValidId(command.OwnerUserId) || !ValidId(command.CallerDeviceId) ||
                command.ExpectedDirectoryRevision <= 0 || command.Envelope.GrantEpoch > long.MaxValue ||
                string.Equals(command.CallerDeviceId, transcript.JoiningDeviceId, StringComparison.Ordinal))
                return null;
            command.Envelope.ValidateShape();
            // The owner's account authority is handled before any device or grant row is read, and
            // a false result ends preparation.
            if (!await LockAccountAuthoritiesAsync(db, tx, [command.OwnerUserId], cancellationToken))
                return null;
            var oldTarget = await LoadAuthorizedOwnerDeviceAsync(
                db, tx, command.OwnerUserId, transcript.JoiningDeviceId, cancellationToken);
            // The || chain stops at the first failure. The grant authority rows are keyed to the
            // old registered key, not the new one in the transcript.
            if (oldTarget == null || oldTarget.ParticipantId != transcript.OwnerParticipantId ||
                !await LockGrantAuthorityRowsAsync(db, tx, command, cancellationToken, oldTarget.PublicSpki) ||
                !await ValidateGrantBaseAuthorityAsync(db, tx, command, cancellationToken) ||
                !await HasBoundPendingJoinAsync(db, tx, command, cancellationToken))
                return null;

            var current = await ReadOwnerAsync(
                db, tx, transcript.RelayDomain, command.OwnerUserId, cancellationToken);
            // The caller must hold custody under the granting device key in the transcript. The
            // joining device must hold the current set under its old registered key.
            if (current == null || !await HasContactCustodyAuthorityAsync(
                db, tx, current, command.CallerDeviceId, transcript.GrantingDevicePublicSpki, false, cancellationToken) ||
                !await HoldsCurrentSetOnItsKeyAsync(
                    db, tx, current, transcript.JoiningDeviceId, oldTarget.PublicSpki, false, cancellationToken))
                return null;

            // Equal old and new keys mean no real key change. This case is only accepted if
            // exactly one earlier grant can be pinned for recovery.
            if (oldTarget.PublicSpki.AsSpan().SequenceEqual(
                transcript.JoiningDevicePublicSpki))
            {
                // Same request recovery is a distinct design path, not a key-replacement
                // capability.
                var sameKeyRecovery = await SameKeyGrantRecovery.PrepareAsync(
                    db, tx, command, cancellationToken);
                // If no prior grant can be pinned, the whole preparation fails with null rather
                // than falling back to an ordinary replacement.
                return sameKeyRecovery == null ? null :
                    new TrustedDeviceKeyReplacement(
                        db, tx, command, oldTarget.PublicSpki, sameKeyRecovery);
            }

            return new TrustedDeviceKeyReplacement(db, tx, command, oldTarget.PublicSpki, null);
        }

        /// <summary>
        /// Returns silently only when every value describes the prepared replacement: not yet
        /// consumed, same connection and transaction, same owner before and after, the joining
        /// device, not revoked, the old key matching the stored previous key, and the new key
        /// matching the transcript.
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
            // The last test ties the caller's change flag to the prepared path. For example, with
            // old and new keys differing, sameKeyRecovery is null, so deviceKeyChanged must be
            // true. On the same-key path it must be false.
            if (!consumed && Matches(db, tx, command) &&
                string.Equals(ownerUserId, command.OwnerUserId, StringComparison.Ordinal) &&
                string.Equals(previousOwnerUserId, ownerUserId, StringComparison.Ordinal) &&
                string.Equals(deviceId, command.Envelope.Transcript.JoiningDeviceId, StringComparison.Ordinal) &&
                !previouslyRevoked &&
                SameBase64(previousPublicKey, previousPublicSpki) &&
                SameBase64(newPublicKey, command.Envelope.Transcript.JoiningDevicePublicSpki) &&
                deviceKeyChanged == (sameKeyRecovery == null))
                return;
            // Any mismatch is logged and then raised as a concurrency failure, so the surrounding
            // transaction does not register a different recipient.
            Telemetry.CaptureNotice("[contact-clipboard] grant recipient changed before registration",
                "contact-clipboard-grant", "contact-clipboard-grant", "recipient-registration-changed");
            throw new DBConcurrencyException(
                "The trusted grant recipient changed before registration.");
        }

        /// <summary>
        /// True only when the transcript's join request is still pending and bearer-bound for this
        /// owner, the joining device and the exact new key.
        /// </summary>
        private static async Task<bool> HasBoundPendingJoinAsync(
            DbConnection db, DbTransaction tx, ContactClipboardGrantCommand command, CancellationToken cancellationToken)
        {
            var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText =
                "SELECT 1 FROM device_join_requests\n" +
                "WHERE id=@request AND account_user_id=@owner AND joining_device_id=@target\n" +
                "  AND joining_e2e_public_key=@public_key AND status='pending' AND bearer_bound=1;";
            // "N" formats the Guid as 32 hex digits without hyphens. This must match the text
            // stored in the id column.
            cmd.AddParam("@request", command.Envelope.Transcript.JoinRequestId.ToString("N"));
            cmd.AddParam("@owner", command.OwnerUserId);
            cmd.AddParam("@target", command.Envelope.Transcript.JoiningDeviceId);
            // The key is compared as base64 text of the raw SPKI bytes.
            cmd.AddParam("@public_key", Convert.ToBase64String(command.Envelope.Transcript.JoiningDevicePublicSpki));
            // ExecuteScalarAsync yields null when no row matches, so any returned row means the
            // join is bound.
            return await cmd.ExecuteScalarAsync(cancellationToken) != null;
        }

        /// <summary>
        /// Runs the prepare-time checks again inside the same transaction: base authority and the
        /// bound pending join are queried a second time. It then performs the one-time consumption.
        /// A second call throws because consumed is already true.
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
            if (consumed || !Matches(db, tx, command) ||
                !string.Equals(ownerUserId, command.OwnerUserId, StringComparison.Ordinal) ||
                !string.Equals(deviceId, command.Envelope.Transcript.JoiningDeviceId, StringComparison.Ordinal) ||
                !SameBase64(previousPublicKey, previousPublicSpki) ||
                !SameBase64(newPublicKey, command.Envelope.Transcript.JoiningDevicePublicSpki) ||
                !await ValidateGrantBaseAuthorityAsync(db, tx, command, cancellationToken) ||
                !await HasBoundPendingJoinAsync(db, tx, command, cancellationToken))
                throw new DBConcurrencyException("The trusted key replacement changed before registration.");
            // The same-key path retires the pinned prior grant instead. If that call throws,
            // consumed stays false.
            if (sameKeyRecovery != null)
            {
                await sameKeyRecovery.ConsumeAsync(db, tx, command, nowUtc, cancellationToken);
                consumed = true;
                return;
            }

            // Retires the active grants that target the device under its old key hash for this
            // epoch and key set. The new key's grant is not touched.
            var retire = db.CreateCommand();
            retire.Transaction = tx;
            retire.CommandText =
                "UPDATE contact_clipboard_device_grants SET retired_at_utc=@now\n" +
                "WHERE relay_domain=@relay AND owner_user_id=@owner AND target_device_id=@target\n" +
                "  AND target_device_public_hash=@old_hash AND grant_epoch=@epoch\n" +
                "  AND key_set_hash=@keyset_hash AND retired_at_utc IS NULL;";
            retire.AddParam("@now", UtcText(nowUtc));
            retire.AddParam("@relay", command.Envelope.Transcript.RelayDomain);
            retire.AddParam("@owner", ownerUserId);
            retire.AddParam("@target", deviceId);
            // Rows store a base64 SHA-256 of the previous SPKI, so the hash is recomputed from the
            // kept previous key.
            retire.AddParam("@old_hash", Convert.ToBase64String(SHA256.HashData(previousPublicSpki)));
            // The checked cast cannot overflow here, because PrepareAsync rejected epochs above
            // long.MaxValue.
            retire.AddParam("@epoch", checked((long)command.Envelope.GrantEpoch));
            retire.AddParam("@keyset_hash", Convert.ToBase64String(command.Envelope.KeySetHash));
            await retire.ExecuteNonQueryAsync(cancellationToken);
            consumed = true;
        }

        /// <summary>
        /// The connection and transaction must be the very same objects the replacement was
        /// prepared on, and the transaction must belong to that connection. The envelope is
        /// compared through its digest with a constant-time equality.
        /// </summary>
        private bool Matches(DbConnection db, DbTransaction tx, ContactClipboardGrantCommand candidate) =>
            ReferenceEquals(connection, db) && ReferenceEquals(transaction, tx) &&
            ReferenceEquals(tx.Connection, db) && candidate.ComparedCodeConfirmed &&
            string.Equals(command.OwnerUserId, candidate.OwnerUserId, StringComparison.Ordinal) &&
            string.Equals(command.CallerDeviceId, candidate.CallerDeviceId, StringComparison.Ordinal) &&
            command.ExpectedDirectoryRevision == candidate.ExpectedDirectoryRevision &&
            CryptographicOperations.FixedTimeEquals(digest, EnvelopeDigest(candidate.Envelope));

        /// <summary>
        /// Only true after ConsumeAsync has finished, and only for a command equal to the prepared
        /// one on the same connection and transaction.
        /// </summary>
        internal bool ValidForGrant(
            DbConnection db,
            DbTransaction tx,
            ContactClipboardGrantCommand candidate) => consumed && Matches(db, tx, candidate);

        /// <summary>
        /// Raised when the stored prior grant or its binding cannot be parsed or verified. This
        /// keeps such data errors apart from concurrency refusals.
        /// </summary>
        internal sealed class SameKeyRecoveryIntegrityException : Exception
        {
            public SameKeyRecoveryIntegrityException(Exception inner) :
                base("The prior same-key grant cannot be read.", inner) { }
        }

        /// <summary>
        /// Pins the single earlier active grant whose request id and envelope digest must still be
        /// found unchanged when the same-key path is consumed.
        /// </summary>
        private sealed class SameKeyGrantRecovery
        {
            private readonly Guid requestId;
            private readonly byte[] digest;

            public SameKeyGrantRecovery(Guid requestId, byte[] digest)
            {
                this.requestId = requestId;
                // ToArray stores a private copy, so later changes to the caller's array cannot
                // alter the pinned digest.
                this.digest = digest.ToArray();
            }

            internal static async Task<SameKeyGrantRecovery?> PrepareAsync(
                DbConnection db, DbTransaction tx, ContactClipboardGrantCommand command, CancellationToken cancellationToken)
            {
                var transcript = command.Envelope.Transcript;
                // Uncompleted auto grants for this device and epoch are retired first, so they no
                // longer match the retired_at_utc IS NULL filter in the lookup below. The wall
                // clock is used here because no caller time is passed in.
                await RetireUncompletedAutoGrantsAsync(
                    db, tx, transcript.RelayDomain, command.OwnerUserId, transcript.JoiningDeviceId,
                    checked((long)command.Envelope.GrantEpoch), DateTimeOffset.UtcNow, cancellationToken, false);
                var find = db.CreateCommand();
                find.Transaction = tx;
                // LIMIT 2 is enough to tell none, exactly one, or more than one active prior grant
                // apart without reading every row.
                find.CommandText =
                    "SELECT join_request_id FROM contact_clipboard_device_grants\n" +
                    "WHERE relay_domain=@relay AND owner_user_id=@owner AND participant_id=@participant\n" +
                    "  AND target_device_id=@target AND target_device_public_hash=@public_hash\n" +
                    "  AND grant_epoch=@epoch AND key_set_hash=@keyset_hash AND retired_at_utc IS NULL\n" +
                    "LIMIT 2;";
                find.AddParam("@relay", transcript.RelayDomain);
                find.AddParam("@owner", command.OwnerUserId);
                find.AddParam("@participant",
                    ContactClipboardCanonical.ParticipantIdText(transcript.OwnerParticipantId));
                find.AddParam("@target", transcript.JoiningDeviceId);
                find.AddParam("@public_hash", Convert.ToBase64String(SHA256.HashData(transcript.JoiningDevicePublicSpki)));
                find.AddParam("@epoch", checked((long)command.Envelope.GrantEpoch));
                find.AddParam("@keyset_hash", Convert.ToBase64String(command.Envelope.KeySetHash));
                Guid priorId;
                await using (var reader = await find.ExecuteReaderAsync(cancellationToken))
                {
                    if (!await reader.ReadAsync(cancellationToken))
                        return null;
                    // Refuses an id that is not 32-digit "N" text, a prior grant that is this same
                    // request, or a second matching row. Each of these makes the prior grant
                    // ambiguous.
                    if (!Guid.TryParseExact(reader.GetString(0), "N", out priorId)
                        || priorId == transcript.JoinRequestId || await reader.ReadAsync(cancellationToken))
                    {
                        Telemetry.CaptureNotice("[contact-clipboard] same-key recovery has an ambiguous prior grant",
                            "contact-clipboard-grant", "contact-clipboard-grant", "same-key-recovery-ambiguous");
                        return null;
                    }
                }

                // The pinned digest comes from the stored prior grant, not from the current
                // command's envelope.
                var prior = await ReadBoundGrantAsync(db, tx, command, priorId, cancellationToken);
                if (prior != null)
                    return new SameKeyGrantRecovery(priorId, prior.EnvelopeDigest);
                Telemetry.CaptureNotice("[contact-clipboard] same-key recovery prior grant binding is unavailable",
                    "contact-clipboard-grant", "contact-clipboard-grant", "same-key-recovery-binding-refused");
                return null;
            }

            /// <summary>
            /// Turns format, cryptographic and invalid-data failures during the read into
            /// SameKeyRecoveryIntegrityException. Other exceptions pass through unchanged.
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
                catch (Exception ex) when (ex is FormatException
                                             or CryptographicException
                                             or InvalidDataException)
                {
                    throw new SameKeyRecoveryIntegrityException(ex);
                }
            }

            private static async Task<ContactClipboardStoredGrant?> ReadBoundGrantCoreAsync(
                DbConnection db,
                DbTransaction tx,
                ContactClipboardGrantCommand command,
                Guid priorId,
                CancellationToken cancellationToken)
            {
                var transcript = command.Envelope.Transcript;
                // A still-pending prior request keeps the single-request repair path. Once its
                // exact approval has been consumed, retry recovery may proceed only from a durable
                // grant+exact-device source; the join row and bearer keep their lifecycle truth.
                var approved = await LoadApprovedTargetAsync(
                    db, tx, command.OwnerUserId, transcript.JoiningDeviceId, priorId, cancellationToken);
                // In the approved branch, the prior request's previous and requested keys must
                // both equal the transcript key, confirming it was itself a same-key approval.
                if (approved is { } value)
                {
                    if (value.ParticipantId != transcript.OwnerParticipantId ||
                        !SameBase64(value.PreviousPublicSpki, transcript.JoiningDevicePublicSpki) ||
                        !SameBase64(value.RequestedPublicSpki, transcript.JoiningDevicePublicSpki))
                        return null;
                }
                else
                {
                    // With no approved target, the prior grant must be a completed auto grant, and
                    // the device must currently be registered under exactly the transcript key.
                    var retired = await IsCompletedAutoGrantAsync(
                        db, tx, transcript.RelayDomain, command.OwnerUserId, transcript.JoiningDeviceId, priorId, cancellationToken);
                    if (!retired)
                        return null;
                    var registered = await LoadAuthorizedOwnerDeviceAsync(
                        db, tx, command.OwnerUserId, transcript.JoiningDeviceId, cancellationToken);
                    if (registered is not { } exact || exact.ParticipantId != transcript.OwnerParticipantId ||
                        !exact.PublicSpki.AsSpan().SequenceEqual(transcript.JoiningDevicePublicSpki))
                        return null;
                }
                // The stored grant is returned only when its participant, device, key, epoch and
                // key-set hash all match the current command. Otherwise the result is null.
                var stored = await ReadStoredGrantAsync(
                    db, tx, transcript.RelayDomain, command.OwnerUserId, priorId, cancellationToken);
                return stored is { } &&
                    stored.Envelope.Transcript.OwnerParticipantId == transcript.OwnerParticipantId &&
                    string.Equals(stored.Envelope.Transcript.JoiningDeviceId, transcript.JoiningDeviceId, StringComparison.Ordinal) &&
                    stored.Envelope.Transcript.JoiningDevicePublicSpki
                        .AsSpan().SequenceEqual(transcript.JoiningDevicePublicSpki) &&
                    stored.Envelope.GrantEpoch == command.Envelope.GrantEpoch &&
                    CryptographicOperations.FixedTimeEquals(
                        stored.Envelope.KeySetHash, command.Envelope.KeySetHash)
                        ? stored
                        : null;
            }

            /// <summary>
            /// Repeats the custody check and re-reads the pinned grant, so a change since
            /// PrepareAsync is refused instead of consumed.
            /// </summary>
            internal async Task ConsumeAsync(DbConnection db, DbTransaction tx,
                ContactClipboardGrantCommand command, DateTimeOffset nowUtc, CancellationToken cancellationToken)
            {
                var owner = await ReadOwnerAsync(db, tx, command.Envelope.Transcript.RelayDomain, command.OwnerUserId, cancellationToken);
                if (owner == null || !await HasContactCustodyAuthorityAsync(db, tx, owner,
                        command.CallerDeviceId, command.Envelope.Transcript.GrantingDevicePublicSpki, false, cancellationToken))
                    Refuse();
                var current = await ReadBoundGrantAsync(db, tx, command, requestId, cancellationToken);
                // The re-read digest must equal the pinned one; a different digest means the prior
                // grant was rewritten.
                if (current == null || !CryptographicOperations.FixedTimeEquals(digest, current.EnvelopeDigest))
                    Refuse();
                var transcript = command.Envelope.Transcript;
                var retire = db.CreateCommand();
                retire.Transaction = tx;
                retire.CommandText =
                    "UPDATE contact_clipboard_device_grants SET retired_at_utc=@now\n" +
                    "WHERE relay_domain=@relay AND owner_user_id=@owner AND participant_id=@participant\n" +
                    "  AND join_request_id=@request AND envelope_digest=@digest AND target_device_id=@target\n" +
                    "  AND target_device_public_spki=@public AND target_device_public_hash=@public_hash\n" +
                    "  AND grant_epoch=@epoch AND key_set_hash=@keyset_hash AND retired_at_utc IS NULL;";
                retire.AddParam("@now", UtcText(nowUtc));
                retire.AddParam("@relay", transcript.RelayDomain);
                retire.AddParam("@owner", command.OwnerUserId);
                retire.AddParam("@participant", ContactClipboardCanonical.ParticipantIdText(transcript.OwnerParticipantId));
                retire.AddParam("@request", requestId.ToString("N"));
                retire.AddParam("@digest", Convert.ToBase64String(digest));
                retire.AddParam("@target", transcript.JoiningDeviceId);
                retire.AddParam("@public", Convert.ToBase64String(transcript.JoiningDevicePublicSpki));
                retire.AddParam("@public_hash", Convert.ToBase64String(SHA256.HashData(transcript.JoiningDevicePublicSpki)));
                retire.AddParam("@epoch", checked((long)command.Envelope.GrantEpoch));
                retire.AddParam("@keyset_hash", Convert.ToBase64String(command.Envelope.KeySetHash));
                // Exactly one row must be retired; zero or several rows mean the pinned grant
                // changed, and the method refuses.
                if (await retire.ExecuteNonQueryAsync(cancellationToken) != 1) Refuse();
            }

            /// <summary>
            /// Logs a notice and throws DBConcurrencyException, so every same-key consumption
            /// failure surfaces the same way.
            /// </summary>
            private static void Refuse()
            {
                Telemetry.CaptureNotice("[contact-clipboard] prior same-key grant changed before recovery",
                    "contact-clipboard-grant", "contact-clipboard-grant", "same-key-recovery-changed");
                throw new DBConcurrencyException(
                    "The prior same-key grant changed before recovery.");
            }
        }
    }

    /// <summary>
    /// Holds an optional refusal text and an optional availability time, which defaults to null
    /// when not given.
    /// </summary>
    private readonly record struct OrphanRekeyCheck(string? Refusal, DateTimeOffset? AvailableAtUtc = null);
}
