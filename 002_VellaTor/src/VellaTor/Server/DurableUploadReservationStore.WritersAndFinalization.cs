/*
 * Tracks each durable upload reservation row through its states (active, finalizing,
 * cleanup_pending, released) and the writer lease rows that block moving between them. Writer
 * acquisition inserts a lease and registers its id in ActiveLocalWriterIds, and release deletes
 * both. Finalization and cleanup first read the row and count leases, then move the state with an
 * UPDATE whose WHERE clause repeats the expected status. Every read-then-write runs inside the one
 * connection and transaction that ExecuteAdmissionAsync passes to its delegate. Restore and commit
 * transfer undo or finish finalization, deleting the finalizer's lease from its separate
 * ":finalizer" scope before checking for remaining writers.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Data;

namespace VellaTor.Server;

public sealed partial class DurableUploadReservationStore
{
    /// <summary>
    /// Returns true when an active/finalizing/cleanup reservation row exists for
    /// the given scope and operation.
    /// </summary>
    public async Task<bool> HasLiveReservationAsync(string scope, string operationId, CancellationToken cancellationToken = default)
    {
        // A missing row makes ExecuteScalarAsync yield null, which fails the pattern below, so
        // absent and released reservations both report false.
        ValidateKey(scope, operationId);
        await using DbConnection connection = _createConnection();
        await connection.OpenAsync(cancellationToken);
        await using DbCommand command = connection.CreateCommand();
        command.CommandText = @"SELECT status
FROM durable_upload_reservations
WHERE scope = @scope AND operation_id = @operation_id;";
        AddKey(command, scope, operationId);
        // The status column is read as text; anything that is not a string becomes null and counts
        // as not live.
        var status = await command.ExecuteScalarAsync(cancellationToken) as string;
        return status is "active" or "finalizing" or "cleanup_pending";
    }

    public async Task<DurableUploadReservationSnapshot?> GetSnapshotAsync(
        string scope,
        string operationId,
        CancellationToken cancellationToken = default)
    {
        ValidateKey(scope, operationId);
        await using DbConnection connection = _createConnection();
        await connection.OpenAsync(cancellationToken);
        await using DbCommand command = connection.CreateCommand();
        command.CommandText = @"SELECT user_id, status, created_at_utc, expires_at_utc
FROM durable_upload_reservations
WHERE scope = @scope AND operation_id = @operation_id;";
        AddKey(command, scope, operationId);
        // At most one row matches the scope and operation key, so a single ReadAsync decides
        // between null and a snapshot.
        await using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            return null;
        // Column order follows the SELECT: user_id, status, then the two timestamps, which are
        // stored as text and parsed back; DateTimeOffset.Parse throws on text it cannot read.
        return new DurableUploadReservationSnapshot(
            scope,
            operationId,
            reader.GetString(0),
            reader.GetString(1),
            DateTimeOffset.Parse(reader.GetString(2)),
            DateTimeOffset.Parse(reader.GetString(3)));
    }

    /// <summary>
    /// Admits a writer only while the reservation is present and active. No writer
    /// can be added after finalization or cleanup has changed the state.
    /// </summary>
    public async Task<DurableUploadWriterLease?> TryAcquireWriterAsync(
        string scope,
        string operationId,
        CancellationToken cancellationToken = default)
    {
        ValidateKey(scope, operationId);
        // The id is a 32-character hex GUID with no dashes, and it becomes the lease row's writer
        // id.
        string writerId = Guid.NewGuid().ToString("N");
        // The id is registered locally before the lease row is inserted, so it is in
        // ActiveLocalWriterIds whenever its row can exist; every path that does not hand out a
        // lease removes it again.
        ActiveLocalWriterIds.TryAdd(writerId, 0);
        try
        {
            bool admitted = await ExecuteAdmissionAsync(async (connection, transaction, ct) =>
            {
                var row = await ReadRowAsync(connection, transaction, scope, operationId, ct);
                // Only an active row admits writers; finalizing, cleanup_pending, released or
                // absent rows all give null instead of an exception.
                if (row is null || row.Status != "active")
                    return false;
                // The status read and the lease insert share one transaction, so a concurrent
                // state change cannot slip between the check and the insert.
                await InsertWriterLeaseAsync(connection, transaction, scope, operationId, writerId, ct);
                return true;
            }, cancellationToken);

            if (!admitted)
            {
                ActiveLocalWriterIds.TryRemove(writerId, out _);
                return null;
            }

            // The lease carries this store and the process instance id, and disposing it is
            // expected to reach ReleaseWriterAsync.
            return new DurableUploadWriterLease(this, scope, operationId, writerId, ProcessInstanceId);
        }
        catch
        {
            ActiveLocalWriterIds.TryRemove(writerId, out _);
            throw;
        }
    }

    /// <summary>
    /// Admits a writer only if no other writer remains after proven-dead leases
    /// have been reaped.
    /// </summary>
    public async Task<DurableUploadWriterLease?> TryAcquireExclusiveWriterAsync(
        string scope,
        string operationId,
        CancellationToken cancellationToken = default)
    {
        ValidateKey(scope, operationId);
        string writerId = Guid.NewGuid().ToString("N");
        ActiveLocalWriterIds.TryAdd(writerId, 0);
        try
        {
            bool admitted = await ExecuteAdmissionAsync(async (connection, transaction, ct) =>
            {
                // Dead leases are reaped first inside the same transaction, so a crashed holder
                // does not block exclusive admission forever.
                await ReapProvenDeadWriterLeasesInTransactionAsync(connection, transaction, scope, operationId, ct);
                // Admission here depends only on the lease count in this scope, not on the
                // reservation's status; any surviving writer, including a live shared one, returns
                // null.
                long existing = await CountWritersAsync(connection, transaction, scope, operationId, ct);
                if (existing != 0)
                    return false;
                await InsertWriterLeaseAsync(connection, transaction, scope, operationId, writerId, ct);
                return true;
            }, cancellationToken);

            if (!admitted)
            {
                ActiveLocalWriterIds.TryRemove(writerId, out _);
                return null;
            }

            return new DurableUploadWriterLease(this, scope, operationId, writerId, ProcessInstanceId);
        }
        catch
        {
            ActiveLocalWriterIds.TryRemove(writerId, out _);
            throw;
        }
    }

    public Task<int> ReapProvenDeadWriterLeasesAsync(
        string scope,
        string operationId,
        CancellationToken cancellationToken = default)
    {
        ValidateKey(scope, operationId);
        // Runs the reap in its own transaction and returns the integer the in-transaction reap
        // produces.
        return ExecuteAdmissionAsync(
            (connection, transaction, ct) => ReapProvenDeadWriterLeasesInTransactionAsync(
                connection, transaction, scope, operationId, ct),
            cancellationToken);
    }

    internal async Task ReleaseWriterAsync(string scope, string operationId, string writerId)
    {
        try
        {
            // Passing CancellationToken.None keeps a caller's cancellation from stopping the lease
            // delete once release has begun.
            await ExecuteAdmissionAsync(async (connection, transaction, ct) =>
            {
                await DeleteWriterLeaseAsync(connection, transaction, scope, operationId, writerId, ct);
                return 0;
            }, CancellationToken.None);
        }
        finally
        {
            // The finally block unregisters the local id even when the delete throws, so the local
            // set never keeps a released writer.
            ActiveLocalWriterIds.TryRemove(writerId, out _);
        }
    }

    public Task<DurableUploadFinalizationDisposition> TryBeginFinalizationAsync(
        string scope,
        string operationId,
        CancellationToken cancellationToken = default)
    {
        return ExecuteAdmissionAsync(async (connection, transaction, ct) =>
        {
            // Precedence is: missing row, then live writers, then status; a released row that
            // still has lease rows therefore reports ActiveWriters, not Released.
            var row = await ReadRowAsync(connection, transaction, scope, operationId, ct);
            if (row is null)
                return DurableUploadFinalizationDisposition.Missing;

            long activeWriters = await CountWritersAsync(connection, transaction, scope, operationId, ct);
            if (activeWriters > 0)
                return DurableUploadFinalizationDisposition.ActiveWriters;

            if (row.Status == "released")
                return DurableUploadFinalizationDisposition.Released;
            if (row.Status == "cleanup_pending")
                return DurableUploadFinalizationDisposition.CleanupPending;
            if (row.Status == "finalizing")
                return DurableUploadFinalizationDisposition.InProgress;
            if (row.Status != "active")
                throw new InvalidOperationException("Unknown durable upload reservation state.");

            // Only an active row reaches this update, and the repeated status guard makes it a
            // no-op if the row is no longer active.
            await using DbCommand update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = @"UPDATE durable_upload_reservations
SET status = 'finalizing', updated_at_utc = @now
WHERE scope = @scope AND operation_id = @operation_id AND status = 'active';";
            AddKey(update, scope, operationId);
            update.AddParam("@now", DateTimeOffset.UtcNow.ToString("O"));
            int changed = await update.ExecuteNonQueryAsync(ct);
            // One changed row means this call moved active to finalizing; zero means the row was
            // no longer active when updated, reported as InProgress.
            return changed == 1
                ? DurableUploadFinalizationDisposition.Begun
                : DurableUploadFinalizationDisposition.InProgress;
        }, cancellationToken);
    }

    /// <summary>
    /// Atomically holds finalization and raises a durable global reservation to
    /// cover the final peak, provided the global limit still fits.
    /// </summary>
    public async Task<DurableUploadFinalizationDisposition> TryBeginFinalizationWithGlobalPeakAsync(
        string scope,
        string operationId,
        string userId,
        long requiredGlobalHoldBytes,
        long globalLimitBytes,
        Func<DbConnection, DbTransaction, CancellationToken, Task<long>> readCommittedGlobalBytes,
        CancellationToken cancellationToken = default)
    {
        // Passing null writer scope and id makes the core method skip lease insertion, so only the
        // state change and global hold are written.
        var disposition = await TryBeginFinalizationWithGlobalPeakCoreAsync(
            scope, operationId, userId, requiredGlobalHoldBytes,
            globalLimitBytes, readCommittedGlobalBytes,
            writerScope: null, writerId: null, cancellationToken);
        return disposition;
    }

    /// <summary>
    /// Atomically holds finalization and admits the finalizer's writer lease in
    /// the same transaction.
    /// </summary>
    public async Task<DurableUploadFinalizationResult> TryBeginFinalizationWithGlobalPeakAndWriterAsync(
        string scope,
        string operationId,
        string userId,
        long requiredGlobalHoldBytes,
        long globalLimitBytes,
        Func<DbConnection, DbTransaction, CancellationToken, Task<long>> readCommittedGlobalBytes,
        CancellationToken cancellationToken = default)
    {
        string writerId = Guid.NewGuid().ToString("N");
        // The finalizer's lease lives under a separate ":finalizer" scope, so the writer counts
        // under the plain scope, which gate finalization, restore and commit, do not see it.
        string writerScope = scope + ":finalizer";
        ActiveLocalWriterIds.TryAdd(writerId, 0);
        try
        {
            DurableUploadFinalizationDisposition disposition = await TryBeginFinalizationWithGlobalPeakCoreAsync(
                scope, operationId, userId, requiredGlobalHoldBytes,
                globalLimitBytes, readCommittedGlobalBytes,
                writerScope, writerId, cancellationToken);
            // Any outcome other than Begun means no lease row was inserted, so the result holds
            // the writer scope but a null lease.
            if (disposition != DurableUploadFinalizationDisposition.Begun)
            {
                ActiveLocalWriterIds.TryRemove(writerId, out _);
                return new DurableUploadFinalizationResult(disposition, writerScope, null);
            }

            // With Begun, the state change, the raised global hold and the finalizer lease were
            // all written in one transaction.
            return new DurableUploadFinalizationResult(
                disposition, writerScope,
                new DurableUploadWriterLease(this, writerScope, operationId, writerId, ProcessInstanceId));
        }
        catch
        {
            ActiveLocalWriterIds.TryRemove(writerId, out _);
            throw;
        }
    }

    private async Task<DurableUploadFinalizationDisposition> TryBeginFinalizationWithGlobalPeakCoreAsync(
        string scope,
        string operationId,
        string userId,
        long requiredGlobalHoldBytes,
        long globalLimitBytes,
        Func<DbConnection, DbTransaction, CancellationToken, Task<long>> readCommittedGlobalBytes,
        string? writerScope,
        string? writerId,
        CancellationToken cancellationToken)
    {
        ValidateKey(scope, operationId);
        // Negative byte counts are rejected before any database work; either negative value throws
        // the same out-of-range exception.
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        ArgumentNullException.ThrowIfNull(readCommittedGlobalBytes);
        if (requiredGlobalHoldBytes < 0 || globalLimitBytes < 0)
            throw new ArgumentOutOfRangeException(nameof(requiredGlobalHoldBytes));

        // The per-user and global payload admission is held for the whole transaction, because
        // await using disposes it only after ExecuteAdmissionAsync has returned.
        await using var payloadAdmission = await PayloadAdmissionCoordinator.EnterUserAndGlobalAsync(
            userId, cancellationToken);
        return await ExecuteAdmissionAsync(async (connection, transaction, ct) =>
        {
            var row = await ReadRowAsync(connection, transaction, scope, operationId, ct);
            if (row is null)
                return DurableUploadFinalizationDisposition.Missing;
            // A row owned by another user is reported as Missing, the same as no row, so the
            // caller learns nothing about other users' reservations.
            if (!string.Equals(row.UserId, userId, StringComparison.Ordinal))
                return DurableUploadFinalizationDisposition.Missing;
            // Reservations that carry a payload blob name are rejected here, since this path only
            // finalizes chunked uploads.
            if (row.PayloadBlobName is not null)
                throw new InvalidOperationException(
                    "Named payload holds cannot finalize a chunked upload reservation.");

            long activeWriters = await CountWritersAsync(
                connection, transaction, scope, operationId, ct);
            if (activeWriters > 0)
                return DurableUploadFinalizationDisposition.ActiveWriters;

            if (row.Status == "released")
                return DurableUploadFinalizationDisposition.Released;
            if (row.Status == "cleanup_pending")
                return DurableUploadFinalizationDisposition.CleanupPending;
            if (row.Status == "finalizing")
                return DurableUploadFinalizationDisposition.InProgress;
            if (row.Status != "active")
                throw new InvalidOperationException("Unknown durable upload reservation state.");

            // The hold only grows: with a current hold of 100 and a requirement of 150 the target
            // is 150 and the increase 50; with a requirement of 80 the target stays 100 and the
            // increase is 0.
            long targetGlobalHoldBytes = Math.Max(
                row.GlobalHoldBytes, requiredGlobalHoldBytes);
            long globalIncrease = targetGlobalHoldBytes - row.GlobalHoldBytes;

            // The limit check runs only when a limit is set (nonzero) and the hold actually grows;
            // otherwise the row moves to finalizing without reading usage.
            if (globalLimitBytes > 0 && globalIncrease > 0)
            {
                // The caller's delegate reads committed usage inside this same transaction, so it
                // sees the same database state as the hold totals.
                long committedGlobalBytes = await readCommittedGlobalBytes(
                    connection, transaction, ct);
                if (committedGlobalBytes < 0)
                    throw new InvalidOperationException(
                        "Committed relay payload usage cannot be negative.");

                var held = await GetHeldBytesInTransactionAsync(
                    connection, transaction, userId, ct);
                // The sum of live holds must include this row's own hold; a smaller total means
                // the rows disagree, and the method throws rather than admitting.
                if (held.GlobalBytes < row.GlobalHoldBytes)
                    throw new InvalidOperationException(
                        "Durable relay holds are inconsistent during finalization admission.");

                // Committed usage is combined with the in-memory reserved bytes supplied through
                // _getInMemoryGlobalReservedBytes to form the base that Fits weighs the holds
                // against.
                long aggregateGlobalBytes = SaturatingAdd(
                    committedGlobalBytes,
                    _getInMemoryGlobalReservedBytes());
                // The target replaces this row's current hold, so remove that
                // hold from the held-byte view before checking.
                long currentOutsideReadModelHold = held.GlobalBytes - row.GlobalHoldBytes;
                // For example, held global bytes of 400 including this row's 100 leave 300 outside
                // it, and Fits is asked about that 300 plus the 150 target.
                if (!Fits(globalLimitBytes, aggregateGlobalBytes,
                    currentOutsideReadModelHold, targetGlobalHoldBytes))
                {
                    return DurableUploadFinalizationDisposition.GlobalCapExceeded;
                }
            }

            string now = DateTimeOffset.UtcNow.ToString("O");
            await using DbCommand update = connection.CreateCommand();
            update.Transaction = transaction;
            // Hold and status change together, so a row is never finalizing without its raised
            // global hold.
            update.CommandText = @"UPDATE durable_upload_reservations
SET global_hold_bytes = @global_hold_bytes,
    status = 'finalizing', updated_at_utc = @now
WHERE scope = @scope AND operation_id = @operation_id AND status = 'active';";
            AddKey(update, scope, operationId);
            update.AddParam("@global_hold_bytes", targetGlobalHoldBytes);
            update.AddParam("@now", now);
            int changed = await update.ExecuteNonQueryAsync(ct);
            // A zero count means the row left active after it was read, which is reported as
            // InProgress and skips the lease insert.
            if (changed != 1)
                return DurableUploadFinalizationDisposition.InProgress;

            // The lease is inserted only after the status update succeeded, so Begun is returned
            // only when a lease row exists whenever the writer fields were supplied.
            if (writerId is not null && writerScope is not null)
            {
                await InsertWriterLeaseAsync(
                    connection, transaction, writerScope, operationId, writerId, ct);
            }

            return DurableUploadFinalizationDisposition.Begun;
        }, cancellationToken);
    }

    public Task<DurableUploadCleanupDisposition> TryBeginCleanupAsync(
        string scope,
        string operationId,
        CancellationToken cancellationToken = default)
    {
        return ExecuteAdmissionAsync(async (connection, transaction, ct) =>
        {
            // Same precedence as finalization: missing row, then writers, then status.
            var row = await ReadRowAsync(connection, transaction, scope, operationId, ct);
            if (row is null)
                return DurableUploadCleanupDisposition.Missing;

            long activeWriters = await CountWritersAsync(connection, transaction, scope, operationId, ct);
            if (activeWriters > 0)
                return DurableUploadCleanupDisposition.ActiveWriters;

            // An already pending row reports CleanupPending, the same value a successful
            // transition returns, so callers treat both alike.
            if (row.Status == "cleanup_pending")
                return DurableUploadCleanupDisposition.CleanupPending;
            if (row.Status == "finalizing")
                return DurableUploadCleanupDisposition.InProgress;
            if (row.Status == "released")
                return DurableUploadCleanupDisposition.Released;
            if (row.Status != "active")
                throw new InvalidOperationException("Unknown durable upload reservation state.");

            // Only an active row reaches this point; the status guard keeps the update from
            // overwriting a row that changed meanwhile.
            await using DbCommand update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = @"UPDATE durable_upload_reservations
SET status = 'cleanup_pending', updated_at_utc = @now
WHERE scope = @scope AND operation_id = @operation_id AND status = 'active';";
            AddKey(update, scope, operationId);
            update.AddParam("@now", DateTimeOffset.UtcNow.ToString("O"));
            int changed = await update.ExecuteNonQueryAsync(ct);
            return changed == 1
                ? DurableUploadCleanupDisposition.CleanupPending
                : DurableUploadCleanupDisposition.InProgress;
        }, cancellationToken);
    }

    /// <summary>
    /// Cancels a reservation using a footprint already known by the caller.
    /// </summary>
    public async Task<DurableUploadCleanupDisposition> TryBeginCleanupWithKnownFootprintAsync(
        string scope,
        string operationId,
        string userId,
        long userHoldBytes,
        long globalHoldBytes,
        CancellationToken cancellationToken = default)
    {
        ValidateKey(scope, operationId);
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        // The same out-of-range exception is thrown whichever of the two byte counts is negative.
        if (userHoldBytes < 0 || globalHoldBytes < 0)
            throw new ArgumentOutOfRangeException(nameof(userHoldBytes));

        // Holds the user and global payload admission across the transaction, as finalization
        // does, so the state change does not overlap other admission work for this user.
        await using var payloadAdmission = await PayloadAdmissionCoordinator.EnterUserAndGlobalAsync(
            userId, cancellationToken);
        return await ExecuteAdmissionAsync(async (connection, transaction, ct) =>
        {
            var row = await ReadRowAsync(connection, transaction, scope, operationId, ct);
            if (row is null)
                return DurableUploadCleanupDisposition.Missing;

            long activeWriters = await CountWritersAsync(connection, transaction, scope, operationId, ct);
            if (activeWriters > 0)
                return DurableUploadCleanupDisposition.ActiveWriters;

            if (row.Status == "cleanup_pending")
                return DurableUploadCleanupDisposition.CleanupPending;
            if (row.Status == "finalizing")
                return DurableUploadCleanupDisposition.InProgress;
            if (row.Status == "released")
                return DurableUploadCleanupDisposition.Released;
            if (row.Status != "active")
                throw new InvalidOperationException(
                    "Unknown durable upload reservation state.");
            // The footprint is compared only for active rows; a mismatch throws instead of
            // returning a disposition, so a stale caller view cannot mark the row.
            if (userHoldBytes != row.UserHoldBytes
                || globalHoldBytes != row.GlobalHoldBytes)
            {
                throw new InvalidOperationException(
                    "Supplied upload footprint does not match the durable reservation.");
            }

            await using DbCommand update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = @"UPDATE durable_upload_reservations
SET status = 'cleanup_pending', updated_at_utc = @now
WHERE scope = @scope AND operation_id = @operation_id AND status = 'active';";
            AddKey(update, scope, operationId);
            update.AddParam("@now", DateTimeOffset.UtcNow.ToString("O"));
            int changed = await update.ExecuteNonQueryAsync(ct);
            return changed == 1
                ? DurableUploadCleanupDisposition.CleanupPending
                : DurableUploadCleanupDisposition.InProgress;
        }, cancellationToken);
    }

    /// <summary>
    /// Lets a later reservation attempt recover a payload generation stranded in
    /// the finalizing state once its finalizer lease is proven dead. No cleanup
    /// begins while a finalizer or other writer lease is still present.
    /// </summary>
    public Task<DurableUploadCleanupDisposition> TryBeginAbandonedFinalizationCleanupAsync(
        string scope,
        string operationId,
        bool finalizerLeaseProvenDead,
        CancellationToken cancellationToken = default)
    {
        return ExecuteAdmissionAsync(async (connection, transaction, ct) =>
        {
            // If the finalizer is not proven dead, leave the reservation in progress.
            if (!finalizerLeaseProvenDead)
                return DurableUploadCleanupDisposition.InProgress;

            var row = await ReadRowAsync(connection, transaction, scope, operationId, ct);
            if (row is null)
                return DurableUploadCleanupDisposition.Missing;

            // Leases are counted under both the finalizer scope and the plain scope, and any live
            // lease in either blocks cleanup.
            long activeFinalization = await CountWritersAsync(
                connection, transaction, scope + ":finalizer", operationId, ct);
            if (activeFinalization > 0
                || await CountWritersAsync(connection, transaction, scope, operationId, ct) > 0)
                return DurableUploadCleanupDisposition.ActiveWriters;
            if (row.Status == "cleanup_pending")
                return DurableUploadCleanupDisposition.CleanupPending;
            // An active row also lands here and is reported as InProgress, since this path only
            // moves rows out of finalizing.
            if (row.Status != "finalizing")
                return row.Status == "released"
                    ? DurableUploadCleanupDisposition.Released
                    : DurableUploadCleanupDisposition.InProgress;

            await using DbCommand update = connection.CreateCommand();
            update.Transaction = transaction;
            // The guard now expects finalizing rather than active, matching the only state this
            // method recovers.
            update.CommandText = @"UPDATE durable_upload_reservations
SET status = 'cleanup_pending', updated_at_utc = @now
WHERE scope = @scope AND operation_id = @operation_id AND status = 'finalizing';";
            AddKey(update, scope, operationId);
            update.AddParam("@now", DateTimeOffset.UtcNow.ToString("O"));
            int changed = await update.ExecuteNonQueryAsync(ct);
            return changed == 1
                ? DurableUploadCleanupDisposition.CleanupPending
                : DurableUploadCleanupDisposition.InProgress;
        }, cancellationToken);
    }

    /// <summary>
    /// Reopens a reservation after finalization fails before the commit,
    /// optionally releasing the finalizer's writer lease and restoring the
    /// global hold.
    /// </summary>
    public Task RestoreActiveAfterFailedFinalizationAsync(
        string scope,
        string operationId,
        CancellationToken cancellationToken = default,
        long? restoredGlobalHoldBytes = null,
        string? finalizerWriterId = null,
        string? finalizerWriterScope = null)
    {
        return ExecuteAdmissionAsync(async (connection, transaction, ct) =>
        {
            var row = await ReadRowAsync(connection, transaction, scope, operationId, ct);
            // Only a finalizing row is reopened; a missing row or any other status returns quietly
            // without validating the arguments.
            if (row is null || row.Status != "finalizing")
                return 0;
            // The restored hold must lie between zero and the current hold: with 150 held, 100 is
            // accepted and 200 throws; null keeps the current value.
            if (restoredGlobalHoldBytes is < 0
                || (restoredGlobalHoldBytes is { } restoredBytes
                    && restoredBytes > row.GlobalHoldBytes))
            {
                throw new ArgumentOutOfRangeException(nameof(restoredGlobalHoldBytes));
            }
            // The finalizer's own lease is deleted first, falling back to the plain scope when no
            // finalizer scope is given, so it does not count as an active writer below.
            if (finalizerWriterId is not null)
            {
                // Passes reaping: true to the shared lease delete.
                await DeleteWriterLeaseAsync(
                    connection, transaction,
                    finalizerWriterScope ?? scope, operationId,
                    finalizerWriterId, ct, reaping: true);
            }

            long activeWriters = await CountWritersAsync(
                connection, transaction, scope, operationId, ct);
            // Any remaining writer in the plain scope aborts the reopen with an exception, and
            // nothing in this transaction is applied by this code past that point.
            if (activeWriters > 0)
                throw new InvalidOperationException(
                    "Cannot reopen upload finalization while a writer is active.");

            await using DbCommand update = connection.CreateCommand();
            update.Transaction = transaction;
            // COALESCE keeps the stored global hold when the parameter is DBNull, so omitting
            // restoredGlobalHoldBytes changes only the status.
            update.CommandText = @"UPDATE durable_upload_reservations
SET global_hold_bytes = COALESCE(@global_hold_bytes, global_hold_bytes),
    status = 'active', updated_at_utc = @now
WHERE scope = @scope AND operation_id = @operation_id AND status = 'finalizing';";
            AddKey(update, scope, operationId);
            // A null hold is sent as DBNull.Value so the SQL COALESCE can tell "keep" from a real
            // value.
            update.AddParam("@global_hold_bytes", (object?)restoredGlobalHoldBytes ?? DBNull.Value);
            update.AddParam("@now", DateTimeOffset.UtcNow.ToString("O"));
            await update.ExecuteNonQueryAsync(ct);
            return 0;
        }, cancellationToken);
    }

    /// <summary>
    /// Reads the user's and the global durable hold totals inside the caller's
    /// transaction.
    /// </summary>
    public static Task<DurableUploadHeldBytes> GetHeldBytesInTransactionAsync(
        DbConnection connection,
        DbTransaction transaction,
        string userId,
        CancellationToken cancellationToken = default)
    {
        // Rejects a blank user id before any query; the connection and transaction belong to the
        // caller and are neither opened nor committed here.
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        return GetHeldBytesCoreAsync(connection, transaction, userId, cancellationToken);
    }

    private static async Task<DurableUploadHeldBytes> GetHeldBytesCoreAsync(
        DbConnection connection,
        DbTransaction transaction,
        string userId,
        CancellationToken ct)
    {
        await using DbCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // One scan produces both totals over live rows only: the first sums user holds for this
        // user, the second sums global holds across all users, and released rows count toward
        // neither.
        command.CommandText = @"SELECT COALESCE(SUM(CASE WHEN user_id = @user_id THEN user_hold_bytes ELSE 0 END), 0),
       COALESCE(SUM(global_hold_bytes), 0)
FROM durable_upload_reservations
WHERE status IN ('active', 'finalizing', 'cleanup_pending');";
        command.AddParam("@user_id", userId);
        await using DbDataReader reader = await command.ExecuteReaderAsync(ct);
        // An aggregate SELECT without GROUP BY yields one row even when nothing matches, and
        // COALESCE turns empty sums into 0, so this throw only fires if the reader yields no row.
        if (!await reader.ReadAsync(ct))
            throw new InvalidOperationException("Durable upload reservation totals are unavailable.");
        return new DurableUploadHeldBytes(reader.GetI64(0), reader.GetI64(1));
    }

    public async Task MarkFinalizingAsync(string scope, string operationId, CancellationToken ct = default)
    {
        // Reuses the disposition-returning path but turns anything other than Begun into an
        // exception that names the disposition.
        var disposition = await TryBeginFinalizationAsync(scope, operationId, ct);
        if (disposition != DurableUploadFinalizationDisposition.Begun)
            throw new InvalidOperationException($"Upload finalization could not begin: {disposition}.");
    }

    public Task MarkCleanupPendingAsync(string scope, string operationId, CancellationToken ct = default)
        => ChangeStateAsync(scope, operationId, "cleanup_pending", ct);

    private Task ChangeStateAsync(string scope, string operationId, string state, CancellationToken ct)
    {
        return ExecuteAdmissionAsync(async (connection, transaction, token) =>
        {
            // Released is terminal here: a released row is left untouched and the call succeeds
            // silently.
            var row = await RequireRowAsync(connection, transaction, scope, operationId, token);
            if (row.Status == "released")
                return 0;
            if (state == "finalizing" && row.Status == "cleanup_pending")
                throw new InvalidOperationException("Cleanup-pending upload reservation cannot resume finalization.");
            // The writer check applies only when moving to cleanup_pending, and it counts only the
            // plain scope.
            if (state == "cleanup_pending" && await CountWritersAsync(connection, transaction, scope, operationId, token) > 0)
                throw new InvalidOperationException("Cannot mark cleanup pending while a blob writer is active.");

            await using DbCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            // Unlike the guarded transitions above, this update accepts any non-released status,
            // so cleanup_pending can be set from active or finalizing.
            command.CommandText = @"UPDATE durable_upload_reservations
SET status = @status, updated_at_utc = @now
WHERE scope = @scope AND operation_id = @operation_id AND status <> 'released';";
            AddKey(command, scope, operationId);
            command.AddParam("@status", state);
            command.AddParam("@now", DateTimeOffset.UtcNow.ToString("O"));
            await command.ExecuteNonQueryAsync(token);
            return 0;
        }, ct);
    }

    /// <summary>
    /// Drops the user hold once finalization has committed and moves the
    /// reservation to cleanup pending. Callers may supply the remaining global
    /// hold that must stay accounted.
    /// </summary>
    public static async Task TransferToCommittedInTransactionAsync(
        DbConnection connection,
        DbTransaction transaction,
        string scope,
        string operationId,
        CancellationToken cancellationToken = default,
        long? remainingGlobalHoldBytes = null,
        string? finalizerWriterId = null,
        string? finalizerWriterScope = null)
    {
        // Runs in the caller's transaction, so the drop of the user hold commits or rolls back
        // with the caller's other writes; a missing or released row is left as is.
        var row = await ReadRowAsync(connection, transaction, scope, operationId, cancellationToken);
        if (row is null || row.Status == "released")
            return;
        if (row.PayloadBlobName is not null)
            throw new InvalidOperationException(
                "Named payload holds must use the named-payload commit transfer.");
        // The remaining global hold may only shrink: with 150 held, 0 to 150 is accepted, 151 or a
        // negative value throws, and null keeps 150.
        if (remainingGlobalHoldBytes is < 0
            || (remainingGlobalHoldBytes is { } remainingGlobal
                && remainingGlobal > row.GlobalHoldBytes))
            throw new ArgumentOutOfRangeException(nameof(remainingGlobalHoldBytes));

        // The finalizer's lease, which sits under its own scope, is removed first so that the
        // writer check below sees only ordinary writers.
        if (finalizerWriterId is not null)
        {
            await DeleteWriterLeaseAsync(
                connection, transaction,
                finalizerWriterScope ?? scope, operationId,
                finalizerWriterId, cancellationToken, reaping: true);
        }

        long activeWriters = await CountWritersAsync(connection, transaction, scope, operationId, cancellationToken);
        if (activeWriters > 0)
            throw new InvalidOperationException("Cannot commit an upload while a blob writer is active.");

        await using DbCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // The user hold is always zeroed here while the global hold is kept or lowered, and the
        // row moves to cleanup_pending from any non-released state.
        command.CommandText = @"UPDATE durable_upload_reservations
SET user_hold_bytes = 0,
    global_hold_bytes = COALESCE(@remaining_global_bytes, global_hold_bytes),
    status = 'cleanup_pending', updated_at_utc = @now
WHERE scope = @scope AND operation_id = @operation_id AND status <> 'released';";
        AddKey(command, scope, operationId);
        command.AddParam("@remaining_global_bytes", (object?)remainingGlobalHoldBytes ?? DBNull.Value);
        command.AddParam("@now", DateTimeOffset.UtcNow.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
