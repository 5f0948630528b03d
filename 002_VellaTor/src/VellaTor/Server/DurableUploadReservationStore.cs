/*
 * Keeps upload quota reservations in a database table so that they survive restarts, and turns
 * in-memory quota holds into durable reservation rows that carry writer leases. Every admission
 * runs in one transaction that first bumps a single gate row, so concurrent admissions against the
 * same database are serialized. Inside that transaction, committed usage from a caller-supplied
 * reader is added to the live in-memory reserved totals, and the combined figure goes to the
 * shared reservation step. Promotion paths first claim the in-memory holds with
 * TryBeginDurableTransfer. They finish those transfers with committed: true only after the
 * transaction commits, and otherwise undo them in finally blocks. Each writer id is placed in
 * ActiveLocalWriterIds before its lease row exists and is removed again unless the lease is handed
 * back to the caller.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using VellaTor.Core.Data;
using VellaTor.Core.Startup;

namespace VellaTor.Server;

public sealed partial class DurableUploadReservationStore
{
    private const byte OwnedDegradedLinuxWriter = 1;

    private readonly Func<DbConnection> _createConnection;
    private readonly Func<string, long> _getInMemoryUserReservedBytes;
    private readonly Func<long> _getInMemoryGlobalReservedBytes;
    private static int _ownershipDegradedReported;

    /// <summary>
    /// Recomputed on every read. On Linux it calls TryGetHostMachineId, and on any other OS it
    /// returns NonLinuxHostMachineId.
    /// </summary>
    private static string HostMachineId =>
        OperatingSystem.IsLinux() ? TryGetHostMachineId() : NonLinuxHostMachineId;

    public static string CurrentProcessInstance => ProcessInstanceId;

    public static string CurrentHostMachineId => HostMachineId;

    /// <summary>
    /// Settable from the same assembly, so the Linux ownership capture can be swapped for another
    /// delegate. By default it points at LinuxProcessOwnership.CaptureCurrent.
    /// </summary>
    internal Func<string?> CaptureLinuxOwnership { get; set; } =
        LinuxProcessOwnership.CaptureCurrent;

    /// <summary>
    /// Replaceable in the same way as CaptureLinuxOwnership. It receives an int and a string and
    /// reports liveness, and defaults to LinuxProcessOwnership.Observe.
    /// </summary>
    internal Func<int, string, LinuxProcessOwnershipLiveness> ObserveLinuxOwnership { get; set; } =
        LinuxProcessOwnership.Observe;

    public DurableUploadReservationStore(
        string metadataDbPath,
        Func<DbConnection>? createConnection = null,
        Func<string, long>? getInMemoryUserReservedBytes = null,
        Func<long>? getInMemoryGlobalReservedBytes = null)
    {
        // Without a factory, each operation creates a fresh connection from metadataDbPath.
        // Callers own disposal through the await using blocks below.
        _createConnection = createConnection ?? (() => ServerDb.Create(metadataDbPath));
        // The default in-memory providers report zero, so admission then counts only durable
        // committed usage.
        _getInMemoryUserReservedBytes = getInMemoryUserReservedBytes ?? (_ => 0);
        _getInMemoryGlobalReservedBytes = getInMemoryGlobalReservedBytes ?? (() => 0);
    }

    /// <summary>
    /// Runs action inside one gated transaction and commits only if action returns normally. If
    /// action or the gate throws, the await using disposal of the uncommitted transaction rolls it
    /// back. Any value the action returns is committed, including failure dispositions, so callers
    /// must not write rows they later want undone.
    /// </summary>
    public async Task<T> ExecuteAdmissionAsync<T>(
        Func<DbConnection, DbTransaction, CancellationToken, Task<T>> action,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(action);

        await using var connection = _createConnection();
        await connection.OpenAsync(cancellationToken);
        // Microsoft.Data.Sqlite's BeginTransaction(deferred: false) takes the write lock when the
        // transaction begins rather than at the first write. Two admissions therefore cannot both
        // read usage before either one writes.
        await using DbTransaction transaction =
            connection is Microsoft.Data.Sqlite.SqliteConnection sqliteConnection
                ? sqliteConnection.BeginTransaction(deferred: false)
                : await connection.BeginTransactionAsync(cancellationToken);

        // The gate write comes before action reads anything, so every read inside action sees
        // state that no other gated admission can change until this commit.
        await AcquireGateInTransactionAsync(connection, transaction, cancellationToken);
        T result = await action(connection, transaction, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// Serializes admissions by incrementing generation on the single gate row with id 1. Every
    /// gated transaction writes that same row, so a second transaction waits until the first
    /// finishes. It is public and takes an existing transaction so that other callers can join the
    /// same gate.
    /// </summary>
    public static async Task AcquireGateInTransactionAsync(
        DbConnection connection,
        DbTransaction transaction,
        CancellationToken cancellationToken = default)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            UPDATE durable_upload_reservation_gate
            SET generation = generation + 1
            WHERE id = 1;
            """;
        int changed = await command.ExecuteNonQueryAsync(cancellationToken);
        // Zero changed rows means the gate row was never seeded; the method throws instead of
        // continuing without serialization.
        if (changed != 1)
        {
            throw new InvalidOperationException(
                "Durable upload reservation gate is missing.");
        }
    }

    /// <summary>
    /// Reserves quota for request against durable usage plus all live in-memory holds. It runs
    /// inside the payload admission coordinator and then inside a gated transaction.
    /// onGrantedInTransaction runs in the same transaction only for Granted or Replay, so whatever
    /// it writes commits or rolls back together with the reservation.
    /// </summary>
    public async Task<DurableUploadReservationResult> TryReserveAsync(
        DurableUploadReservationRequest request,
        Func<DbConnection, DbTransaction, CancellationToken, Task<DurableUploadCommittedUsage>> readCommittedUsage,
        CancellationToken cancellationToken = default,
        Func<DbConnection, DbTransaction, CancellationToken, Task>? onGrantedInTransaction = null,
        bool reopenReleasedSession = false,
        Func<CancellationToken, Task<bool>>? reopenProofInTransaction = null)
    {
        Validate(request);
        ArgumentNullException.ThrowIfNull(readCommittedUsage);

        // The coordinator is entered for this user before the database transaction opens and is
        // held until the method returns.
        await using var payloadAdmission =
            await PayloadAdmissionCoordinator.EnterUserAndGlobalAsync(
                request.UserId,
                cancellationToken);
        return await ExecuteAdmissionAsync(async (connection, transaction, ct) =>
        {
            var committed = await readCommittedUsage(connection, transaction, ct);
            // Adds the whole in-memory user and global reserved totals, because this request holds
            // no in-memory bytes of its own. For example, durable user usage of 700 plus 200 held
            // in memory is treated as 900 committed.
            committed = new DurableUploadCommittedUsage(
                SaturatingAdd(committed.UserBytes, _getInMemoryUserReservedBytes(request.UserId)),
                SaturatingAdd(committed.GlobalBytes, _getInMemoryGlobalReservedBytes()));
            // Reopening a released row requires reopenReleasedSession, a proof delegate, and a row
            // whose status is "released". If the proof returns false, the result is Released and
            // no reservation is attempted. When reopenProofInTransaction is null, this check is
            // skipped entirely.
            if (reopenReleasedSession &&
                reopenProofInTransaction is not null &&
                await ReadRowAsync(
                    connection,
                    transaction,
                    request.Scope,
                    request.OperationId,
                    ct) is { Status: "released" } &&
                !await reopenProofInTransaction(ct))
            {
                return new DurableUploadReservationResult(
                    DurableUploadReservationDisposition.Released);
            }
            // reopenReleased is always false here; only reopenReleasedSession is passed on to the
            // shared reservation step.
            var reservation = await TryReserveInTransactionAsync(
                connection,
                transaction,
                request,
                committed,
                ct,
                reopenReleased: false,
                reopenReleasedSession: reopenReleasedSession);
            if (reservation.Disposition is DurableUploadReservationDisposition.Granted
                or DurableUploadReservationDisposition.Replay && onGrantedInTransaction is not null)
            {
                await onGrantedInTransaction(connection, transaction, ct);
            }
            return reservation;
        }, cancellationToken);
    }

    /// <summary>
    /// Moves one in-memory user hold and its global hold into a durable named-payload row and
    /// inserts a writer lease in the same transaction. The in-memory holds are marked as
    /// transferred only after that commit, so a failure at any point leaves them as they were. Any
    /// mismatch of user or byte counts yields Conflict with no lease.
    /// </summary>
    public async Task<DurableNamedPayloadPromotionResult>
        TryPromoteInMemoryToNamedPayloadAsync(
        DurableNamedPayloadHoldRequest request,
        QuotaReservation userReservation,
        StagedCapReservation globalReservation,
        Func<DbConnection, DbTransaction, CancellationToken, Task<DurableUploadCommittedUsage>>
            readCommittedUsage,
        CancellationToken cancellationToken = default,
        bool reopenReleased = false)
    {
        Validate(request);
        ArgumentNullException.ThrowIfNull(userReservation);
        ArgumentNullException.ThrowIfNull(globalReservation);
        ArgumentNullException.ThrowIfNull(readCommittedUsage);

        var scope = request.Scope;
        var operationId = request.OperationId;
        var payloadBlobName = request.PayloadBlobName;
        // The only accepted mismatch of user ids is a request user of "anonymous-relay" paired
        // with a reservation whose ledger user id is the empty string. Every other pairing must
        // have equal ids under ordinal comparison.
        bool anonymousLedger =
            string.Equals(
                request.UserId,
                "anonymous-relay",
                StringComparison.Ordinal) &&
            string.Equals(userReservation.UserId, string.Empty, StringComparison.Ordinal);
        if (!anonymousLedger &&
            !string.Equals(request.UserId, userReservation.UserId, StringComparison.Ordinal))
        {
            return new DurableNamedPayloadPromotionResult(
                DurableUploadReservationDisposition.Conflict,
                scope,
                operationId,
                payloadBlobName,
                WriterLease: null);
        }
        // Claims the user hold for transfer and reads its byte count. From here on,
        // userTransferPending makes the outer finally undo the claim with committed: false on any
        // early return or exception.
        if (!userReservation.TryBeginDurableTransfer(out long inMemoryUserBytes))
        {
            return new DurableNamedPayloadPromotionResult(
                DurableUploadReservationDisposition.Conflict,
                scope,
                operationId,
                payloadBlobName,
                WriterLease: null);
        }
        bool userTransferPending = true;
        bool globalTransferPending = false;
        try
        {
            // The global hold is claimed after the user hold. The outer finally undoes them in
            // reverse order, global first.
            if (!globalReservation.TryBeginDurableTransfer(
                out long inMemoryGlobalBytes))
            {
                return new DurableNamedPayloadPromotionResult(
                    DurableUploadReservationDisposition.Conflict,
                    scope,
                    operationId,
                    payloadBlobName,
                    WriterLease: null);
            }
            globalTransferPending = true;
            // The user hold must equal the requested quota bytes exactly. A zero global hold is
            // accepted for any request, but a positive one must equal request.GlobalBytes.
            // Example: UserQuotaBytes 100 with a claimed hold of 100 and a global hold of 0
            // passes, while a global hold of 50 against GlobalBytes 80 is a Conflict.
            if (inMemoryUserBytes != request.UserQuotaBytes ||
                inMemoryGlobalBytes > 0 && inMemoryGlobalBytes != request.GlobalBytes)
            {
                return new DurableNamedPayloadPromotionResult(
                    DurableUploadReservationDisposition.Conflict,
                    scope,
                    operationId,
                    payloadBlobName,
                    WriterLease: null);
            }

            await using var payloadAdmission =
                await PayloadAdmissionCoordinator.EnterUserAndGlobalAsync(
                    request.UserId,
                    cancellationToken);
            // The writer id is registered locally before the lease row exists. keepWriterTracked
            // decides whether the inner finally unregisters it.
            string writerId = Guid.NewGuid().ToString("N");
            ActiveLocalWriterIds.TryAdd(writerId, 0);
            bool keepWriterTracked = false;
            try
            {
                var (reservation, leaseInserted) =
                    await ExecuteAdmissionAsync(async (connection, transaction, ct) =>
                    {
                        var committed = await readCommittedUsage(connection, transaction, ct);
                        // Subtracts this request's own in-memory bytes from the live totals,
                        // clamped at zero, because those bytes are about to become the durable row
                        // itself. Example: a live user total of 500 with this hold at 200 adds 300
                        // to committed user usage. A live total of 150 would add 0.
                        committed = new DurableUploadCommittedUsage(
                            SaturatingAdd(
                                committed.UserBytes,
                                Math.Max(0, _getInMemoryUserReservedBytes(request.UserId) - inMemoryUserBytes)),
                            SaturatingAdd(
                                committed.GlobalBytes,
                                Math.Max(0, _getInMemoryGlobalReservedBytes() - inMemoryGlobalBytes)));
                        // Rebuilds the named-payload request as a reservation request so that it
                        // goes through the same reservation step, carrying payloadBlobName.
                        var durableRequest = new DurableUploadReservationRequest(
                            scope,
                            operationId,
                            request.UserId,
                            request.Fingerprint,
                            request.UserQuotaBytes,
                            request.GlobalBytes,
                            request.UserLimitBytes,
                            request.GlobalLimitBytes,
                            request.ExpiresAtUtc,
                            payloadBlobName);
                        var reservation = await TryReserveInTransactionAsync(
                            connection,
                            transaction,
                            durableRequest,
                            committed,
                            ct,
                            reopenReleased);
                        // A disposition other than Granted or Replay returns without a lease.
                        // ExecuteAdmissionAsync still commits, but nothing was written here apart
                        // from the gate bump and whatever the reservation step wrote.
                        if (reservation.Disposition is not
                            (DurableUploadReservationDisposition.Granted
                            or DurableUploadReservationDisposition.Replay))
                        {
                            return (reservation, false);
                        }
                        await InsertWriterLeaseAsync(
                            connection,
                            transaction,
                            scope,
                            operationId,
                            writerId,
                            ct);
                        return (reservation, true);
                    }, cancellationToken);
                // With no lease, the in-memory holds stay claimed until the outer finally returns
                // them with committed: false. The result carries the reservation's disposition and
                // HeldAtAdmission.
                if (!leaseInserted)
                {
                    return new DurableNamedPayloadPromotionResult(
                        reservation.Disposition,
                        scope,
                        operationId,
                        payloadBlobName,
                        WriterLease: null,
                        reservation.HeldAtAdmission);
                }
                // Reached only after the transaction committed. Clearing both pending flags stops
                // the outer finally from undoing the transfers that are now durable.
                userReservation.CompleteDurableTransfer(committed: true);
                userTransferPending = false;
                globalReservation.CompleteDurableTransfer(committed: true);
                globalTransferPending = false;
                keepWriterTracked = true;
                // The lease returned to the caller keeps writerId registered in
                // ActiveLocalWriterIds, tagged with this process's ProcessInstanceId.
                var writer = new DurableUploadWriterLease(
                    this,
                    scope,
                    operationId,
                    writerId,
                    ProcessInstanceId);
                return new DurableNamedPayloadPromotionResult(
                    reservation.Disposition,
                    scope,
                    operationId,
                    payloadBlobName,
                    writer,
                    reservation.HeldAtAdmission);
            }
            finally
            {
                // Unregisters the writer on every path that did not produce a lease, including
                // exceptions from the transaction.
                if (!keepWriterTracked)
                {
                    ActiveLocalWriterIds.TryRemove(writerId, out _);
                }
            }
        }
        finally
        {
            // Undoes still-pending claims in reverse order of acquisition, global before user.
            if (globalTransferPending)
            {
                globalReservation.CompleteDurableTransfer(committed: false);
            }
            if (userTransferPending)
            {
                userReservation.CompleteDurableTransfer(committed: false);
            }
        }
    }

    /// <summary>
    /// Atomically converts an ordered set of in-memory multipart admissions
    /// into durable named-payload rows. One admission/transaction keeps every member
    /// visible together, while one writer lease is inserted per member.
    /// </summary>
    public async Task<
        DurableNamedPayloadBatchPromotionResult> TryPromoteBatchInMemoryToNamedPayloadsAsync(
        IReadOnlyList<DurableNamedPayloadBatchPromotionItem> items,
        Func<DbConnection, DbTransaction, CancellationToken, Task<DurableUploadBatchBaseUsage>>
            readBaseUsage,
        CancellationToken cancellationToken = default)
    {
        // The whole batch succeeds or fails together. On failure, the result names the index of
        // the first failing item along with its disposition.
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(readBaseUsage);
        // An empty batch succeeds at once with no promotions and failure index -1. It opens no
        // connection and never enters the coordinator.
        if (items.Count == 0)
        {
            return new DurableNamedPayloadBatchPromotionResult(
                true,
                Array.Empty<DurableNamedPayloadPromotionResult>(),
                -1,
                null);
        }

        // Item 0 fixes the request user id and ledger user id. Every other item must match both,
        // or the batch fails as a Conflict at that index before any hold is claimed.
        string userId = items[0].Request.UserId;
        string ledgerUserId = items[0].UserReservation.UserId;
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            ArgumentNullException.ThrowIfNull(item);
            Validate(item.Request);
            ArgumentNullException.ThrowIfNull(item.UserReservation);
            ArgumentNullException.ThrowIfNull(item.GlobalReservation);
            if (!string.Equals(item.Request.UserId, userId, StringComparison.Ordinal) ||
                !string.Equals(
                    item.UserReservation.UserId,
                    ledgerUserId,
                    StringComparison.Ordinal))
            {
                return CreateBatchFailure(
                    i,
                    item.Request,
                    DurableUploadReservationDisposition.Conflict,
                    null);
            }
            // Applies the same anonymous-relay rule as single promotion, with empty ledger id, to
            // each item on its own.
            bool ownedAnonymousLedger =
                string.Equals(
                    item.Request.UserId,
                    "anonymous-relay",
                    StringComparison.Ordinal) &&
                string.Equals(item.UserReservation.UserId, string.Empty, StringComparison.Ordinal);
            if (!ownedAnonymousLedger &&
                !string.Equals(
                    item.Request.UserId,
                    item.UserReservation.UserId,
                    StringComparison.Ordinal))
            {
                return CreateBatchFailure(
                    i,
                    item.Request,
                    DurableUploadReservationDisposition.Conflict,
                    null);
            }
        }

        int count = items.Count;
        // Per-item pending flags and byte counts let the outer finally undo exactly those claims
        // that were made. A failure at item 2 undoes the claims for items 0 and 1 and whatever
        // part of item 2 was claimed.
        bool[] userPending = new bool[count];
        bool[] globalPending = new bool[count];
        long[] inMemoryUserBytes = new long[count];
        long[] inMemoryGlobalBytes = new long[count];
        long totalBatchUserBytes = 0;
        long totalBatchGlobalBytes = 0;
        try
        {
            for (int i = 0; i < count; i++)
            {
                var item = items[i];
                if (!item.UserReservation.TryBeginDurableTransfer(out long userBytes))
                {
                    return CreateBatchFailure(
                        i,
                        item.Request,
                        DurableUploadReservationDisposition.Conflict,
                        null);
                }
                userPending[i] = true;
                if (!item.GlobalReservation.TryBeginDurableTransfer(out long globalBytes))
                {
                    return CreateBatchFailure(
                        i,
                        item.Request,
                        DurableUploadReservationDisposition.Conflict,
                        null);
                }
                globalPending[i] = true;
                // Each item follows the same byte-matching rule as single promotion. An exact user
                // match is required, and a global hold of zero is accepted.
                if (userBytes != item.Request.UserQuotaBytes ||
                    globalBytes > 0 && globalBytes != item.Request.GlobalBytes)
                {
                    return CreateBatchFailure(
                        i,
                        item.Request,
                        DurableUploadReservationDisposition.Conflict,
                        null);
                }
                inMemoryUserBytes[i] = userBytes;
                inMemoryGlobalBytes[i] = globalBytes;
                totalBatchUserBytes = SaturatingAdd(totalBatchUserBytes, userBytes);
                totalBatchGlobalBytes = SaturatingAdd(totalBatchGlobalBytes, globalBytes);
            }

            // All in-memory claims are made before the coordinator is entered, so a Conflict on a
            // claim never waits on admission.
            await using var payloadAdmission =
                await PayloadAdmissionCoordinator.EnterUserAndGlobalAsync(
                    userId,
                    cancellationToken);
            var writerIds = new string[count];
            for (int i = 0; i < count; i++)
            {
                writerIds[i] = Guid.NewGuid().ToString("N");
                ActiveLocalWriterIds.TryAdd(writerIds[i], 0);
            }
            bool keepWritersTracked = false;
            try
            {
                // The batch opens its own transaction instead of using ExecuteAdmissionAsync,
                // which commits whenever its action returns. Here a failure at any member returns
                // without committing, so the rows and leases already written for earlier members
                // are rolled back when the transaction is disposed.
                await using var connection = _createConnection();
                await connection.OpenAsync(cancellationToken);
                await using var transaction =
                    connection is Microsoft.Data.Sqlite.SqliteConnection sqliteConnection
                        ? sqliteConnection.BeginTransaction(deferred: false)
                        : await connection.BeginTransactionAsync(cancellationToken);
                await AcquireGateInTransactionAsync(connection, transaction, cancellationToken);
                var baseUsage = await readBaseUsage(connection, transaction, cancellationToken);
                // The in-memory user total is looked up by the ledger user id, not by the request
                // user id.
                long inMemoryCurrentUserBytes = _getInMemoryUserReservedBytes(ledgerUserId);
                long inMemoryCurrentGlobalBytes = _getInMemoryGlobalReservedBytes();
                // The live in-memory totals must still include every member claimed above. If a
                // total is smaller, the method throws, and the finally blocks undo the claims and
                // writer registrations.
                if (inMemoryCurrentUserBytes < totalBatchUserBytes ||
                    inMemoryCurrentGlobalBytes < totalBatchGlobalBytes)
                {
                    throw new InvalidOperationException(
                        "In-memory admission snapshot is smaller than the batch holds being promoted.");
                }
                // Keep every non-member hold live and prospectively remove only
                // this batch's already-counted members one at a time.
                long otherMemoryUserBytes =
                    inMemoryCurrentUserBytes - totalBatchUserBytes;
                long otherMemoryGlobalBytes =
                    inMemoryCurrentGlobalBytes - totalBatchGlobalBytes;
                long remainingBatchUserBytes = totalBatchUserBytes;
                long remainingBatchGlobalBytes = totalBatchGlobalBytes;
                var promotions = new DurableNamedPayloadPromotionResult[count];
                bool isAnonymousRelay = string.Equals(
                    userId,
                    "anonymous-relay",
                    StringComparison.Ordinal);

                // Committed usage for member i counts non-member in-memory holds plus members
                // after i. Example: members hold 100 and 200 user bytes and other holds total 50.
                // Member 0 sees 50 + 200 = 250 in-memory bytes, and member 1 sees 50 + 0 = 50.
                // baseUsage is read once before the loop.
                for (int i = 0; i < count; i++)
                {
                    var item = items[i];
                    var request = item.Request;
                    remainingBatchUserBytes -= inMemoryUserBytes[i];
                    remainingBatchGlobalBytes -= inMemoryGlobalBytes[i];
                    // For "anonymous-relay", the user-side durable figure is the global committed
                    // bytes. Otherwise it is user committed bytes minus this item's superseded
                    // bytes, clamped at zero, plus share-link bytes. Example: 1000 committed, 300
                    // superseded and 50 share-link bytes give 750.
                    long otherDurableUserBytes = isAnonymousRelay
                        ? baseUsage.GlobalCommittedBytes
                        : SaturatingAdd(
                            Math.Max(0, baseUsage.UserCommittedBytes -
                                Math.Max(0, item.SupersededUserBytes)),
                            baseUsage.ShareLinkUserBytes);
                    var committed = new DurableUploadCommittedUsage(
                        SaturatingAdd(
                            otherDurableUserBytes,
                            otherMemoryUserBytes + remainingBatchUserBytes),
                        SaturatingAdd(
                            baseUsage.GlobalCommittedBytes,
                            otherMemoryGlobalBytes + remainingBatchGlobalBytes));
                    var durableRequest = new DurableUploadReservationRequest(
                        request.Scope,
                        request.OperationId,
                        request.UserId,
                        request.Fingerprint,
                        request.UserQuotaBytes,
                        request.GlobalBytes,
                        request.UserLimitBytes,
                        request.GlobalLimitBytes,
                        request.ExpiresAtUtc,
                        request.PayloadBlobName);
                    var reservation = await TryReserveInTransactionAsync(
                        connection,
                        transaction,
                        durableRequest,
                        committed,
                        cancellationToken);
                    // The first member not Granted or Replay stops the loop. The failure carries
                    // that member's index, disposition and HeldAtAdmission.
                    if (reservation.Disposition is not
                        (DurableUploadReservationDisposition.Granted
                        or DurableUploadReservationDisposition.Replay))
                    {
                        return CreateBatchFailure(
                            i,
                            request,
                            reservation.Disposition,
                            reservation.HeldAtAdmission);
                    }
                    // Each member gets its own lease with its own writer id, all inside the single
                    // shared transaction.
                    await InsertWriterLeaseAsync(
                        connection,
                        transaction,
                        request.Scope,
                        request.OperationId,
                        writerIds[i],
                        cancellationToken);
                    promotions[i] = new DurableNamedPayloadPromotionResult(
                        reservation.Disposition,
                        request.Scope,
                        request.OperationId,
                        request.PayloadBlobName,
                        new DurableUploadWriterLease(
                            this,
                            request.Scope,
                            request.OperationId,
                            writerIds[i],
                            ProcessInstanceId),
                        reservation.HeldAtAdmission);
                }
                // Commit happens only after every member has a row and a lease. If the commit
                // throws, nothing below runs and all claims are undone.
                await transaction.CommitAsync(cancellationToken);
                // In-memory transfers are finalized only after the commit. Each flag is cleared
                // right after its transfer completes, so the finally undoes only those still
                // pending.
                for (int i = 0; i < count; i++)
                {
                    items[i].UserReservation.CompleteDurableTransfer(committed: true);
                    userPending[i] = false;
                    items[i].GlobalReservation.CompleteDurableTransfer(committed: true);
                    globalPending[i] = false;
                }
                keepWritersTracked = true;
                return new DurableNamedPayloadBatchPromotionResult(
                    true,
                    promotions,
                    -1,
                    null);
            }
            finally
            {
                // Every pre-registered writer id is dropped unless the whole batch committed.
                if (!keepWritersTracked)
                {
                    for (int i = 0; i < count; i++)
                    {
                        ActiveLocalWriterIds.TryRemove(writerIds[i], out _);
                    }
                }
            }
        }
        finally
        {
            for (int i = 0; i < count; i++)
            {
                if (globalPending[i])
                {
                    items[i].GlobalReservation.CompleteDurableTransfer(committed: false);
                }
                if (userPending[i])
                {
                    items[i].UserReservation.CompleteDurableTransfer(committed: false);
                }
            }
        }
    }

    /// <summary>
    /// Reserves a named-payload row and inserts a writer lease in one gated transaction. Unlike
    /// promotion, no in-memory hold is transferred, so the full in-memory totals are added to
    /// committed usage. With exclusiveWriter, the lease is inserted only when no writer lease
    /// remains after dead ones are reaped.
    /// </summary>
    public async Task<DurableNamedPayloadWriterResult>
        TryReserveNamedPayloadWithWriterAsync(
        DurableNamedPayloadHoldRequest request,
        Func<DbConnection, DbTransaction, CancellationToken, Task<DurableUploadCommittedUsage>>
            readCommittedUsage,
        CancellationToken cancellationToken = default,
        bool exclusiveWriter = false,
        bool reopenReleased = false)
    {
        Validate(request);
        ArgumentNullException.ThrowIfNull(readCommittedUsage);

        await using var payloadAdmission =
            await PayloadAdmissionCoordinator.EnterUserAndGlobalAsync(
                request.UserId,
                cancellationToken);
        string writerId = Guid.NewGuid().ToString("N");
        ActiveLocalWriterIds.TryAdd(writerId, 0);
        bool keepWriterTracked = false;
        try
        {
            var (reservation, leaseInserted) =
            await ExecuteAdmissionAsync(async (connection, transaction, ct) =>
            {
                var committed = await readCommittedUsage(connection, transaction, ct);
                committed = new DurableUploadCommittedUsage(
                    SaturatingAdd(committed.UserBytes, _getInMemoryUserReservedBytes(request.UserId)),
                    SaturatingAdd(committed.GlobalBytes, _getInMemoryGlobalReservedBytes()));
                var durableRequest = new DurableUploadReservationRequest(
                    request.Scope,
                    request.OperationId,
                    request.UserId,
                    request.Fingerprint,
                    request.UserQuotaBytes,
                    request.GlobalBytes,
                    request.UserLimitBytes,
                    request.GlobalLimitBytes,
                    request.ExpiresAtUtc,
                    request.PayloadBlobName);
                // reopenReleased is passed straight to the shared reservation step.
                var reservation = await TryReserveInTransactionAsync(
                    connection,
                    transaction,
                    durableRequest,
                    committed,
                    ct,
                    reopenReleased);
                if (reservation.Disposition is not
                    (DurableUploadReservationDisposition.Granted
                     or DurableUploadReservationDisposition.Replay))
                {
                    return (reservation, false);
                }
                if (exclusiveWriter)
                {
                    // Only writers proven dead may be reaped; any remaining
                    // writer keeps the new lease from being inserted.
                    await ReapProvenDeadWriterLeasesInTransactionAsync(
                        connection,
                        transaction,
                        request.Scope,
                        request.OperationId,
                        ct);
                    // The count is read after the reap in the same transaction, so it reflects
                    // only leases that survived reaping. Any nonzero count returns the
                    // reservation's disposition with no lease.
                    long liveWriterCount = await CountWritersAsync(
                        connection,
                        transaction,
                        request.Scope,
                        request.OperationId,
                        ct);
                    if (liveWriterCount != 0)
                    {
                        return (reservation, false);
                    }
                }
                await InsertWriterLeaseAsync(
                    connection,
                    transaction,
                    request.Scope,
                    request.OperationId,
                    writerId,
                    ct);
                return (reservation, true);
            }, cancellationToken);
            // Without a lease the local writer id is dropped at once. The finally's removal then
            // finds nothing to remove.
            if (!leaseInserted)
            {
                ActiveLocalWriterIds.TryRemove(writerId, out _);
                return new DurableNamedPayloadWriterResult(
                    reservation.Disposition,
                    request.Scope,
                    request.OperationId,
                    request.PayloadBlobName,
                    WriterLease: null,
                    reservation.HeldAtAdmission);
            }

            // From here the returned lease keeps writerId registered.
            keepWriterTracked = true;
            var writer = new DurableUploadWriterLease(
                this,
                request.Scope,
                request.OperationId,
                writerId,
                ProcessInstanceId);
            return new DurableNamedPayloadWriterResult(
                reservation.Disposition,
                request.Scope,
                request.OperationId,
                request.PayloadBlobName,
                writer,
                reservation.HeldAtAdmission);
        }
        finally
        {
            if (!keepWriterTracked)
            {
                ActiveLocalWriterIds.TryRemove(writerId, out _);
            }
        }
    }

    /// <summary>
    /// Internal quota/disk math must clamp, never wrap or corrupt a admission comparison.
    /// </summary>
    private static long SaturatingAdd(long left, long right)
    {
        // Negative inputs throw rather than being clamped, so a negative usage figure surfaces as
        // an error.
        if (left < 0 || right < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(left), "Committed and reserved usage must be non-negative.");
        }
        // Checking against long.MaxValue - right avoids overflow entirely. Example: long.MaxValue
        // - 10 plus 20 gives long.MaxValue, while 40 plus 2 gives 42.
        return left > long.MaxValue - right ? long.MaxValue : left + right;
    }

    /// <summary>
    /// Records a reservation row for an operation without comparing usage to limits. It never reads
    /// committed usage or in-memory totals and never calls the reservation step. An identical
    /// existing row maps to a disposition by its status, and any differing field yields Conflict.
    /// </summary>
    public Task<DurableUploadReservationResult> AdoptExistingAsync(
        DurableUploadReservationRequest request,
        CancellationToken cancellationToken = default)
    {
        Validate(request);
        return ExecuteAdmissionAsync(async (connection, transaction, ct) =>
        {
            var existing = await ReadRowAsync(
                connection,
                transaction,
                request.Scope,
                request.OperationId,
                ct);
            if (existing is not null)
            {
                // Every stored field must equal the request exactly, including PayloadBlobName, or
                // the result is Conflict whatever the row's status.
                if (existing.UserId != request.UserId ||
                    existing.Fingerprint != request.Fingerprint ||
                    existing.ReservedUserBytes != request.UserBytes ||
                    existing.ReservedGlobalBytes != request.GlobalBytes ||
                    existing.PayloadBlobName != request.PayloadBlobName)
                {
                    return new DurableUploadReservationResult(
                        DurableUploadReservationDisposition.Conflict);
                }
                // Maps the four known statuses to dispositions. An existing "active" row is a
                // Replay, not a new grant, and any other status throws.
                return existing.Status switch
                {
                    "active" => new DurableUploadReservationResult(
                        DurableUploadReservationDisposition.Replay),
                    "finalizing" => new DurableUploadReservationResult(
                        DurableUploadReservationDisposition.InProgress),
                    "cleanup_pending" => new DurableUploadReservationResult(
                        DurableUploadReservationDisposition.CleanupPending),
                    "released" => new DurableUploadReservationResult(
                        DurableUploadReservationDisposition.Released),
                    _ => throw new InvalidOperationException(
                        "Unknown durable upload reservation state.")
                };
            }

            // Timestamps are stored as round-trip "O" strings. created_at and updated_at share one
            // value, and expiry is converted to UTC first.
            string now = DateTimeOffset.UtcNow.ToString("O");
            await using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            // The hold columns start equal to the reserved columns, because @user_bytes and
            // @global_bytes fill both pairs.
            insert.CommandText = """
                INSERT INTO durable_upload_reservations (
                    scope, operation_id, user_id, fingerprint,
                    reserved_user_bytes, reserved_global_bytes, user_hold_bytes, global_hold_bytes,
                    status, expires_at_utc, created_at_utc, updated_at_utc, payload_blob_name
                ) VALUES (
                    @scope, @operation_id, @user_id, @fingerprint,
                    @user_bytes, @global_bytes, @user_bytes, @global_bytes,
                    'active', @expires_at, @now, @now, @payload_blob_name
                );
                """;
            AddKey(insert, request.Scope, request.OperationId);
            insert.AddParam("@user_id", request.UserId);
            insert.AddParam("@fingerprint", request.Fingerprint);
            insert.AddParam("@user_bytes", request.UserBytes);
            insert.AddParam("@global_bytes", request.GlobalBytes);
            insert.AddParam("@expires_at", request.ExpiresAtUtc.ToUniversalTime().ToString("O"));
            insert.AddParam("@now", now);
            // The blob name is bound with an explicit DbType.String, so the parameter type is
            // fixed when the value may be null.
            insert.AddParam("@payload_blob_name", request.PayloadBlobName, System.Data.DbType.String);
            await insert.ExecuteNonQueryAsync(ct);
            return new DurableUploadReservationResult(
                DurableUploadReservationDisposition.Granted);
        }, cancellationToken);
    }

    /// <summary>
    /// Reads held bytes for one user on a fresh connection with no transaction and without taking
    /// the gate. The figure can therefore change right after it is read.
    /// </summary>
    public async Task<DurableUploadHeldBytes> GetHeldBytesAsync(
        string userId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);

        await using var connection = _createConnection();
        await connection.OpenAsync(cancellationToken);
        return await GetHeldBytesCoreAsync(connection, null, userId, cancellationToken);
    }
}
