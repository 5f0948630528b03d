/*
 * Manages device-to-device grants of an owner's current contact key set on one relay. An approving
 * device lists the owner's other live devices that still lack a usable grant at the current epoch,
 * uploads encrypted envelopes for them in one transaction, and each target device later fetches
 * its newest matching grant and marks it consumed. Auto grants are told apart from join-request
 * grants by a 32- or 36-character join id with no row in device_join_requests; a grant that is
 * completed, has an id of another length or belongs to an approved join counts as authoritative
 * and is never superseded. Every public method opens its own connection, and the remaining ones
 * answer custody questions: whether another approver or a live holder exists, and whether the
 * caller may replace the key set as an orphan.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using VellaTor.Core.Crypto;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Server.ContactClipboard;

/// <summary>
/// Device-to-device auto grants (an approver hands the current key set to the owner's other
/// devices without a join request), the live custody holder summary and the orphan rekey hint.
/// </summary>
internal static partial class ContactClipboardKeysetStore
{
    /// <summary>
    /// Written to retired_reason by RetireUncompletedAutoGrantsAsync when a newer auto grant for
    /// the same target replaces an uncompleted one.
    /// </summary>
    internal const string AutoGrantSupersededRetiredReason = "auto_grant_superseded";
    internal const string OrphanRekeyMarkerPrefix = "orphan-rekey:";

    /// <summary>
    /// Plain concatenation, so device id "abc" gives "orphan-rekey:abc".
    /// </summary>
    internal static string OrphanRekeyMarker(string deviceId)
        => OrphanRekeyMarkerPrefix + deviceId;

    // Returns whether custody is live and whether another approver exists at all.
    public static async Task<(bool Live, bool OtherApproverExists)> ReadLiveCustodyHolderSummaryAsync(
        string dbPath,
        ContactClipboardDirectoryRecord current,
        string callerDeviceId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // Runs without a transaction; both custody checks below receive a null transaction.
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        // True only while the record is in the rekey-required state, and passed unchanged to both
        // custody checks.
        var allowPrevious = string.Equals(current.State, RekeyRequiredState, StringComparison.Ordinal);
        if (await HasOtherApproverAsync(db, null, current, allowPrevious, callerDeviceId,
            nowUtc, cancellationToken))
        {
            // When another approver exists, custody is reported live without running the
            // live-holder query.
            return (true, true);
        }
        // Reached only when no other approver exists, so the second value is always false here.
        var live = await HasLiveCustodyHolderAsync(db, null, current, allowPrevious, nowUtc, cancellationToken);
        return (live, false);
    }

    // Device changes happen in the approver's app while the joining device is
    // elsewhere. The approver lists the owner's other devices that still need
    // an exact device-to-device grant at the current epoch.
    public static async Task<ContactClipboardPendingAutoGrantsSnapshot> ListPendingAutoDeviceGrantsAsync(
        string dbPath,
        string relayDomain,
        string ownerUserId,
        string callerDeviceId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // Normalized so it compares equal to stored relay_domain values and to each grant
        // transcript's relay.
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        var current = await ReadOwnerAsync(db, null, relay, ownerUserId, cancellationToken);
        // A missing record or any state other than current, including rekey-required, yields an
        // empty snapshot.
        if (current == null || !string.Equals(current.State, CurrentState, StringComparison.Ordinal))
            return ContactClipboardPendingAutoGrantsSnapshot.Empty;
        var callerDevice = await LoadAuthorizedOwnerDeviceAsync(
            db, null, ownerUserId, callerDeviceId, cancellationToken);
        // The caller must be an unrevoked device with a canonical key whose account participant is
        // the key set's participant.
        if (callerDevice == null || callerDevice.ParticipantId != current.PublicKeySet.ParticipantId)
            return ContactClipboardPendingAutoGrantsSnapshot.Empty;
        // The returning approver must hold contact custody authority for the
        // current key set.
        if (!await HasContactCustodyAuthorityAsync(
            db, null, current, callerDeviceId, callerDevice.PublicSpki, false, cancellationToken))
        {
            return ContactClipboardPendingAutoGrantsSnapshot.Empty;
        }
        // Base64 text of the key-set hash, compared as text against g.key_set_hash in the loop.
        var currentHashText = Convert.ToBase64String(current.PublicKeySet.Hash());
        // Devices last seen before this point are skipped: one seen 31 days ago is left out, one
        // seen 29 days ago is considered.
        var horizonUtc = nowUtc.AddDays(-30);
        var query = db.CreateCommand();
        // The LEFT JOIN keeps devices with no active grant at this epoch, leaving the grant
        // columns null. The last column is 1 when the grant's join id is not 32 or 36 characters
        // long, or names an approved join request of the same owner.
        query.CommandText = """
            SELECT d.id,
                   d.e2e_public_key,
                   d.last_seen_utc,
                   d.custody_proof_required_at_utc,
                   d.custody_proven_key_sha256,
                   g.target_device_public_hash,
                   g.key_set_hash,
                   g.created_at_utc,
                   g.completed_at_utc,
                   CASE WHEN g.join_request_id IS NOT NULL AND (
                       LENGTH(g.join_request_id) NOT IN (32, 36)
                       OR EXISTS (
                           SELECT 1 FROM device_join_requests j
                           WHERE j.id=g.join_request_id
                             AND j.account_user_id=g.owner_user_id
                             AND j.status='approved'
                       )
                   ) THEN 1 ELSE 0 END
            FROM devices d
            LEFT JOIN contact_clipboard_device_grants g
              ON g.relay_domain=@relay
             AND g.owner_user_id=d.user_id
             AND g.target_device_id=d.id
             AND g.grant_epoch=@epoch
             AND g.retired_at_utc IS NULL
            WHERE d.user_id=@owner
              AND d.id<>@caller
              AND d.revoked_at_utc IS NULL
              AND COALESCE(d.is_server_agent, 0)=0
              AND d.e2e_public_key IS NOT NULL
              AND d.e2e_public_key_revision>0
            ORDER BY d.id;
            """;
        query.AddParam("@relay", relay);
        query.AddParam("@epoch", current.GrantEpoch);
        query.AddParam("@owner", ownerUserId);
        // The calling approver is excluded from its own target list.
        query.AddParam("@caller", callerDeviceId);
        // Computed once for the publishing device and applied to every row in the loop.
        var publisherRecordCounts = await ContactKeyQuarantine.PublisherRecordCountsAsync(
            db, null, current.RelayDomain, ownerUserId, current.PublishedByDeviceId, cancellationToken);
        var targets = new List<ContactClipboardPendingAutoGrantTarget>();
        await using (var reader = await query.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                var deviceId = reader.GetString(0);
                var candidateSpki = reader.GetString(1);
                // Rows with a missing or unparseable last-seen time, a stale one, or a key that is
                // not canonical P-256 SPKI are dropped.
                if (!TryParseUtcValue(reader.IsDBNull(2) ? null : reader.GetValue(2),
                        out var lastSeenUtc)
                    || lastSeenUtc < horizonUtc
                    || !TryParseCanonicalP256Spki(candidateSpki, out var candidateSpkiBytes))
                {
                    continue;
                }

                // A suspended device's custody claims must not expand the
                // exact grant.
                var candidateRequired = !reader.IsDBNull(3)
                    && !string.IsNullOrWhiteSpace(reader.GetString(3));
                var candidateKeyProven = reader.IsDBNull(4)
                    ? null
                    : reader.GetString(4);
                if (DeviceCustodyProof.IsSuspended(candidateRequired, candidateSpki, candidateKeyProven))
                {
                    continue;
                }

                // SHA-256 of the SPKI bytes, the same form used for target_device_public_hash and
                // the published device hash.
                var candidateHash = SHA256.HashData(candidateSpkiBytes);
                // When the publisher's record counts, the publishing device at
                // its published key is not offered a grant.
                if (publisherRecordCounts
                    && string.Equals(current.PublishedByDeviceId, deviceId, StringComparison.Ordinal)
                    && CryptographicOperations.FixedTimeEquals(
                        current.PublishedByDevicePublicHash, candidateHash))
                {
                    continue;
                }
                var candidateHashText = Convert.ToBase64String(candidateHash);
                // These columns are all null when the LEFT JOIN found no active grant at this
                // epoch.
                var existingTarget = reader.IsDBNull(5) ? null : reader.GetString(5);
                var existingKeySet = reader.IsDBNull(6) ? null : reader.GetString(6);
                var existingCreatedAt = reader.IsDBNull(7) ? null : reader.GetValue(7);
                var existingCompleted = !reader.IsDBNull(8)
                    && !string.IsNullOrWhiteSpace(reader.GetString(8));
                // Set while the grant's join is still approved or its join id
                // is malformed.
                var existingCutAway = !reader.IsDBNull(9)
                    && Convert.ToInt64(reader.GetValue(9), CultureInfo.InvariantCulture) != 0;
                // With no active grant the device is always a target.
                if (existingTarget != null)
                {
                    // Completed grants and grants still bound to their join
                    // are not offered again.
                    if (existingCompleted || existingCutAway)
                    {
                        continue;
                    }
                    var targetMatches = string.Equals(existingTarget, candidateHashText,
                        StringComparison.Ordinal);
                    var keySetMatches = string.Equals(existingKeySet, currentHashText,
                        StringComparison.Ordinal);
                    // A grant for the device's current key and the current key set is left alone
                    // for 24 hours: created 23 hours ago it is skipped, created 25 hours ago it is
                    // offered again. A grant for an older device key or another key set is always
                    // offered again, and an unparseable creation time counts as fresh.
                    if (targetMatches
                        && keySetMatches
                        && (!TryParseUtcValue(existingCreatedAt, out var createdAtUtc)
                            || nowUtc - createdAtUtc <= TimeSpan.FromHours(24)))
                    {
                        continue;
                    }
                }

                // The key is returned as the stored Base64 text, not the decoded bytes.
                targets.Add(new ContactClipboardPendingAutoGrantTarget(deviceId, candidateSpki));
            }
        }
        // The revision, epoch and key-set hash let the approver send the revision back as
        // expectedDirectoryRevision when uploading grants.
        return new ContactClipboardPendingAutoGrantsSnapshot(current.DirectoryRevision,
            current.GrantEpoch, currentHashText, targets);
    }

    /// <summary>
    /// Lets a target device collect the newest auto grant addressed to its current key at the
    /// current epoch and marks it consumed before returning it.
    /// </summary>
    public static async Task<ContactClipboardAutoGrantFetchResult> TryAutoAcknowledgeFetchAsync(
        string dbPath,
        string relayDomain,
        string ownerUserId,
        string callerDeviceId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        long keyRevision;
        await using (var users = db.CreateCommand())
        {
            users.CommandText = """
                SELECT e2e_public_key_revision
                FROM devices
                WHERE id=@device AND user_id=@owner AND revoked_at_utc IS NULL
                LIMIT 1;
                """;
            users.AddParam("@device", callerDeviceId);
            users.AddParam("@owner", ownerUserId);
            var revision = await users.ExecuteScalarAsync(cancellationToken);
            // Unauthorized is returned only when the device row is missing, revoked, belongs to
            // another owner, or has a null revision.
            if (revision is null or DBNull)
                return new(ContactClipboardAutoGrantFetchStatus.Unauthorized, null);
            keyRevision = Convert.ToInt64(revision, CultureInfo.InvariantCulture);
        }
        // Checked before any grant data is read, so a device that owes a custody proof learns
        // nothing about grants.
        if (await DeviceCustodyProof.IsRequiredAsync(
                db,
                null,
                ownerUserId,
                callerDeviceId,
                cancellationToken))
            return new(ContactClipboardAutoGrantFetchStatus.ProofRequired, null);
        // A revision of 0 means the device has not published a key yet, so it gets NoContent
        // without the key being loaded.
        var owner = keyRevision > 0
            ? await LoadAuthorizedOwnerDeviceAsync(db, null, ownerUserId, callerDeviceId, cancellationToken)
            : null;
        // Also NoContent when the stored key is missing or not canonical, or the participant
        // cannot be parsed.
        if (owner is null)
            return new(ContactClipboardAutoGrantFetchStatus.NoContent, null);
        var stored = await ReadOwnerAsync(db, null, relay, ownerUserId, cancellationToken);
        // Only a directory in the current state can hand out grants; a rekey-required one gives
        // NoContent.
        if (stored is null || !string.Equals(stored.State, CurrentState, StringComparison.Ordinal))
            return new(ContactClipboardAutoGrantFetchStatus.NoContent, null);
        // A record bound to another participant throws InvalidDataException, which is not caught
        // here and reaches the caller.
        RequireOwnerBinding(stored, owner.ParticipantId);
        // Compared against target_device_public_hash, so a grant made for an earlier key of this
        // device never matches.
        var targetHash = Convert.ToBase64String(SHA256.HashData(owner.PublicSpki));
        var keySetHash = Convert.ToBase64String(stored.PublicKeySet.Hash());
        Guid requestId;
        await using (var scan = db.CreateCommand())
        {
            // NOT EXISTS keeps only grants whose join_request_id has no row in
            // device_join_requests. When several match, the newest wins.
            scan.CommandText = """
                SELECT join_request_id
                FROM contact_clipboard_device_grants
                WHERE relay_domain=@relay AND owner_user_id=@owner AND participant_id=@participant
                  AND target_device_id=@device AND target_device_public_hash=@target_hash
                  AND grant_epoch=@epoch AND key_set_hash=@keyset_hash
                  AND retired_at_utc IS NULL
                  AND NOT EXISTS (
                      SELECT 1 FROM device_join_requests j
                      WHERE j.id=contact_clipboard_device_grants.join_request_id)
                ORDER BY created_at_utc DESC
                LIMIT 1;
                """;
            scan.AddParam("@relay", relay);
            scan.AddParam("@owner", ownerUserId);
            scan.AddParam("@participant", ContactClipboardCanonical.ParticipantIdText(stored.PublicKeySet.ParticipantId));
            scan.AddParam("@device", callerDeviceId);
            scan.AddParam("@target_hash", targetHash);
            scan.AddParam("@epoch", stored.GrantEpoch);
            scan.AddParam("@keyset_hash", keySetHash);
            // A null, non-string, blank, unparseable or all-zero id all mean there is no grant to
            // return.
            if (await scan.ExecuteScalarAsync(cancellationToken) is not string text ||
                string.IsNullOrWhiteSpace(text) ||
                !Guid.TryParse(text, out requestId) ||
                requestId == Guid.Empty)
                return new(ContactClipboardAutoGrantFetchStatus.NoContent, null);
        }
        // Loaded by the join id found above, which links the scan to the full stored envelope.
        ContactClipboardStoredGrant? result;
        // An unreadable stored envelope is reported and treated as absent, not surfaced as an
        // error.
        try { result = await ReadStoredGrantAsync(db, null, relay, ownerUserId, requestId, cancellationToken); }
        catch (Exception ex) when (ex is FormatException or CryptographicException or InvalidDataException)
        {
            Telemetry.CaptureError("[contact-clipboard] auto-grant stored envelope is unreadable", ex);
            return new(ContactClipboardAutoGrantFetchStatus.NoContent, null);
        }
        // Re-checks the envelope against the device's current key, the current epoch and the
        // key-set hash. A stored row alone is not enough. The checked cast throws on a negative
        // epoch instead of wrapping.
        if (result is null ||
            result.Envelope.Transcript.OwnerParticipantId != owner.ParticipantId ||
            !string.Equals(result.Envelope.Transcript.JoiningDeviceId, callerDeviceId, StringComparison.Ordinal) ||
            !result.Envelope.Transcript.JoiningDevicePublicSpki.AsSpan().SequenceEqual(owner.PublicSpki) ||
            result.Envelope.GrantEpoch != checked((ulong)stored.GrantEpoch) ||
            !CryptographicOperations.FixedTimeEquals(result.Envelope.KeySetHash, stored.PublicKeySet.Hash()) ||
            !ValidId(result.Envelope.Transcript.GrantingDeviceId))
            return new(ContactClipboardAutoGrantFetchStatus.NoContent, null);
        // COALESCE keeps the first consumption time. The update still matches an already consumed
        // row, so repeated fetches of an active grant keep returning Found with the original
        // timestamp.
        var ack = db.CreateCommand();
        ack.CommandText = """
            UPDATE contact_clipboard_device_grants
            SET consumed_at_utc=COALESCE(consumed_at_utc, @now)
            WHERE relay_domain=@relay AND owner_user_id=@owner AND join_request_id=@request
              AND target_device_id=@device AND retired_at_utc IS NULL;
            """;
        ack.AddParam("@now", UtcText(nowUtc));
        ack.AddParam("@relay", relay);
        ack.AddParam("@owner", ownerUserId);
        // The "N" format gives 32 hex digits with no hyphens. It must match how join_request_id is
        // stored.
        ack.AddParam("@request", requestId.ToString("N"));
        ack.AddParam("@device", callerDeviceId);
        // Any count other than one, for example a grant retired since it was read, means nothing
        // is returned.
        if (await ack.ExecuteNonQueryAsync(cancellationToken) != 1)
            return new(ContactClipboardAutoGrantFetchStatus.NoContent, null);
        // Found is returned only after every check above and the acknowledgement succeeded.
        return new(ContactClipboardAutoGrantFetchStatus.Found, result);
    }

    /// <summary>
    /// Whether the calling device may replace its account's key set as an orphan: the set is
    /// current or awaiting a rekey, the device holds no custody of it itself, no live device
    /// holds it any more, and the device has held this set on its current key before.
    /// </summary>
    public static async Task<OrphanRekeyHint> GetOrphanRekeyHintAsync(
        string dbPath,
        string relayDomain,
        string ownerUserId,
        string deviceId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        var current = await ReadOwnerAsync(db, null!, relay, ownerUserId, cancellationToken);
        // No directory record means no hint; the second value is null on every path.
        if (current is null) return new OrphanRekeyHint(false, null);
        // Both current and rekey-required states qualify; any other state stops here.
        var rekeyRequired = string.Equals(current.State, RekeyRequiredState, StringComparison.Ordinal);
        if (!rekeyRequired && !string.Equals(current.State, CurrentState, StringComparison.Ordinal))
            return new OrphanRekeyHint(false, null);
        var device = await LoadAuthorizedOwnerDeviceAsync(db, null!, ownerUserId, deviceId, cancellationToken);
        // The device must belong to the key set's participant, like the approver checks elsewhere.
        if (device is null || device.ParticipantId != current.PublicKeySet.ParticipantId)
            return new OrphanRekeyHint(false, null);
        // A device that holds the set is no orphan; while any live device holds it, custody can
        // move by approval instead.
        if (await HasContactCustodyAuthorityAsync(
                db, null, current, deviceId, device.PublicSpki, rekeyRequired, cancellationToken) ||
            await HasLiveCustodyHolderAsync(db, null!, current, rekeyRequired, nowUtc, cancellationToken))
        {
            return new OrphanRekeyHint(false, null);
        }
        // The answer rests only on past custody evidence for this device and its current key.
        var available = await HasCustodyEvidenceAsync(
            db, null!, current, deviceId, device.PublicSpki, cancellationToken);
        return new OrphanRekeyHint(available, null);
    }

    /// <summary>
    /// Stores the caller's device-to-device grants of the current key set for the owner's other
    /// devices. The caller must hold custody of the current set at the revision it saw; every
    /// grant must name a live, eligible target. A target that already holds an authoritative
    /// grant at this epoch, or an identical grant, is left as it is; an older uncompleted auto
    /// grant of the same target is superseded. All grants are stored in one transaction.
    /// </summary>
    public static async Task<ContactClipboardAutoGrantsResult> PutAutoDeviceGrantsAsync(
        string dbPath,
        string relayDomain,
        string ownerUserId,
        string callerDeviceId,
        long expectedDirectoryRevision,
        IReadOnlyList<ContactClipboardDeviceGrantEnvelope> grants,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        // Every early return below disposes the transaction without committing, so grants inserted
        // for earlier envelopes in the same call are rolled back: a refusal on the third envelope
        // discards the first two.
        await using var tx = await db.BeginTransactionAsync(cancellationToken);
        var current = await ReadOwnerAsync(db, tx, relay, ownerUserId, cancellationToken);
        // A directory revision other than the one the caller listed against yields Conflict before
        // any envelope is examined.
        if (current is null || !string.Equals(current.State, CurrentState, StringComparison.Ordinal) ||
            current.DirectoryRevision != expectedDirectoryRevision)
        {
            return new ContactClipboardAutoGrantsResult(ContactClipboardDirectoryMutation.Conflict, 0);
        }
        var caller = await LoadAuthorizedOwnerDeviceAsync(db, tx, ownerUserId, callerDeviceId, cancellationToken);
        if (caller is null || caller.ParticipantId != current.PublicKeySet.ParticipantId ||
            !await HasContactCustodyAuthorityAsync(
                db, tx, current, callerDeviceId, caller.PublicSpki, false, cancellationToken))
        {
            return new ContactClipboardAutoGrantsResult(ContactClipboardDirectoryMutation.Unauthorized, 0);
        }
        var saved = 0;
        var newRecipients = new List<string>();
        // An empty list commits nothing and reports Unchanged with zero saved.
        foreach (var envelope in grants)
        {
            // Auto grants carry no compared code, so the confirmation flag is always false.
            var command = new ContactClipboardGrantCommand(
                ownerUserId, callerDeviceId, expectedDirectoryRevision, envelope, ComparedCodeConfirmed: false);
            var transcript = envelope.Transcript;
            // The envelope must name this relay, must not target the caller itself, and must
            // target an eligible device at exactly the key in the transcript.
            if (!string.Equals(transcript.RelayDomain, relay, StringComparison.Ordinal) ||
                string.Equals(transcript.JoiningDeviceId, callerDeviceId, StringComparison.Ordinal) ||
                !await IsEligibleAutoGrantTargetAsync(
                    db, tx, ownerUserId, transcript.JoiningDeviceId, transcript.JoiningDevicePublicSpki,
                    cancellationToken))
            {
                return new ContactClipboardAutoGrantsResult(ContactClipboardDirectoryMutation.Unavailable, 0);
            }
            if (!await ValidateGrantBaseAuthorityAsync(db, tx, command, cancellationToken))
                return new ContactClipboardAutoGrantsResult(ContactClipboardDirectoryMutation.Unauthorized, 0);
            // An auto grant has no join request behind it; an id that names one is refused.
            await using (var join = db.CreateCommand())
            {
                join.Transaction = tx;
                join.CommandText = "SELECT 1 FROM device_join_requests WHERE id=@request LIMIT 1;";
                // Join ids are looked up in the 32-character "N" form.
                join.AddParam("@request", transcript.JoinRequestId.ToString("N"));
                if (await join.ExecuteScalarAsync(cancellationToken) is not null)
                    return new ContactClipboardAutoGrantsResult(ContactClipboardDirectoryMutation.Unavailable, 0);
            }
            var digest = EnvelopeDigest(envelope);
            var existing = await ReadStoredGrantAsync(
                db, tx, relay, ownerUserId, transcript.JoinRequestId, cancellationToken);
            // Re-sending an identical envelope is skipped without counting as saved; a different
            // envelope under the same id is a Conflict.
            if (existing is not null)
            {
                if (CryptographicOperations.FixedTimeEquals(existing.EnvelopeDigest, digest)) continue;
                return new ContactClipboardAutoGrantsResult(ContactClipboardDirectoryMutation.Conflict, 0);
            }
            // A target that already finished this auto grant, or holds an authoritative grant at
            // the current epoch, is skipped rather than refused.
            if (await IsCompletedAutoGrantAsync(
                    db, tx, relay, ownerUserId, transcript.JoiningDeviceId, transcript.JoinRequestId, cancellationToken) ||
                await HasAuthoritativeActiveGrantAtEpochAsync(
                    db, tx, relay, ownerUserId, transcript.JoiningDeviceId, current.GrantEpoch, cancellationToken))
            {
                continue;
            }
            // A failed lock turns into Conflict and rolls back the whole batch.
            if (!await LockGrantAuthorityRowsAsync(db, tx, command, cancellationToken))
                return new ContactClipboardAutoGrantsResult(ContactClipboardDirectoryMutation.Conflict, 0);
            // Earlier uncompleted auto grants for this target at this epoch are retired first, so
            // the row inserted next is the only active uncompleted auto grant for that target.
            await RetireUncompletedAutoGrantsAsync(
                db, tx, relay, ownerUserId, transcript.JoiningDeviceId, current.GrantEpoch, nowUtc, cancellationToken);
            var insert = db.CreateCommand();
            insert.Transaction = tx;
            // The consumed, completed and retired columns are left null, so the new grant starts
            // active and unconsumed.
            insert.CommandText = "INSERT INTO contact_clipboard_device_grants\n"
                + "(relay_domain, owner_user_id, participant_id, join_request_id, granting_device_id,\n"
                + " granting_device_public_spki, granting_device_public_hash, target_device_id,\n"
                + " target_device_public_spki, target_device_public_hash, grant_epoch, key_set_hash,\n"
                + " nonce, ciphertext, envelope_digest, created_at_utc)\n"
                + "VALUES (@relay, @owner, @participant, @request, @granting_device, @granting_spki,\n"
                + " @granting_hash, @target_device, @target_spki, @target_hash, @epoch, @keyset_hash,\n"
                + " @nonce, @ciphertext, @digest, @now);";
            AddGrantParameters(insert, command, digest, nowUtc);
            await insert.ExecuteNonQueryAsync(cancellationToken);
            saved++;
            // Each target is listed once, by ordinal comparison, even if several of its envelopes
            // were saved.
            if (!newRecipients.Contains(transcript.JoiningDeviceId, StringComparer.Ordinal))
                newRecipients.Add(transcript.JoiningDeviceId);
        }
        await tx.CommitAsync(cancellationToken);
        // Unchanged when every envelope was skipped; Created when at least one row was inserted.
        return new ContactClipboardAutoGrantsResult(
            saved > 0 ? ContactClipboardDirectoryMutation.Created : ContactClipboardDirectoryMutation.Unchanged,
            saved,
            newRecipients);
    }

    /// <summary>
    /// Only rows that look like auto grants are touched: a 32- or 36-character join id with no join
    /// request for the same owner. With includeCompleted set, completed auto grants are retired
    /// too; already retired rows keep their original time and reason.
    /// </summary>
    private static async Task RetireUncompletedAutoGrantsAsync(
        DbConnection db,
        DbTransaction tx,
        string relayDomain,
        string ownerUserId,
        string targetDeviceId,
        long grantEpoch,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken,
        bool includeCompleted = false)
    {
        var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText =
            """
UPDATE contact_clipboard_device_grants
SET retired_at_utc=@now, retired_reason=@reason
WHERE relay_domain=@relay AND owner_user_id=@owner AND target_device_id=@target
  AND grant_epoch=@epoch AND retired_at_utc IS NULL
  AND (@include_completed=1 OR completed_at_utc IS NULL)
  AND LENGTH(join_request_id) IN (32, 36)
  AND NOT EXISTS (
      SELECT 1 FROM device_join_requests j
      WHERE j.id=contact_clipboard_device_grants.join_request_id
        AND j.account_user_id=contact_clipboard_device_grants.owner_user_id
  );
""";
        command.AddParam("@now", UtcText(nowUtc));
        command.AddParam("@reason", AutoGrantSupersededRetiredReason);
        command.AddParam("@relay", relayDomain);
        command.AddParam("@owner", ownerUserId);
        command.AddParam("@target", targetDeviceId);
        command.AddParam("@epoch", grantEpoch);
        command.AddParam("@include_completed", includeCompleted ? 1 : 0);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Matches a completed, unretired grant at any epoch for this target and join id, provided no
    /// join request of the same owner has that id.
    /// </summary>
    private static async Task<bool> IsCompletedAutoGrantAsync(
        DbConnection db,
        DbTransaction tx,
        string relayDomain,
        string ownerUserId,
        string targetDeviceId,
        Guid joinRequestId,
        CancellationToken cancellationToken)
    {
        var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText =
            """
SELECT 1
FROM contact_clipboard_device_grants g
WHERE g.relay_domain=@relay AND g.owner_user_id=@owner AND g.target_device_id=@target
  AND g.join_request_id=@request AND g.retired_at_utc IS NULL AND g.completed_at_utc IS NOT NULL
  AND NOT EXISTS (
      SELECT 1 FROM device_join_requests j
      WHERE j.id=g.join_request_id AND j.account_user_id=g.owner_user_id
  )
LIMIT 1;
""";
        command.AddParam("@relay", relayDomain);
        command.AddParam("@owner", ownerUserId);
        command.AddParam("@target", targetDeviceId);
        // The id is written in the 32-character "N" form, so only grants stored in that form can
        // match.
        command.AddParam("@request", joinRequestId.ToString("N"));
        return await command.ExecuteScalarAsync(cancellationToken) is not null;
    }

    /// <summary>
    /// Eligible means unrevoked, owned by the account, not a server agent, with a published key
    /// whose stored Base64 text is exactly the canonical encoding of the given SPKI.
    /// </summary>
    private static async Task<bool> IsEligibleAutoGrantTargetAsync(
        DbConnection db,
        DbTransaction tx,
        string ownerUserId,
        string targetDeviceId,
        byte[] targetPublicSpki,
        CancellationToken cancellationToken)
    {
        // A device that still needs a custody proof is never eligible, even when its key matches.
        if (await DeviceCustodyProof.IsRequiredAsync(db, tx, ownerUserId, targetDeviceId, cancellationToken))
            return false;

        var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText =
            """
SELECT e2e_public_key
FROM devices
WHERE id=@device AND user_id=@owner AND revoked_at_utc IS NULL
  AND COALESCE(is_server_agent, 0)=0 AND e2e_public_key IS NOT NULL
  AND e2e_public_key_revision>0
LIMIT 1;
""";
        command.AddParam("@device", targetDeviceId);
        command.AddParam("@owner", ownerUserId);
        var stored = await command.ExecuteScalarAsync(cancellationToken) as string;
        return SameBase64(stored, targetPublicSpki);
    }

    /// <summary>
    /// Authoritative means active at this epoch and either completed, carrying a join id that is
    /// not 32 or 36 characters, or tied to an approved join request of the same owner. Uncompleted
    /// auto grants never count.
    /// </summary>
    private static async Task<bool> HasAuthoritativeActiveGrantAtEpochAsync(
        DbConnection db,
        DbTransaction tx,
        string relayDomain,
        string ownerUserId,
        string targetDeviceId,
        long grantEpoch,
        CancellationToken cancellationToken)
    {
        var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText =
            """
SELECT 1
FROM contact_clipboard_device_grants g
WHERE g.relay_domain=@relay AND g.owner_user_id=@owner AND g.target_device_id=@target
  AND g.grant_epoch=@epoch AND g.retired_at_utc IS NULL
  AND (
        g.completed_at_utc IS NOT NULL
     OR LENGTH(g.join_request_id) NOT IN (32, 36)
     OR EXISTS (
            SELECT 1 FROM device_join_requests j
            WHERE j.id=g.join_request_id
              AND j.account_user_id=g.owner_user_id
              AND j.status='approved'
        )
  )
LIMIT 1;
""";
        command.AddParam("@relay", relayDomain);
        command.AddParam("@owner", ownerUserId);
        command.AddParam("@target", targetDeviceId);
        command.AddParam("@epoch", grantEpoch);
        return await command.ExecuteScalarAsync(cancellationToken) is not null;
    }

    private static bool TryParseCanonicalP256Spki(string encoded, out byte[] publicSpki)
    {
        // Set first so every false return leaves an empty array rather than partial bytes.
        publicSpki = [];
        try
        {
            var bytes = Convert.FromBase64String(encoded);
            using var key = ECDiffieHellman.Create();
            key.ImportSubjectPublicKeyInfo(bytes, out var consumed);
            // The key is rejected if it has trailing bytes, a curve other than P-256, or DER that
            // does not re-export byte for byte. On failure the output is empty, and exceptions of
            // any other type propagate.
            if (consumed != bytes.Length
                || key.ExportParameters(false).Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value
                || !key.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(bytes))
                return false;
            publicSpki = bytes;
            return true;
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// A null raw value matches no case and returns false, which callers treat as a missing time.
    /// </summary>
    private static bool TryParseUtcValue(object raw, out DateTimeOffset parsed)
    {
        switch (raw)
        {
            case DateTimeOffset value:
                // An offset value is converted to UTC, so 12:00 at +02:00 becomes 10:00 UTC.
                parsed = value.ToUniversalTime();
                return true;
            case DateTime value:
                // A DateTime of any kind is relabelled as UTC without conversion, so a local 10:00
                // is read as 10:00 UTC. Text without an offset is assumed to be UTC. Any other
                // type fails.
                parsed = new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc));
                return true;
            case string text when DateTimeOffset.TryParse(
                text,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var offset):
                parsed = offset;
                return true;
        }
        // Any other type, including unparseable text, fails with the default value.
        parsed = default;
        return false;
    }
}
