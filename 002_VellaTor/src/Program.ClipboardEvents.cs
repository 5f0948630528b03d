/*
 * Stores, prunes and serves clipboard events in the server database. SaveClipboardEventAsync
 * writes an event inside one transaction. It claims an optional per-device idempotency key tied to
 * a payload hash from ClipboardPublishFingerprint, inserts the event only if the sending device
 * passes the account and end-to-end readiness checks, records any recipient allowlist, then binds
 * the key to the new event id. CleanupClipboardHistoryAsync deletes expired or over-cap events
 * together with their recipient, apply and skip rows, and trims idempotency rows on their own age
 * and count limits. GetNextClipboardEventAsync picks one event for a device: the oldest pending
 * event addressed to it, otherwise the newest unaddressed event past its cursor.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.RateLimiting;
using FastRsync.Signature;
using Microsoft.Data.Sqlite;
using Serilog;
using Serilog.Formatting.Display;
using Serilog.Sinks.Grafana.Loki;
using VellaTor.Core.Auth;
using Npgsql;
using VellaTor.Core.Data;

internal partial class Program
{
    /// <summary>
    /// Returns a record plus a flag that is true only when an earlier publish with the same key was
    /// replayed. A conflict result carries no record, and a readiness failure carries the reason
    /// "clipboard_sender_not_ready". Nothing written in this call persists on either failure path,
    /// since each one returns without committing.
    /// </summary>
    internal static async Task<ClipboardEventSaveResult> SaveClipboardEventAsync(
        string dbPath,
        string originPlatform, string originDeviceId, string contentType, string text,
        string? payloadBase64, string? folderId, string userId,
        bool encrypted = false,
        string? clientEventId = null,
        int keyVersion = 0,
        IReadOnlyList<string>? recipientDeviceIds = null,
        bool saveToHistory = true)
    {
        // Each call opens its own connection, so the transaction below covers only this method's
        // statements.
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        // Keep the idempotency claim, authorized compare-and-set insert, recipient allowlist,
        // and event-id binding in one transaction. The identity and permission checks stay
        // in the WHERE clause so a failed guard leaves no live history row and takes no durable claim.
        await using var transaction = await connection.BeginTransactionAsync();
        {
            // One timestamp serves both the idempotency row and the event row, so a later replay
            // reports the same creation time the first publish stored.
            var now = DateTimeOffset.UtcNow;
            // Blank or whitespace-only strings become null and the rest are trimmed, so " abc "
            // and "abc" claim the same key.
            var normalizedFolderId = string.IsNullOrWhiteSpace(folderId) ? null : folderId.Trim();
            var normalizedUserId = string.IsNullOrWhiteSpace(userId) ? null : userId.Trim();
            var normalizedClientEventId = string.IsNullOrWhiteSpace(clientEventId) ? null : clientEventId.Trim();
            if (normalizedClientEventId is not null)
            {
                int clientEventIdBytes;
                try
                {
                    // The encoder is built to throw on invalid input, so a key holding a lone
                    // surrogate fails here instead of being silently replaced, and it is answered
                    // as a conflict rather than an exception.
                    clientEventIdBytes = new UTF8Encoding(false, true).GetByteCount(normalizedClientEventId);
                }
                catch (EncoderFallbackException)
                {
                    return new ClipboardEventSaveResult(null, false, IdempotencyConflict: true);
                }
                // The limit counts UTF-8 bytes, not characters. 128 ASCII characters pass, but 43
                // three-byte characters (129 bytes) are rejected as a conflict.
                if (clientEventIdBytes > 128)
                    return new ClipboardEventSaveResult(null, false, IdempotencyConflict: true);
            }
            // The hash is computed even without a key, but only the claim, replay and bind steps
            // use it.
            var fingerprint = ClipboardPublishFingerprint(
                originPlatform, contentType, text, payloadBase64, encrypted, keyVersion, recipientDeviceIds);
            // Claim the idempotency key before allocating an event ID. A concurrent retry loses
            // this compare-and-set and replays the request's original event ID and timestamp.
            if (normalizedClientEventId is not null && normalizedUserId is not null)
            {
                await using var insertPublish = connection.CreateCommand();
                insertPublish.Transaction = transaction;
                // The claim row starts with a NULL event id. The bind step later in the same
                // transaction fills it in, and it is rolled back with everything else if any later
                // step fails.
                insertPublish.CommandText = @"INSERT INTO clipboard_publish_idempotency(
    user_id, origin_device_id, client_event_id, payload_fingerprint, event_id, created_at_utc, save_to_history)
VALUES (@user_id, @origin_device_id, @client_event_id, @payload_fingerprint, NULL, @created_at_utc, @save_to_history)
ON CONFLICT(user_id, origin_device_id, client_event_id) DO NOTHING;";
                insertPublish.AddParam("@user_id", normalizedUserId);
                insertPublish.AddParam("@origin_device_id", originDeviceId);
                insertPublish.AddParam("@client_event_id", normalizedClientEventId);
                insertPublish.AddParam("@payload_fingerprint", fingerprint);
                insertPublish.AddParam("@created_at_utc", now.UtcDateTime.ToString("O"));
                insertPublish.AddParam("@save_to_history", saveToHistory ? 1 : 0);
                var inserted = await insertPublish.ExecuteNonQueryAsync();
                // One affected row means this call owns the key. Zero means a row for the same
                // user, device and key already exists.
                var claimed = inserted == 1;
                if (!claimed)
                {
                    await using var replayCommand = connection.CreateCommand();
                    replayCommand.Transaction = transaction;
                    // The LEFT JOIN lets the method tell a completed claim from one that is
                    // unbound or whose event row no longer exists.
                    replayCommand.CommandText = @"SELECT cpi.payload_fingerprint, ce.id, ce.created_at_utc, cpi.save_to_history, ce.save_to_history
FROM clipboard_publish_idempotency cpi
LEFT JOIN clipboard_events ce ON ce.id = cpi.event_id
WHERE cpi.user_id = @user_id
  AND cpi.origin_device_id = @origin_device_id
  AND cpi.client_event_id = @client_event_id
LIMIT 1;";
                    replayCommand.AddParam("@user_id", normalizedUserId);
                    replayCommand.AddParam("@origin_device_id", originDeviceId);
                    replayCommand.AddParam("@client_event_id", normalizedClientEventId);
                    string? replayFingerprint = null;
                    long? replayEventId = null;
                    string? replayCreatedAtUtc = null;
                    bool? replayEligibilityMarker = null;
                    var replaySaveToHistory = true;
                    await using (var existing = await replayCommand.ExecuteReaderAsync())
                    {
                        if (await existing.ReadAsync())
                        {
                            // When the event row is missing, every replay value stays null and the
                            // request is answered as a conflict below.
                            if (!existing.IsDBNull(1))
                            {
                                replayFingerprint = existing.GetString(0);
                                replayEventId = existing.GetI64(1);
                                replayCreatedAtUtc = existing.GetString(2);
                                // A NULL flag on the claim row skips the history comparison below
                                // rather than failing it.
                                replayEligibilityMarker = existing.IsDBNull(3) ? null : existing.GetI64(3) != 0;
                                replaySaveToHistory = existing.GetI64(4) != 0;
                            }
                        }
                    }
                    // Replay needs all three: a live event, an identical payload hash, and, when
                    // the claim recorded one, the same history flag. For example, a retry with the
                    // same key but different text hashes differently and is refused.
                    if (replayEventId is null
                        || !string.Equals(replayFingerprint, fingerprint, StringComparison.Ordinal)
                        || (replayEligibilityMarker is not null && replayEligibilityMarker != saveToHistory))
                    {
                        await transaction.RollbackAsync();
                        return new ClipboardEventSaveResult(null, false, IdempotencyConflict: true);
                    }
                    // Only the id, creation time and history flag come from the stored rows. Every
                    // other field is taken from the current request, whose payload hash matched
                    // the stored one.
                    var replayed = new ClipboardEventRecord(
                        replayEventId.Value,
                        originPlatform, originDeviceId, contentType, text,
                        payloadBase64, DateTimeOffset.Parse(replayCreatedAtUtc!), normalizedFolderId,
                        encrypted, normalizedClientEventId, keyVersion, replaySaveToHistory);
                    // This commit writes nothing new, since the claim insert affected no rows; it
                    // only ends the transaction.
                    await transaction.CommitAsync();
                    return new ClipboardEventSaveResult(replayed, true, false);
                }
            }
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // INSERT ... SELECT ... WHERE EXISTS inserts nothing when the guard fails, so
            // RETURNING yields no row. The guard requires that the origin device belongs to the
            // user, is not revoked and has clipboard on. If the account has end-to-end mode on,
            // the payload must also be marked encrypted at the account's current key version, and
            // the device must have a public key plus an acknowledged key envelope for that version
            // whose recipient revision equals the device's current key revision.
            command.CommandText = @"INSERT INTO clipboard_events(origin_platform, origin_device_id, content_type, text, payload_base64, created_at_utc, folder_id, user_id, encrypted, client_event_id, key_version, save_to_history)
SELECT @origin_platform, @origin_device_id, @content_type, @text, @payload_base64, @created_at_utc, @folder_id, @user_id, @encrypted, @client_event_id, @key_version, @save_to_history
WHERE EXISTS (
    SELECT 1
    FROM devices d
    JOIN users u ON u.id = d.user_id
    LEFT JOIN account_key_envelopes ake
      ON ake.user_id = d.user_id
     AND ake.target_device_id = d.id
     AND ake.key_version = u.clipboard_key_version
    WHERE d.id = @origin_device_id
      AND d.user_id = @user_id
      AND d.revoked_at_utc IS NULL
      AND d.clipboard_enabled = 1
      AND (
        u.clipboard_e2e_enabled = 0
        OR (
          @encrypted = 1
          AND @key_version = u.clipboard_key_version
          AND d.clipboard_e2e_supported = 1
          AND d.e2e_public_key IS NOT NULL
          AND TRIM(d.e2e_public_key) <> ''
          AND d.e2e_public_key_revision > 0
          AND ake.recipient_public_key_fingerprint IS NOT NULL
          AND TRIM(ake.recipient_public_key_fingerprint) <> ''
          AND ake.recipient_public_key_revision = d.e2e_public_key_revision
          AND ake.envelope_fingerprint IS NOT NULL
          AND TRIM(ake.envelope_fingerprint) <> ''
          AND ake.acknowledged_at_utc IS NOT NULL
          AND TRIM(ake.acknowledged_at_utc) <> ''
        )
      )
)
RETURNING id;";
            command.AddParam("@origin_platform", originPlatform);
            command.AddParam("@origin_device_id", originDeviceId);
            command.AddParam("@content_type", contentType);
            command.AddParam("@text", text);
            // Blank or whitespace-only payloads are stored as NULL.
            command.AddParam("@payload_base64", string.IsNullOrWhiteSpace(payloadBase64) ? DBNull.Value : payloadBase64);
            command.AddParam("@created_at_utc", now.UtcDateTime.ToString("O"));
            command.AddParam("@folder_id", normalizedFolderId ?? (object)DBNull.Value);
            command.AddParam("@user_id", normalizedUserId ?? (object)DBNull.Value);
            command.AddParam("@encrypted", encrypted ? 1 : 0);
            command.AddParam("@client_event_id", normalizedClientEventId ?? (object)DBNull.Value);
            command.AddParam("@key_version", keyVersion);
            command.AddParam("@save_to_history", saveToHistory ? 1 : 0);
            var insertedId = await command.ExecuteScalarAsync();
            // A failed guard returns no row, which reads back as null; DBNull is tested as well.
            // Rolling back also removes the claim inserted above, so a retry with the same key can
            // still succeed once the device is ready.
            bool rejectedBySenderReadiness = insertedId is null or DBNull;
            if (rejectedBySenderReadiness)
            {
                await transaction.RollbackAsync();
                return new ClipboardEventSaveResult(null, false, false, "clipboard_sender_not_ready");
            }
            long id = Convert.ToInt64(insertedId);
            // A null list adds no allowlist, and the event is then served as a broadcast by
            // GetNextClipboardEventAsync. An empty list also adds no rows and delivers the same
            // way, but it hashes differently from null in the fingerprint.
            if (recipientDeviceIds is not null)
            {
                foreach (var recipient in recipientDeviceIds)
                {
                    // One insert runs per recipient inside the transaction. If any insert throws,
                    // the transaction is disposed uncommitted, and neither the event nor the claim
                    // persists.
                    await using var allowlist = connection.CreateCommand();
                    allowlist.Transaction = transaction;
                    allowlist.CommandText = @"INSERT INTO clipboard_event_recipients(event_id, device_id)
VALUES (@event_id, @device_id);";
                    allowlist.AddParam("@event_id", id);
                    allowlist.AddParam("@device_id", recipient);
                    await allowlist.ExecuteNonQueryAsync();
                }
            }
            if (normalizedClientEventId is not null && normalizedUserId is not null)
            {
                // Bind the idempotency tombstone to the insert above in the same transaction.
                // Filtering by origin and fingerprint prevents a concurrently-created distinct
                // request from claiming the event.
                await using var bindPublish = connection.CreateCommand();
                bindPublish.Transaction = transaction;
                // Matching on the payload hash means this update only binds a claim row that
                // carries this request's payload.
                bindPublish.CommandText = @"UPDATE clipboard_publish_idempotency
SET event_id = @event_id
WHERE user_id = @user_id
  AND origin_device_id = @origin_device_id
  AND client_event_id = @client_event_id
  AND payload_fingerprint = @payload_fingerprint;";
                bindPublish.AddParam("@event_id", id);
                bindPublish.AddParam("@user_id", normalizedUserId);
                bindPublish.AddParam("@origin_device_id", originDeviceId);
                bindPublish.AddParam("@client_event_id", normalizedClientEventId);
                bindPublish.AddParam("@payload_fingerprint", fingerprint);
                var bindChanged = await bindPublish.ExecuteNonQueryAsync();
                // Zero can happen when another payload already owns this
                // idempotency key; two would mean the transaction invariant is broken.
                // Roll back the just-inserted event so the caller observes conflict.
                if (bindChanged != 1)
                {
                    await transaction.RollbackAsync();
                    return new ClipboardEventSaveResult(null, false, IdempotencyConflict: true);
                }
            }
            // Success commits the claim, event, allowlist and binding together. The returned
            // record carries the generated id and the timestamp taken at the start.
            await transaction.CommitAsync();
            return new ClipboardEventSaveResult(new ClipboardEventRecord(
                id, originPlatform, originDeviceId, contentType, text,
                payloadBase64, now, normalizedFolderId, encrypted, normalizedClientEventId, keyVersion, saveToHistory));
        }
    }

    /// <summary>
    /// Hashes the fields that define a publish's payload: SHA-256 over a JSON object, returned as
    /// 64 uppercase hex characters. Origin device, folder, user and history flag are left out.
    /// Device and user are part of the idempotency key itself, and the history flag is compared
    /// separately during replay.
    /// </summary>
    internal static string ClipboardPublishFingerprint(
        string originPlatform,
        string contentType,
        string text,
        string? payloadBase64,
        bool encrypted,
        int keyVersion,
        IReadOnlyList<string>? recipientDeviceIds)
    {
        // Sorting recipients in ordinal order makes their order irrelevant, so ["b","a"] and
        // ["a","b"] give the same hash. A null list serializes as null, which hashes differently
        // from an empty array.
        var material = JsonSerializer.Serialize(new
        {
            originPlatform,
            contentType,
            text,
            payloadBase64,
            encrypted,
            keyVersion,
            recipientDeviceIds = recipientDeviceIds?.OrderBy(id => id, StringComparer.Ordinal).ToArray()
        });
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    /// <summary>
    /// Returns the number of event rows plus idempotency rows deleted; recipient, apply and skip
    /// rows removed alongside are not counted. With onlyUserId null, every user is pruned;
    /// otherwise only that user's rows are touched.
    /// </summary>
    internal static async Task<int> CleanupClipboardHistoryAsync(string dbPath, string? onlyUserId)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        // For SQLite, BeginTransaction(false) starts a non-deferred transaction that takes the
        // write lock at once, so no other writer can commit between the count reads below and the
        // deletes based on them. Other providers use the default transaction.
        await using var transaction = (connection as SqliteConnection) is { } sqliteForClaim
            ? sqliteForClaim.BeginTransaction(false)
            : await connection.BeginTransactionAsync();
        {
            var cutoff0 = DateTimeOffset.UtcNow;
            cutoff0 = cutoff0.AddDays(-7);
            // Cutoffs are compared as strings. This orders correctly because
            // SaveClipboardEventAsync writes created_at_utc in the same fixed-width round-trip UTC
            // format, where text order and time order agree.
            var cutoff = cutoff0.UtcDateTime.ToString("O");
            // Child rows of an expiring event are deleted first, each one selected by the same
            // cutoff and user filter as the final event delete.
            await using var deleteRecipients = connection.CreateCommand();
            deleteRecipients.Transaction = transaction;
            deleteRecipients.CommandText = onlyUserId is null
                ? "DELETE FROM clipboard_event_recipients WHERE event_id IN (SELECT id FROM clipboard_events WHERE created_at_utc < @cutoff);"
                : "DELETE FROM clipboard_event_recipients WHERE event_id IN (SELECT id FROM clipboard_events WHERE created_at_utc < @cutoff AND user_id = @user_id);";
            deleteRecipients.AddParam("@cutoff", cutoff);
            if (onlyUserId is not null) deleteRecipients.AddParam("@user_id", onlyUserId);
            await deleteRecipients.ExecuteNonQueryAsync();

            await using var deleteApples = connection.CreateCommand();
            deleteApples.Transaction = transaction;
            deleteApples.CommandText = onlyUserId is null
                ? "DELETE FROM clipboard_applies WHERE event_id IN (SELECT id FROM clipboard_events WHERE created_at_utc < @cutoff);"
                : "DELETE FROM clipboard_applies WHERE event_id IN (SELECT id FROM clipboard_events WHERE created_at_utc < @cutoff AND user_id = @user_id);";
            deleteApples.AddParam("@cutoff", cutoff);
            if (onlyUserId is not null) deleteApples.AddParam("@user_id", onlyUserId);
            await deleteApples.ExecuteNonQueryAsync();

            // Skips carry an event FK, so they must go BEFORE the event row they
            // reference.
            await using var deleteSkips = connection.CreateCommand();
            deleteSkips.Transaction = transaction;
            deleteSkips.CommandText = onlyUserId is null
                ? "DELETE FROM clipboard_skips WHERE event_id IN (SELECT id FROM clipboard_events WHERE created_at_utc < @cutoff);"
                : "DELETE FROM clipboard_skips WHERE event_id IN (SELECT id FROM clipboard_events WHERE created_at_utc < @cutoff AND user_id = @user_id);";
            deleteSkips.AddParam("@cutoff", cutoff);
            if (onlyUserId is not null) deleteSkips.AddParam("@user_id", onlyUserId);
            await deleteSkips.ExecuteNonQueryAsync();

            await using var deleteEvents = connection.CreateCommand();
            deleteEvents.Transaction = transaction;
            deleteEvents.CommandText = onlyUserId is null
                ? "DELETE FROM clipboard_events WHERE created_at_utc < @cutoff;"
                : "DELETE FROM clipboard_events WHERE created_at_utc < @cutoff AND user_id = @user_id;";
            deleteEvents.AddParam("@cutoff", cutoff);
            if (onlyUserId is not null) deleteEvents.AddParam("@user_id", onlyUserId);
            // At this point only event deletions count toward the returned total.
            var removed = await deleteEvents.ExecuteNonQueryAsync();

            // Idempotency tombstones are independent of clipboard_events by design (the
            // unique key must keep blocking payload swaps even when the source event gets
            // pruned), so a separate 30-day TTL handles them. Past 30 days, a retried publish
            // with the same clientEventId and different payload/recipients is treated as a new
            // request.
            var idempotencyCutoff0 = DateTimeOffset.UtcNow;
            idempotencyCutoff0 = idempotencyCutoff0.AddDays(-30);
            var idempotencyCutoff = idempotencyCutoff0.UtcDateTime.ToString("O");
            await using var deletePublishIdempotency = connection.CreateCommand();
            deletePublishIdempotency.Transaction = transaction;
            deletePublishIdempotency.CommandText = onlyUserId is null
                ? "DELETE FROM clipboard_publish_idempotency WHERE created_at_utc < @idempotency_cutoff;"
                : "DELETE FROM clipboard_publish_idempotency WHERE created_at_utc < @idempotency_cutoff AND user_id = @user_id;";
            deletePublishIdempotency.AddParam("@idempotency_cutoff", idempotencyCutoff);
            if (onlyUserId is not null) deletePublishIdempotency.AddParam("@user_id", onlyUserId);
            removed += await deletePublishIdempotency.ExecuteNonQueryAsync();

            // Per-user count cap applied to the idempotency table too, so a client looping
            // retries while history is disabled cannot grow this table without bound until the
            // 30-day TTL fires. Tombstones still bound to a live event are kept first.
            await using var selectStaleIdempotency = connection.CreateCommand();
            selectStaleIdempotency.Transaction = transaction;
            // Rows are grouped by user, or filtered to one user. Within a user, rows bound to an
            // existing event come first, then newest first. An unbound claim has a NULL event_id,
            // which never matches IN, so it sorts with the orphaned rows.
            selectStaleIdempotency.CommandText = onlyUserId is null
                ? "SELECT user_id, origin_device_id, client_event_id FROM clipboard_publish_idempotency ORDER BY user_id, CASE WHEN event_id IN (SELECT id FROM clipboard_events) THEN 0 ELSE 1 END, created_at_utc DESC;"
                : "SELECT user_id, origin_device_id, client_event_id FROM clipboard_publish_idempotency WHERE user_id = @user_id ORDER BY CASE WHEN event_id IN (SELECT id FROM clipboard_events) THEN 0 ELSE 1 END, created_at_utc DESC;";
            if (onlyUserId is not null) selectStaleIdempotency.AddParam("@user_id", onlyUserId);
            var staleIdempotency = new List<(string userId, string originDeviceId, string clientEventId)>();
            // Counts rows seen per user. A user's first 1000 rows in the order above are kept, and
            // every later one is queued for deletion. For example, a user with 1003 rows loses the
            // last three in that order, which are the oldest rows not bound to a live event when
            // any exist.
            var seenIdempotencyByUser = new Dictionary<string, int>(StringComparer.Ordinal);
            await using (var reader = await selectStaleIdempotency.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    var rowUserId = reader.GetString(0);
                    seenIdempotencyByUser.TryGetValue(rowUserId, out var seen);
                    if (seen >= 1000)
                    {
                        staleIdempotency.Add((rowUserId, reader.GetString(1), reader.GetString(2)));
                        continue;
                    }
                    seenIdempotencyByUser[rowUserId] = seen + 1;
                }
            }
            // Deletes run only after the reader is disposed, so the connection never has a reader
            // and a write command open at the same time.
            foreach (var staleRow in staleIdempotency)
            {
                await using var deleteStaleIdempotency = connection.CreateCommand();
                deleteStaleIdempotency.Transaction = transaction;
                deleteStaleIdempotency.CommandText = @"DELETE FROM clipboard_publish_idempotency
WHERE user_id = @user_id
  AND origin_device_id = @origin_device_id
  AND client_event_id = @client_event_id;";
                deleteStaleIdempotency.AddParam("@user_id", staleRow.userId);
                deleteStaleIdempotency.AddParam("@origin_device_id", staleRow.originDeviceId);
                deleteStaleIdempotency.AddParam("@client_event_id", staleRow.clientEventId);
                removed += await deleteStaleIdempotency.ExecuteNonQueryAsync();
            }

            // Per-user count cap: keep at most 10 rows per user and history flag so
            // the worst case stays bounded. The cap is independent of the 7-day TTL above.
            await using var selectStale = connection.CreateCommand();
            selectStale.Transaction = transaction;
            // Events with a NULL user are never capped here. Saved and unsaved events are counted
            // separately, and each group keeps its 10 highest ids.
            selectStale.CommandText = onlyUserId is null
                ? "SELECT id, user_id, save_to_history FROM clipboard_events WHERE user_id IS NOT NULL ORDER BY user_id, id DESC;"
                : "SELECT id, user_id, save_to_history FROM clipboard_events WHERE user_id = @user_id ORDER BY id DESC;";
            if (onlyUserId is not null) selectStale.AddParam("@user_id", onlyUserId);
            var staleIds = new List<long>();
            // Keyed by user and history flag. For example, a user with 12 saved and 4 unsaved
            // events keeps the newest 10 saved and all 4 unsaved, and the two lowest saved ids are
            // deleted.
            var seenByUser = new Dictionary<(string userId, bool save), int>();
            await using (var reader = await selectStale.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    // The empty-string fallback is reached only for a NULL user, which both
                    // queries already exclude.
                    var rowUserId = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                    var saveFlag = reader.GetI64(2) != 0;
                    var key = (rowUserId, saveFlag);
                    seenByUser.TryGetValue(key, out var seen);
                    if (seen >= 10) { staleIds.Add(reader.GetI64(0)); continue; }
                    seenByUser[key] = seen + 1;
                }
            }
            // Each stale event is removed together with its children, in the same order as the
            // age-based pass, within the shared transaction.
            foreach (var id in staleIds)
            {
                await using var deleteStaleRecipients = connection.CreateCommand();
                deleteStaleRecipients.Transaction = transaction;
                deleteStaleRecipients.CommandText = "DELETE FROM clipboard_event_recipients WHERE event_id = @event_id;";
                deleteStaleRecipients.AddParam("@event_id", id);
                await deleteStaleRecipients.ExecuteNonQueryAsync();
                await using var deleteStaleApplies = connection.CreateCommand();
                deleteStaleApplies.Transaction = transaction;
                deleteStaleApplies.CommandText = "DELETE FROM clipboard_applies WHERE event_id = @event_id;";
                deleteStaleApplies.AddParam("@event_id", id);
                await deleteStaleApplies.ExecuteNonQueryAsync();
                // See the matching TTL delete above: skips carry an event FK, so they are
                // removed with the event rather than leaking.
                await using var deleteStaleSkips = connection.CreateCommand();
                deleteStaleSkips.Transaction = transaction;
                deleteStaleSkips.CommandText = "DELETE FROM clipboard_skips WHERE event_id = @event_id;";
                deleteStaleSkips.AddParam("@event_id", id);
                await deleteStaleSkips.ExecuteNonQueryAsync();
                await using var deleteStaleEvent = connection.CreateCommand();
                deleteStaleEvent.Transaction = transaction;
                deleteStaleEvent.CommandText = "DELETE FROM clipboard_events WHERE id = @event_id;";
                deleteStaleEvent.AddParam("@event_id", id);
                removed += await deleteStaleEvent.ExecuteNonQueryAsync();
            }
            // Every step above commits together, so a failure at any point leaves all the tables
            // as they were.
            await transaction.CommitAsync();
            return removed;
        }
    }

    /// <summary>
    /// Returns at most one event for the device, or null when none qualifies. A blank userId
    /// becomes NULL, which matches no row, so the result is then null.
    /// </summary>
    internal static async Task<ClipboardEventRecord?> GetNextClipboardEventAsync(
        string dbPath, long afterId, string? userId, string deviceId)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        var normalizedUserId = string.IsNullOrWhiteSpace(userId) ? null : userId.Trim();
        await using var command = connection.CreateCommand();
        // The event must belong to the user. An encrypted event is served only to an active,
        // clipboard-enabled device with a non-blank public key. The event must either be addressed
        // to this device and still pending, or be unaddressed and newer than the cursor;
        // unaddressed events from the asking device itself are not excluded. Ordering puts events
        // addressed to this device first, lowest id first, so pending events 20 and 25 are served
        // as 20, then 25.
        command.CommandText = @"SELECT id, origin_platform, origin_device_id, content_type, text, payload_base64, created_at_utc, folder_id,
       encrypted, client_event_id, key_version, save_to_history
FROM clipboard_events
WHERE user_id IS NOT NULL
  AND user_id = @user_id
  AND (
      COALESCE(encrypted, 0) = 0
      OR EXISTS (
          SELECT 1 FROM devices eligible_device
          WHERE eligible_device.id = @device_id
            AND eligible_device.user_id = @user_id
            AND eligible_device.revoked_at_utc IS NULL
            AND eligible_device.clipboard_enabled = 1
            AND eligible_device.clipboard_e2e_supported = 1
            AND eligible_device.e2e_public_key IS NOT NULL
            AND TRIM(eligible_device.e2e_public_key) <> ''
      )
  )
  AND (
      (
          origin_device_id != @device_id
          AND EXISTS (
              SELECT 1 FROM clipboard_event_recipients cer
              WHERE cer.event_id = clipboard_events.id AND cer.device_id = @device_id
          )
          AND NOT EXISTS (
              SELECT 1 FROM clipboard_applies applied
              WHERE applied.event_id = clipboard_events.id
                AND applied.receiver_device_id = @device_id
          )
          AND NOT EXISTS (
              SELECT 1 FROM clipboard_skips skipped
              WHERE skipped.event_id = clipboard_events.id
                AND skipped.receiver_device_id = @device_id
          )
          -- An addressed event is retired by a DISPOSITION (the two NOT EXISTS above) or
          -- by age -- never by the recipient's cursor. The cursor was used here until
          -- 2026-09-15 on the theory that a conforming client only advances it after
          -- /clipboard/applied or /clipboard/skipped is durable. A real send proved the
          -- cost of trusting that: a receiver took event 4913, recorded neither, moved its
          -- cursor, and the event became permanently unreachable -- `id > @after_id` can
          -- never match again. The sender waited 30s, said ""did not confirm applying"",
          -- and every retry minted another event that died the same way. A cursor is
          -- evidence about a client's reading position, not proof it accepted delivery,
          -- and an older receiver (one with no /clipboard/skipped at all) cannot give
          -- that proof however many times it is asked.
          --
          -- The window below is what pays for dropping the cursor. The reason the bound
          -- existed -- a non-conforming receiver being re-served the same addressed event
          -- forever, with addressed-first ordering starving its broadcasts -- is real, so
          -- the starvation is now bounded by AddressedClipboardDeliveryWindowSecondsValue()
          -- rather than by the receiver's good behaviour.
          AND created_at_utc > @addressed_cutoff
      )
      OR (
          NOT EXISTS (
              SELECT 1 FROM clipboard_event_recipients cer
              WHERE cer.event_id = clipboard_events.id
          )
          AND id > @after_id
      )
  )
-- Addressed sends are an operation feed: deliver the oldest eligible addressed event
-- first so advancing one latest-state cursor cannot skip an earlier event waiting for its
-- recipient ACK. Broadcast events retain latest-state semantics after the addressed queue
-- has drained.
ORDER BY
    CASE WHEN EXISTS (
        SELECT 1 FROM clipboard_event_recipients targeted_order
        WHERE targeted_order.event_id = clipboard_events.id
          AND targeted_order.device_id = @device_id
          AND origin_device_id != @device_id
    ) THEN 0 ELSE 1 END,
    CASE WHEN EXISTS (
        SELECT 1 FROM clipboard_event_recipients targeted_order
        WHERE targeted_order.event_id = clipboard_events.id
          AND targeted_order.device_id = @device_id
          AND origin_device_id != @device_id
    ) THEN id ELSE 0 END ASC,
    id DESC
LIMIT 1;";
        // The cursor filters only unaddressed events. Combined with newest-first ordering, afterId
        // 10 with unaddressed events 11, 12 and 13 returns 13 and skips the older two.
        command.AddParam("@after_id", afterId);
        // The cutoff is now minus the window in seconds, written in the same round-trip UTC format
        // as created_at_utc so the string comparison orders correctly.
        command.AddParam("@addressed_cutoff",
            DateTimeOffset.UtcNow.AddSeconds(-AddressedClipboardDeliveryWindowSecondsValue()).UtcDateTime.ToString("O"));
        command.AddParam("@user_id", normalizedUserId ?? (object)DBNull.Value);
        command.AddParam("@device_id", deviceId);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) return null;
        // Nullable columns get defaults: a missing content type reads as "text/plain", encrypted
        // as false, key version as 0 and the history flag as true.
        return new ClipboardEventRecord(
            reader.GetI64(0), reader.GetString(1), reader.GetString(2),
            reader.IsDBNull(3) ? "text/plain" : reader.GetString(3),
            reader.GetString(4),
            reader.IsDBNull(5) ? null : reader.GetString(5),
            DateTimeOffset.Parse(reader.GetString(6)),
            reader.IsDBNull(7) ? null : reader.GetString(7),
            !reader.IsDBNull(8) && reader.GetI64(8) != 0,
            reader.IsDBNull(9) ? null : reader.GetString(9),
            reader.IsDBNull(10) ? 0 : reader.GetI32(10),
            SaveToHistory: reader.IsDBNull(11) || reader.GetI64(11) != 0);
    }
}
