/*
 * Stores and changes each owner's contact clipboard keyset, the device keys behind it and
 * per-device grants. All changes run in database transactions. Each write path first locks the
 * owner's user rows with a no-op UPDATE, then reads and checks the stored state, then writes with
 * UPDATEs whose WHERE clauses repeat the expected state, revision and epoch. A reset moves a
 * keyset from "current" to "rekey_required", retires its grants and clears dependent offers and
 * batches in the same transaction. Database write conflicts raised during publish or reset become
 * Conflict results that carry a freshly reloaded record.
 */
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using VellaTor.Core.Crypto;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Server.Transfers;

namespace VellaTor.Server.ContactClipboard;

internal static partial class ContactClipboardKeysetStore
{
    /// <summary>
    /// A reset only proceeds from CurrentState. Exact-replay detection only matches a keyset
    /// already in RekeyRequiredState.
    /// </summary>
    internal const string CurrentState = "current";
    internal const string RekeyRequiredState = "rekey_required";

    /// <summary>
    /// The hook is AsyncLocal, so each async flow can install its own observer.
    /// ObserveMutationAsync passes it stage names such as "reset_after_account_lock" and does
    /// nothing when no hook is set.
    /// </summary>
    internal static readonly AsyncLocal<Func<string, CancellationToken, Task>> MutationTestHook = new();
    private static readonly object UnreadableSetNoticeGate = new();
    private static long _unreadableSetNoticeTicks;
    /// <summary>
    /// 600000 ms is ten minutes.
    /// </summary>
    private const long UnreadableSetNoticeIntervalMs = 600000L;

    /// <summary>
    /// SignOutRetiredReason and SelfSignOutReason hold the same text, "device_sign_out".
    /// </summary>
    internal const string SignOutRetiredReason = "device_sign_out";
    internal const string RequesterCodeMismatchRetiredReason = "requester_code_mismatch";
    internal const string AutoGrantSupersededRetiredReason = "auto_grant_superseded";
    internal const string DeviceRevokedRetiredReason = "device_revoked";
    internal const string LostDeviceRotationMarkerPrefix = "lost-device:";
    /// <summary>
    /// Prepended to the reset id stored in last_reset_id when a reset went through no-live-holder
    /// recovery. Replay detection accepts the id with or without this prefix.
    /// </summary>
    internal const string SelfHealResetMarkerPrefix = "self-heal:";
    internal const string DeviceKeyChangedRetiredReason = "device_key_changed";
    internal const string OrphanRekeyMarkerPrefix = "orphan-rekey:";
    private const string OrphanRekeyStale = "stale_revision";

    /// <summary>
    /// Fifteen-second window. OrphanRekeyCooldownTestHook lets a single async flow supply its own
    /// value.
    /// </summary>
    internal static readonly TimeSpan OrphanRekeyCooldown = TimeSpan.FromSeconds(15);
    internal static readonly AsyncLocal<TimeSpan?> OrphanRekeyCooldownTestHook = new();

    /// <summary>
    /// When an orphan-rekey check refuses with this value, the reset result also carries the
    /// check's AvailableAtUtc.
    /// </summary>
    internal const string OrphanRekeyCooldownRefusal = "cooldown";
    internal const string SelfSignOutReason = "device_sign_out";
    private static readonly TimeSpan? OrphanRekeyCooldownOverride;
    internal const string UnprovenSelfSignOutReason = "device_sign_out_unproven";

    /// <summary>
    /// Returns a completed task when no hook is installed, so normal callers pay only a null check.
    /// </summary>
    private static Task ObserveMutationAsync(string stage, CancellationToken cancellationToken)
    {
        return MutationTestHook.Value?.Invoke(stage, cancellationToken) ?? Task.CompletedTask;
    }

    /// <summary>
    /// Requires an open connection and a transaction bound to that same connection, otherwise it
    /// throws. Ids are de-duplicated and locked in ordinal order, so transactions locking
    /// overlapping sets take rows in the same sequence. An empty collection returns true. An
    /// invalid or unknown id returns false, and rows already locked stay locked until the caller's
    /// transaction ends.
    /// </summary>
    public static async Task<bool> LockAccountAuthoritiesAsync(
        DbConnection db, DbTransaction tx, IReadOnlyCollection<string> ownerUserIds,
        CancellationToken cancellationToken = default)
    {
        if (db.State != ConnectionState.Open || !ReferenceEquals(tx.Connection, db))
        {
            throw new InvalidOperationException(
                "Account authority locks require the caller's open transaction.");
        }
        foreach (string ownerUserId in ownerUserIds
                     .Distinct(StringComparer.Ordinal)
                     .Order(StringComparer.Ordinal))
        {
            if (!ValidId(ownerUserId))
            {
                return false;
            }
            DbCommand c = db.CreateCommand();
            c.Transaction = tx;
            // The self-assignment changes no data but takes a write lock on the user row. An
            // affected count of exactly 1 proves the user exists.
            c.CommandText = "UPDATE users SET id=id WHERE id=@owner;";
            c.AddParam("@owner", ownerUserId);
            int locked = await c.ExecuteNonQueryAsync(cancellationToken);
            if (locked != 1)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Locks the owner, reads the current key of the non-revoked device, then overwrites the key
    /// and capability flags. The result carries (updated, previous key, key changed). For example,
    /// a previous key of null and a new key "k1" gives (true, null, true). Locking failure or an
    /// unknown or revoked device gives (false, null, false).
    /// </summary>
    public static async Task<ContactClipboardDeviceKeyUpdateResult> UpdateActiveDeviceKeyAsync(
        DbConnection db, DbTransaction tx, string ownerUserId, string deviceId,
        string newPublicKey, bool? clipboardE2eSupported, bool? e2eSupported,
        DateTimeOffset nowUtc, CancellationToken cancellationToken = default,
        bool keyedContentHashSupported = false, bool touchPresence = true,
        bool contactClipboardV2Supported = false)
    {
        if (!await LockAccountAuthoritiesAsync(db, tx, new[] { ownerUserId }, cancellationToken))
        {
            return new ContactClipboardDeviceKeyUpdateResult(false, null, false);
        }

        DbCommand select = db.CreateCommand();
        select.Transaction = tx;
        select.CommandText =
            "SELECT e2e_public_key FROM devices\n" +
            "WHERE id=@device AND user_id=@owner AND revoked_at_utc IS NULL LIMIT 1;";
        select.AddParam("@device", deviceId);
        select.AddParam("@owner", ownerUserId);
        string? previousPublicKey;
        await using (DbDataReader reader = await select.ExecuteReaderAsync(cancellationToken))
        {
            if (!await reader.ReadAsync(cancellationToken))
            {
                return new ContactClipboardDeviceKeyUpdateResult(false, null, false);
            }
            // A NULL column becomes a null previous key, which still compares unequal to any
            // non-null new key below.
            previousPublicKey = reader.IsDBNull(0) ? null : reader.GetString(0);
        }

        DbCommand c = db.CreateCommand();
        c.Transaction = tx;
        c.CommandText =
            "UPDATE devices\n" +
            "SET e2e_public_key=@public_key,\n" +
            "    clipboard_e2e_supported=COALESCE(@clipboard_capability, clipboard_e2e_supported),\n" +
            "    e2e_supported=COALESCE(@e2e_capability, e2e_supported),\n" +
            "    keyed_content_hash_supported=@keyed_capability,\n" +
            "    contact_clipboard_v2_supported=@contact_clipboard_v2,\n" +
            "    last_seen_utc=CASE WHEN @touch_presence = 1 THEN @now ELSE last_seen_utc END\n" +
            "WHERE id=@device AND user_id=@owner AND revoked_at_utc IS NULL;";
        c.AddParam("@public_key", newPublicKey);
        // A null capability is sent as DBNull, and COALESCE then keeps the stored value. The
        // keyed-hash and v2 flags below have no such path and are always overwritten, with false
        // by default.
        c.AddParam("@clipboard_capability", clipboardE2eSupported.HasValue
            ? (clipboardE2eSupported.Value ? 1 : 0)
            : DBNull.Value);
        c.AddParam("@e2e_capability", e2eSupported.HasValue
            ? (e2eSupported.Value ? 1 : 0)
            : DBNull.Value);
        c.AddParam("@keyed_capability", keyedContentHashSupported ? 1 : 0);
        c.AddParam("@contact_clipboard_v2", contactClipboardV2Supported ? 1 : 0);
        // With touchPresence false, the CASE keeps last_seen_utc unchanged.
        c.AddParam("@touch_presence", touchPresence ? 1 : 0);
        c.AddParam("@now", UtcText(nowUtc));
        c.AddParam("@device", deviceId);
        c.AddParam("@owner", ownerUserId);
        int updated = await c.ExecuteNonQueryAsync(cancellationToken);
        // The device row was read under the same transaction, but the count is still checked.
        // Anything other than 1 reports failure along with the previous key.
        if (updated != 1)
        {
            return new ContactClipboardDeviceKeyUpdateResult(false, previousPublicKey, false);
        }
        // Ordinal comparison, so keys that differ only in case count as changed.
        return new ContactClipboardDeviceKeyUpdateResult(true, previousPublicKey,
            !string.Equals(previousPublicKey, newPublicKey, StringComparison.Ordinal));
    }

    public static async Task<ContactClipboardDirectoryResult> PublishAsync(
        string dbPath, ContactClipboardPublishCommand command, DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        try
        {
            return await PublishCoreAsync(dbPath, command, nowUtc, cancellationToken);
        }
        catch (DbException ex) when (IsExpectedWriteConflict(ex))
        {
            // Reloads on a new path because the failed transaction's connection is gone. The
            // record may be null if the owner can no longer be read.
            ContactClipboardDirectoryRecord? current = await TryLoadOwnerAfterConflictAsync(
                dbPath, command.Candidate.RelayDomain, command.OwnerUserId, cancellationToken);
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Conflict, current, null, null, null, false, null);
        }
    }

    public static async Task<ContactClipboardDirectoryResult> ResetAsync(
        string dbPath, ContactClipboardResetCommand command, DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        try
        {
            return await ResetCoreAsync(dbPath, command, nowUtc, cancellationToken);
        }
        catch (DbException ex) when (IsExpectedWriteConflict(ex))
        {
            ContactClipboardDirectoryRecord? current = await TryLoadOwnerAfterConflictAsync(
                dbPath, command.RelayDomain, command.OwnerUserId, cancellationToken);
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Conflict, current, null, null, null, false, null);
        }
    }

    /// <summary>
    /// Runs the whole reset in one serializable transaction. Every early return leaves the
    /// transaction uncommitted, and disposing it rolls back the account lock and any partial
    /// writes.
    /// </summary>
    private static async Task<ContactClipboardDirectoryResult> ResetCoreAsync(
        string dbPath, ContactClipboardResetCommand command, DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        // Reset ids, owners and callers are validated before any database access. Revision and
        // epoch expectations must be positive, so 0 is refused.
        if (!command.ExplicitOwnerIntent || command.ResetId == Guid.Empty ||
            !ValidId(command.OwnerUserId) || !ValidId(command.CallerDeviceId) ||
            command.ExpectedDirectoryRevision <= 0 || command.ExpectedGrantEpoch <= 0)
        {
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Refused, null, null, null, null, false, null);
        }

        string relay;
        try
        {
            relay = ContactClipboardCanonical.NormalizeRelayOrigin(command.RelayDomain);
            // The relay must already be in canonical form. Any input that normalization would
            // change, or cannot parse, is reported as NotFound rather than Refused.
            if (!string.Equals(relay, command.RelayDomain, StringComparison.Ordinal))
            {
                return new ContactClipboardDirectoryResult(
                    ContactClipboardDirectoryMutation.NotFound, null, null, null, null, false, null);
            }
        }
        catch (FormatException)
        {
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.NotFound, null, null, null, null, false, null);
        }

        await using DbConnection db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        await ObserveMutationAsync("reset_before_account_lock", cancellationToken);
        await using DbTransaction tx = await db.BeginTransactionAsync(
            IsolationLevel.Serializable, cancellationToken);

        // The owner lock comes before every read, so the state checked below cannot change under
        // this transaction.
        if (!await LockAccountAuthoritiesAsync(db, tx, new[] { command.OwnerUserId }, cancellationToken))
        {
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Refused, null, null, null, null, false, null);
        }
        await ObserveMutationAsync("reset_after_account_lock", cancellationToken);

        ContactClipboardAuthorizedDevice? authorizedDevice = await LoadAuthorizedOwnerDeviceAsync(
            db, tx, command.OwnerUserId, command.CallerDeviceId, cancellationToken);
        if (authorizedDevice is null)
        {
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Refused, null, null, null, null, false, null);
        }

        ContactClipboardDirectoryRecord? current = await ReadOwnerAsync(
            db, tx, relay, command.OwnerUserId, cancellationToken);
        if (current is null)
        {
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.NotFound, null, null, null, null, false, null);
        }
        RequireOwnerBinding(current, authorizedDevice.ParticipantId);

        // An active quarantine refuses both kinds of reset and returns its end time in the result.
        DateTimeOffset? quarantineEndsAt = await ContactKeyQuarantine.EndsAtAsync(
            db, tx, command.OwnerUserId, command.CallerDeviceId, nowUtc, cancellationToken);
        if (quarantineEndsAt is { } endsAt)
        {
            ContactKeyQuarantine.ReportRefused(
                command.ManualContactKeyReset ? "manual-reset" : "reset",
                command.OwnerUserId, command.CallerDeviceId, endsAt);
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Refused, current, "contact_keys_quarantined",
                null, endsAt, false, null);
        }

        // A manual reset needs real custody of the current keys. Recovery and orphan paths below
        // cannot substitute for it.
        if (command.ManualContactKeyReset &&
            !await HasContactCustodyAuthorityAsync(db, tx, current, command.CallerDeviceId,
                authorizedDevice.PublicSpki, false, cancellationToken))
        {
            Console.WriteLine(
                $"[contact-clipboard-audit] manual-reset outcome=refused reason=not_holder owner={command.OwnerUserId} " +
                $"device={command.CallerDeviceId} state={current.State} revision={current.DirectoryRevision} epoch={current.GrantEpoch}");
            Telemetry.CaptureNotice(
                "[contact-clipboard] manual contact key reset refused: the device does not hold the current contact keys",
                "contact_clipboard",
                new[] { "contact-key-manual-reset-refused-not-holder" });
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Refused, current,
                "contact_key_reset_requires_holder", null, null, false, null);
        }

        // The "D" format is the hyphenated 36-character GUID text, and it must match what was
        // stored on the earlier run. Replay only counts while the keyset is still in
        // rekey_required with this reset id, bare or self-heal-prefixed.
        string resetText = command.ResetId.ToString("D");
        bool selfHealReset = false;
        bool exactReplay =
            string.Equals(current.State, RekeyRequiredState, StringComparison.Ordinal) &&
            (string.Equals(current.LastResetId, resetText, StringComparison.Ordinal) ||
             string.Equals(current.LastResetId, SelfHealResetMarkerPrefix + resetText,
                 StringComparison.Ordinal));

        // Authority is checked even for an exact replay, so a retried reset still needs a caller
        // with authority.
        bool hasAuthority = await HasCustodyOrOrphanedSetAuthorityAsync(
            db, tx, current, command.CallerDeviceId, authorizedDevice.PublicSpki,
            exactReplay, "reset", nowUtc, cancellationToken);
        if (!hasAuthority)
        {
            // Without custody, the caller may only continue when recovery is allowed and this is
            // not a manual reset.
            if (!command.AllowNoLiveHolderRecovery || command.ManualContactKeyReset)
            {
                return new ContactClipboardDirectoryResult(
                    ContactClipboardDirectoryMutation.Refused, current, null, null, null, false, null);
            }

            // When the keyset is current, no custody proof is required for this device, and the
            // device already holds a matching active grant, the result is Conflict instead of a
            // self-heal.
            if (string.Equals(current.State, CurrentState, StringComparison.Ordinal) &&
                !await DeviceCustodyProof.IsRequiredAsync(
                    db, tx, current.OwnerUserId, command.CallerDeviceId, cancellationToken) &&
                await HasActiveMatchingGrantAsync(
                    db, tx, current, command.CallerDeviceId, authorizedDevice.PublicSpki,
                    cancellationToken))
            {
                return new ContactClipboardDirectoryResult(
                    ContactClipboardDirectoryMutation.Conflict, current, null, null, null, false, null);
            }

            // The orphan-rekey check supplies a refusal reason and, for the cooldown reason, when
            // a retry becomes possible. Even with no refusal, the device must still prove it is a
            // registered owner device.
            OrphanRekeyCheck check = await OrphanRekeyRefusalAsync(
                db, tx, current, command.CallerDeviceId, authorizedDevice.PublicSpki, nowUtc,
                cancellationToken, true);
            string? refusal = check.Refusal;
            if (refusal is null &&
                !await IsProvenRegisteredOwnerDeviceAsync(
                    db, tx, command.OwnerUserId, command.CallerDeviceId,
                    authorizedDevice.PublicSpki, cancellationToken))
            {
                refusal = "device_not_proven";
            }
            if (refusal is not null)
            {
                // Refusals are reported before returning. Successful self-heals are reported only
                // after commit.
                ReportOrphanRekey(command.OwnerUserId, command.CallerDeviceId, current,
                    refusal, true, "reset");
                return new ContactClipboardDirectoryResult(
                    ContactClipboardDirectoryMutation.Refused, current, refusal,
                    refusal == OrphanRekeyCooldownRefusal ? check.AvailableAtUtc : null,
                    null, false, null);
            }
            selfHealReset = true;
        }

        // An exact replay commits without writing and returns Unchanged, so repeating a reset id
        // is idempotent.
        if (exactReplay)
        {
            await tx.CommitAsync(cancellationToken);
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Unchanged, current, null, null, null, false, null);
        }
        // Non-replays need the keyset in current state at exactly the expected revision and epoch.
        // For example, expected revision 4 with stored revision 5 gives Conflict.
        if (!string.Equals(current.State, CurrentState, StringComparison.Ordinal) ||
            current.DirectoryRevision != command.ExpectedDirectoryRevision ||
            current.GrantEpoch != command.ExpectedGrantEpoch)
        {
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Conflict, current, null, null, null, false, null);
        }

        // The current keyset is recorded as retired before the bump, using the new epoch. A stored
        // epoch of 7 is retired under 8, matching grant_epoch+1 below.
        await InsertRetiredAsync(db, tx, current, current.GrantEpoch + 1, nowUtc, cancellationToken);
        DbCommand c = db.CreateCommand();
        c.Transaction = tx;
        // The WHERE clause repeats the state, revision and epoch checks, so the count confirms
        // that nothing changed the row between the read and this write.
        c.CommandText =
            "UPDATE contact_clipboard_keysets\n" +
            "SET state=@state, directory_revision=directory_revision+1, grant_epoch=grant_epoch+1,\n" +
            "    last_reset_id=@reset, updated_at_utc=@now\n" +
            "WHERE relay_domain=@relay AND owner_user_id=@owner AND state=@current\n" +
            "  AND directory_revision=@revision AND grant_epoch=@epoch;";
        c.AddParam("@state", RekeyRequiredState);
        // Stores the self-heal prefix so later replays and readers can tell a recovery reset from
        // a holder reset.
        c.AddParam("@reset", selfHealReset ? SelfHealResetMarkerPrefix + resetText : resetText);
        c.AddParam("@now", UtcText(nowUtc));
        c.AddParam("@relay", relay);
        c.AddParam("@owner", command.OwnerUserId);
        c.AddParam("@current", CurrentState);
        c.AddParam("@revision", command.ExpectedDirectoryRevision);
        c.AddParam("@epoch", command.ExpectedGrantEpoch);
        int updated = await c.ExecuteNonQueryAsync(cancellationToken);
        if (updated != 1)
        {
            return new ContactClipboardDirectoryResult(
                ContactClipboardDirectoryMutation.Conflict, current, null, null, null, false, null);
        }

        // The follow-up cleanup runs in the same transaction, so it commits or rolls back together
        // with the state change.
        await MarkSignOutScopesCoveredByRekeyAsync(db, tx, new[] { command.OwnerUserId }, cancellationToken);
        await RetireGrantsAsync(db, tx, relay, command.OwnerUserId, nowUtc, cancellationToken);
        // Revoked devices' holder history is cut only on a reset made by a holder, not on a
        // self-heal.
        if (!selfHealReset)
        {
            await ContactKeyQuarantine.CutRevokedDevicesHolderHistoryAsync(
                db, tx, command.OwnerUserId, nowUtc, cancellationToken);
        }
        await ManualContactBatchLifecycle.InvalidateOwnerAsync(
            db, tx, command.OwnerUserId, nowUtc, false, cancellationToken);
        await ContactClipboardOfferStore.InvalidateForOwnerAsync(
            db, tx, command.OwnerUserId, nowUtc, cancellationToken);
        // Audit lines and self-heal reports are written only after the commit succeeds.
        await tx.CommitAsync(cancellationToken);

        if (selfHealReset)
        {
            ReportOrphanRekey(command.OwnerUserId, command.CallerDeviceId, current, null, true, "reset");
        }
        if (command.ManualContactKeyReset)
        {
            Console.WriteLine(
                $"[contact-clipboard-audit] manual-reset outcome=allowed owner={command.OwnerUserId} " +
                $"device={command.CallerDeviceId} revision={current.DirectoryRevision} epoch={current.GrantEpoch}");
        }
        // Reloads on a new connection after commit, so the Updated result shows the bumped
        // revision and epoch.
        ContactClipboardDirectoryRecord? reloaded = await LoadOwnerAsync(
            dbPath, relay, command.OwnerUserId, cancellationToken);
        return new ContactClipboardDirectoryResult(
            ContactClipboardDirectoryMutation.Updated, reloaded, null, null, null, selfHealReset, null);
    }

    /// <summary>
    /// Returns the owner's stored grant for an approved join target and marks it consumed. Any
    /// mismatch returns null without committing. Unlike reset, a relay that cannot be normalized
    /// throws FormatException to the caller.
    /// </summary>
    public static async Task<ContactClipboardStoredGrant?> LoadDeviceGrantAsync(
        string dbPath, string relayDomain, string ownerUserId, string targetDeviceId,
        Guid joinRequestId, CancellationToken cancellationToken = default,
        DateTimeOffset? consumedAtUtc = default)
    {
        string relay = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        await using DbConnection db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        await using DbTransaction tx = await db.BeginTransactionAsync(cancellationToken);

        (Guid, string, string)? target = await LoadApprovedTargetAsync(
            db, tx, ownerUserId, targetDeviceId, joinRequestId, cancellationToken);
        if (!target.HasValue)
        {
            return null;
        }

        ContactClipboardStoredGrant? grant = await ReadStoredGrantAsync(
            db, tx, relay, ownerUserId, joinRequestId, cancellationToken);
        // The grant transcript must name the target's owner participant and device id. Both SPKI
        // values from the approved target must equal the transcript's joining-device SPKI.
        if (grant is null ||
            grant.Envelope.Transcript.OwnerParticipantId != target.Value.Item1 ||
            !string.Equals(grant.Envelope.Transcript.JoiningDeviceId, targetDeviceId,
                StringComparison.Ordinal) ||
            !SameBase64(target.Value.Item2, grant.Envelope.Transcript.JoiningDevicePublicSpki) ||
            !SameBase64(target.Value.Item3, grant.Envelope.Transcript.JoiningDevicePublicSpki))
        {
            return null;
        }

        ContactClipboardDirectoryRecord? current = await ReadOwnerAsync(
            db, tx, relay, ownerUserId, cancellationToken);
        RequireOwnerBinding(current, target.Value.Item1);
        // The keyset must still be current, at the grant's epoch, with a matching key-set hash
        // compared in constant time. A checked conversion of the epoch throws OverflowException if
        // the value does not fit in a long.
        if (current is null ||
            !string.Equals(current.State, CurrentState, StringComparison.Ordinal) ||
            current.GrantEpoch != checked((long)grant.Envelope.GrantEpoch) ||
            !CryptographicOperations.FixedTimeEquals(
                current.PublicKeySet.Hash(), grant.Envelope.KeySetHash))
        {
            return null;
        }

        DbCommand c = db.CreateCommand();
        c.Transaction = tx;
        c.CommandText =
            "UPDATE contact_clipboard_device_grants\n" +
            "SET consumed_at_utc=COALESCE(consumed_at_utc, @consumed)\n" +
            "WHERE relay_domain=@relay AND owner_user_id=@owner AND join_request_id=@request\n" +
            "  AND target_device_id=@device AND retired_at_utc IS NULL;";
        c.AddParam("@consumed", UtcText(consumedAtUtc ?? DateTimeOffset.UtcNow));
        c.AddParam("@relay", relay);
        c.AddParam("@owner", ownerUserId);
        // Join request ids are stored in "N" form, 32 hex digits without hyphens, unlike the
        // hyphenated reset ids.
        c.AddParam("@request", joinRequestId.ToString("N"));
        c.AddParam("@device", targetDeviceId);
        int consumed = await c.ExecuteNonQueryAsync(cancellationToken);
        // Zero rows means the grant is retired or no longer matches this target. Null is returned
        // and the transaction rolls back on dispose.
        if (consumed != 1)
        {
            return null;
        }
        await tx.CommitAsync(cancellationToken);
        return grant;
    }
}
