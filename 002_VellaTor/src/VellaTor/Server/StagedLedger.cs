using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Quota;

namespace VellaTor.Server;

/// <summary>
/// Accounting for the bytes staged but not yet drained — the finite resource
/// the staged-bytes ceiling must bound. <c>_reserved</c>
/// (<see cref="ReservedBytes"/>) holds the in-flight reservations; every
/// change to it happens under one lock, and the admission paths additionally
/// hold the global payload admission gate while they read the committed
/// staged bytes and reserve against them.
/// </summary>
public sealed class StagedCapReservationLedger
{
    private readonly object _gate = new();
    private long _reserved;

    // Monotonic lifetime totals for the charge/release path below. Their
    // difference equals _reserved as long as no release had to be clamped at
    // zero; VerifyInvariant reports any drift.
    private long _reservedEverBytes;
    private long _releasedEverBytes;

    public long ReservedBytes { get { lock (_gate) { return _reserved; } } }

    /// <summary>
    /// Checks that the current reservation equals the total ever reserved minus
    /// the total ever released. Returns <c>true</c> when they agree,
    /// <c>false</c> when the ledger has drifted (the signed divergence is
    /// available on the out parameter for diagnostics).
    /// </summary>
    public bool VerifyInvariant(out long divergenceBytes)
    {
        lock (_gate)
        {
            // This is negative after a release was clamped at zero, because the released total
            // then exceeds what was charged.
            divergenceBytes = _reservedEverBytes - _releasedEverBytes - _reserved;
            return divergenceBytes == 0;
        }
    }

    /// <summary>
    /// Reserves <paramref name="requestedBytes"/> against
    /// <paramref name="cap"/>. The committed staged-bytes read runs inside
    /// the global admission gate, so nothing can change the committed total
    /// between "how much is already committed" and "is there room for mine".
    /// <paramref name="readCommittedStagedBytes"/> is only invoked when the
    /// cap is enforced (cap &gt; 0); cap-0 moments are always granted with a
    /// zero-byte reservation. A negative request yields null.
    /// </summary>
    public StagedCapReservation TryReserve(
        long requestedBytes,
        long cap,
        Func<long> readCommittedStagedBytes)
    {
        if (requestedBytes < 0) return null;
        if (cap <= 0) return new StagedCapReservation(this, 0);

        using (PayloadAdmissionCoordinator.EnterGlobal())
            return ReserveUnderGate(requestedBytes, cap, readCommittedStagedBytes());
    }

    /// <summary>
    /// Async variant of <see cref="TryReserve"/>. It shares the same global
    /// admission gate and the same committed-bytes+in-flight check.
    /// </summary>
    public async Task<StagedCapReservation> TryReserveAsync(
        long requestedBytes,
        long cap,
        Func<CancellationToken, Task<long>> readCommittedStagedBytes,
        CancellationToken cancellationToken = default)
    {
        if (requestedBytes < 0) return null;
        if (cap <= 0) return new StagedCapReservation(this, 0);

        // Take the admission gate BEFORE reading staged bytes so the staged
        // total cannot change between this read and the reservation below.
        using System.IDisposable admissionGate =
            await PayloadAdmissionCoordinator.EnterGlobalAsync(cancellationToken);
        long committed = await readCommittedStagedBytes(cancellationToken);
        return ReserveUnderGate(requestedBytes, cap, committed);
    }

    private StagedCapReservation ReserveUnderGate(
        long requestedBytes,
        long cap,
        long committed)
    {
        lock (_gate)
        {
            if (!QuotaGate.Allows(committed, _reserved, requestedBytes, cap))
                return null;
            _reserved += requestedBytes;

            // This total moves together with _reserved under the same lock, so VerifyInvariant
            // sees both changes or neither.
            _reservedEverBytes += requestedBytes;
            return new StagedCapReservation(this, requestedBytes);
        }
    }

    /// <summary>
    /// Atomically resizes an already-held reservation to
    /// <paramref name="requestedBytes"/>, re-checking the cap against the
    /// committed total plus every other reservation — without ever
    /// momentarily holding both the old and the new size.
    /// </summary>
    internal bool TryResize(
        StagedCapReservation reservation,
        long requestedBytes,
        long cap,
        Func<long> readCommittedStagedBytes)
    {
        if (requestedBytes < 0) return false;
        using (PayloadAdmissionCoordinator.EnterGlobal())
        {
            lock (_gate)
            {
                long previousBytes = reservation.BytesForLedger;
                // A reservation holding more than the ledger total would make the remainder
                // negative; throwing here leaves both the ledger and the reservation unchanged.
                if (previousBytes > _reserved)
                {
                    throw new InvalidOperationException(
                        "Staged-cap reservation exceeds its ledger total.");
                }

                return ResizeUnderLock(reservation, requestedBytes, cap, previousBytes,
                    readCommittedStagedBytes());
            }
        }
    }

    /// <summary>
    /// Resize entered with the admission gate already held by the caller and
    /// the committed staged bytes already read under it.
    /// </summary>
    internal bool TryResizeUnderGate(
        StagedCapReservation reservation,
        long requestedBytes,
        long cap,
        long committed)
    {
        if (requestedBytes < 0) return false;
        lock (_gate)
        {
            long previousBytes = reservation.BytesForLedger;
            // Same guard as TryResize: a negative remainder is refused before anything changes.
            if (previousBytes > _reserved)
            {
                throw new InvalidOperationException(
                    "Staged-cap reservation exceeds its ledger total.");
            }

            return ResizeUnderLock(reservation, requestedBytes, cap, previousBytes, committed);
        }
    }

    private bool ResizeUnderLock(
        StagedCapReservation reservation,
        long requestedBytes,
        long cap,
        long previousBytes,
        long committed)
    {
        // This reservation's own bytes come out first, so the cap check weighs the new size
        // against everything else only. Example: _reserved is 300, of which this reservation holds
        // 100; resizing to 150 checks committed + 200 + 150 against the cap, not committed + 300 +
        // 150.
        long remainder = _reserved - previousBytes;

        // cap <= 0 = unenforced: always allowed. Otherwise apply the same
        // QuotaGate check as a fresh reservation, against the committed +
        // reserved total with this reservation's own previous bytes removed.
        if (cap > 0 && !QuotaGate.Allows(committed, remainder, requestedBytes, cap))
            return false;

        // With cap <= 0 the resize records zero bytes and gives back the whole previous amount,
        // whatever requestedBytes was. Example: a reservation holding 100 resized with cap 0
        // lowers _reserved by 100 and adds 100 to the released total.
        _reserved = remainder + (cap > 0 ? requestedBytes : 0);
        long newBytes = cap > 0 ? requestedBytes : 0;

        // Keep the monotonic totals in lockstep with the actual delta, so a
        // resize that GROWS the held reservation registers as an increase and
        // one that shrinks it registers as a release. Equal sizes touch
        // neither total.
        long delta = newBytes - previousBytes;
        if (delta > 0)
            _reservedEverBytes += delta;
        else if (delta < 0)
            _releasedEverBytes += -delta;

        reservation.SetBytesForLedger(this, newBytes);
        return true;
    }

    internal void Release(long bytes)
    {
        // Zero and negative amounts return before the admission gate is entered.
        if (bytes <= 0) return;
        using (PayloadAdmissionCoordinator.EnterGlobal())
            ReleaseCore(bytes, strict: false);
    }

    /// <summary>
    /// Called from CompleteDurableTransfer while that reservation's _sync is held.
    /// </summary>
    internal void DetachForDurableTransfer(long bytes)
    {
        // Durable transfer is an exact owner transfer, not a best-effort
        // release: an underflow here throws instead of being clamped.
        ReleaseCore(bytes, strict: true);
    }

    private void ReleaseCore(long bytes, bool strict)
    {
        if (bytes <= 0) return;
        lock (_gate)
        {
            long remainder = _reserved - bytes;
            if (strict && remainder < 0)
            {
                throw new InvalidOperationException(
                    "Staged-cap reservation exceeds its ledger total during durable transfer.");
            }

            // The lifetime released total takes the full requested amount even when the clamp
            // drops part of it, so VerifyInvariant then reports the clamped part. Example: with 40
            // held, releasing 100 leaves _reserved at 0 and a divergence of -60.
            _reserved = Math.Max(0, remainder);

            _releasedEverBytes += bytes;
            if (remainder < 0)
            {
                // A release arrived without a matching charge. Surface it for
                // operator diagnostics; the clamp above keeps the value defined.
                Telemetry.CaptureNotice(
                    $"StagedCapReservationLedger release underflow by {-remainder} bytes " +
                    $"(released {bytes} with less in flight); clamped to 0.",
                    "relay-capacity",
                    new[] { "staged-cap-release-underflow" });
            }
        }
    }
}

/// <summary>
/// One holder's in-flight bytes against the staged-bytes cap. Disposing
/// releases whatever amount is still held. <see cref="TryResize"/> and
/// <see cref="TryResizeAsync"/> atomically move the held amount to a new size
/// instead of adding a second reservation. Durable transfer
/// (<see cref="TryBeginDurableTransfer"/> / <see cref="CompleteDurableTransfer"/>)
/// pins the reservation while its bytes move to another owner; Dispose waits
/// until the transfer has decided whether to detach or keep the bytes.
/// </summary>
public sealed class StagedCapReservation : IDisposable
{
    private StagedCapReservationLedger _ledger;
    private long _bytes;
    private bool _durableTransferPending;

    // Guards _ledger/_bytes/_durableTransferPending. Lock order is _sync ->
    // ledger lock, never the reverse.
    private readonly object _sync = new();

    internal StagedCapReservation(StagedCapReservationLedger ledger, long bytes)
    {
        _ledger = ledger;
        _bytes = bytes;
    }

    public long ReservedBytes { get { lock (_sync) return _bytes; } }
    /// <summary>
    /// This read takes no _sync because the ledger reads it while the caller already holds _sync.
    /// </summary>
    internal long BytesForLedger => _bytes;

    internal bool IsHeld { get { lock (_sync) return _ledger is not null; } }

    // Called by the ledger under its own lock while the caller holds _sync.
    internal void SetBytesForLedger(StagedCapReservationLedger ledger, long bytes)
    {
        // After Dispose or a completed transfer _ledger is null, so a resize through a stale
        // reference throws here instead of changing bytes the ledger no longer counts.
        if (!ReferenceEquals(_ledger, ledger))
            throw new ObjectDisposedException(nameof(StagedCapReservation));

        _bytes = bytes;
    }

    /// <summary>
    /// Resizes the held reservation; returns false once disposed, while a
    /// durable transfer is pending, or when the cap denies the new size.
    /// </summary>
    public bool TryResize(
        long requestedBytes,
        long cap,
        Func<long> readCommittedStagedBytes)
    {
        // The admission gate is taken and the committed bytes are read outside _sync, in the
        // same order as TryResizeAsync; the resize itself then runs under _sync.
        StagedCapReservationLedger ledger;
        lock (_sync)
        {
            ledger = _ledger;
            if (ledger is null || _durableTransferPending) return false;
        }

        using (PayloadAdmissionCoordinator.EnterGlobal())
        {
            long committedStaged = readCommittedStagedBytes();
            lock (_sync)
                return ReferenceEquals(_ledger, ledger) && !_durableTransferPending &&
                    ledger.TryResizeUnderGate(this, requestedBytes, cap, committedStaged);
        }
    }

    /// <summary>
    /// Async resize. The admission gate is taken and the committed staged
    /// bytes are read outside <c>_sync</c>; the resize itself then runs under
    /// <c>_sync</c> only if the reservation still belongs to the same ledger
    /// and no durable transfer has started meanwhile.
    /// </summary>
    public async Task<bool> TryResizeAsync(
        long requestedBytes,
        long cap,
        Func<System.Threading.CancellationToken, Task<long>> readCommittedStagedBytes,
        System.Threading.CancellationToken cancellationToken = default)
    {
        StagedCapReservationLedger ledger;
        lock (_sync)
        {
            ledger = _ledger;
            if (ledger is null || _durableTransferPending) return false;
        }

        // The admission gate must be taken BEFORE the committed-staged-bytes
        // read so the committed total cannot change before the resize.
        using System.IDisposable admissionGate =
            await PayloadAdmissionCoordinator.EnterGlobalAsync(cancellationToken)
                .ConfigureAwait(true);
        long committedStaged = await readCommittedStagedBytes(cancellationToken).ConfigureAwait(true);

        lock (_sync)
        {
            // The awaits above run without _sync, so Dispose or a durable transfer may have
            // happened meanwhile; both are checked again before the ledger is touched.
            return ReferenceEquals(_ledger, ledger) && !_durableTransferPending &&
                ledger.TryResizeUnderGate(this, requestedBytes, cap, committedStaged);
        }
    }

    /// <summary>
    /// Marks this reservation as being transferred to another owner and
    /// returns the held bytes. Fails once disposed or while another transfer
    /// is pending.
    /// </summary>
    internal bool TryBeginDurableTransfer(out long bytes)
    {
        lock (_sync)
        {
            if (_ledger is null || _durableTransferPending)
            {
                bytes = 0;
                return false;
            }

            _durableTransferPending = true;
            bytes = _bytes;
            return true;
        }
    }

    internal void CompleteDurableTransfer(bool committed)
    {
        lock (_sync)
        {
            // Completing without a pending transfer does nothing, so a second completion changes
            // nothing.
            if (!_durableTransferPending) return;

            try
            {
                // When committed is false the bytes stay with this reservation, and a later
                // Dispose releases them.
                if (committed)
                {
                    StagedCapReservationLedger ledger =
                        _ledger ?? throw new ObjectDisposedException(
                            nameof(StagedCapReservation));
                    ledger.DetachForDurableTransfer(_bytes);
                    _ledger = null;
                    // The bytes now belong to the new owner and _ledger is null, so there is
                    // nothing left for the finalizer to reclaim.
                    System.GC.SuppressFinalize(this);
                }
            }
            finally
            {
                // This runs even when the detach throws, so the pending flag never sticks and
                // Dispose callers blocked in Monitor.Wait are woken.
                _durableTransferPending = false;
                System.Threading.Monitor.PulseAll(_sync);
            }
        }
    }

    public void Dispose()
    {
        StagedCapReservationLedger ledger;
        long bytes;
        lock (_sync)
        {
            // Wait until a pending durable transfer has decided whether the
            // bytes moved to their new owner.
            while (_durableTransferPending) System.Threading.Monitor.Wait(_sync);
            // A null ledger means there is nothing left to release.
            ledger = _ledger;
            if (ledger is null) return;
            _ledger = null;
            bytes = _bytes;
        }
        // Release enters the admission gate. It runs after _sync has been let go, so _sync is not
        // held while waiting for the gate.
        System.GC.SuppressFinalize(this);
        ledger.Release(bytes);
    }

    /// <summary>
    /// Backstop for a reservation dropped without Dispose: releases whatever
    /// the object still holds and surfaces the leak as a Telemetry notice.
    /// </summary>
    ~StagedCapReservation()
    {
        try
        {
            StagedCapReservationLedger ledger;
            long bytes;
            lock (_sync)
            {
                ledger = _ledger;
                if (ledger is null) return; // explicitly disposed already
                _ledger = null;
                bytes = _bytes;
            }

            ledger.Release(bytes);
            // A zero-byte reservation, as handed out when the cap is unenforced, is reclaimed
            // without a notice.
            if (bytes > 0)
            {
                Telemetry.CaptureNotice(
                    $"StagedCapReservation leaked (finalized without Dispose); " +
                    $"reclaimed {bytes} in-flight bytes. A commit path is missing " +
                    $"a Dispose.",
                    "relay-capacity",
                    new[] { "staged-cap-reservation-leaked" });
            }
        }
        catch
        {
            // Finalizers must never throw.
        }
    }
}

/// <summary>
/// Helpers over the staged_blobs ledger: status reads, expiry, repair
/// requests, folder cleanup and orphan expiry.
/// </summary>
public static class StagedLedger
{
    /// <summary>
    /// Folder-scoped removal of the staged_blob_acks rows and staged_blobs rows
    /// that belong to the folder's file records.
    /// </summary>
    private const string DeleteAcksSql = @"DELETE FROM staged_blob_acks
WHERE record_id IN (SELECT id FROM file_records WHERE folder_id = @folder_id);";
    private const string DeleteBlobsSql = @"DELETE FROM staged_blobs
WHERE id IN (SELECT id FROM file_records WHERE folder_id = @folder_id);";

    /// <summary>
    /// In SQL, NOT IN against a subquery that yields a NULL matches no row at all, which is why
    /// change_events is filtered to non-null record_id. Only 'staged' rows are expired; 'acked'
    /// rows are left as they are.
    /// </summary>
    private const string ExpireOrphansSql = @"UPDATE staged_blobs
SET status = 'expired'
WHERE status = 'staged'
  AND id NOT IN (SELECT id FROM file_records)
  AND id NOT IN (SELECT record_id FROM change_events WHERE record_id IS NOT NULL);";

    /// <summary>
    /// Current staged_blobs status for a record id, or null if no staged row
    /// exists.
    /// </summary>
    public static async Task<string> GetStatusAsync(string dbPath, string id)
    {
        await using DbConnection conn = ServerDb.Create(dbPath);
        await conn.OpenAsync();

        DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT status FROM staged_blobs WHERE id = @id LIMIT 1;";
        cmd.AddParam("@id", id);

        object scalar = await cmd.ExecuteScalarAsync();
        // A missing row and a NULL status both come back as null.
        return scalar as string;
    }

    /// <summary>
    /// One staged_blobs status for each supplied record id. Missing ids are
    /// omitted. A single IN query avoids one read per id.
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, string>> GetStatusesAsync(
        string dbPath,
        IReadOnlyCollection<string> ids)
    {
        Dictionary<string, string> result = new(StringComparer.Ordinal);
        // An empty collection returns without opening a connection, which also keeps the IN list
        // from being empty.
        if (ids.Count == 0) return result;

        await using DbConnection conn = ServerDb.Create(dbPath);
        await conn.OpenAsync();

        DbCommand cmd = conn.CreateCommand();
        List<string> parameterNames = new(ids.Count);
        int index = 0;
        // Duplicates are bound only once, and the ordinal comparison matches the result
        // dictionary's comparer.
        foreach (string id in ids.Distinct(StringComparer.Ordinal))
        {
            string parameterName = $"@id{index++}";
            parameterNames.Add(parameterName);
            cmd.AddParam(parameterName, id);
        }

        cmd.CommandText =
            $"SELECT id, status FROM staged_blobs WHERE id IN ({string.Join(',', parameterNames)});";

        await using DbDataReader reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            result[reader.GetString(0)] = reader.GetString(1);
        return result;
    }

    /// <summary>
    /// Bytes that committing an upload of <paramref name="relativePath"/> into
    /// <paramref name="folderId"/> would supersede — the user's staged rows at
    /// the same folder + (case-insensitive) path that no sync package item
    /// references.
    /// </summary>
    public static async Task<long> GetSupersededStagedBytesForPathAsync(
        DbConnection conn,
        string userId,
        string folderId,
        string relativePath,
        CancellationToken cancellationToken = default)
    {
        DbCommand cmd = SupersededStagedBytesForPathCommand(
            conn, userId, folderId, relativePath);
        await using (cmd)
        {
            object scalar = await cmd.ExecuteScalarAsync(cancellationToken);
            // COALESCE turns an empty match into 0 instead of NULL, so Convert.ToInt64 always gets
            // a number.
            return Convert.ToInt64(scalar);
        }
    }

    // Pure command factory: every parameter is bound here, the caller owns
    // the command.
    internal static DbCommand SupersededStagedBytesForPathCommand(
        DbConnection conn,
        string userId,
        string folderId,
        string relativePath)
    {
        DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT COALESCE(SUM(sb.size_bytes), 0)
FROM staged_blobs sb
JOIN file_records fr ON fr.id = sb.id
WHERE sb.user_id = @user_id
  AND sb.status = 'staged'
  AND fr.folder_id = @folder_id
  AND fr.relative_path = @relative_path COLLATE NOCASE
  AND NOT EXISTS (
      SELECT 1 FROM sync_package_items spi WHERE spi.record_id = sb.id
  );";
        cmd.AddParam("@user_id", userId);
        cmd.AddParam("@folder_id", folderId);
        cmd.AddParam("@relative_path", relativePath);
        return cmd;
    }

    /// <summary>
    /// Expires a staged row whose status is still 'staged' or 'acked'.
    /// Returns true when a row was expired.
    /// </summary>
    public static async Task<bool> ExpireAsync(string dbPath, string id)
    {
        await using DbConnection conn = ServerDb.Create(dbPath);
        await conn.OpenAsync();
        return await ExpireAsync(conn, id);
    }

    /// <summary>
    /// ExpireAsync over an open connection.
    /// </summary>
    public static async Task<bool> ExpireAsync(DbConnection conn, string id)
    {
        DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = @"UPDATE staged_blobs
SET status = 'expired'
WHERE id = @id AND status IN ('staged', 'acked');";
        cmd.AddParam("@id", id);
        // Rows that are already 'expired', or in any other status, are not matched, so a repeated
        // call returns false.
        int affected = await cmd.ExecuteNonQueryAsync();
        return affected > 0;
    }

    /// <summary>
    /// True for the drained statuses 'acked' and 'expired'.
    /// </summary>
    public static bool IsDrainedStatus(string status) =>
        string.Equals(status, "acked", StringComparison.Ordinal) ||
        string.Equals(status, "expired", StringComparison.Ordinal);

    /// <summary>
    /// Records that a re-stage of this encrypted copy was requested. Only rows
    /// in 'expired' status are stamped. Returns true when a row was updated.
    /// </summary>
    public static async Task<bool> MarkRestageRequestedAsync(
        string dbPath,
        string id,
        DateTimeOffset requestedAtUtc)
    {
        await using DbConnection conn = ServerDb.Create(dbPath);
        await conn.OpenAsync();

        DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = @"UPDATE staged_blobs
SET restage_requested_at_utc = @requested_at_utc
WHERE id = @id AND status = 'expired';";
        cmd.AddParam("@id", id);
        // The UTC instant is stored as ISO 8601 round-trip text.
        cmd.AddParam("@requested_at_utc", requestedAtUtc.UtcDateTime.ToString("O"));

        int affected = await cmd.ExecuteNonQueryAsync();
        return affected > 0;
    }

    /// <summary>
    /// True when an expired row for this record carries a re-stage request.
    /// </summary>
    public static async Task<bool> IsRestageRequestedAsync(string dbPath, string id)
    {
        await using DbConnection conn = ServerDb.Create(dbPath);
        await conn.OpenAsync();

        DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT 1
FROM staged_blobs
WHERE id = @id
  AND status = 'expired'
  AND restage_requested_at_utc IS NOT NULL
LIMIT 1;";
        cmd.AddParam("@id", id);

        object scalar = await cmd.ExecuteScalarAsync();
        return scalar is not null;
    }

    public static async Task<int> DeleteFolderStagedLedgerAsync(
        DbConnection conn,
        DbTransaction tx,
        string folderId)
    {
        DbCommand cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = DeleteAcksSql;
        cmd.AddParam("@folder_id", folderId);
        // Both deletes run on the caller's transaction, so they commit or roll back together. Only
        // the staged_blobs count is returned; deleted ack rows are not counted.
        await cmd.ExecuteNonQueryAsync();

        DbCommand blobs = conn.CreateCommand();
        blobs.Transaction = tx;
        blobs.CommandText = DeleteBlobsSql;
        blobs.AddParam("@folder_id", folderId);
        int purged = await blobs.ExecuteNonQueryAsync();
        return purged;
    }

    public static async Task<int> DeleteFolderStagedLedgerAsync(string dbPath, string folderId)
    {
        await using DbConnection conn = ServerDb.Create(dbPath);
        await conn.OpenAsync();
        await using DbTransaction tx = conn.BeginTransaction();
        int purged = await DeleteFolderStagedLedgerAsync(conn, tx, folderId);
        // This is reached only when both deletes succeed. Otherwise disposing the uncommitted
        // transaction rolls it back.
        tx.Commit();
        return purged;
    }

    /// <summary>
    /// Ensures a file record's missing blob has an 'expired' staged row:
    /// inserts one when the record exists but has no row, or flips an
    /// existing row to 'expired'. Returns true when a row was written.
    /// </summary>
    public static async Task<bool> EnsureMissingBlobIsRestageableAsync(
        string dbPath,
        string id,
        string storedFileName,
        long sizeBytes)
    {
        await using DbConnection conn = ServerDb.Create(dbPath);
        await conn.OpenAsync();

        DbCommand cmd = conn.CreateCommand();
        // The SELECT with WHERE EXISTS inserts nothing when no file record exists, and the
        // conflict update skips rows already 'expired', so both cases return false. An existing
        // row keeps its stored_file_name and size_bytes; only its status changes.
        cmd.CommandText = @"INSERT INTO staged_blobs
    (id, stored_file_name, size_bytes, status, staged_at_utc, acked_at_utc,
     origin_device_id, user_id)
SELECT
    @id, @stored_file_name, @size_bytes, 'expired', @staged_at_utc, NULL,
    NULL, NULL
WHERE EXISTS (SELECT 1 FROM file_records WHERE id = @id)
ON CONFLICT(id) DO UPDATE SET
    status = 'expired'
WHERE staged_blobs.status <> 'expired';";
        cmd.AddParam("@id", id);
        cmd.AddParam("@stored_file_name", storedFileName);
        cmd.AddParam("@size_bytes", sizeBytes);
        // This timestamp applies only when a new row is inserted.
        cmd.AddParam("@staged_at_utc", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));

        int affected = await cmd.ExecuteNonQueryAsync();
        return affected > 0;
    }

    /// <summary>
    /// Expires staged rows that neither a file record nor a change event
    /// references any more. Returns the number of rows expired.
    /// </summary>
    public static async Task<int> ExpireOrphanedStagedBlobsAsync(
        DbConnection conn,
        DbTransaction tx = null)
    {
        DbCommand cmd = conn.CreateCommand();
        // Without a transaction the update runs on its own, outside any explicit transaction.
        if (tx is not null) cmd.Transaction = tx;

        cmd.CommandText = ExpireOrphansSql;

        int affected = await cmd.ExecuteNonQueryAsync();
        return affected;
    }

    public static async Task<int> ExpireOrphanedStagedBlobsAsync(string dbPath)
    {
        await using DbConnection conn = ServerDb.Create(dbPath);
        await conn.OpenAsync();
        await using DbTransaction tx = conn.BeginTransaction();
        int affected = await ExpireOrphanedStagedBlobsAsync(conn, tx);
        tx.Commit();
        return affected;
    }
}

/// <summary>
/// Detects staged bytes held at or above a fill fraction of the cap without
/// any change for at least <see cref="MinimumDuration"/>.
///
/// Semantics: an Observe at/above the threshold starts a plateau episode; once
/// the same value has been observed for at least MinimumDuration it reports
/// true exactly once per episode. Any change in staged bytes restarts the
/// episode clock; dropping below the threshold resets the detector entirely.
/// </summary>
internal sealed class StagedPlateauDetector
{
    public const double DefaultFillFraction = 0.50;
    public static readonly TimeSpan DefaultMinimumDuration = TimeSpan.FromHours(2);

    private long? _plateauBytes;
    private DateTimeOffset _plateauSinceUtc;
    private bool _reportedThisEpisode;

    public StagedPlateauDetector(
        double fillFraction = DefaultFillFraction,
        TimeSpan? minimumDuration = null)
    {
        if (fillFraction is <= 0 or > 1)
            throw new ArgumentOutOfRangeException(nameof(fillFraction));

        FillFraction = fillFraction;
        // A null duration falls back to two hours.
        MinimumDuration = minimumDuration ?? DefaultMinimumDuration;
    }

    public double FillFraction { get; }
    public TimeSpan MinimumDuration { get; }

    /// <summary>
    /// Feeds staged bytes held right now; returns true once per episode when
    /// the plateau has lasted long enough, with its age in
    /// <paramref name="heldFor"/>.
    /// </summary>
    public bool Observe(
        long stagedBytes, long capBytes, DateTimeOffset nowUtc, out TimeSpan heldFor)
    {
        heldFor = TimeSpan.Zero;

        // A value below the threshold (or no cap) ends any in-flight episode.
        if (capBytes <= 0 || stagedBytes < (long)(capBytes * FillFraction))
        {
            // The threshold truncates toward zero: a cap of 1001 at 0.50 gives 500, so 499 resets
            // here and exactly 500 does not.
            Reset();
            return false;
        }

        // A different value at or above the threshold starts a fresh episode. The first
        // observation of a value never reports, so a report needs at least two Observe calls with
        // the same value.
        if (_plateauBytes != stagedBytes)
        {
            _plateauBytes = stagedBytes;
            _plateauSinceUtc = nowUtc;
            _reportedThisEpisode = false;
            return false;
        }

        // After a report the same value stays silent until it changes or drops below the
        // threshold.
        if (_reportedThisEpisode) return false;

        // Age runs from the first observation of the current value, not from when the threshold
        // was first crossed. Example: with the two-hour default, a value first seen at t and seen
        // again at t + 2h reports at that second call with heldFor of two hours.
        TimeSpan age = nowUtc - _plateauSinceUtc;
        if (age < MinimumDuration) return false;

        _reportedThisEpisode = true;
        heldFor = age;
        return true;
    }

    private void Reset()
    {
        _plateauBytes = null;
        _plateauSinceUtc = default;
        _reportedThisEpisode = false;
    }
}
