using System.Security.Cryptography;
using System.Data;
using System.Data.Common;
using System.Globalization;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Data;

namespace VellaTor.Server;

internal static class DeviceCustodyProof
{
    internal const string AwaitingApprovalFingerprint = "device-key-proof-replacement-unapproved";

    internal const string KeyManagementAwaitingApprovalFingerprint = "contact-clipboard-key-management-needs-approval";

    internal const string StaleApprovalWaitFingerprint = "device-key-approval-wait-stale";

    internal static readonly TimeSpan StaleApprovalWaitAfter = TimeSpan.FromDays(3);

    internal static readonly TimeSpan StaleApprovalWaitReportEvery = TimeSpan.FromDays(1);

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset> StaleApprovalWaitReportedAt =
        new(StringComparer.Ordinal);

    private const int StaleApprovalWaitTrackedDevices = 10_000;

    internal static readonly TimeSpan ApproverSeenWithin = TimeSpan.FromDays(14);

    internal const string RefusalLogPrefix = "[custody-refusal]";

    internal const string DeclinedApprovalTrustedKey = "declined-approval";

    internal static bool IsExpectedRefusal(string fingerprint)
    {
        // Only these two fingerprints are the normal outcome of waiting for approval. Every other
        // refusal is treated as unexpected.
        return fingerprint is AwaitingApprovalFingerprint or KeyManagementAwaitingApprovalFingerprint;
    }

    internal static RefusalReport Classify(
        string fingerprint,
        DateTimeOffset? suspendedSinceUtc,
        DateTimeOffset nowUtc)
    {
        // Any fingerprint other than the two awaiting-approval ones is reported as a notice at
        // once, with no throttling.
        if (!IsExpectedRefusal(fingerprint))
            return RefusalReport.Notice;
        // A wait of exactly three days already counts as stale. With no marker time, an expected
        // refusal stays a breadcrumb however long it has lasted.
        return suspendedSinceUtc is not null && nowUtc - suspendedSinceUtc.Value >= StaleApprovalWaitAfter
            ? RefusalReport.StaleWaitNotice
            : RefusalReport.Breadcrumb;
    }

    internal enum RefusalReport
    {
        Breadcrumb,
        Notice,
        StaleWaitNotice
    }

    internal static bool TryTakeStaleWaitReport(string deviceId, DateTimeOffset nowUtc)
    {
        // Once more than 10,000 devices are tracked, the whole map is dropped rather than trimmed,
        // so any device may get one extra stale-wait notice right after a reset.
        if (StaleApprovalWaitReportedAt.Count > StaleApprovalWaitTrackedDevices)
            StaleApprovalWaitReportedAt.Clear();
        // The loop retries when another request adds or updates the same device in between, so
        // only one caller per window gets true for a device.
        while (true)
        {
            if (!StaleApprovalWaitReportedAt.TryGetValue(deviceId, out var lastReportedAt))
            {
                // A failed add means a concurrent caller inserted first; looping again reads its
                // timestamp instead of reporting twice.
                if (!StaleApprovalWaitReportedAt.TryAdd(deviceId, nowUtc))
                    continue;
                return true;
            }
            // With a one-day window, a device reported at 09:00 is not reported again before 09:00
            // the next day, however many refusals arrive.
            if (nowUtc - lastReportedAt < StaleApprovalWaitReportEvery)
                return false;
            // The compare-and-swap succeeds only if the stored time is still the one read above;
            // otherwise the loop re-reads and usually returns false.
            if (StaleApprovalWaitReportedAt.TryUpdate(deviceId, nowUtc, lastReportedAt))
                return true;
        }
    }

    public static void ReportRefusal(
        string message,
        string category,
        string fingerprint,
        string deviceId,
        DateTimeOffset? suspendedSinceUtc,
        DateTimeOffset nowUtc)
    {
        var report = Classify(fingerprint, suspendedSinceUtc, nowUtc);
        // A stale wait that has already been reported within the window drops to a breadcrumb, so
        // repeated refusals from one device do not flood notices.
        if (report == RefusalReport.StaleWaitNotice && !TryTakeStaleWaitReport(deviceId, nowUtc))
            report = RefusalReport.Breadcrumb;
        var tag = report switch
        {
            RefusalReport.Notice => "notice",
            RefusalReport.StaleWaitNotice => "stale-notice",
            _ => "breadcrumb"
        };
        Console.WriteLine($"{RefusalLogPrefix} report={tag} fingerprint={fingerprint}");
        switch (report)
        {
            case RefusalReport.Notice:
                Telemetry.CaptureNotice(message, category, fingerprint);
                break;
            case RefusalReport.StaleWaitNotice:
                // The null-forgiving dereference holds because Classify returns StaleWaitNotice
                // only when suspendedSinceUtc has a value. The cast truncates, so 3 days 23 hours
                // reports as 3 days.
                var waitedDays = (int)(nowUtc - suspendedSinceUtc!.Value).TotalDays;
                Telemetry.CaptureNotice(
                    $"{message} Still waiting {waitedDays} days after the unproven sign-in (device {deviceId}): key management " +
                    "stays blocked until another device approves this key or the user revokes the device that could.",
                    category,
                    StaleApprovalWaitFingerprint);
                break;
            default:
                Telemetry.AddBreadcrumb(message + " [" + fingerprint + "]", category);
                break;
        }
    }

    public static async Task<DateTimeOffset?> ReadSuspendedSinceAsync(
        DbConnection db,
        DbTransaction? tx,
        string ownerUserId,
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        await using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = """
            SELECT custody_proof_required_at_utc FROM devices WHERE id=@id AND user_id=@owner LIMIT 1;
            """;
        command.AddParam("@id", deviceId);
        command.AddParam("@owner", ownerUserId);
        // A non-string or unparsable marker value reads as null, the same as no marker. Text
        // without an offset is taken as UTC.
        return await command.ExecuteScalarAsync(cancellationToken) is string markerText &&
               DateTimeOffset.TryParse(markerText, CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var marker)
            ? marker
            : null;
    }

    public static async Task<DateTimeOffset?> ReadSuspendedSinceAsync(
        string dbPath,
        string ownerUserId,
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        // Opens a separate connection, so this read is outside any caller's transaction.
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        return await ReadSuspendedSinceAsync(db, null, ownerUserId, deviceId, cancellationToken);
    }

    public static async Task MarkUnprovenSignInAsync(
        DbConnection db,
        DbTransaction? tx,
        string ownerUserId,
        string deviceId,
        string? keyBeforeSignIn,
        bool alreadySuspended,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        await using var command = db.CreateCommand();
        command.Transaction = tx;
        // A device that is already suspended keeps its original marker time and trusted key, so
        // repeated unproven sign-ins do not restart the stale-wait clock. Only its proven key is
        // cleared.
        command.CommandText = alreadySuspended
            ? """
            UPDATE devices SET custody_proven_key_sha256 = NULL
            WHERE id = @id AND user_id = @owner;
            """
            : """
            UPDATE devices SET custody_proof_required_at_utc = @now, custody_proven_key_sha256 = NULL,
                custody_trusted_key_sha256 = @trusted
            WHERE id = @id AND user_id = @owner;
            """;
        if (!alreadySuspended)
        {
            command.AddParam("@now", nowUtc.UtcDateTime.ToString("O"));
            // The trusted key is the one held before this sign-in. When there was none, NULL
            // leaves the device free to prove whatever key it holds.
            command.AddParam("@trusted", DeviceKeyPossessionProof.KeyHash(keyBeforeSignIn) ?? (object)DBNull.Value, DbType.String);
        }
        command.AddParam("@id", deviceId);
        command.AddParam("@owner", ownerUserId);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public static async Task<bool> MayProveAsync(
        DbConnection db,
        DbTransaction? tx,
        string relayDomain,
        string ownerUserId,
        string deviceId,
        string storedKey,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        string? trusted;
        await using (var command = db.CreateCommand())
        {
            command.Transaction = tx;
            command.CommandText = """
                SELECT custody_trusted_key_sha256 FROM devices
                WHERE id = @id AND user_id = @owner AND custody_proof_required_at_utc IS NOT NULL
                LIMIT 1;
                """;
            command.AddParam("@id", deviceId);
            command.AddParam("@owner", ownerUserId);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            // With no marker set, or no matching device for this owner, proof is allowed.
            if (!await reader.ReadAsync(cancellationToken))
                return true;
            trusted = reader.IsDBNull(0) ? null : reader.GetString(0);
        }
        // The stored key may be proven when it is the trusted one or no key is trusted. Otherwise
        // proof is allowed only when no other device can manage keys and approve the replacement.
        return IsProvable(trusted, storedKey) ||
               await MayProveReplacedKeyAsync(db, tx, relayDomain, ownerUserId, deviceId, nowUtc, cancellationToken);
    }

    public static async Task<bool> MayProveReplacedKeyAsync(
        DbConnection db,
        DbTransaction? tx,
        string relayDomain,
        string ownerUserId,
        string deviceId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        var hasOtherKeyManager = await ContactClipboard.ContactClipboardKeysetStore.HasOtherKeyManagerAsync(
            db, tx, relayDomain, ownerUserId, deviceId, nowUtc, cancellationToken);
        // Proving a replaced key is blocked while another key manager exists, because that device
        // is expected to approve the key instead.
        return !hasOtherKeyManager;
    }

    public static bool IsProvable(string? trustedKeySha256, string? storedKey)
    {
        // A null trusted key accepts any stored key, including one whose hash is null.
        return trustedKeySha256 is null ||
               string.Equals(trustedKeySha256, DeviceKeyPossessionProof.KeyHash(storedKey), StringComparison.Ordinal);
    }

    public static async Task RecordProvenKeyAsync(
        DbConnection db,
        DbTransaction? tx,
        string ownerUserId,
        string deviceId,
        string provenKey,
        CancellationToken cancellationToken = default)
    {
        await using var command = db.CreateCommand();
        command.Transaction = tx;
        // The same hash becomes both proven and trusted, which lifts the suspension when it
        // matches the key on record. Devices without a marker are left untouched.
        command.CommandText = """
            UPDATE devices SET custody_proven_key_sha256 = @hash, custody_trusted_key_sha256 = @hash
            WHERE id = @id AND user_id = @owner AND custody_proof_required_at_utc IS NOT NULL;
            """;
        command.AddParam("@hash", DeviceKeyPossessionProof.KeyHash(provenKey) ?? (object)DBNull.Value, DbType.String);
        command.AddParam("@id", deviceId);
        command.AddParam("@owner", ownerUserId);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public static async Task TrustKeyChangeAsync(
        DbConnection db,
        DbTransaction? tx,
        string ownerUserId,
        string deviceId,
        string? previousKey,
        string? newKey,
        DateTimeOffset? nowUtc = null,
        CancellationToken cancellationToken = default)
    {
        var previousHash = DeviceKeyPossessionProof.KeyHash(previousKey);
        var newHash = DeviceKeyPossessionProof.KeyHash(newKey);
        // A key cleared to null, or a key that did not change, never alters trust.
        if (newHash is null || string.Equals(previousHash, newHash, StringComparison.Ordinal))
            return;
        // Times are stored as round-trip "O" strings in UTC, the form that ReadSuspendedSinceAsync
        // and SeenWithin parse back.
        var now = (nowUtc ?? DateTimeOffset.UtcNow).UtcDateTime.ToString("O");
        await using var command = db.CreateCommand();
        command.Transaction = tx;
        if (previousHash is not null)
        {
            // The replacement is trusted only for a device that had proven the
            // key that was on record.
            command.CommandText = """
                UPDATE devices SET custody_trusted_key_sha256 = @new, custody_proof_required_at_utc = @now
                WHERE id = @id AND user_id = @owner AND custody_proof_required_at_utc IS NOT NULL
                  AND custody_proven_key_sha256 = @previous AND custody_proven_key_sha256 <> @new;
                """;
            command.AddParam("@previous", previousHash);
        }
        else
        {
            // With no key on record, the change is trusted only for a device
            // that has already proven and trusted a key different from this one,
            // or for a device that has no trusted key at all.
            command.CommandText = """
                UPDATE devices SET custody_trusted_key_sha256 = @new, custody_proof_required_at_utc = @now
                WHERE id = @id AND user_id = @owner AND custody_proof_required_at_utc IS NOT NULL
                  AND ((custody_proven_key_sha256 IS NOT NULL
                        AND custody_trusted_key_sha256 = custody_proven_key_sha256
                        AND custody_proven_key_sha256 <> @new)
                       OR custody_trusted_key_sha256 IS NULL);
                """;
        }
        command.AddParam("@new", newHash);
        command.AddParam("@now", now);
        command.AddParam("@id", deviceId);
        command.AddParam("@owner", ownerUserId);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public static async Task TrustRevivedDeviceAsync(
        DbConnection db,
        DbTransaction? tx,
        string ownerUserId,
        string deviceId,
        string? newKey,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        var trustedHash = DeviceKeyPossessionProof.KeyHash(newKey);
        await using var command = db.CreateCommand();
        command.Transaction = tx;
        // A revived device must prove the new key again: its proven key is cleared and the marker
        // is reset to now, even when the new key is null.
        command.CommandText = """
            UPDATE devices SET custody_proven_key_sha256 = NULL, custody_trusted_key_sha256 = @trusted,
                custody_proof_required_at_utc = @now
            WHERE id = @id AND user_id = @owner AND custody_proof_required_at_utc IS NOT NULL;
            """;
        command.AddParam("@trusted", trustedHash ?? (object)DBNull.Value, DbType.String);
        command.AddParam("@now", nowUtc.UtcDateTime.ToString("O"));
        command.AddParam("@id", deviceId);
        command.AddParam("@owner", ownerUserId);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Records an approval as proof of the device's key when the granted
    /// SubjectPublicKeyInfo hashes to the key on record for a suspended,
    /// unrevoked device and that key is not already the trusted one.
    /// </summary>
    /// <param name="db">Server database.</param>
    /// <param name="tx">Active approving transaction.</param>
    /// <param name="ownerUserId">Device owner.</param>
    /// <param name="deviceId">Device whose key is being approved.</param>
    /// <param name="grantedKeySpki">SubjectPublicKeyInfo of the approved key.</param>
    /// <returns>The approved key's fingerprint, or null when nothing was recorded.</returns>
    public static async Task<string?> TrustApprovedKeyAsync(
        DbConnection db,
        DbTransaction? tx,
        string ownerUserId,
        string deviceId,
        byte[] grantedKeySpki,
        CancellationToken cancellationToken = default)
    {
        string storedKey, trusted;
        await using (var read = db.CreateCommand())
        {
            read.Transaction = tx;
            read.CommandText = """
                SELECT e2e_public_key, custody_trusted_key_sha256 FROM devices
                WHERE id = @id AND user_id = @owner AND revoked_at_utc IS NULL
                  AND custody_proof_required_at_utc IS NOT NULL
                LIMIT 1;
                """;
            read.AddParam("@id", deviceId);
            read.AddParam("@owner", ownerUserId);
            await using var reader = await read.ExecuteReaderAsync(cancellationToken);
            if (!await reader.ReadAsync(cancellationToken))
                return null;
            storedKey = reader.IsDBNull(0) ? null! : reader.GetString(0);
            trusted = reader.IsDBNull(1) ? null! : reader.GetString(1);
        }
        var grantedHash = Convert.ToBase64String(SHA256.HashData(grantedKeySpki));
        // Nothing is recorded when the granted key is not the key on record, so an approval cannot
        // bless an outdated key. Nothing is recorded either when that key is already trusted,
        // which makes a repeated approval return null.
        if (!string.Equals(DeviceKeyPossessionProof.KeyHash(storedKey), grantedHash, StringComparison.Ordinal) ||
            string.Equals(trusted, grantedHash, StringComparison.Ordinal))
        {
            return null;
        }
        // The stored key is passed rather than the granted bytes. Both hash to the same
        // fingerprint at this point.
        await RecordProvenKeyAsync(db, tx, ownerUserId, deviceId, storedKey, cancellationToken);
        return grantedHash;
    }

    /// <summary>
    /// For a suspended device whose proven key is the declined one, clears the
    /// proven key, re-arms the marker, and replaces a missing or declined trusted
    /// key with "declined-approval".
    /// </summary>
    /// <param name="db">Server database.</param>
    /// <param name="tx">Active approving transaction.</param>
    /// <param name="ownerUserId">Device owner.</param>
    /// <param name="deviceId">Device whose approval was declined.</param>
    /// <param name="declinedKeySha256">Fingerprint of the declined key.</param>
    /// <param name="nowUtc">Current time; the marker's rearm time.</param>
    public static async Task RevokeDeclinedApprovalTrustAsync(
        DbConnection db,
        DbTransaction? tx,
        string ownerUserId,
        string deviceId,
        string declinedKeySha256,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        await using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = """
            UPDATE devices SET custody_proven_key_sha256 = NULL,
                custody_trusted_key_sha256 = CASE
                    WHEN custody_trusted_key_sha256 IS NULL OR custody_trusted_key_sha256 = @declined THEN @untrusted
                    ELSE custody_trusted_key_sha256 END,
                custody_proof_required_at_utc = @now
            WHERE id = @id AND user_id = @owner AND custody_proof_required_at_utc IS NOT NULL
              AND custody_proven_key_sha256 = @declined;
            """;
        command.AddParam("@declined", declinedKeySha256);
        command.AddParam("@untrusted", DeclinedApprovalTrustedKey);
        command.AddParam("@now", nowUtc.UtcDateTime.ToString("O"));
        command.AddParam("@id", deviceId);
        command.AddParam("@owner", ownerUserId);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public static async Task<bool> IsRequiredAsync(
        string dbPath,
        string ownerUserId,
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        return await IsRequiredAsync(db, null, ownerUserId, deviceId, cancellationToken);
    }

    public static async Task<bool> IsRequiredAsync(
        DbConnection db,
        DbTransaction? tx,
        string ownerUserId,
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        await using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = """
            SELECT e2e_public_key, custody_proven_key_sha256 FROM devices
            WHERE id=@device AND user_id=@owner AND custody_proof_required_at_utc IS NOT NULL
            LIMIT 1;
            """;
        command.AddParam("@device", deviceId);
        command.AddParam("@owner", ownerUserId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            return false;
        return IsSuspended(
            true,
            reader.IsDBNull(0) ? null : reader.GetString(0),
            reader.IsDBNull(1) ? null : reader.GetString(1));
    }

    /// <summary>
    /// True when the device carries no marker or is not suspended; otherwise
    /// only when its trusted key is the key on record and it has been seen
    /// within the approval window.
    /// </summary>
    public static async Task<bool> ManagesOrCanLiftItselfAsync(
        DbConnection db,
        DbTransaction? tx,
        string ownerUserId,
        string deviceId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        await using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = """
            SELECT e2e_public_key, custody_proven_key_sha256, custody_trusted_key_sha256, last_seen_utc FROM devices
            WHERE id=@device AND user_id=@owner AND custody_proof_required_at_utc IS NOT NULL
            LIMIT 1;
            """;
        command.AddParam("@device", deviceId);
        command.AddParam("@owner", ownerUserId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            return true;
        var storedKey = reader.IsDBNull(0) ? null : reader.GetString(0);
        // A device carrying a marker but already holding proof of its current key is not suspended
        // and manages keys as usual.
        if (!IsSuspended(true, storedKey, reader.IsDBNull(1) ? null : reader.GetString(1)))
            return true;
        var trusted = reader.IsDBNull(2) ? null : reader.GetString(2);
        var fingerprint = DeviceKeyPossessionProof.KeyHash(storedKey);
        // A suspended device can lift itself only when its current key is the trusted one and it
        // was seen within 14 days. A null key hash never qualifies.
        return trusted is not null && fingerprint is not null &&
               string.Equals(trusted, fingerprint, StringComparison.Ordinal) &&
               SeenWithin(reader.IsDBNull(3) ? null : reader.GetValue(3), nowUtc);
    }

    /// <summary>
    /// Whether a device's last presence falls inside the approval window.
    /// </summary>
    /// <param name="lastSeenUtc">Stored last-presence value; null means never recorded.</param>
    /// <param name="nowUtc">Reference instant.</param>
    internal static bool SeenWithin(object? lastSeenUtc, DateTimeOffset nowUtc)
    {
        DateTimeOffset seen;
        switch (lastSeenUtc)
        {
            case DateTimeOffset offset:
                seen = offset;
                break;
            case DateTime local:
                // A DateTime read from the database is treated as UTC whatever kind it carries,
                // not converted from local time.
                seen = new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Utc));
                break;
            case string text when DateTimeOffset.TryParse(
                text, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed):
                seen = parsed;
                break;
            default:
                // No readable presence counts as seen.
                return true;
        }
        // Exactly 14 days since last seen still counts as inside the window. A time in the future
        // also passes, since the difference is negative.
        return nowUtc - seen <= ApproverSeenWithin;
    }

    public static bool IsSuspended(bool markerSet, string? storedKeySpkiBase64, string? provenKeySha256)
    {
        if (!markerSet)
            return false;
        var currentHash = DeviceKeyPossessionProof.KeyHash(storedKeySpkiBase64);
        // A marker with no stored key, no proven key, or a proven key that differs from the
        // current one all count as suspended. Only a matching proof lifts the suspension.
        return currentHash is null || provenKeySha256 is null ||
               !string.Equals(currentHash, provenKeySha256, StringComparison.Ordinal);
    }
}

sealed record DeviceFolderProfile(
    string DeviceId,
    string DeviceName,
    string Platform,
    int EnabledFolderCount,
    DateTimeOffset LastSeenAtUtc);
