using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using VellaTor.Core.Data;

namespace VellaTor.Server;

/// <summary>
/// Fingerprints and persists folder-key envelopes.
///
/// Envelopes are stored per (folder_id, target_device_id, key_version). Each row also
/// carries a canonical fingerprint of the envelope contents and the recipient public key
/// fingerprint supplied by the caller.
///
/// The upsert inserts a new row, or replaces an existing one only when the incoming
/// recipient public key fingerprint is present and the stored fingerprint is missing
/// or differs from it. A replaced row has its acknowledgement cleared.
/// </summary>
internal static class FolderKeyEnvelopeStore
{
    /// <summary>
    /// Canonical fingerprint of an envelope payload. The folder id, target device id
    /// and key version are not included.
    /// </summary>
    internal static string FingerprintEnvelope(string ephemeralPublicKey, string ciphertext, string nonce)
    {
        // ASCII unit separator as a field separator.
        const char separator = '\u001F';
        // Joining with a separator keeps field boundaries distinct, so moving characters between
        // adjacent fields changes the hash.
        var payload = string.Join(
            separator,
            ephemeralPublicKey.Trim(),
            ciphertext.Trim(),
            nonce.Trim());
        // Lowercase hex gives a stable 64-character string, because SHA-256 yields 32 bytes at two
        // hex digits each.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
    }

    /// <summary>
    /// Inserts or replaces a folder-key envelope inside <paramref name="connection"/>.
    /// Returns true if a row was inserted or replaced, false if the existing row was kept.
    /// </summary>
    public static async Task<bool> UpsertAsync(
        DbConnection connection,
        string folderId,
        string targetDeviceId,
        int keyVersion,
        string ephemeralPublicKey,
        string ciphertext,
        string nonce,
        string? recipientPublicKeyFingerprint,
        DateTimeOffset nowUtc)
    {
        // The command runs on the caller's connection, so any transaction is the caller's to open
        // and commit.
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO folder_key_envelopes(folder_id, target_device_id, key_version, ephemeral_public_key, ciphertext, nonce, recipient_public_key_fingerprint, envelope_fingerprint, created_at_utc)
            VALUES (@folder_id, @target_device_id, @key_version, @ephemeral_public_key, @ciphertext, @nonce, @recipient_public_key_fingerprint, @envelope_fingerprint, @created_at_utc)
            ON CONFLICT(folder_id, target_device_id, key_version) DO UPDATE SET
                ephemeral_public_key = excluded.ephemeral_public_key,
                ciphertext = excluded.ciphertext,
                nonce = excluded.nonce,
                recipient_public_key_fingerprint = excluded.recipient_public_key_fingerprint,
                envelope_fingerprint = excluded.envelope_fingerprint,
                created_at_utc = excluded.created_at_utc,
                acknowledged_at_utc = NULL
            WHERE excluded.recipient_public_key_fingerprint IS NOT NULL
              AND (folder_key_envelopes.recipient_public_key_fingerprint IS NULL
                   OR folder_key_envelopes.recipient_public_key_fingerprint <> excluded.recipient_public_key_fingerprint);
            """;
        command.AddParam("@folder_id", folderId);
        command.AddParam("@target_device_id", targetDeviceId);
        command.AddParam("@key_version", keyVersion);
        // Stored values are trimmed the same way FingerprintEnvelope trims them, so the stored
        // envelope_fingerprint matches a hash recomputed from the stored columns.
        command.AddParam("@ephemeral_public_key", ephemeralPublicKey.Trim());
        command.AddParam("@ciphertext", ciphertext.Trim());
        command.AddParam("@nonce", nonce.Trim());
        // Blank or whitespace fingerprints become NULL, which never replaces a stored row, and the
        // rest are trimmed and lowercased so that case or padding alone does not count as a
        // different key.
        command.AddParam("@recipient_public_key_fingerprint", string.IsNullOrWhiteSpace(recipientPublicKeyFingerprint) ? null : recipientPublicKeyFingerprint.Trim().ToLowerInvariant());
        command.AddParam("@envelope_fingerprint", FingerprintEnvelope(ephemeralPublicKey, ciphertext, nonce));
        // The round-trip "O" format keeps sub-second precision and an explicit offset in the text
        // column.
        command.AddParam("@created_at_utc", nowUtc.UtcDateTime.ToString("O"));

        // The WHERE clause on DO UPDATE makes a conflicting row with no fingerprint change report
        // zero affected rows, so a kept row returns false while an insert or replacement returns
        // one.
        var insertedOrReplaced = await command.ExecuteNonQueryAsync();
        return insertedOrReplaced > 0;
    }
}
