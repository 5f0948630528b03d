/*
 * Revokes a device and retires its credentials inside one database transaction, and reads device
 * rows to pick clipboard recipients, push-notification targets and folder device lists. The revoke
 * path resolves the device's owner, takes that owner's account-authority lock, and decides a key
 * scope of "account" or "device" from the custody checks. It then either applies the revoke and
 * every dependent deletion, or reports that the device was already revoked, upgrading a stored
 * "device" scope to "account" when a non-self revoke arrives. ReadRevocationStateAsync is the
 * shared owner-bound state read. The clipboard helpers open their own connections and filter by
 * revocation, clipboard flags, end-to-end key presence and account-key readiness.
 */
using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Net.Mail;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Http.Timeouts;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.Options;
using Serilog;
using VellaTor.Core.Data;
using VellaTor.Server;
using VellaTor.Server.ContactClipboard;

internal partial class Program
{
    // ═══════════════════════════════════════════════════════════════════════
    // Transactional per-device end-state revoke.
    //
    // Every device-authority stop — "Remove from server" (I revoke myself)
    // and a remote "Remove device" — runs every end-state mutation in ONE
    // transaction: the revoke update, revocation-envelope deletion, live
    // auth-session/access-token revocation, and full push-token deletion.
    // The first caller revokes: the revoke update uses
    // `AND revoked_at_utc IS NULL`, so a concurrent/later identical revoke
    // changes zero rows and maps to the single already-revoked answer.
    // ═══════════════════════════════════════════════════════════════════════
    internal static async Task<DeviceRevokeOutcome> RevokeAndRetireDeviceTransactionalAsync(
            string dbPath,
            string deviceId,
            DateTimeOffset nowUtc,
            bool selfSignOut = false)
    {
        // The connection and transaction belong to this call. Every command below is attached to
        // tx, so on each return path the end-state changes are either all committed or all rolled
        // back.
        await using var conn = ServerDb.Create(dbPath);
        await conn.OpenAsync();
        await using var tx = conn.BeginTransaction();

        // Resolve the owner BEFORE taking the shared authority lock. The
        // revocation state read after the lock is bound to that owner, so if
        // the device has vanished or moved, NO end-state mutation happens
        // under the stale authority.
        string? ownerUserId;
        var ownerCmd = conn.CreateCommand();
        ownerCmd.Transaction = tx;
        ownerCmd.CommandText =
            """
            SELECT user_id FROM devices
            WHERE id=@id LIMIT 1;
            """;
        ownerCmd.AddParam("@id", deviceId);
        // ExecuteScalarAsync gives null when no row matches, and the `as string` cast also turns a
        // DBNull user_id into null. Both cases end in NotFound below.
        ownerUserId = await ownerCmd.ExecuteScalarAsync() as string;

        if (ownerUserId is null)
        {
            tx.Rollback();
            return DeviceRevokeOutcome.NotFound;
        }

        // A failed lock is reported as NotFound, the same answer as a missing device, and nothing
        // has been written yet.
        if (!await ContactClipboardKeysetStore.LockAccountAuthoritiesAsync(
                conn,
                tx,
                [ownerUserId],
                CancellationToken.None))
        {
            tx.Rollback();
            return DeviceRevokeOutcome.NotFound;
        }

        // Scope is chosen as follows. A non-self revoke gives "account". A self sign-out gives
        // "device" only when another active custody holder exists, and "account" otherwise. For
        // example, if selfSignOut is true and no other holder exists, the scope is "account".
        var requestedKeyScope = selfSignOut
            && !await ContactClipboardKeysetStore.HasOtherActiveCustodyHolderAsync(
                conn,
                tx,
                ownerUserId,
                deviceId,
                CancellationToken.None)
                ? "account"
                : selfSignOut ? "device" : "account";
        // A self sign-out that must escalate to account scope is treated from here on as an
        // ordinary revoke. It then takes the rekey-required path and is not reported as
        // CountedAsSelfSignOut.
        if (selfSignOut && requestedKeyScope == "account") {
            selfSignOut = false;
        }
        // The value stored in the row can differ from the one returned. With selfSignOut still
        // true (requested "device") and no current key set, "account" is stored while the Revoked
        // outcome still carries "device".
        var storedKeyScope = selfSignOut
            && !await ContactClipboardKeysetStore.HasCurrentKeySetAsync(
                conn,
                tx,
                ownerUserId,
                CancellationToken.None)
            ? "account"
            : requestedKeyScope;
        // rows stays 0 when the device was already revoked at the first read, so both "already
        // revoked" and "lost the race" share the rows == 0 branch below.
        var rows = 0;
        // The read filters on both id and the owner resolved above. A null result means the row
        // vanished or moved to another user after the owner lookup, so nothing is mutated.
        var state = await ReadRevocationStateAsync(conn, tx, deviceId, ownerUserId);
        if (state is null) {
            tx.Rollback();
            return DeviceRevokeOutcome.NotFound;
        }
        // Whether the device held the account's contact key, and how a counted self sign-out
        // stands with it, are read before the update clears its key; the revoke route mails on them.
        var wasContactKeyHolder = !state.Value.Revoked && await ContactClipboardKeysetStore.IsContactKeyHolderAsync(
            conn, tx, ownerUserId, deviceId, CancellationToken.None);
        // Classification only happens for a self sign-out by a device that held the contact key.
        // Every other case reports Proven. Both values are read before the update clears
        // e2e_public_key and custody_proven_key_sha256.
        var selfSignOutProof = selfSignOut && wasContactKeyHolder
            ? await ContactClipboardKeysetStore.ClassifySelfSignOutAsync(conn, tx, ownerUserId, deviceId, CancellationToken.None)
            : ContactClipboardKeysetStore.SelfSignOutProof.Proven;
        // The update's `revoked_at_utc IS NULL` guard lets only the first of several concurrent
        // revokes change the row. The owner guard keeps it bound to the locked authority.
        if (!state.Value.Revoked) {
            var revokeCmd = conn.CreateCommand();
            revokeCmd.Transaction = tx;
            revokeCmd.CommandText =
                """
                UPDATE devices
                SET revoked_at_utc = @revoked_at_utc,
                    e2e_public_key = NULL,
                    custody_proven_key_sha256 = NULL,
                    clipboard_e2e_supported = 0,
                    revoke_key_scope = @key_scope
                WHERE id = @id AND user_id = @owner_user_id AND revoked_at_utc IS NULL;
                """;
            revokeCmd.AddParam("@id", deviceId);
            revokeCmd.AddParam("@owner_user_id", ownerUserId);
            revokeCmd.AddParam(
                "@revoked_at_utc",
                nowUtc.UtcDateTime.ToString("O"));
            revokeCmd.AddParam("@key_scope", storedKeyScope);
            // Zero rows here means the row changed between the state read and the update. The
            // state is re-read so the branch below answers from the current row.
            rows = await revokeCmd.ExecuteNonQueryAsync();
            if (rows == 0) {
                state = await ReadRevocationStateAsync(
                    conn,
                    tx,
                    deviceId,
                    ownerUserId);
            }
        }
        if (rows == 0) {
            // After zero rows the device must now be revoked under this owner. A missing row or a
            // still-unrevoked row is reported as NotFound.
            if (state is null || !state.Value.Revoked) {
                tx.Rollback();
                return DeviceRevokeOutcome.NotFound;
            }
            // A device earlier revoked by self sign-out holds scope "device". A later non-self
            // revoke upgrades it to "account" and marks the account for rekey. Only that scope
            // change and the rekey mark are committed here; envelopes, sessions and tokens are not
            // touched again.
            if (!selfSignOut
                && string.Equals(state.Value.KeyScope, "device", StringComparison.Ordinal))
            {
                var upgradeCmd = conn.CreateCommand();
                upgradeCmd.Transaction = tx;
                upgradeCmd.CommandText =
                    """
                    UPDATE devices SET revoke_key_scope = @account
                    WHERE id = @id AND user_id = @owner_user_id
                      AND revoked_at_utc IS NOT NULL AND revoke_key_scope = @device;
                    """;
                upgradeCmd.AddParam("@account", "account");
                upgradeCmd.AddParam("@device", "device");
                upgradeCmd.AddParam("@id", deviceId);
                upgradeCmd.AddParam("@owner_user_id", ownerUserId);
                var upgraded = await upgradeCmd.ExecuteNonQueryAsync();
                // upgraded is 1 only when the row still held "device". If another caller upgraded
                // it first, this call falls through to AlreadyRevoked.
                if (upgraded == 1) {
                    await ContactClipboardKeysetStore.MarkRekeyRequiredForRevocationAsync(
                        conn, tx, ownerUserId, deviceId, nowUtc, CancellationToken.None);
                    tx.Commit();
                    return DeviceRevokeOutcome.Escalated();
                }
            }
            // Nothing was changed in this branch, so the transaction is rolled back. The reported
            // scope falls back to "account" when the stored value is null.
            tx.Rollback();
            return DeviceRevokeOutcome.AlreadyRevoked(
                state.Value.KeyScope ?? "account");
        }

        // This point is reached only when this call's own update revoked the row. The retirement
        // steps below therefore run once per device, in the same transaction as the revoke.
        var delEnvelopeCmd = conn.CreateCommand();
        delEnvelopeCmd.Transaction = tx;
        delEnvelopeCmd.CommandText =
            "DELETE FROM folder_key_envelopes WHERE target_device_id = @id;";
        delEnvelopeCmd.AddParam("@id", deviceId);
        await delEnvelopeCmd.ExecuteNonQueryAsync();

        var delAccountEnvelopeCmd = conn.CreateCommand();
        delAccountEnvelopeCmd.Transaction = tx;
        delAccountEnvelopeCmd.CommandText =
            "DELETE FROM account_key_envelopes WHERE target_device_id = @id;";
        delAccountEnvelopeCmd.AddParam("@id", deviceId);
        await delAccountEnvelopeCmd.ExecuteNonQueryAsync();

        // Open sessions get the same timestamp as the device revoke. Sessions already revoked keep
        // their earlier timestamp because of the IS NULL guard.
        var killSessionsCmd = conn.CreateCommand();
        killSessionsCmd.Transaction = tx;
        killSessionsCmd.CommandText =
            """
            UPDATE auth_sessions
            SET revoked_at_utc = @revoked_at_utc
            WHERE device_id = @device_id AND revoked_at_utc IS NULL;
            """;
        killSessionsCmd.AddParam("@device_id", deviceId);
        killSessionsCmd.AddParam(
            "@revoked_at_utc",
            nowUtc.UtcDateTime.ToString("O"));
        await killSessionsCmd.ExecuteNonQueryAsync();

        // Any remaining access token of the device is deleted so it cannot
        // authenticate later.
        var killTokensCmd = conn.CreateCommand();
        killTokensCmd.Transaction = tx;
        killTokensCmd.CommandText =
            "DELETE FROM auth_access_tokens WHERE device_id = @device_id;";
        killTokensCmd.AddParam("@device_id", deviceId);
        await killTokensCmd.ExecuteNonQueryAsync();

        // Removing every push token also drops the device from
        // GetClipboardNotificationTargetsAsync, whose query inner-joins device_push_tokens.
        var delPushCmd = conn.CreateCommand();
        delPushCmd.Transaction = tx;
        delPushCmd.CommandText =
            "DELETE FROM device_push_tokens WHERE device_id = @device_id;";
        delPushCmd.AddParam("@device_id", deviceId);
        await delPushCmd.ExecuteNonQueryAsync();

        // Cancel pending device-join requests tied to the revoked device.
        // Runs after the session/token/push retirement above, before commit,
        // in this same transaction.
        var cancelled = await RevokedDeviceJoinRequests
            .CancelPendingForRevokedDeviceAsync(
                conn, tx, ownerUserId, deviceId, nowUtc, CancellationToken.None);
        // The lifecycle event is logged only when at least one pending join request was cancelled.
        if (cancelled > 0)
        {
            Log.Information(
                "Lifecycle: {Event} {DeviceId} {Status} count={Count}",
                "device_join_request_decided", deviceId, "cancelled_by_revoke",
                cancelled);
        }

        // A self sign-out that kept device scope retires only this device's custody. Every other
        // revoke marks the owner account as needing a rekey.
        if (selfSignOut) {
            await ContactClipboardKeysetStore.RetireSignedOutDeviceAsync(
                conn, tx, ownerUserId, deviceId, nowUtc, CancellationToken.None);
        } else {
            await ContactClipboardKeysetStore.MarkRekeyRequiredForRevocationAsync(
                conn, tx, ownerUserId, deviceId, nowUtc, CancellationToken.None);
        }
        tx.Commit();
        // The outcome carries requestedKeyScope, not storedKeyScope, together with the holder and
        // proof values read before the update.
        return DeviceRevokeOutcome.Revoked(requestedKeyScope) with
        {
            WasContactKeyHolder = wasContactKeyHolder,
            CountedAsSelfSignOut = selfSignOut,
            SelfSignOutProof = selfSignOutProof,
        };
    }

    /// <summary>
    /// Returns null when no row matches both id and owner. Revoked is true only for a non-blank
    /// revoked_at_utc, so a whitespace-only value counts as not revoked. KeyScope passes through as
    /// stored, including null.
    /// </summary>
    internal static async Task<(bool Revoked, string? KeyScope)?> ReadRevocationStateAsync(
            DbConnection connection,
            DbTransaction transaction,
            string deviceId,
            string ownerUserId)
    {
        await using var query = connection.CreateCommand();
        query.Transaction = transaction;
        query.CommandText =
            "SELECT revoked_at_utc, revoke_key_scope FROM devices " +
            "WHERE id = @id AND user_id = @owner_user_id LIMIT 1;";
        query.AddParam("@id", deviceId);
        query.AddParam("@owner_user_id", ownerUserId);
        await using var reader = await query.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
            {
                return null;
            }

        var revokedAt = reader.IsDBNull(0)
            ? null
            : reader.GetString(0);
        var keyScope = reader.IsDBNull(1)
            ? null
            : reader.GetString(1);
        return (!string.IsNullOrWhiteSpace(revokedAt), keyScope);
    }

    internal static async Task<(IReadOnlyList<string>? recipientDeviceIds, IResult? problem)> ResolveClipboardRecipientDeviceIdsAsync(
            string dbPath,
            string userId,
            string originDeviceId,
            IReadOnlyList<string>? requestedDeviceIds,
            bool requireClipboardE2e,
            bool requireEnvelopeAcknowledgement)
    {
        // A null list skips every check and the database, returning neither recipients nor a
        // problem.
        if (requestedDeviceIds is null)
            return (null, null);
        // Entries are trimmed, null or blank ones dropped, and duplicates removed ordinally. For
        // example, [" a", "a", "", null, "b"] becomes ["a", "b"].
        var recipients = requestedDeviceIds
            .Select(deviceId => (deviceId ?? string.Empty).Trim())
            .Where(deviceId => deviceId.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (recipients.Length == 0)
        {
            return (null, Results.Problem(
                detail: "Select at least one recipient device.",
                statusCode: StatusCodes.Status400BadRequest,
                title: "Clipboard recipient required",
                extensions: new Dictionary<string, object?>
                {
                    ["reasonCode"] = "clipboard_recipient_required",
                }));
        }

        // More than 100 distinct recipients, or an entry equal to the origin device id, rejects
        // the whole request. The origin id is compared as given, without trimming.
        if (recipients.Length > 100
            || recipients.Contains(originDeviceId, StringComparer.Ordinal))
        {
            return (null, Results.Problem(
                detail: "Recipient devices must be other devices on the same account.",
                statusCode: StatusCodes.Status400BadRequest,
                title: "Invalid clipboard recipients",
                extensions: new Dictionary<string, object?>
                {
                    ["reasonCode"] = "clipboard_recipient_invalid",
                }));
        }

        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        // Account-key readiness is loaded only when acknowledgement is required. A null set means
        // no readiness filter is applied below.
        var readyDeviceIds = requireEnvelopeAcknowledgement
            ? await AccountKeyEnvelopeStore.GetReadyDeviceIdsAsync(
                connection, userId, CancellationToken.None)
            : null;
        var cmd = connection.CreateCommand();
        // Each recipient gets its own numbered parameter. Only these names and the fixed predicate
        // are interpolated into the SQL; the ids are bound as values.
        var parameters = recipients.Select((_, index) => $"@recipient_{index}").ToArray();
        // With E2E required, a recipient must advertise clipboard E2E and hold a non-blank public
        // key.
        var e2ePredicate = requireClipboardE2e
            ? "AND clipboard_e2e_supported = 1 " +
              "AND e2e_public_key IS NOT NULL AND TRIM(e2e_public_key) <> ''"
            : string.Empty;
        cmd.CommandText =
            $"""
            SELECT id
            FROM devices
            WHERE user_id = @user_id
              AND revoked_at_utc IS NULL
              AND clipboard_enabled = 1
              {e2ePredicate}
              AND id IN ({string.Join(", ", parameters)});
            """;
        cmd.AddParam("@user_id", userId);
        for (var index = 0; index < recipients.Length; index++)
        {
            cmd.AddParam(parameters[index], recipients[index]);
        }

        var available = new HashSet<string>(StringComparer.Ordinal);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var id = reader.GetString(0);
                if (readyDeviceIds is null || readyDeviceIds.Contains(id))
                    available.Add(id);
            }
        // Recipients are distinct and the query returns only ids from the IN list, so equal counts
        // mean every requested device qualified. For example, three requested with one revoked
        // gives 2 ≠ 3, and the whole selection fails with 409 instead of a partial list.
        return available.Count != recipients.Length
            ? (null, Results.Problem(
                detail: "One or more selected devices can no longer receive clipboard items.",
                statusCode: StatusCodes.Status409Conflict,
                title: "Clipboard recipient unavailable",
                extensions: new Dictionary<string, object?>
                {
                    ["reasonCode"] = "clipboard_recipient_unavailable",
                }))
            : (recipients, null);
    }

    internal static async Task<IReadOnlyList<(string TargetDeviceId, string SenderDeviceId)>> GetClipboardNotificationTargetsAsync(
            string dbPath,
            string userId,
            string senderDeviceId,
            IReadOnlyList<string>? recipientDeviceIds,
            bool requireClipboardE2e = false)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();

        // Here the readiness filter is tied to requireClipboardE2e, not to a separate
        // acknowledgement flag.
        HashSet<string>? readyDeviceIds = requireClipboardE2e
            ? await AccountKeyEnvelopeStore.GetReadyDeviceIdsAsync(
                connection, userId, CancellationToken.None)
            : null;

        // Resolve the sender's friendly device name for the notification.
        var senderCmd = connection.CreateCommand();
        senderCmd.CommandText = "SELECT name FROM devices WHERE id = @id LIMIT 1;";
        senderCmd.AddParam("@id", senderDeviceId);
        // When the sender row is missing or its name is NULL, the sender id itself is used as the
        // display name.
        var senderName = (await senderCmd.ExecuteScalarAsync()) as string ?? senderDeviceId;

        var cmd = connection.CreateCommand();
        var recipientPredicate = string.Empty;
        // With a null list, every eligible device of the user except the sender is targeted. With
        // a list, the targets are narrowed to those ids.
        if (recipientDeviceIds is not null)
        {
            var parameters = recipientDeviceIds
                .Select((_, index) => $"@recipient_{index}")
                .ToArray();
            recipientPredicate = " AND d.id IN (" + string.Join(", ", parameters) + ")";
            for (var index = 0; index < recipientDeviceIds.Count; index++)
            {
                cmd.AddParam(parameters[index], recipientDeviceIds[index]);
            }
        }
        var e2ePredicate = requireClipboardE2e
            ? " AND d.clipboard_e2e_supported = 1 " +
              "AND d.e2e_public_key IS NOT NULL AND TRIM(d.e2e_public_key) <> ''\n"
            : string.Empty;
        // The inner join keeps only devices with at least one push token, and DISTINCT collapses
        // devices that have several tokens. The sender is always excluded.
        cmd.CommandText =
            """
            SELECT DISTINCT d.id
            FROM devices d
            INNER JOIN device_push_tokens pt ON pt.device_id = d.id
            WHERE d.user_id = @user_id
              AND d.clipboard_enabled = 1
              AND d.revoked_at_utc IS NULL
              AND d.id != @sender_device_id
            """ + e2ePredicate + recipientPredicate + ";";
        cmd.AddParam("@user_id", userId);
        cmd.AddParam("@sender_device_id", senderDeviceId);

        var result = new List<(string, string)>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            {
                var id = reader.GetString(0);
                // Every pair carries the same sender name, resolved once above.
                if (readyDeviceIds is null || readyDeviceIds.Contains(id))
                    result.Add((id, senderName));
            }
        return result;
    }

    internal static async Task<IReadOnlyList<FolderDeviceRecord>> GetFolderDevicesAsync(string dbPath, string folderId)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var cmd = connection.CreateCommand();
        // Revoked devices are included and flagged, not filtered out. DISTINCT removes duplicates
        // when a user matches through more than one active membership row, and the newest activity
        // is listed first.
        cmd.CommandText =
            """
            SELECT DISTINCT d.id, d.name, d.platform, d.last_seen_utc, d.revoked_at_utc,
                            d.e2e_supported, d.is_server_agent, d.last_browse_seen_utc
            FROM devices d
            INNER JOIN folder_members fm ON fm.user_id = d.user_id
            WHERE fm.folder_id = @folder_id
              AND fm.removed_at_utc IS NULL
              AND fm.status = 'active'
            ORDER BY d.last_seen_utc DESC;
            """;
        cmd.AddParam("@folder_id", folderId);

        var devices = new List<FolderDeviceRecord>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Integer flags map to true only when non-NULL and non-zero. A revoked_at_utc that is
            // NULL or blank maps to IsRevoked false, and a NULL last_browse_seen_utc stays null.
            devices.Add(new FolderDeviceRecord(
                DeviceId: reader.GetString(0),
                DeviceName: reader.GetString(1),
                Platform: reader.GetString(2),
                LastSeenAtUtc: DateTimeOffset.Parse(reader.GetString(3)),
                IsRevoked: !reader.IsDBNull(4) && !string.IsNullOrWhiteSpace(reader.GetString(4)),
                E2eSupported: !reader.IsDBNull(5) && reader.GetI64(5) != 0,
                IsServerAgent: !reader.IsDBNull(6) && reader.GetI64(6) != 0,
                LastBrowseSeenAtUtc: reader.IsDBNull(7)
                    ? null
                    : DateTimeOffset.Parse(reader.GetString(7))));
        }
        return devices;
    }

    internal static async Task<bool> GetClipboardEnabledAsync(string dbPath, string deviceId)
    {
        // A blank id returns false without opening a connection. Otherwise the id is trimmed
        // before lookup.
        if (string.IsNullOrWhiteSpace(deviceId))
            return false;

        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT clipboard_enabled FROM devices WHERE id = @id LIMIT 1;";
        cmd.AddParam("@id", deviceId.Trim());
        var value = await cmd.ExecuteScalarAsync();
        // A missing row and a NULL column both give false, and any non-zero value gives true.
        return value is not null && value is not DBNull && Convert.ToInt64(value) != 0;
    }

    internal static async Task<bool> DeviceHasAccountKeyEnvelopeAsync(
            string dbPath,
            string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return false;
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var cmd = connection.CreateCommand();
        // Only a non-revoked device resolves an owner. A revoked or unknown device returns false
        // before readiness is checked.
        cmd.CommandText =
            "SELECT user_id FROM devices WHERE id = @id AND revoked_at_utc IS NULL LIMIT 1;";
        cmd.AddParam("@id", deviceId.Trim());
        if (await cmd.ExecuteScalarAsync() is not string userId ||
            string.IsNullOrWhiteSpace(userId)) return false;
        var ready = await AccountKeyEnvelopeStore.GetReadyDeviceIdsAsync(
            connection, userId, CancellationToken.None);
        // Readiness is checked against the owner's set of ready devices, using the trimmed id.
        return ready.Contains(deviceId.Trim());
    }

    internal static async Task<ClipboardE2ePolicyResult> GetClipboardE2ePolicyAsync(
            string dbPath,
            string userId)
    {
        // Passes straight through to LoadClipboardE2ePolicyAsync with the same arguments.
        return await LoadClipboardE2ePolicyAsync(dbPath, userId);
    }
}
