/*
 * Promotes an upload hold into the durable reservations table with a writer lease, and starts
 * cleanup of an operation's reservation row. PromoteAndClaimWriterAsync adds the committed usage
 * to the in-memory reservations of other uploads, optionally reaps dead writer leases, and calls
 * TryReserveInTransactionAsync. It inserts a writer lease only when that call returns Reserved or
 * Resumed. The two cleanup methods read the row: if none exists they insert one already in
 * cleanup_pending, otherwise they map its status to a disposition or move it from active to
 * cleanup_pending. Every statement runs on the caller's connection and transaction, so commit or
 * rollback is left to the caller.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Npgsql;
using VellaTor.Core.Data;

namespace VellaTor.Server;

/// <summary>
/// Durable upload reservation operations.
/// </summary>
public sealed partial class DurableUploadReservationStore
{
    /// <summary>
    /// Claimed is true only when the reservation is Reserved or Resumed and the writer lease insert
    /// has run; for any other disposition the result is returned with Claimed false.
    /// </summary>
    public async Task<(DurableUploadReservationResult Result, bool Claimed)> PromoteAndClaimWriterAsync(
        DbConnection connection,
        DbTransaction transaction,
        Func<DbConnection, DbTransaction, CancellationToken, Task<DurableUploadCommittedUsage>> readCommittedUsage,
        DurableUploadReservationRequest reopenedRequest,
        string reservationUserId,
        long userHoldBytes,
        long globalHoldBytes,
        string scope,
        string operationId,
        string writerId,
        CancellationToken ct,
        bool reopenReleased = false)
    {
        var committedUsage = await readCommittedUsage(connection, transaction, ct);

        // The in-memory snapshot already includes the hold being promoted, so the hold is
        // subtracted below and only other in-memory reservations are added to committed usage.
        long inMemoryUserBytes = _getInMemoryUserReservedBytes(reservationUserId);
        long inMemoryGlobalBytes = _getInMemoryGlobalReservedBytes();
        // A snapshot smaller than the hold would make the subtraction below negative, so that case
        // throws instead of lowering the total.
        if (inMemoryUserBytes < userHoldBytes ||
            inMemoryGlobalBytes < globalHoldBytes)
        {
            throw new InvalidOperationException(
                "In-memory admission snapshot is smaller than the hold being promoted.");
        }

        // Example: committed user bytes 100, in-memory user bytes 50, user hold 20 gives a user
        // total of SaturatingAdd(100, 30), which is 130; global bytes are computed the same way.
        var total = new DurableUploadCommittedUsage(
            SaturatingAdd(committedUsage.UserBytes, inMemoryUserBytes - userHoldBytes),
            SaturatingAdd(committedUsage.GlobalBytes, inMemoryGlobalBytes - globalHoldBytes));
        var request = new DurableUploadReservationRequest(
            reopenedRequest.Scope,
            reopenedRequest.OperationId,
            reopenedRequest.UserId,
            reopenedRequest.Fingerprint,
            reopenedRequest.UserBytes,
            reopenedRequest.GlobalBytes,
            reopenedRequest.UserLimitBytes,
            reopenedRequest.GlobalLimitBytes,
            reopenedRequest.ExpiresAtUtc,
            reopenedRequest.PayloadBlobName);

        if (reopenReleased)
        {
            // Reaping runs only when a released reservation is being reopened, and it runs before
            // TryReserveInTransactionAsync on the same transaction.
            await ReapProvenDeadWriterLeasesInTransactionAsync(
                connection, transaction, scope, operationId, ct);
        }
        var result = await TryReserveInTransactionAsync(
            connection, transaction, request, total, ct,
            reopenReleased: reopenReleased);
        if (result.Disposition is not (DurableUploadReservationDisposition.Reserved or
            DurableUploadReservationDisposition.Resumed))
        {
            return (result, false);
        }

        // The lease is written in the same transaction as the reservation, so both commit or roll
        // back together.
        await InsertWriterLeaseAsync(
            connection, transaction, scope, operationId, writerId, ct);

        return (result, true);
    }
    /// <summary>
    /// Durably claims one cleanup owner for an operation.
    /// </summary>
    public async Task<DurableUploadCleanupDisposition> BeginCleanupAsync(
        DbConnection connection,
        DbTransaction transaction,
        string scope,
        string operationId,
        CancellationToken ct)
    {
        // With no row, a fence row is inserted with zero bytes and placeholder user and
        // fingerprint values. Its expiry is set to the current time. Writer leases are not counted
        // on this path before the insert.
        var row = await ReadRowAsync(connection, transaction, scope, operationId, ct);
        if (row is null)
        {
            var now = DateTimeOffset.UtcNow.ToString("O");
            await using (var insert = connection.CreateCommand())
            {
                insert.Transaction = transaction;
                insert.CommandText =
                    "INSERT INTO durable_upload_reservations (\n" +
                    "    scope, operation_id, user_id, fingerprint,\n" +
                    "    reserved_user_bytes, reserved_global_bytes, user_hold_bytes, global_hold_bytes,\n" +
                    "    status, expires_at_utc, created_at_utc, updated_at_utc\n" +
                    ") VALUES (\n" +
                    "    @scope, @operation_id, 'cleanup-fence', 'cleanup-fence',\n" +
                    "    0, 0, 0, 0, 'cleanup_pending', @now, @now, @now\n" +
                    ");";
                AddKey(insert, scope, operationId);
                insert.AddParam("@now", now);
                await insert.ExecuteNonQueryAsync(ct);
                return DurableUploadCleanupDisposition.Begun;
            }
        }

        // Writers are counted before the status is checked, so any lease returns ActiveWriters
        // whatever the row's status.
        if (await CountWritersAsync(connection, transaction, scope, operationId, ct) > 0)
        {
            return DurableUploadCleanupDisposition.ActiveWriters;
        }
        if (row.Status == "released")
        {
            return DurableUploadCleanupDisposition.Released;
        }
        if (row.Status == "finalizing")
        {
            return DurableUploadCleanupDisposition.InProgress;
        }
        if (row.Status == "cleanup_pending")
        {
            return DurableUploadCleanupDisposition.CleanupPending;
        }
        // Only released, finalizing, cleanup_pending and active are recognized; any other status
        // throws.
        if (row.Status != "active")
        {
            throw new InvalidOperationException("Unknown durable upload reservation state.");
        }

        await using (var cleanup = connection.CreateCommand())
        {
            cleanup.Transaction = transaction;
            // The status = 'active' guard makes the update a no-op if the row left active after it
            // was read. One changed row returns Begun; anything else is reported as InProgress.
            cleanup.CommandText =
                "UPDATE durable_upload_reservations\n" +
                "SET status = 'cleanup_pending', updated_at_utc = @now\n" +
                "WHERE scope = @scope AND operation_id = @operation_id AND status = 'active';";
            AddKey(cleanup, scope, operationId);
            cleanup.AddParam("@now", DateTimeOffset.UtcNow.ToString("O"));
            var changed = await cleanup.ExecuteNonQueryAsync(ct);
            return changed == 1
                ? DurableUploadCleanupDisposition.Begun
                : DurableUploadCleanupDisposition.InProgress;
        }
    }

    /// <summary>
    /// Works like BeginCleanupAsync, except that a missing row is recorded with the caller's user
    /// id and hold bytes rather than a zero-byte fence.
    /// </summary>
    public async Task<DurableUploadCleanupDisposition> BeginLegacyCleanupAsync(
        DbConnection connection,
        DbTransaction transaction,
        string scope,
        string operationId,
        string userId,
        long userHoldBytes,
        long globalHoldBytes,
        CancellationToken ct)
    {
        var row = await ReadRowAsync(connection, transaction, scope, operationId, ct);
        if (row is null)
        {
            // Unlike BeginCleanupAsync, writer leases are counted before a missing row is
            // inserted, so a live lease blocks the insert and returns ActiveWriters.
            if (await CountWritersAsync(connection, transaction, scope, operationId, ct) > 0)
            {
                return DurableUploadCleanupDisposition.ActiveWriters;
            }

            var now = DateTimeOffset.UtcNow.ToString("O");
            await using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText =
                "INSERT INTO durable_upload_reservations (\n" +
                "    scope, operation_id, user_id, fingerprint,\n" +
                "    reserved_user_bytes, reserved_global_bytes, user_hold_bytes, global_hold_bytes,\n" +
                "    status, expires_at_utc, created_at_utc, updated_at_utc\n" +
                ") VALUES (\n" +
                "    @scope, @operation_id, @user_id, 'legacy-cleanup-footprint',\n" +
                "    @user_bytes, @global_bytes, @user_bytes, @global_bytes,\n" +
                "    'cleanup_pending', @now, @now, @now\n" +
                ");";
            AddKey(insert, scope, operationId);
            insert.AddParam("@user_id", userId);
            // The same hold values fill both the reserved and hold columns. Example: userHoldBytes
            // 40 stores 40 in reserved_user_bytes and user_hold_bytes.
            insert.AddParam("@user_bytes", userHoldBytes);
            insert.AddParam("@global_bytes", globalHoldBytes);
            insert.AddParam("@now", now);
            await insert.ExecuteNonQueryAsync(ct);
            return DurableUploadCleanupDisposition.Begun;
        }

        // From here on, an existing row is handled exactly as in BeginCleanupAsync: writer leases
        // first, then the status mapping.
        if (await CountWritersAsync(connection, transaction, scope, operationId, ct) > 0)
        {
            return DurableUploadCleanupDisposition.ActiveWriters;
        }
        if (row.Status == "released")
        {
            return DurableUploadCleanupDisposition.Released;
        }
        if (row.Status == "finalizing")
        {
            return DurableUploadCleanupDisposition.InProgress;
        }
        if (row.Status == "cleanup_pending")
        {
            return DurableUploadCleanupDisposition.CleanupPending;
        }
        if (row.Status != "active")
        {
            throw new InvalidOperationException("Unknown durable upload reservation state.");
        }

        // Same guarded active-to-cleanup_pending update as BeginCleanupAsync; zero changed rows
        // returns InProgress.
        await using (var cleanup = connection.CreateCommand())
        {
            cleanup.Transaction = transaction;
            cleanup.CommandText =
                "UPDATE durable_upload_reservations\n" +
                "SET status = 'cleanup_pending', updated_at_utc = @now\n" +
                "WHERE scope = @scope AND operation_id = @operation_id AND status = 'active';";
            AddKey(cleanup, scope, operationId);
            cleanup.AddParam("@now", DateTimeOffset.UtcNow.ToString("O"));
            var changed = await cleanup.ExecuteNonQueryAsync(ct);
            return changed == 1
                ? DurableUploadCleanupDisposition.Begun
                : DurableUploadCleanupDisposition.InProgress;
        }
    }
}
