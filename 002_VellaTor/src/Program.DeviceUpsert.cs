/*
 * Registers a device or refreshes its row inside the caller's connection and transaction. It works
 * in a fixed order: it locks the account, checks any email binding proof, and resolves the traffic
 * type and plan. It then reads the stored device row and runs one guarded upsert whose row count
 * decides success. After the upsert it updates custody-proof state, clears capability and
 * key-envelope rows, handles keyset replacement or rekeying, keeps the device's account history,
 * and records the first registration. It returns a record comparing the stored state before the
 * upsert with what was submitted.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;
using System.Threading.Channels;
using System.Threading.RateLimiting;
using FastRsync.Core;
using FastRsync.Hash;
using FastRsync.Signature;
using Serilog;
using Serilog.Events;
using Sentry;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Npgsql;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Crypto;
using Microsoft.AspNetCore.Http.Features;
using VellaTor.Core.Data;
using VellaTor.Server;
using VellaTor.Server.ContactClipboard;

internal partial class Program {
    /// <summary>
    /// Every statement runs on the given connection and transaction, so committing or rolling back
    /// is the caller's job. Nullable flag arguments mean "keep the stored value" on update. The
    /// method throws if the account lock fails, if the email proof is rejected, or if the owner
    /// guard blocks the upsert.
    /// </summary>
    static async ValueTask<DeviceRegistrationRecord> UpsertDeviceAsync(
        DbConnection connection,
        DbTransaction transaction,
        string deviceId,
        string userId,
        string deviceName,
        string platform,
        string publicKey,
        bool? e2eSupported,
        string? e2ePublicKey,
        bool? clipboardE2eSupported,
        bool? isServerAgent = null,
        string? clientVersion = null,
        bool allowUnrevoke = false,
        LifecycleLedgerService? lifecycleLedger = null,
        bool? fullFolderSyncSupported = null,
        string? trafficType = null,
        EmailDeviceBindingProof? emailBindingProof = null,
        Func<bool, bool>? isMonetizationEnabledForAccount = null,
        ContactClipboardKeysetStore.TrustedDeviceKeyReplacement? trustedReplacement = null,
        CancellationToken cancellationToken = default)
    {
        var nowUtc = DateTimeOffset.UtcNow;
        // Taken before any read below, so every later query runs after this account lock. A false
        // result aborts the registration with an exception.
        var accountCurrentlyRestrictive = await ContactClipboardKeysetStore
            .LockAccountAuthoritiesAsync(connection, transaction, [userId], cancellationToken);
        if (!accountCurrentlyRestrictive)
        {
            throw new InvalidOperationException("The device account disappeared before registration could be locked.");
        }

        string? emailBindingOwnerUserId = null;
        EmailDeviceBindingDecision? emailBindingDecision = null;
        if (emailBindingProof is not null)
        {
            // The proof must name exactly this device and this target user, compared ordinally. A
            // mismatch is denied before the guard is consulted.
            if (!string.Equals(emailBindingProof.DeviceId, deviceId, StringComparison.Ordinal) ||
                !string.Equals(emailBindingProof.TargetUserId, userId, StringComparison.Ordinal))
            {
                throw new EmailDeviceBindingDeniedException();
            }
            emailBindingDecision = await EmailDeviceBindingGuard.CheckAsync(
                    connection, transaction, emailBindingProof, DateTimeOffset.UtcNow, cancellationToken);
            if (!emailBindingDecision.Allowed)
            {
                throw new EmailDeviceBindingDeniedException(emailBindingDecision);
            }
            // Later bound as @email_authorized_owner, which falls back to userId when this is
            // null.
            emailBindingOwnerUserId = emailBindingDecision.OwnerUserId;
        }

        // Devices of QA and internal accounts take the account's traffic type.
        var traffic = trafficType;
        // Only a requested "real" is overridden. For example, "real" for a user stored as "qa"
        // becomes "qa", while a user stored as "real", NULL or missing keeps "real". Any other
        // requested value passes through unchanged.
        if (trafficType == "real")
        {
            await using var trafficCmd = connection.CreateCommand();
            trafficCmd.Transaction = transaction;
            trafficCmd.CommandText = "SELECT traffic_type FROM users WHERE id = @user_id LIMIT 1;";
            trafficCmd.AddParam("@user_id", userId);
            if (await trafficCmd.ExecuteScalarAsync() is string userTrafficType && userTrafficType is "qa" or "internal")
                traffic = userTrafficType;
        }
        await using var planCmd = connection.CreateCommand();
        planCmd.Transaction = transaction;
        // COALESCE treats a NULL eligibility as eligible. If no user row exists, accountPlan stays
        // null and monetize stays false.
        planCmd.CommandText = "SELECT plan, COALESCE(monetization_eligible, 1) FROM users WHERE id = @user_id LIMIT 1;";
        planCmd.AddParam("@user_id", userId);
        string? accountPlan = null;
        var monetize = false;
        await using (var planReader = await planCmd.ExecuteReaderAsync())
        {
            if (await planReader.ReadAsync())
            {
                accountPlan = planReader.IsDBNull(0) ? null : planReader.GetString(0);
                // Any nonzero stored integer counts as eligible.
                monetize = !planReader.IsDBNull(1) && Convert.ToInt64(planReader.GetValue(1)) != 0;
            }
        }
        await using var existingCmd = connection.CreateCommand();
        existingCmd.Transaction = transaction;
        existingCmd.CommandText = @"SELECT created_at_utc, name, user_id, revoked_at_utc, e2e_public_key
FROM devices
WHERE id = @id
LIMIT 1;";
        existingCmd.AddParam("@id", deviceId);
        // Defaults to now for a new device. For an existing row it becomes the stored creation
        // time, which is returned in the record, since the upsert's update never rewrites
        // created_at_utc.
        var createdAt = nowUtc;
        var deviceExisted = false;
        string? existingName = null;
        string? existingOwnerUserId = null;
        string? existingRevokedAtUtc = null;
        string? existingE2ePublicKey = null;
        await using (var existingReader = await existingCmd.ExecuteReaderAsync())
        {
            if (await existingReader.ReadAsync())
            {
                deviceExisted = true;
                createdAt = DateTimeOffset.Parse(existingReader.GetString(0));
                existingName = existingReader.IsDBNull(1) ? null : existingReader.GetString(1);
                existingOwnerUserId = existingReader.IsDBNull(2) ? null : existingReader.GetString(2);
                existingRevokedAtUtc = existingReader.IsDBNull(3) ? null : existingReader.GetString(3);
                existingE2ePublicKey = existingReader.IsDBNull(4) ? null : existingReader.GetString(4);
            }
        }

        // Plan tracking only runs when the device is new to this account. The count excludes this
        // device and revoked ones, so an account with two active devices adding a third reports 2.
        // Without a callback, monetization is passed as false.
        if (!await IsDeviceKnownToAccountAsync(connection, transaction, deviceId, userId))
        {
            await using var countCmd = connection.CreateCommand();
            countCmd.Transaction = transaction;
            countCmd.CommandText = @"SELECT COUNT(*) FROM devices
WHERE user_id = @user_id AND revoked_at_utc IS NULL AND id <> @device_id;";
            countCmd.AddParam("@user_id", userId);
            countCmd.AddParam("@device_id", deviceId);
            var otherDeviceCount = Convert.ToInt32(await countCmd.ExecuteScalarAsync());
            TrackDeviceRegistrationForPlan(isMonetizationEnabledForAccount?.Invoke(monetize) ?? false, accountPlan, otherDeviceCount);
        }

        // A stored non-blank name wins, so re-registering never renames the device. The submitted
        // name is used only for new or unnamed rows.
        var resolvedName = string.IsNullOrWhiteSpace(existingName) ? deviceName : existingName!;
        // Spliced into the SET list. Without it the update never touches revoked_at_utc, so a
        // revoked device stays revoked.
        var unrevokeClause = allowUnrevoke
            ? @",
            revoked_at_utc = NULL,
            revoke_key_scope = NULL"
            : string.Empty;
        // A blank key becomes null, which the upsert treats as "keep the stored key". A stored "A"
        // with a submitted " B " trims to "B" and counts as changed. A stored null with any
        // non-blank key also counts as changed.
        var normalizedE2ePublicKey = string.IsNullOrWhiteSpace(e2ePublicKey) ? null : e2ePublicKey.Trim();
        var e2ePublicKeyChanged = normalizedE2ePublicKey is not null &&
            !string.Equals(existingE2ePublicKey, normalizedE2ePublicKey, StringComparison.Ordinal);
        // Becomes the WHERE of ON CONFLICT DO UPDATE. An existing row is only updated when its
        // owner is the requesting user, or, with an email proof, the proof's authorized owner.
        // Otherwise no row is affected and the count check below throws.
        var ownerUpdateClause = emailBindingProof is null
            ? " WHERE devices.user_id = excluded.user_id"
            : " WHERE devices.user_id = excluded.user_id OR devices.user_id = @email_authorized_owner";
        await using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        // On insert, the key revision starts at 1 if a key is given and 0 otherwise. On update it
        // is incremented only when a non-null key differs from the stored one, and it is computed
        // before e2e_public_key is reassigned. Manual transfer batch flags are always reset. A
        // non-real traffic type always overwrites. "real" replaces only 'unknown', so a stored
        // 'qa' stays 'qa'.
        cmd.CommandText = @"INSERT INTO devices(id, user_id, name, platform, public_key, created_at_utc, last_seen_utc, revoked_at_utc, e2e_supported, e2e_public_key, e2e_public_key_revision, clipboard_e2e_supported, is_server_agent, full_folder_sync_supported, traffic_type)
VALUES (@id, @user_id, @name, @platform, @public_key, @created_at_utc, @last_seen_utc, NULL, COALESCE(@e2e_supported, 0), @e2e_public_key, CASE WHEN @e2e_public_key IS NULL THEN 0 ELSE 1 END, COALESCE(@clipboard_e2e_supported, 0), COALESCE(@is_server_agent, 0), COALESCE(@full_folder_sync_supported, @default_full_folder_sync_supported), @traffic_type)
ON CONFLICT(id) DO UPDATE SET
    user_id = excluded.user_id,
    name = excluded.name,
    platform = excluded.platform,
    public_key = excluded.public_key,
    last_seen_utc = excluded.last_seen_utc,
    e2e_supported = COALESCE(@e2e_supported, devices.e2e_supported),
    e2e_public_key_revision = CASE
        WHEN @e2e_public_key IS NOT NULL
         AND (devices.e2e_public_key IS NULL OR devices.e2e_public_key <> @e2e_public_key)
        THEN devices.e2e_public_key_revision + 1
        ELSE devices.e2e_public_key_revision
    END,
    e2e_public_key = COALESCE(@e2e_public_key, devices.e2e_public_key),
    clipboard_e2e_supported = COALESCE(@clipboard_e2e_supported, devices.clipboard_e2e_supported),
    is_server_agent = COALESCE(@is_server_agent, devices.is_server_agent),
    full_folder_sync_supported = COALESCE(@full_folder_sync_supported, devices.full_folder_sync_supported),
    manual_transfer_batch_v2_supported = 0, manual_transfer_batch_v2_seen_at_utc = NULL,
    manual_transfer_batch_supported = 0,
    manual_transfer_batch_seen_at_utc = NULL,
    traffic_type = CASE WHEN excluded.traffic_type <> 'real' THEN excluded.traffic_type
                        WHEN devices.traffic_type = 'unknown' THEN 'real'
                        ELSE devices.traffic_type END"
            + unrevokeClause + ownerUpdateClause + ";";
        cmd.AddParam("@id", deviceId);
        cmd.AddParam("@user_id", userId);
        cmd.AddParam("@name", resolvedName);
        cmd.AddParam("@platform", platform);
        cmd.AddParam("@public_key", publicKey);
        // Stored as round-trip "O" strings, the same format parsed back from created_at_utc above.
        cmd.AddParam("@created_at_utc", createdAt.UtcDateTime.ToString("O"));
        cmd.AddParam("@last_seen_utc", nowUtc.UtcDateTime.ToString("O"));
        cmd.AddParam("@e2e_supported", e2eSupported.HasValue ? (e2eSupported.Value ? 1 : 0) : DBNull.Value);
        cmd.AddParam("@e2e_public_key", normalizedE2ePublicKey ?? (object)DBNull.Value, System.Data.DbType.String);
        cmd.AddParam("@clipboard_e2e_supported", clipboardE2eSupported.HasValue ? (clipboardE2eSupported.Value ? 1 : 0) : DBNull.Value);
        cmd.AddParam("@is_server_agent", isServerAgent.HasValue ? (isServerAgent.Value ? 1 : 0) : DBNull.Value);
        cmd.AddParam("@full_folder_sync_supported", fullFolderSyncSupported.HasValue ? (fullFolderSyncSupported.Value ? 1 : 0) : DBNull.Value);
        // Used only for a fresh insert. On update, a null flag keeps the stored value instead of
        // this platform default.
        cmd.AddParam("@default_full_folder_sync_supported", IsFullFolderSyncDefaultPlatform(platform) ? 1 : 0);
        cmd.AddParam("@traffic_type", traffic);
        // Bound only when the owner clause actually references it.
        if (emailBindingProof is not null)
        {
            cmd.AddParam("@email_authorized_owner", emailBindingOwnerUserId ?? userId);
        }

        var rows = await cmd.ExecuteNonQueryAsync();
        // Anything other than one affected row means the owner guard blocked the update. The
        // exception type reports whether an email proof was involved.
        if (rows != 1)
        {
            if (emailBindingProof is not null)
            {
                throw new EmailDeviceBindingDeniedException();
            }

            throw new DeviceOwnershipChangedException();
        }
        // An unproven live row is only marked as an unproven sign-in, and every other custody step
        // is skipped.
        if (emailBindingDecision is { LiveRowUnproven: true })
        {
            await DeviceCustodyProof.MarkUnprovenSignInAsync(
                    connection, transaction, userId, deviceId, emailBindingDecision.StoredKey,
                    emailBindingDecision.CustodySuspended, nowUtc, cancellationToken);
        }
        else
        {
            if (emailBindingDecision is { ProvenByKey: true })
            {
                await DeviceCustodyProof.RecordProvenKeyAsync(
                        connection, transaction, userId, deviceId, emailBindingDecision.ProvenKey, cancellationToken);
            }

            // Key-change trust applies only when the row already belonged to this same account,
            // not when ownership moves.
            if (deviceExisted && string.Equals(existingOwnerUserId, userId, StringComparison.Ordinal))
            {
                await DeviceCustodyProof.TrustKeyChangeAsync(
                        connection, transaction, userId, deviceId,
                        existingE2ePublicKey, normalizedE2ePublicKey, nowUtc, cancellationToken);
                // A revived device is trusted here only when the proof did not already establish
                // key possession.
                if (existingRevokedAtUtc is not null
                    && allowUnrevoke
                    && emailBindingDecision is not { ProvenByKey: true })
                {
                    await DeviceCustodyProof.TrustRevivedDeviceAsync(
                            connection, transaction, userId, deviceId, normalizedE2ePublicKey, nowUtc, cancellationToken);
                }
            }
        }

        // A registration can change the device's account or platform, so the manual contact
        // batch capability has to be claimed again.
        await using (var clearContactCap = connection.CreateCommand())
        {
            clearContactCap.Transaction = transaction;
            // Clears this device's capability row for the registering owner only.
            clearContactCap.CommandText = "DELETE FROM manual_contact_batch_capabilities WHERE owner_user_id=@owner AND device_id=@device;";
            clearContactCap.AddParam("@owner", userId);
            clearContactCap.AddParam("@device", deviceId);
            await clearContactCap.ExecuteNonQueryAsync(cancellationToken);
        }

        // Envelopes wrapped for the previous device key are dropped when the key changes.
        if (e2ePublicKeyChanged)
        {
            // Both account-level and folder-level envelopes addressed to this device are removed.
            await using var wrappedKeyCleanup = connection.CreateCommand();
            wrappedKeyCleanup.Transaction = transaction;
            wrappedKeyCleanup.CommandText = "DELETE FROM account_key_envelopes WHERE target_device_id = @id;";
            wrappedKeyCleanup.AddParam("@id", deviceId);
            await wrappedKeyCleanup.ExecuteNonQueryAsync(cancellationToken);

            await using var folderKeyCleanup = connection.CreateCommand();
            folderKeyCleanup.Transaction = transaction;
            folderKeyCleanup.CommandText = "DELETE FROM folder_key_envelopes WHERE target_device_id = @id;";
            folderKeyCleanup.AddParam("@id", deviceId);
            await folderKeyCleanup.ExecuteNonQueryAsync(cancellationToken);
        }

        if (trustedReplacement is not null)
        {
            // Runs with the pre-upsert owner, revoke state and keys before ConsumeAsync. Without a
            // trusted replacement, the keyset store instead decides from the old and new keys
            // whether a rekey is required.
            trustedReplacement.ValidateRecipientRegistration(
                    connection, transaction, userId, deviceId,
                    existingOwnerUserId, existingRevokedAtUtc is not null, existingE2ePublicKey, normalizedE2ePublicKey,
                    e2ePublicKeyChanged);
            await trustedReplacement.ConsumeAsync(
                    connection, transaction, userId, deviceId, existingE2ePublicKey, normalizedE2ePublicKey,
                    nowUtc, cancellationToken);
        }
        else
        {
            await ContactClipboardKeysetStore.MarkRekeyRequiredForDeviceKeyChangeAsync(
                    connection, transaction, userId, deviceId, existingE2ePublicKey, normalizedE2ePublicKey,
                    nowUtc, cancellationToken);
        }

        // Record the device's account history. A former owner's row is closed rather than deleted.
        if (!string.IsNullOrEmpty(existingOwnerUserId) && !string.Equals(existingOwnerUserId, userId, StringComparison.Ordinal))
        {
            await using var closePrior = connection.CreateCommand();
            closePrior.Transaction = transaction;
            closePrior.CommandText = @"UPDATE device_account_history
SET released_at_utc = @released_at_utc
WHERE device_id = @device_id
  AND user_id = @previous_user_id
  AND released_at_utc IS NULL;";
            closePrior.AddParam("@device_id", deviceId);
            closePrior.AddParam("@previous_user_id", existingOwnerUserId);
            // The former owner's stay ends at the device's stored revoke time when there is one,
            // otherwise at now.
            closePrior.AddParam("@released_at_utc", existingRevokedAtUtc ?? nowUtc.UtcDateTime.ToString("O"));
            await closePrior.ExecuteNonQueryAsync();
        }

        await using var resident = connection.CreateCommand();
        resident.Transaction = transaction;
        // Re-registering under an account that held the device before reopens that history row by
        // clearing its release time, instead of adding a duplicate.
        resident.CommandText = @"INSERT INTO device_account_history (device_id, user_id, released_at_utc)
VALUES (@device_id, @user_id, NULL)
ON CONFLICT (device_id, user_id) DO UPDATE SET released_at_utc = NULL;";
        resident.AddParam("@device_id", deviceId);
        resident.AddParam("@user_id", userId);
        await resident.ExecuteNonQueryAsync();

        // First registration of this device id.
        if (!deviceExisted && lifecycleLedger is not null)
        {
            // Appended in the same transaction, so it commits or rolls back with the registration.
            await lifecycleLedger.AppendInTransactionAsync(connection, transaction, new LifecycleEventInput(
                EventType: "device_added",
                AccountId: userId,
                DeviceId: deviceId,
                OccurredAtUtc: nowUtc,
                Source: "server",
                Platform: platform,
                ClientVersion: clientVersion,
                TrafficType: traffic));
        }
        // ... and its push tells the account's other devices (DeviceAddedPushScope, off the request path).
        if (!deviceExisted)
            _ = Task.Run(new DeviceAddedPushScope
            {
                notifyUserId = userId, addedDeviceId = deviceId, addedDeviceName = deviceName,
                services = new ServerServicesScope { metadataDbPath = metadataDbPath, logger = app.Logger, pushSender = pushSender }
            }.NotifyDeviceAddedAsync);

        // The trimmed stored key, returned as the previous key and the only key the proof's
        // possession check is asked about.
        var explicitCustodyKey = string.IsNullOrWhiteSpace(existingE2ePublicKey) ? null : existingE2ePublicKey.Trim();
        // True only for an existing row that had a revoke time and was registered with unrevoke
        // allowed.
        var revivedFromRevoked = deviceExisted
            && !string.IsNullOrWhiteSpace(existingRevokedAtUtc)
            && allowUnrevoke;
        // False when there is no proof, no possession callback, or no stored key.
        var revokedKeyPossessionProven = revivedFromRevoked
            && explicitCustodyKey is not null
            && emailBindingProof?.KeyPossession?.Invoke(explicitCustodyKey) == true;

        // The returned revoke time is null when the device was revived or never revoked. For
        // example, a revoked row re-registered without allowUnrevoke reports its parsed stored
        // revoke time.
        var record = new DeviceRegistrationRecord(
            deviceId,
            userId,
            resolvedName,
            platform,
            createdAt,
            nowUtc,
            revivedFromRevoked || string.IsNullOrWhiteSpace(existingRevokedAtUtc) ? null : DateTimeOffset.Parse(existingRevokedAtUtc))
        {
            EmailBinding = emailBindingDecision,
            ExistedBeforeUpsert = deviceExisted,
            RevivedFromRevoked = revivedFromRevoked,
            RevivedKeyPossessionVerified = revokedKeyPossessionProven,
            PreviousOwnerUserId = existingOwnerUserId,
            PreviousE2ePublicKey = explicitCustodyKey,
            SubmittedE2ePublicKey = normalizedE2ePublicKey,
        };
        // The caller receives both the stored pre-upsert values and the submitted key, so it can
        // compare them after commit.
        return record;
    }
}
