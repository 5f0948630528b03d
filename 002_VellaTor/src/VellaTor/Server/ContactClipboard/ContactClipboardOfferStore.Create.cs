/*
 * Runs a contact clipboard offer from creation through its pending life, with offer rows in
 * contact_clipboard_offers and writer claims in contact_clipboard_offer_deletions. The upload runs
 * in this order: BeginCreateAsync, then AcquireStagingWriteAsync for a token, then
 * BindStagingSessionAsync once the storage upload starts. It ends with FinalizeCreateAsync or,
 * after an aborted upload, MarkStagingFailedAsync and a fresh acquire. Each public method opens
 * its own connection from dbPath and normalizes the relay origin before any query. Writes are
 * guarded by the stored revision or by the writer token, so a stale or concurrent caller gets
 * Conflict and its change is not applied.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using VellaTor.Core.Crypto;
using VellaTor.Core.Data;

namespace VellaTor.Server.ContactClipboard;

/// <summary>
/// Creating an offer and the sender's and recipient's moves on a pending one. An offer is born
/// "staging" with its blob name; the upload of its payload is guarded by a writer token kept on
/// the blob's deletion obligation (<c>contact_clipboard_offer_deletions</c>), so the sweep never
/// deletes a blob under an active writer and a write that is given up leaves its obligation
/// behind. Finalizing turns the offer "pending" and drops the writer's obligation: from then on
/// the offer row itself protects the payload until the offer ends. Binary columns hold standard
/// Base64, like the key set hashes of <c>contact_clipboard_keysets</c>.
/// </summary>
internal static partial class ContactClipboardOfferStore
{
    /// <summary>How long a staging writer holds its blob before another request may take it over.</summary>
    internal static readonly TimeSpan StagingWriterLease = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The order of these columns is the ordinal order ReadOffer reads, 0 to 34. Adding, removing
    /// or moving a column here means changing ReadOffer's positions in step, or fields would be
    /// read from the wrong column.
    /// </summary>
    private const string OfferColumns =
        "relay_domain, offer_id, sender_user_id, sender_participant_id, recipient_user_id, "
        + "recipient_participant_id, sender_key_set_hash, recipient_key_set_hash, created_at_unix_ms, "
        + "expires_at_unix_ms, format, bundle_length, ephemeral_public_key, content_nonce, content_digest, "
        + "wrap_nonce, wrapped_key, sender_signature, envelope_digest, blob_name, ciphertext_length, state, "
        + "revision, claim_device_id, claim_attempt_id, claim_token_hash, claimed_at_unix_ms, "
        + "claim_deadline_unix_ms, receipt_applied_at_unix_ms, receipt_signature, terminal_at_utc, "
        + "payload_deleted_at_utc, created_at_utc, updated_at_utc, receipt_applied_format";

    /// <summary>
    /// Whether the calling device may send as <paramref name="senderParticipantId"/> with the key
    /// set <paramref name="senderKeySetHash"/>: that set is the account's current one on this relay
    /// and the device holds custody of it.
    /// </summary>
    internal static async Task<bool> HasCurrentSenderCustodyAsync(
        string dbPath,
        string relayDomain,
        string userId,
        string deviceId,
        Guid senderParticipantId,
        byte[] senderKeySetHash,
        CancellationToken cancellationToken)
    {
        // The relay is normalized once and used for every query, so differently written origins
        // for the same relay match the same rows.
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        await using (var db = ServerDb.Create(dbPath))
        {
            await db.OpenAsync(cancellationToken);
            // The key set check runs first and returns early, so custody is never read for a
            // participant or hash that is not current.
            if (!await IsCurrentKeySetAsync(db, null, relay, userId, senderParticipantId, senderKeySetHash, cancellationToken))
                return false;
        }
        // The key set connection has already been disposed here; custody is read through dbPath on
        // its own, after the key set check.
        return await ReadCallerCustodyAsync(dbPath, relay, userId, deviceId, cancellationToken)
            == ContactClipboardCallerCustody.Granted;
    }

    /// <summary>The offer with this id on this relay when <paramref name="userId"/> sent it; otherwise null.</summary>
    internal static async Task<ContactClipboardOfferRecord?> LoadOwnedOfferAsync(
        string dbPath,
        string relayDomain,
        string userId,
        Guid offerId,
        CancellationToken cancellationToken)
    {
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        var offer = await LoadOfferAsync(db, null, relay, offerId, cancellationToken);
        // An offer sent by another account yields null exactly like a missing one, so the caller
        // cannot tell the two apart.
        return offer is not null && string.Equals(offer.SenderUserId, userId, StringComparison.Ordinal)
            ? offer : null;
    }

    /// <summary>
    /// Records a new offer as "staging" under <paramref name="blobName"/>. A replay of the same
    /// envelope answers AlreadyPresent while it still stages and Unchanged once it moved on;
    /// another envelope under the same id is a Conflict. The sender must send from its current key
    /// set with custody on this device, the recipient must be a mutual contact whose current key
    /// set the envelope names, and a seven-day (v2) envelope needs a recipient device that reads v2.
    /// </summary>
    internal static async Task<ContactClipboardOfferResult> BeginCreateAsync(
        string dbPath,
        string relayDomain,
        string userId,
        string deviceId,
        ContactClipboardSealedEnvelope envelope,
        string blobName,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        var header = envelope.Header;
        // The digest is computed once; it is both compared with a stored offer on replay and
        // stored as envelope_digest on insert.
        var digest = envelope.Digest();
        // Custody is read first, on its own connection: its reads run outside any transaction.
        var holdsCustody = await ReadCallerCustodyAsync(dbPath, relay, userId, deviceId, cancellationToken)
            == ContactClipboardCallerCustody.Granted;
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        await using var tx = await db.BeginTransactionAsync(cancellationToken);
        // The existing-offer check comes before the relay, expiry and key checks, so an exact
        // replay still answers AlreadyPresent or Unchanged after the offer has expired or the
        // sender's key set has changed.
        var existing = await LoadOfferAsync(db, tx, relay, header.OfferId, cancellationToken);
        if (existing is not null)
        {
            // A different sender under the same offer id, or a different envelope from the same
            // sender, is a Conflict. The digests are compared in fixed time.
            if (!string.Equals(existing.SenderUserId, userId, StringComparison.Ordinal) ||
                !CryptographicOperations.FixedTimeEquals(existing.EnvelopeDigest, digest))
            {
                // On this and the later early returns nothing has been written, and the
                // transaction is disposed without a commit.
                return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Conflict, null!);
            }
            return new ContactClipboardOfferResult(
                string.Equals(existing.State, ContactClipboardOfferStates.Staging, StringComparison.Ordinal)
                    ? ContactClipboardOfferMutation.AlreadyPresent
                    : ContactClipboardOfferMutation.Unchanged,
                existing);
        }
        // The envelope must name the normalized relay it is sent to; an envelope addressed to
        // another relay counts as a key problem, not a missing one.
        if (!string.Equals(header.RelayDomain, relay, StringComparison.Ordinal))
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.KeyInvalid, null!);
        // Equality already counts as expired: with an expiry of 5000 ms and a current time of 5000
        // ms the offer is refused.
        if (header.ExpiresAtUnixMs <= (ulong)nowUtc.ToUnixTimeMilliseconds())
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Expired, null!);
        // The sender's participant id and key set hash in the header must match the account's one
        // current key set on this relay.
        if (!await IsCurrentKeySetAsync(db, tx, relay, userId, header.SenderParticipantId, header.SenderKeySetHash, cancellationToken))
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.KeyInvalid, null!);
        // Custody was read before the transaction began; it is only acted on here, after the key
        // checks, so a stale key set answers KeyInvalid before Unauthorized.
        if (!holdsCustody)
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Unauthorized, null!);

        string? recipientUserId;
        string? recipientHash;
        string? recipientState;
        // The recipient is looked up by participant id through two active relationship rows, one
        // in each direction, so only a mutual contact of the sender is found. No key set state
        // filter is applied here, so a retired set is still found and rejected below.
        await using (var recipient = db.Command(tx,
            """
            SELECT k.owner_user_id, k.key_set_hash, k.state
            FROM contact_clipboard_keysets k
            JOIN contact_relationships mine
              ON mine.owner_user_id = @sender AND mine.contact_user_id = k.owner_user_id AND mine.status = 'active'
            JOIN contact_relationships theirs
              ON theirs.owner_user_id = k.owner_user_id AND theirs.contact_user_id = @sender AND theirs.status = 'active'
            WHERE k.relay_domain = @relay AND k.participant_id = @participant
            LIMIT 1;
            """,
            ("@sender", userId), ("@relay", relay),
            ("@participant", ContactClipboardCanonical.ParticipantIdText(header.RecipientParticipantId))))
        await using (var reader = await recipient.ExecuteReaderAsync(cancellationToken))
        {
            // No row means the participant is unknown on this relay or is not a mutual active
            // contact; both answer NotFound.
            if (!await reader.ReadAsync(cancellationToken))
                return new ContactClipboardOfferResult(ContactClipboardOfferMutation.NotFound, null!);
            recipientUserId = reader.GetString(0);
            recipientHash = reader.GetString(1);
            recipientState = reader.GetString(2);
        }
        // A recipient key set that is no longer current, or whose stored Base64 hash differs from
        // the envelope's, answers KeyInvalid. For example, an envelope sealed to a set the
        // recipient has since replaced is refused here.
        if (!string.Equals(recipientState, "current", StringComparison.Ordinal) ||
            !string.Equals(recipientHash, Convert.ToBase64String(header.RecipientKeySetHash), StringComparison.Ordinal))
        {
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.KeyInvalid, null!);
        }
        // Only version 2 envelopes need this check; other versions skip the device query entirely.
        if (header.EnvelopeVersion == 2)
        {
            // One non-revoked recipient device with the v2 flag is enough; the query does not care
            // which device.
            await using var v2 = db.Command(tx,
                """
                SELECT 1 FROM devices
                WHERE user_id = @recipient AND revoked_at_utc IS NULL AND contact_clipboard_v2_supported = 1
                LIMIT 1;
                """,
                ("@recipient", recipientUserId));
            // With no such device the offer is refused as PeerNeedsUpdate and no row is written.
            if (await v2.ExecuteScalarAsync(cancellationToken) is null)
                return new ContactClipboardOfferResult(ContactClipboardOfferMutation.PeerNeedsUpdate, null!);
        }

        // One stamp serves as both created_at_utc and updated_at_utc, so a fresh row has equal
        // values.
        var now = Stamp(nowUtc);
        // The row starts in state staging at revision 1; the claim, receipt and terminal columns
        // are left NULL for later steps.
        await using (var insert = db.Command(tx,
            """
            INSERT INTO contact_clipboard_offers
                (relay_domain, offer_id, sender_user_id, sender_participant_id, recipient_user_id,
                 recipient_participant_id, sender_key_set_hash, recipient_key_set_hash, created_at_unix_ms,
                 expires_at_unix_ms, format, bundle_length, ephemeral_public_key, content_nonce, content_digest,
                 wrap_nonce, wrapped_key, sender_signature, envelope_digest, blob_name, ciphertext_length,
                 state, revision, created_at_utc, updated_at_utc)
            VALUES
                (@relay, @offer, @sender, @sender_participant, @recipient,
                 @recipient_participant, @sender_hash, @recipient_hash, @created_ms,
                 @expires_ms, @format, @bundle_length, @ephemeral, @content_nonce, @content_digest,
                 @wrap_nonce, @wrapped_key, @signature, @digest, @blob, @length,
                 'staging', 1, @now, @now);
            """,
            ("@relay", relay), ("@offer", OfferIdText(header.OfferId)), ("@sender", userId),
            ("@sender_participant", ContactClipboardCanonical.ParticipantIdText(header.SenderParticipantId)),
            ("@recipient", recipientUserId),
            ("@recipient_participant", ContactClipboardCanonical.ParticipantIdText(header.RecipientParticipantId)),
            ("@sender_hash", Convert.ToBase64String(header.SenderKeySetHash)),
            ("@recipient_hash", Convert.ToBase64String(header.RecipientKeySetHash)),
            ("@created_ms", checked((long)header.CreatedAtUnixMs)),
            ("@expires_ms", checked((long)header.ExpiresAtUnixMs)),
            ("@format", (long)header.Format), ("@bundle_length", (long)header.BundleLength),
            ("@ephemeral", Convert.ToBase64String(envelope.EphemeralPublicKey)),
            ("@content_nonce", Convert.ToBase64String(envelope.ContentNonce)),
            ("@content_digest", Convert.ToBase64String(SHA256.HashData(envelope.ContentCiphertext))),
            ("@wrap_nonce", Convert.ToBase64String(envelope.WrapNonce)),
            ("@wrapped_key", Convert.ToBase64String(envelope.WrappedKey)),
            ("@signature", Convert.ToBase64String(envelope.SenderSignature)),
            ("@digest", Convert.ToBase64String(digest)), ("@blob", blobName),
            ("@length", (long)envelope.ContentCiphertext.Length), ("@now", now)))
        {
            // Both unix times are cast with checked, so a header time above long.MaxValue throws
            // OverflowException before anything is stored.
            await insert.ExecuteNonQueryAsync(cancellationToken);
        }
        // The offer is read back inside the same transaction so the result carries exactly the
        // stored form, including revision and timestamps.
        var created = await LoadOfferAsync(db, tx, relay, header.OfferId, cancellationToken);
        await tx.CommitAsync(cancellationToken);
        return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Inserted, created!);
    }

    /// <summary>
    /// Issues the writer token for the payload upload of a staging offer the caller sent with this
    /// envelope. The blob's deletion obligation carries the token and its lease, due at the
    /// offer's expiry, so a write that never finishes is still cleaned up. Another live writer
    /// answers Conflict; success answers Unchanged with the token and the blob name.
    /// </summary>
    internal static async Task<ContactClipboardOfferResult> AcquireStagingWriteAsync(
        string dbPath,
        string relayDomain,
        string userId,
        string deviceId,
        Guid offerId,
        byte[] envelopeDigest,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        // As in BeginCreateAsync, custody is read before the transaction opens and only acted on
        // after the offer checks.
        var holdsCustody = await ReadCallerCustodyAsync(dbPath, relay, userId, deviceId, cancellationToken)
            == ContactClipboardCallerCustody.Granted;
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        await using var tx = await db.BeginTransactionAsync(cancellationToken);
        var offer = await LoadOfferAsync(db, tx, relay, offerId, cancellationToken);
        // An offer of another sender answers NotFound with a null record, the same as a missing
        // one.
        if (offer is null || !string.Equals(offer.SenderUserId, userId, StringComparison.Ordinal))
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.NotFound, null!);
        // A different envelope digest, an offer that has left staging, or a missing blob name all
        // answer Conflict. These checks, unlike NotFound, carry the offer back.
        if (!CryptographicOperations.FixedTimeEquals(offer.EnvelopeDigest, envelopeDigest) ||
            !string.Equals(offer.State, ContactClipboardOfferStates.Staging, StringComparison.Ordinal) ||
            string.IsNullOrEmpty(offer.BlobName))
        {
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Conflict, offer);
        }
        // An expired staging offer gets no writer token, so no upload can start after expiry.
        if (offer.ExpiresAtUnixMs <= (ulong)nowUtc.ToUnixTimeMilliseconds())
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Expired, offer);
        if (!holdsCustody)
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Unauthorized, offer);

        var now = Stamp(nowUtc);
        // The token is 32 random bytes written as 64 lowercase hex characters. Every later writer
        // step matches on it.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        // The obligation falls due at the offer's own expiry and is first tried then:
        // attempt_count 0, next_attempt_at_utc equal to due_at_utc.
        var due = Stamp(DateTimeOffset.FromUnixTimeMilliseconds(checked((long)offer.ExpiresAtUnixMs)));
        // A first acquire inserts the obligation. A later one updates it only when the row has no
        // writer or its lease has lapsed, and then clears the session, completion and last error
        // so a row completed by MarkStagingFailedAsync is open again.
        await using var claim = db.Command(tx,
            """
            INSERT INTO contact_clipboard_offer_deletions
                (relay_domain, offer_id, blob_name, sender_user_id, recipient_user_id, ciphertext_length,
                 due_at_utc, attempt_count, next_attempt_at_utc, writer_token, writer_lease_until_utc,
                 storage_session_id, completed_at_utc, created_at_utc, updated_at_utc)
            VALUES (@relay, @offer, @blob, @sender, @recipient, @length, @due, 0, @due, @token, @lease,
                    NULL, NULL, @now, @now)
            ON CONFLICT (relay_domain, offer_id, blob_name) DO UPDATE SET
                writer_token = excluded.writer_token,
                writer_lease_until_utc = excluded.writer_lease_until_utc,
                storage_session_id = NULL,
                completed_at_utc = NULL,
                last_error_code = NULL,
                due_at_utc = excluded.due_at_utc,
                next_attempt_at_utc = excluded.next_attempt_at_utc,
                updated_at_utc = excluded.updated_at_utc
            WHERE contact_clipboard_offer_deletions.writer_token IS NULL
               OR contact_clipboard_offer_deletions.writer_lease_until_utc IS NULL
               OR contact_clipboard_offer_deletions.writer_lease_until_utc <= @now;
            """,
            ("@relay", relay), ("@offer", OfferIdText(offerId)), ("@blob", offer.BlobName),
            ("@sender", offer.SenderUserId), ("@recipient", offer.RecipientUserId),
            ("@length", offer.CiphertextLength), ("@due", due), ("@token", token),
            ("@lease", Stamp(nowUtc + StagingWriterLease)), ("@now", now));
        // Either the insert or the takeover changes exactly one row. A live writer blocks the
        // update and leaves 0, so the caller gets Conflict. For example, a second request three
        // minutes into a five-minute lease is refused, while one after six minutes takes over, and
        // the old token stops matching anywhere.
        if (await claim.ExecuteNonQueryAsync(cancellationToken) != 1)
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Conflict, offer);
        await tx.CommitAsync(cancellationToken);
        return new ContactClipboardOfferResult(
            ContactClipboardOfferMutation.Unchanged, offer,
            StagingWriterToken: token, StagingBlobName: offer.BlobName);
    }

    /// <summary>
    /// Binds the storage upload session to the writer's obligation, so an abandoned upload can be
    /// aborted before its blob is deleted. False when the token no longer holds a live lease.
    /// </summary>
    internal static async Task<bool> BindStagingSessionAsync(
        string dbPath,
        string relayDomain,
        Guid offerId,
        string writerToken,
        string storageSessionId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        // No transaction is used: the single UPDATE checks the token, the lease and the offer
        // state in one statement.
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        var now = Stamp(nowUtc);
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        // The lease must still be strictly ahead of now, the obligation not completed, and the
        // offer still staging. The caller's account is not checked here; holding the token is what
        // grants the write.
        await using var bind = db.Command(null,
            """
            UPDATE contact_clipboard_offer_deletions
            SET storage_session_id = @session, updated_at_utc = @now
            WHERE relay_domain = @relay AND offer_id = @offer AND writer_token = @token
              AND completed_at_utc IS NULL AND writer_lease_until_utc > @now
              AND EXISTS (SELECT 1 FROM contact_clipboard_offers o
                          WHERE o.relay_domain = @relay AND o.offer_id = @offer AND o.state = 'staging');
            """,
            ("@session", storageSessionId), ("@now", now), ("@relay", relay),
            ("@offer", OfferIdText(offerId)), ("@token", writerToken));
        // False covers a lapsed lease, a token taken over by another writer, a completed
        // obligation and an offer that already left staging.
        return await bind.ExecuteNonQueryAsync(cancellationToken) == 1;
    }

    /// <summary>
    /// Records that the writer's staged generation was aborted and verifiably deleted: its
    /// obligation is completed and the writer released, so the offer stays "staging" and a retry
    /// can take a new writer token. Returns whether the writer still held the obligation.
    /// </summary>
    internal static async Task<bool> MarkStagingFailedAsync(
        string dbPath,
        string relayDomain,
        Guid offerId,
        string writerToken,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        var now = Stamp(nowUtc);
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        // The lease is not checked, so a writer whose lease lapsed but was not yet taken over can
        // still release. A token that was taken over matches no row.
        await using var failed = db.Command(null,
            """
            UPDATE contact_clipboard_offer_deletions
            SET completed_at_utc = @now, writer_token = NULL, writer_lease_until_utc = NULL,
                storage_session_id = NULL, last_error_code = 'staging_failed', updated_at_utc = @now
            WHERE relay_domain = @relay AND offer_id = @offer AND writer_token = @token
              AND completed_at_utc IS NULL;
            """,
            ("@now", now), ("@relay", relay), ("@offer", OfferIdText(offerId)), ("@token", writerToken));
        // Only the obligation row changes; the offer row is left as it is, so it stays staging at
        // its revision.
        return await failed.ExecuteNonQueryAsync(cancellationToken) == 1;
    }

    /// <summary>
    /// Turns the writer's staging offer "pending" once its payload of
    /// <paramref name="ciphertextLength"/> bytes is committed, and drops the writer's obligation:
    /// the pending offer now protects its payload. A replay of an offer already pending answers
    /// AlreadyPresent. A lost writer token is a Conflict; a sender key set that changed meanwhile,
    /// KeyInvalid; an offer past its expiry, Expired.
    /// </summary>
    internal static async Task<ContactClipboardOfferResult> FinalizeCreateAsync(
        string dbPath,
        string relayDomain,
        string userId,
        string deviceId,
        Guid offerId,
        long ciphertextLength,
        string writerToken,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        var now = Stamp(nowUtc);
        // Custody is read outside the transaction like the other create steps, then checked after
        // the state, expiry and key checks.
        var holdsCustody = await ReadCallerCustodyAsync(dbPath, relay, userId, deviceId, cancellationToken)
            == ContactClipboardCallerCustody.Granted;
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        await using var tx = await db.BeginTransactionAsync(cancellationToken);
        var offer = await LoadOfferAsync(db, tx, relay, offerId, cancellationToken);
        if (offer is null || !string.Equals(offer.SenderUserId, userId, StringComparison.Ordinal))
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.NotFound, null!);
        // The replay check comes before the expiry and key checks, so a repeated finalize with the
        // same length answers AlreadyPresent even after expiry. A pending offer with another
        // length falls through to Conflict below.
        if (string.Equals(offer.State, ContactClipboardOfferStates.Pending, StringComparison.Ordinal) &&
            offer.CiphertextLength == ciphertextLength)
        {
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.AlreadyPresent, offer);
        }
        // Any state other than staging, such as an offer already recalled or expired, or a length
        // that differs from the one recorded at BeginCreateAsync, answers Conflict.
        if (!string.Equals(offer.State, ContactClipboardOfferStates.Staging, StringComparison.Ordinal) ||
            offer.CiphertextLength != ciphertextLength)
        {
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Conflict, offer);
        }
        if (offer.ExpiresAtUnixMs <= (ulong)nowUtc.ToUnixTimeMilliseconds())
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Expired, offer);
        // The sender's key set must still be current with the hash the offer was created under; a
        // key change during the upload answers KeyInvalid.
        if (!await IsCurrentKeySetAsync(db, tx, relay, userId, offer.SenderParticipantId, offer.SenderKeySetHash, cancellationToken))
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.KeyInvalid, offer);
        if (!holdsCustody)
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Unauthorized, offer);

        // The delete matches the blob, the writer token and an open obligation. A token that was
        // taken over, or one whose obligation MarkStagingFailedAsync already completed, removes
        // nothing.
        await using (var release = db.Command(tx,
            """
            DELETE FROM contact_clipboard_offer_deletions
            WHERE relay_domain = @relay AND offer_id = @offer AND blob_name = @blob
              AND writer_token = @token AND completed_at_utc IS NULL;
            """,
            ("@relay", relay), ("@offer", OfferIdText(offerId)), ("@blob", offer.BlobName), ("@token", writerToken)))
        {
            // On Conflict here or below the transaction is not committed, so the delete is not
            // kept and the obligation still guards the blob.
            if (await release.ExecuteNonQueryAsync(cancellationToken) != 1)
                return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Conflict, offer);
        }
        // The revision guard makes the move to pending happen once. A concurrent change to the
        // offer since it was read leaves 0 rows and answers Conflict.
        await using (var pending = db.Command(tx,
            """
            UPDATE contact_clipboard_offers
            SET state = 'pending', revision = revision + 1, updated_at_utc = @now
            WHERE relay_domain = @relay AND offer_id = @offer AND state = 'staging' AND revision = @revision;
            """,
            ("@now", now), ("@relay", relay), ("@offer", OfferIdText(offerId)), ("@revision", offer.Revision)))
        {
            if (await pending.ExecuteNonQueryAsync(cancellationToken) != 1)
                return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Conflict, offer);
        }
        var finalized = await LoadOfferAsync(db, tx, relay, offerId, cancellationToken);
        await tx.CommitAsync(cancellationToken);
        // A successful finalize answers Inserted, since the offer becomes visible as pending only
        // now; BeginCreateAsync's Inserted covered only the staging row.
        return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Inserted, finalized!);
    }

    /// <summary>
    /// The sender recalls (<paramref name="recall"/>) or the recipient declines a pending offer at
    /// <paramref name="expectedRevision"/>. The offer ends, stamps its terminal time and queues
    /// the deletion of its payload. Repeating the same move answers Unchanged; an offer of
    /// another account is NotFound, a claimed one AlreadyClaimed, an expired one Expired and a
    /// stale revision a Conflict.
    /// </summary>
    internal static async Task<ContactClipboardOfferResult> TransitionPendingAsync(
        string dbPath,
        string relayDomain,
        string userId,
        Guid offerId,
        long expectedRevision,
        bool recall,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        // endState is the only state this call moves to, and it decides which party may act.
        var endState = recall ? ContactClipboardOfferStates.Recalled : ContactClipboardOfferStates.Declined;
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        await using var tx = await db.BeginTransactionAsync(cancellationToken);
        var offer = await LoadOfferAsync(db, tx, relay, offerId, cancellationToken);
        // A recall is checked against the sender and a decline against the recipient. So a sender
        // trying to decline, or a recipient trying to recall, gets NotFound.
        var party = offer is null ? null : recall ? offer.SenderUserId : offer.RecipientUserId;
        if (offer is null || !string.Equals(party, userId, StringComparison.Ordinal))
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.NotFound, null!);
        // The order of checks matters. An offer already in the requested end state answers
        // Unchanged whatever revision was sent, before the claimed, expired and revision checks.
        if (string.Equals(offer.State, endState, StringComparison.Ordinal))
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Unchanged, offer);
        if (string.Equals(offer.State, ContactClipboardOfferStates.Claimed, StringComparison.Ordinal))
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.AlreadyClaimed, offer);
        // An offer counts as expired if its stored state says so, or if it is still pending but
        // its expiry is at or before now.
        if (string.Equals(offer.State, ContactClipboardOfferStates.Expired, StringComparison.Ordinal) ||
            (string.Equals(offer.State, ContactClipboardOfferStates.Pending, StringComparison.Ordinal) &&
             offer.ExpiresAtUnixMs <= (ulong)nowUtc.ToUnixTimeMilliseconds()))
        {
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Expired, offer);
        }
        // Staging offers and other terminal states fall here as Conflict. So does a stale
        // revision: expecting 2 when the row is at 3 is refused.
        if (!string.Equals(offer.State, ContactClipboardOfferStates.Pending, StringComparison.Ordinal) ||
            offer.Revision != expectedRevision)
        {
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Conflict, offer);
        }
        // The same pending-and-revision guard is repeated in the WHERE clause, so a change made
        // between the read and this write ends no row.
        var ended = await EndOffersAsync(db, tx,
            "relay_domain = @relay AND offer_id = @offer AND state = 'pending' AND revision = @revision",
            endState, nowUtc, cancellationToken,
            ("@relay", relay), ("@offer", OfferIdText(offerId)), ("@revision", expectedRevision));
        // Anything but one ended row answers Conflict; the transaction is then not committed.
        if (ended != 1)
            return new ContactClipboardOfferResult(ContactClipboardOfferMutation.Conflict, offer);
        var changed = await LoadOfferAsync(db, tx, relay, offerId, cancellationToken);
        await tx.CommitAsync(cancellationToken);
        return new ContactClipboardOfferResult(
            recall ? ContactClipboardOfferMutation.Recalled : ContactClipboardOfferMutation.Declined,
            changed!);
    }

    /// <summary>Whether the account's key set on this relay is current, names this participant and has this hash.</summary>
    private static async Task<bool> IsCurrentKeySetAsync(
        DbConnection db,
        DbTransaction? tx,
        string relay,
        string userId,
        Guid participantId,
        byte[] keySetHash,
        CancellationToken cancellationToken)
    {
        // Only one current key set row is read. A missing row makes the result false without
        // comparing anything.
        await using var keyset = db.Command(tx,
            """
            SELECT participant_id, key_set_hash FROM contact_clipboard_keysets
            WHERE relay_domain = @relay AND owner_user_id = @owner AND state = 'current'
            LIMIT 1;
            """,
            ("@relay", relay), ("@owner", userId));
        await using var reader = await keyset.ExecuteReaderAsync(cancellationToken);
        // Both values are compared as stored text: the participant id in its canonical form and
        // the hash as standard Base64, so a hash stored in another encoding never matches.
        return await reader.ReadAsync(cancellationToken) &&
            string.Equals(reader.GetString(0), ContactClipboardCanonical.ParticipantIdText(participantId), StringComparison.Ordinal) &&
            string.Equals(reader.GetString(1), Convert.ToBase64String(keySetHash), StringComparison.Ordinal);
    }

    /// <summary>
    /// Reads one offer by relay and offer id, inside the given transaction when tx is set. It
    /// returns null when no row exists.
    /// </summary>
    private static async Task<ContactClipboardOfferRecord?> LoadOfferAsync(
        DbConnection db,
        DbTransaction? tx,
        string relay,
        Guid offerId,
        CancellationToken cancellationToken)
    {
        await using var select = db.Command(tx,
            "SELECT " + OfferColumns + " FROM contact_clipboard_offers WHERE relay_domain = @relay AND offer_id = @offer LIMIT 1;",
            ("@relay", relay), ("@offer", OfferIdText(offerId)));
        await using var reader = await select.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadOffer(reader) : null;
    }

    /// <summary>
    /// Maps one row in OfferColumns order to a record. Columns 32 and 33 must not be NULL, since
    /// .Value throws on them. The checked casts throw OverflowException on negative or oversized
    /// stored numbers rather than wrapping.
    /// </summary>
    private static ContactClipboardOfferRecord ReadOffer(DbDataReader reader)
    {
        // Binary columns are stored as standard Base64 text and decoded here. A NULL column yields
        // a null array in place of an empty one.
        byte[] Bytes(int ordinal) => reader.IsDBNull(ordinal) ? null! : Convert.FromBase64String(reader.GetString(ordinal));
        ulong? UnixMs(int ordinal) => reader.IsDBNull(ordinal) ? null : checked((ulong)reader.GetI64(ordinal));
        // Timestamp columns are parsed with the invariant culture and RoundtripKind, so the stored
        // offset or UTC marker is kept as written.
        DateTimeOffset? Utc(int ordinal) => reader.IsDBNull(ordinal)
            ? null
            : DateTimeOffset.Parse(reader.GetString(ordinal), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        // The positions here must match OfferColumns. For example, ordinal 21 is state and 22 is
        // revision.
        return new ContactClipboardOfferRecord(
            reader.GetString(0),
            Guid.Parse(reader.GetString(1)),
            reader.GetString(2),
            Guid.Parse(reader.GetString(3)),
            reader.GetString(4),
            Guid.Parse(reader.GetString(5)),
            Bytes(6),
            Bytes(7),
            checked((ulong)reader.GetI64(8)),
            checked((ulong)reader.GetI64(9)),
            checked((uint)reader.GetI64(10)),
            checked((uint)reader.GetI64(11)),
            Bytes(12),
            Bytes(13),
            Bytes(14),
            Bytes(15),
            Bytes(16),
            Bytes(17),
            Bytes(18),
            reader.IsDBNull(19) ? null! : reader.GetString(19),
            reader.GetI64(20),
            reader.GetString(21),
            reader.GetI64(22),
            reader.IsDBNull(23) ? null! : reader.GetString(23),
            reader.IsDBNull(24) ? null : Guid.Parse(reader.GetString(24)),
            Bytes(25),
            UnixMs(26),
            UnixMs(27),
            UnixMs(28),
            Bytes(29),
            Utc(30),
            Utc(31),
            Utc(32)!.Value,
            Utc(33)!.Value,
            reader.IsDBNull(34) ? null : checked((uint)reader.GetI64(34)));
    }
}
