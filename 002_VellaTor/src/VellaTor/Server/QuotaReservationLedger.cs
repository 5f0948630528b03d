using System.Collections.Concurrent;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Quota;

namespace VellaTor.Server;

/// <summary>
/// <para>In-process tracker of relay bytes reserved by uploads that have been accepted (passed the
/// quota gate) but whose record has not yet been published. A reservation is released when it is
/// disposed, or detached from the ledger once its durable transfer has committed. This covers the
/// gap between blob write and record insert, so two concurrent uploads cannot both pass the quota
/// check against the same stale committed total.</para>
///
/// <para>All state lives in this instance and is lost on restart.</para>
///
/// <para>Each user's state is guarded by a lock. The gate combines the committed total, the user's
/// current share-link usage, the bytes already in flight and the requested bytes into one
/// QuotaGate.Allows decision, and publishes the result atomically per user.</para>
/// </summary>
public sealed class QuotaReservationLedger
{
    // Per-user lock guards a user's reserved total while the caller runs the
    // read-and-decide, so a tiny-window race (body buffering vs record insert) cannot let two
    // concurrent uploads both squeeze under the cap. Locks are held only across the short
    // reservation and resize calls, never across request body I/O. The map's key comparer is
    // StringComparer.Ordinal so userId values that differ only in case produce distinct entries.
    // No eviction.
    private readonly ConcurrentDictionary<string, object> _userLocks = new(StringComparer.Ordinal);

    /// <summary>
    /// A lock object is created once per userId and never removed, so all paths for one user share
    /// a single monitor for the ledger's lifetime.
    /// </summary>
    private object UserLock(string userId) =>
        _userLocks.GetOrAdd(userId, static _ => new object());

    // Keyed by userId. Sum across users is the total in-flight relay bytes on this pod. The
    // dictionary's key comparer is StringComparer.Ordinal (below) so UserId values that differ
    // only in case produce distinct ledger entries — a host that distinguishes users
    // case-sensitively will not let two case-variants of one email share a reservation bucket
    // and pool against the same quota.
    private readonly ConcurrentDictionary<string, long> _reserved = new(StringComparer.Ordinal);

    // Cumulative counters over the life of the ledger: bytes ever reserved and bytes ever
    // released. Their difference must equal the current in-flight total; VerifyInvariant
    // reports any divergence.
    private long _reservedEverBytesGlobal;
    private long _releasedEverBytesGlobal;

    /// <summary>
    /// Reading under the user lock means the value is never seen between another path's read and
    /// its publish.
    /// </summary>
    public long ReservedBytes(string userId)
    {
        lock (UserLock(userId))
        {
            return _reserved.TryGetValue(userId, out var v) ? v : 0L;
        }
    }

    public long TotalReservedBytes
    {
        get
        {
            // _reserved is concurrent, so a snapshot-sum would allocate per call.
            long total = 0;
            // The sum takes no locks. Entries may be read before or after concurrent updates, so
            // the total is a point-in-time approximation.
            foreach (var kv in _reserved)
            {
                total += kv.Value;
            }
            return total;
        }
    }

    public IReadOnlyDictionary<string, long> SnapshotPerUserReservedBytes() =>
        // Materializing a copy under no lock is fine — the dictionary is concurrent and the
        // snapshot is point-in-time. The health handler does not need mutual exclusion with
        // concurrent TryReserve calls; approximate is right.
        new Dictionary<string, long>(_reserved, StringComparer.Ordinal);

    /// <summary>
    /// Example: reserving 100 and 50, then releasing 100, gives granted 50 and in-flight 50, so
    /// divergence is 0. Neither the counters nor the map are read under a lock here, so a call that
    /// overlaps an update can observe a transient nonzero value.
    /// </summary>
    public bool VerifyInvariant(out long divergenceBytes)
    {
        var inFlight = TotalReservedBytes;
        var granted = Interlocked.Read(in _reservedEverBytesGlobal)
            - Interlocked.Read(in _releasedEverBytesGlobal);
        divergenceBytes = granted - inFlight;
        return divergenceBytes == 0;
    }

    /// <summary>
    /// Returns null when the gate refuses. Both delegates run while the coordinator entry is held,
    /// before the user lock is taken.
    /// </summary>
    public QuotaReservation? TryReserve(
        string userId,
        long requestedBytes,
        Func<long> readShareLinkBytes,
        long quotaBytes,
        Func<long> readCommittedBytes)
    {
        // The admission coordinator owns coordinator → user-lock ordering. Record and
        // relay-budget work inside the delegates may therefore lock their own resources
        // without becoming part of an inverted A→B / B→A acquisition pair.
        using var _ = PayloadAdmissionCoordinator.EnterUser(userId);
        // Committed and share-link totals are read once, outside the user lock. The gate then
        // checks them against the in-flight total that is read under the lock.
        var committed = readCommittedBytes();
        var shareLinkBytes = readShareLinkBytes();
        return ReserveUnderGate(userId, requestedBytes, committed, shareLinkBytes, quotaBytes);
    }

    /// <summary>
    /// Asynchronous form of <see cref="TryReserve"/> that keeps the coordinator → user-lock order.
    /// The user lock is held only through gate evaluation and reservation publication.
    /// </summary>
    public async Task<QuotaReservation?> TryReserveAsync(
        string userId,
        long requestedBytes,
        Func<CancellationToken, Task<long>> readShareLinkBytes,
        long quotaBytes,
        Func<CancellationToken, Task<long>> readCommittedBytes,
        CancellationToken cancellationToken = default)
    {
        // A monitor cannot be held across an await, so only the coordinator entry spans the two
        // asynchronous reads. The user lock is taken later, inside ReserveUnderGate.
        using var admissionGate = await PayloadAdmissionCoordinator.EnterUserAsync(userId, cancellationToken);
        var committed = await readCommittedBytes(cancellationToken);
        var shareLinkBytes = await readShareLinkBytes(cancellationToken);
        return ReserveUnderGate(userId, requestedBytes, committed, shareLinkBytes, quotaBytes);
    }

    private QuotaReservation? ReserveUnderGate(
        string userId,
        long requestedBytes,
        long committed,
        long shareLinkBytes,
        long quotaBytes)
    {
        // Take the per-user lock only around the ledger read-and-write, not across the combined
        // DB + blob reads above. QuotaReservationLedger.TryResize takes this same user lock
        // across its read-decide-publish, so cross-request mutations cannot read a stale
        // reserved total and apply a delta inside it.
        lock (UserLock(userId))
        {
            // A missing entry means nothing is in flight for this user.
            var existing = _reserved.TryGetValue(userId, out var v) ? v : 0L;
            if (!QuotaGate.Allows(committed, shareLinkBytes, existing, requestedBytes, quotaBytes)) return null;
            // Example: 30 bytes already in flight and 20 requested gives 50. The returned handle's
            // Dispose or finalizer is what later subtracts these 20.
            _reserved[userId] = existing + requestedBytes;
            // This runs inside the same user lock as the map write, so the cumulative counter
            // moves together with the published entry.
            Interlocked.Add(ref _reservedEverBytesGlobal, requestedBytes);
            return new QuotaReservation(this, userId, requestedBytes);
        }
    }

    // Atomically replaces one reservation's previously published bytes with another while the
    // same lock covers a fresh committed-DB + share-link-DB read and the QuotaGate.Allows
    // decision, so no other reservation acquire/resize path (including another connection's
    // concurrent PATCH on the same bucket), and none of this one's own dispose paths, can run
    // between the two operations. Supports both a negative delta (shrinking the reservation)
    // and, when quota allows, a positive delta (growing it past the initial admission).
    // Returns false, leaving the reservation untouched, while the combined operation would
    // exceed quota.
    internal bool TryResize(
        QuotaReservation reservation,
        long requestedBytes,
        Func<long> readShareLinkBytes,
        long quotaBytes,
        Func<long> readCommittedBytes)
    {
        // Negative sizes are refused before any lock is taken, and state stays untouched.
        if (requestedBytes < 0) return false;
        // Same coordinator → user-lock order as TryReserve.
        using var _ = PayloadAdmissionCoordinator.EnterUser(reservation.UserId);
        lock (UserLock(reservation.UserId))
        {
            var previousBytes = reservation.BytesForLedger;
            var reserved = _reserved.TryGetValue(reservation.UserId, out var v) ? v : 0L;
            // A reservation's bytes are always part of its user's total. A larger value would make
            // otherReserved negative, so the resize throws instead of computing with it.
            if (previousBytes > reserved)
            {
                throw new InvalidOperationException("Quota reservation exceeds its ledger total.");
            }
            // Unlike TryReserve, these reads run while the user lock is held. A concurrent reserve
            // for the same user waits for them.
            var committed = readCommittedBytes();
            var shareLinkBytes = readShareLinkBytes();
            return ResizeUnderLock(reservation, requestedBytes, previousBytes, reserved, committed, shareLinkBytes, quotaBytes);
        }
    }

    /// <summary>
    /// Versioned-microbatch entry point. Caller must hold
    /// <see cref="PayloadAdmissionCoordinator.EnterUser"/> before reading committed,
    /// other-link, and active-microbatch state for a share-link check.
    /// </summary>
    internal bool TryResizeUnderGate(
        QuotaReservation reservation,
        long requestedBytes,
        long committed,
        long shareLinkBytes,
        long quotaBytes)
    {
        // The caller already holds the coordinator entry, so this path takes only the user lock
        // and does no reads of its own.
        if (requestedBytes < 0) return false;
        lock (UserLock(reservation.UserId))
        {
            var previousBytes = reservation.BytesForLedger;
            var reserved = _reserved.TryGetValue(reservation.UserId, out var v) ? v : 0L;
            if (previousBytes > reserved)
            {
                throw new InvalidOperationException("Quota reservation exceeds its ledger total.");
            }
            return ResizeUnderLock(
                reservation, requestedBytes, previousBytes, reserved, committed, shareLinkBytes, quotaBytes);
        }
    }

    private bool ResizeUnderLock(
        QuotaReservation reservation,
        long requestedBytes,
        long previousBytes,
        long reserved,
        long committed,
        long shareLinkBytes,
        long quotaBytes)
    {
        // Everything reserved under this user but not by this reservation itself.
        var otherReserved = reserved - previousBytes;
        // The gate judges the state as if this reservation were replaced. Example: 80 reserved
        // with this handle at 30 and 50 requested gives other 50, so the gate checks 50 in flight
        // plus 50 requested.
        if (!QuotaGate.Allows(committed, shareLinkBytes, otherReserved, requestedBytes, quotaBytes)) return false;

        var newReserved = otherReserved + requestedBytes;
        // The entry is removed at zero so that an idle user leaves no entry behind. ReservedBytes
        // still reports 0 for a missing key.
        if (newReserved == 0)
        {
            _reserved.TryRemove(reservation.UserId, out _);
        }
        else
        {
            _reserved[reservation.UserId] = newReserved;
        }

        // Mirror the implicit shrink in the cumulative counters so the domain ends back at
        // released == reserved and exactly zero divergence, not just transiently — only when
        // the delta is actually nonzero (the common PATCH path rewrites at the same size).
        var delta = requestedBytes - previousBytes;
        // Growth counts as a fresh reservation and shrinkage as a release. With an unchanged size
        // neither counter moves.
        if (delta > 0)
        {
            Interlocked.Add(ref _reservedEverBytesGlobal, delta);
        }
        else if (delta < 0)
        {
            Interlocked.Add(ref _releasedEverBytesGlobal, -delta);
        }

        // The handle's size changes after the map, so a later Release subtracts the new size
        // rather than the admitted one.
        reservation.SetBytesForLedger(this, requestedBytes);
        return true;
    }

    internal void Release(string userId, long bytes)
    {
        // Release enters the coordinator before the user lock, keeping the same order as reserve
        // and resize. DetachForDurableTransfer does not enter it.
        using var _ = PayloadAdmissionCoordinator.EnterUser(userId);
        ReleaseCore(userId, bytes, strict: false);
    }

    internal void DetachForDurableTransfer(string userId, long bytes)
    {
        // Strict mode throws on an over-release instead of clamping.
        ReleaseCore(userId, bytes, strict: true);
    }

    private void ReleaseCore(string userId, long bytes, bool strict)
    {
        lock (UserLock(userId))
        {
            var prev = _reserved.TryGetValue(userId, out var v) ? v : 0L;
            var next = prev - bytes;
            if (strict && next < 0)
            {
                throw new InvalidOperationException(
                    "Quota reservation exceeds its ledger total during durable transfer.");
            }
            // The entry is dropped at or below zero. Example: 10 in flight and 25 released removes
            // the entry and leaves next at -15.
            if (next <= 0)
            {
                _reserved.TryRemove(userId, out _);
            }
            else
            {
                _reserved[userId] = next;
            }

            // A clamp implies an over-release bookkeeping bug (a future path releasing more than
            // it reserved) rather than a deliberate retire-everything (which drains to exactly 0
            // without crossing it). Separate from the cumulative counters on purpose — those are
            // the state-model invariant; this one pinpoints the accounting-path cause itself.
            Interlocked.Add(ref _releasedEverBytesGlobal, bytes);

            // The released counter still gained the full amount. In the example above
            // VerifyInvariant then reports -15, the same overshoot this notice records.
            if (next < 0)
            {
                Telemetry.CaptureNotice(
                    $"QuotaReservationLedger release underflow by {-next} bytes for a user (released {bytes} with less in flight); clamped to 0.",
                    "relay-quota", new[] { "quota-reservation-release-underflow" });
            }
        }
    }
}
