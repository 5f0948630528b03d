/*
 * Decides, inside a transaction the caller supplies, whether an upload reservation row in
 * durable_upload_reservations may be granted, replayed or refused, and releases the attempts tied
 * to a named payload blob once cleanup is fenced. TryReserveAsync first compares any existing row
 * for the same scope and operation with the request. It then decides whether a released row may be
 * reopened, checks user and global quotas against committed usage plus bytes already held, and
 * finally updates the released row or inserts a new one. Every command runs on the passed
 * connection and transaction, so commit or rollback belongs to the caller.
 */
using System.Data;
using System.Data.Common;
using VellaTor.Core.Data;

namespace VellaTor.Server;

/// <summary>Request and retention identity for a credential-bound named reservation.</summary>
public sealed record DurableUploadPayloadReservation(
    string PayloadBlobName,
    DateTimeOffset RetainedUntilUtc);

/// <summary>
/// One reservation attempt against a payload blob, keyed by scope and operation id, with its
/// retention deadline.
/// </summary>
public sealed record DurableUploadPayloadAttempt(
    string PayloadBlobName,
    string Scope,
    string OperationId,
    DateTimeOffset RetainedUntilUtc);

/// <summary>
/// Durable replacement for the relay's process-local upload hold ledger.
/// </summary>
public sealed partial class DurableUploadReservationStore
{
    /// <summary>
    /// Returns how many rows it released, or, when no attempt is still open, how many rows exist
    /// for the blob. It releases only if every non-released attempt is cleanup_pending and has no
    /// writer rows.
    /// </summary>
    private static async Task<int> ReleaseCleanupPendingNamedPayloadAttemptsAsync(
        DbConnection connection,
        DbTransaction transaction,
        string payloadBlobName,
        CancellationToken ct)
    {
        // Each tuple carries the attempt's status and a correlated count of its rows in
        // durable_upload_reservation_writers.
        var rows = new List<(string scope, string operationId, string status, long writers)>();
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                "SELECT r.scope, r.operation_id, r.status,\n" +
                "       (SELECT COUNT(*) FROM durable_upload_reservation_writers w\n" +
                "        WHERE w.scope = r.scope AND w.operation_id = r.operation_id)\n" +
                "FROM durable_upload_reservations r\n" +
                "WHERE r.payload_blob_name = @blob_name AND r.status <> 'released';";
            command.AddParam("@blob_name", payloadBlobName);
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                rows.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetI64(3)));
        }

        // With no open attempts nothing is updated. Three already-released rows return 3, and a
        // blob with no rows returns 0, so callers can tell the two apart.
        if (rows.Count == 0)
        {
            await using var countCommand = connection.CreateCommand();
            countCommand.Transaction = transaction;
            countCommand.CommandText =
                "SELECT COUNT(*) FROM durable_upload_reservations WHERE payload_blob_name = @blob_name;";
            countCommand.AddParam("@blob_name", payloadBlobName);
            return Convert.ToInt32(await countCommand.ExecuteScalarAsync(ct));
        }

        // A single active or finalizing attempt, or any attached writer, throws before the UPDATE
        // runs, so no row for the blob is changed.
        if (rows.Any(row => row.status != "cleanup_pending" || row.writers > 0))
            throw new InvalidOperationException("Named payload cleanup is not fenced for every attempt.");

        await using var releaseCommand = connection.CreateCommand();
        releaseCommand.Transaction = transaction;
        releaseCommand.CommandText = "UPDATE durable_upload_reservations\n" +
            "SET user_hold_bytes = 0, global_hold_bytes = 0, status = 'released',\n" +
            "    updated_at_utc = @now, released_at_utc = @now\n" +
            "WHERE payload_blob_name = @blob_name AND status = 'cleanup_pending';";
        releaseCommand.AddParam("@blob_name", payloadBlobName);
        // Both updated_at_utc and released_at_utc get the same round-trip "O" timestamp, matching
        // how the other timestamps are stored as text.
        releaseCommand.AddParam("@now", DateTimeOffset.UtcNow.ToString("O"));
        return await releaseCommand.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// reopenReleased governs released rows that have a payload blob name, and
    /// reopenReleasedSession governs released rows without one. Quota refusals and grants return
    /// the held-bytes snapshot, while Conflict and status-only outcomes return null.
    /// </summary>
    public static async Task<DurableUploadReservationResult> TryReserveAsync(
        DbConnection connection,
        DbTransaction transaction,
        DurableUploadReservationRequest request,
        DurableUploadCommittedUsage committedUsage,
        CancellationToken cancellationToken,
        bool reopenReleased = true,
        bool reopenReleasedSession = false)
    {
        Validate(request);
        // Negative committed usage is rejected outright rather than letting it enlarge the
        // remaining quota.
        if (committedUsage.UserBytes < 0 || committedUsage.GlobalBytes < 0)
            throw new ArgumentOutOfRangeException(nameof(committedUsage));

        var existing = await ReadRowAsync(
            connection,
            transaction,
            request.Scope,
            request.OperationId,
            cancellationToken);
        if (existing is not null)
        {
            // A retry must match the stored row exactly: user, fingerprint, both reserved sizes
            // and blob name. Any difference yields Conflict without touching the row.
            if (existing.UserId != request.UserId
                || existing.Fingerprint != request.Fingerprint
                || existing.ReservedUserBytes != request.UserBytes
                || existing.ReservedGlobalBytes != request.GlobalBytes
                || existing.PayloadBlobName != request.PayloadBlobName)
                return new(DurableUploadReservationDisposition.Conflict, null);
            // Only released rows can be reopened. With the defaults, a released named row is
            // reopened, while a released row with a null blob name falls through and reports
            // Released.
            bool reopen = existing.Status == "released"
                && (existing.PayloadBlobName is not null ? reopenReleased : reopenReleasedSession);
            if (!reopen)
            {
                var status = existing.Status switch
                {
                    "active" => DurableUploadReservationDisposition.Replay,
                    "finalizing" => DurableUploadReservationDisposition.InProgress,
                    "cleanup_pending" => DurableUploadReservationDisposition.CleanupPending,
                    "released" => DurableUploadReservationDisposition.Released,
                    _ => throw new InvalidOperationException("Unknown durable upload reservation state.")
                };
                return new(status, null);
            }
            // A released row that still has writers is reported as InProgress instead of being
            // reactivated.
            if (await CountWritersAsync(connection, transaction, request.Scope, request.OperationId,
                cancellationToken) != 0)
                return new(DurableUploadReservationDisposition.InProgress, null);
        }

        var held = await GetHeldBytesInTransactionAsync(
            connection,
            transaction,
            request.UserId,
            cancellationToken);
        // For the anonymous-relay identity, both the committed and the held figures used for the
        // user limit come from the global totals.
        long userCommitted = string.Equals(request.UserId, "anonymous-relay", StringComparison.Ordinal)
            ? committedUsage.GlobalBytes
            : committedUsage.UserBytes;
        long userHeld = string.Equals(request.UserId, "anonymous-relay", StringComparison.Ordinal)
            ? held.GlobalBytes
            : held.UserBytes;
        // The user limit is checked first, then the global limit. The global check is skipped
        // entirely when GlobalLimitBytes is zero or negative.
        if (!Fits(request.UserLimitBytes, userCommitted, userHeld, request.UserBytes))
            return new(DurableUploadReservationDisposition.UserQuotaExceeded, held);
        if (request.GlobalLimitBytes > 0
            && !Fits(request.GlobalLimitBytes, committedUsage.GlobalBytes, held.GlobalBytes, request.GlobalBytes))
            return new(DurableUploadReservationDisposition.GlobalCapExceeded, held);

        var now = DateTimeOffset.UtcNow.ToString("O");
        if (existing is not null)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Reopening a row without a blob name also resets created_at_utc. A named row keeps
            // its original creation time.
            string retentionAssignment = existing.PayloadBlobName is null ? ",created_at_utc=@now" : string.Empty;
            command.CommandText = "UPDATE durable_upload_reservations SET user_hold_bytes=@user_bytes,global_hold_bytes=@global_bytes,\n" +
                "    status='active',updated_at_utc=@now,released_at_utc=NULL,expires_at_utc=@expires" + retentionAssignment + "\n" +
                "WHERE scope=@scope AND operation_id=@operation AND status='released';";
            command.AddParam("@user_bytes", request.UserBytes);
            command.AddParam("@global_bytes", request.GlobalBytes);
            command.AddParam("@now", now);
            command.AddParam("@expires", request.ExpiresAtUtc.ToUniversalTime().ToString("O"));
            command.AddParam("@scope", request.Scope);
            command.AddParam("@operation", request.OperationId);
            // Hold bytes are restored from the request, which equals the stored reserved sizes
            // because of the earlier conflict check.
            if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
                throw new InvalidOperationException("The released named identity changed while admission was locked.");
            return new(DurableUploadReservationDisposition.Granted, held);
        }

        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // A new reservation starts active, with its hold bytes equal to its reserved bytes and
            // both timestamps set to the same instant.
            command.CommandText = "INSERT INTO durable_upload_reservations (\n" +
                "    scope, operation_id, user_id, fingerprint,\n" +
                "    reserved_user_bytes, reserved_global_bytes, user_hold_bytes, global_hold_bytes,\n" +
                "    status, expires_at_utc, created_at_utc, updated_at_utc, payload_blob_name\n" +
                ") VALUES (\n" +
                "    @scope, @operation_id, @user_id, @fingerprint,\n" +
                "    @user_bytes, @global_bytes, @user_bytes, @global_bytes,\n" +
                "    'active', @expires_at, @now, @now, @payload_blob_name\n" +
                ");";
            AddKey(command, request.Scope, request.OperationId);
            command.AddParam("@user_id", request.UserId);
            command.AddParam("@fingerprint", request.Fingerprint);
            command.AddParam("@user_bytes", request.UserBytes);
            command.AddParam("@global_bytes", request.GlobalBytes);
            command.AddParam("@expires_at", request.ExpiresAtUtc.ToUniversalTime().ToString("O"));
            command.AddParam("@now", now);
            // The blob name can be null for reservations without a named payload, so the parameter
            // type is given explicitly.
            command.AddParam("@payload_blob_name", request.PayloadBlobName, DbType.String);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        // The returned held bytes are the totals read before this reservation was added.
        return new(DurableUploadReservationDisposition.Granted, held);
    }
}
