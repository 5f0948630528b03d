using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using VellaTor.Core.Crypto;
using VellaTor.Core.Data;

namespace VellaTor.Server.ContactClipboard;

internal static partial class ContactClipboardKeysetStore
{
    // A test hook wins over the assigned override, which wins over production.
    // Resolved at the top of every write, so a replacement parked on lane access
    // still sees hooks installed after startup.
    internal static TimeSpan CurrentOrphanRekeyCooldown => EffectiveOrphanRekeyCooldown;

    static TimeSpan EffectiveOrphanRekeyCooldown =>
        OrphanRekeyCooldownTestHook.Value
        ?? OrphanRekeyCooldownOverride
        ?? OrphanRekeyCooldown;

    /// <summary>
    /// Every published row starts in CurrentState. The stored hash is the one ReadDirectoryRecord
    /// recomputes and grants are checked against. Both Guids use the same canonical text.
    /// </summary>
    static void AddKeySetParameters(
        DbCommand db,
        ContactClipboardPublishCommand command,
        byte[] publisherDevicePublicSpki,
        DateTimeOffset nowUtc)
    {
        var keySet = command.Candidate;
        db.AddParam("@relay", keySet.RelayDomain);
        db.AddParam("@owner", command.OwnerUserId);
        db.AddParam("@participant", ContactClipboardCanonical.ParticipantIdText(keySet.ParticipantId));
        db.AddParam("@keyset", ContactClipboardCanonical.ParticipantIdText(keySet.KeySetId));
        db.AddParam("@receive", Convert.ToBase64String(keySet.ReceivePublicKey));
        db.AddParam("@signing", Convert.ToBase64String(keySet.SigningPublicKey));
        db.AddParam("@signature", Convert.ToBase64String(keySet.SelfSignature));
        db.AddParam("@hash", Convert.ToBase64String(keySet.Hash()));
        db.AddParam("@state", CurrentState);
        db.AddParam("@device", command.CallerDeviceId);
        // The publisher key is stored as the base64 text of the SHA-256 of the raw SPKI bytes.
        // OrphanRekeyRefusalAsync and HoldsEvidenceOnItsCurrentKeyAsync recompute exactly this
        // form, so changing the encoding would stop every caller from matching its own
        // publication.
        db.AddParam("@device_public_hash", Convert.ToBase64String(SHA256.HashData(publisherDevicePublicSpki)));
        db.AddParam("@now", UtcText(nowUtc));
    }

    // Read only the initiation identity's own directory state. The key-set row is
    // limited to that participant, and its key-set hash plus self-signature are
    // recomputed before anything is disclosed, so a corrupted row fails closed.
    static async Task<ContactClipboardDirectoryRecord?> ReadOwnerAsync(
        DbConnection db, DbTransaction tx, string relayDomain, string ownerUserId, CancellationToken cancellationToken)
    {
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
SELECT k.relay_domain, k.owner_user_id, k.participant_id, k.key_set_id,
       k.receive_public_key, k.signing_public_key, k.self_signature,
       k.key_set_hash, k.directory_revision, k.grant_epoch, k.state,
       k.published_by_device_id, k.published_by_device_public_hash,
       k.last_reset_id, u.participant_id
FROM contact_clipboard_keysets k
JOIN users u ON u.id=k.owner_user_id
WHERE k.relay_domain=@relay AND k.owner_user_id=@owner LIMIT 1;
""";
        cmd.AddParam("@relay", relayDomain);
        cmd.AddParam("@owner", ownerUserId);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        // No row returns null. A row that does not read back cleanly throws rather than returning
        // null.
        return await reader.ReadAsync(cancellationToken) ? ReadDirectoryRecord(reader) : null;
    }

    static ContactClipboardDirectoryRecord ReadDirectoryRecord(DbDataReader reader)
    {
        var state = reader.GetString(10);
        // Any state outside these two throws rather than being treated as absent. Column ordinals
        // follow the SELECT list in ReadOwnerAsync, so both must change together.
        if (state is not CurrentState and not RekeyRequiredState)
            throw new InvalidDataException("Contact Clipboard directory state is unsupported.");
        var participant = ParseParticipant(reader.GetString(2));
        // The row's participant has to equal the owning user's participant, so a row that names
        // another user's participant throws.
        var keyParticipant = ParseParticipant(reader.GetString(14));
        if (participant != keyParticipant)
            throw new InvalidDataException("Contact Clipboard directory participant binding is invalid.");
        var keySet = new ContactClipboardPublicKeySet(
            reader.GetString(0), participant, Guid.ParseExact(reader.GetString(3), "D"),
            Convert.FromBase64String(reader.GetString(4)), Convert.FromBase64String(reader.GetString(5)),
            Convert.FromBase64String(reader.GetString(6)));
        keySet.Validate();
        // The stored hash must equal the hash recomputed from the decoded keys, so a row whose key
        // columns changed without its hash throws. Malformed base64 in any column throws
        // FormatException from Convert.
        if (!SameBase64(reader.GetString(7), keySet.Hash()))
            throw new InvalidDataException("Contact Clipboard directory key set hash is invalid.");
        return new ContactClipboardDirectoryRecord(
            reader.GetString(0), reader.GetString(1), keySet, reader.GetI64(8), reader.GetI64(9), state,
            reader.GetString(11), Convert.FromBase64String(reader.GetString(12)),
            reader.IsDBNull(13) ? null : reader.GetString(13));
    }

    // The granting device's authority is re-proven from the database under the
    // keyset transaction, so a record or envelope merely resembling one the
    // device holds is refused.
    static async Task<bool> ValidateGrantBaseAuthorityAsync(
        DbConnection db, DbTransaction tx, ContactClipboardGrantCommand command, CancellationToken cancellationToken)
    {
        var envelope = command.Envelope;
        var transcript = envelope.Transcript;
        var owner = await LoadAuthorizedOwnerDeviceAsync(
            db, tx, command.OwnerUserId, command.CallerDeviceId, cancellationToken);
        // The caller must be an authorised device of this owner, bound to the transcript's owner
        // participant, before the directory row is read.
        if (owner is null || owner.ParticipantId != transcript.OwnerParticipantId) return false;
        var current = await ReadOwnerAsync(db, tx, transcript.RelayDomain, command.OwnerUserId, cancellationToken);
        RequireOwnerBinding(current, owner.ParticipantId);
        if (current is null || current.State != CurrentState
            || current.DirectoryRevision != command.ExpectedDirectoryRevision
            || current.GrantEpoch != checked((long)envelope.GrantEpoch)
            || !CryptographicOperations.FixedTimeEquals(
                current.PublicKeySet.Hash(), envelope.KeySetHash))
            return false;

        var check = db.CreateCommand();
        check.Transaction = tx;
        check.CommandText = """
SELECT e2e_public_key FROM devices
WHERE id=@device AND user_id=@owner AND revoked_at_utc IS NULL LIMIT 1;
""";
        check.AddParam("@device", command.CallerDeviceId);
        check.AddParam("@owner", command.OwnerUserId);
        var grantingKeyUsed = await check.ExecuteScalarAsync(cancellationToken) as string;
        // Both the stored key of the unrevoked device and the device id must match the transcript,
        // so a transcript naming a different granting device is refused.
        return SameBase64(grantingKeyUsed, transcript.GrantingDevicePublicSpki)
               && string.Equals(
                   command.CallerDeviceId, transcript.GrantingDeviceId, StringComparison.Ordinal);
    }

    static async Task<bool> LockGrantAuthorityRowsAsync(
        DbConnection db,
        DbTransaction tx,
        ContactClipboardGrantCommand command,
        CancellationToken cancellationToken,
        byte[]? previousTargetPublicSpki = null)
    {
        var transcript = command.Envelope.Transcript;
        // Rows are locked in a fixed order: granting device, joining device, then the key set.
        // When previousTargetPublicSpki is given, the joining device is matched on that key
        // instead of the transcript's key.
        foreach (var (deviceId, publicSpki) in new[]
        {
            (transcript.GrantingDeviceId, transcript.GrantingDevicePublicSpki),
            (transcript.JoiningDeviceId, previousTargetPublicSpki ?? transcript.JoiningDevicePublicSpki)
        })
        {
            var lockDevice = db.CreateCommand();
            lockDevice.Transaction = tx;
            lockDevice.CommandText = """
UPDATE devices SET id=id
WHERE id=@device AND user_id=@owner AND revoked_at_utc IS NULL
  AND e2e_public_key=@public_key;
""";
            lockDevice.AddParam("@device", deviceId);
            lockDevice.AddParam("@owner", command.OwnerUserId);
            lockDevice.AddParam("@public_key", Convert.ToBase64String(publicSpki));
            // Each no-op UPDATE takes the row's write lock and re-asserts its conditions in the
            // same statement. Zero rows means the device was revoked, moved to another user, or
            // changed its key. Locks already taken stay held until the transaction ends.
            if (await lockDevice.ExecuteNonQueryAsync(cancellationToken) != 1) return false;
        }
        var lockKeySet = db.CreateCommand();
        lockKeySet.Transaction = tx;
        // This re-asserts under a write lock the same state, revision, epoch and hash that
        // ValidateGrantBaseAuthorityAsync read. Any change in between makes it touch zero rows.
        lockKeySet.CommandText = """
UPDATE contact_clipboard_keysets SET directory_revision=directory_revision
WHERE relay_domain=@relay AND owner_user_id=@owner AND participant_id=@participant
  AND state=@current AND directory_revision=@revision AND grant_epoch=@epoch
  AND key_set_hash=@keyset_hash;
""";
        lockKeySet.AddParam("@relay", transcript.RelayDomain);
        lockKeySet.AddParam("@owner", command.OwnerUserId);
        lockKeySet.AddParam("@participant", ContactClipboardCanonical.ParticipantIdText(transcript.OwnerParticipantId));
        lockKeySet.AddParam("@current", CurrentState);
        lockKeySet.AddParam("@revision", command.ExpectedDirectoryRevision);
        lockKeySet.AddParam("@epoch", checked((long)command.Envelope.GrantEpoch));
        lockKeySet.AddParam("@keyset_hash", Convert.ToBase64String(command.Envelope.KeySetHash));
        return await lockKeySet.ExecuteNonQueryAsync(cancellationToken) == 1;
    }

    // Whether this device holds the contact key for the owner's family right
    // now. Any one live keyset it published for the owner counts: every group
    // holds only that family's own current key set, so a family switcher who
    // published for one contact must still clear the re-verification custody
    // hold when a different contact's code is lifted (the holding is per
    // device); a current grant whose copy was retired by that backlog's own
    // flow also counts, because the device already holds the family key and
    // only that flow's processing gates are pending. A grant held only on a
    // lifted-key-conflict retirement is deliberately excluded: nothing was
    // retired from this device and it never acknowledged the family key.
    public static async Task<bool> HoldsCurrentContactKeySetAsync(
        DbConnection db, DbTransaction tx, string ownerUserId, string deviceId,
        CancellationToken cancellationToken = default)
        => await ClassifyCurrentContactKeyHoldingAsync(db, tx, ownerUserId, deviceId, cancellationToken)
            is ContactKeyHolding.Holder;

    internal static async Task<ContactKeyHolding> ClassifyCurrentContactKeyHoldingAsync(
        DbConnection db, DbTransaction tx, string ownerUserId, string deviceId,
        CancellationToken cancellationToken = default)
    {
        // A device that is no longer authorised to own a key anywhere (revoked,
        // gone, or not in this family) is not a holder by this definition even
        // if a grant row of its own still names it as published_by.
        var custodyDevice = await LoadAuthorizedOwnerDeviceAsync(
            db, tx, ownerUserId, deviceId, cancellationToken);
        if (custodyDevice is null)
            return ContactKeyHolding.NotHolder;
        var sets = new List<(string RelayDomain, string State)>();
        var rows = db.CreateCommand();
        rows.Transaction = tx;
        rows.CommandText = """
SELECT relay_domain, state FROM contact_clipboard_keysets
WHERE owner_user_id=@owner AND state IN (@current, @rekey);
""";
        rows.AddParam("@owner", ownerUserId);
        rows.AddParam("@current", CurrentState);
        rows.AddParam("@rekey", RekeyRequiredState);
        await using (var reader = await rows.ExecuteReaderAsync(cancellationToken))
            while (await reader.ReadAsync(cancellationToken))
                sets.Add((reader.GetString(0), reader.GetString(1)));
        var rekeying = false;
        foreach (var (relayDomain, setState) in sets)
        {
            // A rekey-required set is not examined for holding. It only turns a final NotHolder
            // into RekeyRequiredOnly.
            if (setState == RekeyRequiredState)
            {
                rekeying = true;
                continue;
            }
            // Each current set is re-read through full validation, so a corrupt row throws here
            // instead of being skipped.
            var record = await ReadOwnerAsync(db, tx, relayDomain, ownerUserId, cancellationToken);
            if (record is not null && await HoldsCurrentSetOnItsKeyAsync(
                    db, tx, record, deviceId, custodyDevice.PublicSpki,
                    false, cancellationToken))
            {
                // The custody hold is consulted only once a holding is found. The first matching
                // set decides the result.
                var cut = await DeviceCustodyProof.IsRequiredAsync(
                    db, tx, ownerUserId, deviceId, cancellationToken);
                return cut ? ContactKeyHolding.HolderButCustodyRequired : ContactKeyHolding.Holder;
            }
        }
        return rekeying ? ContactKeyHolding.RekeyRequiredOnly : ContactKeyHolding.NotHolder;
    }

    // Marker written on the occupied row's lineage when an orphan rekey replaces
    // the key set. It is the hook a restore or a published re-verification clears
    // a cut with: restoring matching backup bytes proves custody, not possession
    // of the newly rekeyed family, and without this marker the orphan check -
    // which a cut makes a total bypass - could rewrap the matching backup onto a
    // replacement key and clear the cut while the family still holds only the old
    // key. Clearing evaluates against the device's CURRENT holder status, not the
    // status before the rekey, so a formerly held; currently required, currently
    // excluded or currently asymmetric device keeps its cut and the marker stays.

    // Preconditions of an orphan rekey, read through the same custody interfaces
    // the cuts are written through (the cut marker, DeviceCustodyProof for the
    // caller's own standing, and the surviving holders' evidence). An uncut
    // family keeps its cross-key invariant untouched. current is the occupied
    // row, its publisher included.
    static async Task<OrphanRekeyCheck> OrphanRekeyRefusalAsync(
        DbConnection db, DbTransaction tx,
        ContactClipboardDirectoryRecord current,
        string callerDeviceId, byte[] callerPublicSpki, DateTimeOffset nowUtc,
        CancellationToken cancellationToken,
        bool allowCurrentState = false)
    {
        // Normally a cut-marked row needs replacing. Restore and re-verification
        // replace a key on a healthy family with no marker involved, and they
        // borrow this same cool-down and availability anchor, so they may reach
        // the tail with a current row the caller's own proof holds.
        if (current.State != RekeyRequiredState &&
            (!allowCurrentState || current.State != CurrentState))
            return new(Refusal: "not_rekey_required", AvailableAtUtc: null);
        // Suspension and a self-lifted key both refuse before any holder is counted. Their order
        // decides which reason is reported when both apply.
        if (await DeviceCustodyProof.IsRequiredAsync(
                db, tx, current.OwnerUserId, callerDeviceId, cancellationToken))
            return new(Refusal: "device_suspended", AvailableAtUtc: null);
        if (await DeviceCustodyProof.IsSelfLiftedAsync(
                db, tx, current.OwnerUserId, callerDeviceId, cancellationToken))
            return new(Refusal: "self_lifted_key", AvailableAtUtc: null);
        // What the caller acknowledged, whatever the row publishes now.
        var callerHash = SHA256.HashData(callerPublicSpki);
        var callerOnItsKey = string.Equals(
                current.PublishedByDeviceId, callerDeviceId, StringComparison.Ordinal)
            && CryptographicOperations.FixedTimeEquals(
                current.PublishedByDevicePublicHash, callerHash);
        // IsUncutPublisherOnKeyAsync is only consulted when the caller is the publisher on the
        // same key.
        var callerHeldUncut = callerOnItsKey &&
            await IsUncutPublisherOnKeyAsync(
                db, tx, current, callerDeviceId, callerHash, cancellationToken);
        // The publisher always counts as a holder, even when no grant row names it. It starts out
        // as not uncut until its publisher record or a grant proves otherwise.
        var holders = new HashSet<string>(StringComparer.Ordinal)
            { current.PublishedByDeviceId };
        var uncutHolders = new HashSet<string>(StringComparer.Ordinal);
        // A publisher whose own reset revoked the active record still retains the
        // key evidence of the key set it published. Count that residual holder
        // from the durable publisher record even when no grant remains, so it
        // cannot be orphaned away. The join is family- and participant-scoped:
        // another device's grant, a repeat of the same row, or a foreign key can
        // never satisfy it.
        if (await ContactKeyQuarantine.PublisherRecordCountsAsync(
                db, tx, current.RelayDomain, current.OwnerUserId,
                current.PublishedByDeviceId, cancellationToken))
            uncutHolders.Add(current.PublishedByDeviceId);
        var holderRows = db.CreateCommand();
        holderRows.Transaction = tx;
        holderRows.CommandText = $"""
SELECT g.target_device_id, g.target_device_public_hash,
       CASE WHEN {ContactKeyQuarantine.GrantNotCutSql("g")} THEN 1 ELSE 0 END
FROM contact_clipboard_device_grants g
WHERE g.relay_domain=@relay AND g.owner_user_id=@owner AND g.participant_id=@participant
  AND g.key_set_hash=@keyset_hash
  AND (g.retired_reason IS NULL OR g.retired_reason<>@mismatch_reason);
""";
        holderRows.AddParam("@relay", current.RelayDomain);
        holderRows.AddParam("@owner", current.OwnerUserId);
        holderRows.AddParam("@participant",
            ContactClipboardCanonical.ParticipantIdText(current.PublicKeySet.ParticipantId));
        holderRows.AddParam("@keyset_hash", Convert.ToBase64String(current.PublicKeySet.Hash()));
        holderRows.AddParam("@mismatch_reason", RequesterCodeMismatchRetiredReason);
        var callerHashText = Convert.ToBase64String(callerHash);
        await using (var reader = await holderRows.ExecuteReaderAsync(cancellationToken))
            while (await reader.ReadAsync(cancellationToken))
            {
                var deviceId = reader.GetString(0);
                holders.Add(deviceId);
                // The CASE value can come back as a different integer type depending on the
                // provider. Converting it keeps the test independent of that type.
                var notCut = Convert.ToInt64(
                    reader.GetValue(2), CultureInfo.InvariantCulture) == 1;
                if (notCut) uncutHolders.Add(deviceId);
                // The caller is matched on both its device id and the hash of its current key. A
                // grant row with a NULL hash, or under an older key, leaves the caller's flags
                // unchanged.
                if (string.Equals(deviceId, callerDeviceId, StringComparison.Ordinal) &&
                    !reader.IsDBNull(1) && string.Equals(
                        reader.GetString(1), callerHashText, StringComparison.Ordinal))
                {
                    callerOnItsKey = true;
                    if (notCut) callerHeldUncut = true;
                }
            }
        // Availability is the later of each never-accounted evidence and the
        // moment each accounted-of holder is removed from contact. Removal is
        // the retirement of every grant the holder holds under its CURRENT key -
        // the replaced key, which is exactly what this check can still see after
        // a retirement retires every grant under the occupied hash. A current
        // grant keeps contact and forces a definitive refusal. Before the cut it
        // matters too: a holder removed by the very reset that cut the family is
        // removed at the cut instant, its cut marker recording that, so a cut
        // days ago does not bank the cool-down for years. A device whose grant
        // was cut leaves the removed set afterwards, because its cut marker is
        // the evidence keeping it never-held; a device with no cut behind its
        // departure cannot be proven custodied, so its absence falls back to the
        // cut instant rather than to an absence that proves nothing. A holder
        // the family still acknowledges as current refuses outright instead of
        // waiting out the base-cut cool-down. Each activity component is the
        // ordinary timestamp. A never-held holder re-enrols with a fresh retry
        // clock and cannot count - a carriage-gated seeker never counts because
        // a device it cannot name by its own published record has no accounting
        // bytes at all. The caller consumes the caller's own cut marker anyway;
        // counting it would only pull availability later.
        //
        // Cutting the publisher's own record does not make it a stranger to
        // the family: the directory records the family's grant evidence against
        // the publisher even with its record banked revoked. While such a
        // holder still owns a record, the grant check through that record
        // inside FormerHolderGoneAsync refuses, whoever blocked them.
        DateTimeOffset? availableAt = null;
        // A cut continuation must wait for the replacement cool-down after a
        // device previously cut by this same family.
        if (holders.Contains(callerDeviceId))
        {
            // The caller appears among the holders, but neither its publication nor any grant was
            // recorded under the key it presents now.
            if (!callerOnItsKey)
                return new OrphanRekeyCheck(Refusal: "holder_key_replaced", AvailableAtUtc: null);
            // The caller is taken out of the holder set so that its own standing is judged only
            // through its cut marker above, never through FormerHolderGoneAsync.
            holders.Remove(callerDeviceId);
            if (!callerHeldUncut)
            {
                var callerCutAt = ParseUtc(await ContactKeyQuarantine.ReadHolderCutAsync(
                    db, tx, current.OwnerUserId, callerDeviceId, cancellationToken));
                // Worked example: with a cool-down of two days, a caller cut at 10:00 on day one
                // becomes available at 10:00 on day three. A caller with no readable cut instant
                // gets DateTimeOffset.MaxValue. The cool-down is subtracted before it is added
                // back so that the sum cannot overflow. The result is a cool-down refusal that
                // never expires.
                availableAt = (callerCutAt ?? DateTimeOffset.MaxValue - EffectiveOrphanRekeyCooldown) +
                    EffectiveOrphanRekeyCooldown;
            }
        }
        // Only a never-held stranger refuses; a cut holder never accounted of
        // waits out its own removal anchor.
        foreach (var holderDeviceId in holders)
        {
            // Cuts relevant to this replacement are the device's ever current
            // publication, whatever its lane, and the authority that disclosed
            // the key to this holder. Reading either row after every grant is
            // already retired has nothing to relate to the replacement.
            var gone = await FormerHolderGoneAsync(
                db, tx, current.OwnerUserId, holderDeviceId,
                heldOnlyBeforeCut: !uncutHolders.Contains(holderDeviceId),
                cancellationToken);
            // The first holder refusal ends the check. HashSet iteration order is not defined, so
            // when several holders would refuse, which reason is reported can vary.
            if (gone.Refusal is not null)
                return new OrphanRekeyCheck(Refusal: gone.Refusal, AvailableAtUtc: null);
            // Availability is the latest anchor across the caller and every holder. One late
            // holder delays the whole rekey.
            if (gone.AvailableAtUtc is { } holderAt)
                availableAt = availableAt is null || holderAt > availableAt
                    ? holderAt : availableAt;
        }
        // A live custody holder refuses outright, whatever the cool-down state. This check runs
        // after the holder loop, so a holder refusal from the loop is reported in its place.
        if (await HasLiveCustodyHolderAsync(
                db, tx, current, true, nowUtc, cancellationToken))
            return new OrphanRekeyCheck(Refusal: "live_holder", AvailableAtUtc: null);
        // The comparison is strict, so a request at exactly the available instant goes through. If
        // no anchor was found, there is no wait.
        if (availableAt is { } refusalAt && nowUtc < refusalAt)
            return new OrphanRekeyCheck(
                Refusal: OrphanRekeyCooldownRefusal, AvailableAtUtc: refusalAt);
        return new OrphanRekeyCheck(Refusal: null, AvailableAtUtc: null);
    }

    // Whether a device signing itself out has proven its standing: a device
    // still under a custody hold, or one whose key was self-lifted, has not.
    public static async Task<bool> IsProvenHolderSelfSignOutAsync(
        DbConnection db, DbTransaction tx, string ownerUserId, string deviceId,
        CancellationToken cancellationToken = default)
        => await ClassifySelfSignOutAsync(db, tx, ownerUserId, deviceId, cancellationToken)
            is SelfSignOutProof.Proven;

    // First-time holders always enter this store with ISO round-trip ('O') text,
    // but a SQLite PRIMARY KEY cannot prevent type affinity from converting the
    // stored value, and whatever SQLite hands back - a string, a DateTime, or a
    // DateTimeOffset - must parse or the cool-down silently stops counting. Every
    // counting shape is required to match the text shape here, so a readable value
    // in any of them counts.
    static DateTimeOffset? ParseUtc(object? value) => value switch
    {
        DateTimeOffset dto => dto,
        DateTime dt => new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc)),
        string text when DateTimeOffset.TryParse(
                text, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsed) =>
            parsed,
        _ => null
    };

    // Ledger record for a refusal the orphan-rekey preflight produces before any
    // rekey intent is reached, so the family sees the reason rather than only
    // presence rows. The member-visible message maps to a safe denial.
    static void ReportOrphanRekey(
        ContactClipboardPublishCommand command, ContactClipboardDirectoryRecord current,
        string refusal)
    {
        // The cool-down flag is the inverse of ReplaceOrphanedKeySet.
        ReportOrphanRekey(
            command.OwnerUserId, command.CallerDeviceId, current, refusal,
            cooldown: !command.ReplaceOrphanedKeySet, action: "publish");
    }
}
