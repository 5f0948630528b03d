/*
 * Handles the database side of contact clipboard device grants and directory lookups. Completing a
 * grant stamps its consumed and completed times once. A requester's decline runs inside the
 * caller's transaction and does five things in order: it retires the grant, denies the approved
 * join, revokes trust for a key the approval lifted, restores an older superseded grant, and
 * carries the key quarantine clock forward. Grant state is read back as a single word. Directory
 * records are loaded either for the owner or, only between mutual active contacts, for a
 * participant.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using VellaTor.Core.Crypto;
using VellaTor.Core.Data;

namespace VellaTor.Server.ContactClipboard;

internal static partial class ContactClipboardKeysetStore
{
    public static async Task<bool> MarkDeviceGrantCompletedAsync(
        string dbPath,
        string relayDomain,
        string ownerUserId,
        string targetDeviceId,
        Guid joinRequestId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // The relay domain is normalized before it is used in the match.
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        var cmd = db.CreateCommand();
        // COALESCE keeps the first stamp, so a repeated call leaves earlier times alone. A grant
        // qualifies only while it is unretired and either already consumed or without a join
        // request for this owner. An unconsumed grant whose join request still exists is left
        // unchanged.
        cmd.CommandText = """
            UPDATE contact_clipboard_device_grants
            SET consumed_at_utc=COALESCE(consumed_at_utc, @now),
                completed_at_utc=COALESCE(completed_at_utc, @now)
            WHERE relay_domain=@relay AND owner_user_id=@owner AND join_request_id=@request
              AND target_device_id=@device AND retired_at_utc IS NULL
              AND (
                    consumed_at_utc IS NOT NULL
                 OR NOT EXISTS (
                        SELECT 1 FROM device_join_requests j
                        WHERE j.id=contact_clipboard_device_grants.join_request_id
                          AND j.account_user_id=contact_clipboard_device_grants.owner_user_id
                    )
              );
            """;
        cmd.AddParam("@now", UtcText(nowUtc));
        cmd.AddParam("@relay", relay);
        cmd.AddParam("@owner", ownerUserId);
        // The join request ID is bound in "N" form (32 hex digits, no hyphens), the same form
        // ReadDeviceGrantStateAsync matches with.
        cmd.AddParam("@request", joinRequestId.ToString("N"));
        cmd.AddParam("@device", targetDeviceId);
        // True only when exactly one row matched. A repeat on an already completed grant still
        // matches and returns true, because COALESCE writes the same values.
        return await cmd.ExecuteNonQueryAsync(cancellationToken) == 1;
    }

    // A declining requester releases only its own custody proof and any
    // exact grant minted against that proof. A grant that is already
    // completed is never touched.
    public static async Task<RequesterMismatchDecline> DeclineDeviceGrantOnRequesterMismatchAsync(
        DbConnection db,
        DbTransaction tx,
        string ownerUserId,
        string requesterDeviceId,
        string joinRequestId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // The retire runs in the caller's transaction and touches only a grant that is unretired
        // and uncompleted, whose join request is approved for this same device.
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            UPDATE contact_clipboard_device_grants
            SET retired_at_utc=@now, retired_reason=@reason
            WHERE owner_user_id=@owner AND join_request_id=@request AND target_device_id=@device
              AND retired_at_utc IS NULL AND completed_at_utc IS NULL
              AND EXISTS (SELECT 1 FROM device_join_requests j
                          WHERE j.id=@request AND j.account_user_id=@owner
                            AND j.joining_device_id=@device AND j.status='approved');
            """;
        cmd.AddParam("@now", UtcText(nowUtc));
        cmd.AddParam("@reason", RequesterCodeMismatchRetiredReason);
        cmd.AddParam("@owner", ownerUserId);
        cmd.AddParam("@request", joinRequestId);
        cmd.AddParam("@device", requesterDeviceId);
        // A retire of one or more rows moves on to denying the join; zero rows falls through to
        // the repeat check below.
        if (await cmd.ExecuteNonQueryAsync(cancellationToken) > 0)
        {
            var deny = db.CreateCommand();
            deny.Transaction = tx;
            // The join goes from approved to denied, recorded as decided by the requesting device
            // itself.
            deny.CommandText = """
                UPDATE device_join_requests
                SET status='denied', decided_at_utc=@now, decided_by_device_id=@device
                WHERE id=@request AND account_user_id=@owner AND joining_device_id=@device AND status='approved';
                """;
            deny.AddParam("@now", UtcText(nowUtc));
            deny.AddParam("@request", joinRequestId);
            deny.AddParam("@owner", ownerUserId);
            deny.AddParam("@device", requesterDeviceId);
            // The join was approved when the retire ran, so a deny that no longer matches exactly
            // one row throws and abandons the decline inside the caller's transaction.
            if (await deny.ExecuteNonQueryAsync(cancellationToken) != 1)
                throw new DBConcurrencyException("The approved join changed before the requester's decline.");

            var targetsCommand = db.CreateCommand();
            targetsCommand.Transaction = tx;
            // Collects every distinct device key hash among this device's grants for the join that
            // carry the mismatch reason, including any retired by an earlier decline.
            targetsCommand.CommandText = """
                SELECT DISTINCT target_device_public_hash FROM contact_clipboard_device_grants
                WHERE owner_user_id=@owner AND join_request_id=@request AND target_device_id=@device
                  AND retired_reason=@reason;
                """;
            targetsCommand.AddParam("@owner", ownerUserId);
            targetsCommand.AddParam("@request", joinRequestId);
            targetsCommand.AddParam("@device", requesterDeviceId);
            targetsCommand.AddParam("@reason", RequesterCodeMismatchRetiredReason);
            var declinedKeys = new List<string>();
            // Only declined targets whose key this request's approval lifted
            // (custody_lifted_key_sha256) lose their trust.
            var liftedReadCommand = db.CreateCommand();
            string? liftedByApproval;
            try
            {
                liftedReadCommand.Transaction = tx;
                liftedReadCommand.CommandText = """
                    SELECT custody_lifted_key_sha256 FROM device_join_requests
                    WHERE id=@request AND account_user_id=@owner;
                    """;
                liftedReadCommand.AddParam("@request", joinRequestId);
                liftedReadCommand.AddParam("@owner", ownerUserId);
                var liftedResult = await liftedReadCommand.ExecuteScalarAsync(cancellationToken);
                liftedByApproval = liftedResult as string;
            }
            finally
            {
                await liftedReadCommand.DisposeAsync();
            }
            // The hashes are buffered into a list, and the reader is closed before the revoke
            // calls issue further commands on the same connection and transaction.
            await using (var targets = await targetsCommand.ExecuteReaderAsync(cancellationToken))
            {
                while (await targets.ReadAsync(cancellationToken))
                {
                    if (!targets.IsDBNull(0))
                        declinedKeys.Add(targets.GetString(0));
                }
            }
            foreach (var declinedKey in declinedKeys)
            {
                // The match is ordinal, and only a declined key equal to custody_lifted_key_sha256
                // loses trust. Since the keys are distinct, revocation runs at most once.
                if (!string.Equals(declinedKey, liftedByApproval, StringComparison.Ordinal))
                    continue;
                await DeviceCustodyProof.RevokeDeclinedApprovalTrustAsync(
                    db, tx, ownerUserId, requesterDeviceId, declinedKey, nowUtc, cancellationToken);
            }
            // The declined grant is already retired at this point, so the restore's check for a
            // live grant does not count it.
            await RestoreSupersededAutoGrantAsync(
                db, tx, ownerUserId, requesterDeviceId, joinRequestId, cancellationToken);
            var clockStarted = await ContactKeyQuarantine.AutoGrantStartOnCurrentKeyAsync(
                db, tx, ownerUserId, requesterDeviceId, cancellationToken);
            // A quarantine clock start on the device's current key is carried forward to now; a
            // null start skips the carry.
            if (clockStarted is { } clockStartedAt)
                await ContactKeyQuarantine.CarryAsync(
                    db, tx, ownerUserId, requesterDeviceId, clockStartedAt, nowUtc, cancellationToken);
            return RequesterMismatchDecline.Declined;
        }
        // Repeating a decline that already took effect reports it as declined.
        var declined = db.CreateCommand();
        declined.Transaction = tx;
        // A decline counts as done only when a grant still carries the mismatch reason and the
        // join is denied by this same device; anything else reports Untouched.
        declined.CommandText = """
            SELECT 1 FROM contact_clipboard_device_grants g
            JOIN device_join_requests j ON j.id=g.join_request_id AND j.account_user_id=g.owner_user_id
            WHERE g.owner_user_id=@owner AND g.join_request_id=@request AND g.target_device_id=@device
              AND g.retired_reason=@reason AND j.status='denied' AND j.decided_by_device_id=@device
            LIMIT 1;
            """;
        declined.AddParam("@owner", ownerUserId);
        declined.AddParam("@request", joinRequestId);
        declined.AddParam("@device", requesterDeviceId);
        declined.AddParam("@reason", RequesterCodeMismatchRetiredReason);
        // Any returned row, whatever its value, means Declined.
        return await declined.ExecuteScalarAsync(cancellationToken) is not null
            ? RequesterMismatchDecline.Declined
            : RequesterMismatchDecline.Untouched;
    }

    // The mint that superseded a now-declined grant left its target without a
    // live grant. Restore the latest completed same-epoch grant it superseded
    // for the same device key, and only once no live grant for that device
    // remains in the epoch. Only superseded retirements are eligible.
    private static async Task RestoreSupersededAutoGrantAsync(
        DbConnection db,
        DbTransaction tx,
        string ownerUserId,
        string deviceId,
        string declinedJoinRequestId,
        CancellationToken cancellationToken)
    {
        // A candidate is a completed grant retired as superseded for the same device, in the
        // declined grant's epoch and for the same device public key hash. Its key set for that
        // epoch must still be in the current state, and ContactKeyQuarantine must not have cut it.
        var find = db.CreateCommand();
        find.Transaction = tx;
        // Any unretired grant for the device in that epoch blocks the restore, and among the
        // candidates the most recently retired one wins.
        find.CommandText = $"""
            SELECT g.relay_domain, g.join_request_id, g.retired_at_utc
            FROM contact_clipboard_device_grants g
            JOIN contact_clipboard_device_grants declined
              ON declined.relay_domain=g.relay_domain AND declined.owner_user_id=g.owner_user_id
             AND declined.join_request_id=@declined AND declined.target_device_id=g.target_device_id
            JOIN contact_clipboard_keysets k
              ON k.relay_domain=g.relay_domain AND k.owner_user_id=g.owner_user_id AND k.state=@current
             AND k.grant_epoch=g.grant_epoch AND k.key_set_hash=g.key_set_hash
            WHERE g.owner_user_id=@owner AND g.target_device_id=@device
              AND g.retired_reason=@superseded AND g.completed_at_utc IS NOT NULL
              AND g.grant_epoch=declined.grant_epoch
              AND g.target_device_public_hash=declined.target_device_public_hash
              AND {ContactKeyQuarantine.GrantNotCutSql("g")}
              AND NOT EXISTS (
                    SELECT 1 FROM contact_clipboard_device_grants live
                    WHERE live.relay_domain=g.relay_domain AND live.owner_user_id=g.owner_user_id
                      AND live.target_device_id=g.target_device_id AND live.grant_epoch=g.grant_epoch
                      AND live.retired_at_utc IS NULL)
            ORDER BY g.retired_at_utc DESC
            LIMIT 1;
            """;
        // The declined ID is bound as text exactly as given, so it must match the stored
        // join_request_id form.
        find.AddParam("@declined", declinedJoinRequestId);
        find.AddParam("@current", CurrentState);
        find.AddParam("@owner", ownerUserId);
        find.AddParam("@device", deviceId);
        find.AddParam("@superseded", AutoGrantSupersededRetiredReason);
        string relay;
        string request;
        await using (var reader = await find.ExecuteReaderAsync(cancellationToken))
        {
            // With no candidate, nothing is restored.
            if (!await reader.ReadAsync(cancellationToken))
                return;
            relay = reader.GetString(0);
            request = reader.GetString(1);
        }
        var restore = db.CreateCommand();
        restore.Transaction = tx;
        // Clears the retirement on every row of that relay, owner and join request still marked
        // superseded, which makes the old grant live again.
        restore.CommandText = """
            UPDATE contact_clipboard_device_grants
            SET retired_at_utc=NULL, retired_reason=NULL
            WHERE relay_domain=@relay AND owner_user_id=@owner AND join_request_id=@request
              AND retired_reason=@superseded;
            """;
        restore.AddParam("@relay", relay);
        restore.AddParam("@owner", ownerUserId);
        restore.AddParam("@request", request);
        restore.AddParam("@superseded", AutoGrantSupersededRetiredReason);
        await restore.ExecuteNonQueryAsync(cancellationToken);
    }

    public static async Task<string?> ReadDeviceGrantStateAsync(
        string dbPath, string relayDomain, string ownerUserId, Guid joinRequestId,
        CancellationToken cancellationToken = default)
    {
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        var cmd = db.CreateCommand();
        // The query does not filter by device, so only the first matching row is read.
        cmd.CommandText = """
            SELECT consumed_at_utc, completed_at_utc, retired_at_utc, retired_reason
            FROM contact_clipboard_device_grants
            WHERE relay_domain=@relay AND owner_user_id=@owner AND join_request_id=@request;
            """;
        cmd.AddParam("@relay", relay);
        cmd.AddParam("@owner", ownerUserId);
        cmd.AddParam("@request", joinRequestId.ToString("N"));
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        // No row gives null, which differs from every state word.
        if (!await reader.ReadAsync(cancellationToken)) return null;
        // Completed wins over any retirement, so a completed grant that was later retired still
        // reads "completed".
        if (!reader.IsDBNull(1)) return "completed";
        // A retirement with the requester mismatch reason reads "declined"; any other retirement,
        // such as superseded, reads "retired".
        if (!reader.IsDBNull(2) && !reader.IsDBNull(3)
            && string.Equals(reader.GetString(3), RequesterCodeMismatchRetiredReason, StringComparison.Ordinal))
        {
            return "declined";
        }
        if (!reader.IsDBNull(2)) return "retired";
        // An unretired, uncompleted grant reads "opened" once consumed_at_utc is set, and "sent"
        // before that.
        return reader.IsDBNull(0) ? "sent" : "opened";
    }

    public static async Task<ContactClipboardDirectoryRecord?> LoadOwnerAsync(
        string dbPath,
        string relayDomain,
        string ownerUserId,
        CancellationToken cancellationToken = default)
    {
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        // A null transaction is passed, so ReadOwnerAsync runs on the connection alone.
        return await ReadOwnerAsync(db, null, relay, ownerUserId, cancellationToken);
    }

    // Knowing a participant ID is not consent to its exact device set: the
    // directory entry is returned only between mutual active contacts.
    public static async Task<ContactClipboardDirectoryRecord?> LoadMutualContactAsync(
        string dbPath,
        string relayDomain,
        string requesterUserId,
        Guid participantId,
        CancellationToken cancellationToken = default)
    {
        var relay = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        var cmd = db.CreateCommand();
        // Both relationship joins must find an active row, one from the requester toward the owner
        // and one back. A one-sided or inactive contact yields no row, and the method returns
        // null.
        cmd.CommandText = """
            SELECT k.relay_domain, k.owner_user_id, k.participant_id, k.key_set_id,
                   k.receive_public_key, k.signing_public_key, k.self_signature,
                   k.key_set_hash, k.directory_revision, k.grant_epoch, k.state,
                   k.published_by_device_id, k.published_by_device_public_hash,
                   k.last_reset_id, u.participant_id
            FROM contact_clipboard_keysets k
            JOIN users u ON u.id=k.owner_user_id
            JOIN contact_relationships mine
              ON mine.owner_user_id=@requester AND mine.contact_user_id=k.owner_user_id AND mine.status='active'
            JOIN contact_relationships theirs
              ON theirs.owner_user_id=k.owner_user_id AND theirs.contact_user_id=@requester AND theirs.status='active'
            WHERE k.relay_domain=@relay AND k.participant_id=@participant
            LIMIT 1;
            """;
        cmd.AddParam("@requester", requesterUserId);
        cmd.AddParam("@relay", relay);
        // The participant ID is bound in ParticipantIdText form for comparison with
        // k.participant_id.
        cmd.AddParam("@participant", ContactClipboardCanonical.ParticipantIdText(participantId));
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        // ReadDirectoryRecord receives the reader positioned on the row, and the select list ends
        // with u.participant_id taken from users.
        return await reader.ReadAsync(cancellationToken) ? ReadDirectoryRecord(reader) : null;
    }
}
