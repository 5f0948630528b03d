using System.Data.Common;
using System.Security.Cryptography;
using VellaTor.Core.Crypto;
using VellaTor.Core.Data;

namespace VellaTor.Server.ContactClipboard;

internal static partial class ContactClipboardKeysetStore
{
    /// <summary>
    /// Stores the sealed grant a custody-holding device writes for one pending join request of its
    /// own account, after the user compared the join code. The caller must hold the current key set
    /// on its registered key, the join request must still be pending for exactly the joining device
    /// and key the transcript names, and the envelope must bind the current revision, grant epoch and
    /// key-set hash. Writing the same envelope again is Unchanged; another envelope for the same join
    /// request is a Conflict. A bearer-bound request is approved with it. The joining device reads
    /// it once its join is approved (<see cref="LoadDeviceGrantAsync"/>).
    /// </summary>
    public static async Task<(ContactClipboardDirectoryMutation Mutation, ContactClipboardStoredGrant? Grant)> PutDeviceGrantAsync(
        string dbPath,
        ContactClipboardGrantCommand command,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        var transcript = command.Envelope.Transcript;
        if (!command.ComparedCodeConfirmed || !ValidId(command.OwnerUserId) || !ValidId(command.CallerDeviceId) ||
            command.ExpectedDirectoryRevision <= 0 || command.Envelope.GrantEpoch > long.MaxValue ||
            string.Equals(command.CallerDeviceId, transcript.JoiningDeviceId, StringComparison.Ordinal))
        {
            return (ContactClipboardDirectoryMutation.Unavailable, null);
        }
        command.Envelope.ValidateShape();
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        await using var tx = await db.BeginTransactionAsync(cancellationToken);
        // Lock order as on every grant path: account, device rows, then the key-set row.
        if (!await LockAccountAuthoritiesAsync(db, tx, [command.OwnerUserId], cancellationToken) ||
            !await LockGrantAuthorityRowsAsync(db, tx, command, cancellationToken))
        {
            return (ContactClipboardDirectoryMutation.Conflict, null);
        }
        if (!await ValidateGrantBaseAuthorityAsync(db, tx, command, cancellationToken))
            return (ContactClipboardDirectoryMutation.Unauthorized, null);
        var current = await ReadOwnerAsync(db, tx, transcript.RelayDomain, command.OwnerUserId, cancellationToken);
        if (current is null || !await HasContactCustodyAuthorityAsync(
                db, tx, current, command.CallerDeviceId, transcript.GrantingDevicePublicSpki,
                allowRetiredPreviousEpoch: false, cancellationToken))
        {
            return (ContactClipboardDirectoryMutation.Unauthorized, null);
        }
        if (!string.Equals(await LoadMatchingJoinStatusAsync(db, tx, command, cancellationToken), "pending", StringComparison.Ordinal))
            return (ContactClipboardDirectoryMutation.NotFound, null);

        var digest = EnvelopeDigest(command.Envelope);
        var existing = await ReadStoredGrantAsync(
            db, tx, transcript.RelayDomain, command.OwnerUserId, transcript.JoinRequestId, cancellationToken);
        if (existing is not null)
        {
            return CryptographicOperations.FixedTimeEquals(existing.EnvelopeDigest, digest)
                ? (ContactClipboardDirectoryMutation.Unchanged, existing)
                : (ContactClipboardDirectoryMutation.Conflict, null);
        }
        var insert = db.CreateCommand();
        insert.Transaction = tx;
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
        // For a key request of a device that stays signed in (bearer-bound) the grant is the
        // approval: the launcher makes no separate approve call for a shared grant.
        var approve = db.CreateCommand();
        approve.Transaction = tx;
        approve.CommandText = "UPDATE device_join_requests SET status='approved', decided_at_utc=@now, decided_by_device_id=@caller\n"
            + "WHERE id=@request AND account_user_id=@owner AND status='pending' AND bearer_bound=1;";
        approve.AddParam("@now", nowUtc.UtcDateTime.ToString("O"));
        approve.AddParam("@caller", command.CallerDeviceId);
        approve.AddParam("@request", transcript.JoinRequestId.ToString("N"));
        approve.AddParam("@owner", command.OwnerUserId);
        await approve.ExecuteNonQueryAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);
        return (ContactClipboardDirectoryMutation.Created,
            new ContactClipboardStoredGrant(command.OwnerUserId, command.Envelope, digest, nowUtc));
    }
}
