using System.Data.Common;
using System.Threading;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Quota;

namespace VellaTor.Server;

/// <summary>
/// Books bytes reserved for uploads still in flight so the committed staged total plus every live
/// reservation stays within the cap; every mutation of the counters happens under the gate.
/// </summary>
public sealed class StagedCapReservationLedger
{
    private readonly object _gate = new();
    private long _reserved;

    // The ever counters cost two adds under a gate that already runs. They let a reconciliation tell
    // divergence in the books apart from the bytes currently reserved.
    private long _reservedEverBytes;
    private long _releasedEverBytes;

    public long ReservedBytes
    {
        get
        {
            lock (_gate)
            {
                return _reserved;
            }
        }
    }

    /// <summary>
    /// Whether the reservation books have no divergence, meaning reserved bytes equal reserved-ever minus
    /// released-ever.
    /// It is free under the gate the books already hold and changes nothing when the invariant holds.
    /// </summary>
    public bool VerifyInvariant(out long divergenceBytes)
    {
        lock (_gate)
        {
            divergenceBytes = _reservedEverBytes - _releasedEverBytes - _reserved;
            return divergenceBytes == 0;
        }
    }

    /// <summary>
    /// A negative request is refused with null, while a cap of zero or less disables the gate and
    /// hands back an empty reservation that the books never record.
    /// </summary>
    public StagedCapReservation? TryReserve(
        long requestedBytes,
        long cap,
        Func<long> readCommittedStagedBytes)
    {
        if (requestedBytes < 0)
        {
            return null;
        }

        if (cap <= 0)
        {
            return new StagedCapReservation(this, 0);
        }

        // The global admission scope is entered before the gate, the same order Release uses, so
        // the cap test and the booking are atomic with respect to entry creation.
        using (PayloadAdmissionCoordinator.EnterGlobal())
        {
            lock (_gate)
            {
                // Committed bytes are read inside the gate so no other reservation can slip in
                // between the reading and the booking.
                var committedBytes = readCommittedStagedBytes();
                if (!QuotaGate.Allows(committedBytes, _reserved, requestedBytes, cap))
                {
                    return null;
                }

                _reserved += requestedBytes;
                _reservedEverBytes += requestedBytes;
                return new StagedCapReservation(this, requestedBytes);
            }
        }
    }

    internal bool TryResize(
        StagedCapReservation reservation,
        long requestedBytes,
        long cap,
        Func<long> readCommittedStagedBytes)
    {
        if (requestedBytes < 0)
        {
            return false;
        }

        using (PayloadAdmissionCoordinator.EnterGlobal())
        {
            lock (_gate)
            {
                var currentBytes = reservation.BytesForLedger;
                // Only a reservation that has lost track of its bytes can hold more than the
                // ledger total, and subtracting would then drive the other reservations negative.
                if (currentBytes > _reserved)
                {
                    throw new InvalidOperationException(
                        "Staged-cap reservation exceeds its ledger total.");
                }

                var otherReserved = _reserved - currentBytes;
                var committedBytes = readCommittedStagedBytes();
                // When the cap is disabled the resize is always admitted and the reservation drops
                // to zero bytes, matching what TryReserve books for a disabled cap.
                if (cap > 0 && !QuotaGate.Allows(
                    committedBytes,
                    otherReserved,
                    requestedBytes,
                    cap))
                {
                    return false;
                }

                _reserved = otherReserved + (cap > 0 ? requestedBytes : 0);
                var targetBytes = cap > 0 ? requestedBytes : 0;
                // The ever counters only grow, so a shrink is counted as a release. For example,
                // going from 300 to 100 bytes adds 200 to released-ever.
                var delta = targetBytes - currentBytes;
                if (delta > 0)
                {
                    _reservedEverBytes += delta;
                }
                else if (delta < 0)
                {
                    _releasedEverBytes += -delta;
                }

                reservation.SetBytesForLedger(this, targetBytes);
                return true;
            }
        }
    }

    internal void Release(long bytes)
    {
        if (bytes <= 0)
        {
            return;
        }

        using (PayloadAdmissionCoordinator.EnterGlobal())
        {
            ReleaseCore(bytes, strict: false);
        }
    }

    /// <summary>
    /// This runs without the global admission scope, and it throws instead of clamping because a
    /// durable transfer must hand over bytes the ledger actually holds.
    /// </summary>
    internal void DetachForDurableTransfer(long bytes)
    {
        ReleaseCore(bytes, strict: true);
    }

    private void ReleaseCore(long bytes, bool strict)
    {
        if (bytes <= 0)
        {
            return;
        }

        lock (_gate)
        {
            var remainingReserved = _reserved - bytes;
            if (strict && remainingReserved < 0)
            {
                throw new InvalidOperationException(
                    "Staged-cap reservation exceeds its ledger total during durable transfer.");
            }

            // Released-ever still takes the full amount while the reserved total is clamped, so an
            // underflow shows up as divergence in VerifyInvariant. For example, releasing 50 bytes
            // with 30 reserved leaves 0 reserved and a divergence of -20.
            _reserved = Math.Max(0, remainingReserved);
            _releasedEverBytes += bytes;
            if (remainingReserved < 0)
            {
                Telemetry.CaptureNotice(
                    $"StagedCapReservationLedger release underflow by {-remainingReserved} bytes (released {bytes} with less in flight); clamped to 0.",
                    "relay-capacity",
                    "staged-cap-release-underflow");
            }
        }
    }
}

/// <summary>
/// Owns one slice of the ledger until it is disposed or detached by a durable transfer, and a null
/// ledger marks the slice as already returned.
/// </summary>
public sealed class StagedCapReservation : IDisposable
{
    private readonly object _sync = new();
    private StagedCapReservationLedger? _ledger;
    private long _bytes;
    private bool _durableTransferPending;

    internal StagedCapReservation(StagedCapReservationLedger ledger, long bytes)
    {
        _ledger = ledger;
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

    /// <summary>
    /// This is read without the lock by the ledger, which reaches it only from TryResize while this
    /// reservation's own lock is held.
    /// </summary>
    internal long BytesForLedger => _bytes;

    internal void SetBytesForLedger(StagedCapReservationLedger ledger, long bytes)
    {
        if (!ReferenceEquals(_ledger, ledger))
        {
            throw new ObjectDisposedException(nameof(StagedCapReservation));
        }

        _bytes = bytes;
    }

    /// <summary>
    /// Resizes the reservation to exactly <paramref name="requestedBytes"/>, atomic under the same global
    /// lock that arbitrates entry creation.
    /// The cap test is re-run against the committed total and the other reservations (this reservation's own
    /// prior bytes are excluded), so an oversized request is refused before anything is buffered or copied.
    /// Resizing to zero is always admitted - shrinking never violates the cap.
    /// Returns false only when the requested (nonzero) size would exceed the cap, leaving the reservation
    /// unchanged. Resize reads this reservation's own liveness under its own lock, matching
    /// <see cref="Dispose"/>, and differs in that a torn-down reservation reads as a refusal rather than a
    /// successful no-op, so a caller that abandoned the reservation buffers nothing.
    /// </summary>
    public bool TryResize(
        long requestedBytes,
        long cap,
        Func<long> readCommittedStagedBytes)
    {
        // The ledger's gate is taken while this lock is held, so the lock order is always
        // reservation first, then ledger.
        lock (_sync)
        {
            return _ledger is not null
                && !_durableTransferPending
                && _ledger.TryResize(
                    this,
                    requestedBytes,
                    cap,
                    readCommittedStagedBytes);
        }
    }

    internal bool TryBeginDurableTransfer(out long bytes)
    {
        lock (_sync)
        {
            if (_ledger is null || _durableTransferPending)
            {
                bytes = 0;
                return false;
            }

            // While the pending flag is set, resizes are refused and Dispose blocks, so the bytes
            // handed out cannot change until the transfer completes.
            _durableTransferPending = true;
            bytes = _bytes;
            return true;
        }
    }

    internal void CompleteDurableTransfer(bool transferred)
    {
        lock (_sync)
        {
            if (!_durableTransferPending)
            {
                return;
            }

            try
            {
                if (transferred)
                {
                    var ledger = _ledger
                        ?? throw new ObjectDisposedException(nameof(StagedCapReservation));
                    ledger.DetachForDurableTransfer(_bytes);
                    _ledger = null;
                    GC.SuppressFinalize(this);
                }
            }
            finally
            {
                // The flag is cleared and waiters are woken even if the detach throws, so a
                // Dispose blocked in its wait loop cannot hang forever.
                _durableTransferPending = false;
                Monitor.PulseAll(_sync);
            }
        }
    }

    public void Dispose()
    {
        StagedCapReservationLedger ledger;
        long bytes;
        lock (_sync)
        {
            // Dispose waits for a pending transfer so it cannot release bytes the transfer is
            // about to detach, which would count them twice.
            while (_durableTransferPending)
            {
                Monitor.Wait(_sync);
            }

            if (_ledger is null)
            {
                return;
            }

            ledger = _ledger;
            _ledger = null;
            bytes = _bytes;
        }

        // Release runs outside this lock to avoid holding the reservation lock while taking the
        // global admission scope.
        GC.SuppressFinalize(this);
        ledger.Release(bytes);
    }

    ~StagedCapReservation()
    {
        // The normal success and failure paths have already returned these
        // bytes. A live finalizer therefore means a commit path leaked its
        // reservation; reclaim the capacity rather than permanently losing it
        // from the staged-cap gate.
        try
        {
            StagedCapReservationLedger ledger;
            long bytes;
            lock (_sync)
            {
                if (_ledger is null)
                {
                    return;
                }

                ledger = _ledger;
                _ledger = null;
                bytes = _bytes;
            }

            ledger.Release(bytes);
            if (bytes > 0)
            {
                Telemetry.CaptureNotice(
                    $"StagedCapReservation leaked (finalized without Dispose); reclaimed {bytes} in-flight bytes. A commit path is missing a Dispose.",
                    "relay-capacity",
                    "staged-cap-reservation-leaked");
            }
        }
        catch
        {
            // Finalizer ignores an already-disposed ledger or process
            // shutdown race.
        }
    }
}
