/*
 * Works out whether an owner device may rekey the contact-clipboard keyset left behind by a
 * revoked holder, and from what time. OrphanRekeyHintAsync opens its own connection and checks the
 * owner record's state, the signing device and its key authority before handing off to
 * OrphanRekeyRefusalAsync, whose result it turns into a yes/no hint with an optional time.
 * RevokedHolderRekeyCheckAsync reads a revoked device's row and derives the earliest rekey time
 * from its revocation and cut timestamps. The other helpers read a non-revoked device's public key
 * or an approved join request, and they take an optional transaction so callers can run them
 * inside their own.
 */
using System.Security.Cryptography;
using VellaTor.Core.Data;

namespace VellaTor.Server.ContactClipboard;

internal static partial class ContactClipboardKeysetStore
{
    private static async Task<OrphanRekeyCheck> RevokedHolderRekeyCheckAsync(
        System.Data.Common.DbConnection db,
        System.Data.Common.DbTransaction? tx,
        string holderDeviceId,
        string ownerUserId,
        CancellationToken cancellationToken,
        bool heldOnlyBeforeCut)
    {
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            SELECT revoked_at_utc, revoked_by_device_id, revoked_reason, contact_key_holder_cut_at_utc,
                   contact_key_removal_cut_at_utc FROM devices
            WHERE id=@device AND user_id=@owner AND revoked_at_utc IS NOT NULL
            LIMIT 1;
            """;
        cmd.AddParam("@device", holderDeviceId);
        cmd.AddParam("@owner", ownerUserId);
        await using var first = await cmd.ExecuteReaderAsync(cancellationToken);
        // No row means the device is not revoked or belongs to another user, so the check ends
        // with a refusal code and no time.
        if (!await first.ReadAsync(cancellationToken)) return new OrphanRekeyCheck("holder_not_revoked", null);
        var revokedBy = first.IsDBNull(1) ? null : first.GetString(1);
        var reason = first.IsDBNull(2) ? null : first.GetString(2);
        var revokedAt = ParseUtc(first.GetValue(0));
        DateTimeOffset? cut = null;
        // Only cuts that came strictly before the revocation count, and the latest cut plus
        // cooldown wins. For example, with a 24-hour cooldown and a revocation at 10:00, a holder
        // cut at 08:00 gives 08:00 the next day, and a removal cut at 11:00 is ignored.
        if (heldOnlyBeforeCut)
            foreach (var column in new[] { 3, 4 })
            {
                var value = ParseUtc(first.GetValue(column));
                if (value is { } cutUtc && (revokedAt is null || revokedAt.Value > cutUtc) &&
                    (cut is null || cutUtc + EffectiveOrphanRekeyCooldown > cut)) cut = cutUtc + EffectiveOrphanRekeyCooldown;
            }
        // Any revocation other than the holder signing itself out also waits out the cooldown from
        // the revocation time.
        if (!string.Equals(revokedBy, holderDeviceId, StringComparison.Ordinal) ||
            !string.Equals(reason, "device_sign_out", StringComparison.Ordinal))
        {
            // A missing revocation time becomes MaxValue minus the cooldown, so adding the
            // cooldown back yields MaxValue without overflowing and the rekey stays blocked.
            var revokedUtc = revokedAt ?? DateTimeOffset.MaxValue - EffectiveOrphanRekeyCooldown;
            var availability = revokedUtc + EffectiveOrphanRekeyCooldown;
            // The later of the cut-based time and the revocation-based time is used, so both waits
            // must pass.
            var nextAllowed = cut is { } heldCut && heldCut > availability ? heldCut : availability;
            return new OrphanRekeyCheck(null, nextAllowed);
        }
        // On a self sign-out only the cut-based time applies, and it is null when no qualifying
        // cut exists.
        return new OrphanRekeyCheck(null, cut);
    }

    internal static async Task<OrphanRekeyHint> OrphanRekeyHintAsync(
        string dbPath,
        string relayDomain,
        string ownerUserId,
        string deviceId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        var record = await ReadOwnerAsync(db, tx: null, relayDomain, ownerUserId, cancellationToken);
        if (record is null) return default;
        var current = string.Equals(record.State, CurrentState, StringComparison.Ordinal);
        // Only current or rekey-required records can produce a hint, and every other state returns
        // the default hint.
        if (!current && !string.Equals(record.State, RekeyRequiredState, StringComparison.Ordinal)) return default;
        var signer = await LoadAuthorizedOwnerDeviceAsync(db, tx: null, ownerUserId, deviceId, cancellationToken);
        if (signer is null || signer.ParticipantId != record.PublicKeySet.ParticipantId) return default;
        // The flag passed here is true exactly when the record is in the rekey-required state.
        var authority = await CustodyOrOrphanedSetAuthorityAsync(db, tx: null, record, deviceId, signer.PublicSpki,
            !current, nowUtc, cancellationToken);
        if (authority != KeyAuthority.Match) return default;
        // The short-circuit skips the grant query for rekey-required records, and a current record
        // whose device still holds a matching active grant needs no rekey.
        var grant = current && await HasActiveMatchingGrantAsync(db, tx: null, record, deviceId, signer.PublicSpki, cancellationToken);
        if (grant) return default;
        var check = await OrphanRekeyRefusalAsync(db, tx: null, record, deviceId, signer.PublicSpki, nowUtc, cancellationToken, heldOnlyBeforeCut: true);
        // A time is reported only for a cooldown refusal, and other refusals give a negative hint
        // with no time.
        return check.Refusal is null ? new OrphanRekeyHint(true, null) :
            new OrphanRekeyHint(false, check.Refusal == OrphanRekeyCooldownRefusal ? check.AvailableAtUtc : null);
    }

    /// <summary>Return the approved full-keyset joiner's pending public key, not an encrypted grant.</summary>
    internal static async Task<(Guid ParticipantId, string IdentityPublicSpki, string EncryptedPublicKeys)?> ApprovedFullKeysetJoinAsync(
        System.Data.Common.DbConnection db,
        System.Data.Common.DbTransaction? tx,
        string ownerUserId,
        string targetDeviceId,
        Guid joinRequestId,
        CancellationToken cancellationToken)
    {
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            SELECT u.participant_id, d.e2e_public_key, j.joining_e2e_public_key
            FROM users u
            JOIN devices d ON d.user_id=u.id
            JOIN device_join_requests j
              ON j.account_user_id=u.id AND j.joining_device_id=d.id
            WHERE u.id=@owner AND d.id=@device AND d.revoked_at_utc IS NULL
              AND j.id=@request AND j.status='approved'
            LIMIT 1;
            """;
        cmd.AddParam("@owner", ownerUserId);
        cmd.AddParam("@device", targetDeviceId);
        // The request id is bound in the "N" format, which is 32 hex digits without hyphens.
        cmd.AddParam("@request", joinRequestId.ToString("N"));
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        // The result is null when no approved row exists, either key column is null, or the
        // participant id fails to parse.
        if (await reader.ReadAsync(cancellationToken) &&
            !reader.IsDBNull(1) && !reader.IsDBNull(2) &&
            TryParseParticipant(reader.GetString(0), out var participantId))
            return (participantId, reader.GetString(1), reader.GetString(2));
        return null;
    }

    private static async Task<ContactClipboardAuthorizedDevice?> LoadAuthorizedOwnerDeviceAsync(
        System.Data.Common.DbConnection db,
        System.Data.Common.DbTransaction? tx,
        string ownerUserId,
        string deviceId,
        CancellationToken cancellationToken)
    {
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT e2e_public_key FROM devices WHERE id=@id AND user_id=@u AND revoked_at_utc IS NULL LIMIT 1;";
        cmd.AddParam("@id", deviceId);
        cmd.AddParam("@u", ownerUserId);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken) || reader.IsDBNull(0)) return null;
        var spki = reader.GetString(0);
        // A stored key that fails validation is treated the same as a missing device, and a valid
        // one is returned with its fingerprint.
        return EtmE2eConfig.IsValidDevicePublicKey(spki) ? new(SpkiFingerprint(spki), spki) : null;
    }
}
