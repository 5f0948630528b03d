using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Crypto;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Server.ContactClipboard;

namespace VellaTor.Server;

/// <summary>
/// Possession-of-key custody for device sign-in.
///
/// A device row is suspended while <c>custody_proof_required_at_utc</c> is set and
/// its current key's hash does not equal <c>custody_proven_key_sha256</c>. Because
/// the key hash is the proof, any change of the device key suspends the row again.
/// The suspension lifts when the device proves possession of its current key, when
/// an approver trusts the key, or, for a lone key holder, by the self-lift.
///
/// Invariant: a NEW key never inherits proven status. A declined approval is
/// recorded only against an EXACTLY matching <c>custody_proven_key_sha256</c>.
/// </summary>
internal static class DeviceCustodyProof
{
    /// <summary>
    /// These three strings are matched exactly by IsExpectedRefusal. If one is renamed here but not
    /// at the call that raises it, that refusal is classified as a Notice instead of a quiet
    /// breadcrumb.
    /// </summary>
    internal const string AwaitingApprovalFingerprint = "device-key-proof-replacement-unapproved";
    internal const string KeyManagementAwaitingApprovalFingerprint = "contact-clipboard-key-management-needs-approval";
    internal const string KeyManagementAwaitingKeyProofFingerprint = "contact-clipboard-key-management-needs-key-proof";

    /// <summary>
    /// The fingerprint of the notice for one device that stays suspended past
    /// <see cref="StaleApprovalWaitAfter"/>: "no custodian available — still waiting"
    /// is a state an operator should hear about.
    /// </summary>
    internal const string StaleApprovalWaitFingerprint = "device-key-approval-wait-stale";

    /// <summary>
    /// Hard ceiling on the stale-wait re-reporting registry. One stuck device is one
    /// entry; the registry clears wholesale past the ceiling (the worst case is a
    /// one-off repeat report after the clear, never an unbounded footprint).
    /// </summary>
    private const int StaleApprovalWaitTrackedDevices = 10_000;

    /// <summary>
    /// Prefix of the one-line receipt written for every custody refusal — the
    /// grep-able local canary, written whatever report the refusal gets.
    /// </summary>
    internal const string RefusalLogPrefix = "[custody-refusal]";

    /// <summary>
    /// The sentinel written as the trust anchor after a declined approval.
    /// Not a valid key hash, so no stored key can ever match it.
    /// </summary>
    internal const string DeclinedApprovalTrustedKey = "declined-approval";

    /// <summary>
    /// Refused is 0, so a default or unset decision denies. MayProveAsync allows every value other
    /// than Refused, so a new member would be treated as permission.
    /// </summary>
    internal enum ProofDecision
    {
        Refused = 0,
        Trusted = 1,
        ReplacedKeySelfLift = 2,
    }

    /// <summary>
    /// Whether a refusal is the app's own designed steady state — the expected wait
    /// for approval or key proof. The definition is the EXACT fingerprint, never a
    /// state test.
    /// </summary>
    internal static bool IsExpectedRefusal(string? fingerprint)
        => fingerprint == AwaitingApprovalFingerprint
            || fingerprint == KeyManagementAwaitingApprovalFingerprint
            || fingerprint == KeyManagementAwaitingKeyProofFingerprint;

    /// <summary>
    /// How long the expected approval wait stays quiet: past this, the refusal
    /// becomes a stale-wait notice.
    /// </summary>
    internal static readonly TimeSpan StaleApprovalWaitAfter = TimeSpan.FromDays(3);

    /// <summary>
    /// Minimum spacing between any two stale-wait notices for one stuck device, so a
    /// signed-in client polling the gate cannot flood the queue.
    /// </summary>
    internal static readonly TimeSpan StaleApprovalWaitReportEvery = TimeSpan.FromDays(1);

    /// <summary>
    /// This registry is per process and lives only in memory. A restart empties it, so a stuck
    /// device can get a second notice inside the one-day spacing.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTimeOffset> StaleApprovalWaitReportedAt =
        new(StringComparer.Ordinal);

    /// <summary>
    /// How recently a device must have been seen for a trusted suspended row to lift itself.
    /// </summary>
    internal static readonly TimeSpan ApproverSeenWithin = TimeSpan.FromDays(14);

    /// <summary>
    /// Which report a refusal gets, from its exact fingerprint, the row's suspension
    /// start, and the caller's clock — a pure function.
    /// </summary>
    internal static RefusalReport Classify(string? fingerprint, DateTimeOffset? suspendedSinceUtc, DateTimeOffset nowUtc)
    {
        if (!IsExpectedRefusal(fingerprint)) return RefusalReport.Notice;
        // A null suspension start never escalates, whether the marker is absent or the timestamp
        // is unreadable. The limit is inclusive: suspended at day 0 00:00 and refused at day 3
        // 00:00 is exactly 3 days, so it becomes a StaleWaitNotice.
        return suspendedSinceUtc.HasValue && nowUtc - suspendedSinceUtc.Value >= StaleApprovalWaitAfter
            ? RefusalReport.StaleWaitNotice
            : RefusalReport.Breadcrumb;
    }

    /// <summary>
    /// The per-device cadence: true when this device may get a stale-wait notice now
    /// — the first time, or once the cooldown has elapsed. More than
    /// <see cref="StaleApprovalWaitTrackedDevices"/> entries clears the registry first.
    /// </summary>
    internal static bool TryTakeStaleWaitReport(string deviceId, DateTimeOffset nowUtc)
    {
        // The ceiling is checked before the lookup, and concurrent adds can push the count a
        // little past it before the next check. Clearing drops every device's timestamp, so each
        // still-stuck device gets one more notice on its next stale refusal.
        if (StaleApprovalWaitReportedAt.Count > StaleApprovalWaitTrackedDevices)
            StaleApprovalWaitReportedAt.Clear();
        // This is a compare-and-swap retry. TryAdd fails when another thread added the same device
        // after the lookup, and TryUpdate fails when another thread moved the timestamp. Both
        // cases loop and re-read, so only one of several concurrent callers wins a given window.
        while (true)
        {
            if (!StaleApprovalWaitReportedAt.TryGetValue(deviceId, out var last))
            {
                if (StaleApprovalWaitReportedAt.TryAdd(deviceId, nowUtc)) return true;
                continue;
            }
            // The spacing is strict. If the last report was at day 0 12:00, a refusal at day 1
            // 11:59 is refused, and one at day 1 12:00 (exactly one day later) is allowed.
            if (nowUtc - last < StaleApprovalWaitReportEvery) return false;
            if (StaleApprovalWaitReportedAt.TryUpdate(deviceId, nowUtc, last)) return true;
        }
    }

    /// <summary>
    /// Reports one custody refusal: always the greppable <c>[custody-refusal]</c> line;
    /// then a notice for an unexpected fingerprint, a breadcrumb for the expected
    /// wait, or — past <see cref="StaleApprovalWaitAfter"/>, at most once per device
    /// per <see cref="StaleApprovalWaitReportEvery"/> — the stale-wait notice.
    /// </summary>
    public static void ReportRefusal(string message, string category, string fingerprint, string deviceId, DateTimeOffset? suspendedSinceUtc, DateTimeOffset nowUtc)
    {
        var report = Classify(fingerprint, suspendedSinceUtc, nowUtc);
        // The report slot is taken only for a stale wait, so quiet breadcrumbs never use up a
        // device's cadence. A stale wait inside the cooldown is demoted to a breadcrumb rather
        // than dropped.
        if (report == RefusalReport.StaleWaitNotice && !TryTakeStaleWaitReport(deviceId, nowUtc))
            report = RefusalReport.Breadcrumb;
        var name = report switch
        {
            RefusalReport.Notice => "notice",
            RefusalReport.StaleWaitNotice => "stale-notice",
            _ => "breadcrumb",
        };
        // The receipt line is written before any telemetry call and for every report kind, so the
        // local log holds each refusal even when telemetry is demoted.
        Console.WriteLine($"{RefusalLogPrefix} report={name} fingerprint={fingerprint}");
        switch (report)
        {
            case RefusalReport.Notice:
                Telemetry.CaptureNotice(message, category, fingerprint);
                break;
            case RefusalReport.StaleWaitNotice:
                // StaleWaitNotice is only produced when suspendedSinceUtc has a value, so the
                // null-forgiving access holds. The cast truncates, so 3.9 days reads "3 days".
                var days = (int)(nowUtc - suspendedSinceUtc!.Value).TotalDays;
                // The notice is sent under StaleApprovalWaitFingerprint, not the refusal's own
                // fingerprint, so all stale waits group together apart from the expected-wait
                // breadcrumbs.
                Telemetry.CaptureNotice(
                    $"{message} Still waiting {days} days after the unproven revival (device {deviceId}): key management " +
                    "stays blocked until another device approves this key or the user revokes the device that could.",
                    category, StaleApprovalWaitFingerprint);
                break;
            default:
                Telemetry.AddBreadcrumb(message + " [" + fingerprint + "]", category);
                break;
        }
    }

    /// <summary>
    /// When the proof-required marker was set. Null = not required (or the value is
    /// unreadable — callers treat that as "no backstop clock").
    /// </summary>
    public static async System.Threading.Tasks.Task<DateTimeOffset?> ReadSuspendedSinceAsync(DbConnection db, DbTransaction tx, string ownerUserId, string deviceId, CancellationToken cancellationToken = default)
    {
        await using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT custody_proof_required_at_utc FROM devices WHERE id=@id AND user_id=@owner LIMIT 1;";
        command.AddParam("@id", deviceId);
        command.AddParam("@owner", ownerUserId);
        // No row yields null and a NULL column yields DBNull. Neither is a string, so both return
        // null, and so does an unparseable value. AssumeUniversal reads a value without an offset
        // as UTC.
        return await command.ExecuteScalarAsync(cancellationToken) is string value
            && DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var suspendedSinceUtc)
            ? suspendedSinceUtc
            : null;
    }

    /// <inheritdoc cref="ReadSuspendedSinceAsync(DbConnection, DbTransaction, string, string, CancellationToken)"/>
    public static async System.Threading.Tasks.Task<DateTimeOffset?> ReadSuspendedSinceAsync(string dbPath, string ownerUserId, string deviceId, CancellationToken cancellationToken = default)
    {
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        return await ReadSuspendedSinceAsync(db, null!, ownerUserId, deviceId, cancellationToken);
    }

    /// <summary>
    /// Marks a sign-in without possession proof: clears the proven key and, unless
    /// the row is already suspended, starts the suspension and anchors trust on the
    /// key held before sign-in.
    /// </summary>
    public static async System.Threading.Tasks.Task MarkUnprovenSignInAsync(DbConnection db, DbTransaction tx, string ownerUserId, string deviceId, string keyBeforeSignIn, bool alreadySuspended, DateTimeOffset nowUtc, CancellationToken cancellationToken = default)
    {
        await using var command = db.CreateCommand();
        command.Transaction = tx;
        // When the row is already suspended, the marker and trust anchor are left alone. The
        // suspension clock keeps its first start, and the anchor is not moved to the key held
        // before this sign-in. Clearing the proven key is enough to keep a marked row suspended.
        command.CommandText = alreadySuspended
            ? "UPDATE devices SET custody_proven_key_sha256 = NULL\n" +
              "WHERE id = @id AND user_id = @owner;"
            : "UPDATE devices SET custody_proof_required_at_utc = @now, custody_proven_key_sha256 = NULL,\n" +
              "    custody_trusted_key_sha256 = @trusted\n" +
              "WHERE id = @id AND user_id = @owner;";
        if (!alreadySuspended)
        {
            command.AddParam("@now", nowUtc.UtcDateTime.ToString("O"));
            // A null hash stores no anchor, and IsProvable treats a missing anchor as provable for
            // any key. The explicit DbType keeps the parameter typed when the value is DBNull.
            command.AddParam("@trusted", DeviceKeyPossessionProof.KeyHash(keyBeforeSignIn) ?? (object)DBNull.Value, DbType.String);
        }
        command.AddParam("@id", deviceId);
        command.AddParam("@owner", ownerUserId);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// True when the device may prove the key it is asking about: the row is not
    /// suspended, its trust anchor is absent or equals the stored key's hash, or — with
    /// no other authorized key manager for this relay — the lone-holder self-lift applies.
    /// </summary>
    public static async System.Threading.Tasks.Task<bool> MayProveAsync(DbConnection db, DbTransaction tx, string relayDomain, string ownerUserId, string deviceId, string? storedKey, DateTimeOffset nowUtc, CancellationToken cancellationToken = default)
        => await DecideProofAsync(db, tx, relayDomain, ownerUserId, deviceId, storedKey, nowUtc, cancellationToken)
            != ProofDecision.Refused;

    internal static async System.Threading.Tasks.Task<ProofDecision> DecideProofAsync(DbConnection db, DbTransaction tx, string relayDomain, string ownerUserId, string deviceId, string? storedKey, DateTimeOffset nowUtc, CancellationToken cancellationToken = default)
    {
        await using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT custody_trusted_key_sha256 FROM devices\n" +
                              "WHERE id = @id AND user_id = @owner AND custody_proof_required_at_utc IS NOT NULL\n" +
                              "LIMIT 1;";
        command.AddParam("@id", deviceId);
        command.AddParam("@owner", ownerUserId);
        string? trusted;
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            // No row means the marker is not set, or the device or owner does not match. Proof
            // then lifts nothing, and the caller may proceed.
            if (!await reader.ReadAsync(cancellationToken)) return ProofDecision.Trusted; // not suspended: proof is inert
            trusted = reader.IsDBNull(0) ? null : reader.GetString(0);
        }
        // The anchor check runs first, so the key-manager query runs only when the anchor is set
        // and does not match the stored key.
        if (IsProvable(trusted, storedKey)) return ProofDecision.Trusted;
        // With another authorized key manager present the replaced key stays refused;
        // with none, refusing would deadlock, so the lone holder self-lifts.
        var replaced = await MayProveReplacedKeyAsync(db, tx, relayDomain, ownerUserId, deviceId, nowUtc, cancellationToken);
        return replaced ? ProofDecision.ReplacedKeySelfLift : ProofDecision.Refused;
    }

    /// <summary>
    /// The self-lift test: true when no OTHER device is an authorized key manager for the relay.
    /// </summary>
    public static async System.Threading.Tasks.Task<bool> MayProveReplacedKeyAsync(DbConnection db, DbTransaction tx, string relayDomain, string ownerUserId, string deviceId, DateTimeOffset nowUtc, CancellationToken cancellationToken = default)
        => !await ContactClipboardKeysetStore.HasOtherKeyManagerAsync(db, tx, relayDomain, ownerUserId, deviceId, nowUtc, cancellationToken);

    /// <summary>True when <paramref name="trustedKeySha256"/> is absent or equals the stored key's hash.</summary>
    public static bool IsProvable(string? trustedKeySha256, string? storedKey)
        => trustedKeySha256 == null
           || string.Equals(trustedKeySha256, DeviceKeyPossessionProof.KeyHash(storedKey), StringComparison.Ordinal);

    /// <summary>
    /// Records the hash of <paramref name="provenKey"/> as both proven and trusted —
    /// only while the row is still suspended — and, when
    /// <paramref name="selfLiftedAtUtc"/> is given, stamps the self-lift marker.
    /// </summary>
    public static async System.Threading.Tasks.Task RecordProvenKeyAsync(DbConnection db, DbTransaction tx, string ownerUserId, string deviceId, string provenKey, CancellationToken cancellationToken = default, DateTimeOffset? selfLiftedAtUtc = null)
    {
        await using var command = db.CreateCommand();
        command.Transaction = tx;
        // Both branches require the marker, so a proof on an unsuspended row records nothing.
        // Proven and trusted are set to the same hash, which is the "trusted equals proven" state
        // that TrustKeyChangeAsync moves trust from.
        command.CommandText = selfLiftedAtUtc is null
            ? "UPDATE devices SET custody_proven_key_sha256 = @hash, custody_trusted_key_sha256 = @hash\n" +
              "WHERE id = @id AND user_id = @owner AND custody_proof_required_at_utc IS NOT NULL;"
            : "UPDATE devices SET custody_proven_key_sha256 = @hash, custody_trusted_key_sha256 = @hash,\n" +
              "    custody_self_lifted_at_utc = @self_lifted\n" +
              "WHERE id = @id AND user_id = @owner AND custody_proof_required_at_utc IS NOT NULL;";
        command.AddParam("@hash", DeviceKeyPossessionProof.KeyHash(provenKey) ?? (object)DBNull.Value, DbType.String);
        if (selfLiftedAtUtc is { } liftedAtUtc)
            command.AddParam("@self_lifted", liftedAtUtc.UtcDateTime.ToString("O"));
        command.AddParam("@id", deviceId);
        command.AddParam("@owner", ownerUserId);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// True while the row carries the self-lifted marker, which only full approval
    /// (<see cref="TrustApprovedKeyAsync"/>) clears.
    /// </summary>
    public static async System.Threading.Tasks.Task<bool> IsSelfLiftedAsync(DbConnection db, DbTransaction tx, string ownerUserId, string deviceId, CancellationToken cancellationToken = default)
    {
        await using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT 1 FROM devices\n" +
                              "WHERE id = @id AND user_id = @owner AND custody_self_lifted_at_utc IS NOT NULL\n" +
                              "LIMIT 1;";
        command.AddParam("@id", deviceId);
        command.AddParam("@owner", ownerUserId);
        return await command.ExecuteScalarAsync(cancellationToken) is not null;
    }

    /// <summary>
    /// Moves the trust anchor to the hash of <paramref name="newKey"/> after a key
    /// change and restarts the proof-required clock; the new key is NOT marked proven.
    /// With a readable previous key the update lands only while the proven key is that
    /// previous key; without one, only while the proven key is trusted and differs from
    /// the new key, or no trust is recorded. No-op when the new key is unreadable or unchanged.
    /// </summary>
    public static async System.Threading.Tasks.Task TrustKeyChangeAsync(DbConnection db, DbTransaction tx, string ownerUserId, string deviceId, string? previousKey, string? newKey, DateTimeOffset? nowUtc = null, CancellationToken cancellationToken = default)
    {
        var previousHash = DeviceKeyPossessionProof.KeyHash(previousKey);
        var newHash = DeviceKeyPossessionProof.KeyHash(newKey);
        // A null new hash returns before the comparison. A null previous hash with a readable new
        // key falls through to the else branch.
        if (newHash == null || string.Equals(previousHash, newHash, StringComparison.Ordinal)) return;
        var now = (nowUtc ?? DateTimeOffset.UtcNow).UtcDateTime.ToString("O");
        await using var command = db.CreateCommand();
        command.Transaction = tx;
        if (previousHash is not null)
        {
            // Trust moves only when the previous key was the proven one. The proven hash is not
            // touched, so it no longer matches the new stored key and the row stays suspended
            // until the new key is proven. Restarting the clock measures any stale wait from the
            // key change.
            command.CommandText = "UPDATE devices SET custody_trusted_key_sha256 = @new, custody_proof_required_at_utc = @now\n" +
                                  "WHERE id = @id AND user_id = @owner AND custody_proof_required_at_utc IS NOT NULL\n" +
                                  "  AND custody_proven_key_sha256 = @previous AND custody_proven_key_sha256 <> @new;";
            command.AddParam("@previous", previousHash);
        }
        else
        {
            // No readable previous key: trust moves only from a proven-and-trusted
            // key other than the new one, or where no trust is recorded yet.
            command.CommandText = "UPDATE devices SET custody_trusted_key_sha256 = @new, custody_proof_required_at_utc = @now\n" +
                                  "WHERE id = @id AND user_id = @owner AND custody_proof_required_at_utc IS NOT NULL\n" +
                                  "  AND ((custody_proven_key_sha256 IS NOT NULL\n" +
                                  "        AND custody_trusted_key_sha256 = custody_proven_key_sha256\n" +
                                  "        AND custody_proven_key_sha256 <> @new)\n" +
                                  "       OR custody_trusted_key_sha256 IS NULL);";
        }
        command.AddParam("@new", newHash);
        command.AddParam("@now", now);
        command.AddParam("@id", deviceId);
        command.AddParam("@owner", ownerUserId);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Resets an approved revived device in place: clears the proven key, anchors
    /// trust on the hash of <paramref name="newKey"/> (null when it has none) and
    /// restarts the proof-required clock.
    /// </summary>
    public static async System.Threading.Tasks.Task TrustRevivedDeviceAsync(DbConnection db, DbTransaction tx, string ownerUserId, string deviceId, string? newKey, DateTimeOffset nowUtc, CancellationToken cancellationToken = default)
    {
        var trusted = DeviceKeyPossessionProof.KeyHash(newKey);
        await using var command = db.CreateCommand();
        command.Transaction = tx;
        // Unlike the other writers, this update has no marker condition. It suspends an
        // unsuspended row too, because it sets the marker and clears the proven key.
        command.CommandText = "UPDATE devices SET custody_proven_key_sha256 = NULL, custody_trusted_key_sha256 = @trusted,\n" +
                              "    custody_proof_required_at_utc = @now\n" +
                              "WHERE id = @id AND user_id = @owner;";
        command.AddParam("@trusted", trusted ?? (object)DBNull.Value, DbType.String);
        command.AddParam("@now", nowUtc.UtcDateTime.ToString("O"));
        command.AddParam("@id", deviceId);
        command.AddParam("@owner", ownerUserId);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Approver trust for a suspended, unrevoked device: the granted key, when it is
    /// still the stored key, becomes proven and the shared trust anchor, and the
    /// self-lift marker is cleared. Returns the anchored key's hash, or null when the
    /// stored key no longer matches the grant or the key is already anchored — the
    /// caller then fails closed, no grant.
    /// </summary>
    public static async System.Threading.Tasks.Task<string?> TrustApprovedKeyAsync(DbConnection db, DbTransaction tx, string ownerUserId, string deviceId, byte[] grantedKeySpki, CancellationToken cancellationToken = default)
    {
        await using var read = db.CreateCommand();
        read.Transaction = tx;
        read.CommandText = "SELECT e2e_public_key, custody_trusted_key_sha256 FROM devices\n" +
                           "WHERE id = @id AND user_id = @owner AND revoked_at_utc IS NULL\n" +
                           "  AND custody_proof_required_at_utc IS NOT NULL\n" +
                           "LIMIT 1;";
        read.AddParam("@id", deviceId);
        read.AddParam("@owner", ownerUserId);
        string? storedKey;
        string? trusted;
        await using (var reader = await read.ExecuteReaderAsync(cancellationToken))
        {
            if (!await reader.ReadAsync(cancellationToken)) return null;
            storedKey = reader.IsDBNull(0) ? null : reader.GetString(0);
            trusted = reader.IsDBNull(1) ? null : reader.GetString(1);
        }
        // This only matches if KeyHash of the stored base64 key gives the base64 SHA-256 of the
        // same SPKI bytes. If the two formats drift apart, every approval returns null.
        var grantedHash = Convert.ToBase64String(SHA256.HashData(grantedKeySpki));
        if (!string.Equals(DeviceKeyPossessionProof.KeyHash(storedKey), grantedHash, StringComparison.Ordinal))
            return null; // the key moved since the approval decision — do not anchor it
        if (string.Equals(trusted, grantedHash, StringComparison.Ordinal)) return null; // already anchored
        // storedKey is non-null here because its hash equalled grantedHash. No self-lift time is
        // passed, so this call leaves the marker alone, and the update below clears it.
        await RecordProvenKeyAsync(db, tx, ownerUserId, deviceId, storedKey!, cancellationToken);
        // Full approval clears the self-lift marker.
        read.Parameters.Clear();
        read.CommandText = "UPDATE devices SET custody_self_lifted_at_utc = NULL\n" +
                           "WHERE id = @id AND user_id = @owner AND custody_self_lifted_at_utc IS NOT NULL;";
        read.AddParam("@id", deviceId);
        read.AddParam("@owner", ownerUserId);
        await read.ExecuteNonQueryAsync(cancellationToken);
        return grantedHash;
    }

    /// <summary>
    /// Withdraws trust after a declined approval: only while the row is suspended and
    /// its proven key is exactly <paramref name="declinedKeySha256"/>, the proven key is
    /// cleared, a trust anchor that is empty or the declined key becomes
    /// <see cref="DeclinedApprovalTrustedKey"/>, and the proof-required clock restarts.
    /// </summary>
    public static async System.Threading.Tasks.Task RevokeDeclinedApprovalTrustAsync(DbConnection db, DbTransaction tx, string ownerUserId, string deviceId, string declinedKeySha256, DateTimeOffset nowUtc, CancellationToken cancellationToken = default)
    {
        await using var command = db.CreateCommand();
        command.Transaction = tx;
        // The CASE replaces only an empty anchor or the declined key's anchor. An anchor that has
        // since moved to another key is kept, so a late decline does not wipe trust in a newer
        // key.
        command.CommandText = "UPDATE devices SET custody_proven_key_sha256 = NULL,\n" +
                              "    custody_trusted_key_sha256 = CASE\n" +
                              "        WHEN custody_trusted_key_sha256 IS NULL OR custody_trusted_key_sha256 = @declined THEN @untrusted\n" +
                              "        ELSE custody_trusted_key_sha256 END,\n" +
                              "    custody_proof_required_at_utc = @now\n" +
                              "WHERE id = @id AND user_id = @owner AND custody_proof_required_at_utc IS NOT NULL\n" +
                              "  AND custody_proven_key_sha256 = @declined;";
        command.AddParam("@declined", declinedKeySha256);
        command.AddParam("@untrusted", DeclinedApprovalTrustedKey);
        command.AddParam("@now", nowUtc.UtcDateTime.ToString("O"));
        command.AddParam("@id", deviceId);
        command.AddParam("@owner", ownerUserId);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Whether the device's row is suspended: proof is required and its current key
    /// is not the proven one.
    /// </summary>
    public static async System.Threading.Tasks.Task<bool> IsRequiredAsync(string dbPath, string ownerUserId, string deviceId, CancellationToken cancellationToken = default)
    {
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        return await IsRequiredAsync(db, null!, ownerUserId, deviceId, cancellationToken);
    }

    public static async System.Threading.Tasks.Task<bool> IsRequiredAsync(DbConnection db, DbTransaction tx, string ownerUserId, string deviceId, CancellationToken cancellationToken = default)
    {
        var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT e2e_public_key, custody_proven_key_sha256 FROM devices\n" +
                              "WHERE id=@device AND user_id=@owner AND custody_proof_required_at_utc IS NOT NULL\n" +
                              "LIMIT 1;";
        command.AddParam("@device", deviceId);
        command.AddParam("@owner", ownerUserId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // No row with the marker set means proof is not required.
        if (!await reader.ReadAsync(cancellationToken)) return false;
        return IsSuspended(markerSet: true,
            storedKeySpkiBase64: reader.IsDBNull(0) ? null : reader.GetString(0),
            provenKeySha256: reader.IsDBNull(1) ? null : reader.GetString(1));
    }

    /// <summary>
    /// True when the device has no suspended row or is not suspended, or when its
    /// trust anchor equals its current key's hash and it was seen within
    /// <see cref="ApproverSeenWithin"/>.
    /// </summary>
    public static async System.Threading.Tasks.Task<bool> ManagesOrCanLiftItselfAsync(DbConnection db, DbTransaction tx, string ownerUserId, string deviceId, DateTimeOffset nowUtc, CancellationToken cancellationToken = default)
    {
        var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT e2e_public_key, custody_proven_key_sha256, custody_trusted_key_sha256, last_seen_utc FROM devices\n" +
                              "WHERE id=@device AND user_id=@owner AND custody_proof_required_at_utc IS NOT NULL\n" +
                              "LIMIT 1;";
        command.AddParam("@device", deviceId);
        command.AddParam("@owner", ownerUserId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken)) return true;
        var storedKey = reader.IsDBNull(0) ? null : reader.GetString(0);
        // An unsuspended row may manage keys. A suspended one lifts itself only when its anchor is
        // its current key's hash and it was seen recently.
        if (!IsSuspended(markerSet: true, storedKeySpkiBase64: storedKey, provenKeySha256: reader.IsDBNull(1) ? null : reader.GetString(1))) return true;
        var trusted = reader.IsDBNull(2) ? null : reader.GetString(2);
        var current = DeviceKeyPossessionProof.KeyHash(storedKey);
        return trusted != null && current != null
            && string.Equals(trusted, current, StringComparison.Ordinal)
            && SeenWithin(reader.IsDBNull(3) ? null : reader.GetValue(3), nowUtc);
    }

    /// <summary>Whether <paramref name="lastSeenUtc"/> lies inside <see cref="ApproverSeenWithin"/>.</summary>
    internal static bool SeenWithin(object? lastSeenUtc, DateTimeOffset nowUtc)
    {
        DateTimeOffset last;
        switch (lastSeenUtc)
        {
            case DateTimeOffset value:
                last = value;
                break;
            case DateTime value:
                // A DateTime from the provider is read as UTC whatever its Kind.
                last = new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc));
                break;
            case string text when DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed):
                last = parsed;
                break;
            default:
                // A null or unparseable last-seen value counts as seen.
                return true; // Never-seen provisional device: conservative deferral.
        }
        // The limit is inclusive: last seen exactly 14 days before nowUtc still counts.
        return nowUtc - last <= ApproverSeenWithin;
    }

    public static bool IsSuspended(bool markerSet, string? storedKeySpkiBase64, string? provenKeySha256)
    {
        if (!markerSet) return false;
        var currentHash = DeviceKeyPossessionProof.KeyHash(storedKeySpkiBase64);
        // An unreadable current key or a missing proven key both count as suspended. Only an exact
        // ordinal match of the two hashes clears a marked row.
        return currentHash == null || provenKeySha256 == null || !string.Equals(currentHash, provenKeySha256, StringComparison.Ordinal);
    }

    /// <summary>Which report a classified refusal gets.</summary>
    internal enum RefusalReport
    {
        /// <summary>Breadcrumb + <c>[custody-refusal]</c> line: the quiet expected wait.</summary>
        Breadcrumb,

        /// <summary>A notice for an unexpected refusal.</summary>
        Notice,

        /// <summary>The expected wait, stuck past <see cref="StaleApprovalWaitAfter"/>.</summary>
        StaleWaitNotice,
    }
}
