/*
 * Serializes contact-batch authority inside the caller's transaction by row-locking both users in
 * ordinal order and then a per-pair generation row, returning that row's counter. Permission
 * changes increment the counter and invalidate the pair's batches, so a selection that carries an
 * older generation fails the check in RequireSelectionAsync. Selection checks combine the pair
 * lock, an active relationship check and the current sender device and receiver root, and compare
 * each against the selection's fields. Device capability registrations are verified and upserted
 * per owner and device, and CapabilityAsync re-reads them and returns the newest one that still
 * matches the current root and device key.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using VellaTor.Core.Transfers;
using static VellaTor.Server.Transfers.ManualTransferBatchSlotStore;

namespace VellaTor.Server.Transfers;

internal static class ManualContactBatchAuthority
{
    /// <summary>
    /// Returns the pair's permission generation while this transaction holds row locks on both user
    /// rows and on the pair row.
    /// </summary>
    internal static async Task<long> LockPairAsync(
        DbConnection db, DbTransaction tx, string first, string second,
        CancellationToken ct = default, bool requireOwners = true)
    {
        // Identical ids fail with contact_batch_recipient_invalid before any lock is taken.
        ManualTransferE2eProtocol.Require(first != second, "contact_batch_recipient_invalid");
        // Ordinal sorting gives every caller the same lock order and a canonical low/high key, so
        // ("b","a") and ("a","b") both lock "a" first and use the same pair row.
        var owners = new[] { first, second }.Order(StringComparer.Ordinal).ToArray();
        foreach (var owner in owners)
        {
            // The no-op update takes a row lock on the user, and an affected count of 1 shows the
            // row exists.
            await using var lockUser = Command(
                db, tx, "UPDATE users SET id=id WHERE id=@owner;",
                Text("@owner", owner));
            var active = await lockUser.ExecuteNonQueryAsync(ct);
            // With requireOwners false, a missing user (0 rows affected) is accepted and locking
            // continues with the other owner.
            ManualTransferE2eProtocol.Require(active == 1 || !requireOwners,
                "manual_e2e_account_unavailable");
        }

        // The insert creates the row at generation 1 only if it is absent, and the following no-op
        // update locks the row whether it was just inserted or already existed.
        await using (var upsert = Command(db, tx,
            "INSERT INTO manual_contact_permission_generations(owner_low,owner_high,generation)\n" +
            "VALUES(@low,@high,1) ON CONFLICT(owner_low,owner_high) DO NOTHING;\n" +
            "UPDATE manual_contact_permission_generations SET generation=generation WHERE owner_low=@low AND owner_high=@high;",
            Text("@low", owners[0]), Text("@high", owners[1])))
        {
            await upsert.ExecuteNonQueryAsync(ct);
        }

        await using var query = Command(db, tx,
            "SELECT generation FROM manual_contact_permission_generations WHERE owner_low=@low AND owner_high=@high;",
            Text("@low", owners[0]), Text("@high", owners[1]));
        // The generation is read after the lock, so no other transaction going through this lock
        // can change it until this transaction ends.
        return Convert.ToInt64(await query.ExecuteScalarAsync(ct));
    }

    /// <summary>
    /// Locks the pair, raises its generation by one and invalidates the pair's batches, so a
    /// selection signed at generation 1 fails once the row reads 2.
    /// </summary>
    internal static async Task BumpPermissionAsync(
        DbConnection db, DbTransaction tx, string owner, string contact,
        CancellationToken ct = default)
    {
        await LockPairAsync(db, tx, owner, contact, ct, requireOwners: false);
        // This uses the same ordinal order as LockPairAsync, so the update targets the row that
        // was just locked.
        var ordered = new[] { owner, contact }.Order(StringComparer.Ordinal).ToArray();
        await using var update = Command(db, tx,
            "UPDATE manual_contact_permission_generations SET generation=generation+1\n" +
            "WHERE owner_low=@low AND owner_high=@high;",
            Text("@low", ordered[0]), Text("@high", ordered[1]));
        await update.ExecuteNonQueryAsync(ct);
        // Invalidation runs in the same transaction and is stamped with the current UTC time.
        await ManualContactBatchLifecycle.InvalidatePairAsync(db, tx, owner, contact,
            DateTimeOffset.UtcNow, ct);
    }

    internal static async Task RequireRelationshipAsync(
        DbConnection db, DbTransaction tx, string sender, string recipient,
        CancellationToken ct)
    {
        // The joins drop relationship rows whose owner or contact user no longer exists, and the
        // status filter keeps only active rows in either direction.
        await using var query = Command(db, tx,
            "SELECT COUNT(*) FROM contact_relationships r\n" +
            "    JOIN users owner ON owner.id=r.owner_user_id JOIN users contact ON contact.id=r.contact_user_id\n" +
            "WHERE r.status='active' AND\n" +
            "    ((r.owner_user_id=@sender AND r.contact_user_id=@recipient) OR\n" +
            "     (r.owner_user_id=@recipient AND r.contact_user_id=@sender));",
            Text("@sender", sender), Text("@recipient", recipient));
        // Exactly two matching rows are required; any other count fails as
        // contact_batch_permission_revoked.
        ManualTransferE2eProtocol.Require(Convert.ToInt64(await query.ExecuteScalarAsync(ct)) == 2L,
            "contact_batch_permission_revoked");
    }

    internal static async Task<long> RequireRelationshipAuthorityAsync(
        DbConnection db, DbTransaction tx, string sender, string recipient,
        CancellationToken ct)
    {
        // Locking comes first, so both the returned generation and the relationship check are read
        // while this transaction holds the pair row.
        var generation = await LockPairAsync(db, tx, sender, recipient, ct, requireOwners: false);
        await RequireRelationshipAsync(db, tx, sender, recipient, ct);
        return generation;
    }

    internal static async Task<(ManualTransferRoot SenderRoot, ManualTransferRoot ReceiverRoot)> RequireSelectionAsync(
        DbConnection db, DbTransaction tx, ContactBatchSelection selection,
        string senderOwner, string senderDevice, string recipientOwner,
        string caller, string relay, CancellationToken ct, TimeProvider timeProvider = null)
    {
        var relationshipGeneration = await RequireRelationshipAuthorityAsync(
            db, tx, senderOwner, recipientOwner, ct);
        // Both lookups report a missing root with a code chosen from the owner and the caller.
        var sender = await ManualTransferE2eEndpoints.ContactDeviceAsync(db, tx, relay, senderOwner, senderDevice, ct,
            ManualTransferE2eEndpoints.RootMissingCode(senderOwner, caller));
        var receiver = await ManualTransferE2eEndpoints.ContactRootAsync(
            db, tx, relay, recipientOwner, ct,
            ManualTransferE2eEndpoints.RootMissingCode(recipientOwner, caller));
        // The time comes from the injected provider when one is given and otherwise from the
        // system clock, in Unix seconds.
        var now = (timeProvider ?? TimeProvider.System).GetUtcNow().ToUnixTimeSeconds();
        selection.Validate();
        // CreatedAt may run up to 300 seconds ahead of the server, and ExpiresAt must be strictly
        // later than now. With now = 1000, CreatedAt 1300 passes, 1301 fails, and ExpiresAt 1000
        // fails. ReceiverPublicHash must equal the hex SHA-256 of the receiver's receive key after
        // B64 decoding.
        ManualTransferE2eProtocol.Require(
            selection.Relay == relay && selection.CreatedAt <= now + 300 &&
            selection.ExpiresAt > now && selection.SenderAccount == sender.Root.ParticipantId &&
            selection.SenderKeyId == sender.Root.KeySetId && selection.SenderKeyHash == sender.Root.KeySetHash &&
            selection.SenderEpoch == sender.Root.Epoch &&
            selection.ReceiverAccount == receiver.ParticipantId &&
            selection.ReceiverKeyId == receiver.KeySetId &&
            selection.ReceiverKeyHash == receiver.KeySetHash && selection.ReceiverEpoch == receiver.Epoch &&
            selection.RelationshipPermissionGeneration == relationshipGeneration &&
            selection.ReceiverPublicHash == ManualTransferE2eProtocol.Hex(
                System.Security.Cryptography.SHA256.HashData(
                    ManualTransferE2eProtocol.B64(receiver.ReceivePublicKey, 65))),
            "contact_batch_authority_changed");
        return (sender.Root, receiver);
    }

    internal static async Task RegisterAsync(
        DbConnection db, DbTransaction tx, string relay,
        AuthAccessValidation session,
        ManualContactBatchCapabilityRegistration registration,
        CancellationToken ct)
    {
        // The session's user and device must pass the active-sender check before any key material
        // is read.
        await TransferAccountAuthority.RequireActiveSenderAsync(
            db, tx, session.UserId, session.DeviceId, ct, null);
        var device = await ManualTransferE2eEndpoints.ContactDeviceAsync(db, tx, relay, session.UserId,
            session.DeviceId, ct, "manual_e2e_account_key_approval_required");
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Both signed parts are verified against the device's current root public key set at the
        // current time.
        registration.Device.Verify(device.Root.PublicKeySet(relay), now);
        registration.Account.Verify(device.Root.PublicKeySet(relay), now);
        // The registration must name the session device, its current public key and revision, and
        // the current root epoch in both parts.
        ManualTransferE2eProtocol.Require(
            registration.Device.DeviceId == session.DeviceId && registration.Device.PublicKey == device.PublicKey &&
            registration.Device.KeyRevision == device.KeyRevision &&
            registration.Device.Epoch == device.Root.Epoch &&
            registration.Account.RootEpoch == device.Root.Epoch, "contact_batch_capability_binding_invalid");
        // Each owner and device pair keeps one row, and a new registration replaces the stored
        // JSON, root binding and timestamps.
        await using var put = Command(db, tx,
            "INSERT INTO manual_contact_batch_capabilities(owner_user_id,device_id,root_hash,root_epoch,device_revision,\n" +
            "    registration_json,seen_at,expires_at) VALUES(@owner,@device,@hash,@epoch,@revision,@json,@now,@expires)\n" +
            "ON CONFLICT(owner_user_id,device_id) DO UPDATE SET root_hash=excluded.root_hash,root_epoch=excluded.root_epoch,\n" +
            "    device_revision=excluded.device_revision,registration_json=excluded.registration_json,\n" +
            "    seen_at=excluded.seen_at,expires_at=excluded.expires_at;",
            Text("@owner", session.UserId), Text("@device", session.DeviceId),
            Text("@hash", device.Root.KeySetHash), Number("@epoch", device.Root.Epoch),
            Number("@revision", device.KeyRevision),
            Text("@json", JsonSerializer.Serialize(registration, ManualContactBatchProtocol.Json)),
            Number("@now", now), Number("@expires", Math.Min(
                registration.Account.ExpiresAt, registration.Device.ExpiresAt)));
        await put.ExecuteNonQueryAsync(ct);
    }

    internal static async Task<ManualContactBatchCapabilityRegistration> CapabilityAsync(
        DbConnection db, DbTransaction tx, string relay, string owner,
        ManualTransferRoot root, CancellationToken ct, string exactDevice = null,
        bool requireFreshProof = false, bool requireRegisteredSupportRequest = false)
    {
        // A client that did not declare registered-support-v1 reads the proof as a fresh one.
        requireFreshProof |= requireRegisteredSupportRequest;
        // All rows are buffered first so the reader is closed before the per-device lookups run
        // further commands on the same connection.
        var candidates = new List<(string DeviceId, string Json)>();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Only non-revoked devices of this owner whose stored root hash, epoch and key revision
        // are current are returned, newest seen_at first, with device_id breaking ties.
        await using (var query = Command(db, tx,
            "SELECT c.device_id,c.registration_json FROM manual_contact_batch_capabilities c JOIN devices d ON d.id=c.device_id\n" +
            "WHERE c.owner_user_id=@owner AND d.user_id=@owner AND d.revoked_at_utc IS NULL\n" +
            "    AND c.root_hash=@hash AND c.root_epoch=@epoch\n" +
            "    AND c.device_revision=d.e2e_public_key_revision AND (@exact IS NULL OR c.device_id=@exact)\n" +
            "ORDER BY c.seen_at DESC, c.device_id;",
            Text("@owner", owner), Text("@hash", root.KeySetHash),
            Number("@epoch", root.Epoch), ("@exact", exactDevice, DbType.String)))
        {
            await using var reader = await query.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                candidates.Add((reader.GetString(0), reader.GetString(1)));
        }

        // Candidates are tried in query order and the first that passes every check is returned. A
        // ManualTransferE2eException or a JsonException skips the candidate instead of ending the
        // search.
        foreach (var (deviceId, json) in candidates)
        {
            try
            {
                var current = await ManualTransferE2eEndpoints.ContactDeviceAsync(
                    db, tx, relay, owner, deviceId, ct,
                    "manual_e2e_account_key_approval_required");
                var registration = JsonSerializer.Deserialize<ManualContactBatchCapabilityRegistration>(
                    json, ManualContactBatchProtocol.Json);
                // Registered-support verification always runs, and the stricter Verify runs only
                // when a fresh proof is required.
                registration.Account.VerifyRegisteredSupport(root.PublicKeySet(relay), now);
                registration.Device.VerifyRegisteredSupport(root.PublicKeySet(relay), now);
                if (requireFreshProof)
                {
                    registration.Account.Verify(root.PublicKeySet(relay), now);
                    registration.Device.Verify(root.PublicKeySet(relay), now);
                }
                // The registration is re-bound to the device's current state, so a key or root
                // change since registration rejects it.
                if (registration.Device.DeviceId == deviceId && registration.Device.Epoch == root.Epoch &&
                    registration.Account.RootEpoch == root.Epoch && current.Root == root &&
                    registration.Device.PublicKey == current.PublicKey &&
                    registration.Device.KeyRevision == current.KeyRevision)
                    return registration;
            }
            catch (Exception exception)
                when (exception is ManualTransferE2eException or JsonException) { }
        }
        // Null means no candidate qualified, and that includes an empty query result.
        return null;
    }
}
