using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Crypto;

/// <summary>
/// Shared contract for checking whether a stored folder-key grant matches the device's
/// current public key identity.
/// </summary>
public static class FolderKeyGrantIdentity
{
    /// <summary>
    /// ShouldDeliver compares with &gt;=, so a row exactly 24 hours old is redelivered.
    /// </summary>
    public static TimeSpan UnacknowledgedRedeliveryWindow => TimeSpan.FromHours(24);

    /// <summary>Lowercase hex SHA-256 of a device public key.</summary>
    public static string FingerprintPublicKey(string publicKeyBase64)
    {
        // Blank input yields an empty fingerprint, which FingerprintsMatch never accepts.
        if (string.IsNullOrWhiteSpace(publicKeyBase64)) return string.Empty;
        // This hashes the trimmed base64 text itself, not the decoded key, so the fingerprint
        // follows the exact published string.
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(publicKeyBase64.Trim()));
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    public static bool FingerprintsMatch(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        return string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True only when an already-stored envelope is usable for the current public identity.</summary>
    public static bool StoredEnvelopeSatisfies(string storedFingerprint, int storedKeyVersion,
                                               string currentPublicKeyBase64, int currentKeyVersion)
        => storedKeyVersion == currentKeyVersion
            && FingerprintsMatch(storedFingerprint, FingerprintPublicKey(currentPublicKeyBase64));

    /// <summary>
    /// Unresolved rows retry on the 24-hour window; a changed key/version triggers delivery
    /// immediately so the row can be rewrapped.
    /// </summary>
    public static bool ShouldDeliver(string storedFingerprint, int storedKeyVersion,
                                     DateTimeOffset? storedCreatedAtUtc, DateTimeOffset? storedAcknowledgedAtUtc,
                                     string currentPublicKeyBase64, int currentKeyVersion, DateTimeOffset nowUtc)
    {
        // When no row is stored yet, the key is always delivered.
        if (storedCreatedAtUtc is null) return true;

        // Key rotation or a wrong-identity fingerprint means the stored envelope is unusable.
        if (!StoredEnvelopeSatisfies(storedFingerprint, storedKeyVersion, currentPublicKeyBase64, currentKeyVersion))
            return true;

        if (storedAcknowledgedAtUtc is not null) return false;
        // A row created at 10:00 and checked at 10:00 the next day is delivered. A creation time
        // in the future gives a negative span and no redelivery.
        return nowUtc - storedCreatedAtUtc.Value >= UnacknowledgedRedeliveryWindow;
    }
}
