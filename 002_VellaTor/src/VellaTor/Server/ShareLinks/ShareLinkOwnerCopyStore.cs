/*
 * Stores and reads encrypted owner copies of share links, each made of a key version, a nonce and
 * a ciphertext. Both methods first resolve the device's recipient identity and give up if there is
 * none. They then bind that identity through AddIdentity. The joins over share_links, users,
 * devices and account_key_envelopes let a row pass only while clipboard end-to-end is enabled and
 * the device holds an acknowledged envelope for the current key version.
 */
using System.Data.Common;
using VellaTor.Core.Data;
using VellaTor.Core.Transfers;

namespace VellaTor.Server.ShareLinks;

internal static class ShareLinkOwnerCopyStore
{
    public static async Task<bool> PutAsync(
        DbConnection db, string accountId, string deviceId, string linkId,
        ShareLinkOwnerCopy copy, CancellationToken cancellationToken = default)
    {
        // Malformed copies are rejected before any database access.
        if (!ShareLinkOwnerCopyProtocol.IsValid(copy)) return false;
        var identity = await AccountKeyEnvelopeStore.GetRecipientIdentityAsync(
            db, accountId, deviceId, null, cancellationToken);
        if (identity is null) return false;
        await using var cmd = db.CreateCommand();
        // INSERT ... SELECT writes nothing when any join or filter fails, so a wrong link, a
        // revoked or expired link, a stale version or a mismatched device key gives zero rows, not
        // an error. On conflict, only a higher key version replaces the stored copy. For example,
        // if version 3 is stored and version 3 arrives again, the row is left untouched.
        cmd.CommandText = """
            INSERT INTO share_link_owner_copies (link_id, key_version, nonce, ciphertext)
            SELECT s.id, @version, @nonce, @cipher
            FROM share_links s JOIN users u ON u.id = s.user_id
            JOIN devices d ON d.user_id = u.id AND d.id = @device
            JOIN account_key_envelopes e ON e.user_id = d.user_id AND e.target_device_id = d.id
              AND e.key_version = u.clipboard_key_version
            WHERE s.id = @id AND s.user_id = @account AND s.device_id = @device
              AND s.revoked_at_utc IS NULL AND s.expires_at_utc > @now
              AND u.clipboard_e2e_enabled = 1 AND u.clipboard_key_version = @version
              AND d.revoked_at_utc IS NULL AND d.clipboard_e2e_supported = 1
              AND d.e2e_public_key = @public_key AND d.e2e_public_key_revision = @revision
              AND e.recipient_public_key_fingerprint = @fingerprint AND e.recipient_public_key_revision = @revision
              AND e.acknowledged_at_utc IS NOT NULL AND TRIM(e.acknowledged_at_utc) <> ''
              AND e.envelope_fingerprint IS NOT NULL AND TRIM(e.envelope_fingerprint) <> ''
            ON CONFLICT(link_id) DO UPDATE SET
                key_version = excluded.key_version, nonce = excluded.nonce, ciphertext = excluded.ciphertext
            WHERE share_link_owner_copies.key_version < excluded.key_version;
            """;
        cmd.AddParam("@id", linkId);
        cmd.AddParam("@account", accountId);
        cmd.AddParam("@device", deviceId);
        AddIdentity(cmd, identity);
        cmd.AddParam("@version", copy.KeyVersion);
        cmd.AddParam("@nonce", copy.Nonce);
        cmd.AddParam("@cipher", copy.Ciphertext);
        // Expiry is compared against the current time as round-trip formatted UTC text.
        cmd.AddParam("@now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
        var changed = await cmd.ExecuteNonQueryAsync(cancellationToken);
        // False covers both a rejected write and a skipped non-newer version, and callers cannot
        // tell these apart.
        return changed == 1;
    }

    public static async Task<Dictionary<string, ShareLinkOwnerCopy>> ReadAsync(
        DbConnection db, string accountId, string deviceId, IEnumerable<string> linkIds,
        CancellationToken cancellationToken = default)
    {
        var result = new Dictionary<string, ShareLinkOwnerCopy>(StringComparer.Ordinal);
        var identity = await AccountKeyEnvelopeStore.GetRecipientIdentityAsync(
            db, accountId, deviceId, null, cancellationToken);
        if (identity is null) return result;
        // Only the first 100 ids are taken, and duplicates are dropped afterwards, so the set can
        // hold fewer than 100.
        var selected = linkIds.Take(100).ToHashSet(StringComparer.Ordinal);
        if (selected.Count == 0) return result;
        // Each id gets its own parameter (@l0, @l1 and so on), so ids never enter the SQL text.
        var names = selected.Select((_, index) => "@l" + index).ToArray();
        await using var cmd = db.CreateCommand();
        // Unlike PutAsync, this query ignores which device made the link and whether it is revoked
        // or expired. It also accepts any positive key version, so a copy may carry an older
        // key_version than the current one.
        cmd.CommandText = "SELECT c.link_id, c.key_version, c.nonce, c.ciphertext " +
            "FROM share_link_owner_copies c JOIN share_links s ON s.id = c.link_id " +
            "JOIN users u ON u.id = s.user_id JOIN devices d ON d.user_id = u.id AND d.id = @device " +
            "JOIN account_key_envelopes e ON e.user_id = d.user_id AND e.target_device_id = d.id " +
            "AND e.key_version = u.clipboard_key_version WHERE s.user_id = @account AND c.link_id IN (" + string.Join(", ", names) + ") " +
            "AND u.clipboard_e2e_enabled = 1 AND u.clipboard_key_version > 0 AND d.revoked_at_utc IS NULL " +
            "AND d.clipboard_e2e_supported = 1 AND d.e2e_public_key = @public_key AND d.e2e_public_key_revision = @revision " +
            "AND e.recipient_public_key_fingerprint = @fingerprint AND e.recipient_public_key_revision = @revision " +
            "AND e.acknowledged_at_utc IS NOT NULL AND TRIM(e.acknowledged_at_utc) <> '' " +
            "AND e.envelope_fingerprint IS NOT NULL AND TRIM(e.envelope_fingerprint) <> '' " +
            "ORDER BY s.created_at_utc DESC LIMIT 100;";
        cmd.AddParam("@account", accountId);
        cmd.AddParam("@device", deviceId);
        AddIdentity(cmd, identity);
        var values = selected.ToArray();
        for (var i = 0; i < values.Length; i++) cmd.AddParam(names[i], values[i]);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            var id = reader.GetString(0);
            // Rows for ids outside the requested set are skipped, and keys compare ordinally.
            if (selected.Contains(id)) result[id] = new ShareLinkOwnerCopy(
                reader.GetI32(1), reader.GetString(2), reader.GetString(3));
        }
        return result;
    }

    /// <summary>
    /// Binds the recipient identity values that both queries check.
    /// </summary>
    private static void AddIdentity(DbCommand cmd, AccountKeyRecipientIdentity identity)
    {
        cmd.AddParam("@public_key", identity.PublicKey);
        cmd.AddParam("@revision", identity.PublicKeyRevision);
        cmd.AddParam("@fingerprint", identity.PublicKeyFingerprint);
    }
}
