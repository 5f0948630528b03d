using System.Collections.Concurrent;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Server;

/// <summary>
/// Process-local ledger of bytes consciously in flight for upload quota
/// admission. It stores reservation totals by user id only; no paths, IPs,
/// opaque storage user directories, or blob corpus are retained.
/// </summary>
public sealed class QuotaReservationLedger
{
    /// <summary>
    /// Each user id gets one lock object that is never removed, so every reserve, resize and
    /// release for that user is serialized on the same monitor.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _userLocks = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, long> _reserved = new(StringComparer.Ordinal);
    private long _reservedEverBytesGlobal;
    private long _releasedEverBytesGlobal;

    /// <summary>
    /// GetOrAdd may run the factory twice under a race, but only one object is stored and returned,
    /// so all callers still lock the same instance.
    /// </summary>
    private object UserLock(string userId) => _userLocks.GetOrAdd(userId, static _ => new object());

    /// <summary>
    /// Returns 0 when the user has no entry, because entries are removed once they reach zero.
    /// </summary>
    public long ReservedBytes(string userId)
    {
        lock (UserLock(userId))
        {
            return _reserved.TryGetValue(userId, out long reserved) ? reserved : 0L;
        }
    }

    /// <summary>
    /// Sums without taking any user lock, so the total may mix values from before and after
    /// concurrent updates.
    /// </summary>
    public long TotalReservedBytes
    {
        get
        {
            long total = 0;
            foreach (KeyValuePair<string, long> item in _reserved)
            {
                total += item.Value;
            }
            return total;
        }
    }

    /// <summary>
    /// Point-in-time copy of reserved bytes per opaque user id. Does not clone
    /// <see cref="QuotaReservation"/> objects (which stay in the ledger and are
    /// disposed by their owners). For diagnostics and safe disposal only.
    /// </summary>
    public IReadOnlyDictionary<string, long> SnapshotPerUserReservedBytes()
    {
        // The copy is taken without user locks and can be inconsistent across users.
        return new Dictionary<string, long>(_reserved, StringComparer.Ordinal);
    }

    /// <summary>
    /// Whether sum of per-user reservation entries matches this incarnation's ever-counters
    /// ( <see cref="_reservedEverBytesGlobal"/> − <see cref="_releasedEverBytesGlobal"/> ).
    /// Nonzero <paramref name="divergenceBytes"/> implies crash/lost wake or ledger bug; throttle notices only.
    /// </summary>
    public bool VerifyInvariant(out long divergenceBytes)
    {
        // Not atomic with the two counter reads, so concurrent traffic can show a transient
        // divergence even when the ledger is correct.
        long sumOutstanding = TotalReservedBytes;
        // Example: 900 bytes ever reserved and 300 ever released gives 600 expected in flight.
        long expectedOutstanding = Interlocked.Read(ref _reservedEverBytesGlobal) - Interlocked.Read(ref _releasedEverBytesGlobal);
        divergenceBytes = expectedOutstanding - sumOutstanding;
        return divergenceBytes == 0L;
    }

    public QuotaReservation? TryReserve(
        string userId,
        long requestedBytes,
        Func<long> readShareLinkBytes,
        long quotaBytes,
        Func<long> readCommittedBytes)
    {
        using IDisposable _ = PayloadAdmissionCoordinator.EnterUser(userId);
        // Committed and share-link bytes are read inside the user lock so that two admissions for
        // the same user cannot both pass against the same headroom.
        lock (UserLock(userId))
        {
            long committed = readCommittedBytes();
            long shareLink = readShareLinkBytes();
            long reserved = _reserved.TryGetValue(userId, out long currentReserved) ? currentReserved : 0L;
            if (!VellaTor.Core.Quota.QuotaGate.Allows(
                    committed,
                    shareLink,
                    reserved,
                    requestedBytes,
                    quotaBytes))
            {
                // A refused admission changes neither the map nor the global counters.
                return null;
            }

            // Admission and the counter update happen under one lock, so the sum stays consistent
            // with what QuotaGate approved.
            _reserved[userId] = reserved + requestedBytes;
            Interlocked.Add(ref _reservedEverBytesGlobal, requestedBytes);
            return new QuotaReservation(this, userId, requestedBytes);
        }
    }

    internal bool TryResize(
        QuotaReservation reservation,
        long requestedBytes,
        Func<long> readShareLinkBytes,
        long quotaBytes,
        Func<long> readCommittedBytes)
    {
        // Negative sizes are refused before any lock or coordinator entry.
        if (requestedBytes < 0) return false;
        using IDisposable _ = PayloadAdmissionCoordinator.EnterUser(reservation.UserId);
        lock (UserLock(reservation.UserId))
        {
            long previous = reservation.BytesForLedger;
            long reserved = _reserved.TryGetValue(reservation.UserId, out long current) ? current : 0L;
            // The reservation is the transferable in-flight total for this
            // user. It must never exceed the canonical ledger total; if it
            // does, a resize or transfer path has broken the ownership
            // contract and the next subtraction would be the bug to hide.
            if (previous > reserved)
            {
                throw new InvalidOperationException("Quota reservation exceeds its ledger total.");
            }
            long committed = readCommittedBytes();
            long shareLink = readShareLinkBytes();
            // Quota is checked as if this reservation were absent, so shrinking or keeping the
            // same size is judged against the other in-flight bytes. Example: 1000 reserved with
            // this one at 400 gives 600 before adding the new size.
            long reservedWithoutThis = reserved - previous;
            if (!VellaTor.Core.Quota.QuotaGate.Allows(
                    committed,
                    shareLink,
                    reservedWithoutThis,
                    requestedBytes,
                    quotaBytes))
            {
                return false;
            }

            long nextReserved = reservedWithoutThis + requestedBytes;
            // A zero total removes the entry, which keeps the map holding only users with bytes in
            // flight.
            if (nextReserved == 0)
            {
                _reserved.TryRemove(reservation.UserId, out long _);
            }
            else
            {
                _reserved[reservation.UserId] = nextReserved;
            }

            // Only the change is booked in the ever-counters. Growing from 400 to 700 adds 300 to
            // reserved-ever, and shrinking to 100 adds 300 to released-ever.
            long delta = requestedBytes - previous;
            if (delta > 0)
            {
                Interlocked.Add(ref _reservedEverBytesGlobal, delta);
            }
            else if (delta < 0)
            {
                Interlocked.Add(ref _releasedEverBytesGlobal, -delta);
            }

            // This runs under both the reservation's _sync and the user lock, so BytesForLedger
            // and the ledger entry change together.
            reservation.SetBytesForLedger(this, requestedBytes);
            return true;
        }
    }

    internal void Release(string userId, long bytes)
    {
        using IDisposable _ = PayloadAdmissionCoordinator.EnterUser(userId);
        // With strict false, an over-release clamps to zero and emits a notice instead of
        // throwing.
        ReleaseCore(userId, bytes, strict: false);
    }

    internal void DetachForDurableTransfer(string userId, long bytes)
        => ReleaseCore(userId, bytes, strict: true);

    private void ReleaseCore(string userId, long bytes, bool strict)
    {
        lock (UserLock(userId))
        {
            long current = _reserved.TryGetValue(userId, out long value) ? value : 0L;
            long next = current - bytes;
            // Durable handoff must transfer exactly what this reservation ever
            // contributed. Local eviction is best-effort and still clamps.
            if (strict && next < 0)
            {
                throw new InvalidOperationException("Quota reservation exceeds its ledger total during durable transfer.");
            }
            if (next <= 0)
            {
                _reserved.TryRemove(userId, out _);
            }
            else
            {
                _reserved[userId] = next;
            }
            // The full requested amount is recorded as released even when clamped, so an underflow
            // shows up as divergence in VerifyInvariant.
            Interlocked.Add(ref _releasedEverBytesGlobal, bytes);
            if (next < 0)
            {
                Telemetry.CaptureNotice(
                    $"QuotaReservationLedger release underflow by {-next} bytes for a user (released {bytes} with less in flight); clamped to 0.",
                    category: "relay-quota",
                    tags: new[] { "quota-reservation-release-underflow" });
            }
        }
    }
}

/// <summary>
/// Owned, transferable in-flight byte count. Normal teardown releases the
/// reservation; a committed upload transfers it by adding/passing the instance
/// to <see cref="RecordQuota.RecordUpload"/>.
/// </summary>
public sealed class QuotaReservation : IDisposable
{
    /// <summary>
    /// Null means the bytes have been released or handed over. Every path that clears it does so
    /// under _sync, so it is cleared only once.
    /// </summary>
    private QuotaReservationLedger? _ledger;
    private readonly string _userId;
    private long _bytes;
    /// <summary>
    /// While true, resize and a second transfer are refused, and Dispose waits for the transfer to
    /// finish.
    /// </summary>
    private bool _durableTransferPending;
    private readonly object _sync = new();

    internal QuotaReservation(QuotaReservationLedger ledger, string userId, long bytes)
    {
        _ledger = ledger;
        _userId = userId;
        _bytes = bytes;
    }

    public long ReservedBytes
    {
        get
        {
            lock (_sync)
            {
                return _bytes;
            }
        }
    }

    internal string UserId => _userId;
    /// <summary>
    /// Read without _sync. Callers reach it through TryResize, which already holds _sync.
    /// </summary>
    internal long BytesForLedger => _bytes;
    internal void SetBytesForLedger(QuotaReservationLedger ledger, long bytes)
    {
        // Refuses updates once the reservation has been detached from this ledger.
        if (!ReferenceEquals(_ledger, ledger)) throw new ObjectDisposedException(nameof(QuotaReservation));
        _bytes = bytes;
    }

    /// <summary>
    /// Resizes this reservation to a new absolute byte count when it fits under
    /// quota. Returns <c>false</c>
    /// without mutation when the new total would overflow or when Complete has
    /// taken over the reservation (ledger detached). Under durable transfer this
    /// reservation cannot shrink: the storage join requires exactly the bytes
    /// that already passed quota admission, so callers fail closed.
    /// </summary>
    public bool TryResize(
        long requestedBytes,
        Func<long> readShareLinkBytes,
        long quotaBytes,
        Func<long> readCommittedBytes)
    {
        lock (_sync)
        {
            return _ledger is not null
                && !_durableTransferPending
                && _ledger.TryResize(
                    this,
                    requestedBytes,
                    readShareLinkBytes,
                    quotaBytes,
                    readCommittedBytes);
        }
    }

    /// <summary>
    /// Snapshots the bytes to hand over and blocks shrinking until CompleteDurableTransfer runs. A
    /// second caller gets false.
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

    internal void CompleteDurableTransfer(bool transferred)
    {
        lock (_sync)
        {
            // Does nothing unless a transfer began, so an unmatched call is a no-op.
            if (!_durableTransferPending) return;
            try
            {
                // When transferred is false, the reservation stays attached and a later Dispose
                // releases it normally.
                if (transferred)
                {
                    QuotaReservationLedger? ledger = _ledger ?? throw new ObjectDisposedException(nameof(QuotaReservation));
                    ledger.DetachForDurableTransfer(_userId, _bytes);
                    _ledger = null;
                    GC.SuppressFinalize(this);
                }
            }
            finally
            {
                _durableTransferPending = false;
                // Wakes any Dispose blocked in the wait loop whether or not the transfer
                // succeeded.
                Monitor.PulseAll(_sync);
            }
        }
    }

    public void Dispose()
    {
        QuotaReservationLedger? ledger;
        long bytes;
        lock (_sync)
        {
            // A request cancellation/exception can run Dispose while Complete is
            // committing. Waiting here, under the same lock, makes Dispose a
            // no-op after commit instead of releasing bytes twice.
            while (_durableTransferPending)
            {
                Monitor.Wait(_sync);
            }
            ledger = _ledger;
            if (ledger is null) return;
            _ledger = null;
            bytes = _bytes;
        }
        // Runs outside _sync, so ledger.Release, which takes the coordinator and the user lock,
        // never nests inside the reservation lock.
        GC.SuppressFinalize(this);
        ledger.Release(_userId, bytes);
    }

    ~QuotaReservation()
    {
        // Leak detector: a reservation should always be handed off
        // to RecordUpload (which detaches the ledger before finalization even
        // sees this object) or Disposed. Reaching the finalizer still holding
        // a reservation means a commit path forgot its `using` -- reclaim the
        // bytes so the ledger does not deny the user forever, and surface it
        // via the notice channel so the missing `using` is fixable.
        try
        {
            QuotaReservationLedger? ledger;
            long bytes;
            lock (_sync)
            {
                ledger = _ledger;
                if (ledger is null) return;
                _ledger = null;
                bytes = _bytes;
            }
            ledger.Release(_userId, bytes);
            // A zero-byte leak is reclaimed silently.
            if (bytes > 0)
            {
                Telemetry.CaptureNotice(
                    $"QuotaReservation leaked (finalized without Dispose); reclaimed {bytes} in-flight bytes. A commit path is missing a Dispose.",
                    category: "relay-quota",
                    tags: new[] { "quota-reservation-leaked" });
            }
        }
        catch
        {
        }
    }
}
