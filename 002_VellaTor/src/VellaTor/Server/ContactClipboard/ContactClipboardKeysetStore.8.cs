using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using VellaTor.Core.Crypto;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
namespace VellaTor.Server.ContactClipboard;
internal static partial class ContactClipboardKeysetStore
{
    /// <summary>
    /// Returns null, despite the non-nullable type, when the device is missing or revoked, has no
    /// key, has an unparseable participant, or its key is not a canonical P-256
    /// SubjectPublicKeyInfo. Callers must null-check.
    /// </summary>
    public static async Task<ContactClipboardAuthorizedDevice> LoadAuthorizedOwnerDeviceAsync(
        DbConnection db, DbTransaction? tx, string ownerUserId, string deviceId, CancellationToken cancellationToken)
    {
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            SELECT u.participant_id, d.e2e_public_key
            FROM users u
            JOIN devices d ON d.user_id=u.id
            WHERE u.id=@owner AND d.id=@device AND d.revoked_at_utc IS NULL
            LIMIT 1;
            """;
        cmd.AddParam("@owner", ownerUserId);
        cmd.AddParam("@device", deviceId);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken) || reader.IsDBNull(1) || !TryParseParticipant(reader.GetString(0), out var participant))
            return null!;
        try
        {
            var spki = Convert.FromBase64String(reader.GetString(1));
            using var ecdh = ECDiffieHellman.Create();
            ecdh.ImportSubjectPublicKeyInfo(spki, out var bytesRead);
            // Rejects input with trailing bytes after the encoded key.
            if (bytesRead == spki.Length)
            {
                var parameters = ecdh.ExportParameters(false);
                // Re-exporting must reproduce the stored bytes exactly. Otherwise another encoding
                // of the same key could pass here but give a different SHA-256 target hash.
                if (parameters.Curve.Oid.Value == ECCurve.NamedCurves.nistP256.Oid.Value &&
                    ecdh.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(spki))
                    return new(participant, spki);
            }
            return null!;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return null!;
        }
    }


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
        if (owner is null)
            return new(ContactClipboardAutoGrantFetchStatus.NoContent, null);
        var stored = await ReadOwnerAsync(db, null, relay, ownerUserId, cancellationToken);
        if (stored is null || !string.Equals(stored.State, CurrentState, StringComparison.Ordinal))
            return new(ContactClipboardAutoGrantFetchStatus.NoContent, null);
        RequireOwnerBinding(stored, owner.ParticipantId);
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
        return new(ContactClipboardAutoGrantFetchStatus.Found, result);
    }

}
