/*
 * Turns raw account and device ids into keyed HMAC-SHA256 subjects and appends lifecycle events to
 * a ledger table, with a pending row in an outbox table for each event. Writes run in one
 * transaction: normalize and allowlist the input, resolve subjects (reusing a subject stored under
 * a previous key), derive or accept an idempotency key, insert while ignoring duplicates, then
 * queue the event. Delivery code reads due outbox rows and records each attempt against the
 * event's idempotency key. Read-only reports give per-type reconciliation counts, paged recent
 * events under monthly support aliases, and 24-hour aggregates, and the last two fall back to
 * "unavailable" snapshots on failure.
 */
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Server;

internal sealed class LifecycleLedgerService
{
    /// <summary>
    /// Length caps for free-text fields. Normalize truncates platform, client version and cause to
    /// these lengths; failure codes and idempotency keys that are too long are rejected.
    /// </summary>
    private const int MaxPlatformLength = 32;
    private const int MaxClientVersionLength = 32;
    private const int MaxCauseLength = 64;
    private const int MaxFailureCodeLength = 64;
    private const int MaxIdempotencyKeyLength = 256;

    /// <summary>
    /// Index 0 is always the current key and is the only key used for new subjects and support
    /// aliases. An optional index 1 holds the previous key, which ResolveSubjectAsync uses to keep
    /// matching subjects already stored during a key rotation.
    /// </summary>
    private readonly IReadOnlyList<LifecycleHmacKey> _hmacKeys;

    internal LifecycleLedgerService(
        string hmacSecret,
        string keyVersion = "v1",
        string? previousHmacSecret = null,
        string? previousKeyVersion = null)
    {
        if (string.IsNullOrWhiteSpace(hmacSecret))
        {
            throw new ArgumentException("Lifecycle HMAC secret is required.", nameof(hmacSecret));
        }

        ValidateKeyVersion(keyVersion, nameof(keyVersion));
        // A previous secret without a version, or a version without a secret, is rejected, so the
        // key list holds one or two complete keys.
        if (string.IsNullOrWhiteSpace(previousHmacSecret) !=
            string.IsNullOrWhiteSpace(previousKeyVersion))
        {
            throw new ArgumentException(
                "Previous lifecycle HMAC secret and key version must be configured together.");
        }

        // Secrets are trimmed before UTF-8 encoding, so surrounding whitespace in configuration
        // does not change the HMAC key.
        var keys = new List<LifecycleHmacKey>
        {
            new(keyVersion.Trim(), Encoding.UTF8.GetBytes(hmacSecret.Trim()))
        };
        if (!string.IsNullOrWhiteSpace(previousHmacSecret) &&
            !string.IsNullOrWhiteSpace(previousKeyVersion))
        {
            ValidateKeyVersion(previousKeyVersion, nameof(previousKeyVersion));
            // Subjects are prefixed with the key version, so equal versions would make stored
            // subjects from the two keys impossible to tell apart.
            if (previousKeyVersion.Trim().Equals(keyVersion.Trim(), StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "Current and previous lifecycle HMAC key versions must be different.");
            }
            keys.Add(new LifecycleHmacKey(
                previousKeyVersion.Trim(),
                Encoding.UTF8.GetBytes(previousHmacSecret.Trim())));
        }

        _hmacKeys = keys;
    }

    internal string SubjectFor(string rawId)
    {
        if (string.IsNullOrWhiteSpace(rawId))
        {
            throw new ArgumentException("A subject id is required.", nameof(rawId));
        }

        // Always hashes under the current key and ignores the previous one, unlike
        // ResolveSubjectAsync, which may return a subject stored under the previous key.
        return SubjectFor(rawId.Trim(), _hmacKeys[0]);
    }

    internal async Task AppendAsync(string dbPath, LifecycleEventInput input)
    {
        // Opens its own connection and transaction, so the event insert and its outbox row commit
        // together or not at all.
        await using var connection = ServerDb.Create(dbPath);

        await connection.OpenAsync();
        await using var tx = await connection.BeginTransactionAsync();
        await AppendInTransactionAsync(connection, tx, input);
        await tx.CommitAsync();
    }

    /// <summary>
    /// Callers that pass their own transaction decide when to commit; nothing here commits or rolls
    /// back.
    /// </summary>
    internal async Task AppendInTransactionAsync(
        DbConnection connection,
        DbTransaction transaction,
        LifecycleEventInput input)
    {
        // Normalize throws ArgumentException on any input outside the allowlists, before any
        // database command runs.
        var normalized = Normalize(input);
        var accountSubject = await ResolveSubjectAsync(
            connection,
            transaction,
            normalized.AccountId,
            "account_subject");
        // A blank device id stores NULL for the device subject. BuildIdempotencyKey then uses the
        // account subject as the actor.
        string? deviceSubject = string.IsNullOrWhiteSpace(normalized.DeviceId)
            ? null
            : await ResolveSubjectAsync(
                connection,
                transaction,
                normalized.DeviceId,
                "device_subject");
        // A caller-supplied key wins; otherwise the key is derived so repeated reports of the same
        // event fall into the same bucket.
        var idempotencyKey = normalized.IdempotencyKey ?? BuildIdempotencyKey(
            normalized.EventType,
            accountSubject,
            deviceSubject,
            normalized.OccurredAtUtc);

        await using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        // ON CONFLICT DO NOTHING makes a repeated idempotency key a silent no-op, so the first
        // row's values are kept and later duplicates are dropped.
        insert.CommandText =
            @"INSERT INTO lifecycle_events(
    idempotency_key, event_type, occurred_at_utc, recorded_at_utc,
    account_subject, device_subject, source, platform, client_version,
    traffic_type, outcome, cause, duration_ms)
VALUES(
    @idempotency_key, @event_type, @occurred_at_utc, @recorded_at_utc,
    @account_subject, @device_subject, @source, @platform, @client_version,
    @traffic_type, @outcome, @cause, @duration_ms)
ON CONFLICT(idempotency_key) DO NOTHING;";
        insert.AddParam("@idempotency_key", idempotencyKey);
        insert.AddParam("@event_type", normalized.EventType);
        insert.AddParam(
            "@occurred_at_utc",
            normalized.OccurredAtUtc.UtcDateTime.ToString("O"));
        // Timestamps are stored as round-trip "O" strings of UTC DateTime values. These all share
        // one fixed-length form ending in Z, so the SQL comparisons, MAX and ORDER BY elsewhere in
        // this class give chronological order.
        insert.AddParam("@recorded_at_utc", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
        insert.AddParam("@account_subject", accountSubject);
        insert.AddParam("@device_subject", (object?)deviceSubject ?? DBNull.Value);
        insert.AddParam("@source", normalized.Source);
        insert.AddParam("@platform", normalized.Platform);
        insert.AddParam("@client_version", normalized.ClientVersion);
        insert.AddParam("@traffic_type", normalized.TrafficType);
        insert.AddParam("@outcome", normalized.Outcome);
        insert.AddParam("@cause", (object?)normalized.Cause ?? DBNull.Value);
        insert.AddParam(
            "@duration_ms",
            normalized.DurationMs.HasValue
                ? normalized.DurationMs.Value
                : DBNull.Value);
        await insert.ExecuteNonQueryAsync();

        // The id is read back by idempotency key rather than taken from the insert. This finds
        // both a row just inserted and an existing row whose insert was skipped as a duplicate.
        await using var find = connection.CreateCommand();
        find.Transaction = transaction;
        find.CommandText =
            "SELECT id FROM lifecycle_events WHERE idempotency_key = @idempotency_key LIMIT 1;";
        find.AddParam("@idempotency_key", idempotencyKey);
        var eventId = Convert.ToInt64(await find.ExecuteScalarAsync());

        await using var outbox = connection.CreateCommand();
        outbox.Transaction = transaction;
        // The outbox row is also conflict-ignored, so each event has at most one outbox row. A
        // duplicate append does not reset an existing row's delivery status to pending.
        outbox.CommandText =
            @"INSERT INTO lifecycle_event_outbox(event_id, delivery_status)
VALUES(@event_id, 'pending')
ON CONFLICT(event_id) DO NOTHING;";
        outbox.AddParam("@event_id", eventId);
        await outbox.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns false, and commits a transaction that wrote nothing, when the device id is unknown.
    /// </summary>
    internal async Task<bool> AppendDeviceEventAsync(
        string dbPath,
        string deviceId,
        string eventType,
        DateTimeOffset occurredAtUtc,
        string clientVersion,
        string outcome,
        string? cause = null,
        long? durationMs = null,
        string? idempotencyKey = null)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        var appended = await AppendDeviceEventInTransactionAsync(
            connection,
            transaction,
            deviceId,
            eventType,
            occurredAtUtc,
            clientVersion,
            outcome,
            cause,
            durationMs,
            idempotencyKey);
        await transaction.CommitAsync();
        return appended;
    }

    internal async Task<bool> AppendDeviceEventInTransactionAsync(
        DbConnection connection,
        DbTransaction transaction,
        string deviceId,
        string eventType,
        DateTimeOffset occurredAtUtc,
        string clientVersion,
        string? outcome = null,
        string? cause = null,
        long? durationMs = null,
        string? idempotencyKey = null)
    {
        await using var lookup = connection.CreateCommand();
        lookup.Transaction = transaction;
        // COALESCE makes a device with NULL platform or traffic type report "unknown", which
        // Normalize accepts as platform and then checks against the traffic-type allowlist.
        lookup.CommandText =
            @"SELECT user_id, COALESCE(platform, 'unknown'), COALESCE(traffic_type, 'unknown')
FROM devices
WHERE id = @device_id
LIMIT 1;";
        lookup.AddParam("@device_id", deviceId);
        await using var reader = await lookup.ExecuteReaderAsync();
        // An unknown device writes nothing and returns false, so callers can tell "no such device"
        // apart from a recorded event.
        if (!await reader.ReadAsync())
        {
            return false;
        }

        // The account id comes from the device row, so the caller never supplies it and the event
        // is tied to the device's owning user.
        var accountId = reader.GetString(0);
        var platform = reader.GetString(1);
        var trafficType = reader.GetString(2);
        // The reader is closed before AppendInTransactionAsync issues more commands on the same
        // connection and transaction.
        await reader.CloseAsync();

        await AppendInTransactionAsync(
            connection,
            transaction,
            new LifecycleEventInput(
                eventType,
                accountId,
                deviceId,
                occurredAtUtc,
                "server",
                platform,
                clientVersion,
                trafficType,
                outcome,
                cause,
                durationMs,
                idempotencyKey));
        return true;
    }

    internal async Task MarkPostHogDeliveryAsync(
        string dbPath,
        string idempotencyKey,
        string status,
        DateTimeOffset nowUtc,
        string? failureCode = null,
        DateTimeOffset? nextAttemptAtUtc = null)
    {
        // Only these three statuses are accepted, and they match the literals the UPDATE and
        // ReadPendingOutboxAsync compare against.
        if (status is not ("pending" or "delivered" or "failed"))
        {
            throw new ArgumentException("Unsupported delivery status.", nameof(status));
        }

        // A failure code may be null, but an empty string or one longer than 64 characters is
        // rejected.
        if (failureCode is { Length: > MaxFailureCodeLength or 0 })
        {
            throw new ArgumentException("Failure code is out of bounds.", nameof(failureCode));
        }

        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        // Each call counts as one attempt. next_attempt_at_utc is kept only for "failed" and
        // cleared otherwise. delivered_at_utc is set on "delivered" and otherwise keeps its
        // earlier value. last_failure_code is overwritten every time, so passing null clears it.
        // An idempotency key with no event updates zero rows without any error.
        command.CommandText =
            @"UPDATE lifecycle_event_outbox
SET delivery_status = @status,
    attempt_count = attempt_count + 1,
    attempted_at_utc = @attempted_at_utc,
    next_attempt_at_utc = CASE WHEN @status = 'failed' THEN @next_attempt_at_utc ELSE NULL END,
    delivered_at_utc = CASE WHEN @status = 'delivered' THEN @attempted_at_utc ELSE delivered_at_utc END,
    last_failure_code = @failure_code
WHERE event_id = (SELECT id FROM lifecycle_events WHERE idempotency_key = @idempotency_key);";
        command.AddParam("@status", status);
        command.AddParam("@attempted_at_utc", nowUtc.UtcDateTime.ToString("O"));
        command.AddParam(
            "@next_attempt_at_utc",
            nextAttemptAtUtc.HasValue
                ? nextAttemptAtUtc.Value.UtcDateTime.ToString("O")
                : DBNull.Value);
        command.AddParam("@failure_code", (object?)failureCode ?? DBNull.Value);
        command.AddParam("@idempotency_key", idempotencyKey);
        await command.ExecuteNonQueryAsync();
    }

    internal async Task<IReadOnlyList<LifecycleOutboxItem>> ReadPendingOutboxAsync(
        string dbPath,
        int limit = 100,
        DateTimeOffset? nowUtc = null)
    {
        // Clamping keeps the interpolated LIMIT between 1 and 1000. Since limit is an int, the
        // interpolation can only insert a number.
        limit = Math.Clamp(limit, 1, 1000);
        var items = new List<LifecycleOutboxItem>();
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        // Returns every pending row, plus failed rows whose retry time has arrived. A failed row
        // with no next attempt time is never returned again. Pending rows come first, oldest
        // recorded first. Due failed rows follow in order of their retry time.
        command.CommandText =
            $@"SELECT e.idempotency_key, e.event_type, e.account_subject, e.device_subject,
       e.occurred_at_utc, e.source, e.platform, e.client_version, e.traffic_type,
       e.outcome, e.cause, e.duration_ms, o.delivery_status, o.attempt_count,
       o.attempted_at_utc, o.next_attempt_at_utc, o.delivered_at_utc, o.last_failure_code
FROM lifecycle_event_outbox o
JOIN lifecycle_events e ON e.id = o.event_id
WHERE o.delivery_status = 'pending'
   OR (o.delivery_status = 'failed'
       AND o.next_attempt_at_utc IS NOT NULL
       AND o.next_attempt_at_utc <= @now_utc)
ORDER BY CASE WHEN o.delivery_status = 'pending' THEN 0 ELSE 1 END,
         COALESCE(o.next_attempt_at_utc, e.recorded_at_utc) ASC,
         e.recorded_at_utc ASC
LIMIT {limit};";
        // When no time is given, the current UTC time decides which failed rows are due.
        command.AddParam("@now_utc", (nowUtc ?? DateTimeOffset.UtcNow).UtcDateTime.ToString("O"));
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            items.Add(new LifecycleOutboxItem(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                ParseUtc(reader.GetString(4)),
                reader.GetString(5),
                reader.GetString(6),
                reader.GetString(7),
                reader.GetString(8),
                reader.GetString(9),
                reader.IsDBNull(10) ? null : reader.GetString(10),
                reader.IsDBNull(11) ? null : reader.GetI64(11),
                reader.GetString(12),
                reader.GetI32(13),
                ParseNullableUtc(reader, 14),
                ParseNullableUtc(reader, 15),
                ParseNullableUtc(reader, 16),
                reader.IsDBNull(17) ? null : reader.GetString(17)));
        }

        return items;
    }

    internal async Task<LifecycleReconciliationSnapshot> ReadPostHogReconciliationAsync(
        string dbPath,
        DateTimeOffset nowUtc)
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();

        // With no meta row, coverage is reported as incomplete with no start time.
        DateTimeOffset? coverageStartUtc = null;
        string coverageStatus = "incomplete";
        await using (var metaCommand = connection.CreateCommand())
        {
            metaCommand.CommandText =
                "SELECT coverage_start_utc, coverage_status FROM lifecycle_ledger_meta WHERE id = 1 LIMIT 1;";
            await using var reader = await metaCommand.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                coverageStartUtc = reader.IsDBNull(0)
                    ? null
                    : ParseUtc(reader.GetString(0));
                // Only the exact, case-sensitive value "complete" counts as complete; NULL or any
                // other stored value is reported as "incomplete".
                coverageStatus = reader.IsDBNull(1) ||
                    !string.Equals(reader.GetString(1), "complete", StringComparison.Ordinal)
                    ? "incomplete"
                    : "complete";
            }
        }

        var counts = new Dictionary<string, LifecycleReconciliationEvent>(StringComparer.Ordinal);
        await using (var command = connection.CreateCommand())
        {
            // The LEFT JOIN counts events without an outbox row in COUNT(*) but not in the queued
            // sum. The last column is the latest delivery time, or the latest occurrence time for
            // undelivered events. Only events with traffic type "real" are counted.
            command.CommandText =
                @"SELECT e.event_type,
       COUNT(*),
       SUM(CASE WHEN o.event_id IS NOT NULL THEN 1 ELSE 0 END),
       SUM(CASE WHEN o.delivery_status = 'delivered' THEN 1 ELSE 0 END),
       MAX(COALESCE(o.delivered_at_utc, e.occurred_at_utc))
FROM lifecycle_events e
LEFT JOIN lifecycle_event_outbox o ON o.event_id = e.id
WHERE e.traffic_type = 'real'
GROUP BY e.event_type;";
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var eventType = reader.GetString(0);
                // Event types in the table but not in the allowlist are skipped, so the snapshot
                // only ever lists known types.
                if (!LifecycleEventNames.All.Contains(eventType))
                {
                    continue;
                }

                // A NULL maximum falls back to nowUtc, which gives an age of zero.
                var observedAtUtc = reader.IsDBNull(4)
                    ? nowUtc
                    : ParseUtc(reader.GetString(4));
                var parsedAgeSeconds = (nowUtc - observedAtUtc).TotalSeconds;
                // Age is clamped to 0 through 2,678,400 seconds, which is 31 days. A timestamp in
                // the future therefore reports 0, and anything older than 31 days reports exactly
                // 31 days.
                var ageSeconds = Math.Clamp(parsedAgeSeconds, 0d, 2678400d);
                counts[eventType] = new LifecycleReconciliationEvent(
                    eventType,
                    reader.GetI64(1),
                    reader.IsDBNull(2) ? 0L : reader.GetI64(2),
                    reader.IsDBNull(3) ? 0L : reader.GetI64(3),
                    ageSeconds);
            }
        }

        // Every allowlisted type appears exactly once, in ordinal order, with zero counts and age
        // when no real-traffic rows exist for it.
        var ordered = LifecycleEventNames.All
            .OrderBy(static eventType => eventType, StringComparer.Ordinal)
            .Select(eventType => counts.GetValueOrDefault(eventType) ??
                                 new LifecycleReconciliationEvent(eventType, 0, 0, 0, 0))
            .ToArray();
        return new LifecycleReconciliationSnapshot(
            nowUtc.ToUniversalTime(),
            coverageStartUtc,
            coverageStatus,
            ordered);
    }

    internal async Task<LifecycleRecentEventsSnapshot> ReadRecentEventsAsync(
        string dbPath,
        DateTimeOffset nowUtc,
        int limit = 50,
        int page = 1)
    {
        // Both values are clamped to 1–100, so the largest offset is 99 × 100 = 9,900. The checked
        // multiplication cannot overflow within these ranges.
        limit = Math.Clamp(limit, 1, 100);
        page = Math.Clamp(page, 1, 100);
        var offset = checked((page - 1) * limit);
        var generatedAt = nowUtc.ToUniversalTime();
        // For backends other than Postgres, dbPath is a file. A missing file returns an
        // unavailable snapshot instead of letting the provider open the path.
        if (ServerDb.Backend != DbBackend.Postgres && !File.Exists(dbPath))
        {
            return new LifecycleRecentEventsSnapshot(
                false,
                "metadata_store_missing",
                "unknown",
                "unknown",
                null,
                page,
                limit,
                false,
                null,
                []);
        }

        try
        {
            await using var connection = ServerDb.Create(dbPath);
            await connection.OpenAsync();
            DateTimeOffset? coverageStart = null;
            string coverageStatus = "partial";
            await using (var metaCommand = connection.CreateCommand())
            {
                metaCommand.CommandText =
                    "SELECT coverage_start_utc, coverage_status FROM lifecycle_ledger_meta WHERE id = 1 LIMIT 1;";
                await using var reader = await metaCommand.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    coverageStart = reader.IsDBNull(0)
                        ? null
                        : ParseUtc(reader.GetString(0));
                    // Unlike ReadPostHogReconciliationAsync, the stored coverage status is passed
                    // through as written, with "partial" only when it is NULL.
                    coverageStatus = reader.IsDBNull(1) ? "partial" : reader.GetString(1);
                }
            }

            await using var command = connection.CreateCommand();
            // One extra row is fetched beyond the page size so the method can tell whether another
            // page exists without a separate COUNT query. Newest ids come first.
            command.CommandText = $@"SELECT id, event_type, account_subject, device_subject, occurred_at_utc,
       platform, client_version, traffic_type, outcome
FROM lifecycle_events
ORDER BY id DESC
LIMIT {limit + 1} OFFSET {offset};";
            var items = new List<LifecycleRecentEvent>(limit + 1);
            await using var rowReader = await command.ExecuteReaderAsync();
            while (await rowReader.ReadAsync())
            {
                items.Add(new LifecycleRecentEvent(
                    SupportAlias(rowReader.GetString(2), generatedAt),
                    rowReader.IsDBNull(3) ? null : SupportAlias(rowReader.GetString(3), generatedAt),
                    rowReader.GetString(1),
                    ParseUtc(rowReader.GetString(4)),
                    rowReader.GetString(5),
                    rowReader.GetString(6),
                    rowReader.GetString(7),
                    rowReader.GetString(8)));
            }

            // For example, with limit 50, getting 51 rows means there is a next page. The extra
            // row is dropped and page + 1 is reported.
            var hasMore = items.Count > limit;
            if (hasMore)
            {
                items.RemoveAt(items.Count - 1);
            }

            return new LifecycleRecentEventsSnapshot(
                true,
                null,
                "fresh",
                coverageStatus,
                coverageStart,
                page,
                limit,
                hasMore,
                hasMore ? page + 1 : null,
                items);
        }
        catch (Exception exception)
        {
            // Only the exception type name is sent to telemetry, not its message, and the caller
            // gets an unavailable snapshot instead of the exception.
            Telemetry.CaptureNotice(
                "Lifecycle recent-event query failed: " + exception.GetType().Name,
                "server-metrics",
                ["server-lifecycle-recent-events-failed"]);
            return new LifecycleRecentEventsSnapshot(
                false,
                "recent_events_query_failed",
                "unknown",
                "unknown",
                null,
                page,
                limit,
                false,
                null,
                []);
        }
    }

    internal async Task<LifecycleAggregateSnapshot> GetAggregatesAsync(
        string dbPath,
        DateTimeOffset nowUtc)
    {
        var generatedAtUtc = nowUtc.ToUniversalTime();
        if (ServerDb.Backend != DbBackend.Postgres && !File.Exists(dbPath))
        {
            return Unavailable(generatedAtUtc, "metadata_store_missing");
        }

        try
        {
            await using var connection = ServerDb.Create(dbPath);
            await connection.OpenAsync();
            // The cutoff is 24 hours before generatedAtUtc, in the same "O" UTC string form as
            // stored timestamps, so the string comparisons in the query are chronological.
            var activeCutoff = generatedAtUtc.AddHours(-24).UtcDateTime.ToString("O");
            await using var command = connection.CreateCommand();
            // One row of scalar subqueries, by column: 0 all users, 1 anonymous users, 2 verified
            // users, 3 devices created since the cutoff excluding qa and internal traffic, 4
            // distinct accounts ever with first_sync_success, 5 those with it since the cutoff, 6
            // first-synced accounts with sync_session_active since the cutoff, 7 unrevoked devices
            // seen since the cutoff, 8 total events, 9 latest occurrence, and 10–11 coverage
            // metadata.
            command.CommandText =
                @"SELECT
    (SELECT COUNT(*) FROM users),
    (SELECT COUNT(*) FROM users WHERE identity_kind = 'anonymous'),
    (SELECT COUNT(DISTINCT id) FROM users WHERE email_verified_at_utc IS NOT NULL),
    (SELECT COUNT(*) FROM devices
        WHERE created_at_utc >= @cutoff AND traffic_type NOT IN ('qa', 'internal')),
    (SELECT COUNT(DISTINCT account_subject) FROM lifecycle_events
        WHERE event_type = 'first_sync_success'),
    (SELECT COUNT(DISTINCT account_subject) FROM lifecycle_events
        WHERE event_type = 'first_sync_success'
          AND occurred_at_utc >= @cutoff),
    (SELECT COUNT(DISTINCT active.account_subject)
        FROM lifecycle_events active
        WHERE active.event_type = 'sync_session_active'
          AND active.occurred_at_utc >= @cutoff
          AND EXISTS (
              SELECT 1 FROM lifecycle_events first_sync
              WHERE first_sync.event_type = 'first_sync_success'
                AND first_sync.account_subject = active.account_subject)),
    (SELECT COUNT(*) FROM devices
        WHERE revoked_at_utc IS NULL AND last_seen_utc >= @cutoff),
    (SELECT COUNT(*) FROM lifecycle_events),
    (SELECT MAX(occurred_at_utc) FROM lifecycle_events),
    (SELECT coverage_start_utc FROM lifecycle_ledger_meta WHERE id = 1 LIMIT 1),
    (SELECT coverage_status FROM lifecycle_ledger_meta WHERE id = 1 LIMIT 1);";
            command.AddParam("@cutoff", activeCutoff);
            await using var reader = await command.ExecuteReaderAsync();
            if (!await reader.ReadAsync())
            {
                return Unavailable(generatedAtUtc, "aggregate_query_empty");
            }

            // These three values come from columns 4, 5 and 6, which are ledger counts of distinct
            // account subjects, not counts of rows in the users table.
            var accountsCreated = reader.GetI64(4);
            var accountsFirstSynced = reader.GetI64(5);
            var activeSyncAccounts = reader.GetI64(6);
            var coverageStatus = reader.IsDBNull(11) ? "partial" : reader.GetString(11);
            DateTimeOffset? coverageStart = reader.IsDBNull(10)
                ? null
                : ParseUtc(reader.GetString(10));
            DateTimeOffset? lastLedgerEvent = reader.IsDBNull(9)
                ? null
                : ParseUtc(reader.GetString(9));
            // The three activation figures are reported as null unless column 4 is non-zero or a
            // coverage start is recorded.
            var activationMeasured = accountsCreated > 0 || coverageStart.HasValue;
            return new LifecycleAggregateSnapshot(
                true,
                null,
                generatedAtUtc,
                coverageStart,
                coverageStatus,
                "fresh",
                checked((int)reader.GetI64(0)),
                checked((int)reader.GetI64(1)),
                checked((int)reader.GetI64(2)),
                checked((int)reader.GetI64(3)),
                activationMeasured ? checked((int)accountsCreated) : null,
                activationMeasured ? checked((int)accountsFirstSynced) : null,
                activationMeasured ? checked((int)activeSyncAccounts) : null,
                checked((int)reader.GetI64(7)),
                reader.GetI64(8),
                lastLedgerEvent);
        }
        catch (Exception exception)
        {
            Telemetry.CaptureNotice(
                "Lifecycle aggregate query failed: " + exception.GetType().Name,
                "server-metrics",
                ["server-lifecycle-aggregates-failed"]);
            return Unavailable(generatedAtUtc, "aggregate_query_failed");
        }
    }

    private LifecycleEventInput Normalize(LifecycleEventInput input)
    {
        // The event type is trimmed but not lowercased, so the allowlist match is case-sensitive.
        // Source, traffic type and outcome are lowercased before their checks.
        var eventType = input.EventType?.Trim() ?? string.Empty;
        if (!LifecycleEventNames.All.Contains(eventType))
        {
            throw new ArgumentException("Lifecycle event type is not allowlisted.", nameof(input));
        }

        var source = input.Source?.Trim().ToLowerInvariant() ?? string.Empty;
        if (source is not ("server" or "client" or "backfill" or "test"))
        {
            throw new ArgumentException("Lifecycle event source is not allowlisted.", nameof(input));
        }

        // Blank platform or client version becomes "unknown", and overlong values are cut to 32
        // characters instead of being rejected.
        var platform = Bound(input.Platform, MaxPlatformLength, "unknown");
        var clientVersion = Bound(input.ClientVersion, MaxClientVersionLength, "unknown");
        // A null traffic type becomes "unknown", but it must still be in LifecycleTrafficTypes.All
        // or the event is rejected.
        var trafficType = input.TrafficType?.Trim().ToLowerInvariant() ?? "unknown";
        if (!LifecycleTrafficTypes.All.Contains(trafficType))
        {
            throw new ArgumentException("Lifecycle traffic type is not allowlisted.", nameof(input));
        }

        var outcome = input.Outcome?.Trim().ToLowerInvariant() ?? "unknown";
        if (outcome is not ("success" or "failure" or "unknown"))
        {
            throw new ArgumentException("Lifecycle outcome is not allowlisted.", nameof(input));
        }

        // The cause is truncated to 64 characters before the allowlist check, so a longer value
        // only passes if its first 64 characters are an allowlisted cause.
        var cause = string.IsNullOrWhiteSpace(input.Cause) ? null : Bound(input.Cause, MaxCauseLength, null);
        if (cause is not null && !LifecycleCauses.All.Contains(cause))
        {
            throw new ArgumentException("Lifecycle cause is not allowlisted.", nameof(input));
        }

        // The duration must be between 0 and 86,400,000 ms, which is one day. A null duration
        // passes this pattern.
        if (input.DurationMs is < 0 or > 86400000)
        {
            throw new ArgumentException("Lifecycle duration is out of bounds.", nameof(input));
        }

        var idempotencyKey = input.IdempotencyKey;
        // Length is checked before trimming, so a 256-character key with padding can be rejected
        // even though its trimmed form would fit.
        if (!string.IsNullOrWhiteSpace(idempotencyKey) &&
            idempotencyKey.Length > MaxIdempotencyKeyLength)
        {
            throw new ArgumentException("Lifecycle idempotency key is out of bounds.", nameof(input));
        }

        return input with
        {
            EventType = eventType,
            Source = source,
            Platform = platform,
            ClientVersion = clientVersion,
            TrafficType = trafficType,
            Outcome = outcome,
            Cause = cause,
            IdempotencyKey = string.IsNullOrWhiteSpace(idempotencyKey) ? null : idempotencyKey.Trim(),
            OccurredAtUtc = input.OccurredAtUtc.ToUniversalTime()
        };
    }

    private string BuildIdempotencyKey(
        string eventType,
        string accountSubject,
        string? deviceSubject,
        DateTimeOffset occurredAtUtc)
    {
        // The bucket sets how often an actor can record a type. account_created, email_verified
        // and first_sync_success get one event per actor ever, device_added one per actor,
        // sync_session_active one per UTC day, and any other type one per UTC hour. For example,
        // two sync_session_active reports for the same device on one UTC day produce the same key,
        // so the second is dropped.
        var bucket = eventType switch
        {
            "account_created" or "email_verified" => "account",
            "device_added" => "device",
            "first_sync_success" => "account",
            "sync_session_active" => occurredAtUtc.ToString("yyyy-MM-dd",
                CultureInfo.InvariantCulture),
            _ => occurredAtUtc.ToString("yyyy-MM-dd-HH", CultureInfo.InvariantCulture)
        };
        // When a device subject exists it is the actor, so even account-bucketed types are
        // deduplicated per device instead of per account.
        var actor = deviceSubject ?? accountSubject;
        return $"{eventType}:{actor}:{bucket}";
    }

    /// <summary>
    /// Produces a short alias for support use that changes each calendar month of nowUtc. It is not
    /// reversible without the current key.
    /// </summary>
    private string SupportAlias(string subject, DateTimeOffset nowUtc)
    {
        var month = nowUtc.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        using var hmac = new HMACSHA256(_hmacKeys[0].Secret);
        // The "support-alias:" prefix and the month keep this HMAC input different from the plain
        // raw-id input SubjectFor hashes under the same key.
        var bytes = Encoding.UTF8.GetBytes("support-alias:" + month + ":" + subject);
        var hash = hmac.ComputeHash(bytes);
        var encoded = Convert.ToBase64String(hash)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
        // A 32-byte hash gives 43 base64url characters, so taking the first 16 is always in range.
        // The result looks like the month, a colon, and 16 characters.
        return month + ":" + encoded[..16];
    }

    private async Task<string> ResolveSubjectAsync(
        DbConnection connection,
        DbTransaction transaction,
        string rawId,
        string column)
    {
        // Each candidate is the subject under one configured key, with the current key first.
        var candidates = _hmacKeys
            .Select(key => SubjectFor(rawId.Trim(), key))
            .ToArray();
        // With one key there is nothing to reconcile, so no query is issued.
        if (candidates.Length == 1)
        {
            return candidates[0];
        }

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // During rotation, whichever subject the ledger recorded earliest for this id is reused,
        // so an account keeps one subject across the key change. If neither is found, the
        // current-key subject is used. The column name comes only from this class's callers.
        command.CommandText =
            $"SELECT {column} FROM lifecycle_events WHERE {column} IN (@current, @previous) ORDER BY id LIMIT 1;";
        command.AddParam("@current", candidates[0]);
        command.AddParam("@previous", candidates[1]);
        return (await command.ExecuteScalarAsync()) as string ?? candidates[0];
    }

    /// <summary>
    /// The subject is the key version, a colon, then unpadded base64url HMAC-SHA256 of the UTF-8
    /// id. A 32-byte hash gives 43 characters after the version prefix.
    /// </summary>
    private static string SubjectFor(string rawId, LifecycleHmacKey key)
    {
        using var hmac = new HMACSHA256(key.Secret);
        var bytes = Encoding.UTF8.GetBytes(rawId);
        var hash = hmac.ComputeHash(bytes);
        return key.Version + ":" + Convert.ToBase64String(hash)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private static void ValidateKeyVersion(string keyVersion, string parameterName)
    {
        // Versions must be 1–16 characters of letters, digits, '-' or '_'. Whitespace fails the
        // character check, so the later Trim calls never change a version that passed.
        if (string.IsNullOrWhiteSpace(keyVersion) ||
            keyVersion.Length > 16 ||
            keyVersion.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_'))
        {
            throw new ArgumentException("Lifecycle HMAC key version is invalid.", parameterName);
        }
    }

    /// <summary>
    /// Trims the value and truncates it to maxLength. A blank value returns the fallback, or throws
    /// when no fallback is given.
    /// </summary>
    private static string? Bound(string? value, int maxLength, string? fallback)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return fallback ?? throw new ArgumentException("A bounded value is required.");
        }

        return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength];
    }

    private static DateTimeOffset? ParseNullableUtc(DbDataReader reader, int ordinal)
    {
        return reader.IsDBNull(ordinal) ? null : ParseUtc(reader.GetString(ordinal));
    }

    /// <summary>
    /// Strings without an offset are read as UTC, and the result is always normalized to offset
    /// zero.
    /// </summary>
    private static DateTimeOffset ParseUtc(string value) =>
        DateTimeOffset.Parse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    /// <summary>
    /// Builds the failure snapshot used for a missing store, an empty result and query errors.
    /// Every count is null and both status fields are "unknown".
    /// </summary>
    private static LifecycleAggregateSnapshot Unavailable(
        DateTimeOffset generatedAtUtc,
        string reason) =>
        new(
            false,
            reason,
            generatedAtUtc,
            null,
            "unknown",
            "unknown",
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null);

    /// <summary>
    /// Secret holds the UTF-8 bytes of the trimmed configured secret. Version is the trimmed label
    /// placed before every subject hashed with it.
    /// </summary>
    private sealed record LifecycleHmacKey(string Version, byte[] Secret);
}
