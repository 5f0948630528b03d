/*
 * Admits new manual transfer batches over HTTP, and maps the capability and target-listing
 * endpoints that must come before them. A sender first PUTs its capability, which stamps its
 * device row. Creation then requires that stamp to be under ten minutes old, validates the
 * manifest, and replays any existing batch with the same sender and client batch id. Only after
 * checking the receiver and the storage quota does it insert a "preparing" row inside a
 * transaction. The filter class turns database exceptions thrown during creation into 409 problem
 * responses: engine busy, lock, connection and unique-key failures are marked retryable with a
 * Retry-After header, and their telemetry is limited to one report per ten-minute window.
 */
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Data.Sqlite;
using Npgsql;
using VellaTor.Core.Data;

namespace VellaTor.Server.Transfers;

/// <summary>
/// Retryable database-failure outcome at the manifest-admission boundary.
/// </summary>
internal sealed class ManualTransferBatchDatabaseFailure(
    Action<DbException>? report = null,
    Func<DateTimeOffset>? now = null,
    Action<DbException>? reportDeterministic = null) : IEndpointFilter
{
    /// <summary>
    /// A Postgres error counts as the client batch id race only when its SqlState is unique
    /// violation, its table is manual_transfer_batches and its constraint has exactly this name.
    /// </summary>
    internal const string ClientIdConstraint = "manual_transfer_batches_sender_device_id_client_batch_id_key";
    /// <summary>
    /// SQLite errors carry no constraint name, so the message must contain this column list, and
    /// the match must end the message or be followed by a newline or quote; a comma after it, as in
    /// a longer column list, does not match.
    /// </summary>
    private const string SqliteClientIdColumns =
        "UNIQUE constraint failed: manual_transfer_batches.sender_device_id, " +
        "manual_transfer_batches.client_batch_id";
    /// <summary>
    /// Sent both as the Retry-After header and as retryAfter in the problem body of retryable
    /// failures.
    /// </summary>
    internal const int RetryAfterSeconds = 2;
    /// <summary>
    /// Minimum spacing between retryable-failure reports; failures inside the window are still
    /// answered but not reported.
    /// </summary>
    internal static readonly TimeSpan ReportWindow = TimeSpan.FromMinutes(10);
    /// <summary>
    /// The default retryable reporter sends a notice that carries only the engine code from
    /// DatabaseCode, not the exception itself; a caller may supply another reporter through the
    /// constructor.
    /// </summary>
    private readonly Action<DbException> _report =
        report ?? (exception => Core.Diagnostics.Telemetry.CaptureNotice(
            "Manual batch admission database unavailable (" + DatabaseCode(exception) +
            "); sender may retry the same client batch id.",
            "manual-transfer", "manual-batch-create-database-unavailable"));
    /// <summary>
    /// Clock used only by the report throttle, so the window can be driven without waiting in real
    /// time.
    /// </summary>
    private readonly Func<DateTimeOffset> _now = now ?? (() => DateTimeOffset.UtcNow);
    /// <summary>
    /// Non-retryable failures are captured as errors with the exception attached, and they are
    /// reported every time with no throttle.
    /// </summary>
    private readonly Action<DbException> _reportDeterministic =
        reportDeterministic ?? (exception => Core.Diagnostics.Telemetry.CaptureError(
            "Manual batch admission database failure (" + DatabaseCode(exception) + "); answered terminal 409.",
            exception));
    /// <summary>
    /// Ticks of the last retryable report; long.MinValue means none yet, so the first failure
    /// always reports. Map creates one instance for every request on the endpoint, so this field is
    /// read and swapped with Interlocked.
    /// </summary>
    private long _lastReportTicks = long.MinValue;

    /// <summary>Only this constraint may wait for an owner who drops inside the response round trip.</summary>
    internal static bool IsClientBatchIdUniqueViolation(DbException exception) => exception switch
    {
        PostgresException postgres =>
            postgres.SqlState == PostgresErrorCodes.UniqueViolation &&
            postgres.TableName == "manual_transfer_batches" &&
            postgres.ConstraintName == ClientIdConstraint,
        SqliteException sqlite => sqlite.SqliteErrorCode == 19 && // SQLITE_CONSTRAINT
            sqlite.SqliteExtendedErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT_UNIQUE &&
            sqlite.Message.IndexOf(SqliteClientIdColumns, StringComparison.Ordinal) is var index &&
            index >= 0 &&
            (index + SqliteClientIdColumns.Length == sqlite.Message.Length ||
             sqlite.Message[index + SqliteClientIdColumns.Length] is '\n' or '\r' or '"' or '\''),
        _ => false
    };

    /// <summary>Retryable engine backpressure, lock timeout, cancellation, and connection loss.</summary>
    internal static bool IsRetryable(DbException exception) => exception switch
    {
        PostgresException postgres => postgres.SqlState.StartsWith("08", StringComparison.Ordinal) &&
                postgres.SqlState != PostgresErrorCodes.ProtocolViolation ||
            postgres.SqlState.StartsWith("40", StringComparison.Ordinal) || // serialization/deadlock
            postgres.SqlState.StartsWith("53", StringComparison.Ordinal) || // resource + excess connections
            postgres.SqlState.StartsWith("57P", StringComparison.Ordinal) || // operator intervention
            postgres.SqlState is PostgresErrorCodes.LockNotAvailable or
                PostgresErrorCodes.QueryCanceled or PostgresErrorCodes.UniqueViolation,
        SqliteException sqlite => sqlite.SqliteErrorCode is SQLitePCL.raw.SQLITE_BUSY or SQLitePCL.raw.SQLITE_LOCKED ||
            sqlite.SqliteExtendedErrorCode is SQLitePCL.raw.SQLITE_CONSTRAINT_PRIMARYKEY or SQLitePCL.raw.SQLITE_CONSTRAINT_UNIQUE,
        _ => exception.IsTransient || (exception is NpgsqlException &&
            exception.InnerException is IOException or
                System.Net.Sockets.SocketException or TimeoutException)
    };

    /// <summary>
    /// Forwards the HttpContext and a closure over the rest of the pipeline, so ExecuteAsync can
    /// run without an invocation context.
    /// </summary>
    public ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next) =>
        ExecuteAsync(context.HttpContext, () => next(context));

    /// <summary>
    /// Only DbException is caught; anything else propagates. Retryable means: for Postgres,
    /// SqlState classes 08 (except protocol violation), 40, 53 and 57P, plus lock-not-available,
    /// query-canceled and every unique violation; for SQLite, busy, locked, and primary-key or
    /// unique constraint failures; otherwise the provider's IsTransient, or an Npgsql exception
    /// wrapping an I/O, socket or timeout error.
    /// </summary>
    internal async ValueTask<object?> ExecuteAsync(HttpContext context, Func<ValueTask<object?>> next)
    {
        try
        {
            // The await must stay inside the try: returning the ValueTask unawaited would let a
            // faulted database call escape both catch blocks.
            return await next();
        }
        catch (DbException exception) when (IsRetryable(exception))
        {
            context.Response.Headers.Add("Retry-After", RetryAfterSeconds.ToString());
            // Report at most once per window; concurrent failures share one capture.
            var nowTicks = _now().UtcTicks;
            // Takes a snapshot of the last report, then claims the slot only if the window has
            // passed and CompareExchange still sees that snapshot, so concurrent failures that
            // lose the swap skip reporting. Example: last report at 12:00, a failure at 12:09
            // skips, one at 12:10 reports and moves the mark to 12:10; a clock reading before the
            // mark gives a negative difference and also skips.
            var lastTicks = Interlocked.Read(ref _lastReportTicks);
            if ((lastTicks == long.MinValue || nowTicks - lastTicks >= ReportWindow.Ticks) &&
                Interlocked.CompareExchange(ref _lastReportTicks, nowTicks, lastTicks) == lastTicks)
            {
                _report(exception);
            }
            // Both outcomes answer 409, so clients tell them apart by reasonCode and retryable. A
            // unique-key race on the client batch id lands here, and once the other insert has
            // committed, the retry is answered by the replay lookup.
            return Results.Problem(
                "Manual transfer batch storage is busy.",
                statusCode: StatusCodes.Status409Conflict,
                title: "Manual transfer batch admission conflict",
                extensions: new Dictionary<string, object?>
                {
                    ["reasonCode"] = "manual_batch_admission_conflict",
                    ["retryable"] = true,
                    ["retryAfter"] = RetryAfterSeconds
                });
        }
        catch (DbException exception)
        {
            // Covers any database error not classed as retryable, for example a foreign-key or
            // check violation; the client is told not to retry.
            _reportDeterministic(exception);
            return Results.Problem(
                "Manual transfer batch storage rejected the request.",
                statusCode: StatusCodes.Status409Conflict,
                title: "Manual transfer batch admission failed",
                extensions: new Dictionary<string, object?>
                {
                    ["reasonCode"] = "manual_batch_admission_failed",
                    ["retryable"] = false
                });
        }
    }

    /// <summary>
    /// Engine tag for telemetry text, for example "postgres:40001" for a serialization failure, or
    /// "sqlite:" followed by the extended code; other providers give only the exception type name.
    /// </summary>
    private static string DatabaseCode(DbException exception) => exception switch
    {
        PostgresException postgres => "postgres:" + postgres.SqlState,
        SqliteException sqlite => $"sqlite:{sqlite.SqliteExtendedErrorCode}",
        _ => exception.GetType().Name
    };
}

internal static class ManualTransferBatchEndpoints
{
    /// <summary>
    /// A batch holds between 2 and 100 items inclusive; TryNormalizeManifest rejects counts outside
    /// that range.
    /// </summary>
    internal const int MinItems = 2;
    internal const int MaxItems = 100;
    /// <summary>
    /// Cap on the summed item sizes, 5 × 1,073,741,824 bytes; each item is also bounded separately
    /// by the configured MaxUploadBytes.
    /// </summary>
    internal const long MaxBatchBytes = 5_368_709_120;
    /// <summary>
    /// How long one capability PUT keeps the sender eligible to create batches, as checked by
    /// HasCurrentCapabilityAsync.
    /// </summary>
    private static readonly TimeSpan CapabilityTtl = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Creation sets both reserved_until_utc and expires_at_utc to now plus this lifetime.
    /// </summary>
    internal static readonly TimeSpan PreparingBatchLifetime = TimeSpan.FromHours(24);

    internal static void Map(WebApplication app, ManualTransferEndpoints.Dependencies dependencies)
    {
        // The sender must call this within CapabilityTtl before each creation. It sets the batch
        // flag and refreshes both timestamps, and it answers 404 when no unrevoked row matches
        // both the device and the user.
        app.MapPut("/manual-transfer-batches/capability", async (HttpRequest request) =>
        {
            var (session, failure) = await dependencies.RequireBearerSessionAsync(request, dependencies.metadataDbPath);
            if (failure is not null) return failure;
            await using var connection = ServerDb.Create(dependencies.metadataDbPath);
            await connection.OpenAsync();
            // A null transaction runs the current-device check directly on this connection.
            await ManualTransferE2eEndpoints.RequireCurrentDeviceAsync(
                connection, null, request, session!, request.HttpContext.RequestAborted);
            var update = connection.CreateCommand();
            update.CommandText = """
                UPDATE devices
                SET manual_transfer_batch_supported = 1,
                    manual_transfer_batch_seen_at_utc = @now,
                    last_seen_utc = @now
                WHERE id = @device_id AND user_id = @user_id AND revoked_at_utc IS NULL;
                """;
            // UTC strings in round-trip "O" format have a fixed width, so the later >= comparison
            // against CapabilityCutoff orders them correctly as text.
            update.AddParam("@now", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
            update.AddParam("@device_id", session!.DeviceId);
            update.AddParam("@user_id", session.UserId);
            var updated = await update.ExecuteNonQueryAsync(request.HttpContext.RequestAborted);
            // The limits are echoed back so the client can size a batch before posting it.
            return updated == 1
                ? Results.Ok(new
                {
                    protocol = "manual-transfer-batch-v1",
                    maxItems = MaxItems,
                    maxUploadBytes = dependencies.options.MaxUploadBytes,
                    maxBatchBytes = MaxBatchBytes
                })
                : Results.NotFound(new { reasonCode = "device_not_found" });
        });

        // Lists the caller's other unrevoked devices, most recently seen first; the calling device
        // is excluded.
        app.MapGet("/manual-transfer-batches/targets", async (HttpRequest request) =>
        {
            var (session, failure) = await dependencies.RequireBearerSessionAsync(request, dependencies.metadataDbPath);
            if (failure is not null) return failure;
            await using var connection = ServerDb.Create(dependencies.metadataDbPath);
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            command.CommandText = """
                SELECT id, name, platform, last_seen_utc, manual_transfer_batch_supported
                FROM devices
                WHERE user_id = @user_id AND revoked_at_utc IS NULL AND id <> @device_id
                ORDER BY last_seen_utc DESC;
                """;
            command.AddParam("@user_id", session!.UserId);
            command.AddParam("@device_id", session.DeviceId);
            var targets = new List<object>();
            await using var reader = await command.ExecuteReaderAsync(request.HttpContext.RequestAborted);
            while (await reader.ReadAsync(request.HttpContext.RequestAborted))
            {
                // batchModes names the protocol only when the flag is nonzero; unlike the sender's
                // capability check, this listing applies no freshness cutoff.
                targets.Add(new
                {
                    id = reader.GetString(0),
                    name = reader.GetString(1),
                    platform = reader.GetString(2),
                    lastSeenAtUtc = reader.GetString(3),
                    batchModes = reader.GetI64(4) != 0 ? new[] { "manual-transfer-batch-v1" } : Array.Empty<string>(),
                    maxItems = MaxItems,
                    maxUploadBytes = dependencies.options.MaxUploadBytes,
                    maxBatchBytes = MaxBatchBytes
                });
            }
            return Results.Json(new { targets });
        });

        // The database-failure filter wraps this handler, so any DbException from the replay
        // lookup through the commit becomes a 409 problem.
        app.MapPost("/manual-transfer-batches", async (HttpRequest request, ManualTransferBatchCreateRequest payload) =>
        {
            var (session, failure) = await dependencies.RequireBearerSessionAsync(request, dependencies.metadataDbPath);
            if (failure is not null) return failure;
            // Each id goes through NormalizeId with a limit of 128, and any null result is
            // rejected; only the sender id must also pass IsSafeId.
            var senderDeviceId = ManualTransferBatchProtocol.NormalizeId(payload.SenderDeviceId, 128);
            var clientBatchId = ManualTransferBatchProtocol.NormalizeId(payload.ClientBatchId, 128);
            var idempotencyKey = ManualTransferBatchProtocol.NormalizeId(payload.IdempotencyKey, 128);
            if (senderDeviceId is null || clientBatchId is null || idempotencyKey is null || !IsSafeId(senderDeviceId))
                return Results.BadRequest(new { reasonCode = "invalid_batch_request" });
            // The sender in the body must be the session's own device; the comparison is ordinal,
            // so a difference in case fails.
            if (!string.Equals(senderDeviceId, session!.DeviceId, StringComparison.Ordinal))
                return DeviceMismatch(senderDeviceId);
            // Every manifest failure, whether malformed or oversized, gets the same 413 response.
            if (!TryNormalizeManifest(payload, dependencies.options.MaxUploadBytes, out var manifest, out var totalSize))
            {
                return Results.Problem("The complete encrypted batch envelope is invalid or exceeds a configured item, batch, size, or expiry limit.",
                    statusCode: StatusCodes.Status413PayloadTooLarge, title: "Manual transfer batch limit exceeded",
                    extensions: new Dictionary<string, object?> { ["reasonCode"] = "manual_batch_limit_exceeded" });
            }
            // The manifest is already sorted by index and normalized, so a retry that reorders
            // items, prefixes file names with directories or changes hash case produces the same
            // hash.
            var manifestJson = JsonSerializer.Serialize(manifest);
            var itemsHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(manifestJson))).ToLowerInvariant();
            var now = DateTimeOffset.UtcNow;
            await using var connection = ServerDb.Create(dependencies.metadataDbPath);
            await connection.OpenAsync();
            // Capability is checked before the replay lookup, so even an idempotent retry fails
            // once the sender's stamp is more than ten minutes old.
            if (!await HasCurrentCapabilityAsync(connection, session.UserId, session.DeviceId,
                request.HttpContext.RequestAborted))
                return Results.Conflict(new { reasonCode = "manual_batch_unsupported", capabilityRequired = true });
            var queryCommand = connection.CreateCommand();
            queryCommand.CommandText = ManualTransferBatchQueryEndpoints.BatchByClientSql;
            queryCommand.AddParam("@sender_device_id", senderDeviceId);
            queryCommand.AddParam("@client_batch_id", clientBatchId);
            // Looks up an existing batch by sender and client batch id; the reader is disposed
            // before any other command runs on this connection.
            DbDataReader reader = await queryCommand.ExecuteReaderAsync(request.HttpContext.RequestAborted);
            await using (reader)
            {
                if (await reader.ReadAsync(request.HttpContext.RequestAborted))
                {
                    var existing = Read(reader);
                    // A replay requires the same receiver (the stored resolved id against the
                    // trimmed payload id), items hash and manifest entries; the idempotency key is
                    // not compared. Any mismatch gives batch_id_reused along with the stored
                    // batch.
                    var sameRequest = string.Equals(existing.SenderDeviceId, senderDeviceId, StringComparison.Ordinal) &&
                        string.Equals(existing.ReceiverDeviceId, payload.ReceiverDeviceId?.Trim(), StringComparison.Ordinal) &&
                        string.Equals(existing.ItemsHash, itemsHash, StringComparison.OrdinalIgnoreCase) &&
                        ManifestMatches(existing.ManifestJson, manifest);
                    return sameRequest
                        ? Results.Ok(existing)
                        : Results.Conflict(new { reasonCode = "batch_id_reused", batch = existing });
                }
            }
            // A receiver that can't be resolved, or that resolves to the sender itself, gives
            // receiver_unavailable.
            var receiver = await dependencies.ResolveUserDeviceAsync(metadataDbPath: dependencies.metadataDbPath,
                userId: session.UserId, deviceId: payload.ReceiverDeviceId, nowUtc: now, cancellationToken: request.HttpContext.RequestAborted);
            if (receiver is null || string.Equals(receiver.Id, senderDeviceId, StringComparison.Ordinal))
                return Results.Conflict(new { reasonCode = "receiver_unavailable" });
            if (!receiver.ManualTransferBatchSupported)
                return Results.Conflict(new { reasonCode = "manual_batch_receiver_unsupported", capabilityRequired = true });
            var remaining = dependencies.GetRemainingStorageBytes(dependencies.metadataDbPath, session.UserId);
            // Compares the whole manifest size with the remaining account storage: 3 GB remaining
            // against a 4 GB batch gives quota_exceeded.
            if (remaining < totalSize)
            {
                return Results.Problem("There is not enough account storage available.",
                    statusCode: StatusCodes.Status413PayloadTooLarge, title: "Monthly quota exceeded",
                    extensions: new Dictionary<string, object?> { ["reasonCode"] = "quota_exceeded" });
            }

            // The transaction covers only the insert; a concurrent creation with the same client
            // batch id fails on the unique key, and the filter answers it as retryable.
            await using var transaction = await connection.BeginTransactionAsync(request.HttpContext.RequestAborted);
            // The returned record mirrors the inserted row: status preparing, no commit time yet,
            // and expiry 24 hours after now.
            var record = new ManualTransferBatchRecord(Id: Guid.NewGuid().ToString("n"), SenderDeviceId: senderDeviceId,
                ReceiverDeviceId: receiver.Id, ClientBatchId: clientBatchId, ItemCount: manifest.Count, ManifestJson: manifestJson, ItemsHash: itemsHash,
                CommittedAtUtc: null!, CreatedAtUtc: now.UtcDateTime.ToString("O"), Status: "preparing", ExpiresAtUtc: now.Add(PreparingBatchLifetime).UtcDateTime.ToString("O"));
            await using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = """
                INSERT INTO manual_transfer_batches(
                    id, sender_device_id, receiver_device_id, client_batch_id, item_count, manifest_json, items_hash,
                    idempotency_key, total_size_bytes, status, created_at_utc, updated_at_utc, sender_last_seen_utc,
                    reserved_until_utc, user_id, expires_at_utc)
                VALUES (@id, @sender_device_id, @receiver_device_id, @client_batch_id, @item_count, @manifest_json, @items_hash,
                        @idempotency_key, @total_size, 'preparing', @now, @now, @now,
                        @reserved_until, @user_id, @reserved_until);
                """;
            insert.AddParam("@id", record.BatchId);
            insert.AddParam("@sender_device_id", senderDeviceId);
            insert.AddParam("@receiver_device_id", receiver.Id);
            insert.AddParam("@client_batch_id", clientBatchId);
            insert.AddParam("@item_count", manifest.Count);
            insert.AddParam("@manifest_json", manifestJson);
            insert.AddParam("@items_hash", itemsHash);
            insert.AddParam("@idempotency_key", idempotencyKey);
            insert.AddParam("@total_size", totalSize);
            insert.AddParam("@user_id", session.UserId);
            insert.AddParam("@now", record.CreatedAtUtc);
            // The same value is bound to both reserved_until_utc and expires_at_utc.
            insert.AddParam("@reserved_until", now.Add(PreparingBatchLifetime).UtcDateTime.ToString("O"));
            await insert.ExecuteNonQueryAsync(request.HttpContext.RequestAborted);
            // If the request aborts before this, disposing the uncommitted transaction rolls the
            // insert back.
            await transaction.CommitAsync(request.HttpContext.RequestAborted);
            return Results.Ok(record);
        }).AddEndpointFilter(new ManualTransferBatchDatabaseFailure());

        // The remaining batch endpoints are registered after creation and use the same
        // dependencies.
        ManualTransferBatchQueryEndpoints.Map(app, dependencies);
        ManualTransferBatchItemEndpoints.Map(app, dependencies);
        ManualTransferBatchLifecycleEndpoints.Map(app, dependencies);
    }

    /// <summary>
    /// Release the transaction before rendering a retryable staged-cap
    /// challenge, so no lock crosses the response boundary.
    /// </summary>
    internal static async Task<IResult> ReplyGlobalCapAfterRollbackAsync(
        DbTransaction transaction, ManualTransferEndpoints.GlobalStagedCapBackpressureHandler response,
        long requestedBytes, CancellationToken ct)
    {
        // The handler is called only after the rollback completes; if the rollback throws, no
        // response is built.
        await transaction.RollbackAsync(ct);
        return response(requestedBytes);
    }

    /// <summary>
    /// Accepts 1 to 128 letters, digits, '-' and '_'; char.IsLetterOrDigit also admits non-ASCII
    /// letters such as "é".
    /// </summary>
    internal static bool IsSafeId(string value) => value.Length is > 0 and <= 128 &&
        value.All(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_');
    /// <summary>
    /// Example: at 12:06 UTC the cutoff is 11:56, so a capability stamped at 11:55 is stale.
    /// </summary>
    private static string CapabilityCutoff() => (DateTimeOffset.UtcNow - CapabilityTtl).UtcDateTime.ToString("O");

    /// <summary>Bounded, refreshable positive sender capability read.</summary>
    internal static async Task<bool> HasCurrentCapabilityAsync(
        DbConnection connection, string userId, string deviceId, CancellationToken cancellationToken)
    {
        // The count must be exactly one: the row must be unrevoked, flagged, and stamped at or
        // after the cutoff; zero gives false.
        var command = connection.CreateCommand();
        command.CommandText = """
            SELECT COUNT(*) FROM devices
            WHERE id = @device_id AND user_id = @user_id AND revoked_at_utc IS NULL
              AND manual_transfer_batch_supported = 1
              AND manual_transfer_batch_seen_at_utc >= @capability_cutoff;
            """;
        command.AddParam("@device_id", deviceId);
        command.AddParam("@user_id", userId);
        command.AddParam("@capability_cutoff", CapabilityCutoff());
        var count = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt64(count) == 1;
    }

    /// <summary>
    /// Validates the posted items, orders them into the manifest and sums their sizes; on any
    /// failure it returns false with an empty manifest.
    /// </summary>
    internal static bool TryNormalizeManifest(
        ManualTransferBatchCreateRequest payload, long maxUploadBytes,
        out IReadOnlyList<ManualTransferBatchManifestItem> manifest, out long totalSizeBytes)
    {
        manifest = [];
        totalSizeBytes = 0;
        // The declared ItemCount must equal the length of the list.
        if (payload.Items == null || payload.Items.Count != payload.ItemCount) return false;
        if (payload.ItemCount < MinItems || payload.ItemCount > MaxItems) return false;
        var expected = payload.ItemCount;
        var parsed = new List<ManualTransferBatchManifestItem>(expected);
        try
        {
            // Sorting by Index and then requiring Index == parsed.Count forces indexes 0..n-1,
            // each exactly once: indexes 0,2 fail at the second item, and so do duplicates 0,0.
            foreach (var item in payload.Items.OrderBy(item => item.Index))
            {
                // Path.GetFileName drops any directory part, so "a/b.txt" becomes "b.txt"; a path
                // ending in a separator becomes empty and is rejected.
                var fileName = Path.GetFileName(item.FileName ?? string.Empty).Trim();
                // After trimming and lowercasing, the content hash must be exactly 64 hex
                // characters.
                var contentHash = (item.ContentHash ?? string.Empty).Trim().ToLowerInvariant();
                if (item.E2e == null || item.Index != parsed.Count || string.IsNullOrWhiteSpace(fileName) ||
                    item.SizeBytes <= 0 || item.SizeBytes > maxUploadBytes ||
                    contentHash.Length != 64 || contentHash.Any(ch => !Uri.IsHexDigit(ch)))
                {
                    return false;
                }
                // Checked addition sends overflow into the catch. Example, with an upload limit
                // that admits each item: items of 2,000,000,000 bytes reach 4e9 after two, and the
                // third brings the total to 6e9, above the cap, so the manifest fails.
                totalSizeBytes = checked(totalSizeBytes + item.SizeBytes);
                if (totalSizeBytes > MaxBatchBytes) return false;
                parsed.Add(new ManualTransferBatchManifestItem(
                    item.Index, fileName, item.SizeBytes, contentHash, item.E2e, item.E2e.Digest()));
            }
        }
        catch (OverflowException) { return false; }
        manifest = parsed;
        return true;
    }

    internal static bool ManifestMatches(string storedJson, IReadOnlyList<ManualTransferBatchManifestItem> expected)
    {
        // Stored entries are compared with the expected ones pairwise, in order; null JSON or a
        // different count gives false.
        var actual = JsonSerializer.Deserialize<List<ManualTransferBatchManifestItem>>(storedJson);
        return actual != null && actual.Count == expected.Count && actual.Zip(expected).All(pair =>
            pair.First.Index == pair.Second.Index && pair.First.FileName == pair.Second.FileName &&
            pair.First.SizeBytes == pair.Second.SizeBytes && pair.First.ContentHash == pair.Second.ContentHash &&
            pair.First.EnvelopeDigest == pair.Second.EnvelopeDigest);
    }

    /// <summary>
    /// Maps columns by position into the record's constructor: columns 0 to 8 are required, column
    /// 7 may be null, and columns 9 and 10 are read only when the query returns more than ten
    /// columns.
    /// </summary>
    internal static ManualTransferBatchRecord Read(DbDataReader reader) => new(
        reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
        reader.GetI32(4), reader.GetString(5), reader.GetString(6),
        reader.IsDBNull(7) ? null : reader.GetString(7), reader.GetString(8),
        reader.FieldCount > 10 ? reader.GetString(9) : null, reader.FieldCount > 10 && !reader.IsDBNull(10) ? reader.GetString(10) : null);

    /// <summary>
    /// The 403 problem carries the rejected device id in its extensions.
    /// </summary>
    internal static IResult DeviceMismatch(string deviceId) => Results.Problem(
        "The device must match the authenticated bearer session.", statusCode: 403,
        title: "Device session mismatch",
        extensions: new Dictionary<string, object?> { ["reasonCode"] = "device_session_mismatch", ["deviceId"] = deviceId });
}
