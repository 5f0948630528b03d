/*
 * Handles what happens to an owner's contact clipboard key sets when a device is revoked, signs
 * out or changes its key, and answers custody questions about the owner's current sets. The
 * revocation path runs in a fixed order inside the caller's transaction: retire the device's
 * grants, cut custody history, archive each current set, move every current set to rekey-required
 * with a higher epoch and revision, widen sign-out scopes, clear capabilities and the remaining
 * live grants, then invalidate offers and batch sessions. The read-only checks load sets through
 * ReadOwnerAsync, and each turns an unreadable set into a fixed answer chosen for its caller. A
 * rekey-required set is replaced only through an exact compare on revision and epoch.
 */
using System.Data.Common;
using Npgsql;
using VellaTor.Core.Data;
using VellaTor.Server.Data;

namespace VellaTor.Server.ContactClipboard;

internal static partial class ContactClipboardKeysetStore
{
    /// <summary>
    /// All steps share the caller's connection and transaction, so the archive, rotation and
    /// cleanup commit or roll back together. The archive must run before the rotation: it selects
    /// rows still in the current state and computes grant_epoch+1 from the old epoch. After the
    /// rotation no current row is left to copy. Example: a current set at epoch 3 is archived with
    /// retired_epoch 4, then rotated to epoch 4, so the archived entry carries the epoch that
    /// replaced it.
    /// </summary>
    public static async Task MarkRekeyRequiredForRevocationAsync(
        DbConnection db,
        DbTransaction tx,
        string ownerUserId,
        string revokedDeviceId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default,
        bool lostDeviceRotation = false)
    {
        // Only grants that are still live are touched, so a grant retired earlier keeps its
        // original timestamp and reason.
        await using (var retire = db.CreateCommand())
        {
            retire.Transaction = tx;
            retire.CommandText = """
UPDATE contact_clipboard_device_grants
SET retired_at_utc=@now, retired_reason=@reason
WHERE owner_user_id=@owner AND target_device_id=@device AND retired_at_utc IS NULL;
""";
            retire.AddParam("@now", UtcText(nowUtc));
            retire.AddParam("@reason", DeviceRevokedRetiredReason);
            retire.AddParam("@owner", ownerUserId);
            retire.AddParam("@device", revokedDeviceId);
            await retire.ExecuteNonQueryAsync(cancellationToken);
        }

        // The revoked device's custody history goes with its grants.
        await ContactKeyQuarantine.CutHolderHistoryAsync(
            db, tx, ownerUserId, revokedDeviceId, nowUtc, cancellationToken);

        // Lost-device rotation also cuts every other revoked device's history.
        if (lostDeviceRotation)
        {
            await ContactKeyQuarantine.CutRevokedDevicesHolderHistoryAsync(
                db, tx, ownerUserId, nowUtc, cancellationToken);
        }

        // Record the owner's current key sets as retired at the next epoch before rotating them.
        await using (var copyPrevious = db.CreateCommand())
        {
            copyPrevious.Transaction = tx;
            // The NOT EXISTS guard keys on relay, participant and set hash, so a set whose hash is
            // already in the retired table is not inserted a second time when this runs again for
            // the same set.
            copyPrevious.CommandText = DbDialect.Ddl("""
INSERT INTO contact_clipboard_retired_keysets
(relay_domain, owner_user_id, participant_id, key_set_id,
 key_set_hash, retired_epoch, retired_at_utc)
SELECT k.relay_domain, k.owner_user_id, k.participant_id, k.key_set_id,
       k.key_set_hash, k.grant_epoch+1, @now
FROM contact_clipboard_keysets k
WHERE k.owner_user_id=@owner AND k.state=@current
  AND NOT EXISTS (
      SELECT 1 FROM contact_clipboard_retired_keysets retired
      WHERE retired.relay_domain=k.relay_domain
        AND retired.participant_id=k.participant_id
        AND retired.key_set_hash=k.key_set_hash);
""");
            copyPrevious.AddParam("@now", UtcText(nowUtc));
            copyPrevious.AddParam("@owner", ownerUserId);
            copyPrevious.AddParam("@current", CurrentState);
            await copyPrevious.ExecuteNonQueryAsync(cancellationToken);
        }

        await using (var rotate = db.CreateCommand())
        {
            rotate.Transaction = tx;
            // Only rows in the current state move. A set already waiting for a rekey keeps its
            // epoch and revision, so a second revocation before a republish does not bump them
            // again.
            rotate.CommandText = """
UPDATE contact_clipboard_keysets
SET state=@rekey, directory_revision=directory_revision+1, grant_epoch=grant_epoch+1,
    last_reset_id=@reset, updated_at_utc=@now
WHERE owner_user_id=@owner AND state=@current;
""";
            rotate.AddParam("@rekey", RekeyRequiredState);
            // The marker stored in last_reset_id records which kind of revocation caused the
            // rotation and for which device.
            rotate.AddParam("@reset", lostDeviceRotation
                ? LostDeviceRotationMarkerPrefix + revokedDeviceId
                : "device-revoke:" + revokedDeviceId);
            rotate.AddParam("@now", UtcText(nowUtc));
            rotate.AddParam("@owner", ownerUserId);
            rotate.AddParam("@current", CurrentState);
            // Only a rotation that actually moved a current set covers the sign-out scopes.
            int rolled = await rotate.ExecuteNonQueryAsync(cancellationToken);
            // After this update the owner has no row left in the current state, which is the
            // condition the scope-widening update checks with its NOT EXISTS.
            if (rolled > 0)
            {
                await MarkSignOutScopesCoveredByRekeyAsync(db, tx, new[] { ownerUserId }, cancellationToken);
            }
        }

        await using (var cleanup = db.CreateCommand())
        {
            cleanup.Transaction = tx;
            // Two statements run in one command. The first clears the lifetime registration and
            // extended expiry on all of the owner's manual-transfer capabilities. The second
            // retires every grant of the owner that is still live, for every device, not only the
            // revoked one. Unlike the first retire step, it leaves retired_reason unset.
            cleanup.CommandText = """
UPDATE manual_transfer_e2e_capabilities SET lifetime_registration_json=NULL, extended_expires_at=NULL
WHERE owner_user_id=@owner;
UPDATE contact_clipboard_device_grants
SET retired_at_utc=COALESCE(retired_at_utc, @now)
WHERE owner_user_id=@owner AND retired_at_utc IS NULL;
""";
            cleanup.AddParam("@now", UtcText(nowUtc));
            cleanup.AddParam("@owner", ownerUserId);
            await cleanup.ExecuteNonQueryAsync(cancellationToken);
        }
        // Offers made under the pre-rotation sets are invalidated for the whole owner.
        await ContactClipboardOfferStore.InvalidateForOwnerAsync(db, tx, ownerUserId, nowUtc, cancellationToken);
        // The rotated sets no longer match the owner's batch sessions, so end them.
        await Transfers.ManualContactBatchLifecycle.InvalidateOwnerAsync(
            db, tx, ownerUserId, nowUtc, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Only the named device is affected, through three statements in one command. Its live grants
    /// are retired with reason "device_sign_out", and its manual-transfer and batch capability rows
    /// are deleted. No key set is rotated and other devices' grants are left as they are.
    /// </summary>
    public static async Task RetireSignedOutDeviceAsync(
        DbConnection db,
        DbTransaction tx,
        string ownerUserId,
        string deviceId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // A signed-out device loses its grants and its transfer and batch capabilities.
        await using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
UPDATE contact_clipboard_device_grants
SET retired_at_utc=@now, retired_reason=@reason
WHERE owner_user_id=@owner AND target_device_id=@device AND retired_at_utc IS NULL;
DELETE FROM manual_transfer_e2e_capabilities
WHERE owner_user_id=@owner AND device_id=@device;
DELETE FROM manual_contact_batch_capabilities
WHERE owner_user_id=@owner AND device_id=@device;
""";
        cmd.AddParam("@now", UtcText(nowUtc));
        cmd.AddParam("@reason", "device_sign_out");
        cmd.AddParam("@owner", ownerUserId);
        cmd.AddParam("@device", deviceId);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    // Is any of the owner's active devices OTHER THAN the leaving one a custody holder of the
    // owner's current key set at every relay? Conservative on uncertainty: an unreadable set or
    // a relay without a holder gives false.
    public static async Task<bool> HasOtherActiveCustodyHolderAsync(
        DbConnection db,
        DbTransaction tx,
        string ownerUserId,
        string leavingDeviceId,
        CancellationToken cancellationToken = default)
    {
        // Lists the relays where the owner has a set in the current state. Each of these relays
        // must have another holder for the result to be true.
        var relays = new List<string>();
        await using (var cmd = db.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
SELECT relay_domain FROM contact_clipboard_keysets
WHERE owner_user_id=@owner AND state=@current;
""";
            cmd.AddParam("@owner", ownerUserId);
            cmd.AddParam("@current", CurrentState);
            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                relays.Add(reader.GetString(0));
            }
        }
        // With no current set, nothing needs another holder, so the check succeeds.
        if (relays.Count == 0)
        {
            return true; // no set to contain anyone at all
        }

        // The device query excludes revoked devices and, by id, the leaving device.
        var others = new List<string>();
        await using (var cmd = db.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
SELECT id FROM devices
WHERE user_id=@owner AND id<>@leaving AND revoked_at_utc IS NULL;
""";
            cmd.AddParam("@owner", ownerUserId);
            cmd.AddParam("@leaving", leavingDeviceId);
            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                others.Add(reader.GetString(0));
            }
        }
        if (others.Count == 0)
        {
            return false; // the leaving device is the owner's only device
        }

        // Each other device is loaded once. Only those LoadAuthorizedOwnerDeviceAsync returns are
        // kept and reused for every relay.
        var authorized = new List<(string deviceId, ContactClipboardAuthorizedDevice identity)>();
        foreach (var otherId in others)
        {
            var other = await LoadAuthorizedOwnerDeviceAsync(db, tx, ownerUserId, otherId, cancellationToken);
            if (other is not null)
            {
                authorized.Add((otherId, other));
            }
        }

        // Every relay needs at least one holder, and a single relay without one gives false.
        // Example: if relay A is held by another device and relay B by none, the result is false.
        foreach (var relay in relays)
        {
            ContactClipboardDirectoryRecord? current;
            try
            {
                // Only the three listed exception types are caught; any other failure propagates
                // to the caller.
                current = await ReadOwnerAsync(db, tx, relay, ownerUserId, cancellationToken);
            }
            catch (Exception error) when (error is FormatException or System.Security.Cryptography.CryptographicException or InvalidDataException)
            {
                // An unreadable set makes its holder list unknowable; say why the check fell
                // back to a full rekey.
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    "[contact-clipboard] sign-out holder check could not read the current set ("
                    + error.GetType().Name + "); full rekey",
                    "contact_clipboard",
                    new[] { "signout-holder-check-unreadable-set" });
                return false;
            }
            // A relay whose record is missing or not in the current state is skipped, not counted
            // as unheld.
            if (current is null
                || !string.Equals(current.State, CurrentState, StringComparison.Ordinal))
            {
                continue; // no enabled current set at this relay
            }
            var held = false;
            foreach (var (otherId, other) in authorized)
            {
                // A device only counts for a set that belongs to its own participant.
                if (other.ParticipantId != current.PublicKeySet.ParticipantId)
                {
                    continue;
                }
                // Passing false means only proof against the current epoch counts, not a retired
                // previous epoch.
                if (await HoldsCurrentSetOnItsKeyAsync(
                        db, tx, current, otherId, other.PublicSpki,
                        allowRetiredPreviousEpoch: false, cancellationToken: cancellationToken))
                {
                    held = true;
                    break;
                }
            }
            if (!held)
            {
                return false;
            }
        }
        return true;
    }

    // Does this owner have a current directory key set?
    public static async Task<bool> HasCurrentKeySetAsync(
        DbConnection db,
        DbTransaction? tx,
        string ownerUserId,
        CancellationToken cancellationToken = default)
    {
        // The transaction may be null, so this can run outside one. Any single matching row gives
        // true.
        await using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
SELECT 1 FROM contact_clipboard_keysets
WHERE owner_user_id=@owner AND state=@current LIMIT 1;
""";
        cmd.AddParam("@owner", ownerUserId);
        cmd.AddParam("@current", CurrentState);
        return (await cmd.ExecuteScalarAsync(cancellationToken)) is not null;
    }

    // Which of the given devices (id plus base64 public SPKI) hold custody authority over the
    // owner's current key set at this relay. Null when the relay or owner is missing or no key
    // set exists; an unreadable set yields an empty set. A failed proof stays a non-holder.
    public static async Task<HashSet<string>?> GetCustodyAuthorityDeviceIdsAsync(
        DbConnection db,
        string relayDomain,
        string ownerUserId,
        IReadOnlyList<(string deviceId, string publicKeyBase64)> devices,
        CancellationToken cancellationToken = default)
    {
        // A blank relay or owner returns null before any database read.
        if (string.IsNullOrWhiteSpace(relayDomain) || string.IsNullOrWhiteSpace(ownerUserId))
        {
            return null;
        }
        ContactClipboardDirectoryRecord? current;
        try
        {
            current = await ReadOwnerAsync(db, null, relayDomain, ownerUserId, cancellationToken);
        }
        catch (Exception error) when (error is FormatException or System.Security.Cryptography.CryptographicException or InvalidDataException)
        {
            // Rate-limited, because this read runs on every devices poll.
            var nowTicks = Environment.TickCount64;
            // The lock guards the static timestamp shared by all callers. A stored value of 0
            // means no notice has been sent yet. Example: if the last notice was sent at tick T, a
            // failure at T plus one less than the interval leaves emit false and sends nothing,
            // while a failure at T plus the interval sends a notice and stores the new tick.
            var emit = false;
            lock (UnreadableSetNoticeGate)
            {
                if (_unreadableSetNoticeTicks == 0
                    || nowTicks - _unreadableSetNoticeTicks >= UnreadableSetNoticeIntervalMs)
                {
                    _unreadableSetNoticeTicks = nowTicks;
                    emit = true;
                }
            }
            if (emit)
            {
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    "[contact-clipboard] devices custody read could not read the current set ("
                    + error.GetType().Name + ")",
                    "contact_clipboard",
                    new[] { "devices-custody-unreadable-set" });
            }
            // An empty set, unlike null, tells the caller that the set exists but no device could
            // be shown to hold it.
            return new HashSet<string>(StringComparer.Ordinal);
        }
        if (current is null)
        {
            return null;
        }
        var result = new HashSet<string>(StringComparer.Ordinal);
        // A set that exists but is not current, for example one waiting for a rekey, has no
        // holders under this check.
        if (!string.Equals(current.State, CurrentState, StringComparison.Ordinal))
        {
            return result;
        }
        foreach (var (deviceId, publicKeyBase64) in devices)
        {
            // Blank entries and keys that are not valid base64 are skipped one by one, so one bad
            // entry does not fail the whole list.
            if (string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(publicKeyBase64))
            {
                continue;
            }
            byte[] publicSpki;
            try
            {
                publicSpki = Convert.FromBase64String(publicKeyBase64);
            }
            catch (FormatException)
            {
                continue;
            }
            // A null transaction is passed here, so the custody check reads outside any
            // transaction, like the read above.
            if (await HasContactCustodyAuthorityAsync(
                    db, null, current, deviceId, publicSpki,
                    allowRetiredPreviousEpoch: false, cancellationToken: cancellationToken))
            {
                result.Add(deviceId);
            }
        }
        return result;
    }

    // Is any OTHER live device of the owner, not the given one, an approver holding the owner's
    // key set at one of its relays (or at the given relay only)? An unreadable set keeps the
    // key-proof refusal in place.
    internal static async Task<bool> HasOtherKeyManagerAsync(
        DbConnection db,
        DbTransaction? tx,
        string? relayDomain,
        string ownerUserId,
        string deviceId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // Unlike the holder checks, this relay query does not filter on state, so rekey-required
        // sets are checked too.
        var relays = new List<string>();
        await using (var cmd = db.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = relayDomain is null
                ? "SELECT relay_domain FROM contact_clipboard_keysets WHERE owner_user_id=@owner;"
                : "SELECT relay_domain FROM contact_clipboard_keysets WHERE owner_user_id=@owner AND relay_domain=@relay;";
            cmd.AddParam("@owner", ownerUserId);
            if (relayDomain is not null)
            {
                cmd.AddParam("@relay", relayDomain);
            }
            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                relays.Add(reader.GetString(0));
            }
        }
        // The first relay with another approver returns true. If there are no relays or no
        // approvers, the result is false.
        foreach (var relay in relays)
        {
            ContactClipboardDirectoryRecord? existing;
            try
            {
                existing = await ReadOwnerAsync(db, tx, relay, ownerUserId, cancellationToken);
            }
            catch (Exception error) when (error is FormatException or System.Security.Cryptography.CryptographicException or InvalidDataException)
            {
                // An unreadable set cannot be checked here, so the refusal is kept and the
                // notice says why.
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    "[contact-clipboard] approver check could not read a key set ("
                    + error.GetType().Name + "); kept the key-proof refusal",
                    "contact_clipboard",
                    new[] { "custody-approver-check-unreadable-set" });
                // Returning true here keeps the caller's refusal in place, because another manager
                // cannot be ruled out.
                return true;
            }
            // For a set waiting for a rekey, proof against the retired previous epoch is accepted,
            // because that is where the other device's hold was recorded.
            if (existing is not null
                && await HasOtherApproverAsync(
                    db, tx, existing,
                    string.Equals(existing.State, RekeyRequiredState, StringComparison.Ordinal),
                    deviceId, nowUtc, cancellationToken))
            {
                return true;
            }
        }
        return false;
    }

    // Is there another live device of the owner, with a public key, that manages its custody
    // and holds the given key set on its own key?
    private static async Task<bool> HasOtherApproverAsync(
        DbConnection db,
        DbTransaction? tx,
        ContactClipboardDirectoryRecord current,
        bool allowRetiredPreviousEpoch,
        string exceptDeviceId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        // Lists the owner's unrevoked devices that have an e2e public key. The excluded device is
        // skipped by exact ordinal id.
        var ids = new List<string>();
        await using (var cmd = db.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
SELECT id FROM devices
WHERE user_id=@owner AND revoked_at_utc IS NULL AND e2e_public_key IS NOT NULL;
""";
            cmd.AddParam("@owner", current.OwnerUserId);
            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                ids.Add(reader.GetString(0));
            }
        }
        foreach (var id in ids)
        {
            if (string.Equals(id, exceptDeviceId, StringComparison.Ordinal))
            {
                continue;
            }
            var device = await LoadAuthorizedOwnerDeviceAsync(db, tx, current.OwnerUserId, id, cancellationToken);
            // The checks run in order and stop early. The custody-management and hold checks only
            // run for an authorized device of the set's participant.
            if (device is not null
                && device.ParticipantId == current.PublicKeySet.ParticipantId
                && await DeviceCustodyProof.ManagesOrCanLiftItselfAsync(
                    db, tx, current.OwnerUserId, id, nowUtc, cancellationToken)
                && await HoldsCurrentSetOnItsKeyAsync(
                    db,
                    tx,
                    current,
                    id,
                    device.PublicSpki,
                    allowRetiredPreviousEpoch,
                    cancellationToken))
            {
                return true;
            }
        }
        return false;
    }

    // Does this device lack the authority to publish the replacement for a rekey-required set?
    // Only a known device of the set's participant is checked; its own custody authority grants
    // it, a live custody holder elsewhere denies it, and otherwise it needs custody evidence.
    internal static async Task<bool> LacksRekeyPublishAuthorityAsync(
        DbConnection db,
        DbTransaction tx,
        string relayDomain,
        string ownerUserId,
        string deviceId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // This read is not wrapped, so an unreadable set's exception reaches the caller. A missing
        // set, or one not waiting for a rekey, gives false, because this check only restricts
        // replacements of rekey-required sets.
        var current = await ReadOwnerAsync(db, tx, relayDomain, ownerUserId, cancellationToken);
        if (current is null
            || !string.Equals(current.State, RekeyRequiredState, StringComparison.Ordinal))
        {
            return false;
        }
        // A device that is not authorized, or that belongs to another participant, is not refused
        // by this check.
        var device = await LoadAuthorizedOwnerDeviceAsync(db, tx, ownerUserId, deviceId, cancellationToken);
        if (device is null
            || device.ParticipantId != current.PublicKeySet.ParticipantId)
        {
            return false;
        }
        // The device's own authority, including proof against the retired previous epoch, grants
        // the publish.
        if (await HasContactCustodyAuthorityAsync(
                db, tx, current, deviceId, device.PublicSpki,
                allowRetiredPreviousEpoch: true, cancellationToken: cancellationToken))
        {
            return false;
        }
        // If some live custody holder exists and it is not this device, this device lacks
        // authority.
        if (await HasLiveCustodyHolderAsync(db, tx, current, true, nowUtc, cancellationToken))
        {
            return true;
        }
        // With no live holder, the device lacks authority exactly when it has no custody evidence
        // for the set.
        return !await HasCustodyEvidenceAsync(
            db,
            tx,
            current,
            deviceId,
            device.PublicSpki,
            cancellationToken);
    }

    // Widens device-scoped sign-out key revocation to account scope for owners that no longer
    // have a current key set.
    internal static async Task MarkSignOutScopesCoveredByRekeyAsync(
        DbConnection db,
        DbTransaction tx,
        IReadOnlyCollection<string> ownerUserIds,
        CancellationToken cancellationToken = default)
    {
        // Duplicate owner ids are removed with ordinal comparison, and one update runs per owner.
        // An empty collection does nothing. Only devices whose scope is "device" change to
        // "account", and only while the owner has no set in the current state.
        foreach (var owner in ownerUserIds.Distinct(StringComparer.Ordinal))
        {
            await using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
UPDATE devices SET revoke_key_scope=@account
WHERE user_id=@owner AND revoke_key_scope=@device
  AND NOT EXISTS (
      SELECT 1 FROM contact_clipboard_keysets
      WHERE owner_user_id=@owner AND state=@current);
""";
            cmd.AddParam("@account", "account");
            cmd.AddParam("@device", "device");
            cmd.AddParam("@owner", owner);
            cmd.AddParam("@current", CurrentState);
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Decides how a device key change affects the owner's sets. If the old key held no current
    /// set, only pending automatic grants are retired. If the device is quarantined, its grants
    /// under the old key are retired without a rekey. Otherwise the full revocation rekey runs.
    /// </summary>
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
        // Nothing happens when either key is blank or when both keys match after trimming.
        // Example: " abc" and "abc" count as unchanged.
        if (string.IsNullOrWhiteSpace(previousPublicKey) || string.IsNullOrWhiteSpace(currentPublicKey)
            || string.Equals(previousPublicKey.Trim(), currentPublicKey.Trim(), StringComparison.Ordinal))
        {
            return;
        }
        string previousPublicHash;
        try
        {
            // The old key's hash is the base64 of SHA-256 over its decoded bytes, the form stored
            // in the public_hash columns. An old key that is not valid base64 ends the method
            // silently. The new key is never decoded.
            previousPublicHash = Convert.ToBase64String(
                System.Security.Cryptography.SHA256.HashData(Convert.FromBase64String(previousPublicKey.Trim())));
        }
        catch (FormatException)
        {
            return;
        }

        await using (var currentSet = db.CreateCommand())
        {
            currentSet.Transaction = tx;
            // Checks whether the old key holds any current set. It holds one either as an uncut
            // publisher, or through a live, uncut grant that matches the set's relay, participant,
            // epoch and hash. That grant must be completed, have a join_request_id whose length is
            // not 32 or 36, or point to an approved join request of the same owner.
            currentSet.CommandText = $"""
SELECT 1
FROM contact_clipboard_keysets keyset
WHERE keyset.owner_user_id=@owner AND keyset.state=@current
  AND (
        (keyset.published_by_device_id=@device
         AND keyset.published_by_device_public_hash=@device_public_hash
         AND {ContactKeyQuarantine.PublisherNotCutSql("keyset")})
     OR EXISTS (
          SELECT 1 FROM contact_clipboard_device_grants grant_row
          WHERE grant_row.relay_domain=keyset.relay_domain
            AND grant_row.owner_user_id=keyset.owner_user_id
            AND grant_row.participant_id=keyset.participant_id
            AND grant_row.target_device_id=@device
            AND grant_row.target_device_public_hash=@device_public_hash
            AND grant_row.grant_epoch=keyset.grant_epoch
            AND grant_row.key_set_hash=keyset.key_set_hash
            AND grant_row.retired_at_utc IS NULL
            AND {ContactKeyQuarantine.GrantNotCutSql("grant_row")}
            AND (
                  grant_row.completed_at_utc IS NOT NULL
               OR LENGTH(grant_row.join_request_id) NOT IN (32, 36)
               OR EXISTS (
                      SELECT 1 FROM device_join_requests j
                      WHERE j.id=grant_row.join_request_id
                        AND j.account_user_id=grant_row.owner_user_id
                        AND j.status='approved'
                  )
            )
     )
  )
LIMIT 1;
""";
            currentSet.AddParam("@owner", ownerUserId);
            currentSet.AddParam("@current", CurrentState);
            currentSet.AddParam("@device", deviceId);
            currentSet.AddParam("@device_public_hash", previousPublicHash);
            // When the old key holds no current set, no rekey is needed. Only grants under the old
            // hash that are still pending are retired: not completed, with a join_request_id of
            // length 32 or 36, and with no join request row of this owner at that id.
            if (await currentSet.ExecuteScalarAsync(cancellationToken) is null)
            {
                await using var retireAuto = db.CreateCommand();
                retireAuto.Transaction = tx;
                retireAuto.CommandText = $"""
UPDATE contact_clipboard_device_grants
SET retired_at_utc=@now, retired_reason=@reason
WHERE owner_user_id=@owner AND target_device_id=@device
  AND target_device_public_hash=@device_public_hash
  AND retired_at_utc IS NULL AND completed_at_utc IS NULL
  AND LENGTH(join_request_id) IN (32, 36)
  AND NOT EXISTS (
      SELECT 1 FROM device_join_requests j
      WHERE j.id=contact_clipboard_device_grants.join_request_id
        AND j.account_user_id=contact_clipboard_device_grants.owner_user_id
  );
""";
                retireAuto.AddParam("@now", UtcText(nowUtc));
                retireAuto.AddParam("@reason", AutoGrantSupersededRetiredReason);
                retireAuto.AddParam("@owner", ownerUserId);
                retireAuto.AddParam("@device", deviceId);
                retireAuto.AddParam("@device_public_hash", previousPublicHash);
                await retireAuto.ExecuteNonQueryAsync(cancellationToken);
                return;
            }
        }

        // A quarantined changer only loses its grants under the old key; no rekey is made.
        var quarantineEnds = await ContactKeyQuarantine.EndsAtAsync(db, tx, ownerUserId, deviceId, nowUtc, cancellationToken);
        // A non-null end time means the device is in quarantine.
        if (quarantineEnds is not null)
        {
            await using var retireRecipient = db.CreateCommand();
            retireRecipient.Transaction = tx;
            // Every live grant under the old hash is retired, whether completed or not. The
            // refusal is then reported with the quarantine end time.
            retireRecipient.CommandText = """
UPDATE contact_clipboard_device_grants
SET retired_at_utc=@now, retired_reason=@reason
WHERE owner_user_id=@owner AND target_device_id=@device
  AND target_device_public_hash=@device_public_hash AND retired_at_utc IS NULL;
""";
            retireRecipient.AddParam("@now", UtcText(nowUtc));
            retireRecipient.AddParam("@reason", DeviceKeyChangedRetiredReason);
            retireRecipient.AddParam("@owner", ownerUserId);
            retireRecipient.AddParam("@device", deviceId);
            retireRecipient.AddParam("@device_public_hash", previousPublicHash);
            await retireRecipient.ExecuteNonQueryAsync(cancellationToken);
            ContactKeyQuarantine.ReportRefused("key-change-rotation", ownerUserId, deviceId, quarantineEnds.Value);
            return;
        }

        // Runs the ordinary revocation path, not the lost-device one. It retires grants by device
        // id regardless of key hash and rotates every current set of the owner.
        await MarkRekeyRequiredForRevocationAsync(db, tx, ownerUserId, deviceId, nowUtc, cancellationToken, false);
    }

    /// <summary>
    /// Returns the number of rows written. Because of ON CONFLICT DO NOTHING it is 0 when the owner
    /// already has a set at the relay, so the caller can tell an insert from a conflict. A new set
    /// starts at revision 1 and epoch 1 with no reset marker, and all three timestamps equal
    /// nowUtc.
    /// </summary>
    private static async Task<int> InsertInitialAsync(
        DbConnection db,
        DbTransaction? tx,
        ContactClipboardPublishCommand command,
        byte[] publisherDevicePublicSpki,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        await using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = DbDialect.Ddl("""
INSERT INTO contact_clipboard_keysets
(relay_domain, owner_user_id, participant_id, key_set_id, receive_public_key,
 signing_public_key, self_signature, key_set_hash, directory_revision, grant_epoch,
 state, published_by_device_id, published_by_device_public_hash,
 last_reset_id, created_at_utc, updated_at_utc, published_at_utc)
VALUES
(@relay, @owner, @participant, @keyset, @receive,
 @signing, @signature, @hash, 1, 1,
 @state, @device, @device_public_hash, NULL, @now, @now, @now)
ON CONFLICT(relay_domain, owner_user_id) DO NOTHING;
""");
        AddKeySetParameters(cmd, command, publisherDevicePublicSpki, nowUtc);
        return await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Replaces a set only through the exact old-revision/old-epoch compare in its WHERE clause.
    /// </summary>
    private static async Task<int> ReplaceAfterRekeyAsync(
        DbConnection db,
        DbTransaction? tx,
        ContactClipboardPublishCommand command,
        byte[] publisherDevicePublicSpki,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken,
        string? auditMarker = null)
    {
        await using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // The WHERE clause requires the rekey-required state and the exact revision and epoch the
        // command expects. The epoch itself is not changed. Example: a set at revision 5 and epoch
        // 4, replaced by a command expecting 5 and 4, moves to revision 6 and epoch 4. A second
        // command also expecting 5 and 4 then matches no row and returns 0.
        cmd.CommandText = """
UPDATE contact_clipboard_keysets
SET key_set_id=@keyset, receive_public_key=@receive, signing_public_key=@signing,
    self_signature=@signature, key_set_hash=@hash, directory_revision=directory_revision+1,
    state=@state, published_by_device_id=@device,
    published_by_device_public_hash=@device_public_hash,
    last_reset_id=@audit_marker, updated_at_utc=@now, published_at_utc=@now
WHERE relay_domain=@relay AND owner_user_id=@owner AND participant_id=@participant
  AND state=@rekey AND directory_revision=@revision AND grant_epoch=@epoch;
""";
        AddKeySetParameters(cmd, command, publisherDevicePublicSpki, nowUtc);
        cmd.AddParam("@rekey", RekeyRequiredState);
        cmd.AddParam("@revision", command.ExpectedDirectoryRevision);
        cmd.AddParam("@epoch", command.ExpectedGrantEpoch);
        // The rekey marker survives the replacement as last_reset_id; a plain publish clears it.
        cmd.AddParam("@audit_marker", (object?)auditMarker ?? DBNull.Value);
        return await cmd.ExecuteNonQueryAsync(cancellationToken);
    }
}
