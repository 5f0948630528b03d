/*
 * Handles the relay's accounting and bookkeeping around staged blobs: quota byte totals and upload
 * statistics read from the server database, HTTP results for share-link finalization, cleanup of
 * payload blobs in blob storage, and device acknowledgement of staged blobs. Most database helpers
 * open their own connection through ServerDb.Create and return zero-valued results when the
 * database file does not exist yet. Named payload cleanup first asks the reservation store for
 * permission, then deletes the blob and checks it is gone, and releases the reservation only after
 * that check. Acknowledgement records each device's ack, marks a staged row acked only once every
 * required device has acked, and records completion only after the transaction commits.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Data.Common;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using System.Web;
using Npgsql;
using VellaTor.Core.Crypto;
using VellaTor.Core.Data;
using VellaTor.Core.Email;
using VellaTor.Core.Logging;
using VellaTor.Core.Storage;
using VellaTor.Core.Sync;
using VellaTor.Server;
using VellaTor.Server.Transfers;

internal partial class Program
{
    /// <summary>
    /// Sums every payload byte the relay still holds for quota accounting,
    /// including pending deletions and open upload sessions.
    /// </summary>
    internal static long CalculateOperationalStoredBytes(
        string dbPath,
        long? contactRetainedBytes)
    {
        // A missing database file means nothing has been recorded yet, so quota usage is reported
        // as zero without opening a connection.
        if (!DatabaseFileExists(dbPath))
        {
            return 0;
        }

        using var connection = ServerDb.Create(dbPath);
        connection.Open();
        using var command = connection.CreateCommand();
        // Each COALESCE term is a separate category of retained bytes, so an empty table adds 0
        // instead of making the total NULL. physical_staged groups by stored file name, so several
        // staged rows that share one file count once, and the largest package payload size wins
        // over the row size. For example, two rows for one file with size 100 and a package object
        // of 120 add 120. Rows for sidecars, share links, manual transfers and clipboard offers
        // are skipped while an unfinished deletion receipt exists, because the receipt terms count
        // those bytes instead. A preparing batch adds only its declared total minus its items: 500
        // declared and 300 in items adds 200, and items above the total add 0. Open upload
        // sessions are skipped while an active, finalizing or cleanup_pending reservation exists
        // for the same operation.
        command.CommandText =
"""
WITH physical_staged AS (
    SELECT sb.stored_file_name,
           COALESCE(MAX(po.payload_size_bytes), MAX(sb.size_bytes)) AS physical_bytes
    FROM staged_blobs sb
    LEFT JOIN sync_package_objects po ON po.stored_file_name = sb.stored_file_name
    WHERE sb.status = 'staged' OR
          (sb.status IN ('acked', 'expired') AND sb.blob_deleted_at_utc IS NULL)
    GROUP BY sb.stored_file_name
)
SELECT
    COALESCE((SELECT SUM(physical_bytes) FROM physical_staged), 0)
    + COALESCE((
        SELECT SUM(size_bytes)
        FROM staged_blob_physical_sidecars
        WHERE deleted_at_utc IS NULL
          AND NOT EXISTS (
              SELECT 1 FROM relay_payload_deletion_receipts receipt
              WHERE receipt.stored_file_name=staged_blob_physical_sidecars.blob_name
                AND receipt.completed_at_utc IS NULL
          )
    ), 0)
    + COALESCE((
        SELECT SUM(size_bytes)
        FROM share_links
        WHERE NOT EXISTS (
            SELECT 1 FROM relay_payload_deletion_receipts receipt
            WHERE receipt.stored_file_name=share_links.stored_file_name
              AND receipt.completed_at_utc IS NULL
        )
    ), 0)
    + COALESCE((
        SELECT SUM(size_bytes)
        FROM share_link_finalizations
        WHERE route = 'direct' AND status = 'prepared'
    ), 0)
    + COALESCE((
        SELECT SUM(size_bytes)
        FROM manual_transfers
        WHERE status = 'pending'
          AND NOT EXISTS (
              SELECT 1 FROM relay_payload_deletion_receipts receipt
              WHERE receipt.stored_file_name=manual_transfers.stored_file_name
                AND receipt.completed_at_utc IS NULL
          )
    ), 0)
    + COALESCE((
        SELECT SUM(
            CASE
                WHEN b.total_size_bytes > COALESCE((
                    SELECT SUM(item.size_bytes)
                    FROM manual_transfers item
                    WHERE item.batch_id = b.id
                ), 0)
                THEN b.total_size_bytes - COALESCE((
                    SELECT SUM(item.size_bytes)
                    FROM manual_transfers item
                    WHERE item.batch_id = b.id
                ), 0)
                ELSE 0
            END)
        FROM manual_transfer_batches b
        WHERE b.status = 'preparing'
    ), 0)
    + COALESCE((
        SELECT SUM(size_bytes)
        FROM relay_payload_deletion_receipts
        WHERE completed_at_utc IS NULL
    ), 0)
    + COALESCE((
        SELECT SUM(offer.ciphertext_length)
        FROM contact_clipboard_offers offer
        WHERE offer.payload_deleted_at_utc IS NULL
          AND (offer.blob_name IS NOT NULL OR offer.state = 'staging')
          AND NOT EXISTS (
              SELECT 1 FROM contact_clipboard_offer_deletions deletion
              WHERE deletion.relay_domain = offer.relay_domain
                AND deletion.offer_id = offer.offer_id
                AND deletion.blob_name = offer.blob_name
                AND deletion.completed_at_utc IS NULL
          )
    ), 0)
    + COALESCE((
        SELECT SUM(ciphertext_length)
        FROM contact_clipboard_offer_deletions
        WHERE completed_at_utc IS NULL
    ), 0)
    + COALESCE((
        SELECT SUM(us.size_bytes)
        FROM upload_sessions us
        WHERE us.state = 'open'
          AND NOT EXISTS (
              SELECT 1 FROM durable_upload_reservations r
              WHERE r.scope = 'sync-upload-session'
                AND r.operation_id = us.operation_id
                AND r.status IN ('active', 'finalizing', 'cleanup_pending')
          )
    ), 0);
""";

        // The query returns one aggregate row with one column. The COALESCE wrappers keep it
        // non-null, so the conversion always has a number to work with.
        long syncBytes = Convert.ToInt64(command.ExecuteScalar());
        // A caller that already knows the contact retained bytes can pass them in. Passing null
        // triggers a separate lookup against the same database path.
        long contactBytes = contactRetainedBytes ??
            ManualContactBatchMaintenance.GetRetainedBytes(dbPath);
        return AddStoredBytes(syncBytes, contactBytes);
    }

    /// <summary>
    /// Sums the stored lengths of blobs that are still staged and present in
    /// blob storage.
    /// </summary>
    internal static async Task<long> CalculateRetainedSyncBytesAsync(
        string dbPath,
        IBlobStorage blobStorage)
    {
        if (!DatabaseFileExists(dbPath))
        {
            return 0;
        }

        // Sizes come from the storage listing, not the database, so only bytes actually present in
        // storage are counted.
        var descriptors = await blobStorage.ListAsync();
        // ToDictionary throws if the listing repeats a blob name. Ordinal comparison keeps names
        // that differ only in case as separate entries.
        var descriptorSizes = descriptors.ToDictionary(
            x => x.BlobName,
            x => x.LengthBytes,
            StringComparer.Ordinal);

        using var connection = ServerDb.Create(dbPath);
        connection.Open();
        using var command = connection.CreateCommand();
        // DISTINCT keeps a stored file that several staged rows share from being counted more than
        // once.
        command.CommandText =
"""
SELECT DISTINCT stored_file_name
FROM staged_blobs
WHERE status = 'staged';
""";

        using var reader = command.ExecuteReader();
        long retained = 0;
        while (reader.Read())
        {
            string storedFileName = reader.GetString(0);
            // A staged row whose blob is absent from the listing adds nothing, so database rows
            // without storage behind them do not inflate the total.
            if (descriptorSizes.TryGetValue(storedFileName, out var length))
            {
                retained += length;
            }
        }

        return retained;
    }

    internal static Microsoft.AspNetCore.Http.IResult ToFinalizationResult(
        ShareLinkFinalizationResult result,
        bool emailSent)
    {
        // Builds the 200 response for a finished finalization. downloadCount is fixed at 0 for the
        // new link, and both timestamps are converted to UTC and written in the round-trip "O"
        // format.
        return Results.Ok(new
        {
            id = result.Id,
            token = result.Token,
            originalFileName = result.OriginalFileName,
            fileSizeBytes = result.SizeBytes,
            contentHash = result.ContentHash,
            encryptionVersion = result.EncryptionVersion,
            maxDownloads = result.MaxDownloads,
            downloadCount = 0,
            recipientEmail = result.RecipientEmail,
            emailSent,
            createdAtUtc = result.CreatedAtUtc.UtcDateTime.ToString("O"),
            expiresAtUtc = result.ExpiresAtUtc.UtcDateTime.ToString("O")
        });
    }

    internal static Microsoft.AspNetCore.Http.IResult ToFinalizationFailure(
        ShareLinkFinalizationDisposition disposition)
    {
        // Any disposition not named here, including values added later, falls through to the 503
        // cleanup-pending response.
        return disposition switch
        {
            ShareLinkFinalizationDisposition.AccountUnavailable =>
                Results.Unauthorized(),
            ShareLinkFinalizationDisposition.Conflict =>
                Results.Conflict(new
                {
                    writeState = "idempotency_conflict",
                    message = "The idempotency key was already used for a different share link."
                }),
            ShareLinkFinalizationDisposition.InProgress =>
                Results.Json(new
                {
                    writeState = "finalization_in_progress",
                    message = "The same share link is still being finalized. Retry shortly."
                }, statusCode: StatusCodes.Status409Conflict),
            _ => Results.Json(new
            {
                writeState = "finalization_cleanup_pending",
                message = "A previous attempt is being cleaned up. Retry shortly."
            }, statusCode: StatusCodes.Status503ServiceUnavailable)
        };
    }

    internal static bool IsTransientObjectStoreFailure(HttpRequestException exception)
    {
        // A null status code means no HTTP response arrived, for example on a connection failure,
        // and that counts as transient. Other 4xx codes, such as 404 or 403, are not retried.
        return exception.StatusCode is
            null or
            HttpStatusCode.RequestTimeout or
            HttpStatusCode.TooManyRequests or
            HttpStatusCode.InternalServerError or
            HttpStatusCode.BadGateway or
            HttpStatusCode.ServiceUnavailable or
            HttpStatusCode.GatewayTimeout;
    }

    internal static Microsoft.AspNetCore.Http.IResult TransientBlobStorageResult(
        Microsoft.AspNetCore.Http.HttpRequest request,
        string message)
    {
        // The header is written straight onto the response before the result runs, so clients are
        // told to wait two seconds before retrying.
        request.HttpContext.Response.Headers["Retry-After"] = "2";
        return Results.Json(new
        {
            code = "server_busy",
            status = "blob_storage_unavailable",
            message
        }, statusCode: StatusCodes.Status503ServiceUnavailable);
    }

    /// <summary>
    /// Returns true only when a delete followed by an existence check shows the blob is gone.
    /// Failures are logged and returned as false instead of thrown, so callers on an error path can
    /// keep handling their original failure.
    /// </summary>
    internal static async Task<bool> TryRollbackStagedBlobAsync(
        IBlobStorage blobStorage,
        string storedFileName,
        ILogger logger,
        string relativePath,
        string reason)
    {
        try
        {
            await blobStorage.DeleteIfExistsAsync(storedFileName);
            // Storage is checked again because DeleteIfExistsAsync finishing on its own does not
            // confirm the object is absent.
            bool stillPresent = await blobStorage.ExistsAsync(storedFileName);
            if (stillPresent)
            {
                logger.LogWarning(
                    "Staged blob still exists after failure cleanup path={RelativePath} blob={BlobName} reason={Reason}",
                    relativePath,
                    storedFileName,
                    reason);
                return false;
            }
            return true;
        }
        catch (Exception cleanupEx)
        {
            logger.LogWarning(
                cleanupEx,
                "Could not verify staged blob cleanup after upload failure path={RelativePath} blob={BlobName} reason={Reason}",
                relativePath,
                storedFileName,
                reason);
            return false;
        }
    }

    /// <summary>
    /// Coordinates blob deletion with the durable reservation that holds its capacity: begin
    /// cleanup in the store, delete and verify the blob, then release the reservation. Returns true
    /// only when every step succeeds.
    /// </summary>
    internal static async Task<bool> TryAbortNamedPayloadBlobAsync(
        DurableUploadReservationStore reservationStore,
        IBlobStorage blobStorage,
        string payloadBlobName,
        ILogger logger,
        string relativePath,
        string reason,
        bool allowUnreservedCleanup = false)
    {
        try
        {
            var disposition = await reservationStore
                .TryBeginNamedPayloadBlobCleanupAsync(payloadBlobName);

            // Missing means no reservation tracks this blob. Only callers that opt in with
            // allowUnreservedCleanup get a direct delete, and no release follows because there is
            // nothing to release.
            if (disposition == DurableNamedPayloadBlobCleanupDisposition.Missing &&
                allowUnreservedCleanup)
            {
                return await TryRollbackStagedBlobAsync(
                    blobStorage,
                    payloadBlobName,
                    logger,
                    relativePath,
                    reason);
            }

            // ActiveWriters, Missing without the opt-in, and any other non-CleanupPending state
            // leave the blob and the reservation untouched.
            if (disposition is not DurableNamedPayloadBlobCleanupDisposition.CleanupPending)
            {
                if (disposition == DurableNamedPayloadBlobCleanupDisposition.ActiveWriters)
                {
                    logger.LogInformation(
                        "Named payload cleanup deferred while another writer is active path={RelativePath} blob={BlobName} reason={Reason}",
                        relativePath,
                        payloadBlobName,
                        reason);
                }
                return false;
            }

            // The reservation must not be released while the blob may still exist, so a failed or
            // unverified delete returns false with the capacity still held.
            if (!await TryRollbackStagedBlobAsync(
                blobStorage,
                payloadBlobName,
                logger,
                relativePath,
                reason))
            {
                return false;
            }

            // Release happens only after the blob has been confirmed absent in storage.
            await reservationStore
                .ReleaseNamedPayloadBlobAfterVerifiedCleanupAsync(payloadBlobName);
            return true;
        }
        catch (Exception cleanupError)
        {
            // Exceptions from the store or from the release also end up here, so the reservation
            // can stay held even after the blob is gone.
            logger.LogWarning(
                cleanupError,
                "Named payload cleanup did not complete path={RelativePath} blob={BlobName} reason={Reason}; durable capacity remains held",
                relativePath,
                payloadBlobName,
                reason);
            return false;
        }
    }


    /// <summary>
    /// Counts upload operations per state. Rows in other states are ignored.
    /// </summary>
    internal static UploadOperationStats LoadUploadOperationStats(string dbPath)
    {
        if (!DatabaseFileExists(dbPath))
        {
            return new UploadOperationStats(0, 0, 0, 0);
        }

        using var connection = ServerDb.Create(dbPath);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
"""
SELECT
    COALESCE(SUM(CASE WHEN state = 'staged' THEN 1 ELSE 0 END), 0),
    COALESCE(SUM(CASE WHEN state = 'acked' THEN 1 ELSE 0 END), 0),
    COALESCE(SUM(CASE WHEN state = 'expired' THEN 1 ELSE 0 END), 0),
    COALESCE(SUM(CASE WHEN state = 'failed' THEN 1 ELSE 0 END), 0)
FROM upload_operations;
""";

        using var reader = command.ExecuteReader();
        // An aggregate query without GROUP BY always yields one row, so the fallback only covers a
        // reader that returns nothing.
        return reader.Read()
            ? new UploadOperationStats(
                reader.GetI32(0),
                reader.GetI32(1),
                reader.GetI32(2),
                reader.GetI32(3))
            : new UploadOperationStats(0, 0, 0, 0);
    }

    /// <summary>
    /// Counts sessions by state and sums their chunk rows. COUNT(usc.blob_name) ignores the NULLs
    /// from the left join, so a session without chunks adds 0 to the chunk count and 0 bytes.
    /// </summary>
    internal static UploadSessionStats LoadUploadSessionStats(string dbPath)
    {
        if (!DatabaseFileExists(dbPath))
        {
            return new UploadSessionStats(0, 0, 0, 0, 0);
        }

        using var connection = ServerDb.Create(dbPath);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
"""
SELECT
    COALESCE(SUM(CASE WHEN us.state = 'open' THEN 1 ELSE 0 END), 0),
    COALESCE(SUM(CASE WHEN us.state = 'completed' THEN 1 ELSE 0 END), 0),
    COALESCE(SUM(CASE WHEN us.state = 'aborted' THEN 1 ELSE 0 END), 0),
    COUNT(usc.blob_name),
    COALESCE(SUM(usc.size_bytes), 0)
FROM upload_sessions us
LEFT JOIN upload_session_chunks usc ON usc.session_id = us.session_id;
""";

        using var reader = command.ExecuteReader();
        return reader.Read()
            ? new UploadSessionStats(
                reader.GetI32(0),
                reader.GetI32(1),
                reader.GetI32(2),
                reader.GetI32(3),
                reader.GetI64(4))
            : new UploadSessionStats(0, 0, 0, 0, 0);
    }

    internal static int LoadOpenUploadSessionCount(string dbPath)
    {
        if (!DatabaseFileExists(dbPath))
        {
            return 0;
        }

        using var connection = ServerDb.Create(dbPath);
        connection.Open();
        using var command = connection.CreateCommand();
        // COUNT(*) always returns one value, so the conversion does not see a null.
        command.CommandText = "SELECT COUNT(*) FROM upload_sessions WHERE state = 'open';";
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// The caller owns both the connection and the transaction, so the row commits or rolls back
    /// with the caller's other writes.
    /// </summary>
    internal static async Task InsertStagedBlobAsync(
        DbConnection connection,
        DbTransaction transaction,
        string id,
        string storedFileName,
        long sizeBytes,
        string originDeviceId,
        string? userId,
        DateTimeOffset stagedAtUtc)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Reusing an id resets the existing row to staged and clears its ack and blob-deletion
        // timestamps, so a re-upload under the same id is treated as freshly staged.
        command.CommandText =
"""
INSERT INTO staged_blobs(id, stored_file_name, size_bytes, status, staged_at_utc, acked_at_utc, origin_device_id, user_id, blob_deleted_at_utc)
VALUES (@id, @stored_file_name, @size_bytes, 'staged', @staged_at_utc, NULL, @origin_device_id, @user_id, NULL)
ON CONFLICT(id) DO UPDATE SET
    stored_file_name = excluded.stored_file_name,
    size_bytes = excluded.size_bytes,
    status = 'staged',
    staged_at_utc = excluded.staged_at_utc,
    acked_at_utc = NULL,
    origin_device_id = excluded.origin_device_id,
    user_id = excluded.user_id,
    blob_deleted_at_utc = NULL;
""";
        command.AddParam("@id", id);
        command.AddParam("@stored_file_name", storedFileName);
        command.AddParam("@size_bytes", sizeBytes);
        // A blank or whitespace device or user id is stored as NULL rather than as an empty
        // string.
        command.AddParam("@origin_device_id", string.IsNullOrWhiteSpace(originDeviceId)
            ? (object)DBNull.Value
            : originDeviceId);
        command.AddParam("@user_id", string.IsNullOrWhiteSpace(userId)
            ? (object)DBNull.Value
            : userId);
        // Timestamps are stored as ISO 8601 round-trip text in UTC, the same format the
        // acknowledgement paths read back.
        command.AddParam("@staged_at_utc", stagedAtUtc.UtcDateTime.ToString("O"));
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns NotFound, AlreadyAcked or Expired before any write, and those paths leave the
    /// transaction without a commit. Only the Acked paths commit.
    /// </summary>
    internal static async Task<AckResult> AcknowledgeAsync(
        string dbPath,
        string id,
        string deviceId,
        LifecycleLedgerService? lifecycleLedger = null,
        string clientVersion = "unknown")
    {
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var txRaw = await connection.BeginTransactionAsync();
        DbTransaction tx = txRaw;

        var selectCommand = connection.CreateCommand();
        selectCommand.Transaction = tx;
        selectCommand.CommandText =
            "SELECT status, origin_device_id, staged_at_utc FROM staged_blobs WHERE id = @id LIMIT 1;";
        selectCommand.AddParam("@id", id);

        // The reader is closed right after its single row is read, because later commands run on
        // the same connection and transaction.
        await using var reader = await selectCommand.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
        {
            return AckResult.NotFound;
        }

        string status = reader.GetString(0);
        string? originDeviceId = reader.IsDBNull(1) ? null : reader.GetString(1);
        string? stagedAtRaw = reader.IsDBNull(2) ? null : reader.GetString(2);
        await reader.CloseAsync();

        // One timestamp is shared by the per-device ack row, the status update and the lifecycle
        // events, so they all agree.
        DateTimeOffset acknowledgedAtUtc = DateTimeOffset.UtcNow;

        if (status == "acked")
        {
            return AckResult.AlreadyAcked;
        }
        if (status == "expired")
        {
            return AckResult.Expired;
        }

        // Multi-device acknowledgment. When a device identifier is supplied, the
        // staged file is considered fully consumed only when every authorized
        // sibling device has acknowledged it. The acking device's own
        // acknowledgment is recorded; the staged row transitions to 'acked' only
        // once the required set is satisfied.
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            var recordAck = connection.CreateCommand();
            recordAck.Transaction = tx;
            recordAck.CommandText =
"""
INSERT INTO staged_blob_acks(record_id, device_id, acked_at_utc)
VALUES(@record_id, @device_id, @acked_at_utc)
ON CONFLICT(record_id, device_id) DO UPDATE SET
    acked_at_utc = excluded.acked_at_utc;
""";
            recordAck.AddParam("@record_id", id);
            recordAck.AddParam("@device_id", deviceId);
            recordAck.AddParam("@acked_at_utc", acknowledgedAtUtc.UtcDateTime.ToString("O"));
            await recordAck.ExecuteNonQueryAsync();

            // The check runs after this device's ack has been inserted, so that ack counts toward
            // the required set.
            bool everyDeviceAcknowledged = await IsAckedByAllRequiredDevicesAsync(
                connection, tx, id, originDeviceId);
            // Until every required device has acked, the ack and the lifecycle events are
            // committed but the row stays staged and its upload operation is not touched. The
            // caller still gets Acked.
            if (!everyDeviceAcknowledged)
            {
                if (lifecycleLedger is not null)
                {
                    await lifecycleLedger.AppendDeviceEventInTransactionAsync(
                        connection,
                        tx,
                        deviceId,
                        "first_sync_success",
                        acknowledgedAtUtc,
                        clientVersion);
                    await lifecycleLedger.AppendDeviceEventInTransactionAsync(
                        connection,
                        tx,
                        deviceId,
                        "sync_session_active",
                        acknowledgedAtUtc,
                        clientVersion);
                }

                await tx.CommitAsync();
                return AckResult.Acked;
            }
        }

        // With a blank device id, no per-device row is written and the staged row is acked
        // straight away.
        var updateCommand = connection.CreateCommand();
        updateCommand.Transaction = tx;
        updateCommand.CommandText =
            "UPDATE staged_blobs SET status = 'acked', acked_at_utc = @acked WHERE id = @id AND status = 'staged';";
        updateCommand.AddParam("@acked", acknowledgedAtUtc.UtcDateTime.ToString("O"));
        updateCommand.AddParam("@id", id);
        int rows = await updateCommand.ExecuteNonQueryAsync();
        bool completed = rows > 0;
        // The upload operation is set to Acked whether or not this call changed the staged row.
        await UpdateUploadOperationForRecordAsync(connection, tx, id, UploadOperationState.Acked);
        if (lifecycleLedger is not null && !string.IsNullOrWhiteSpace(deviceId))
        {
            await lifecycleLedger.AppendDeviceEventInTransactionAsync(
                connection,
                tx,
                deviceId,
                "first_sync_success",
                acknowledgedAtUtc,
                clientVersion);
            await lifecycleLedger.AppendDeviceEventInTransactionAsync(
                connection,
                tx,
                deviceId,
                "sync_session_active",
                acknowledgedAtUtc,
                clientVersion);
        }
        await tx.CommitAsync();
        // Completion is recorded only after commit and only when this call made the transition, so
        // a rolled-back or redundant ack is not counted.
        if (completed)
        {
            RecordCompletedStagedBlob(stagedAtRaw, acknowledgedAtUtc);
        }

        return AckResult.Acked;
    }

    /// <summary>
    /// Acknowledges a confirmed-download batch in one transaction, settling the
    /// records in order and appending the device lifecycle events once.
    /// </summary>
    internal static async Task<IReadOnlyDictionary<string, AckResult>> AcknowledgeManyAsync(
        string dbPath,
        IReadOnlyCollection<FileRecord> records,
        string deviceId,
        LifecycleLedgerService lifecycleLedger,
        string clientVersion)
    {
        // Results are keyed by record id. A duplicate id in the input is processed again and its
        // later result overwrites the earlier one. An empty input returns before any connection is
        // opened.
        var results = new Dictionary<string, AckResult>(StringComparer.Ordinal);
        if (records.Count == 0)
        {
            return results;
        }

        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var txRaw = await connection.BeginTransactionAsync();
        DbTransaction tx = txRaw;

        var acknowledgedAtUtc = DateTimeOffset.UtcNow;
        // Lifecycle events are appended at most once per batch, and only when at least one
        // per-device ack was written. A batch of missing, already-acked or expired records
        // therefore appends none.
        bool wroteAcknowledgement = false;
        var completedStagedAt = new List<string?>();
        // The same cache is passed to every all-devices check in this batch.
        var folderScopeCache = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (var record in records)
        {
            var selectCommand = connection.CreateCommand();
            selectCommand.Transaction = tx;
            selectCommand.CommandText =
                "SELECT status, origin_device_id, staged_at_utc FROM staged_blobs WHERE id = @id LIMIT 1;";
            selectCommand.AddParam("@id", record.Id);

            // The reader is disposed at the end of each iteration and closed before the ack and
            // update commands that follow on the same connection.
            await using var reader = await selectCommand.ExecuteReaderAsync();
            if (!await reader.ReadAsync())
            {
                results[record.Id] = AckResult.NotFound;
                continue;
            }

            string status = reader.GetString(0);
            string? originDeviceId = reader.IsDBNull(1) ? null : reader.GetString(1);
            string? stagedAtRaw = reader.IsDBNull(2) ? null : reader.GetString(2);
            await reader.CloseAsync();

            if (status == "acked")
            {
                results[record.Id] = AckResult.AlreadyAcked;
                continue;
            }
            if (status == "expired")
            {
                results[record.Id] = AckResult.Expired;
                continue;
            }

            if (!string.IsNullOrWhiteSpace(deviceId))
            {
                var recordAck = connection.CreateCommand();
                recordAck.Transaction = tx;
                recordAck.CommandText =
"""
INSERT INTO staged_blob_acks(record_id, device_id, acked_at_utc)
VALUES(@record_id, @device_id, @acked_at_utc)
ON CONFLICT(record_id, device_id) DO UPDATE SET acked_at_utc = excluded.acked_at_utc;
""";
                recordAck.AddParam("@record_id", record.Id);
                recordAck.AddParam("@device_id", deviceId);
                recordAck.AddParam("@acked_at_utc", acknowledgedAtUtc.UtcDateTime.ToString("O"));
                await recordAck.ExecuteNonQueryAsync();
                wroteAcknowledgement = true;

                bool everyDevice = await IsAckedByAllRequiredDevicesAsync(
                    connection, tx, record.Id, originDeviceId, folderScopeCache);
                if (!everyDevice)
                {
                    // This device has settled, but the blob remains retained
                    // for every authorized sibling that has not settled yet.
                    results[record.Id] = AckResult.Acked;
                    continue;
                }
            }

            var updateCommand = connection.CreateCommand();
            updateCommand.Transaction = tx;
            updateCommand.CommandText =
                "UPDATE staged_blobs SET status = 'acked', acked_at_utc = @acked WHERE id = @id AND status = 'staged';";
            updateCommand.AddParam("@acked", acknowledgedAtUtc.UtcDateTime.ToString("O"));
            updateCommand.AddParam("@id", record.Id);
            int affected = await updateCommand.ExecuteNonQueryAsync();
            if (affected > 0)
            {
                completedStagedAt.Add(stagedAtRaw);
            }
            await UpdateUploadOperationForRecordAsync(
                connection,
                tx,
                record.Id,
                UploadOperationState.Acked);
            results[record.Id] = AckResult.Acked;
        }

        // All records share one transaction, so an exception anywhere before the commit leaves
        // none of the batch's acknowledgements or events written.
        if (wroteAcknowledgement && lifecycleLedger is not null && !string.IsNullOrWhiteSpace(deviceId))
        {
            await lifecycleLedger.AppendDeviceEventInTransactionAsync(
                connection,
                tx,
                deviceId,
                "first_sync_success",
                acknowledgedAtUtc,
                clientVersion);
            await lifecycleLedger.AppendDeviceEventInTransactionAsync(
                connection,
                tx,
                deviceId,
                "sync_session_active",
                acknowledgedAtUtc,
                clientVersion);
        }

        await tx.CommitAsync();
        // Completion is recorded only after the whole batch commits, one entry per record this
        // batch moved to acked.
        foreach (string? stagedAt in completedStagedAt)
        {
            RecordCompletedStagedBlob(stagedAt, acknowledgedAtUtc);
        }

        return results;
    }
}
