/*
 * Decides whether an owner device may replace, or act on, a contact-clipboard key set that no live
 * device still holds, and records those decisions. GetOrphanRekeyHintAsync opens its own
 * connection and runs a chain of gates against the current directory record, ending with a check
 * for a live custody holder. The transaction-bound helpers answer the same kind of question inside
 * a caller's transaction: they try direct custody first, refuse if a live holder exists, and only
 * then accept weaker evidence of past custody. The grant helpers read and bind rows of
 * contact_clipboard_device_grants and device_join_requests, recomputing SHA-256 hashes of public
 * keys so that stored hashes can be checked against stored SPKIs. InsertRetiredAsync records a key
 * set as retired at a given epoch.
 */
using Microsoft.Data.Sqlite;
using System.Data.Common;
using VellaTor.Core.Crypto;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Server.Data;

namespace VellaTor.Server.ContactClipboard;

internal static partial class ContactClipboardKeysetStore
{
    /// <summary>
    /// Writes one console audit line on every call, then telemetry. An automatic (self-heal)
    /// decision raises a notice only when allowed, so a refused self-heal leaves just the audit
    /// line. A manual orphan rekey raises a notice either way, with the refusal reason folded into
    /// the event key. Example: automatic=true, operation="publish", refusal=null logs kind
    /// "self-heal-publish" with outcome=allowed and reports event "self-heal-publish-allowed".
    /// </summary>
    private static void ReportOrphanRekey(
        string ownerUserId,
        string callerDeviceId,
        ContactClipboardDirectoryRecord current,
        string? refusal,
        bool automatic,
        string operation)
    {
        var outcome = refusal is null ? "allowed" : "refused";
        var kind = automatic ? "self-heal-" + operation : "orphan-rekey";
        // When refusal is null, the reason field shows all_former_holders_revoked, the condition
        // that an allowed decision stands for.
        Console.WriteLine($"[contact-clipboard-audit] {kind} outcome={outcome} reason={refusal ?? "all_former_holders_revoked"} " +
            $"owner={ownerUserId} device={callerDeviceId} state={current.State} " +
            $"revision={current.DirectoryRevision} epoch={current.GrantEpoch}");
        if (automatic)
        {
            if (refusal is null)
                Telemetry.CaptureNotice(
                    "[contact-clipboard] seamless self-heal " + operation + ": every former holder of the key set is revoked; a remaining owner device replaced the contact keys",
                    "contact_clipboard", "self-heal-" + operation + "-allowed");
            return;
        }
        Telemetry.CaptureNotice(
            refusal is null
                ? "[contact-clipboard] orphan rekey: every former holder of the key set is revoked; a remaining owner device published new contact keys"
                : "[contact-clipboard] orphan rekey refused (" + refusal + ")",
            "contact_clipboard",
            refusal is null ? "orphan-rekey-publish-allowed" : "orphan-rekey-publish-refused-" + refusal);
    }
    /// <summary>
    /// Convenience wrapper that drops the approval flag and returns only whether this device may
    /// take the orphan path.
    /// </summary>
    public static async Task<bool> IsOrphanRekeyAvailableAsync(
        string dbPath,
        string relayDomain,
        string ownerUserId,
        string deviceId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        return (await GetOrphanRekeyHintAsync(
            dbPath, relayDomain, ownerUserId, deviceId, nowUtc, cancellationToken)).Available;
    }
    /// <summary>
    /// Gates run in order, and each failing gate returns a hint with both flags false. The gates
    /// are: a loaded, non-pending directory in Ready or Frozen state; OrphanCanRotateNow at nowUtc;
    /// an aged owner device relative to the account creation time; and this device qualifying for
    /// orphan rotation. The live-holder check runs only once all of them pass.
    /// </summary>
    public static async Task<OrphanRekeyHint> GetOrphanRekeyHintAsync(
        string dbPath,
        string relayDomain,
        string ownerUserId,
        string deviceId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // Opens its own connection with no transaction, so the answer is a snapshot that can
        // change before any later publish acts on it.
        await using var db = await DatabaseBootstrap.OpenConnectionAsync(dbPath, cancellationToken);
        // Custody verification is skipped here because this load only feeds the state, timing and
        // device gates below.
        var current = await LoadCurrentDirectoryAsync(
            db, relayDomain, ownerUserId, cancellationToken, transaction: null, allowPending: false,
            limitFeatureAccess: false, verifyKeySetCustody: false);
        if (current is null ||
            (current.State != ContactClipboardDirectoryState.Ready &&
             current.State != ContactClipboardDirectoryState.Frozen))
            return new OrphanRekeyHint(Available: false, LiveOwnerHolderCanApprove: false);
        if (!OrphanCanRotateNow(current, nowUtc))
            return new OrphanRekeyHint(Available: false, LiveOwnerHolderCanApprove: false);
        // The rotation-device check is skipped when no aged owner device exists, since || stops at
        // the first failing test.
        if (!await HasAgedOwnerDeviceAsync(db, ownerUserId, current.AccountCreatedAt, nowUtc, cancellationToken) ||
            !await HasOrphanRotationDeviceAsync(db, current, deviceId, cancellationToken))
            return new OrphanRekeyHint(Available: false, LiveOwnerHolderCanApprove: false);
        // The caller seeing "Orphan rekey available" can only mean one thing: this device is
        // allowed to REPLACE the keys. A live holder of the incumbent set can still approve a
        // device for exactly that set, so claiming it here would be a false promise.
        var liveHolderCanApprove = await HasLiveCustodyHolderAsync(
            db, null, current, allowRetiredPreviousEpoch: false, nowUtc, cancellationToken);
        // A live holder blocks the orphan path, so availability is withheld while one exists;
        // liveHolderCanApprove is returned beside it so the caller can offer approval instead.
        return new OrphanRekeyHint(Available: !liveHolderCanApprove, liveHolderCanApprove);
    }

    /// <summary>
    /// Returns true for either direct custody or orphaned-set evidence. Only the second raises a
    /// notice, because that is the path that lets a device act without holding the set through a
    /// qualifying grant. operation only labels the notice text and event key.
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
        var authority = await CustodyOrOrphanedSetAuthorityAsync(
            db, tx, current, deviceId, currentDevicePublicSpki,
            allowRetiredPreviousEpoch, nowUtc, cancellationToken);
        if (authority == KeyAuthority.OrphanedSetEvidence)
            Telemetry.CaptureNotice(
                $"[contact-clipboard] no live device holds the {current.State} key set; {operation} allowed for a live owner device",
                "contact_clipboard", "orphaned-keyset-" + operation);
        return authority != KeyAuthority.None;
    }

    /// <summary>
    /// Order matters here. A device with direct custody is accepted first. Otherwise any live
    /// custody holder yields None, so evidence of past custody is consulted only when no one on the
    /// account still holds the set. Checking evidence before the live-holder test would grant
    /// authority to a former holder while a live one exists.
    /// </summary>
    private static async Task<KeyAuthority> CustodyOrOrphanedSetAuthorityAsync(
        DbConnection db,
        DbTransaction tx,
        ContactClipboardDirectoryRecord current,
        string deviceId,
        byte[] currentDevicePublicSpki,
        bool allowRetiredPreviousEpoch,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        if (await HasContactCustodyAuthorityAsync(
            db, tx, current, deviceId, currentDevicePublicSpki,
            allowRetiredPreviousEpoch, cancellationToken))
            return KeyAuthority.Custody;
        if (await HasLiveCustodyHolderAsync(
            db, tx, current, allowRetiredPreviousEpoch,
            nowUtc, cancellationToken))
            return KeyAuthority.None;
        return await HasCustodyEvidenceAsync(
            db, tx, current, deviceId, currentDevicePublicSpki, cancellationToken)
            ? KeyAuthority.OrphanedSetEvidence
            : KeyAuthority.None;
    }

    /// <summary>
    /// Looser than HoldsCurrentSetOnItsKeyAsync: it accepts grants at the current or previous epoch
    /// whether retired or not, and it does not exclude device_sign_out. It still rejects cut grants
    /// and grants retired for a requester-code mismatch, auto-supersession or device revocation. A
    /// device that must supply device custody proof gets no evidence from here at all.
    /// </summary>
    private static async Task<bool> HasCustodyEvidenceAsync(
        DbConnection db,
        DbTransaction tx,
        ContactClipboardDirectoryRecord current,
        string deviceId,
        byte[] currentDevicePublicSpki,
        CancellationToken cancellationToken)
    {
        if (await DeviceCustodyProof.IsRequiredAsync(
                db, tx, current.OwnerUserId, deviceId, cancellationToken))
            return false;
        // Grant rows store the Base64 SHA-256 of the target device's SPKI, so the caller's key is
        // hashed the same way to match on the key and not just on the device id.
        var currentDeviceHash = System.Security.Cryptography.SHA256.HashData(currentDevicePublicSpki);
        // Being the recorded, uncut publisher of the current set on this same key counts as
        // evidence without any grant row.
        if (await IsUncutPublisherOnKeyAsync(
                db, tx, current, deviceId, currentDeviceHash, cancellationToken))
            return true;
        await using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // A grant counts only if it is completed, or its join_request_id has a length other than
        // 32 or 36 (the lengths of Guid text in "N" and "D" form), or an approved join request for
        // the same owner backs it. This keeps grants with still-pending approvals from counting.
        cmd.CommandText = """
SELECT 1
FROM contact_clipboard_device_grants g
WHERE g.relay_domain=@relay AND g.owner_user_id=@owner AND g.participant_id=@participant
  AND g.target_device_id=@device AND g.key_set_hash=@keyset_hash
  AND g.target_device_public_hash=@device_public_hash
  AND (g.grant_epoch=@epoch OR g.grant_epoch=@previous_epoch)
  AND (g.retired_reason IS NULL OR
       (g.retired_reason<>@mismatch_reason AND g.retired_reason<>@auto_superseded_reason
        AND g.retired_reason<>@device_revoked_reason))
""" + "\n  AND " + ContactKeyQuarantine.GrantNotCutSql("g") + """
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
        cmd.AddParam("@mismatch_reason", RequesterCodeMismatchRetiredReason);
        cmd.AddParam("@auto_superseded_reason", AutoGrantSupersededRetiredReason);
        cmd.AddParam("@device_revoked_reason", DeviceRevokedRetiredReason);
        cmd.AddParam("@relay", current.RelayDomain);
        cmd.AddParam("@owner", current.OwnerUserId);
        cmd.AddParam("@participant", ContactClipboardCanonical.ParticipantIdText(current.PublicKeySet.ParticipantId));
        cmd.AddParam("@device", deviceId);
        cmd.AddParam("@keyset_hash", Convert.ToBase64String(current.PublicKeySet.Hash()));
        cmd.AddParam("@device_public_hash", Convert.ToBase64String(currentDeviceHash));
        cmd.AddParam("@epoch", current.GrantEpoch);
        // With GrantEpoch 5, the query matches grants at epochs 5 and 4.
        cmd.AddParam("@previous_epoch", current.GrantEpoch - 1);
        // ExecuteScalarAsync yields null when no row matches, so any returned row means evidence
        // exists.
        return await cmd.ExecuteScalarAsync(cancellationToken) is not null;
    }

    /// <summary>Some device on the account still holds the current key set, so a new device
    /// must be provisioned through a grant rather than by rotating the keys away.</summary>
    private static Task<bool> HasLiveCustodyHolderAsync(
        DbConnection db,
        DbTransaction? tx,
        ContactClipboardDirectoryRecord current,
        bool allowRetiredPreviousEpoch,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        // tx may be null here, which GetOrphanRekeyHintAsync relies on because it calls this
        // outside any transaction.
        return HasOtherApproverAsync(
            db, tx, current, allowRetiredPreviousEpoch,
            approvingDeviceId: null, nowUtc, cancellationToken);
    }
    /// <summary>
    /// Direct custody needs both conditions: the device is not flagged as needing device custody
    /// proof, and it holds the current set on the key it presents. The proof requirement is checked
    /// first, so the grant query is skipped for flagged devices.
    /// </summary>
    private static async Task<bool> HasContactCustodyAuthorityAsync(
        DbConnection db,
        DbTransaction tx,
        ContactClipboardDirectoryRecord current,
        string deviceId,
        byte[] currentDevicePublicSpki,
        bool allowRetiredPreviousEpoch,
        CancellationToken cancellationToken)
    {
        var requiresDeviceCustody = await DeviceCustodyProof.IsRequiredAsync(
            db, tx, current.OwnerUserId, deviceId, cancellationToken);
        return !requiresDeviceCustody &&
            await HoldsCurrentSetOnItsKeyAsync(
                db, tx, current, deviceId, currentDevicePublicSpki,
                allowRetiredPreviousEpoch, cancellationToken);
    }
    /// <summary>
    /// True only when the directory names this device id (ordinal match) and this key hash as
    /// publisher, and ContactKeyQuarantine still counts that publisher record. The quarantine query
    /// runs only after the in-memory comparison succeeds. FixedTimeEquals returns false for arrays
    /// of different lengths.
    /// </summary>
    private static async Task<bool> IsUncutPublisherOnKeyAsync(
        DbConnection db,
        DbTransaction tx,
        ContactClipboardDirectoryRecord current,
        string deviceId,
        byte[] deviceHash,
        CancellationToken cancellationToken)
    {
        var returnedFetchState = string.Equals(current.PublishedByDeviceId, deviceId, StringComparison.Ordinal) &&
            System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                current.PublishedByDevicePublicHash, deviceHash);
        return returnedFetchState && await ContactKeyQuarantine.PublisherRecordCountsAsync(
            db, tx, current.RelayDomain, current.OwnerUserId, deviceId, cancellationToken);
    }
    /// <summary>
    /// Strict custody check. Outside the publisher case, a grant must target this device and key
    /// for the current key-set hash, be uncut, and be approved in the same way as in
    /// HasCustodyEvidenceAsync. It must also be unretired at the current epoch or, when
    /// allowRetiredPreviousEpoch is set, retired at the previous epoch for a reason other than
    /// sign-out, code mismatch, auto-supersession or revocation.
    /// </summary>
    private static async Task<bool> HoldsCurrentSetOnItsKeyAsync(
        DbConnection db,
        DbTransaction tx,
        ContactClipboardDirectoryRecord current,
        string deviceId,
        byte[] currentDevicePublicSpki,
        bool allowRetiredPreviousEpoch,
        CancellationToken cancellationToken)
    {
        var currentDeviceHash = System.Security.Cryptography.SHA256.HashData(currentDevicePublicSpki);
        if (await IsUncutPublisherOnKeyAsync(
                db, tx, current, deviceId, currentDeviceHash, cancellationToken))
            return true;
        await using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // A retired grant at the current epoch never matches, and neither does an unretired grant
        // at the previous epoch.
        cmd.CommandText = """
SELECT 1
FROM contact_clipboard_device_grants g
WHERE g.relay_domain=@relay AND g.owner_user_id=@owner AND g.participant_id=@participant
  AND g.target_device_id=@device AND g.key_set_hash=@keyset_hash
  AND g.target_device_public_hash=@device_public_hash
""" + "\n  AND " + ContactKeyQuarantine.GrantNotCutSql("g") + """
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
  AND (
        (g.grant_epoch=@epoch AND g.retired_at_utc IS NULL)
     OR (@allow_previous=1 AND g.grant_epoch=@previous_epoch AND g.retired_at_utc IS NOT NULL
         AND (g.retired_reason IS NULL OR
              (g.retired_reason<>@sign_out_reason
               AND g.retired_reason<>@mismatch_reason
               AND g.retired_reason<>@auto_superseded_reason
               AND g.retired_reason<>@device_revoked_reason)))
  )
LIMIT 1;
""";
        cmd.AddParam("@relay", current.RelayDomain);
        cmd.AddParam("@owner", current.OwnerUserId);
        cmd.AddParam("@participant", ContactClipboardCanonical.ParticipantIdText(current.PublicKeySet.ParticipantId));
        cmd.AddParam("@device", deviceId);
        cmd.AddParam("@keyset_hash", Convert.ToBase64String(current.PublicKeySet.Hash()));
        cmd.AddParam("@device_public_hash", Convert.ToBase64String(currentDeviceHash));
        cmd.AddParam("@epoch", current.GrantEpoch);
        cmd.AddParam("@previous_epoch", current.GrantEpoch - 1);
        // Bound as 1 or 0 because the SQL tests @allow_previous=1.
        cmd.AddParam("@allow_previous", allowRetiredPreviousEpoch ? 1 : 0);
        cmd.AddParam("@sign_out_reason", "device_sign_out");
        cmd.AddParam("@mismatch_reason", RequesterCodeMismatchRetiredReason);
        cmd.AddParam("@auto_superseded_reason", AutoGrantSupersededRetiredReason);
        cmd.AddParam("@device_revoked_reason", DeviceRevokedRetiredReason);
        return await cmd.ExecuteScalarAsync(cancellationToken) is not null;
    }
    /// <summary>
    /// Returns the join request's status only when the row for this request id and owner names the
    /// same joining device and a public key equal, by SameBase64, to the one in the grant
    /// transcript. No row, a null key or any mismatch gives null, so an unknown request and a
    /// transcript that disagrees with its request look alike to the caller.
    /// </summary>
    private static async Task<string?> LoadMatchingJoinStatusAsync(
        DbConnection db,
        DbTransaction tx,
        ContactClipboardGrantCommand command,
        CancellationToken cancellationToken)
    {
        var transcript = command.Envelope.Transcript;
        await using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
SELECT joining_device_id, joining_e2e_public_key, status
FROM device_join_requests
WHERE id=@request AND account_user_id=@owner LIMIT 1;
""";
        // Request ids are looked up in "N" form (32 hex digits, no hyphens), the same form that
        // AddGrantParameters writes.
        cmd.AddParam("@request", transcript.JoinRequestId.ToString("N"));
        cmd.AddParam("@owner", command.OwnerUserId);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken) ||
            !string.Equals(reader.GetString(0), transcript.JoiningDeviceId, StringComparison.Ordinal) ||
            reader.IsDBNull(1) ||
            !SameBase64(reader.GetString(1), transcript.JoiningDevicePublicSpki))
            return null;
        return reader.GetString(2);
    }
    /// <summary>
    /// Returns data only for an approved request of this owner whose joining device is
    /// targetDeviceId and whose key is present, otherwise null. The user's id becomes
    /// OwnerParticipantId and must parse as a hyphenated "D" Guid, or ParseExact throws
    /// FormatException.
    /// </summary>
    private static async Task<(Guid OwnerParticipantId, string JoiningDeviceId, string JoiningDevicePublicSpki)?> LoadApprovedTargetAsync(
        DbConnection db,
        DbTransaction tx,
        string ownerUserId,
        string targetDeviceId,
        Guid joinRequestId,
        CancellationToken cancellationToken)
    {
        await using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
SELECT u.id, j.joining_device_id, j.joining_e2e_public_key
FROM device_join_requests j
JOIN users u ON u.id=j.account_user_id
WHERE j.id=@request AND j.account_user_id=@owner AND j.joining_device_id=@device
  AND j.status='approved' AND j.joining_e2e_public_key IS NOT NULL
LIMIT 1;
""";
        cmd.AddParam("@request", joinRequestId.ToString("N"));
        cmd.AddParam("@owner", ownerUserId);
        cmd.AddParam("@device", targetDeviceId);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            return null;
        return (Guid.ParseExact(reader.GetString(0), "D"), reader.GetString(1),
            reader.GetString(2));
    }
    /// <summary>
    /// Loads the single unretired grant for a join request and checks it before returning. Stored
    /// key hashes must equal SHA-256 of the stored SPKIs, the envelope must pass ValidateShape, and
    /// the stored digest must equal EnvelopeDigest recomputed from the fields. A hash or digest
    /// failure throws InvalidDataException, so null means only that no unretired row exists.
    /// </summary>
    private static async Task<ContactClipboardStoredGrant?> ReadStoredGrantAsync(
        DbConnection db,
        DbTransaction tx,
        string relayDomain,
        string ownerUserId,
        Guid joinRequestId,
        CancellationToken cancellationToken)
    {
        await using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
SELECT participant_id, granting_device_id, granting_device_public_spki,
       granting_device_public_hash, target_device_id, target_device_public_spki,
       target_device_public_hash, grant_epoch, key_set_hash, nonce, ciphertext,
       envelope_digest, created_at_utc
FROM contact_clipboard_device_grants
WHERE relay_domain=@relay AND owner_user_id=@owner AND join_request_id=@request
  AND retired_at_utc IS NULL LIMIT 1;
""";
        cmd.AddParam("@relay", relayDomain);
        cmd.AddParam("@owner", ownerUserId);
        cmd.AddParam("@request", joinRequestId.ToString("N"));
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            return null;
        // Columns 3 and 6 hold the stored hashes, which are checked just below. The transcript
        // itself is built only from ids and SPKIs.
        var transcript = new ContactClipboardDeviceGrantTranscript(
            relayDomain, Guid.ParseExact(reader.GetString(0), "D"), joinRequestId,
            reader.GetString(1), Convert.FromBase64String(reader.GetString(2)),
            reader.GetString(4), Convert.FromBase64String(reader.GetString(5)));
        if (!SameBase64(reader.GetString(3), System.Security.Cryptography.SHA256.HashData(transcript.GrantingDevicePublicSpki)) ||
            !SameBase64(reader.GetString(6), System.Security.Cryptography.SHA256.HashData(transcript.JoiningDevicePublicSpki)))
            throw new InvalidDataException("Contact Clipboard device grant public key hash is invalid.");
        // A negative stored epoch makes the checked cast to ulong throw OverflowException instead
        // of wrapping to a huge value.
        var envelope = new ContactClipboardDeviceGrantEnvelope(
            transcript, checked((ulong)reader.GetI64(7)), Convert.FromBase64String(reader.GetString(8)),
            Convert.FromBase64String(reader.GetString(9)), Convert.FromBase64String(reader.GetString(10))
        );
        envelope.ValidateShape();
        var storedDigest = Convert.FromBase64String(reader.GetString(11));
        // Constant-time digest comparison; a mismatch means the row's fields no longer agree with
        // the digest stored beside them.
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                storedDigest, EnvelopeDigest(envelope)))
            throw new InvalidDataException("Contact Clipboard device grant integrity is invalid.");
        // The creation time is parsed with invariant culture and RoundtripKind, so the stored
        // offset is kept regardless of server locale.
        return new ContactClipboardStoredGrant(ownerUserId, envelope, storedDigest, DateTimeOffset.Parse(
            reader.GetString(12), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind));
    }
    /// <summary>
    /// Binds every column value for a grant write from the command's envelope; the parameter named
    /// db is the command itself. Public-key hashes are computed here from the SPKIs, so they agree
    /// with the check in ReadStoredGrantAsync. The digest comes from the caller and is not computed
    /// here.
    /// </summary>
    private static void AddGrantParameters(
        DbCommand db,
        ContactClipboardGrantCommand command,
        byte[] digest,
        DateTimeOffset nowUtc)
    {
        var envelope = command.Envelope;
        var transcript = envelope.Transcript;
        db.AddParam("@relay", transcript.RelayDomain);
        db.AddParam("@owner", command.OwnerUserId);
        db.AddParam("@participant", ContactClipboardCanonical.ParticipantIdText(transcript.OwnerParticipantId));
        db.AddParam("@request", transcript.JoinRequestId.ToString("N"));
        db.AddParam("@granting_device", transcript.GrantingDeviceId);
        db.AddParam("@granting_spki", Convert.ToBase64String(transcript.GrantingDevicePublicSpki));
        db.AddParam("@granting_hash", Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(transcript.GrantingDevicePublicSpki)));
        db.AddParam("@target_device", transcript.JoiningDeviceId);
        db.AddParam("@target_spki", Convert.ToBase64String(transcript.JoiningDevicePublicSpki));
        db.AddParam("@target_hash", Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(transcript.JoiningDevicePublicSpki)));
        // The checked cast makes an epoch above long.MaxValue throw OverflowException rather than
        // store a negative number.
        db.AddParam("@epoch", checked((long)envelope.GrantEpoch));
        db.AddParam("@keyset_hash", Convert.ToBase64String(envelope.KeySetHash));
        db.AddParam("@nonce", Convert.ToBase64String(envelope.Nonce));
        db.AddParam("@ciphertext", Convert.ToBase64String(envelope.Ciphertext));
        db.AddParam("@digest", Convert.ToBase64String(digest));
        db.AddParam("@now", UtcText(nowUtc));
    }
    /// <summary>
    /// Records the directory's current key set as retired at retiredEpoch. The conflict key is
    /// relay, participant and key-set hash, not owner or epoch. Retiring the same set again
    /// therefore leaves the first row's epoch and time unchanged and raises no error.
    /// </summary>
    private static async Task InsertRetiredAsync(
        DbConnection db,
        DbTransaction tx,
        ContactClipboardDirectoryRecord current,
        long retiredEpoch,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        await using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = DbDialect.Ddl("""
INSERT INTO contact_clipboard_retired_keysets
(relay_domain, owner_user_id, participant_id, key_set_id, key_set_hash, retired_epoch, retired_at_utc)
VALUES (@relay, @owner, @participant, @keyset, @hash, @epoch, @now)
ON CONFLICT(relay_domain, participant_id, key_set_hash) DO NOTHING;
""");
        cmd.AddParam("@relay", current.RelayDomain);
        cmd.AddParam("@owner", current.OwnerUserId);
        cmd.AddParam("@participant", ContactClipboardCanonical.ParticipantIdText(current.PublicKeySet.ParticipantId));
        cmd.AddParam("@keyset", ContactClipboardCanonical.ParticipantIdText(current.PublicKeySet.KeySetId));
        cmd.AddParam("@hash", Convert.ToBase64String(current.PublicKeySet.Hash()));
        cmd.AddParam("@epoch", retiredEpoch);
        cmd.AddParam("@now", UtcText(nowUtc));
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }
}
