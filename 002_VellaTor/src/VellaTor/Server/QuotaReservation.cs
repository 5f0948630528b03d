using System.Runtime.CompilerServices;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Server;

/// <summary>
/// Handle for one accepted upload's reserved bytes. Disposing it releases the bytes back to the
/// ledger; a committed durable transfer detaches them instead. The constructor is internal so
/// only the ledger creates reservations, while callers elsewhere stay in control of lifetime.
/// </summary>
public sealed class QuotaReservation : IDisposable
{
    /// <summary>
    /// Null means the bytes were already released or detached. Every path checks this under _sync,
    /// so the bytes leave the ledger at most once.
    /// </summary>
    private QuotaReservationLedger? _ledger;
    private readonly string _userId;
    private long _bytes;
    /// <summary>
    /// While this is true, resizes and a second transfer are refused, and Dispose blocks.
    /// </summary>
    private bool _durableTransferPending;
    private readonly object _sync = new();

    /// <summary>
    /// By the time this runs the ledger has already added these bytes to the user's total.
    /// </summary>
    internal QuotaReservation(QuotaReservationLedger ledger, string userId, long bytes)
    {
        _ledger = ledger;
        _userId = userId;
        _bytes = bytes;
    }

    public long ReservedBytes
    {
        get { lock (_sync) { return _bytes; } }
    }

    internal string UserId => _userId;

    /// <summary>
    /// Read without _sync. The shown callers reach it from resize paths that already hold _sync.
    /// </summary>
    internal long BytesForLedger => _bytes;

    internal void SetBytesForLedger(QuotaReservationLedger ledger, long bytes)
    {
        // Ledger-owned atomic mutation. Locking happens in the ledger so account locks live in
        // one lock-ordering scope; this guard proves the resize still refers to this instance.
        if (!ReferenceEquals(_ledger, ledger)) throw new ObjectDisposedException(nameof(QuotaReservation));
        _bytes = bytes;
    }

    /// <summary>
    /// Replaces this request's reserved ledger bytes with <paramref name="requestedBytes"/>, atomically
    /// checking the same committed + share-link + all-other-in-flight + requestedBytes &lt;= quota
    /// invariant the admission gate enforces — so a cross-request mutation from another connection
    /// cannot slip a stale check between this one's read and its commit (the lock spans the
    /// caller-supplied committed/share-link reads, which are the same DB reads the admission gate makes,
    /// not ledger work alone). Shrinking the reservation to zero (<c>requestedBytes == 0</c>) does not
    /// call Dispose — exactly one Release still happens, on this reservation's own Dispose — so a
    /// follow-up owning dispose releases only the remainder, never an already-released amount twice.
    /// </summary>
    public bool TryResize(long requestedBytes, Func<long> readShareLinkBytes, long quotaBytes, Func<long> readCommittedBytes)
    {
        // The admission gate is taken and the reads run outside _sync, in the same order as
        // TryResizeAsync; the resize itself then runs under _sync.
        QuotaReservationLedger? ledger;
        lock (_sync)
        {
            ledger = _ledger;
            if (ledger is null || _durableTransferPending) return false;
        }

        using var admissionGate = PayloadAdmissionCoordinator.EnterUser(_userId);
        var committed = readCommittedBytes();
        var shareLinkBytes = readShareLinkBytes();
        lock (_sync)
        {
            return ReferenceEquals(_ledger, ledger) && !_durableTransferPending &&
                ledger.TryResizeUnderGate(this, requestedBytes, committed, shareLinkBytes, quotaBytes);
        }
    }

    /// <summary>
    /// Asynchronous resize path. The share-link and committed reads happen before the ledger
    /// critical section; the accounting operation itself never locks a user before acquiring
    /// the coordinator.
    /// </summary>
    public async Task<bool> TryResizeAsync(
        long requestedBytes,
        Func<CancellationToken, Task<long>> readShareLinkBytes,
        long quotaBytes,
        Func<CancellationToken, Task<long>> readCommittedBytes,
        CancellationToken cancellationToken = default)
    {
        QuotaReservationLedger? ledger;
        // The ledger is captured and _sync released before awaiting, because a monitor cannot span
        // an await.
        lock (_sync)
        {
            ledger = _ledger;
            if (ledger is null || _durableTransferPending) return false;
        }

        using var admissionGate = await PayloadAdmissionCoordinator.EnterUserAsync(_userId, cancellationToken);
        var committed = await readCommittedBytes(cancellationToken);
        var shareLinkBytes = await readShareLinkBytes(cancellationToken);

        lock (_sync)
        {
            // This re-checks after the awaits. If the handle was disposed or a transfer began
            // meanwhile, the resize is refused.
            return ReferenceEquals(_ledger, ledger) && !_durableTransferPending &&
                ledger.TryResizeUnderGate(this, requestedBytes, committed, shareLinkBytes, quotaBytes);
        }
    }

    /// <summary>
    /// After a true return the caller must call CompleteDurableTransfer. Until then Dispose blocks.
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
            // Without a pending transfer this is a no-op, so repeated calls are harmless.
            if (!_durableTransferPending) return;
            try
            {
                // On a failed transfer the reservation stays attached, and a normal Dispose still
                // releases it.
                if (committed)
                {
                    var committedLedger = _ledger ?? throw new ObjectDisposedException(nameof(QuotaReservation));
                    committedLedger.DetachForDurableTransfer(_userId, _bytes);
                    // With the ledger cleared, a later Dispose or finalizer releases nothing.
                    _ledger = null;
                    GC.SuppressFinalize(this);
                }
            }
            finally
            {
                _durableTransferPending = false;
                // This wakes any Dispose that is waiting for the transfer to settle.
                Monitor.PulseAll(_sync);
            }
        }
    }

    public void Dispose()
    {
        QuotaReservationLedger? ledger;
        long bytes;
        // Dispose waits out a pending transfer. It then either finds the bytes detached or
        // releases them itself, never both.
        lock (_sync)
        {
            while (_durableTransferPending) Monitor.Wait(_sync);
            ledger = _ledger;
            if (ledger is null) return;
            _ledger = null;
            bytes = _bytes;
        }
        // Dispose observed the reservation; finalization has no value once it cannot transfer.
        GC.SuppressFinalize(this);
        // Release runs outside _sync, so the handle lock is not held while the coordinator is
        // entered.
        ledger.Release(_userId, bytes);
    }

    // Finalizer safety-net for an owning request abandoned mid-body (client disconnect, server
    // abort). Without this, a missing Dispose reclaims in-flight quota only once the process
    // restarts — an unreclaimed-bytes leak, not just reduced concurrent throughput.
    ~QuotaReservation()
    {
        try
        {
            QuotaReservationLedger ledger;
            long bytes;
            lock (_sync)
            {
                var active = _ledger;
                if (active is null) return;
                _ledger = null;
                bytes = _bytes;
                ledger = active;
            }
            ledger.Release(_userId, bytes);
            // A zero-byte reservation is reclaimed without a notice.
            if (bytes > 0)
            {
                Telemetry.CaptureNotice(
                    $"QuotaReservation leaked (finalized without Dispose); reclaimed {bytes} in-flight bytes. A commit path is missing a Dispose.",
                    "relay-quota", new[] { "quota-reservation-leaked" });
            }
        }
        catch
        {
            // Never propagate an exception out of a finalizer; the leak, if any, is preserved
            // rather than escalated into a crash.
        }
    }
}
